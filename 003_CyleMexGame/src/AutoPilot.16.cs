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
        private sealed partial class cr : IEnumerator<object>
        {
            bool IEnumerator.MoveNext()
            {
                int num = asm;
                AutoPilot autoPilot = asp;
                switch(num)
                {
                    default:
                        return false;
                    case 0:
                        // asm is set to -1 before a step runs, so if the step throws, the
                        // enumerator stays finished and is not resumed halfway.
                        asm = -1;
                        aso = new bc();
                        asq = root.MasterRoom;
                        aso.model = asq.Model;
                        asr = root.MasterRoomView;
                        ass = asq.Workspace;
                        // Expect only records a failure and does not stop the run, so each check
                        // whose subject later code dereferences is followed by an explicit return
                        // false that ends the walkthrough.
                        AutoPilot.Expect(ass != null, "this game has no game type library");
                        if(ass == null){return false;}
                        CyleMex.Scripting.GameTypeEntry gametypeentry = ass.CreateNew("Lobby Numbers", null);
                        AutoPilot.Expect(gametypeentry != null, "New did not make an own type");
                        if(gametypeentry == null){return false;}
                        string error = ass.SaveDetails(gametypeentry, "Lobby Numbers", "1", "Numbers changed from a game room.");
                        AutoPilot.Expect(error == null, "saving the type's details failed: " + error);
                        // The entry is read again from Selected after saving, because the location
                        // used later to find the type again is taken from the saved entry.
                        gametypeentry = ass.Selected;
                        aso.location = gametypeentry.Location;
                        asq.OpenCreate();
                        asn = AutoPilot.Frames(5);
                        asm = 1;
                        return true;
                    case 1:
                        asm = -1;
                        RoomSettings roomSettings = asr.CreateForm.Form.Clone();
                        roomSettings.Host = HostMode.Offline;
                        roomSettings.GameType = default(Hash32);
                        roomSettings.Map = default(Hash32);
                        roomSettings.ArenaId = "arena";
                        roomSettings.Type = MatchType.Elimination;
                        roomSettings.CustomMode = "";
                        // The score of 10 is the "before" value that the settings line checked in
                        // step 20 expects to see.
                        roomSettings.ScoreToWin = 10;
                        roomSettings.Mode.Fog = 0;
                        asq.CreateGame(roomSettings);
                        // asw counts the frames spent waiting. Each wait helper resets it on entry
                        // and increments it on every re-poll.
                        asw = 0;
                        return WaitForRoom();
                    case 2:
                        asm = -1;
                        asw++;
                        return WaitForRoom();
                    case 3:
                        asm = -1;
                        asn = autoPilot.Shot("rt_01_room");
                        asm = 4;
                        return true;
                    case 4:
                        asm = -1;
                        asq.OpenGameTypes();
                        asn = AutoPilot.Frames(10);
                        asm = 5;
                        return true;
                    case 5:
                        asm = -1;
                        AutoPilot.Expect(aso.model.Screen == ContentScreen.GameTypes && asq.LocalRoom == ast, "Game Types did not open in the room");
                        ass.Select(System.Linq.Enumerable.FirstOrDefault<CyleMex.Scripting.GameTypeEntry>(ass.Library.All, aso.adz));
                        asn = AutoPilot.Frames(5);
                        asm = 6;
                        return true;
                    case 6:
                        asm = -1;
                        asu = System.Linq.Enumerable.FirstOrDefault<Button>(asr.TypesForm.GetComponentsInChildren<Button>(true), (Button b) => b.name == "Practice");
                        AutoPilot.Expect(asu != null && AutoPilot.lj(asu) == "Use in Room" && asu.IsInteractable(), "no usable Use in Room button (" + AutoPilot.lj(asu) + ")");
                        asn = autoPilot.Shot("rt_02_types_in_room");
                        asm = 7;
                        return true;
                    case 7:
                        asm = -1;
                        // The hash is captured before the click so that WaitForTypeInRoom can tell
                        // when the room has switched to this package.
                        asv = ass.Selected.Hash;
                        // The null-conditional is there because the Expect above does not stop the
                        // run when the button is missing.
                        asu?.onClick.Invoke();
                        asw = 0;
                        return WaitForTypeInRoom();
                    case 8:
                        asm = -1;
                        asw++;
                        return WaitForTypeInRoom();
                    case 9:
                        asm = -1;
                        bool usesType = ast.Package != null && ast.Package.Hash == asv;
                        AutoPilot.Expect(usesType && object.ReferenceEquals(asq.RoomContent, ast.Content), "Use in Room did not switch the room to the type");
                        AutoPilot.Expect(System.Linq.Enumerable.Any<ChatEntry>(aso.model.Game.Lines, (ChatEntry l) => l.Text.StartsWith("You changed the game type: Standard → Lobby Numbers 1")), "the chat did not say the type changed: " + aso.ady());
                        AutoPilot.Expect(aso.model.Screen == ContentScreen.GameTypes, "Use in Room left Game Types");
                        AutoPilot.Expect(AutoPilot.lj(asu) == "In Room" && !asu.IsInteractable(), "the button does not say the room plays the type (" + AutoPilot.lj(asu) + ")");
                        asn = autoPilot.Shot("rt_03_used_in_room");
                        asm = 10;
                        return true;
                    case 10:
                        asm = -1;
                        asq.OpenTuningEditor(ass.Selected);
                        asn = AutoPilot.Frames(10);
                        asm = 11;
                        return true;
                    case 11:
                        asm = -1;
                        AutoPilot.Expect(aso.model.Screen == ContentScreen.TuningEditor && asq.Tuning != null, "Edit numbers did not open in the room");
                        // The tuning session is needed for the Set calls below. Without it the run
                        // ends here instead of throwing.
                        if(asq.Tuning == null){return false;}
                        Button button = System.Linq.Enumerable.FirstOrDefault<Button>(asr.TuningForm.GetComponentsInChildren<Button>(true), (Button b) => b.name == "SavePractice");
                        AutoPilot.Expect(AutoPilot.lj(button) == "Save & Use in Room", "Save & Practice did not become Save & Use in Room (" + AutoPilot.lj(button) + ")");
                        // Set returns null on acceptance. Any other value is taken as a refusal.
                        AutoPilot.Expect(asq.Tuning.Set("baseball.size_multiplier", "3") == null, "size_multiplier 3 was refused");
                        AutoPilot.Expect(asq.Tuning.Set("wizard.basic.max_health", "400") == null, "max_health 400 was refused");
                        // The wait begins right after the save call, because the room update
                        // arrives over later frames.
                        asq.SaveTuning(false);
                        asw = 0;
                        return WaitForSavedNumbers();
                    case 12:
                        asm = -1;
                        asw++;
                        return WaitForSavedNumbers();
                    case 13:
                        asm = -1;
                        AutoPilot.Expect(ast.Package != null && ast.Package.Hash != asv, "saving the numbers did not update the room");
                        AutoPilot.Expect(aso.adx("You updated Lobby Numbers."), "the chat did not say the type was updated: " + aso.ady());
                        // The chat text must match exactly. The "before" values 1 and 350 are what
                        // the new type starts with, and 3 and 400 are the values set in step 11.
                        AutoPilot.Expect(aso.adx("Numbers: baseball.size_multiplier 1 → 3 · wizard.basic.max_health 350 → 400."), "the chat did not list the numbers: " + aso.ady());
                        AutoPilot.Expect(aso.model.Screen == ContentScreen.TuningEditor, "Save closed the editor");
                        // The baseball section is opened so that the screenshot shows the changed
                        // size_multiplier.
                        asr.TuningForm.ShowSection("baseball");
                        asn = AutoPilot.Frames(5);
                        asm = 14;
                        return true;
                    case 14:
                        asm = -1;
                        asn = autoPilot.Shot("rt_04_saved_numbers");
                        asm = 15;
                        return true;
                    case 15:
                        asm = -1;
                        asq.CloseTuningEditor();
                        asn = AutoPilot.Frames(5);
                        asm = 16;
                        return true;
                    case 16:
                        asm = -1;
                        asq.CloseGameTypes();
                        asn = AutoPilot.Frames(10);
                        asm = 17;
                        return true;
                    case 17:
                        asm = -1;
                        AutoPilot.Expect(aso.model.Screen == ContentScreen.Room, "Back from Game Types did not return to the room");
                        asn = autoPilot.Shot("rt_05_room_chat");
                        asm = 18;
                        return true;
                    case 18:
                        asm = -1;
                        asq.OpenSettings();
                        asn = AutoPilot.Frames(5);
                        asm = 19;
                        return true;
                    case 19:
                        asm = -1;
                        RoomSettings settings = asr.CreateForm.Form.Clone();
                        // This is null if the room has no package, and the Expect then fails
                        // instead of comparing.
                        Hash32? roomType = ast.Package?.Hash;
                        AutoPilot.Expect(roomType.HasValue && settings.GameType == roomType.Value, "Edit Settings does not show the room's type");
                        settings.ScoreToWin = 25;
                        settings.Mode.Fog = 1;
                        asq.ApplySettings(settings);
                        asn = AutoPilot.Frames(10);
                        asm = 20;
                        return true;
                    case 20:
                        asm = -1;
                        // 10 → 25 is the change from the score set when the room was created. Fog
                        // going from 0 to 1 is reported as "Fog of War on".
                        AutoPilot.Expect(aso.adx("You changed the settings: Score to Win 10 → 25 · Fog of War on."), "the chat did not name the settings: " + aso.ady());
                        asn = autoPilot.Shot("rt_06_settings_line");
                        asm = 21;
                        return true;
                    case 21:
                        asm = -1;
                        // WhyNotStart returns null when the room can start. Otherwise it is called
                        // a second time only to build the message.
                        AutoPilot.Expect(ast.WhyNotStart() == null, "the room cannot start: " + ast.WhyNotStart());
                        asq.StartMatch();
                        asn = AutoPilot.Frames(10);
                        asm = 22;
                        return true;
                    case 22:
                        asm = -1;
                        // The float is compared with a tolerance of 0.001 rather than with ==. A
                        // missing value becomes 0 through GetValueOrDefault, so it fails this
                        // check.
                        AutoPilot.Expect(Mathf.Abs(root.Content.GetTuning("baseball", "size_multiplier").GetValueOrDefault() - 3f) < 0.001f, "the match does not play the saved numbers");
                        // About two seconds of play at 60 frames per second are allowed before the
                        // match screenshot.
                        asn = AutoPilot.Frames(120);
                        asm = 23;
                        return true;
                    case 23:
                        asm = -1;
                        asn = autoPilot.Shot("rt_07_match");
                        asm = 24;
                        return true;
                    case 24:
                        asm = -1;
                        root.BackToRoom();
                        asn = AutoPilot.Frames(10);
                        asm = 25;
                        return true;
                    case 25:
                        asm = -1;
                        root.GoToLobby();
                        asn = AutoPilot.Frames(10);
                        asm = 26;
                        return true;
                    case 26:
                        asm = -1;
                        // Cleanup runs after returning to the lobby. The type is deleted only if
                        // it can still be found, and a missing entry ends the run quietly.
                        CyleMex.Scripting.GameTypeEntry gametypeentry2 = System.Linq.Enumerable.FirstOrDefault<CyleMex.Scripting.GameTypeEntry>(ass.Library.All, aso.aea);
                        if(gametypeentry2 != null){ass.Delete(gametypeentry2);}
                        return false;
                }
            }

            /// <summary>
            /// This polls once per frame, since asn is null, for up to 600 frames until the offline
            /// room exists. After that it falls through, and Expect reports the top popup message
            /// if there is no room.
            /// </summary>
            bool WaitForRoom()
            {
                if(asw < 600 && asq.LocalRoom == null)
                {
                    asn = null;
                    asm = 2;
                    return true;
                }
                ast = asq.LocalRoom;
                AutoPilot.Expect(ast != null, "the offline game did not open: " + (aso.model.TopPopup?.Message ?? "no room"));
                if(ast == null){return false;}
                // The bot is added only once the room exists, then ten frames pass before the
                // first screenshot.
                asq.AddBot(null);
                asn = AutoPilot.Frames(10);
                asm = 3;
                return true;
            }

            /// <summary>
            /// This waits until the room's package hash equals asv, with a cap of 1800 frames. On
            /// timeout it still moves to step 9, where the Expects report the failure.
            /// </summary>
            bool WaitForTypeInRoom()
            {
                if(asw < 1800 && (ast.Package == null || ast.Package.Hash != asv))
                {
                    asn = null;
                    asm = 8;
                    return true;
                }
                asn = AutoPilot.Frames(10);
                asm = 9;
                return true;
            }

            /// <summary>
            /// This is the reverse condition. It keeps waiting while the room still holds the
            /// package captured in asv, because saving the numbers should replace it with one that
            /// has a new hash. A null package also ends the wait, and step 13 reports it.
            /// </summary>
            bool WaitForSavedNumbers()
            {
                if(asw < 1800 && ast.Package != null && ast.Package.Hash == asv)
                {
                    asn = null;
                    asm = 12;
                    return true;
                }
                asn = AutoPilot.Frames(10);
                asm = 13;
                return true;
            }

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return asn;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                // The walkthrough can't be restarted. A new instance is needed for another run.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return asn;
                }
            }
        }

        private sealed partial class cs : IEnumerator<object>
        {
            int asx;
            object asy;
            public AutoPilot asz;

            ag ata;

            GameRoot atb;

            float atc;
            double atd;

            MasterRoomController ate;

            string atf;

            MasterRoomView atg;

            RoomMember ath;

            int ati;

            int atj;

            bool atk;

            int atl;

            string[] atm;

            string atn;

            CyleMex.Scripting.ClassHudJson ato;

            string[] atp;

            int atq;

            string atr;

            [System.Diagnostics.DebuggerHidden]
            public cs(int state)
            {
                // The constructor's state argument sets the step at which the first MoveNext
                // begins.
                asx = state;
            }

            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
            }
        }
    }
}
