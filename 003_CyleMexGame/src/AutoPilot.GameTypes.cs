/*
 * Runs the game-type feature end to end as a scripted visual test. It opens the type library,
 * creates and describes an own type, tunes its baseball, edits a copied Bully script, validates
 * the type, practises it locally, exports it and plays a typed offline game. When the model is
 * online it also creates a server room with the type and a custom map, starts a match and leaves.
 * Each step waits a bounded number of frames and records a named shot. Failures go through Expect,
 * and the run ends early only where later steps would have nothing to work on.
 */
using System.Collections;
using System.Collections.Generic;
using CyleMex.Client;
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.UI;
using CyleMex.Server;

namespace CyleMex.Game
{
    /// <summary>
    /// The visual test, driving the REAL panels through the build's own tracking shots.
    /// </summary>
    public sealed partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Yields frames and shots in sequence. After saving, tuning and Refresh it takes the entry
        /// from workspace.Selected again instead of keeping the earlier reference.
        /// </summary>
        IEnumerator GameTypes(GameRoot root)
        {
            var lobby = root.MasterRoom;
            var model = lobby.Model;
            var view = root.MasterRoomView;
            var workspace = lobby.Workspace;
            // Without a workspace none of the later steps can run, so the coroutine records the
            // failure and ends.
            Expect(workspace != null, "this game has no game type library");
            if (workspace == null) yield break;

            lobby.OpenGameTypes();
            yield return Frames(10);
            Expect(model.Screen == ContentScreen.GameTypes, "Game Types did not open");
            yield return Shot("gt_01_library");

            // The new entry must be an Own-origin type. Only a null result ends the run, because
            // every later step uses it.
            var type = workspace.CreateNew("Big Slow Baseball");
            Expect(type != null && type.Origin == CyleMex.Scripting.GameTypeOrigin.Own,
                   "New did not make an own type");
            if (type == null) yield break;

            // SaveDetails returns null on success and an error text otherwise, which is appended
            // to the failure message.
            var saved = workspace.SaveDetails(type, "Big Slow Baseball", "1",
                "The Bully's baseball is four times bigger and charges half as fast.");
            Expect(saved == null, "saving the type's details failed: " + saved);
            type = workspace.Selected;
            yield return Frames(5);
            yield return Shot("gt_02_new_type");

            lobby.OpenTuningEditor(type);
            yield return Frames(10);
            Expect(model.Screen == ContentScreen.TuningEditor && lobby.Tuning != null,
                   "Edit numbers did not open");
            if (lobby.Tuning != null)
            {
                // Set returns an error for 400 and null for 4, so the baseball ends up four times
                // its base size. That value is checked again in practice and in the online match.
                Expect(lobby.Tuning.Set("baseball.size_multiplier", "400") != null,
                       "size_multiplier 400 was allowed");
                Expect(lobby.Tuning.Set("baseball.size_multiplier", "4") == null,
                       "size_multiplier 4 was refused");
                view.TuningForm.ShowSection("baseball");
                yield return Frames(5);
                yield return Shot("gt_03_edit_numbers");

                // Tuning is saved before the editor closes so that the later content checks can
                // find the multiplier of 4.
                lobby.SaveTuning(false);
                yield return Frames(5);
                lobby.CloseTuningEditor();
                yield return Frames(5);
            }

            type = workspace.Selected;
            // Copies the base Bully script into the type's own folder, where it is then edited on
            // disk.
            var copied = workspace.Library.CopyBaseFile(type, "classes/bully.lua");
            Expect(copied, "bully.lua was not copied in");
            var bullyPath = System.IO.Path.Combine(type.Folder, "classes", "bully.lua");
            var body = System.IO.File.Exists(bullyPath) ? System.IO.File.ReadAllText(bullyPath) : "";
            // The exact charge line must still be present, otherwise Replace would leave the file
            // unchanged and the charge would stay at its base rate.
            Expect(body.Contains("v.ballCharge = v.ballCharge + (f.ult and 1.5 or 1)"),
                   "bully.lua no longer has the baseball's charge step");
            // Replacing the increments 1.5 and 1 with 0.75 and 0.5 halves the charge added per
            // step, both with and without f.ult, matching the "charges half as fast" description.
            System.IO.File.WriteAllText(bullyPath,
                body.Replace("v.ballCharge = v.ballCharge + (f.ult and 1.5 or 1)",
                             "v.ballCharge = v.ballCharge + (f.ult and 0.75 or 0.5)"));
            // The library is refreshed after the disk edit so the selected entry is read again
            // before HasScripts and validation use it.
            workspace.Refresh();
            type = workspace.Selected;
            Expect(type.HasScripts, "the type has no scripts after Customize script");
            Expect(workspace.StartValidate(type), "Validate did not start");
            yield return Frames(5);

            yield return Shot("gt_04_validating");
            // Validation runs in the background. The loop polls once per frame until Busy clears
            // or 10800 frames pass, then reads the stored result by the type's hash. In that
            // result, Item1 is the pass flag and Item3 is the message.
            for (int i = 0; i < 10800 && workspace.Busy != null; i++) yield return null;
            var validated = workspace.Library.LastValidation(type.Hash);
            Expect(validated != null && validated.Value.Item1,
                   "the type did not pass: " + (validated?.Item3 ?? "no result"));
            yield return Frames(5);
            yield return Shot("gt_05_validated");
            // Any popup left open after validation is answered true so it does not cover the
            // practice screens.
            if (model.TopPopup != null) lobby.Answer(model.TopPopup, true);
            yield return Frames(5);

            CyleMex.Scripting.ContentDatabase typeDb = null;
            // The local handler captures the content database passed by PracticeReady. The loop
            // below waits up to 1800 frames for it, and the handler is removed afterwards so later
            // practice events cannot overwrite typeDb.
            void OnPracticeReady(GameTypeEntry t, CyleMex.Scripting.ContentDatabase content, PackageSnapshot package)
            {
                typeDb = content;
            }
            workspace.PracticeReady += OnPracticeReady;
            lobby.PracticeType(type);
            for (int i = 0; i < 1800 && typeDb == null; i++) yield return null;
            workspace.PracticeReady -= OnPracticeReady;
            // The loaded type, and its class pick over it.
            yield return Frames(10);
            Expect(typeDb != null && root.OpenMenuId == "class_pick",
                   "Practice did not load the type and open the class picker");
            yield return Shot("gt_06_practice_pick");

            // Pick the Bully on the type.
            if (typeDb != null)
            {
                // Closes the class picker and starts the test session directly with the Bully on
                // the loaded type content.
                root.CloseMenu();
                root.StartTypeTest(typeDb, type.Name, "bully");
                Expect(root.Content == typeDb && root.Session?.LocalFighter?.Def.Id == "bully",
                       "practice did not start the Bully on the type");

                // The baseball on the type: four times bigger.
                var tunedBall = root.Content.GetTuning("baseball", "size_multiplier");
                // GetTuning yields a nullable value; a missing value becomes 0 and fails the
                // comparison with 4 at a tolerance of 0.001.
                Expect(Mathf.Abs(tunedBall.GetValueOrDefault() - 4f) < 0.001f,
                       "the practice's baseball is not four times bigger");

                root.SpawnSparringBot(false);
                // A Hard bot brain with a fixed seed drives the local fighter through two
                // stretches of 8 * 60 frames. Clearing LocalBrain afterwards releases it before
                // returning to the lobby.
                LocalBrain = root.Content.Bots.Create(BotSkill.Hard, 12345);
                yield return Frames(8 * 60);
                yield return Shot("gt_07_practice_a");
                yield return Frames(8 * 60);
                yield return Shot("gt_07_practice_b");
                LocalBrain = null;
                root.GoToLobby();
                yield return Frames(20);
                // After GoToLobby the root must no longer hold the type's database, which shows
                // the base content was restored.
                Expect(root.Content != typeDb, "the base content did not come back after the type's practice");
            }

            // Share: a .nqgt.
            lobby.OpenGameTypes();
            yield return Frames(5);
            // Export returns the path of the written file or null, and that file must exist on
            // disk.
            var file = workspace.Export(type);
            Expect(file != null && System.IO.File.Exists(file), "Export wrote no .nqgt");
            yield return Shot("gt_08_library_after");

            Expect(workspace.Maps != null, "this game has no custom maps folder");
            // The Lava Pit map is written before the offline typed game, so it is already in the
            // maps folder for that game and for the online Create form.
            if (workspace.Maps != null)
                WriteLavaPit(System.IO.Path.Combine(workspace.Maps.Folder, "Lava Pit"));
            yield return OfflineTypedGame(root, type);

            // Everything after this point needs the server, so an offline run stops here.
            if (!model.Online) yield break;

            lobby.CloseGameTypes();
            lobby.OpenCreate();
            yield return Frames(5);
            var form = view.CreateForm;
            Expect(form.Form.HostOnline, "the Create form does not default to the online server");

            // The row button is looked up again after each click. Up to 12 clicks cycle through
            // the types until the form's GameType equals the new type's hash.
            var typeRow = form.transform.Find("Body/TypeNext")?.GetComponent<Button>();
            Expect(typeRow != null && typeRow.IsInteractable(),
                   "the Create form has no usable Game Type row");
            for (int i = 0; i < 12 && typeRow != null && form.Form.GameType != type.Hash; i++)
            {
                typeRow.onClick.Invoke();
                yield return Frames(2);
                typeRow = form.transform.Find("Body/TypeNext")?.GetComponent<Button>();
            }
            Expect(form.Form.GameType == type.Hash, "the Game Type row did not reach the new type");
            yield return Shot("gt_09_create_typed");

            var arenaRow = form.transform.Find("Body/ArenaNext")?.GetComponent<Button>();
            // Arenas are cycled the same way, up to 20 clicks, stopping as soon as any map is set.
            // The check below then requires that map to be lava_pit.
            for (int i = 0; i < 20 && arenaRow != null && form.Form.Map.IsZero; i++)
            {
                arenaRow.onClick.Invoke();
                yield return Frames(2);
                arenaRow = form.transform.Find("Body/ArenaNext")?.GetComponent<Button>();
            }
            Expect(!form.Form.Map.IsZero && form.Form.ArenaId == "lava_pit",
                   "the Arena row did not reach the custom map");
            yield return Shot("gt_09b_create_map");

            var gameName = form.transform.Find("Body/GameNameInputField")?.GetComponent<InputField>();
            if (gameName != null) gameName.text = "Big balls online";
            form.Form.Type = MatchType.FreeForAll;
            form.Form.ScoreToWin = 1;
            form.Form.Lives = 1;
            form.Form.RespawnSeconds = 3;
            form.Submit();

            bool sent = false, validating = false;
            // While waiting up to 7200 frames for the room, the title of a Waiting popup is
            // watched. The two flags ensure the Uploading and Validating stages are each shot at
            // most once.
            for (int i = 0; i < 7200 && lobby.OnlineRoom == null; i++)
            {
                var popup = model.TopPopup?.Kind == PopupKind.Waiting ? (model.TopPopup.Title ?? "") : "";
                if (!sent && popup.StartsWith("Uploading"))
                    { sent = true; yield return Shot("gt_09_uploading"); }
                if (!validating && popup.StartsWith("Validating"))
                    { validating = true; yield return Shot("gt_09_validating_on_server"); }
                yield return null;
            }
            Expect(lobby.OnlineRoom != null, "the typed room did not open (was the upload refused?)");
            if (lobby.OnlineRoom == null) yield break;

            for (int i = 0; i < 900 && !CreatorSeated(); i++) yield return null;
            Expect(CreatorSeated(), "the typed room's creator was not seated with a class");

            // The room's package must be a child of the new type, with its ParentHash equal to the
            // type's hex hash, and must carry the Lava Pit map. Default is passed when the room
            // has no type.
            var typed = lobby.Library.Snapshot(lobby.RoomType != null ? lobby.RoomType.Hash : default);
            Expect(typed != null && typed.Manifest.ParentHash == type.Hash.ToHex()
                   && typed.Manifest.Map?.Name == "Lava Pit",
                   "the room's game type is not the new type with the custom map over it");
            // The room content must carry that package's hash, must not run Lua, and must include
            // the lava_pit arena.
            var typedContent = lobby.RoomContent.PackageHash;
            Expect(typed != null && typedContent == typed.Hash
                   && !lobby.RoomContent.RunsLua
                   && lobby.RoomContent.Arenas.Get("lava_pit") != null,
                   "the room's content is not the type's Presentation database with the map's arena");

            yield return Frames(10);
            yield return Shot("gt_10_room_typed");

            var room = lobby.OnlineRoom;
            // The host waits up to 14400 frames for a second player to take a seat. Any other role
            // adds a bot instead.
            if (GameTypesRole() == "host")
            {
                for (int i = 0; i < 14400 && !SecondSeated(); i++) yield return null;
                Expect(SecondSeated(), "no other player joined the typed room and took a seat");
                yield return Frames(30);
                yield return Shot("gt_10b_room_with_joiner");
            }
            else
                lobby.AddBot();

            // Waits until the room has at least two members and WhyNotStart returns null.
            for (int i = 0; i < 900 && (room.Members.Count <= 1 || room.WhyNotStart() != null); i++) yield return null;
            Expect(room.WhyNotStart() == null, "the typed room cannot start: " + room.WhyNotStart());
            lobby.StartMatch();
            for (int i = 0; i < 900 && !lobby.Session.InMatch; i++) yield return null;
            Expect(lobby.Session.InMatch, "the typed room's match did not start");
            if (lobby.Session.InMatch)
            {
                // The online match's content must also have a baseball size multiplier of 4 within
                // 0.001.
                for (int i = 0; i < 300 && root.OnlineMatch == null; i++) yield return null;
                Expect(root.OnlineMatch != null
                       && Mathf.Abs(root.OnlineMatch.Content.GetTuning("baseball", "size_multiplier").GetValueOrDefault() - 4f) < .001f,
                       "the online match is not built from the type's content");
                yield return Frames(10 * 60);
                yield return Shot("gt_11_match_typed");

                // After OnlinePlayAgain the loop waits up to 600 frames for InMatch to clear.
                root.OnlinePlayAgain();
                for (int i = 0; i < 600 && lobby.Session.InMatch; i++) yield return null;
                yield return Frames(30);
            }

            lobby.LeaveRoom();
            yield return Frames(5);
            // Leaving can raise a confirm popup, which is answered yes. The run then waits up to
            // 300 frames for OnlineRoom to clear before the last shot.
            if (model.TopPopup?.Kind == PopupKind.Confirm) lobby.Answer(model.TopPopup, true);
            for (int i = 0; i < 300 && lobby.OnlineRoom != null; i++) yield return null;
            yield return Shot("gt_12_after");
        }
    }
}
