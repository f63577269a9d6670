/*
 * Two coroutines script end-to-end runs through the game's real screens and input. Payload builds
 * an offline Payload room through the create panel and fills it with bots. It steers the local
 * fighter onto the cart with a per-frame input callback and checks the mount and how it is drawn,
 * then hands the fighter to a bot brain and counts deliveries until victory or a pass budget runs
 * out. Bindings rebinds pad and keyboard controls by queuing device state, checks swaps, labels,
 * the saved file and the fighter's actions, then resets from the ESC menu. The two share
 * ScriptedInput and LocalBrain, and Payload clears both before it ends.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace CyleMex.Game
{
    /// <summary>
    /// Drives the game's own screens and input through scripted runs. It checks what the game does
    /// and takes a screenshot at each step.
    /// </summary>
    public sealed partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Each step waits through bounded loops rather than open waits, so a stalled screen or
        /// match ends in a failed Expect instead of a hang.
        /// </summary>
        IEnumerator Payload(GameRoot root)
        {
            MasterRoomController lobby = root.MasterRoom;
            MasterRoomView view = root.MasterRoomView;
            lobby.OpenCreate();
            yield return Frames(5);

            // Arena's slider: step its Next through its whole rotation until Payload's arena has the
            // form, and check the loop lands there from whichever arena it was opened on.
            CreateGamePanel panel = view.CreateForm;
            // Editing a clone keeps the panel's current form untouched until Open takes the copy,
            // and Offline hosting is what lets Submit produce lobby.LocalRoom below.
            RoomSettings form = panel.Form.Clone();
            form.Host = HostMode.Offline;
            panel.Open(form, edit: false, viewOnly: false);
            yield return Frames(2);
            // The Arena row cycles, so at most 20 clicks of Next must reach Powder Run from any
            // starting arena; if the button is missing the loop stops and the Expect below reports
            // it.
            for (int guard = 0; guard < 20 && panel.Form.ArenaId != "powder_run"; guard++)
            {
                var next = panel.transform.Find("Body/ArenaNext")?.GetComponent<UnityEngine.UI.Button>();
                if (next == null) break;
                next.onClick.Invoke();
                yield return Frames(2);
            }
            Expect(panel.Form.ArenaId == "powder_run", "the Arena row did not reach Powder Run");
            Expect(panel.Form.CustomMode == "payload", $"Powder Run's form is on {panel.Form.Type}, not Payload");
            Expect(panel.Form.ScoreToWin == 3, $"Payload's usual target: {panel.Form.ScoreToWin} deliveries");
            yield return Frames(3);
            yield return Shot("pl_01_create");

            panel.Form.Name = "Autopilot's cart";
            panel.Form.RespawnSeconds = 5;
            panel.Submit();
            // Submit opens the room asynchronously, so poll for up to 600 frames before giving up.
            for (int guard = 0; guard < 600 && lobby.LocalRoom == null; guard++) yield return null;
            OfflineRoom room = lobby.LocalRoom;
            Expect(room != null, "the Payload game did not open");
            if (room == null) yield break;
            Expect(room.ActiveTeams.Count == 2 && room.ActiveTeams[0] == Team.Red && room.ActiveTeams[1] == Team.Blue,
                   "Payload is Red against Blue");
            // WhyNotAddTeam returns a reason when adding is refused, so a non-null value means
            // Payload stays at two teams.
            Expect(room.WhyNotAddTeam() != null, "a third team could be added to Payload");
            // Five bots fill out the room so WhyNotStart has no complaint below.
            for (int i = 0; i < 5; i++) lobby.AddBot(null);
            yield return Frames(20);
            yield return Shot("pl_02_room");

            Expect(room.WhyNotStart() == null, $"the room cannot start: {room.WhyNotStart()}");
            lobby.StartMatch();
            Expect(root.Session != null && root.Session.Match.Rules.Custom?.Id == "payload",
                   "Start Game did not start Payload");
            if (root.Session == null) yield break;
            Match match = root.Session.Match;
            // Wait for the match to leave its opening state, capped at 1200 frames.
            for (int guard = 0; guard < 1200 && match.State != MatchState.Intermission; guard++) yield return null;
            yield return Frames(20);
            yield return Shot("pl_03_start");

            // Push onto the cart ahead and press Mobility there until the local fighter has mounted.
            int ridingTicks = 0;
            int startTick = root.Session.Sim.Tick;
            // ScriptedInput is called with the local fighter and returns that frame's input;
            // returning default when no cart exists sends nothing useful, so the fighter just
            // stands.
            ScriptedInput = fighter =>
            {
                Actor cart = NearestCart();
                if (cart == null) return default;

                Vector2 push = cart.Position - fighter.Position;
                // Full-strength stick toward the cart: a cart 30 units to the right gives (30,0),
                // squared length 900 > 1, so (127,0); within 1 unit the push drops to zero to stop
                // jitter.
                push = push.sqrMagnitude > 1f ? push.normalized * 127f : default;
                FighterButtons buttons = 0;
                // Mobility is held once the tick is past startTick + 180, or past startTick + 9
                // when the rule lets Mobility interact. With startTick 1000 that is from tick 1010
                // or from tick 1181.
                if (startTick + 180 - root.Session.Sim.Tick < 0
                    || root.Session.Sim.Cache<PayloadState>().Rule.InteractOnMobility && startTick + 9 - root.Session.Sim.Tick < 0)
                {
                    buttons |= FighterButtons.Mobility;
                    ridingTicks++;
                }
                // The frame is stamped six ticks ahead of the simulation's current tick.
                return new InputFrame(fighter.Index, root.Session.Sim.Tick + 6, push, default, buttons);
            };
            // ridingTicks counts callback calls that pressed Mobility, so this waits for 50 such
            // presses or 1200 frames.
            for (int guard = 0; guard < 1200 && ridingTicks < 50; guard++) yield return null;
            Fighter rider = root.Session.LocalFighter;
            Expect(rider != null && rider.HasStatus("mounted"),
                   "Z did not mount the local player (standing still for 1.5 s)");
            yield return Shot("pl_04_riding");

            IViewProbe probe = Probe(root);
            if (probe != null)
            {
                // The horse is drawn facing the way it rides, the rider's body the way it aims.
                bool horseDrawn = probe.TryGetDrawn(rider, "status:mounted", out _, out float horseRad);
                bool aimDrawn = probe.TryGetDrawn(rider, "body", out _, out float aimRad);
                Expect(horseDrawn && aimDrawn, "no horse drawn under the rider");
                if (horseDrawn && aimDrawn)
                {
                    // DeltaAngle wraps, so a horse drawn at 350° counts as -10° from 0 and passes
                    // the 25° tolerance.
                    float riding = horseRad * Mathf.Rad2Deg, aiming = aimRad * Mathf.Rad2Deg;
                    Expect(Mathf.Abs(Mathf.DeltaAngle(riding, 0)) < 25f,
                           $"the horse points {riding:0}°, not the way it rides ({0f:0}°)");
                    Expect(Mathf.Abs(Mathf.DeltaAngle(aiming, -90f)) < 25f,
                           $"the rider faces {aiming:0}°, not the cursor ({-90f:0}°)");
                    log.WriteLine($"payload: horse {riding:0}° (riding {0f:0}°), rider {aiming:0}° (aiming {-90f:0}°)");
                }
            }

            ScriptedInput = null;
            // With scripted input cleared, a Hard bot brain drives the local fighter for the rest
            // of the match.
            LocalBrain = root.Content.Bots.Create(BotSkill.Hard, 77);
            bool pushShot = false, deliveredShot = false;
            int playShots = 0, deliveries = 0;
            // Snapshot of the scores at this point; only rises after it count as deliveries.
            Dictionary<Team, int> seen = match.Scores.ToDictionary(kv => kv.Key, kv => kv.Value);
            // guard counts loop passes, and passes that also yield a shot or Frames(20) take
            // longer than one frame.
            for (int guard = 0; guard < 21600 && match.State != MatchState.Victory; guard++)
            {
                Actor cart = NearestCart();
                // The pushing shot is taken once, when the cart is on frame row 1 or 2 and within
                // 400 units of the rider.
                if (!pushShot && cart != null && (cart.FrameRow == 1 || cart.FrameRow == 2)
                    && rider != null && (cart.Position - rider.Position).magnitude < 400f)
                {
                    pushShot = true;
                    yield return Shot("pl_05_pushing");
                }

                // Each rise in a team's score is a delivery; hold a beat for the banner after the
                // first one, and take a frame every 1800 frames.
                foreach (KeyValuePair<Team, int> kv in match.Scores)
                {
                    // One rise counts one delivery even if the score jumps by 2 in a pass; a team
                    // missing from the snapshot is recorded without being counted.
                    if (seen.TryGetValue(kv.Key, out int was) && kv.Value > was) deliveries++;
                    seen[kv.Key] = kv.Value;
                }
                if (!deliveredShot && deliveries > 0)
                {
                    deliveredShot = true;
                    yield return Frames(20);
                    yield return Shot("pl_06_delivered");
                }

                // Shots land on passes 1799, 3599 and so on, at most 12 within the 21600-pass
                // budget.
                if (guard % 1800 == 1799) yield return Shot($"pl_07_play_{playShots++}");
                yield return null;
            }
            Expect(deliveries > 0, "nobody delivered the cart in six minutes");
            log.WriteLine($"payload: scores {string.Join(", ", match.Scores.Select(kv => $"{kv.Key}={kv.Value}"))}, state {match.State}, push shot {pushShot}");

            if (match.State == MatchState.Victory)
            {
                yield return Frames(30);
                yield return Shot("pl_08_victory");
            }
            // Clearing the brain hands the local fighter back to normal input.
            LocalBrain = null;
        }

        /// <summary>
        /// The bindings screen, with a gamepad and a keyboard through the app's own input path:
        /// rebind the pad's Mobility and Ability and the keyboard's Ultimate, and check that (a) a
        /// button already taken swaps over, (b) tooltips and the bindings file read the changes back,
        /// (c) the fighter acts on the rebound buttons, and (d) Reset from the ESC menu brings every
        /// default back.
        /// </summary>
        IEnumerator Bindings(GameRoot root, UnityEngine.InputSystem.Gamepad pad)
        {
            ControlBindings bindings = root.Bindings;
            // The fighter is read up front, so a running session is required; the action checks
            // later read from it.
            Fighter me = root.Session.LocalFighter;
            root.OpenControls();
            yield return Frames(3);
            var screen = root.Menus.Current as ControlsScreen;
            Check(screen != null, "Controls opened");
            if (screen == null) yield break;
            Submit(screen, "Pad_mobility");                      // begin rebinding Mobility on pad
            yield return Frames(2);
            // The button is held until UntilBound sees the screen finish listening, then released
            // so the press does not leak into gameplay.
            SetPad(pad, default, default, 0, GamepadButton.South); // A, held…
            yield return UntilBound(screen);
            SetPad(pad, default, default, 0, null);
            Check(bindings.PathOf("mobility", true) == "<Gamepad>/buttonSouth"
                  && bindings.Label("mobility", true) == "A",
                  $"A rebinds the pad's Mobility ({bindings.PathOf("mobility", true)} = {bindings.Label("mobility", true)})");

            Submit(screen, "Pad_e");                             // now rebind the pad's Ability to A as well
            yield return Frames(2);
            SetPad(pad, default, default, 0, GamepadButton.South);
            yield return UntilBound(screen);
            SetPad(pad, default, default, 0, null);
            // Binding A to Ability while Mobility holds it moves Ability's old button, the left
            // shoulder, over to Mobility.
            Check(bindings.PathOf("e", true) == "<Gamepad>/buttonSouth"
                  && bindings.PathOf("mobility", true) == "<Gamepad>/leftShoulder",
                  $"a taken button swaps over: Ability = {bindings.Label("e", true)}, Mobility = {bindings.Label("mobility", true)}");
            // Tooltips expand {name} tokens from the live bindings, so the swap must show as [A] /
            // [LB].
            Check(KeyLabels.Expand("{e} / {mobility}", showPad: true) == "[A] / [LB]",
                  $"tooltips name the rebound pad buttons ({KeyLabels.Expand("{e} / {mobility}", showPad: true)})");
            yield return Shot("02_controls_pad");

            // A temporary keyboard is added and made current so the keyboard rebinds have a device
            // to read; the finally block removes it.
            UnityEngine.InputSystem.Keyboard keyboard = UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Keyboard>("AutoPilotKeyboard");
            keyboard.MakeCurrent();
            // Turned back on in the finally block so later runs keep pad-only gameplay.
            root.LocalInput.PadOnly = false;                     // gameplay listens to keys and clicks again
            try
            {
                Submit(screen, "Key_ultimate");                  // the keyboard Ultimate, moved to G
                yield return Frames(2);
                // Queuing a state with G down and then an empty state plays a press and release of
                // G.
                UnityEngine.InputSystem.InputSystem.QueueStateEvent(keyboard, new UnityEngine.InputSystem.LowLevel.KeyboardState(UnityEngine.InputSystem.Key.G), -1);
                yield return UntilBound(screen);
                UnityEngine.InputSystem.InputSystem.QueueStateEvent(keyboard, new UnityEngine.InputSystem.LowLevel.KeyboardState(), -1);
                Check(bindings.PathOf("ultimate", false) == "<Keyboard>/g" && bindings.Label("ultimate", false) == "G",
                      $"G rebinds the Ultimate key ({bindings.PathOf("ultimate", false)} = {bindings.Label("ultimate", false)})");

                Submit(screen, "Key_primary");
                yield return Frames(2);
                UnityEngine.InputSystem.InputSystem.QueueStateEvent(keyboard, new UnityEngine.InputSystem.LowLevel.KeyboardState(UnityEngine.InputSystem.Key.Escape), -1);
                yield return UntilBound(screen);                 // Escape cancels this one (it is the ESC shortcut)
                UnityEngine.InputSystem.InputSystem.QueueStateEvent(keyboard, new UnityEngine.InputSystem.LowLevel.KeyboardState(), -1);
                yield return Frames(3);
                // Escape must leave primary on its mouse default and keep Controls open rather
                // than closing the menu.
                Check(bindings.PathOf("primary", false) == "<Mouse>/leftButton" && root.Menus.Current == screen,
                      $"Escape cancels a rebind and stays in Controls (primary = {bindings.PathOf("primary", false)})");
                // A tap of Shift, so the keyboard is the device in use.
                UnityEngine.InputSystem.InputSystem.QueueStateEvent(keyboard, new UnityEngine.InputSystem.LowLevel.KeyboardState(UnityEngine.InputSystem.Key.LeftShift), -1);
                yield return Frames(3);
                UnityEngine.InputSystem.InputSystem.QueueStateEvent(keyboard, new UnityEngine.InputSystem.LowLevel.KeyboardState(), -1);
                yield return Frames(2);
                // After the Shift tap the pad is no longer the active device, so labels name keys
                // even when showPad is true.
                Check(!root.LocalInput.PadActive && KeyLabels.Expand("{ultimate} {primary}", showPad: true) == "[G] [LMB]",
                      "with the keyboard in use tooltips name keys (" + KeyLabels.Expand("{ultimate} {primary}", showPad: true) + ")");

                // The bindings file in outDir must already hold both changes, the pad's A and the
                // keyboard's G.
                string saved = System.IO.File.ReadAllText(System.IO.Path.Combine(outDir, "bindings.json"));
                Check(saved.Contains("<Gamepad>/buttonSouth") && saved.Contains("<Keyboard>/g"), "the bindings file keeps the changes");
                // Binding Ability to 1 takes that key from Practice, so the hint must drop its "1"
                // line and keep "2".
                bindings.Bind("e", false, "<Keyboard>/1");       // a Practice key…
                yield return Frames(3);
                string hint = root.Hud.PracticeHint;
                Check(!hint.Contains("1  Easy bot") && hint.Contains("2  Medium bot"), "a practice key bound to a control leaves the practice hint");

                // Close Controls, then check the fighter acts on the rebound buttons.
                Submit(screen, "Back");
                yield return Frames(3);
                Check(root.OpenMenuId == null, "Back closed Controls");
                SetPad(pad, default, default, 0, GamepadButton.South);        // A, with the rebind in place
                yield return Ticks(3);                                         // the next tick samples the pad
                // The check reads action 3, named in the message as Ability, after the rebound A
                // is sampled.
                Check(me.Action == 3, $"pad A now uses Ability (action {me.Action})");
                SetPad(pad, default, default, 0, null);
                yield return Ticks(3);
                UnityEngine.InputSystem.InputSystem.QueueStateEvent(keyboard, new UnityEngine.InputSystem.LowLevel.KeyboardState(UnityEngine.InputSystem.Key.G), -1);
                yield return Ticks(3);
                Check(me.Action == 7, $"G now uses the Ultimate (action {me.Action})");
                UnityEngine.InputSystem.InputSystem.QueueStateEvent(keyboard, new UnityEngine.InputSystem.LowLevel.KeyboardState(), -1);
                yield return Ticks(3);
            }
            finally
            {
                // The device is removed only if it is still added.
                if (keyboard.added) UnityEngine.InputSystem.InputSystem.RemoveDevice(keyboard);
                root.LocalInput.PadOnly = true;
            }

            // The ESC menu's Controls row, and Reset back to the defaults.
            root.OpenMenu("esc_menu");
            yield return Frames(3);
            Click("esc_menu", "controls");
            yield return Frames(3);
            screen = root.Menus.Current as ControlsScreen;
            Check(screen != null, "the ESC menu opens Controls");
            if (screen != null)
            {
                Submit(screen, "Reset");
                yield return Frames(2);
                // Reset must restore Ability to the left shoulder, Mobility to the right shoulder
                // and the Ultimate to F.
                Check(bindings.PathOf("e", true) == "<Gamepad>/leftShoulder"
                      && bindings.PathOf("mobility", true) == "<Gamepad>/rightShoulder"
                      && bindings.PathOf("ultimate", false) == "<Keyboard>/f",
                      "Reset restores the default bindings");
                Submit(screen, "Back");
                yield return Frames(3);
                // Opened from the ESC menu, Back returns there rather than closing all menus, and
                // CloseMenu then clears it.
                Check(root.OpenMenuId == "esc_menu", $"Back from Controls returns to the ESC menu ({root.OpenMenuId})");
            }
            root.CloseMenu();
            yield return Frames(3);
        }

    }
}
