/*
 * Drives three scripted test coroutines. The first walks the room creation form through its tabs,
 * gamepad shoulder-button paging and several match types, then submits an offline room and opens
 * Edit Settings and Apply. The second starts a test session with the engineer class, checks the
 * fan's wind and then that it reverses. The third records frame times, collections and prediction
 * counters while scripted brains move the local fighter. Each coroutine yields on the class's
 * Frames, Ticks, Press and Shot helpers and reports through Check, Expect and the log, and they
 * set the shared ScriptedInput and LocalBrain hooks and clear them at the end of a full run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameCommons.CustomContent;
using CyleMex.Client;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Presentation;
using CyleMex.Server;
using MoonSharp.Interpreter;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;
using MatchType = CyleMex.Model.MatchType;

namespace CyleMex.Game
{
    public sealed partial class AutoPilot : MonoBehaviour
    {
        private IEnumerator WalkCreateForm(GameRoot root)
        {
            MasterRoomController master = root.MasterRoom;
            LobbyModel model = master.Model;
            MasterRoomView view = root.MasterRoomView;
            // The five-frame wait comes before CreateForm is read, so the opened panel has frames
            // to appear.
            master.OpenCreate();
            yield return Frames(5);

            CreateGamePanel create = view.CreateForm;
            // The test edits a clone of the form's settings; setting all six ModeTuning fields to
            // 1 is the "every switch on" case named in the check text.
            RoomSettings everySwitch = create.Form.Clone();
            everySwitch.Host = HostMode.ThisPc;
            everySwitch.Type = MatchType.Rounds;
            everySwitch.CustomMode = "";
            everySwitch.Mode = new ModeTuning
            {
                Mounts = 1,
                RoundWins = 1,
                CleanSweep = 1,
                Fog = 1,
                FriendlyFire = 1,
                HitPause = 1,
            };
            create.Open(everySwitch, false, false);
            yield return Frames(3);

            // Rules is tab 0: it must show ScoreToWin and must not show Players.
            Check(create.ShownTab == 0 && HasRow(create, "ScoreToWin") && !HasRow(create, "Players"),
                string.Format("the form opens on Rules (tab {0})", create.ShownTab));
            yield return FormTabsClear(create, "on Rounds with every switch on", "form_01_rounds");

            // The null-conditional makes tabs null when the SettingsTabs row is missing; Expect
            // reports it and the coroutine stops below, because every later step needs the tab
            // buttons.
            TabRow tabs = Row(create, "SettingsTabs")?.GetComponent<TabRow>();
            Expect(tabs != null && tabs.Count == CreateGamePanel.TabCount, "the settings card has no tabs, or not one for each");
            if (tabs == null)
                yield break;

            // The click is made by invoking the button's onClick directly, with index 2 being
            // Combat.
            tabs.TabButton(2).onClick.Invoke();
            yield return Frames(2);
            Check(create.ShownTab == 2 && HasRow(create, "FriendlyFire") && HasRow(create, "HitPause") && !HasRow(create, "ScoreToWin"),
                string.Format("a click on Combat shows it (tab {0})", create.ShownTab));

            // Turning Friendly Fire off rebuilds the form, so the check confirms the form stays on
            // tab 2 and the FriendlyFireDamage row is gone.
            Row(create, "FriendlyFire").GetComponent<Toggle>().isOn = false;
            yield return Frames(3);
            Check(create.ShownTab == 2 && Row(create, "FriendlyFireDamage") == null && HasRow(create, "FriendlyFire") && HasRow(create, "MountCast"),
                string.Format("switching Friendly Fire off rebuilt the form on Combat, without its damage row (tab {0})", create.ShownTab));
            yield return Shot("form_02_combat_after_switch");

            // The tab row is read again after the rebuild, so the focus check compares against the
            // button that is now shown.
            tabs = Row(create, "SettingsTabs")?.GetComponent<TabRow>();
            // The real pads are copied to a list before they are disabled, so the finally block
            // re-enables exactly that set; disabling them stops their input mixing with the
            // virtual pad.
            List<Gamepad> pads = Gamepad.all.ToList();
            foreach (Gamepad gamepad in pads)
                InputSystem.DisableDevice(gamepad, false);
            Gamepad pad = InputSystem.AddDevice<Gamepad>("AutoPilotPad");
            pad.MakeCurrent();
            // The finally block removes the virtual pad, re-enables the real pads and clears the
            // selection even if a check throws or the iterator is disposed mid-way.
            try
            {
                yield return Press(pad, GamepadButton.RightShoulder);
                Check(create.ShownTab == 3 && HasRow(create, "FogOfWar"),
                    string.Format("RB steps to Vision (tab {0})", create.ShownTab));
                GameObject focused = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                Check(focused == tabs.TabButton(3).gameObject,
                    "RB puts the focus on the Vision tab (" + (focused != null ? focused.name : "nothing") + ")");

                yield return Press(pad, GamepadButton.LeftShoulder);
                Check(create.ShownTab == 2, string.Format("LB steps back to Combat (tab {0})", create.ShownTab));

                // Paging wraps around. From Combat (2), the first RB goes to 3 and the second must
                // go back to 0, which makes 3 the last tab.
                yield return Press(pad, GamepadButton.RightShoulder);
                yield return Press(pad, GamepadButton.RightShoulder);
                Check(create.ShownTab == 0, string.Format("RB on the last tab goes round to Rules (tab {0})", create.ShownTab));
            }
            finally
            {
                // The added flag keeps RemoveDevice from being called on a pad that is no longer
                // registered.
                if (pad.added)
                    InputSystem.RemoveDevice(pad);
                foreach (Gamepad gamepad in pads)
                    InputSystem.EnableDevice(gamepad);
                // Clearing the selection stops the focused tab button from taking gamepad input in
                // later steps.
                if (EventSystem.current != null)
                    EventSystem.current.SetSelectedGameObject(null);
            }

            // Each entry gives a screenshot name, an arena id (null keeps the form's current
            // arena), a match type and a custom mode name.
            var forms = new (string shot, string arena, MatchType type, string mode)[]
            {
                ("form_03_deathmatch", null, MatchType.Deathmatch, ""),
                ("form_04_stock", null, MatchType.Stocks, ""),
                ("form_05_ctf", "banner_gulch", MatchType.Custom, "ctf"),
                ("form_06_payload", "powder_run", MatchType.Custom, "payload"),
                ("form_07_bomb", "dust", MatchType.Custom, "bomb"),
            };
            foreach (var form in forms)
            {
                RoomSettings settings = create.Form.Clone();
                settings.Host = HostMode.Offline;
                if (form.arena != null)
                {
                    // When an arena is named, Map is reset to its default together with it.
                    settings.ArenaId = form.arena;
                    settings.Map = default(Hash32);
                }
                settings.Type = form.type;
                settings.CustomMode = form.mode;
                // Unlike the first pass, every mode switch is at its default here.
                settings.Mode = default(ModeTuning);
                create.Open(settings, false, false);
                yield return Frames(3);

                // A null CustomMode counts as "", and the comparison ignores case.
                Check(create.Form.Type == form.type && string.Equals(create.Form.CustomMode ?? "", form.mode, StringComparison.OrdinalIgnoreCase),
                    string.Format("{0}: the form is on {1} {2} on {3}", form.shot, create.Form.Type, create.Form.CustomMode, create.Form.ArenaId));
                yield return FormTabsClear(create, "on " + form.shot, null);
                yield return Shot(form.shot);
            }

            RoomSettings offline = create.Form.Clone();
            offline.Host = HostMode.Offline;
            offline.ArenaId = "arena";
            offline.Map = default(Hash32);
            offline.Type = MatchType.Rounds;
            offline.CustomMode = "";
            offline.Name = "Autopilot's form";
            create.Open(offline, false, false);
            yield return Frames(3);

            // After Submit, the loop polls once per frame for up to 600 frames until the local
            // room exists.
            create.Submit();
            for (int i = 0; i < 600 && master.LocalRoom == null; i++)
                yield return null;
            Expect(master.LocalRoom != null, "the form's game did not open");
            if (master.LocalRoom == null)
                yield break;

            master.OpenSettings();
            yield return Frames(20);
            Expect(model.Screen == ContentScreen.EditSettings, "Settings did not open");
            // Edit Settings reuses the same panel, so rows are looked up on create. In this mode
            // the HostOn and Teams rows must be absent and an Apply row present.
            Check(Row(create, "HostOn") == null && Row(create, "Teams") == null && Row(create, "Apply") != null,
                "Edit Settings has no Host On or Teams rows, and an Apply button");
            yield return FormTabsClear(create, "editing the room", "form_08_edit");

            // The form's current settings are applied unchanged, and the screen must then return
            // to Room.
            master.ApplySettings(create.Form);
            yield return Frames(5);
            Expect(model.Screen == ContentScreen.Room, "Apply did not return to the room");
        }

        private IEnumerator FanTest(GameRoot root)
        {
            // Without an engineer class definition, the test ends silently.
            if (root.Content.GetClassJson("engineer") == null)
                yield break;
            root.StartTest("engineer");
            IDebugMenu menu = root;
            menu.Options.Set(DebugLayers.Hitboxes, true);
            var session = root.Session;
            var start = session.Sim.Tick;
            int pressAt = 0;
            // The lambda captures the local pressAt rather than its value, so the assignment
            // further down changes what FanInput receives on later ticks.
            ScriptedInput = fighter => FanInput(fighter, session, start, pressAt);

            // The test waits up to 180 ticks for a wind to appear, then 30 more before measuring
            // it.
            for (int i = 0; i < 180 && FindWind(session) == null; i++)
                yield return Ticks(1);
            yield return Ticks(30);

            Actor wind = FindWind(session);
            Check(wind != null, "the fan blows a wind");
            if (wind != null)
            {
                float size = wind.FinalSizeMultiplier;
                SpriteSheetDef sprite = wind.Def.Sprite;
                log.WriteLine(
                    string.Format("wind: hitbox {0:0} x {1:0} px (resize {2}), speed {3}, base {4} x {5}, ",
                        wind.Width, wind.Length, wind.HitBoxResize, wind.Speed, wind.Def.BaseSize.x, wind.Def.BaseSize.y)
                    + string.Format("size {0:0.###}, frame {1} x {2} px", size, sprite?.FrameHeight, sprite?.FrameWidth));
                // With HitBoxResize 1, the width must be within 1 px of the base width times the
                // size multiplier. For example, a base of 100 at size 1.5 expects 149 to 151 px.
                Check(Mathf.Approximately(wind.HitBoxResize, 1f) && Mathf.Abs(wind.Width - wind.Def.BaseSize.x * size) < 1f,
                    string.Format("the wind's hitbox is its whole gust ({0:0} px of {1:0})", wind.Width, wind.Def.BaseSize.x * size));
            }

            // The camera command is run only when the camera was not already centered, and it is
            // run again at the end under the same condition.
            bool centered = menu.CenteredCamera;
            if (!centered)
                root.Run(DebugCommand.CenterCamera);
            Fighter local = session.LocalFighter;
            if (wind != null && local != null)
                local.Position = wind.Position + new Vector2(0f, -(wind.Length / 2f + 90f));
            yield return Ticks(40);
            yield return Frames(3);
            yield return Shot("fan_01_blowing");

            // pressAt becomes the tick offset after the current one. With start 1000 and the
            // current tick 1120, it is 121.
            pressAt = session.Sim.Tick - start + 1;
            yield return Ticks(45);
            wind = FindWind(session);
            // A speed below -1 is taken as the reversed, sucking flow.
            Check(wind != null && wind.Speed < -1f, string.Format("reversed, it sucks (speed {0})", wind?.Speed));
            yield return Frames(3);
            yield return Shot("fan_02_sucking");

            ScriptedInput = null;
            menu.Options.Set(DebugLayers.Hitboxes, false);
            if (!centered)
                root.Run(DebugCommand.CenterCamera);
        }

        private IEnumerator FeelRun(GameRoot root)
        {
            var probe = new FeelProbe();
            var frameMs = new List<float>();
            // The generation-0 count is taken as a baseline, and the log reports the difference at
            // the end.
            int collections = GC.CollectionCount(0);
            // SquareWalker hands every turn direction to the probe through FeelTurn.
            LocalBrain = new SquareWalker { OnTurn = direction => FeelTurn(probe, direction) };

            // The first phase samples once per frame for 10 units of Now().
            double until = Now() + 10d;
            while (Now() < until)
            {
                yield return null;
                SampleFeel(root, probe, frameMs);
            }

            RemoteMatch match = root.OnlineMatch;
            // Only a local bully fighter gets the second phase, which ends after 40 units of Now()
            // or four whirlwind releases, whichever comes first.
            if (match?.LocalFighter?.Def.Id == "bully")
            {
                var whirlwind = new WhirlwindPilot { OnRelease = direction => FeelRelease(probe, direction) };
                LocalBrain = whirlwind;
                until = Now() + 40d;
                while (Now() < until && whirlwind.Released < 4)
                {
                    yield return null;
                    SampleFeel(root, probe, frameMs);
                }
            }
            LocalBrain = null;

            // Trimming '\r' after splitting on '\n' handles summaries with either line ending.
            foreach (string line in probe.Summary().Split('\n'))
                log.WriteLine("feel: " + line.TrimEnd('\r'));

            // The list is sorted before Percentile is called, so the values can be read by rank.
            frameMs.Sort();
            log.WriteLine(
                string.Format("feel: frames {0}: p50 {1:0.0} ms, p99 {2:0.0} ms, max {3:0.0} ms, ",
                    frameMs.Count, Percentile(frameMs, 0.5), Percentile(frameMs, 0.99), Percentile(frameMs, 1d))
                + string.Format("{0} over 33 ms, {1} over 50 ms; {2} collections, ",
                    frameMs.Count(ms => ms > 33f), frameMs.Count(ms => ms > 50f), GC.CollectionCount(0) - collections)
                + string.Format("managed heap {0} MB", GC.GetTotalMemory(false) / 1048576L));

            // OnlineMatch is read again here, and a null match or predictor logs prediction as
            // off.
            OwnPredictor full = root.OnlineMatch?.Full;
            if (full != null)
            {
                log.WriteLine(
                    string.Format("feel: full prediction {0}: {1} states, {2} replayed, {3} paused ({4}), ",
                        full.HasState ? "on" : "not running", full.States, full.Replayed, full.PausedStates, full.Paused ?? "-")
                    + string.Format("faulted {0}, {1} corrections (max {2:0.#} px), {3} snaps ({4} replay lost, {5} new life, {6} too far), ",
                        full.Faulted, full.Corrections, full.MaxCorrection, full.Smoother.Snaps, full.SnapsReplayLost, full.SnapsLifecycle, full.SnapsFar)
                    + string.Format("{0} caught up, {1} smoothed, {2} tentative hits; ",
                        full.Smoother.CatchUps, full.Smoother.Smoothed, full.TentativeHits)
                    + "unexplained by size <0.1/<1/<4/<16/more px: "
                    + string.Join("/", full.UnexplainedBySize)
                    + "; "
                    + string.Format("positions taken by the server {0}, kept off by <1/<4/<16/more px {1}",
                        full.PositionsTaken, string.Join("/", full.PositionsKeptBySize)));
            }
            else
            {
                log.WriteLine("feel: full prediction off");
            }
        }
    }
}
