/*
 * Two coroutines of the AutoPilot MonoBehaviour drive the lobby through scripted steps, waiting
 * frame by frame in bounded loops, checking each outcome with Expect and capturing images with
 * Shot. OnlineRoomFlow goes from Quick Match on an empty server, through a failed join, the Join
 * Custom list and the Create form, into a hosted online room with a bot, then plays a match, uses
 * Play again and leaves. OfflineTypedGameFlow steps the Create form's Game Type and Arena buttons
 * until the given type and a custom map are chosen, opens an offline room, plays a match under a
 * local bot brain and checks that content swaps back when stepping out. Both read the lobby
 * controller's model after each action, so each step depends on the previous one leaving the
 * screen and popup where it expects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameCommons.CustomContent;
using CyleMex.Client;
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Action = System.Action;
using PInput = UnityEngine.InputSystem.Mouse;
using PKey = UnityEngine.InputSystem.Key;
using PKeyboard = UnityEngine.InputSystem.Keyboard;
using PMouse = UnityEngine.InputSystem.Mouse;
using MatchType = CyleMex.Model.MatchType;

namespace CyleMex.Game
{
    /// <summary>Drives the game's painted front door for screenshots, checking the joining as well.</summary>
    public sealed partial class AutoPilot : MonoBehaviour
    {
        /// <summary>Walks the join screen and the Create Game form, locally and on the server.</summary>
        /// <param name="root">GameRoot.</param>
        IEnumerator OnlineRoomFlow(GameRoot root)
        {
            MasterRoomController lobby = root.MasterRoom;
            var model = lobby.Model;
            RoomSettings settings;
            lobby.QuickMatch();
            var sawWaiting = false;
            // Waits at most 300 passes for the Confirm popup; each pass yields either one frame or
            // the Waiting shot, so the loop ends early as soon as Confirm appears.
            for (var i = 0; i < 300 && model.TopPopup?.Kind != PopupKind.Confirm; i++)
            {
                // sawWaiting makes the Waiting popup photographed only once; the continue skips
                // that pass's extra frame wait because the shot already yielded.
                if (!sawWaiting && model.TopPopup?.Kind == PopupKind.Waiting)
                {
                    sawWaiting = true;
                    yield return Shot("01_waiting");
                    continue;
                }
                yield return null;
            }

            // Runs even when the loop timed out, and also checks the title so that some other
            // Confirm popup does not pass.
            Expect(model.TopPopup?.Kind == PopupKind.Confirm && model.TopPopup.Title == "Quick Match", "Quick Match on an empty server did not offer to create a game");
            yield return Shot("01_quick_match_none");

            // Answering false declines creating a game; the null check covers a timeout that left
            // no popup.
            if (model.TopPopup != null)
                lobby.Answer(model.TopPopup, false);
            yield return new WaitForSecondsRealtime(2.2f);

            // The Expect below treats this as a game that does not exist, so an Error popup is the
            // expected outcome.
            lobby.JoinGame(4321, "", false);

            for (var i = 0; i < 300 && model.TopPopup?.Kind != PopupKind.Error; i++)
                yield return null;

            Expect(model.TopPopup?.Kind == PopupKind.Error, "joining a game that isn't there showed no error");
            yield return Shot("01_error");

            // Answering true dismisses the error so the next screen can open.
            if (model.TopPopup != null)
                lobby.Answer(model.TopPopup, true);

            yield return Frames(3);
            lobby.OpenJoin();
            // A negative UpdatedAt means no list has arrived yet; the loop waits up to 300 frames
            // for a non-negative time.
            for (var i = 0; i < 300 && lobby.Games.UpdatedAt < 0; i++)
                yield return null;

            Expect(model.Screen == ContentScreen.JoinCustom && lobby.Games.Polling, "Join Custom did not open and poll");
            Expect(lobby.Games.UpdatedAt >= 0, "the server's game list never arrived");
            yield return Frames(5);
            yield return Shot("02_join_list");

            lobby.Back();
            // Leaving Join Custom must stop the list polling that opening it started.
            Expect(model.Screen == ContentScreen.Home && !lobby.Games.Polling, "Back from Join Custom did not stop polling");

            lobby.OpenCreate();
            yield return Frames(5);

            // DefaultSettings is checked on its own before any field is set, so the assertion sees
            // the real default.
            settings = lobby.DefaultSettings();
            Expect(settings.HostOnline, "the Create form does not default to the online server while connected");
            yield return Shot("02_create_online");

            // Set explicitly so the rest of the flow still hosts online even if the default check
            // above failed.
            settings.HostOnline = true;
            settings.Name = "Autopilot online";
            settings.Type = MatchType.Elimination;
            settings.ScoreToWin = 99;
            settings.Lives = 99;
            settings.RespawnSeconds = 1;
            // When OnlineArena returns null the default arena stays; either way the chosen id is
            // logged.
            var arena = OnlineArena(); if (arena != null) settings.ArenaId = arena;
            log.WriteLine("online room on " + settings.ArenaId);

            lobby.CreateGame(settings);
            for (var i = 0; i < 600 && !SeatedWithClass(lobby, model); i++)
                yield return null;

            // Every later step dereferences online, so the flow stops here when no room was
            // opened.
            var online = lobby.OnlineRoom;
            Expect(online != null && model.Screen == ContentScreen.Room, "Create Game online did not open the server's room");
            if (online == null)
                yield break;

            Expect(online.IsHost && SeatedWithClass(lobby, model), "the online room's creator was not seated with a class");
            // If the server seated the creator with another class, the class is changed and the
            // loop waits up to 300 frames for the server to report bully back.
            if (online.Local.ClassId != "bully")
            {
                online.Model.SetClass("bully");
                for (var i = 0; i < 300 && online.Local?.ClassId != "bully"; i++)
                    yield return null;
                Expect(online.Local?.ClassId == "bully", "the online room's creator could not pick the bully");
            }

            lobby.ShowChatTab(ChatTab.Game);
            lobby.SendChat("gl hf online");
            lobby.AddBot(null);
            // Breaks only when all three hold together: a bot is present, the room reports no
            // reason blocking start, and the chat line came back; otherwise it gives up after 300
            // frames.
            for (var i = 0; i < 300; i++)
            {
                if (System.Linq.Enumerable.Count(online.Members, m => m.IsBot) > 0 && online.WhyNotStart() == null && GameChatEchoed(lobby, model))
                    break;
                yield return null;
            }

            // Checks exactly one bot, so a duplicated Add Bot also fails.
            Expect(System.Linq.Enumerable.Count(online.Members, m => m.IsBot) == 1, "Add Bot did not add a bot to the online room");
            Expect(GameChatEchoed(lobby, model), "the room's Game chat did not echo our line");
            Expect(online.WhyNotStart() == null, "the online room cannot start: " + online.WhyNotStart());
            yield return Frames(5);
            yield return Shot("03_room_online_host");

            lobby.StartMatch();
            // Exits either when a countdown begins or when the match is already running; the
            // countdown shot is taken only in the first case.
            for (var i = 0; i < 300 && !online.CountingDown && !lobby.Session.InMatch; i++)
                yield return null;
            if (online.CountingDown)
            {
                yield return Frames(20);
                yield return Shot("03_room_countdown");
            }

            for (var i = 0; i < 900 && !lobby.Session.InMatch; i++)
                yield return null;

            Expect(lobby.Session.InMatch, "the online match did not start");
            if (lobby.Session.InMatch)
            {
                // GameRoot is used through its IDebugMenu interface to turn on name and chat
                // overlays for the match shots; they are turned off again before Play again.
                IDebugMenu debug = root;
                debug.Options.Set(DebugLayers.PlayerNames, true);
                debug.Options.Set(DebugLayers.Chat, true);
                var centered = debug.CenteredCamera;
                // The camera is centered only if it was not already, and the same command runs
                // again further down under the same condition, so the camera option is left as it
                // was found.
                if (!centered)
                    root.Run(DebugCommand.CenterCamera);
                yield return FeelRun(root);
                yield return Shot("05_match_remote");
                var net = root.OnlineMatch;
                var pred = net?.Prediction;
                Expect(pred != null && pred.HasState && pred.Blocks > 0, "the own fighter was not predicted in the online match");
                if (pred != null)
                {
                    var mine = net.LocalFighter;
                    // Takes the newest full snapshot at or before the latest frame; entityIndex
                    // stays -1 when there is no snapshot or no local fighter, which the log
                    // reports as not in the newest snapshot.
                    var newest = net.Frames.LatestFullAtOrBefore(net.Frames.Latest);
                    var entityIndex = newest != null && mine != null ? newest.IndexOfEntity(mine.Id) : -1;
                    var snap = entityIndex >= 0
                        ? $"({newest.Entities[entityIndex].X:0.#}, {newest.Entities[entityIndex].Y:0.#}) at tick {newest.Tick}"
                        : "not in the newest snapshot";
                    log.WriteLine($"prediction: {pred.Blocks} blocks, {pred.Mispredictions} corrected ({pred.Attributed} explained), max {pred.MaxError:0.##} px, lead {pred.Lead}, clock x{net.Input.Rate:0.000}; drawn at {mine?.Position} (predicted {net.PredictedFighterId == mine?.Id}), the newest snapshot has it at {snap}");
                }
                if (net != null)
                {
                    var statics = net.Replica.StaticCount;
                    // Counts replica actors that are level objects with static definitions, or 0
                    // when there is no full prediction state.
                    var staticInPrediction = net.Full?.World.ReplicaActors.Count(a => a.IsLevelObject && a.Def.Static) ?? 0;
                    log.WriteLine($"network: {net.KBytesPerSecond:0.0} KB/s of match messages ({net.BytesReceived} bytes); " +
                                  $"{statics} stationary objects sent once, {staticInPrediction} of them in the prediction");
                }
                yield return Frames(12);
                yield return Shot("05_match_remote_b");

                yield return ScoreboardShots(root, "05_scoreboard_remote", root.OnlineMatch?.Match);

                // Clears LocalBrain before the overlays and camera are restored and the match is
                // left.
                LocalBrain = null;
                if (!centered)
                    root.Run(DebugCommand.CenterCamera);
                debug.Options.Set(DebugLayers.Chat, false);
                debug.Options.Set(DebugLayers.PlayerNames, false);

                // Waits up to 600 frames for the match to end, then 20 more so the room screen can
                // settle before the check and shot.
                root.OnlinePlayAgain();
                for (var i = 0; i < 600 && lobby.Session.InMatch; i++)
                    yield return null;
                yield return Frames(20);
                Expect(!lobby.Session.InMatch && model.InRoom && model.Screen == ContentScreen.Room, "Play again did not bring the online room back");
                yield return Shot("07_back_in_room_online");
            }

            // Leave Game must first show a Confirm popup; answering true performs the leave, and
            // the loop waits up to 300 frames for InRoom to clear.
            lobby.LeaveRoom();
            yield return Frames(5);
            Expect(model.TopPopup?.Kind == PopupKind.Confirm, "Leave Game did not ask to confirm");
            if (model.TopPopup?.Kind == PopupKind.Confirm)
                lobby.Answer(model.TopPopup, true);
            for (var i = 0; i < 300 && model.InRoom; i++)
                yield return null;
            Expect(!model.InRoom && model.Screen == ContentScreen.Home, "leaving the online room did not return to Home");

            // Returns the chat to the General tab after the ShowChatTab call above switched it to
            // the Game tab for the room.
            lobby.ShowChatTab(ChatTab.General);
        }

        /// <summary>A game made on a game type plays on that type, end to end, and stepping back to the base leaves it.</summary>
        IEnumerator OfflineTypedGameFlow(GameRoot root, GameTypeEntry entry)
        {
            var lobby = root.MasterRoom;
            var model = lobby.Model;
            var view = root.MasterRoomView;

            // Closes the game types view so the Create form opens from the plain lobby.
            lobby.CloseGameTypes();
            lobby.OpenCreate();
            yield return Frames(5);
            var panel = view.CreateForm;
            // The form's settings are cloned, switched to offline hosting and reopened in the
            // panel, so the Game Type row works on offline choices.
            var settings = panel.Form.Clone();
            settings.Host = HostMode.Offline;
            panel.Open(settings, false, false);
            yield return Frames(2);

            // The button is found by its path under the panel and looked up again after each
            // press, so a button replaced while the panel redraws is still found.
            var next = panel.transform.Find("Body/TypeNext")?.GetComponent<Button>();
            Expect(next != null && next.IsInteractable(), "an offline game's Game Type row can't be used");
            // Presses Next at most 12 times, two frames apart, stopping once the form's GameType
            // equals the entry hash; a type three steps away takes three presses.
            for (var presses = 0; next != null && panel.Form.GameType != entry.Hash && presses < 12; presses++)
            {
                next.onClick.Invoke();
                yield return Frames(2);
                next = panel.transform.Find("Body/TypeNext")?.GetComponent<Button>();
            }
            Expect(panel.Form.GameType == entry.Hash, "the offline Game Type row did not reach the new type");

            var arenaNext = panel.transform.Find("Body/ArenaNext")?.GetComponent<Button>();
            // Map.IsZero holds while no custom map is chosen; up to 20 presses step the Arena row
            // until one is, and the check below requires that it is lava_pit.
            for (var presses = 0; arenaNext != null && panel.Form.Map.IsZero && presses < 20; presses++)
            {
                arenaNext.onClick.Invoke();
                yield return Frames(2);
                arenaNext = panel.transform.Find("Body/ArenaNext")?.GetComponent<Button>();
            }
            Expect(!panel.Form.Map.IsZero && panel.Form.ArenaId == "lava_pit", "the offline Arena row did not reach the custom map");
            yield return Frames(3);
            yield return Shot("gt_08b_create_offline");

            // Match rules are written straight into the panel's live form before Submit reads it.
            panel.Form.Type = MatchType.Elimination;
            panel.Form.ScoreToWin = 50;
            panel.Form.RespawnSeconds = 3;
            panel.Submit();
            // Waits up to 3600 frames for the local room, leaving early if an Error popup appears
            // so its message can go into the failure text.
            for (var i = 0; i < 3600 && lobby.LocalRoom == null; i++)
            {
                if (model.TopPopup?.Kind == PopupKind.Error)
                    break;
                yield return null;
            }
            var room = lobby.LocalRoom;
            Expect(room != null, "the offline game on the type did not open: " + (model.TopPopup?.Message ?? "no room"));
            // Without a room nothing below can run, so any popup is declined and the flow ends.
            if (room == null)
            {
                if (model.TopPopup != null)
                    lobby.Answer(model.TopPopup, false);
                yield break;
            }

            var content = room.Content;
            // The package manifest's parent hash must equal the entry hash in hex, tying the room
            // to the chosen type, and its map must be the Lava Pit.
            Expect(content != null && content.RunsLua && room.Package != null
                   && room.Package.Manifest.ParentHash == entry.Hash.ToHex() && room.Package.Manifest.Map?.Name == "Lava Pit",
                "the offline room is not on the type with the custom map, loaded with its Lua");
            Expect(lobby.RoomContent == content && content?.Arenas.Get("lava_pit") != null,
                "the offline room does not list the type's content and the map's arena");
            var type = lobby.RoomType;
            // The panel's game type hash, or null when no type is shown, must equal the room
            // package's hash.
            Expect((type == null ? (GameCommons.CustomContent.Hash32?)null : type.Hash)
                   == room.Package?.Hash, "the offline room's panel has no game type line");

            lobby.AddBot(null);
            yield return Frames(10);
            yield return Shot("gt_08c_offline_room");

            Expect(room.WhyNotStart() == null, "the offline typed room cannot start: " + room.WhyNotStart());
            lobby.StartMatch();
            yield return Frames(5);
            Expect(root.Content == content && root.Session?.Arena?.id == "lava_pit",
                "the offline match is not on the type's content and the map's arena");
            // A missing tuning value reads as 0 and fails; otherwise size_multiplier must be 4
            // within 0.001.
            Expect(Mathf.Abs((root.Content.GetTuning("baseball", "size_multiplier") ?? 0f) - 4f) < 0.001f,
                "the offline match's baseball is not four times bigger");
            // A hard bot brain with a fixed seed drives the local fighter for 600 frames before
            // the match shot.
            LocalBrain = root.Content.Bots.Create(BotSkill.Hard, 4242);
            yield return Frames(600);
            yield return Shot("gt_08d_offline_match");

            LocalBrain = null;
            // Back in the room the root's content must be the base again while the room keeps its
            // typed content.
            root.BackToRoom();
            yield return Frames(10);
            Expect(root.Content != content && lobby.LocalRoom == room
                   && lobby.RoomContent == content, "back in the offline room, the base content did not come back (or the room lost its type)");
            // Going to the lobby must drop both the local room and its typed content.
            root.GoToLobby();
            yield return Frames(10);
            Expect(lobby.LocalRoom == null && lobby.RoomContent != content, "leaving the offline room did not drop its type");
        }
    }
}
