/*
 * Runs a scripted check of custom game types inside an offline room: it creates a type, opens a
 * room with a bot, puts the type in the room, changes two tuning numbers, changes room settings,
 * starts a match, then returns to the lobby and deletes the type. RoomTypesMachine is a
 * hand-written enumerator in which each MoveNext runs one step, stores the object to yield in
 * current, and stores the next step in state. The three Wait helpers poll from their own steps and
 * pick the step after the wait. Expect records each failed check, and the run stops early only
 * when a value the next steps need is missing. RunMachine keeps the state for a separate run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameCommons;
using GameCommons.CustomContent;
using GameCommons.Unity;
using CyleMex.Model;
using CyleMex.Presentation;
using UnityEngine;
using UnityEngine.UI;
using Cursor = UnityEngine.Cursor;
using Debug = UnityEngine.Debug;
using MatchType = CyleMex.Model.MatchType;

namespace CyleMex.Game
{
    public sealed partial class AutoPilot : MonoBehaviour
    {
        private sealed partial class RoomTypesMachine : IEnumerator<object>
        {
            bool IEnumerator.MoveNext()
            {
                // The step number is copied to a local before the switch so that each case can
                // reset state to -1 and still be chosen by its value on entry.
                int step = state;
                AutoPilot autoPilot = pilot;
                switch(step)
                {
                    // This covers -1 and every unknown value, so calling MoveNext after the last
                    // step, or after a step that threw, ends the enumeration.
                    default:
                        return false;
                    case 0:
                        // state is set to -1 before a step runs, so if the step throws, the
                        // enumerator stays finished and is not resumed halfway.
                        state = -1;
                        scope = new RoomTypesScope();
                        lobby = root.MasterRoom;
                        scope.model = lobby.Model;
                        lobbyView = root.MasterRoomView;
                        workspace = lobby.Workspace;
                        AutoPilot.Expect(workspace != null, "this game has no game type library");
                        if(workspace == null){return false;}
                        // The name "Lobby Numbers" given here, with the "1" passed to SaveDetails,
                        // is what step 9 expects in the chat line "Standard → Lobby Numbers 1".
                        CyleMex.Scripting.GameTypeEntry newType = workspace.CreateNew("Lobby Numbers", null);
                        AutoPilot.Expect(newType != null, "New did not make an own type");
                        if(newType == null){return false;}
                        string error = workspace.SaveDetails(newType, "Lobby Numbers", "1", "Numbers changed from a game room.");
                        AutoPilot.Expect(error == null, "saving the type's details failed: " + error);
                        // The entry is read back from the workspace's selection after saving, and
                        // its location goes into scope, which later steps also use.
                        newType = workspace.Selected;
                        scope.location = newType.Location;
                        lobby.OpenCreate();
                        current = AutoPilot.Frames(5);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        // Starts from the create form's settings and overrides only the fields the
                        // later checks rely on. ScoreToWin 10 and Fog 0 are the before values in
                        // step 20's chat line "Score to Win 10 → 25 · Fog of War on".
                        RoomSettings roomSettings = lobbyView.CreateForm.Form.Clone();
                        roomSettings.Host = HostMode.Offline;
                        roomSettings.GameType = default(Hash32);
                        roomSettings.Map = default(Hash32);
                        roomSettings.ArenaId = "arena";
                        roomSettings.Type = MatchType.Elimination;
                        roomSettings.CustomMode = "";
                        roomSettings.ScoreToWin = 10;
                        roomSettings.Mode.Fog = 0;
                        // The wait starts in the same MoveNext call, right after the room is
                        // requested. The helper then sets both current and state.
                        lobby.CreateGame(roomSettings);
                        // wait counts the frames spent waiting. Each wait helper resets it on entry
                        // and increments it on every re-poll.
                        wait = 0;
                        return WaitForRoom();
                    case 2:
                        state = -1;
                        // Each time a wait resumes here, wait goes up by one, so the 600 cap in
                        // WaitForRoom counts polls, and one poll is one frame.
                        wait++;
                        return WaitForRoom();
                    case 3:
                        state = -1;
                        // Screenshot names are numbered rt_01 through rt_07 in the order the steps
                        // run.
                        current = autoPilot.Shot("rt_01_room");
                        state = 4;
                        return true;
                    case 4:
                        state = -1;
                        lobby.OpenGameTypes();
                        current = AutoPilot.Frames(10);
                        state = 5;
                        return true;
                    case 5:
                        state = -1;
                        // The Game Types screen must open inside the room, so LocalRoom must still
                        // be the room that WaitForRoom captured.
                        AutoPilot.Expect(scope.model.Screen == ContentScreen.GameTypes && lobby.LocalRoom == room, "Game Types did not open in the room");
                        // If no library entry matches scope.ToSelect, FirstOrDefault passes null
                        // to Select.
                        workspace.Select(System.Linq.Enumerable.FirstOrDefault<CyleMex.Scripting.GameTypeEntry>(workspace.Library.All, scope.ToSelect));
                        current = AutoPilot.Frames(5);
                        state = 6;
                        return true;
                    case 6:
                        state = -1;
                        // The search includes inactive children and finds the button by its object
                        // name "Practice". The check then expects the room label "Use in Room" on
                        // that same button.
                        useButton = System.Linq.Enumerable.FirstOrDefault<Button>(lobbyView.TypesForm.GetComponentsInChildren<Button>(true), (Button b) => b.name == "Practice");
                        AutoPilot.Expect(useButton != null && AutoPilot.LabelOf(useButton) == "Use in Room" && useButton.IsInteractable(), "no usable Use in Room button (" + AutoPilot.LabelOf(useButton) + ")");
                        current = autoPilot.Shot("rt_02_types_in_room");
                        state = 7;
                        return true;
                    case 7:
                        state = -1;
                        // typeHash is captured before the click. WaitForTypeInRoom waits for the
                        // room to reach this hash, and WaitForSavedNumbers later waits for the
                        // room to leave it.
                        typeHash = workspace.Selected.Hash;
                        // With the null-conditional call, a missing button does not throw. The
                        // wait runs out its 1800 polls, and step 9 reports the failure.
                        useButton?.onClick.Invoke();
                        wait = 0;
                        return WaitForTypeInRoom();
                    case 8:
                        state = -1;
                        wait++;
                        return WaitForTypeInRoom();
                    case 9:
                        state = -1;
                        bool usesType = room.Package != null && room.Package.Hash == typeHash;
                        // The lobby's RoomContent must be the same instance as the room's Content,
                        // not just an equal one.
                        AutoPilot.Expect(usesType && object.ReferenceEquals(lobby.RoomContent, room.Content), "Use in Room did not switch the room to the type");
                        AutoPilot.Expect(System.Linq.Enumerable.Any<ChatEntry>(scope.model.Game.Lines, (ChatEntry l) => l.Text.StartsWith("You changed the game type: Standard → Lobby Numbers 1")), "the chat did not say the type changed: " + scope.RecentLines());
                        AutoPilot.Expect(scope.model.Screen == ContentScreen.GameTypes, "Use in Room left Game Types");
                        // Once the type is in use, the same button should read "In Room" and no
                        // longer accept clicks.
                        AutoPilot.Expect(AutoPilot.LabelOf(useButton) == "In Room" && !useButton.IsInteractable(), "the button does not say the room plays the type (" + AutoPilot.LabelOf(useButton) + ")");
                        current = autoPilot.Shot("rt_03_used_in_room");
                        state = 10;
                        return true;
                    case 10:
                        state = -1;
                        lobby.OpenTuningEditor(workspace.Selected);
                        current = AutoPilot.Frames(10);
                        state = 11;
                        return true;
                    case 11:
                        state = -1;
                        AutoPilot.Expect(scope.model.Screen == ContentScreen.TuningEditor && lobby.Tuning != null, "Edit numbers did not open in the room");
                        // This is the only check in this step that ends the run, because the Set
                        // calls below need the editor.
                        if(lobby.Tuning == null){return false;}
                        // As in step 6, the button is found by object name "SavePractice" and is
                        // expected to show its room label.
                        Button button = System.Linq.Enumerable.FirstOrDefault<Button>(lobbyView.TuningForm.GetComponentsInChildren<Button>(true), (Button b) => b.name == "SavePractice");
                        AutoPilot.Expect(AutoPilot.LabelOf(button) == "Save & Use in Room", "Save & Practice did not become Save & Use in Room (" + AutoPilot.LabelOf(button) + ")");
                        // Set returns null when it accepts a value. The new values 3 and 400
                        // appear in step 13's chat check as the right side of "1 → 3" and "350 →
                        // 400".
                        AutoPilot.Expect(lobby.Tuning.Set("baseball.size_multiplier", "3") == null, "size_multiplier 3 was refused");
                        AutoPilot.Expect(lobby.Tuning.Set("wizard.basic.max_health", "400") == null, "max_health 400 was refused");
                        lobby.SaveTuning(false);
                        wait = 0;
                        return WaitForSavedNumbers();
                    case 12:
                        state = -1;
                        wait++;
                        return WaitForSavedNumbers();
                    case 13:
                        state = -1;
                        // Saving must give the room a package with a new hash. A null package
                        // fails this check.
                        AutoPilot.Expect(room.Package != null && room.Package.Hash != typeHash, "saving the numbers did not update the room");
                        AutoPilot.Expect(scope.GameChatHas("You updated Lobby Numbers."), "the chat did not say the type was updated: " + scope.RecentLines());
                        AutoPilot.Expect(scope.GameChatHas("Numbers: baseball.size_multiplier 1 → 3 · wizard.basic.max_health 350 → 400."), "the chat did not list the numbers: " + scope.RecentLines());
                        AutoPilot.Expect(scope.model.Screen == ContentScreen.TuningEditor, "Save closed the editor");
                        // Shows the baseball section so that the screenshot taken after the
                        // 5-frame wait includes the changed size multiplier.
                        lobbyView.TuningForm.ShowSection("baseball");
                        current = AutoPilot.Frames(5);
                        state = 14;
                        return true;
                    case 14:
                        state = -1;
                        current = autoPilot.Shot("rt_04_saved_numbers");
                        state = 15;
                        return true;
                    case 15:
                        state = -1;
                        // The editor and Game Types are closed in two steps, each with its own
                        // frame wait, and step 17 checks that the screen is back at the room.
                        lobby.CloseTuningEditor();
                        current = AutoPilot.Frames(5);
                        state = 16;
                        return true;
                    case 16:
                        state = -1;
                        lobby.CloseGameTypes();
                        current = AutoPilot.Frames(10);
                        state = 17;
                        return true;
                    case 17:
                        state = -1;
                        AutoPilot.Expect(scope.model.Screen == ContentScreen.Room, "Back from Game Types did not return to the room");
                        current = autoPilot.Shot("rt_05_room_chat");
                        state = 18;
                        return true;
                    case 18:
                        state = -1;
                        lobby.OpenSettings();
                        current = AutoPilot.Frames(5);
                        state = 19;
                        return true;
                    case 19:
                        state = -1;
                        RoomSettings settings = lobbyView.CreateForm.Form.Clone();
                        // With no package, roomType is null, HasValue is false, and the check
                        // below fails.
                        Hash32? roomType = room.Package?.Hash;
                        AutoPilot.Expect(roomType.HasValue && settings.GameType == roomType.Value, "Edit Settings does not show the room's type");
                        // These values give the step 20 chat line: Score to Win goes from 10, set
                        // in step 1, to 25, and Fog goes from 0 to 1, which reads as "Fog of War
                        // on".
                        settings.ScoreToWin = 25;
                        settings.Mode.Fog = 1;
                        lobby.ApplySettings(settings);
                        current = AutoPilot.Frames(10);
                        state = 20;
                        return true;
                    case 20:
                        state = -1;
                        AutoPilot.Expect(scope.GameChatHas("You changed the settings: Score to Win 10 → 25 · Fog of War on."), "the chat did not name the settings: " + scope.RecentLines());
                        current = autoPilot.Shot("rt_06_settings_line");
                        state = 21;
                        return true;
                    case 21:
                        state = -1;
                        // WhyNotStart returns null when the room may start. If it may not, the
                        // message is built by calling it a second time.
                        AutoPilot.Expect(room.WhyNotStart() == null, "the room cannot start: " + room.WhyNotStart());
                        lobby.StartMatch();
                        current = AutoPilot.Frames(10);
                        state = 22;
                        return true;
                    case 22:
                        state = -1;
                        // A missing tuning value becomes 0 through GetValueOrDefault and fails the
                        // check. Otherwise the value must lie within 0.001 of the 3 saved in step
                        // 11.
                        AutoPilot.Expect(Mathf.Abs(root.Content.GetTuning("baseball", "size_multiplier").GetValueOrDefault() - 3f) < 0.001f, "the match does not play the saved numbers");
                        // The match runs for 120 frames before the screenshot of it is taken.
                        current = AutoPilot.Frames(120);
                        state = 23;
                        return true;
                    case 23:
                        state = -1;
                        current = autoPilot.Shot("rt_07_match");
                        state = 24;
                        return true;
                    case 24:
                        state = -1;
                        // Leaving the match comes in two steps, first back to the room and then to
                        // the lobby, each followed by a 10-frame wait.
                        root.BackToRoom();
                        current = AutoPilot.Frames(10);
                        state = 25;
                        return true;
                    case 25:
                        state = -1;
                        root.GoToLobby();
                        current = AutoPilot.Frames(10);
                        state = 26;
                        return true;
                    case 26:
                        state = -1;
                        // The type is deleted only if an entry matches scope.ToDelete. Returning
                        // false leaves state at -1, so the run is finished.
                        CyleMex.Scripting.GameTypeEntry typeToDelete = System.Linq.Enumerable.FirstOrDefault<CyleMex.Scripting.GameTypeEntry>(workspace.Library.All, scope.ToDelete);
                        if(typeToDelete != null){workspace.Delete(typeToDelete);}
                        return false;
                }
            }

            /// <summary>
            /// This polls once per frame, since current is null, for up to 600 frames until the
            /// offline room exists. After that it falls through, and Expect reports the top popup
            /// message if there is no room.
            /// </summary>
            bool WaitForRoom()
            {
                if(wait < 600 && lobby.LocalRoom == null)
                {
                    // A null current makes the next poll happen one frame later, at step 2.
                    current = null;
                    state = 2;
                    return true;
                }
                room = lobby.LocalRoom;
                AutoPilot.Expect(room != null, "the offline game did not open: " + (scope.model.TopPopup?.Message ?? "no room"));
                if(room == null){return false;}
                // A bot joins once the room exists. The match is started later, in step 21.
                lobby.AddBot(null);
                current = AutoPilot.Frames(10);
                state = 3;
                return true;
            }

            /// <summary>
            /// This waits until the room's package hash equals typeHash, with a cap of 1800 frames.
            /// On timeout it still moves to step 9, where the Expects report the failure.
            /// </summary>
            bool WaitForTypeInRoom()
            {
                if(wait < 1800 && (room.Package == null || room.Package.Hash != typeHash))
                {
                    current = null;
                    state = 8;
                    return true;
                }
                // The wait ends either when the hash matches or when the cap is reached. In both
                // cases step 9 runs after 10 more frames.
                current = AutoPilot.Frames(10);
                state = 9;
                return true;
            }

            /// <summary>
            /// This is the reverse condition. It keeps waiting while the room still holds the
            /// package captured in typeHash, because saving the numbers should replace it with one
            /// that has a new hash. A null package also ends the wait, and step 13 reports it.
            /// </summary>
            bool WaitForSavedNumbers()
            {
                if(wait < 1800 && room.Package != null && room.Package.Hash == typeHash)
                {
                    current = null;
                    state = 12;
                    return true;
                }
                // The wait ends when the hash changes, when the package is null, or when the cap
                // is reached. In each case step 13 checks which one happened.
                current = AutoPilot.Frames(10);
                state = 13;
                return true;
            }

            /// <summary>
            /// Both Current properties return the object stored by the last MoveNext: a frame wait,
            /// a screenshot, or null for a one-frame poll.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                // A finished or partly run enumerator cannot be rewound, so running the script
                // again needs a new instance.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        private sealed partial class RunMachine : IEnumerator<object>
        {
            /// <summary>
            /// state is the step the next MoveNext will run, and the constructor sets it first.
            /// </summary>
            int state;
            object current;
            /// <summary>
            /// pilot is public so that the code creating the enumerator can attach the owning
            /// AutoPilot.
            /// </summary>
            public AutoPilot pilot;

            RunScope scope;

            GameRoot root;

            float start;
            double startMs;

            MasterRoomController lobby;

            string role;

            MasterRoomView shell;

            RoomMember bot;

            int tick;

            int shot;

            bool scored;

            int frame;

            string[] heroIds;

            string heroId;

            CyleMex.Scripting.ClassHudJson hudDef;

            string[] abilities;

            int abilityIndex;

            string ability;

            [System.Diagnostics.DebuggerHidden]
            public RunMachine(int startState)
            {
                // The constructor's startState argument sets the step at which the first MoveNext
                // begins.
                state = startState;
            }

            /// <summary>
            /// Disposing does nothing, so stopping a run early leaves every screen and room it
            /// opened as it is.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
            }
        }
    }
}
