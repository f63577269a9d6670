/*
 * Drives the game through a scripted self-test as a coroutine. It waits for boot and play content,
 * checks the first-run name popup and, when a server override is set, the online connection and
 * server-side chat filtering. It then either hands off to one dedicated test chosen by a run flag
 * or LAN role, or walks the default tour: Options, practice with each hero, a custom room, two
 * matches, the ESC and debug menus, and the spectator test. Checks go through Expect and
 * screenshots through Shot. Every branch that stops early calls Finish before yield break so the
 * log is closed and the process exits.
 */
using System.Collections;
using System.Linq;
using CyleMex.Model;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyleMex.Game
{
    public sealed partial class AutoPilot : MonoBehaviour
    {
        private IEnumerator Run()
        {
            var root = GameRoot.Instance;

            // Writes the error total, closes the log and quits with exit code 0 when no Expect
            // failed and 1 otherwise, so an outside runner can read the result from the exit code
            // alone.
            void Finish()
            {
                log.WriteLine($"DONE errors={errors}");
                log.Close();
                Application.Quit(errors == 0 ? 0 : 1);
            }

            // A startup run skips the lobby entirely and ends right after its own test.
            if (StartupRun())
            {
                yield return StartupTest(root);
                Finish();
                yield break;
            }

            // The timer starts only once boot is done and the loading screen is hidden, so the
            // logged gap measures just the wait for play content.
            while (!root.Booted || root.Loading.Visible)
                yield return null;
            float start = Time.realtimeSinceStartup;
            var startMs = StartupClock.NowMs;
            while (!root.PlayContentReady)
                yield return null;
            log.WriteLine($"the lobby was up at {startMs:0} ms; the play content came {Time.realtimeSinceStartup - start:0.0} s later");

            var lobby = root.MasterRoom;
            var model = lobby.Model;
            string role = LanRole();

            // Sixty frames let the lobby settle before the popup state is read.
            yield return Frames(60);

            Expect(model.TopPopup != null && model.TopPopup.Kind == PopupKind.Name, "the first-run name popup is not showing");
            yield return Shot("01_name_popup");
            // SubmitName returns a refusal reason, and null means the name was taken. This line
            // and the next expect refusals, one for a name below the length limit and one whose
            // filtered form runs past it.
            Expect(lobby.SubmitName("x") != null, "a one-letter name was accepted");
            Expect(lobby.SubmitName("Big Fag Face Man") != null, "a name the word filter made too long was accepted");
            // Join roles get a different name from the host, so the two sides can be told apart in
            // a shared session.
            string name = (role != null && role.StartsWith("join")) || GameTypesRole() == "join" ? "Joiner" : "Autopilot";
            Expect(lobby.SubmitName(name) == null, "the name " + name + " was refused");
            Expect(model.TopPopup == null, "the name popup did not close");
            lobby.SendChat("hello?");
            yield return Frames(20);
            yield return Shot("01_master_room");

            if (lobby.ServerOverride != null)
            {
                // Polls for at most 900 frames and stops early once online. The Expect below
                // rechecks, because the loop also ends on timeout.
                for (int i = 0; i < 900 && model.Connection != ServerStatus.Online; i++)
                    yield return null;
                Expect(model.Online, $"did not connect to {model.ServerAddress}: {model.OfflineReason}");
                if (model.Online)
                {
                    Expect(model.OnlineCount >= 1 && !string.IsNullOrEmpty(model.ServerName),
                        $"no welcome ({model.ServerName}, {model.OnlineCount} online)");

                    lobby.ShowChatTab(ChatTab.General);
                    lobby.SendChat("hello from the autopilot");
                    // Same bounded-poll pattern, up to 300 frames. Echoed is called again
                    // afterwards because the loop can end without success.
                    for (int i = 0; i < 300 && !Echoed(); i++)
                        yield return null;
                    Expect(Echoed(), "the server did not echo our chat line into General");

                    // A swear line whose echo must come back masked, with no unmasked copy left
                    // anywhere in General.
                    lobby.SendChat("you fuck off");
                    for (int i = 0; i < 300 && !Masked(); i++)
                        yield return null;
                    Expect(Masked() && !model.General.Lines.Any(UnfilteredInsult), "the server did not filter our chat line with SALT's list");
                    yield return Frames(5);
                    yield return Shot("01_master_online");

                    // The online room test runs only in the plain tour, not for a LAN role or a
                    // game-types run.
                    if (role == null && !GameTypesRun())
                        yield return OnlineRoomTest(root);
                }
            }

            // The first flag that is set wins, so this order decides which test runs when several
            // flags are on. Each branch finishes and stops.
            if (FanRun()) { yield return FanTest(root); Finish(); yield break; }
            if (RingRun()) { yield return RingTest(root); Finish(); yield break; }
            // King of the hill and domination share one branch. If both flags are set, the king of
            // the hill test runs.
            if (KothRun() || DominationRun())
            {
                yield return KothRun() ? KothTest(root) : DominationTest(root);
                Finish();
                yield break;
            }
            if (MobaRun()) { yield return MobaTest(root); Finish(); yield break; }
            if (DelveRun()) { yield return DelveTest(root); Finish(); yield break; }
            if (BombRun()) { yield return BombTest(root); Finish(); yield break; }
            if (FogRun()) { yield return FogTest(root); Finish(); yield break; }
            if (FriendlyFireRun()) { yield return FriendlyFireTest(root); Finish(); yield break; }
            if (CreatorRun()) { yield return CreatorTest(root); Finish(); yield break; }
            if (RoomTypesRun()) { yield return RoomTypesTest(root); Finish(); yield break; }
            if (HitPauseRun()) { yield return HitPauseTest(root); Finish(); yield break; }
            if (CleanSweepRun()) { yield return CleanSweepTest(root); Finish(); yield break; }
            if (CreateFormRun()) { yield return CreateFormTest(root); Finish(); yield break; }
            if (PayloadRun()) { yield return PayloadTest(root); Finish(); yield break; }
            if (CtfRun()) { yield return CaptureTheFlagTest(root); Finish(); yield break; }
            if (GameTypesRun()) { yield return GameTypesRole() == "join" ? GameTypesJoinTest(root) : GameTypesTest(root); Finish(); yield break; }
            // A "host" role runs the host test. Any other role joins, and "join-online" selects
            // the online variant of the join test.
            if (role != null)
            {
                if (role == "host")
                    yield return LanHostTest(root);
                else
                    yield return LanJoinTest(root, role == "join-online");
                Finish();
                yield break;
            }

            var shell = root.MasterRoomView;

            // Opening Options must move keyboard/pad focus into the popup layer, lock the master
            // room behind it, and draw the focus frame on the focused control.
            lobby.ToggleOptions();
            yield return Frames(10);
            Expect(model.TopPopup != null && model.TopPopup.Kind == PopupKind.Options, "Options did not open");
            GameObject focused = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
            Expect(focused != null && focused.GetComponentInParent<PopupLayer>() != null,
                "Options did not take the keyboard/pad focus");
            Expect(!shell.FrameInteractable && !shell.PracticeButton.IsInteractable(), "the master room stayed usable behind Options");
            Expect(focused != null && shell.Focus.Framed == focused, "no focus frame around the popup's focused control");
            yield return Shot("01_options");

            // Controls opens as a menu over Options. Closing it must make Options usable again and
            // put pad focus back on its first button, ChangeName.
            lobby.OpenControls();
            yield return Frames(10);
            Expect(root.OpenMenuId == "controls" && !shell.PopupsInteractable, "the Options popup stayed usable behind Controls");
            root.CloseMenu();
            yield return Frames(2);
            Expect(shell.PopupsInteractable
                && model.TopPopup != null && model.TopPopup.Kind == PopupKind.Options, "Options did not come back after Controls");
            var restored = shell.DefaultSelectable();
            Expect(restored != null && restored.name == "ChangeName",
                "the pad restarts Options on " + (restored == null ? "nothing" : restored.name) + ", not its first button");

            lobby.ToggleOptions();
            Expect(model.TopPopup == null, "Options did not close");
            yield return Frames(2);
            Expect(shell.FrameInteractable, "the master room stayed locked after Options closed");

            // Selects Practice by hand to check the focus frame follows selection. The selection
            // is cleared afterwards so later steps start with nothing focused.
            EventSystem.current.SetSelectedGameObject(shell.PracticeButton.gameObject);
            yield return Frames(2);
            Expect(shell.Focus.Framed == shell.PracticeButton.gameObject,
                "no focus frame around the focused Practice button");
            yield return Shot("01_focus_frame");
            EventSystem.current.SetSelectedGameObject(null);

            // ----------------------------------------------------- practice
            lobby.Practice();
            yield return Frames(20);
            Expect(root.OpenMenuId == "class_pick", "Practice did not open the class picker");
            Expect(!shell.FrameInteractable, "the master room stayed usable behind the class picker");
            yield return Shot("02_practice_pick");

            // Heroes with no class JSON in the loaded content are skipped rather than counted as
            // failures.
            string[] heroIds = { "wizard", "bully", "engineer", "hobo", "marksman", "archaeologist", "gangster", "gravedigger", "electrician", "scout", "catlady" };
            for (int p = 0; p < heroIds.Length; p++)
            {
                string heroId = heroIds[p];
                if (root.Content.GetClassJson(heroId) == null)
                    continue;

                // Each hero gets a practice session with a plain sparring bot and an easy and a
                // hard player bot. The local fighter is played by a hard bot brain seeded from the
                // hero id, so it acts during the waits.
                root.StartTest(heroId);
                Expect(root.Session?.LocalFighter?.Def.Id == heroId, $"practice did not start {heroId}");
                root.SpawnSparringBot(smart: false);
                root.SpawnPlayerBot(BotSkill.Easy);
                root.SpawnPlayerBot(BotSkill.Hard);
                LocalBrain = root.Content.Bots.Create(BotSkill.Hard, heroId.GetHashCode());
                // Screenshots are taken 240 and then a further 360 frames into each session.
                yield return Frames(240);
                yield return Shot("02_test_" + heroId + "_a");
                yield return Frames(360);
                yield return Shot("02_test_" + heroId + "_b");

                // For each HUD ability with a hover point, the HUD mouse is faked over its icon
                // for four frames to capture the tooltip. The override is cleared after the loop
                // so the real mouse takes over again.
                if (root.Content.Huds.TryGetValue(heroId, out CyleMex.Scripting.ClassHudJson hudDef) && hudDef.abilities != null)
                {
                    foreach (var ability in hudDef.abilities)
                    {
                        Vector2? icon = HoverPoint(hudDef, ability);
                        if (icon == null)
                            continue;
                        root.Hud.MouseOverride = icon;
                        yield return Frames(4);
                        yield return Shot("02_test_" + heroId + "_tip_" + ability);
                    }
                    root.Hud.MouseOverride = null;
                }

                // Clears the bot brain so the next hero, or the menus that follow, are not driven
                // by it.
                LocalBrain = null;
            }

            yield return DebugMenuTest(root);
            root.OpenMenu("esc_menu");
            yield return Frames(20);
            yield return Shot("02_practice_esc_menu");
            // Leaving practice from the ESC menu must end the session and return to MasterRoom
            // mode.
            LeaveToMainMenu(root);
            yield return Frames(20);
            Expect(root.Session == null && root.CurrentMode == "MasterRoom", "the ESC menu did not return to the master room");
            yield return GamepadTest(root);

            // ------------------------------------------------- custom room
            lobby.OpenCreate();
            yield return Frames(20);
            Expect(model.Screen == ContentScreen.CreateCustom, "Create Custom did not open");
            yield return Shot("03_create");

            // Deathmatch to 2 points, 2 lives, 3 s respawn, 3 teams, not hosted online. This keeps
            // the match short enough to finish inside the frame budget below.
            RoomSettings settings = lobby.DefaultSettings();
            settings.Name = "Autopilot's game";
            settings.Type = MatchType.Deathmatch;
            settings.ScoreToWin = 2;
            settings.Lives = 2;
            settings.RespawnSeconds = 3;
            settings.Teams = 3;
            settings.HostOnline = false;
            lobby.CreateGame(settings);
            var gameRoom = lobby.LocalRoom;
            Expect(gameRoom != null && model.Screen == ContentScreen.Room, "Create Game did not open the room");
            // Without a room none of the later steps can run, so the test ends here.
            if (gameRoom == null)
            {
                Finish();
                yield break;
            }
            // A host alone must not be able to start. Five bots are added next, and the first bot
            // member is used for the skill and team moves.
            Expect(gameRoom.WhyNotStart() != null, "a room with only the host could start");
            for (int k = 0; k < 5; k++)
                lobby.AddBot(null);
            RoomMember bot = gameRoom.Members.First(IsBot);
            lobby.CycleBotSkill(bot.Id);
            lobby.ShowChatTab(ChatTab.Game);
            lobby.SendChat("gl hf");
            // Game-tab filtering is checked on the very next line with no frames in between, so it
            // must have happened inside SendChat.
            lobby.SendChat("what the fuck");
            Expect(model.Game.Lines.Any(FilteredSwear) && !model.Game.Lines.Any(UnfilteredSwear), "the Game tab's chat was not filtered");
            yield return Frames(20);
            yield return Shot("03_room");

            // Moving the bot to slot 0 is expected to leave it unassigned, which must block the
            // start.
            lobby.AddTeam();
            lobby.MoveMember(bot.Id, 0);
            yield return Frames(10);
            Expect(gameRoom.WhyNotStart() != null, "a room with an unassigned bot could start");
            yield return Shot("03_room_edit");

            // The bot goes to the last team, that team is removed, and the bot is moved to the
            // second active team. This needs at least two active teams left and should make the
            // room startable again.
            lobby.MoveMember(bot.Id, RoomSlots.Of(gameRoom.ActiveTeams.Last()));
            lobby.RemoveTeam(gameRoom.ActiveTeams.Last());
            lobby.MoveMember(bot.Id, RoomSlots.Of(gameRoom.ActiveTeams[1]));
            lobby.PickClass(gameRoom.Local.Id);
            yield return Frames(20);
            Expect(root.OpenMenuId == "class_pick", "the room's class picker did not open");
            yield return Shot("03_room_class_pick");

            root.CloseMenu();
            lobby.OpenSettings();
            yield return Frames(20);
            Expect(model.Screen == ContentScreen.EditSettings, "Settings did not open");
            yield return Shot("03_edit_settings");

            // Applying the form as it stands must return to the room screen.
            lobby.ApplySettings(root.MasterRoomView.CreateForm.Form);
            Expect(model.Screen == ContentScreen.Room, "Apply did not return to the room");
            lobby.LeaveRoom();
            yield return Frames(10);
            // Leave Game must ask first and start focus on NoButton. Declining must keep the
            // player in the room, which must now be able to start.
            Expect(model.TopPopup != null && model.TopPopup.Kind == PopupKind.Confirm, "Leave Game did not ask to confirm");
            GameObject answer = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
            Expect(answer != null && answer.name == "NoButton", "the leave popup did not start on its safe answer");
            yield return Shot("03_leave_confirm");

            lobby.Answer(model.TopPopup, false);
            Expect(model.InRoom, "declining the leave popup left the room");
            Expect(gameRoom.WhyNotStart() == null, "the room cannot start: " + gameRoom.WhyNotStart());

            // ------------------------------------------------------- match
            lobby.StartMatch();
            Expect(root.Session != null && root.Session.Kind == SessionKind.Competitive, "Start Game did not start a match");
            if (root.Session == null)
            {
                Finish();
                yield break;
            }
            Expect(root.Session.Match.Players.Count == gameRoom.Members.Count(Plays), "the match roster does not match the room");
            // A fixed seed of 99 gives the hard bot brain the same behaviour each run.
            LocalBrain = root.Content.Bots.Create(BotSkill.Hard, 99);
            yield return Frames(120);
            yield return Shot("04_round_start");

            root.OpenMenu("esc_menu");
            Click("esc_menu", "audio");
            // The tick is saved before waiting so the next check can prove the simulation kept
            // running while the audio screen was open.
            var tick = root.Session.Sim.Tick;
            yield return Frames(20);
            Expect(root.OpenMenuId == "audio", "the ESC menu's Audio did not open the audio screen");
            Expect(root.Session.Sim.Tick > tick, "the match paused behind the audio screen");
            yield return Shot("04_audio_in_match");
            root.Menus.Cancel();
            yield return Frames(2);
            Expect(root.OpenMenuId == "esc_menu", "Back from Audio did not return to the ESC menu");
            root.CloseMenu();

            int shot = 0;
            bool scored = false;
            // Runs at most 7200 frames and screenshots every 600th (f = 599, 1199, ...). The
            // scoreboard is captured once, in Playing state, after total damage reaches 300 or
            // from frame 1100 on, whichever comes first.
            for (int f = 0; f < 7200 && root.Session.Match.State != MatchState.Finished; f++)
            {
                if (f % 600 == 599)
                    yield return Shot($"05_match_{shot++}");
                if (!scored && root.Session.Match.State == MatchState.Playing
                    && (root.Session.Match.Stats.All.Sum(DamageDealt) >= 300f || f >= 1100))
                {
                    scored = true;
                    yield return ScoreboardShots(root, "05_scoreboard", root.Session.Match);
                }
                yield return null;
            }

            // A finished match must open the win menu, and "again" must return to the room.
            // Otherwise the game is sent back to the room so the steps below still have one.
            if (root.Session.Match.State == MatchState.Finished)
            {
                yield return Frames(30);
                Expect(root.OpenMenuId == "win_menu", "the win menu did not open");
                yield return Shot("06_victory");
                Click("win_menu", "again");
                yield return Frames(30);
                Expect(root.Session == null && model.InRoom && model.Screen == ContentScreen.Room, "Play again did not return to the room");
                yield return Shot("07_back_in_room");
            }
            else
            {
                log.WriteLine("no winner within the time limit");
                root.BackToRoom();
            }

            // The second match runs with no bot brain, so the local fighter stays idle.
            LocalBrain = null;
            lobby.StartMatch();
            yield return Frames(60);
            root.OpenMenu("esc_menu");
            yield return Frames(20);
            yield return Shot("08_match_esc_menu");

            Click("esc_menu", "debug");
            yield return Frames(5);
            Expect(root.OpenMenuId == "debug", "the ESC menu's Debug did not open the debug menu");
            // The debug Pause command must not pause a competitive match. Hitbox view is toggled
            // on for the screenshot and off again, and the OpenMenu command toggles the debug menu
            // closed.
            root.Run(DebugCommand.Pause);
            Expect(!root.Session.Paused, "a match's clock could be paused");
            root.Run(DebugCommand.HitboxView);
            yield return Frames(30);
            yield return Shot("08_match_debug");
            root.Run(DebugCommand.HitboxView);
            root.Run(DebugCommand.OpenMenu);
            yield return Frames(2);
            Expect(!root.Menus.IsOpen, "F1 did not close the debug menu");

            root.OpenMenu("esc_menu");
            yield return Frames(5);
            // "room" from the ESC menu must end the match and keep the room.
            Click("esc_menu", "room");
            yield return Frames(20);
            Expect(root.Session == null && model.InRoom, "Back to game room did not return to the room");

            lobby.StartMatch();
            yield return Frames(30);
            root.OpenMenu("esc_menu");
            // In a custom game "lobby" must open confirm_leave at once, before any frame passes.
            // Confirming must close the room and show Home.
            Click("esc_menu", "lobby");
            Expect(root.OpenMenuId == "confirm_leave", "Leave to main menu did not ask first in a custom game (" + root.OpenMenuId + ")");
            yield return Frames(10);
            yield return Shot("08_match_leave_confirm");
            Click("confirm_leave", "leave");
            yield return Frames(20);
            Expect(root.Session == null && !model.InRoom && model.Screen == ContentScreen.Home, "Leave to main menu did not close the room");
            yield return Shot("09_master_room_after");

            // The spectator test runs last, starting from Home with no room, and Finish follows
            // it.
            yield return SpectatorTest(root);
            Finish();
        }
    }
}
