/*
 * Drives two scripted play-throughs as coroutines on a GameRoot. The first builds a Rounds form
 * and then a Capture the Flag game through the create panel, and plays it with LocalBrain set to a
 * Hard bot. The second sets up a three-team Rounds game with Clean Sweep and stages a sweep by
 * hand. Both run in the same order: open the create panel, change a cloned form and reopen it,
 * check its rows, submit, wait for master.LocalRoom, add bots, start, then watch root.Session's
 * match. Failures go to Expect or Check with a message, and Shot takes screenshots along the way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using CyleMex.Client;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Presentation;
using CyleMex.Scripting;
using CyleMex.Server;
using MatchType = CyleMex.Model.MatchType;

namespace CyleMex.Game
{
    public sealed partial class AutoPilot : MonoBehaviour
    {
        private IEnumerator CaptureTheFlagFlow(GameRoot root)
        {
            MasterRoomController master = root.MasterRoom;
            var model = master.Model;
            var view = root.MasterRoomView;
            master.OpenCreate();
            yield return Frames(5);

            CreateGamePanel create = view.CreateForm;
            // Changes go to a clone that is handed to Open, and the checks below read create.Form,
            // so they test what the panel made of those settings.
            var switchForm = create.Form.Clone();
            switchForm.Host = HostMode.ThisPc;
            switchForm.Type = MatchType.Rounds;
            // Mounts = 1 and RoundWins = 1 turn both switches on, and the checks after it expect
            // the Allow Mounts and Round Wins toggles to show that.
            switchForm.Mode = new ModeTuning { Mounts = 1, RoundWins = 1 };
            create.Open(switchForm, edit: false);
            yield return Frames(3);
            Expect(create.Form.Type == MatchType.Rounds,
                "the switches' form is on " + create.Form.Type + ", not Rounds");
            Expect(RowToggle("RoundWins", ref create)?.isOn ?? false,
                "no Round Wins toggle on Rounds, or it is off");
            Expect(RowToggle("AllowMounts", ref create)?.isOn ?? false,
                "no Allow Mounts toggle, or it is off though the room turned mounts on");
            Expect(RowRect("MountSpeed", ref create) != null && RowRect("MountCast", ref create) != null,
                "mounts on, but no Mount Speed or Mount Cast rows");
            var scoreLabel = create.transform.Find("Body/Label_ScoretoWin")?.GetComponent<Text>();
            Expect(scoreLabel != null && scoreLabel.text == "Rounds to Win",
                "the score row is not Rounds to Win with Round Wins on");

            Expect(RowRect("ZoomOut", ref create) != null, "no Max Zoom Out row");
            // Each of the four lowest rows is checked against each of the three buttons, twelve
            // pairs in all, so a taller form cannot push a row under CreateGame, Default or Cancel
            // unnoticed.
            foreach (string above in new[] { "MountCast", "RingDamage", "AllowMounts", "ZoomOut" })
                foreach (string action in new[] { "CreateGame", "Default", "Cancel" })
                    Expect(!Overlap(RowRect(above, ref create), RowRect(action, ref create)), "the form's " + above +
                        " row overlaps its " + action + " button");
            yield return FormTabsClear(create, "on Rounds with mounts on");
            yield return Shot("ctf_00_create_rounds_switches");

            // Turning Allow Mounts off takes the mount's rows away again.
            RowToggle("AllowMounts", ref create).isOn = false;
            yield return Frames(3);
            // With the toggle off, the form records Mounts as 2, not 0, and the Mount Speed row
            // must be gone.
            Expect(create.Form.Mode.Mounts == 2
                && RowRect("MountSpeed", ref create) == null, "turning mounts off left the mount's rows");

            // Capture the Flag defaults to mounts on.
            var ctfForm = create.Form.Clone();
            ctfForm.Host = HostMode.Offline;
            // Clearing Mode and going Offline lets the arena's own defaults show. The loop below
            // presses ArenaNext at most 20 times and stops early if the button is missing, so an
            // unreachable arena ends in the failed Expect rather than a hang.
            ctfForm.Mode = default;
            create.Open(ctfForm, edit: false);
            yield return Frames(2);
            for (int i = 0; i < 20 && create.Form.ArenaId != "banner_gulch"; i++)
            {
                Button next = create.transform.Find("Body/ArenaNext")?.GetComponent<Button>();
                if (next == null) break;
                next.onClick.Invoke();
                yield return Frames(2);
            }
            Expect(create.Form.ArenaId == "banner_gulch", "the Arena row did not reach Banner Gulch");
            Expect(create.Form.CustomMode == "ctf",
                "Banner Gulch's form is on " + create.Form.Type + ", not Capture the Flag");
            // Three captures and 30-second respawn waves are the defaults being checked. The
            // respawn is cut to 10 only after the Capture the Flag screenshot.
            Expect(create.Form.ScoreToWin == 3 && create.Form.RespawnSeconds == 30,
                "Capture the Flag's usual settings: " + create.Form.ScoreToWin + " captures, "
                + create.Form.RespawnSeconds + " s waves");
            yield return Frames(3);
            Transform allowMounts = create.transform.Find("Body/AllowMounts");
            Expect(allowMounts != null
                && allowMounts.GetComponent<Toggle>()?.isOn == true,
                "mounts are not on by default in Capture the Flag");
            yield return Shot("ctf_01_create");
            create.Form.Name = "Autopilot's flags";
            create.Form.RespawnSeconds = 10;            // shots, not a 30-second thinking spell
            create.Submit();

            // The room takes a beat to open; wait for it.
            for (int i = 0; i < 600 && master.LocalRoom == null; i++) yield return null;
            // The wait above gives up after 600 frames, and a null room then ends the flow after
            // the failed Expect.
            OfflineRoom room = master.LocalRoom;
            Expect(room != null, "the Capture the Flag game did not open");
            if (room == null) yield break;
            Expect(room.ActiveTeams.Count == 2
                && room.ActiveTeams[0] == Team.Red && room.ActiveTeams[1] == Team.Blue,
                "Capture the Flag is Red against Blue");
            // WhyNotAddTeam returns a reason when a team cannot be added, so a non-null answer
            // means Capture the Flag is held to its two teams.
            Expect(room.WhyNotAddTeam() != null, "a third team could be added to Capture the Flag");
            // Five bots are added, and the twenty frames after let the room show them before its
            // screenshot.
            for (int added = 0; added < 5; added++)
                master.AddBot();
            yield return Frames(20);
            yield return Shot("ctf_02_room");

            Expect(room.WhyNotStart() == null, "the room cannot start: " + room.WhyNotStart());
            master.StartMatch();
            Expect(root.Session != null && root.Session.Match.Rules.Custom?.Id == "ctf",
                "Start Game did not start Capture the Flag");
            // Without a session there is no match to watch, so the flow stops here after the
            // failed Expect.
            if (root.Session == null) yield break;

            // LocalBrain is set to a Hard bot from the content's bot list for the play below, and
            // is set back to null at the end of the flow.
            LocalBrain = root.Content.Bots.Create(BotSkill.Hard, 2024);
            yield return Frames(260);
            yield return Shot("ctf_03_start");

            var match = root.Session.Match;
            bool mounted = false, takenScreen = false, ghostScreen = false, anyTaken = false;
            int shots = 0;
            Fighter local;
            // 21600 passes of one frame each make six minutes at 60 frames a second, the span the
            // anyTaken message names. Frames spent waiting for screenshots are not counted, so the
            // real play runs longer. The loop ends early on Victory.
            for (int i = 0; i < 21600 && match.State != MatchState.Victory; i++)
            {
                local = root.Session?.LocalFighter;
                anyTaken |= FlagTaken(Team.Red, ref create) || FlagTaken(Team.Blue, ref create);
                // The mounted, flag-taken and ghost screenshots are each taken once, the first
                // time their condition holds, and the bool beside each one stops repeats.
                if (!mounted && local != null && local.HasStatus("mounted"))
                {
                    mounted = true;
                    yield return Frames(10);
                    yield return Shot("ctf_04_mounted");
                }
                if (!takenScreen && (FlagTaken(Team.Red, ref create) || FlagTaken(Team.Blue, ref create)))
                {
                    takenScreen = true;
                    yield return Frames(30);
                    yield return Shot("ctf_05_flag_taken");
                }
                // The ghost shot waits until RespawnTimer is under 240, not just for IsGhost.
                if (!ghostScreen && local != null && local.IsGhost && local.RespawnTimer < 240)
                {
                    ghostScreen = true;
                    yield return Shot("ctf_06_ghost_at_graveyard");
                }
                // i % 1800 == 1799 fires at i = 1799, 3599 and so on: a numbered play shot every
                // 1800 passes, at most twelve in the 21600.
                if (i % 1800 == 1799)
                    yield return Shot("ctf_07_play_" + shots++);
                yield return null;
            }
            Expect(anyTaken, "nobody took a flag in six minutes");
            // The log line records the scores and which shots were taken, whether or not the match
            // reached Victory.
            log.WriteLine("ctf: scores " + string.Join(", ", match.Scores.Select(kv => kv.Key + "=" + kv.Value))
                + ", state " + match.State + ", mounted shot " + mounted + ", ghost shot " + ghostScreen);
            if (match.State == MatchState.Victory)
            {
                yield return Frames(30);
                yield return Shot("ctf_08_victory");
            }
            LocalBrain = null;
        }

        private IEnumerator CleanSweepFlow(GameRoot root)
        {
            MasterRoomController master = root.MasterRoom;
            var view = root.MasterRoomView;
            master.OpenCreate();
            yield return Frames(5);

            CreateGamePanel create = view.CreateForm;
            var deathmatch = create.Form.Clone();
            deathmatch.Host = HostMode.Offline;
            deathmatch.Type = MatchType.Deathmatch;
            create.Open(deathmatch, edit: false);
            yield return Frames(3);
            // FormChild is asked for the switch by name. Deathmatch must have none, and Rounds,
            // opened next, must have one.
            Expect(FormChild("CleanSweep") == null, "a Clean Sweep switch on Deathmatch");

            var rounds = create.Form.Clone();
            rounds.Type = MatchType.Rounds;
            rounds.ScoreToWin = 50;
            create.Open(rounds, edit: false);
            yield return Frames(3);
            var sweep = FormChild("CleanSweep")?.GetComponent<Toggle>();
            Expect(sweep != null, "no Clean Sweep switch on Rounds");
            if (sweep == null) yield break;
            // Setting isOn off and then on makes the toggle change value whatever it held before,
            // since a Unity Toggle raises onValueChanged only on a change. The form is then
            // expected to hold CleanSweep == 1.
            sweep.isOn = false;
            sweep.isOn = true;
            yield return Frames(3);
            Expect(create.Form.Mode.CleanSweep == 1, "the switch did not turn Clean Sweep on");
            CheckSwitchRows("");
            yield return Shot("sweep_01_create");

            var full = create.Form.Clone();
            // Fog, Friendly Fire and Hit Pause are turned on in a clone alongside Clean Sweep, so
            // CheckSwitchRows runs with more switch rows showing, and the reopen must keep
            // CleanSweep at 1.
            full.Mode.Fog = 1;
            full.Mode.FriendlyFire = 1;
            full.Mode.HitPause = 1;
            create.Open(full, edit: false);
            yield return Frames(3);
            CheckSwitchRows("with the Fog of War, Friendly Fire and Hit Pause on");
            Expect(create.Form.Mode.CleanSweep == 1, "reopening the form lost Clean Sweep");
            yield return Shot("sweep_02_create_full");

            // Fog and Friendly Fire are turned off again before submitting, Hit Pause stays on,
            // and Teams = 3 asks for three teams.
            create.Form.Mode.Fog = 0;
            create.Form.Mode.FriendlyFire = 0;
            create.Form.Name = "Autopilot's clean sweep";
            create.Form.Teams = 3;
            create.Submit();

            for (int i = 0; i < 600 && master.LocalRoom == null; i++) yield return null;
            OfflineRoom room = master.LocalRoom;
            Expect(room != null, "the Clean Sweep game did not open");
            if (room == null) yield break;
            Expect(room.ActiveTeams.Count == 3, "three teams asked, " + room.ActiveTeams.Count + " in the room");
            if (room.ActiveTeams.Count != 3) yield break;
            var trio = room.ActiveTeams.ToList();

            // One bot joins the first team and later becomes the sweeper, two join the second and
            // one the third. The player's side thus faces three foes over two teams, as the foes
            // check below expects.
            master.AddBot(trio[0]);
            master.AddBot(trio[1]);
            master.AddBot(trio[1]);
            master.AddBot(trio[2]);
            yield return Frames(20);

            Expect(room.WhyNotStart() == null, "the room cannot start: " + room.WhyNotStart());
            master.StartMatch();
            var session = root.Session;
            Expect(session != null && session.Match.Rules.CleanSweeps, "the match did not start with Clean Sweep");
            if (session == null) yield break;
            var match = session.Match;
            for (int i = 0; i < 1200 && match.State != MatchState.Playing; i++) yield return null;

            var me = session.LocalFighter;
            Expect(me != null && me.Team == trio[0], "the player is not on " + trio[0]);
            if (me == null) yield break;
            var foes = match.Players.Where(p => p.Fighter != null && p.Fighter.Team != me.Team).Select(p => p.Fighter).ToList();
            Expect(foes.Count == 3 && match.Scores.Count == 3,
                "not three foes on two other teams (" + foes.Count + " foes, " + match.Scores.Count + " teams)");
            if (foes.Count != 3) yield break;
            // Every bot's inputs are locked, so no one acts on its own while the sweep is staged
            // by hand.
            foreach (var bot in match.Players.Where(p => p.IsBot && p.Fighter != null))
                bot.Fighter.Locks |= LockFlags.Inputs;
            var teamBot = match.Players.FirstOrDefault(p => p.IsBot && p.Fighter != null && p.Fighter.Team == me.Team);
            Expect(teamBot != null, "no bot on the player's team");
            if (teamBot == null) yield break;
            var sweeper = teamBot.Fighter;
            Vector2 toCentre = match.World.Config.Bounds.center - me.Position;
            // The sweeper is placed 350 units from the player toward the arena's centre, or to the
            // right when the player stands within one unit of it. That gap lets the later checks
            // tell a camera on the sweeper from one on the player.
            sweeper.Position = me.Position + (toCentre.sqrMagnitude > 1f ? toCentre.normalized : Vector2.right) * 350f;
            Expect(root.Content.Sounds.TryGetValue("cleanSweep", out var sound) && root.Assets.Sound(sound.file) != null,
                "no announcer's call (cleanSweep) to play");

            // The camera is centred before ArenaScale is read, so wideBefore is the normal scale
            // the close-in is compared with.
            if (!((IDebugMenu)root).CenteredCamera) root.Run(DebugCommand.CenterCamera);
            float wideBefore = ArenaScale();
            // The team's score is read before the kills, and a team missing from Scores counts as
            // 0.
            int before = match.Scores.TryGetValue(me.Team, out int held) ? held : 0;
            foreach (var foe in foes)
                foe.TakeDamage(100000f, me.Team, Vector2.up, sweeper.Id);

            // At most 120 ticks wait for the round to leave Playing.
            for (int i = 0; i < 120 && match.State == MatchState.Playing; i++) yield return Ticks(1);
            int after = (match.Scores.TryGetValue(me.Team, out int gained) ? gained : 0) - before;
            log.WriteLine("clean sweep: the round ended in " + match.State + ", " + me.Team + " scored " + after);
            Check(match.State == MatchState.RoundOver, "the round ended (" + match.State + ")");
            // Three kills at two points each make the 6 checked here.
            Check(after == 6, me.Team + "'s three kills count twice (" + after + ")");
            Check(match.Sweeping, "the round over does not show the sweep off");
            yield return Frames(2);
            Check(UnityEngine.Object.FindObjectsOfType<Text>().Any(t => t.text == "CLEAN SWEEP"), "the HUD calls CLEAN SWEEP");
            Check(root.Frame.Showcasing && root.Frame.Camera.Showcase, "the camera is not showing the sweep off");
            yield return Shot("sweep_03_called");

            // After 60 more ticks the round must still be over, with the showcase on the sweeper.
            for (int i = 0; i < 60; i++) yield return Ticks(1);
            Check(match.State == MatchState.RoundOver,
                "the sweep's round over is over after a second (" + match.State + ")");
            Vector2 middle = new Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height) / 2f;
            Vector2 sweeperAt = ((IWorldPointer)root.View).SimToScreen(sweeper.Position);
            float wideNow = ArenaScale();
            log.WriteLine("clean sweep: the sweeper " + teamBot.Name + " at " + sweeperAt + " on a "
                + UnityEngine.Screen.width + "x" + UnityEngine.Screen.height + " screen; 100 px of arena "
                + wideBefore.ToString("0") + " -> " + wideNow.ToString("0") + " screen px");
            // The sweeper must sit within a tenth of the screen height of the middle, and the
            // player more than a fifth away. The arena scale must exceed 1.3 times its earlier
            // value: 200 screen px per 100 before needs more than 260 now.
            Check((sweeperAt - middle).magnitude < UnityEngine.Screen.height * 0.1f,
                "the sweeper is not in the middle of the screen (" + sweeperAt + ", middle " + middle + ")");
            Check((((IWorldPointer)root.View).SimToScreen(me.Position) - middle).magnitude > UnityEngine.Screen.height * 0.2f,
                "the camera stayed on the player");
            Check(wideNow > wideBefore * 1.3f, "the camera did not close in ("
                + wideBefore.ToString("0") + " -> " + wideNow.ToString("0") + " px per 100)");
            yield return Shot("sweep_04_showcase");
            // Up to 210 more ticks wait for the round over to end. The next state must be
            // RoundStart or Playing, and the showcase must be off two frames later.
            for (int i = 0; i < 210 && match.State == MatchState.RoundOver; i++) yield return Ticks(1);
            Check(match.State == MatchState.RoundStart || match.State == MatchState.Playing,
                "no next round after the sweep (" + match.State + ")");
            yield return Frames(2);
            Check(!root.Frame.Showcasing, "the showcase outlasted the round over");
        }
    }
}
