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
        /// <summary>
        /// Drives the whole self-test as one coroutine; each check goes through Expect, and the
        /// error count it keeps decides the exit code in Finish.
        /// </summary>
        private IEnumerator Run()
        {
            var controller = GameRoot.Instance;

            // Closes the log before quitting, so nothing may write to it afterwards; call it last
            // on a path. Any nonzero error count exits with 1, not with the count.
            void Finish()
            {
                log.WriteLine($"DONE errors={errors}");
                log.Close();
                Application.Quit(errors == 0 ? 0 : 1);
            }

            // A startup run skips the lobby checks entirely and ends the process on its own.
            if (StartupRun())
            {
                yield return StartupTest(controller);
                Finish();
                yield break;
            }

            // Timing starts only once boot is done and the loading screen is gone, so the logged
            // gap covers play content alone.
            while (!controller.Booted || controller.Loading.Visible)
                yield return null;
            float start = Time.realtimeSinceStartup;
            // Two clocks: the millisecond stamp says when the lobby came up, and
            // realtimeSinceStartup measures the wait after it.
            var startMs = StartupClock.NowMs;
            while (!controller.PlayContentReady)
                yield return null;
            log.WriteLine($"the lobby was up at {startMs:0} ms; the play content came {Time.realtimeSinceStartup - start:0.0} s later");

            var room = controller.MasterRoom;
            var m = room.Model;
            string role = LanRole();

            yield return Frames(60);

            Expect(m.TopPopup != null && m.TopPopup.Kind == PopupKind.Name, "the first-run name popup is not showing");
            yield return Shot("01_name_popup");
            // SubmitName returns null on acceptance and something else on refusal; the three
            // checks rely on that.
            Expect(room.SubmitName("x") != null, "a one-letter name was accepted");
            Expect(room.SubmitName("Big Fag Face Man") != null, "a name the word filter made too long was accepted");
            // Both "join" and "join-online" roles, and the game-types joiner, take the name
            // Joiner, so the two sides of a paired run get different names.
            string name = (role != null && role.StartsWith("join")) || GameTypesRole() == "join" ? "Joiner" : "Autopilot";
            Expect(room.SubmitName(name) == null, "the name " + name + " was refused");
            Expect(m.TopPopup == null, "the name popup did not close");
            room.SendChat("hello?");
            yield return Frames(20);
            yield return Shot("01_master_room");

            if (room.ServerOverride != null)
            {
                // Waits at most 900 frames, about 15 s at 60 fps, before judging the connection.
                for (int i = 0; i < 900 && m.Connection != ServerStatus.Online; i++)
                    yield return null;
                Expect(m.Online, $"did not connect to {m.ServerAddress}: {m.OfflineReason}");
                if (m.Online)
                {
                    Expect(m.OnlineCount >= 1 && !string.IsNullOrEmpty(m.ServerName),
                        $"no welcome ({m.ServerName}, {m.OnlineCount} online)");

                    room.ShowChatTab(ChatTab.General);
                    room.SendChat("hello from the autopilot");
                    for (int i = 0; i < 300 && !Echoed(); i++)
                        yield return null;
                    Expect(Echoed(), "the server did not echo our chat line into General");

                    room.SendChat("you fuck off");
                    for (int i = 0; i < 300 && !Masked(); i++)
                        yield return null;
                    // The masked line must appear and no unmasked copy may remain anywhere in
                    // General.
                    Expect(Masked() && !m.General.Lines.Any(UnfilteredInsult), "the server did not filter our chat line with SALT's list");
                    yield return Frames(5);
                    yield return Shot("01_master_online");

                    // The online room test runs only in a plain run, never under a LAN role or a
                    // game-types run.
                    if (role == null && !GameTypesRun())
                        yield return OnlineRoomTest(controller);
                }
            }

            // Only the first mode flag that is set runs its test, then the process ends; KothRun
            // wins over DominationRun when both are set.
            if (FanRun()) { yield return FanTest(controller); Finish(); yield break; }
            if (RingRun()) { yield return RingTest(controller); Finish(); yield break; }
            if (KothRun() || DominationRun())
            {
                yield return KothRun() ? KothTest(controller) : DominationTest(controller);
                Finish();
                yield break;
            }
            if (MobaRun()) { yield return MobaTest(controller); Finish(); yield break; }
            if (DelveRun()) { yield return DelveTest(controller); Finish(); yield break; }
            if (BombRun()) { yield return BombTest(controller); Finish(); yield break; }
            if (FogRun()) { yield return FogTest(controller); Finish(); yield break; }
            if (FriendlyFireRun()) { yield return FriendlyFireTest(controller); Finish(); yield break; }
            if (CreatorRun()) { yield return CreatorTest(controller); Finish(); yield break; }
            if (RoomTypesRun()) { yield return RoomTypesTest(controller); Finish(); yield break; }
            if (HitPauseRun()) { yield return HitPauseTest(controller); Finish(); yield break; }
            if (CleanSweepRun()) { yield return CleanSweepTest(controller); Finish(); yield break; }
            if (CreateFormRun()) { yield return CreateFormTest(controller); Finish(); yield break; }
            if (PayloadRun()) { yield return PayloadTest(controller); Finish(); yield break; }
            if (CtfRun()) { yield return CaptureTheFlagTest(controller); Finish(); yield break; }
            if (GameTypesRun()) { yield return GameTypesRole() == "join" ? GameTypesJoinTest(controller) : GameTypesTest(controller); Finish(); yield break; }
            // Only "host" hosts; any other role joins, and "join-online" passes true.
            if (role != null)
            {
                if (role == "host")
                    yield return LanHostTest(controller);
                else
                    yield return LanJoinTest(controller, role == "join-online");
                Finish();
                yield break;
            }

            var shell = controller.MasterRoomView;

            room.ToggleOptions();
            yield return Frames(10);
            Expect(m.TopPopup != null && m.TopPopup.Kind == PopupKind.Options, "Options did not open");
            // Read after the frames above, so the popup has had time to claim focus.
            GameObject opening = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
            Expect(opening != null && opening.GetComponentInParent<PopupLayer>() != null,
                "Options did not take the keyboard/pad focus");
            Expect(!shell.FrameInteractable && !shell.PracticeButton.IsInteractable(), "the master room stayed usable behind Options");
            Expect(opening != null && shell.Focus.Framed == opening, "no focus frame around the popup's focused control");
            yield return Shot("01_options");

            room.OpenControls();
            yield return Frames(10);
            Expect(controller.OpenMenuId == "controls" && !shell.PopupsInteractable, "the Options popup stayed usable behind Controls");
            // Closing Controls must hand control back to Options and make it interactable again.
            controller.CloseMenu();
            yield return Frames(2);
            Expect(shell.PopupsInteractable
                && m.TopPopup != null && m.TopPopup.Kind == PopupKind.Options, "Options did not come back after Controls");
            var restored = shell.DefaultSelectable();
            Expect(restored != null && restored.name == "ChangeName",
                "the pad restarts Options on " + (restored == null ? "nothing" : restored.name) + ", not its first button");

            room.ToggleOptions();
            Expect(m.TopPopup == null, "Options did not close");
            yield return Frames(2);
            Expect(shell.FrameInteractable, "the master room stayed locked after Options closed");

            // Selecting Practice by hand checks that the focus frame follows any selection; it is
            // cleared after so later steps start with nothing selected.
            EventSystem.current.SetSelectedGameObject(shell.PracticeButton.gameObject);
            yield return Frames(2);
            Expect(shell.Focus.Framed == shell.PracticeButton.gameObject,
                "no focus frame around the focused Practice button");
            yield return Shot("01_focus_frame");
            EventSystem.current.SetSelectedGameObject(null);

            // ----------------------------------------------------- practice
            room.Practice();
            yield return Frames(20);
            Expect(controller.OpenMenuId == "class_pick", "Practice did not open the class picker");
            Expect(!shell.FrameInteractable, "the master room stayed usable behind the class picker");
            yield return Shot("02_practice_pick");

            string[] heroIds = { "wizard", "bully", "engineer", "hobo", "marksman", "archaeologist", "gangster", "gravedigger", "electrician", "scout", "catlady" };
            for (int p = 0; p < heroIds.Length; p++)
            {
                string heroId = heroIds[p];
                // A hero whose class data is absent is skipped, not counted as an error.
                if (controller.Content.GetClassJson(heroId) == null)
                    continue;

                controller.StartTest(heroId);
                Expect(controller.Session?.LocalFighter?.Def.Id == heroId, $"practice did not start {heroId}");
                controller.SpawnSparringBot(smart: false);
                controller.SpawnPlayerBot(BotSkill.Easy);
                controller.SpawnPlayerBot(BotSkill.Hard);
                // The local fighter plays as a Hard bot; seeding from the hero id gives each hero
                // its own seed.
                LocalBrain = controller.Content.Bots.Create(BotSkill.Hard, heroId.GetHashCode());
                // Shots land 240 and 600 frames after the practice starts.
                yield return Frames(240);
                yield return Shot("02_test_" + heroId + "_a");
                yield return Frames(360);
                yield return Shot("02_test_" + heroId + "_b");

                if (controller.Content.Huds.TryGetValue(heroId, out CyleMex.Scripting.ClassHudJson hudDef) && hudDef.abilities != null)
                {
                    foreach (var shotSlot in hudDef.abilities)
                    {
                        Vector2? icon = HoverPoint(hudDef, shotSlot);
                        // Ability slots with no hover point get no tooltip shot.
                        if (icon == null)
                            continue;
                        controller.Hud.MouseOverride = icon;
                        yield return Frames(4);
                        yield return Shot("02_test_" + heroId + "_tip_" + shotSlot);
                    }
                    // Cleared after the loop so the real mouse drives the HUD again.
                    controller.Hud.MouseOverride = null;
                }

                LocalBrain = null;
            }

            yield return DebugMenuTest(controller);
            controller.OpenMenu("esc_menu");
            yield return Frames(20);
            yield return Shot("02_practice_esc_menu");
            LeaveToMainMenu(controller);
            yield return Frames(20);
            Expect(controller.Session == null && controller.CurrentMode == "MasterRoom", "the ESC menu did not return to the master room");
            yield return GamepadTest(controller);

            // ------------------------------------------------- custom room
            room.OpenCreate();
            yield return Frames(20);
            Expect(m.Screen == ContentScreen.CreateCustom, "Create Custom did not open");
            yield return Shot("03_create");

            // Two points or two lives decide a match quickly, which keeps the match loop below
            // inside its frame cap. HostOnline false keeps the room local.
            RoomSettings settings = room.DefaultSettings();
            settings.Name = "Autopilot's game";
            settings.Type = MatchType.Deathmatch;
            settings.ScoreToWin = 2;
            settings.Lives = 2;
            settings.RespawnSeconds = 3;
            settings.Teams = 3;
            settings.HostOnline = false;
            room.CreateGame(settings);
            var gameRoom = room.LocalRoom;
            Expect(gameRoom != null && m.Screen == ContentScreen.Room, "Create Game did not open the room");
            // Everything after this needs the room, so the run stops here without it.
            if (gameRoom == null)
            {
                Finish();
                yield break;
            }
            Expect(gameRoom.WhyNotStart() != null, "a room with only the host could start");
            for (int k = 0; k < 5; k++)
                room.AddBot(null);
            // First throws if AddBot produced no bot member.
            RoomMember bot = gameRoom.Members.First(IsBot);
            room.CycleBotSkill(bot.Id);
            room.ShowChatTab(ChatTab.Game);
            room.SendChat("gl hf");
            room.SendChat("what the fuck");
            Expect(m.Game.Lines.Any(FilteredSwear) && !m.Game.Lines.Any(UnfilteredSwear), "the Game tab's chat was not filtered");
            yield return Frames(20);
            yield return Shot("03_room");

            room.AddTeam();
            // Slot 0 is expected to leave the bot without a team, which must block the start.
            room.MoveMember(bot.Id, 0);
            yield return Frames(10);
            Expect(gameRoom.WhyNotStart() != null, "a room with an unassigned bot could start");
            yield return Shot("03_room_edit");

            // The bot sits on the last team while that team is removed, then goes to the second
            // team so the room is valid again; the check before StartMatch depends on this.
            room.MoveMember(bot.Id, RoomSlots.Of(gameRoom.ActiveTeams.Last()));
            room.RemoveTeam(gameRoom.ActiveTeams.Last());
            room.MoveMember(bot.Id, RoomSlots.Of(gameRoom.ActiveTeams[1]));
            room.PickClass(gameRoom.Local.Id);
            yield return Frames(20);
            Expect(controller.OpenMenuId == "class_pick", "the room's class picker did not open");
            yield return Shot("03_room_class_pick");

            controller.CloseMenu();
            room.OpenSettings();
            yield return Frames(20);
            Expect(m.Screen == ContentScreen.EditSettings, "Settings did not open");
            yield return Shot("03_edit_settings");

            // Applies the form as it stands, with no field changed.
            room.ApplySettings(controller.MasterRoomView.CreateForm.Form);
            Expect(m.Screen == ContentScreen.Room, "Apply did not return to the room");
            room.LeaveRoom();
            yield return Frames(10);
            Expect(m.TopPopup != null && m.TopPopup.Kind == PopupKind.Confirm, "Leave Game did not ask to confirm");
            GameObject answer = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
            Expect(answer != null && answer.name == "NoButton", "the leave popup did not start on its safe answer");
            yield return Shot("03_leave_confirm");

            // False declines, so the room must stay open.
            room.Answer(m.TopPopup, false);
            Expect(m.InRoom, "declining the leave popup left the room");
            Expect(gameRoom.WhyNotStart() == null, "the room cannot start: " + gameRoom.WhyNotStart());

            // ------------------------------------------------------- match
            room.StartMatch();
            Expect(controller.Session != null && controller.Session.Kind == SessionKind.Competitive, "Start Game did not start a match");
            if (controller.Session == null)
            {
                Finish();
                yield break;
            }
            // Only members passing Plays are compared with the roster, not every member.
            Expect(controller.Session.Match.Players.Count == gameRoom.Members.Count(Plays), "the match roster does not match the room");
            // A fixed seed of 99 keeps the local fighter's choices the same from run to run.
            LocalBrain = controller.Content.Bots.Create(BotSkill.Hard, 99);
            yield return Frames(120);
            yield return Shot("04_round_start");

            controller.OpenMenu("esc_menu");
            Click("esc_menu", "audio");
            // The tick is taken before waiting; if the audio screen paused the match it would not
            // advance.
            var tick = controller.Session.Sim.Tick;
            yield return Frames(20);
            Expect(controller.OpenMenuId == "audio", "the ESC menu's Audio did not open the audio screen");
            Expect(controller.Session.Sim.Tick > tick, "the match paused behind the audio screen");
            yield return Shot("04_audio_in_match");
            controller.Menus.Cancel();
            yield return Frames(2);
            Expect(controller.OpenMenuId == "esc_menu", "Back from Audio did not return to the ESC menu");
            controller.CloseMenu();

            int shot = 0;
            bool scored = false;
            // Capped at 7200 frames. A shot is taken at frames 599, 1199 and so on, so at most 12.
            for (int f = 0; f < 7200 && controller.Session.Match.State != MatchState.Finished; f++)
            {
                if (f % 600 == 599)
                    yield return Shot($"05_match_{shot++}");
                // The scoreboard is shot once, in the Playing state, after 300 total damage or
                // from frame 1100, whichever comes first.
                if (!scored && controller.Session.Match.State == MatchState.Playing
                    && (controller.Session.Match.Stats.All.Sum(DamageDealt) >= 300f || f >= 1100))
                {
                    scored = true;
                    yield return ScoreboardShots(controller, "05_scoreboard", controller.Session.Match);
                }
                yield return null;
            }

            if (controller.Session.Match.State == MatchState.Finished)
            {
                yield return Frames(30);
                Expect(controller.OpenMenuId == "win_menu", "the win menu did not open");
                yield return Shot("06_victory");
                Click("win_menu", "again");
                yield return Frames(30);
                Expect(controller.Session == null && m.InRoom && m.Screen == ContentScreen.Room, "Play again did not return to the room");
                yield return Shot("07_back_in_room");
            }
            else
            {
                log.WriteLine("no winner within the time limit");
                // Returns to the room so the next StartMatch begins from the same place as after a
                // win.
                controller.BackToRoom();
            }

            // No brain here, so the local fighter stands idle for the menu checks.
            LocalBrain = null;
            room.StartMatch();
            yield return Frames(60);
            controller.OpenMenu("esc_menu");
            yield return Frames(20);
            yield return Shot("08_match_esc_menu");

            Click("esc_menu", "debug");
            yield return Frames(5);
            Expect(controller.OpenMenuId == "debug", "the ESC menu's Debug did not open the debug menu");
            controller.Run(DebugCommand.Pause);
            // The Pause debug command must be refused while a match runs.
            Expect(!controller.Session.Paused, "a match's clock could be paused");
            controller.Run(DebugCommand.HitboxView);
            yield return Frames(30);
            yield return Shot("08_match_debug");
            // The second toggle turns the hitbox view back off.
            controller.Run(DebugCommand.HitboxView);
            // The same command that opens the debug menu must also close it.
            controller.Run(DebugCommand.OpenMenu);
            yield return Frames(2);
            Expect(!controller.Menus.IsOpen, "F1 did not close the debug menu");

            controller.OpenMenu("esc_menu");
            yield return Frames(5);
            Click("esc_menu", "room");
            yield return Frames(20);
            Expect(controller.Session == null && m.InRoom, "Back to game room did not return to the room");

            room.StartMatch();
            yield return Frames(30);
            controller.OpenMenu("esc_menu");
            Click("esc_menu", "lobby");
            // Checked with no frame wait, so the click must open the confirm menu at once.
            Expect(controller.OpenMenuId == "confirm_leave", "Leave to main menu did not ask first in a custom game (" + controller.OpenMenuId + ")");
            yield return Frames(10);
            yield return Shot("08_match_leave_confirm");
            Click("confirm_leave", "leave");
            yield return Frames(20);
            Expect(controller.Session == null && !m.InRoom && m.Screen == ContentScreen.Home, "Leave to main menu did not close the room");
            yield return Shot("09_master_room_after");

            // The spectator test runs last, after the room has been closed.
            yield return SpectatorTest(controller);
            Finish();
        }
    }
}
