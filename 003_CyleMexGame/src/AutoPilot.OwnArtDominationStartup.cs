/*
 * Scripted end-to-end checks that drive the running game through GameRoot and its lobby, creator
 * and session objects, one coroutine per scenario. Each scenario acts the way a player would,
 * yields frames between steps so the game can react, and yields named Shot calls at milestones.
 * Every assumption is checked with Expect and a message. Scenarios that take over play set
 * ScriptedInput or LocalBrain and clear them before they end, and the creator scenario deletes the
 * fighter and files it made. Small static helpers serve these and other parts of the class: they
 * write a map pack, sample drawn fighter positions, read the LAN role, wait on a condition and
 * read UI geometry or labels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyleMex.Client;
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.UI;
using Creator = CyleMex.Scripting.Creator;

namespace CyleMex.Game
{
    public sealed partial class AutoPilot : MonoBehaviour
    {
        /// Draws a fighter picture into the creator's Art folder, takes it in,
        /// turns it, swaps to the sheet template and back, plays it in practice
        /// and cleans up what it made.
        private IEnumerator CreatorOwnArtTest(GameRoot root)
        {
            MasterRoomController lobby = root.MasterRoom;
            MasterRoomView view = root.MasterRoomView;
            CharacterCreator creator = lobby.Creator;
            creator.StartNew(null);
            creator.SetName("Autopilot Blob");
            creator.ShowPage("look");
            creator.SetArtMode("picture");
            yield return Frames(20);
            yield return Shot("cc_17_own_art");
            // A picture fighter with no picture yet must be refused; WhyNotSave gives a reason
            // while saving is blocked and null once it is allowed, as the check after the import
            // relies on.
            Expect(creator.WhyNotSave() != null, "a picture fighter with no picture could be saved");

            const int width = 120;
            const int height = 130;
            // A tightly packed RGBA buffer, four bytes per pixel and row after row: 120 × 130 × 4
            // = 62,400 bytes.
            byte[] pixels = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Byte offset of pixel (x, y), for example (2, 1) → (1 × 120 + 2) × 4 = 488.
                    int at = (y * width + x) * 4;
                    // The body is an ellipse centred on (60, 62) with half-widths 38 and 40; a
                    // pixel is inside when the squared terms sum to at most 1, so (98, 62) gives 1
                    // + 0 and lies on the edge.
                    float bodyX = (x - 60f) / 38f;
                    float bodyY = (y - 62f) / 40f;
                    // Both arms share one test: the distance to the nearer of the centres x = 14
                    // and x = 106 makes two circles of radius 12 around y = 78.
                    float armX = Mathf.Min(Mathf.Abs(x - 14f), Mathf.Abs(x - 106f)) / 12f;
                    float armY = (y - 78f) / 12f;
                    bool body = bodyX * bodyX + bodyY * bodyY <= 1f;
                    bool arm = armX * armX + armY * armY <= 1f;
                    bool eye = (Mathf.Abs(x - 46) < 5 || Mathf.Abs(x - 74) < 5) && Mathf.Abs(y - 70) < 6;
                    bool mouth = Mathf.Abs(x - 60) < 4 && y > 86 && y < 104;
                    // Later tests paint over earlier ones, so the mouth wins over the eyes, the
                    // eyes over the body or arms, and anything else stays white.
                    Color32 colour = new Color32(255, 255, 255, 255);
                    if (body || arm) colour = new Color32(70, 170, 70, 255);
                    if (eye) colour = new Color32(20, 20, 30, 255);
                    if (mouth) colour = new Color32(230, 120, 40, 255);
                    pixels[at] = colour.r;
                    pixels[at + 1] = colour.g;
                    pixels[at + 2] = colour.b;
                    pixels[at + 3] = colour.a;
                }
            }
            string artFile = Path.Combine(creator.ArtFolder, "autopilot blob.png");
            File.WriteAllBytes(artFile, PngEncoder.Encode(width, height, pixels));
            // Gives the creator time to notice the new file before the gallery is searched.
            yield return Frames(150);
            // Text is a delegate, so it is null-checked before it is called, and `== true` makes a
            // null result count as no match.
            Expect(view.CreatorForm.GetComponentsInChildren<HoverTip>(true).Any(tip =>
                    tip.name.StartsWith("ArtFile_") && tip.Text != null
                    && tip.Text()?.Contains("autopilot blob.png") == true),
                "a picture dropped into the Art folder does not show in the gallery");
            yield return Shot("cc_18_gallery");
            // Import returns whether it succeeded, and ArtNotice carries the reason shown on
            // failure.
            Expect(creator.Import(artFile), "taking the picture in failed: " + creator.ArtNotice);
            yield return Frames(30);
            Expect(creator.Recipe.Art == "picture" && creator.Recipe.ArtImage != null && creator.WhyNotSave() == null,
                "the picture does not draw the fighter: " + creator.WhyNotSave());
            yield return Shot("cc_19_picture");
            creator.SetArtSize(130d);
            creator.StepFacing(2);
            yield return Frames(20);
            yield return Shot("cc_20_picture_turned");
            // Undoing the two facing steps leaves the facing as it was before the sheet swap.
            creator.StepFacing(-2);

            creator.SetArtMode("sheet");
            yield return Frames(10);
            // WriteTemplate returns the path it wrote or null, and it is expected to put the guide
            // image beside it in the Art folder.
            string sheetFile = creator.WriteTemplate(false);
            Expect(sheetFile != null && File.Exists(sheetFile)
                && File.Exists(Path.Combine(creator.ArtFolder, "sheet guide (rows and frames).png")),
                "Get a template wrote no template or guide");
            // The null test is repeated so Import is never handed a null path when the template
            // check above failed.
            Expect(sheetFile != null && creator.Import(sheetFile) && creator.Recipe.Art == "sheet",
                "the template was not taken back in as the sheet");
            yield return Frames(30);
            yield return Shot("cc_21_sheet");

            if (FilePicker.Available)
            {
                creator.Browse();
                int browsedAt = Time.frameCount;
                // Real-time seconds keep the wait independent of Time.timeScale.
                yield return new WaitForSecondsRealtime(1.5f);
                Expect(FilePicker.IsOpen, "Browse did not open the Open dialog");
                // More than 30 frames in 1.5 s (20 fps or better) shows the main loop kept running
                // while the native dialog was open.
                Expect(Time.frameCount - browsedAt > 30,
                    string.Format("the game stopped while the Open dialog was up ({0} frames in 1.5 s)", Time.frameCount - browsedAt));
                Expect(FilePicker.CancelForTest(), "no Open dialog window of this game was found");
                // Polls for up to 300 frames for the dialog to report closed.
                for (int i = 0; i < 300 && FilePicker.IsOpen; i++)
                    yield return null;
                Expect(!FilePicker.IsOpen, "the Open dialog did not close");
                yield return Frames(5);
                Expect(creator.Recipe.Art == "sheet", "cancelling the dialog changed the fighter");
            }

            creator.SetArtMode("picture");
            yield return Frames(5);
            PngDecoder.Image image = creator.Recipe.ArtImage;
            // Only the first image was 120 pixels wide, so the file name and the width together
            // show the picture, not the sheet, came back.
            bool pictureBack = creator.Recipe.ArtFile == "autopilot blob.png" && image != null && image.Width == 120;
            Expect(pictureBack, "switching back to the picture did not bring it back (" + creator.Recipe.ArtFile + ")");

            lobby.SaveCharacter(true);
            // Saving with true should start a practice; this waits up to 2400 frames for the
            // session to appear.
            for (int wait = 0; wait < 2400 && root.Session == null; wait++)
                yield return null;
            Expect(root.Session != null, "Save & Try It did not start a practice with the picture fighter");
            if (root.Session != null)
            {
                // ScriptedInput maps the controlled fighter to an input frame each time it is
                // consulted; idle input is set first so nothing moves while the camera is
                // adjusted.
                ScriptedInput = man => InputFrame.Idle(man.Position, 0f);
                bool centered = ((IDebugMenu)root).CenteredCamera;
                // CenterCamera is run only when the camera was not already centred, and it is run
                // again afterwards to put the setting back.
                if (!centered) root.Run(DebugCommand.CenterCamera);
                ScriptedInput = man =>
                {
                    // Aims at π/2 radians while holding action 1, so the practice shot shows the
                    // picture fighter acting.
                    InputFrame frame = InputFrame.Idle(man.Position, Mathf.PI / 2f);
                    frame.Action = 1;
                    return frame;
                };
                yield return Frames(40);
                yield return Shot("cc_22_picture_practice");
                ScriptedInput = man => InputFrame.Idle(man.Position, 0f);
                root.Run(DebugCommand.NextView);
                yield return Frames(120);
                yield return Shot("cc_23_picture_3d");
                // NextView is run once before the shot and once after it.
                root.Run(DebugCommand.NextView);
                yield return Frames(5);
                if (!centered) root.Run(DebugCommand.CenterCamera);
                // Input is handed back before leaving, then the loop waits up to 600 frames for
                // the session to clear.
                ScriptedInput = null;
                root.GoToLobby();
                for (int wait = 0; wait < 600 && root.Session != null; wait++)
                    yield return null;
                yield return Frames(20);
            }

            // The id is read before Close so the saved fighter can still be found in the list
            // afterwards.
            string blob = creator.Editing?.Id;
            creator.Close();
            yield return Frames(10);
            yield return Shot("cc_24_listed_picture");
            // ToList takes the matches first so Delete does not run against the live query.
            foreach (Creator.CreatedCharacter made in creator.InTarget().Where(c => c.Id == blob).ToList())
                creator.Delete(made);
            // sheetFile may be null when the template step failed, hence the null check before
            // deleting.
            foreach (string file in new[] { artFile, sheetFile })
            {
                if (file != null && File.Exists(file))
                    File.Delete(file);
            }
        }

        /// Opens an offline Domination room on Harvest Basin, fills it with bots,
        /// lets a hard bot play for six minutes and counts the bases that change hands.
        private IEnumerator DominationTest(GameRoot root)
        {
            MasterRoomController lobby = root.MasterRoom;
            MasterRoomView view = root.MasterRoomView;
            lobby.OpenCreate();
            yield return Frames(5);
            CreateGamePanel create = view.CreateForm;
            // The current form is cloned and reopened with the host switched to Offline, so the
            // match needs no server.
            RoomSettings settings = create.Form.Clone();
            settings.Host = HostMode.Offline;
            create.Open(settings, false, false);
            yield return Frames(2);
            // Steps through the arena list up to 20 times until Harvest Basin is selected,
            // stopping early if the ArenaNext button is gone.
            for (int i = 0; i < 20 && create.Form.ArenaId != "harvest_basin"; i++)
            {
                Button next = create.transform.Find("Body/ArenaNext")?.GetComponent<Button>();
                if (next == null) break;
                next.onClick.Invoke();
                yield return Frames(2);
            }
            // Picking this arena is expected to switch the form to Domination with a 1600-point
            // target and add the capture-time and mount rows.
            Expect(create.Form.ArenaId == "harvest_basin", "the Arena row did not reach Harvest Basin");
            Expect(create.Form.CustomMode == "domination",
                string.Format("Harvest Basin's form is on {0}, not Domination", create.Form.Type));
            Expect(create.Form.ScoreToWin == 1600,
                string.Format("Domination's usual target: {0} points", create.Form.ScoreToWin));
            Expect(create.transform.Find("Body/Setting_capture_time") != null && create.transform.Find("Body/MountSpeed") != null,
                "no Capture Time or mount rows on the form");
            yield return Frames(3);
            yield return Shot("dom_01_create");
            create.Form.Name = "Autopilot's bases";
            // A 300-point target and 10-second respawns let the match finish inside the play loop
            // below.
            create.Form.ScoreToWin = 300;
            create.Form.RespawnSeconds = 10;
            create.Submit();
            // Submit opens the room asynchronously, so this waits up to 600 frames for LocalRoom.
            for (int i = 0; i < 600 && lobby.LocalRoom == null; i++)
                yield return null;
            OfflineRoom room = lobby.LocalRoom;
            Expect(room != null, "the Domination game did not open");
            if (room == null) yield break;

            for (int bot = 0; bot < 5; bot++)
                lobby.AddBot(default(Team?));
            yield return Frames(20);
            yield return Shot("dom_02_room");
            Expect(room.WhyNotStart() == null, "the room cannot start: " + room.WhyNotStart());
            lobby.StartMatch();
            // The session is expected right after StartMatch, and Custom?.Id keeps a match without
            // custom rules from throwing.
            Expect(root.Session != null && root.Session.Match.Rules.Custom?.Id == "domination",
                "Start Game did not start Domination");
            if (root.Session == null) yield break;

            Match match = root.Session.Match;
            // Waits up to 1200 frames for the match to reach Playing.
            for (int i = 0; i < 1200 && match.State != MatchState.Playing; i++)
                yield return null;
            yield return Frames(20);
            yield return Shot("dom_03_start");
            // LocalBrain stays set for the whole play loop and is cleared at the end.
            LocalBrain = root.Content.Bots.Create(BotSkill.Hard, 83);
            List<Actor> bases = match.World.LevelObjects.Where(a => a.Def.Id == "dom_base").ToList();
            Expect(bases.Count == 5, string.Format("{0} bases on Harvest Basin, not five", bases.Count));
            // A base's FrameRow is taken as its owner mark, so each later change of FrameRow
            // counts as one capture.
            Dictionary<int, int> owners = bases.ToDictionary(b => b.Id, b => b.FrameRow);
            int captures = 0;
            int shots = 0;
            bool captureShot = false;
            // 21,600 frames is six minutes at 60 fps; the loop also stops when the match ends.
            for (int i = 0; i < 21600 && match.State != MatchState.Ended; i++)
            {
                foreach (Actor site in bases)
                {
                    if (owners[site.Id] == site.FrameRow) continue;
                    owners[site.Id] = site.FrameRow;
                    captures++;
                    Fighter fighter = root.Session.LocalFighter;
                    // Only the first capture within 600 units of the local fighter gets its own
                    // shot.
                    if (!captureShot && fighter != null && (fighter.Position - site.Position).magnitude < 600f)
                    {
                        captureShot = true;
                        yield return Frames(10);
                        yield return Shot("dom_04_captured");
                    }
                }
                // Every 1800th frame (30 s at 60 fps) adds a numbered shot, at most twelve over
                // the loop.
                if (i % 1800 == 1799)
                    yield return Shot(string.Format("dom_05_play_{0}", shots++));
                yield return null;
            }
            Expect(captures >= 2, string.Format("only {0} bases changed hands in six minutes", captures));
            log.WriteLine(string.Format("domination: {0} captures, scores {1}, state {2}", captures,
                string.Join(", ", match.Scores.Select(kv => kv.Key.ToString() + "=" + kv.Value.ToString())), match.State));
            if (match.State == MatchState.Ended)
            {
                yield return Frames(30);
                yield return Shot("dom_06_victory");
            }
            LocalBrain = null;
        }

        /// Writes a small map pack: the stock arena under a new name, with a lava floor.
        private static void WriteLavaPit(string folder)
        {
            Directory.CreateDirectory(Path.Combine(folder, "arenas"));
            Directory.CreateDirectory(Path.Combine(folder, "sprites", "arenas"));
            File.WriteAllText(Path.Combine(folder, "map.json"),
                "{ \"name\": \"Lava Pit\", \"author\": \"Autopilot\", \"description\": \"The Arena, hotter.\" }\n");
            string arena = File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "Data", "arenas", "arena.json"));
            // Each Replace only takes effect when the stock file has exactly this spacing;
            // otherwise that text stays as it was.
            arena = arena.Replace("\"displayName\": \"Arena\"", "\"displayName\": \"Lava Pit\"")
                .Replace("Levels/bigArena", "arenas/lava")
                .Replace("\"backgroundScale\": [2.25]", "\"backgroundScale\": [12.5]");
            File.WriteAllText(Path.Combine(folder, "arenas", "lava_pit.json"), arena);
            Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            Color32[] colours = new Color32[256 * 256];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                    colours[y * 256 + x] = new Color32((byte)(180 + x * y % 60), (byte)(40 + (x + y) % 50), 10, 255);
            }
            texture.SetPixels32(colours);
            File.WriteAllBytes(Path.Combine(folder, "sprites", "arenas", "lava.png"), ImageConversion.EncodeToPNG(texture));
            // The texture only existed to encode the PNG, so it is destroyed right after to
            // release the engine object.
            Destroy(texture);
        }

        /// Hands the probe where the local fighter and every other fighter were drawn this frame.
        private static void ObserveFeel(GameRoot root, FeelProbe probe)
        {
            RemoteMatch match = root.OnlineMatch;
            // Does nothing unless an online match exists and is being drawn.
            if (match == null || !match.Rendering) return;
            double now = Time.unscaledTimeAsDouble;
            RenderInterpolation drawn = root.OnlineDrawn;
            Fighter own = match.LocalFighter;
            // Ghosts and dead fighters are skipped, and for others non-combatants too, so the
            // probe only sees fighters taking part in play.
            if (own != null && !own.IsGhost && !own.IsDead)
                probe.Own(now, drawn.Position(own));
            foreach (Fighter other in match.World.Fighters)
            {
                if (other != own && !other.IsGhost && !other.IsDead && !other.Def.NonCombatant)
                    probe.Other(other.Id, now, drawn.Position(other));
            }
        }

        /// The word after the LAN flag on the command line, or null.
        private static string LanRole()
        {
            string[] args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, LanFlag);
            // Null when the flag is missing or is the last argument; for arguments such as [exe,
            // flag, Host] the result is "host".
            if (at < 0 || at + 1 >= args.Length) return null;
            return args[at + 1].ToLowerInvariant();
        }

        private static IEnumerator WaitFor(Func<bool> done, float seconds)
        {
            float end = Time.realtimeSinceStartup + seconds;
            // The condition is tested before the clock, so a condition that is already true ends
            // the wait without yielding a frame.
            while (!done() && Time.realtimeSinceStartup < end)
                yield return null;
        }

        /// Shoots every loading stage, the lobby and a practice started early,
        /// then logs the startup timings.
        private IEnumerator StartupTest(GameRoot root)
        {
            int n = 0;
            string shown = null;
            // Runs until boot finishes and the loading screen is gone, taking one shot each time
            // the stage text changes and otherwise yielding a frame.
            while (!root.Booted || root.Loading.Visible)
            {
                string stage = root.Loading.StageText;
                if (stage != shown)
                {
                    shown = stage;
                    log.WriteLine(string.Format("loading: \"{0}\" at {1:0} ms, the bar at {2:P0}",
                        stage, StartupClock.NowMs, root.Loading.Shown));
                    yield return Shot(string.Format("startup_{0:00}_loading", ++n));
                }
                else
                {
                    yield return null;
                }
            }

            LobbyModel model = root.MasterRoom.Model;
            PopupRequest popup = model.TopPopup;
            // An open AskName popup means the profile has no name and the lobby cannot connect.
            Expect(popup == null || popup.Kind != PopupKind.AskName,
                "the profile has no name: seed profile.json with one, or the lobby never connects");
            Expect(model.Online, "the loading screen went before the lobby connected to " + model.ServerAddress + ": " + model.OfflineReason);
            string line = model.PlayerName + " has connected";
            log.WriteLine(model.General.Lines.Any(l => l.Text == line)
                ? "chat shows \"" + line + "\" as the screen goes"
                : "no \"" + line + "\" in General (shown recently, or offline)");
            yield return Frames(2);
            yield return Shot(string.Format("startup_{0:00}_lobby", ++n));

            // Read before StartTest, since asking for practice while play content is still loading
            // must keep the loading screen up.
            bool early = !root.PlayContentReady;
            log.WriteLine(early
                ? "practice asked for before the play content was in"
                : "the play content was in before practice was asked for");
            root.StartTest("bully");
            if (early)
            {
                Expect(root.Session == null && root.Loading.Visible,
                    "practice before the play content didn't wait behind the loading screen");
                yield return Frames(20);
                log.WriteLine(string.Format("loading: \"{0}\", the bar at {1:P0}", root.Loading.StageText, root.Loading.Shown));
                yield return Shot(string.Format("startup_{0:00}_practice_waits", ++n));
                // Waits at most 60 real seconds for the practice to begin after the content
                // arrives.
                float giveUp = Time.realtimeSinceStartup + 60f;
                while (root.Session == null && Time.realtimeSinceStartup < giveUp)
                    yield return null;
            }
            Expect(root.Session != null && root.Content.GetClassJson("bully") != null,
                "practice did not start once the play content was in");
            // The practice shot waits until the loading screen has fully gone.
            while (root.Loading.Visible)
                yield return null;
            yield return Frames(30);
            yield return Shot(string.Format("startup_{0:00}_practice", ++n));
            root.GoToLobby();
            yield return Frames(5);

            log.WriteLine("startup timings (ms since the process started, +ms since the last mark):");
            foreach (string mark in StartupClock.Lines())
                log.WriteLine("  " + mark);
            // Current can be null, in which case no preload line is logged.
            ContentPreload.Run preload = ContentPreload.Current;
            if (preload != null)
            {
                log.WriteLine(string.Format(
                    "preload worker (ms since the process started): Data/ {0:0}, Presentation {1:0}, menus {2:0}, play {3:0} ({4} of {5} Lua files)",
                    preload.FilesAtMs, preload.PresentationAtMs, preload.MenusAtMs, preload.PlayAtMs,
                    preload.PlayProgress.Done, preload.PlayProgress.Total));
            }
        }

        internal static Rect WorldRect(RectTransform rect)
        {
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0
            // and 2 give the rectangle's minimum and maximum.
            return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
        }

        internal static string ButtonLabel(Button button)
        {
            if (button == null) return null;
            // Null when there is no button or no Text below it.
            return button.GetComponentInChildren<Text>()?.text;
        }

        internal static double Now()
        {
            // Unscaled time keeps readings steady when Time.timeScale changes.
            return Time.unscaledTimeAsDouble;
        }

        private sealed partial class SquareWalker : BotBrain
        {
            private int corner;
            private Vector2 lastMove;
            public Action<Vector2> OnTurn;
        }
    }
}
