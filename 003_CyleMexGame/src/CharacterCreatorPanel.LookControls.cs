/*
 * Builds the look-related controls of the character creator panel: art gallery thumbnails, a
 * sprite-sheet preview with its frame grid, per-pose rows, 3D model tools, part pickers and colour
 * swatches. Each builder places widgets into blocks and adds closures to refreshers, which re-read
 * Recipe and Creator state when run so the widgets follow changes without being rebuilt. User
 * actions go straight to Creator methods. WatchArtFolder polls the art folder about once a second
 * and calls Refresh when its files change. Letting go of a layout slider only bumps the rebuilds
 * counter rather than rebuilding at once.
 */
using System;
using System.IO;
using System.Linq;
using CyleMex.Scripting;
using CyleMex.Scripting.Creator;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyleMex.Game
{
    public sealed partial class CharacterCreatorPanel : MonoBehaviour
    {
        /// <summary>
        /// Shrinks a decoded image to fit within side pixels by nearest-neighbour sampling, lays it
        /// over a grey checkerboard, and paints yellow lines on every fw-th column and fh-th row of
        /// source pixels so the frame grid shows. For a 512 x 256 image with side 256, scale is 0.5
        /// and the result is 256 x 128.
        /// </summary>
        private Texture2D GridTexture(PngDecoder.Image img, int fw, int fh, int side)
        {
            // The scale is capped at 1, so images smaller than side keep their size and are never
            // enlarged.
            var scale = Math.Min(1.0, side / (double)Math.Max(img.Width, img.Height));
            // Math.Max keeps at least one pixel for extremely thin images, whose scaled size would
            // truncate to zero.
            var width = Math.Max(1, (int)(img.Width * scale));
            var height = Math.Max(1, (int)(img.Height * scale));
            var pixels = new byte[width * height * 4];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    // Each destination pixel reads the source pixel at x / scale. Math.Min clamps
                    // rounding at the last column and row.
                    var sx = Math.Min(img.Width - 1, (int)(x / scale));
                    var sy = Math.Min(img.Height - 1, (int)(y / scale));
                    var s = (sy * img.Width + sx) * 4;
                    var d = (y * width + x) * 4;
                    // Math.Max(1, …) avoids a modulo by zero when a frame size is zero or
                    // negative. The threshold 1 / scale + 0.5 widens the line as the image
                    // shrinks. At scale 0.5 it is 2.5, so source columns 0 to 2 of each frame
                    // count as line, and a stride of two source pixels cannot step over it. At
                    // scale 1 the threshold is 1.5, giving a two-pixel line.
                    var line = (int)(x / scale) % Math.Max(1, fw) < 1 / scale + 0.5
                               || (int)(y / scale) % Math.Max(1, fh) < 1 / scale + 0.5;
                    if (line)
                    {
                        pixels[d] = 255; pixels[d + 1] = 230; pixels[d + 2] = 60; pixels[d + 3] = 255;
                        continue;
                    }
                    // The checkerboard uses 6-pixel squares in two greys (60 and 80) that show
                    // through transparent parts.
                    var check = (x / 6 + y / 6) % 2 == 0;
                    var a = img.Rgba[s + 3];
                    byte bg = check ? (byte)60 : (byte)80;
                    // Straight alpha blend over the checker grey: (c·a + bg·(255−a)) / 255. For c
                    // = 200, a = 128 and bg = 60, that is (25600 + 7620) / 255 = 130.
                    pixels[d] = (byte)((img.Rgba[s] * a + bg * (255 - a)) / 255);
                    pixels[d + 1] = (byte)((img.Rgba[s + 1] * a + bg * (255 - a)) / 255);
                    pixels[d + 2] = (byte)((img.Rgba[s + 2] * a + bg * (255 - a)) / 255);
                    pixels[d + 3] = 255;
                }
            }
            // Built with the same pageTextures list that the gallery thumbnails use.
            return Texture(width, height, pixels, pageTextures);
        }

        /// <summary>A slider with a left-aligned label and its value on the right.</summary>
        private void LayoutSlider(RectTransform parent, string name, string label, Knob knob, float y,
            Func<double> value, Action<double> set)
        {
            Words(parent, name + "Label", label, 250, y, 130, 34);
            // The slider works in knob step indices from 0 to knob.Steps. Its start index comes
            // from knob.IndexOf of the current value, and each move passes knob.At(i), the real
            // value, to set.
            var slider = LobbyStyle.Slider(name, parent, 0, knob.Steps, knob.IndexOf(value()),
                i => set(knob.At(i)), i => knob.Format(knob.At(i)));
            UIFactory.Place(slider.transform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(386, -(y + 1)),
                new Vector2(260, 32));
            // Keeps the handle in step when the value changes elsewhere. It skips this while the
            // user drags, so the handle does not jump under the pointer. SetValueWithoutNotify
            // keeps the sync from calling set again.
            refreshers.Add(() =>
            {
                var at = knob.IndexOf(value());
                if ((int)slider.value != at && !Dragging(slider)) slider.SetValueWithoutNotify(at);
            });
            // Letting go of the slider asks for a rebuild of the form.
            var trigger = ((Component)slider).gameObject.AddComponent<EventTrigger>();
            // The pointer-up entry only increments rebuilds, so dragging changes values live while
            // the form layout is redone once, after release.
            var up = new EventTrigger.Entry { eventID = EventTriggerType.PointerUp };
            up.callback.AddListener(_ => rebuilds++);
            trigger.triggers.Add(up);
        }

        /// <summary>One row per pose: pick the row of the sheet it plays (Auto) and how many
        /// frames of it it plays (All: all of the row).</summary>
        private void BuildAnimationRows()
        {
            // When Base is null, the fighter's name interpolates as empty in the help text.
            var fighter = Creator.Base;
            var ownSheet = CharacterFiles.OwnSheet(Recipe);
            Section("ANIMATIONS", ownSheet
                ? "Which row of your sheet each animation plays (a move can pick its own row too). Auto: the editor's layout's row."
                : $"Which row of the {fighter?.Name}'s sheet its new moves' animations play (a move can pick its own row too). Auto: it stands still.");
            var pose = Moves.FieldOf("pose");
            // Without a "pose" field in the move form there are no poses to list, and only the
            // section heading is built.
            if (pose == null) return;
            // Math.Max keeps both slider ranges non-empty when the sheet reports zero rows or
            // columns.
            var rows = Math.Max(1, Creator.SheetRowCount);
            var columns = Math.Max(1, Creator.SheetColumnCount);
            foreach (var option in pose.Options)
            {
                var block = Block("Pose_" + option.Id, 42, StepFill);
                Words(block, "Label", option.Name, 16, 4, 160, 34);
                var rowKnob = new Knob("row", "Row", 0, rows, 1);
                // The frames slider goes no higher than 16, even on wider sheets.
                var framesKnob = new Knob("frames", "Frames", 0, Math.Min(16, columns), 1);
                Words(block, "RowLabel", "Row", 180, 4, 40, 34, 15, Soft);
                // Index 0 of the row slider means Auto. Each change re-reads the pose's current
                // Frames through PoseOf, so moving the row keeps the frame count.
                UIFactory.Place(LobbyStyle.Slider("Row", block, 0, rowKnob.Steps, PoseOf(option.Id).Row, i =>
                        Creator.SetPose(option.Id, i, PoseOf(option.Id).Frames),
                    i => i == 0 ? "Auto" : "row " + i).transform, new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(222, -5), new Vector2(170, 32));
                Words(block, "FramesLabel", "Frames", 470, 4, 60, 34, 15, Soft);
                // Index 0 of the frames slider means All. Changing it keeps the current row by
                // reading it through PoseOf.
                UIFactory.Place(LobbyStyle.Slider("Frames", block, 0, framesKnob.Steps, PoseOf(option.Id).Frames, i =>
                        Creator.SetPose(option.Id, PoseOf(option.Id).Row, i),
                    i => i == 0 ? "All" : i.ToString()).transform, new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(534, -5), new Vector2(130, 32));
            }
        }

        /// <summary>
        /// A pose missing from Recipe.Poses reads as (0, 0): Auto row and all frames, matching the
        /// sliders' zero positions.
        /// </summary>
        private (int Row, int Frames) PoseOf(string pose)
            => Recipe.Poses.TryGetValue(pose, out var plays) ? plays : (0, 0);

        private void BuildModel()
        {
            Section("3D MODEL",
                "What the 3D view (F2 in a match) draws. Your own: an OBJ from any 3D program "
                + "(Blender: File > Export > Wavefront OBJ; parts named Head, HandL and HandR move "
                + "on their own), or a model .json as the game's own.");
            var mode = Block("ModelMode", 46);
            Words(mode, "Label", "Drawn by", 0, 6, 140, 34, 19);
            // Maps the option index to the mode string passed to SetModelMode. Any Model3D other
            // than "file" shows the first option selected.
            string[] modes = { "auto", "file" };
            UIFactory.Place(
                LobbyStyle.Options("ModelModeOptions", mode, new[] { "Made from the look", "My own model" },
                    Recipe.Model3D == "file" ? 1 : 0,
                    i => Creator.SetModelMode(modes[i]), 220).transform,
                new Vector2(0, 1), new Vector2(0, 0.5f), new Vector2(140, -23), new Vector2(460, 34));
            // The browse, turn and stand-up tools exist only while the recipe's model mode is
            // "file".
            if (Recipe.Model3D != "file") return;

            var tools = Block("ModelTools", 84);
            var browse = Small(tools, "BrowseModel", "Browse…", 0, 2, 150,
                () => Creator.BrowseModel(),
                () => FilePicker.Available
                    ? "Pick a .obj (its .mtl beside it gives the colours) or a model .json; a poses .json beside a model .json comes too"
                    : "Not on this computer");
            browse.targetGraphic.color = Picked;
            // Browse stays disabled when no file picker is available or one is already open.
            refreshers.Add(() => browse.interactable = FilePicker.Available && !FilePicker.IsOpen);
            var current = Words(tools, "Current", "", 162, 2, 330, 36);
            var turn = Small(tools, "TurnModel", "Turn 90°", 500, 2, 120,
                () => Creator.TurnModel(),
                () => "It faces the wrong way: turn it a quarter (seen from above)");
            var up = Small(tools, "ZUp", "Stand it up", 628, 2, 140,
                () => Creator.FlipModelUp(),
                () => "It lies on its back or front: it was made Z-up (some 3D programs do); this stands it up");
            refreshers.Add(() =>
            {
                // The turn and stand-up buttons are shown or hidden together, both following
                // CanTurnModel.
                turn.gameObject.SetActive(Creator.CanTurnModel);
                up.gameObject.SetActive(Creator.CanTurnModel);
            });
            var notice = Words(tools, "Notice", "", 0, 44, 770, 38, 15, LobbyStyle.Value, TextAnchor.UpperLeft);
            refreshers.Add(() =>
            {
                // The current-model line says whether poses came with the model, judged only by
                // whether PosesJson is empty.
                SafeText.Set(current, Recipe.UsesOwnModel
                    ? "Drawn by: " + Recipe.ModelFileName
                      + (string.IsNullOrEmpty(Recipe.PosesJson) ? " (no poses: the 3D view moves it its own way)" : " with its poses")
                    : "No model yet: Browse for one.");
                current.color = Recipe.UsesOwnModel ? Color.white : LobbyStyle.Status;
                // A null notice clears the text. The colour switches to the error colour when the
                // notice is flagged as a problem.
                SafeText.Set(notice, Creator.ModelNotice ?? "");
                notice.color = Creator.ModelNoticeIsProblem ? LobbyStyle.ErrorText : LobbyStyle.Value;
            });
        }

        private void WatchArtFolder()
        {
            // Polling happens only on the look page, outside picking, with a recipe loaded.
            if (Recipe == null || picking || Creator.Page != "look") return;
            // Built-in art has no folder gallery to watch.
            if (Recipe.Art == "builtin") return;
            // Unscaled time keeps the countdown running even if the game's time scale is zero.
            galleryClock -= Time.unscaledDeltaTime;
            if (galleryClock > 0) return;
            // The clock is reset to one second rather than topped up, so a long frame does not
            // cause a burst of checks.
            galleryClock = 1;
            // The signature joins each art file's path with its last write time. Adding, removing,
            // renaming or overwriting a file changes it and triggers one Refresh.
            var seen = string.Join("|", Creator.ArtFiles()
                .Select(f => f + "@" + File.GetLastWriteTimeUtc(f).Ticks));
            if (seen == gallerySeen) return;
            gallerySeen = seen;
            Refresh();
        }

        private void BuildParts()
        {
            foreach (var group in Catalog.Looks)
            {
                var looked = group;
                Picker("Look_" + group.Id, group.Label, () =>
                {
                    // A look group with no entry in Recipe.Look gives a null id. A missing option
                    // then shows as an empty name.
                    Recipe.Look.TryGetValue(looked.Id, out var id);
                    return looked.Option(id)?.Name ?? "";
                }, () =>
                {
                    Recipe.Look.TryGetValue(looked.Id, out var id);
                    // The count label shows the 1-based position. An option at index 2 of 5 shows
                    // "3 of 5".
                    return $"{looked.IndexOf(id) + 1} of {looked.Options.Count}";
                }, () => Creator.StepLook(looked.Id, -1), () => Creator.StepLook(looked.Id, 1),
                    group.Id == "weapon"
                        ? () => "Only looks: what your attacks do is up to its moves (a ready-made main attack picks its weapon until you choose one here)"
                        : (Func<string>)null);
            }
            var random = Block("RandomLook", 44);
            Small(random, "RandomLookButton", "Random look", 140, 4, 170, () => Creator.RandomLook(),
                () => "Rolls a new outfit, face, hat, weapon and colors (the name and moves stay)", 34);

            // One swatch row is built for each colour slot in the catalogue.
            foreach (var slot in Catalog.ColorSlots) SwatchRow(slot);
        }

        private void BuildOwnArt()
        {
            var sheetMode = Recipe.Art == "sheet";
            var status = Block("ArtCurrent", 64);
            var current = Words(status, "Current", "", 0, 2, 760, 24, 18);
            var notice = Words(status, "Notice", "", 0, 28, 760, 34, 15, LobbyStyle.Value, TextAnchor.UpperLeft);
            refreshers.Add(() =>
            {
                // In sheet mode, a loaded image counts as shown only when SheetProblem finds
                // nothing wrong with it. Otherwise the "no sheet yet" text appears.
                var shown = Recipe.ArtImage != null
                            && (!sheetMode || CharacterArt.SheetProblem(Catalog, Recipe.ArtImage) == null);
                SafeText.Set(current, shown
                    ? $"Drawn by: {Recipe.ArtFile}  ({Recipe.ArtImage.Width} x {Recipe.ArtImage.Height})"
                    : sheetMode
                        ? "No sprite sheet yet: Get a template to paint one, or pick a sheet below."
                        : "No picture yet: Browse for one, or pick one below.");
                current.color = shown ? Color.white : LobbyStyle.Status;
                SafeText.Set(notice, Creator.ArtNotice ?? "");
                notice.color = Creator.ArtNoticeIsProblem ? LobbyStyle.ErrorText : LobbyStyle.Value;
            });

            var tools = Block("ArtTools", 44);
            var browse = Small(tools, "Browse", "Browse…", 0, 2, 150,
                () => Creator.Browse(),
                () => FilePicker.Available
                    ? "Pick a PNG anywhere on your PC (a copy goes into your Art folder)"
                    : "Not on this computer: put your PNGs in the Art folder (Open Art folder)");
            browse.targetGraphic.color = Picked;
            // Like the model browse button, this one is disabled when no picker is available or
            // one is open.
            refreshers.Add(() => browse.interactable = FilePicker.Available && !FilePicker.IsOpen);
            Small(tools, "OpenArtFolder", "Open Art folder", 160, 2, 170,
                () => Creator.OpenArtFolder(),
                () => $"Opens {Creator.ArtFolder}: drop your PNGs in, and they show up below by themselves");
            if (sheetMode)
                Small(tools, "Template", "Get a template", 340, 2, 170,
                    () => Creator.WriteTemplate(true),
                    () => "Saves your fighter as it looks now as a sheet in the Art folder, with a guide to its rows: paint over it");

            // The gallery shows at most 16 files, in two rows of eight. Files beyond the sixteenth
            // get no tile.
            var files = Creator.ArtFiles();
            if (files.Count == 0)
                Words(Block("GalleryEmpty", 54), "Text",
                    "Your Art folder has no pictures yet. Press Browse…, or Open Art folder and drop PNG "
                    + "pictures into it: they show up here.", 0, 2, 760, 50, 16, Soft, TextAnchor.MiddleLeft);
            for (var row = 0; row < 2 && row * 8 < files.Count; row++)
            {
                var block = Block($"Gallery_{row}", 92);
                for (var i = 0; i < 8 && row * 8 + i < files.Count; i++)
                {
                    // Tiles are 92 wide at a 96 stride. File 11 lands in row 1 at position 3, x =
                    // 288.
                    var file = files[row * 8 + i];
                    var name = Path.GetFileName(file);
                    var tile = LobbyStyle.Panel("ArtFile_" + (row * 8 + i), block, Card, true);
                    UIFactory.Place(tile.rectTransform, new Vector2(0, 1), new Vector2(0, 1),
                        new Vector2(i * 96, 0), new Vector2(92, 88));
                    Hoverable.Add(tile, Card, CardHover);
                    var button = ((Component)tile).gameObject.AddComponent<Button>();
                    button.targetGraphic = tile;
                    // Clicking a tile imports that file's full path.
                    button.onClick.AddListener(() => Creator.Import(file));
                    // The thumbnail is made once, when the gallery is built. Null marks a file the
                    // game cannot read, which gets an error tip and a red name.
                    var thumb = Creator.Thumbnail(file);
                    HoverTip.Add(button, () => thumb == null
                        ? $"{name}: not a PNG this game can read"
                        : $"Use {name}");
                    if (thumb != null)
                    {
                        var t = Texture(thumb.Width, thumb.Height, thumb.Rgba, pageTextures);
                        var preview = UIFactory.Image("Thumb", tile.transform, Color.white,
                            Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 1f));
                        preview.preserveAspect = true;
                        preview.raycastTarget = false;
                        UIFactory.Place(preview.rectTransform, new Vector2(0.5f, 1), new Vector2(0.5f, 1),
                            new Vector2(0, -4), new Vector2(80, 62));
                    }
                    UIFactory.Place(LobbyStyle.Text("Name", tile.transform, name, 12,
                        thumb == null ? LobbyStyle.ErrorText : Soft, TextAnchor.MiddleCenter).rectTransform,
                        new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 2), new Vector2(88, 18));
                    // The picked tile is found by comparing file names, not paths, and only while
                    // an art image is loaded.
                    refreshers.Add(() => tile.color = Recipe.ArtFile == name && Recipe.ArtImage != null
                        ? CardPicked : Card);
                }
            }

            // Sheet mode stops after the help text. Facing, size and background controls are built
            // only for a single picture.
            if (sheetMode)
            {
                Words(Block("SheetHelp", 64), "Text",
                    "Any layout up to 1024 x 2048: " +
                    "the top row is idle; you say below how big a frame is and which row each animation plays. "
                    + $"Get a template gives you the editor's own: {Catalog.Columns} frames of {Catalog.FrameWidth} x {Catalog.FrameHeight} " +
                    $"across, {Catalog.Rows} rows (idle, main attack, special, stunned, movement, ultimate, guard). " +
                    "Draw your fighter from above, facing down the picture.", 0, 2, 760, 60, 14, Soft, TextAnchor.MiddleLeft);
                return;
            }

            Picker("ArtFacing", "Faces", () => FacingName(Recipe.ArtFacing), () => "",
                () => Creator.StepFacing(-1), () => Creator.StepFacing(1),
                () => "Which way your fighter looks in the picture. The game turns it so it faces where you aim.");

            var size = Block("ArtSize", 42);
            Words(size, "Label", "Size", 0, 4, 140, 34, 19);
            // The size slider maps its step index through this knob, both to set ArtSize and to
            // format the label.
            var knob = new Knob("art_size", "Size", 60, 140, 5, 100, "%");
            UIFactory.Place(LobbyStyle.Slider("ArtSizeSlider", size, 0, knob.Steps, knob.IndexOf(Recipe.ArtSize),
                i => Creator.SetArtSize(knob.At(i)), i => knob.Format(knob.At(i))).transform,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(140, -5), new Vector2(300, 32));

            var bg = Block("ArtBackground", 44);
            Words(bg, "Label", "Background", 0, 4, 140, 34, 19);
            // Option index 1 means keep the background.
            var keep = LobbyStyle.Options("ArtBackgroundOptions", bg, new[] { "Take it away", "Keep it" },
                Recipe.ArtKeepBackground ? 1 : 0, i => Creator.SetKeepBackground(i == 1), 150);
            UIFactory.Place(keep.transform, new Vector2(0, 1), new Vector2(0, 0.5f), new Vector2(140, -21),
                new Vector2(320, 34));
            var bgNote = Words(bg, "Note", "", 470, 4, 290, 36, 14, LobbyStyle.Timestamp, TextAnchor.MiddleLeft);
            refreshers.Add(() =>
            {
                // "Take it away" versus "Keep it" can be changed only when HasBackground finds a
                // background. The note explains why the choice is greyed out.
                var has = Recipe.ArtImage != null && CharacterArt.HasBackground(Recipe.ArtImage);
                keep.SetInteractable(has);
                SafeText.Set(bgNote, Recipe.ArtImage == null ? ""
                    : has ? "A plain background around the picture" : "Already see-through: nothing to take away");
            });
        }

        /// <summary>
        /// Any facing other than left, up or right, including null, shows as Down.
        /// </summary>
        private static string FacingName(string facing)
        {
            switch (facing)
            {
                case "left": return "Left  ◄";
                case "up": return "Up  ▲";
                case "right": return "Right  ►";
                default: return "Down  ▼ (the game's own)";
            }
        }

        /// <summary>A ◄ value ► row: the arrows step through the options.</summary>
        private void Picker(string name, string label, Func<string> value, Func<string> count,
            Action prev, Action next, Func<string> tip = null)
        {
            // Lays out label, ◄, a value box and ►, with a count at the right. Value and count are
            // re-read on each refresh, and the tip attaches only to the value box.
            var block = Block(name, 44);
            Words(block, "Label", label, 0, 4, 140, 36, 19);
            Small(block, name + "_Prev", "◄", 140, 3, 44, prev, null, 36);
            var box = LobbyStyle.Panel(name + "_Value", block, LobbyStyle.Hex("00000059"), true);
            UIFactory.Place(box.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(190, -3),
                new Vector2(280, 36));
            var text = LobbyStyle.Text("Text", box.transform, "", 19, Color.white, TextAnchor.MiddleCenter);
            UIFactory.Stretch(text.rectTransform);
            Small(block, name + "_Next", "►", 476, 3, 44, next, null, 36);
            var home = Words(block, name + "_Count", "", 530, 4, 140, 36, 15, LobbyStyle.Timestamp);
            if (tip != null) HoverTip.Add(box, tip);
            refreshers.Add(() =>
            {
                SafeText.Set(text, value());
                SafeText.Set(home, count());
            });
        }

        private void SwatchRow(ColorSlot slot, string label = null)
        {
            // Swatches start at x = 140 and advance 29 per swatch, so they sit at 140, 169, 198
            // and so on.
            var block = Block("Swatches_" + slot.Channel, 36);
            Words(block, "Label", label ?? slot.Label, 0, 2, 140, 32, 17);
            var shades = Catalog.SwatchesFor(slot.Channel);
            var x = 140f;
            foreach (var swatch in shades)
            {
                // The white ring is created before its button, so it is drawn behind it. It is
                // placed 2 pixels up and left and is 4 pixels larger, which frames the 26-pixel
                // swatch.
                var ring = LobbyStyle.Panel("Ring_" + swatch.Id, block, Color.white, false);
                UIFactory.Place(ring.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(x - 2, -1),
                    new Vector2(30, 30));
                var button = LobbyStyle.Button("Swatch_" + slot.Channel + "_" + swatch.Id, block, "",
                    () => Creator.SetColor(slot.Channel, swatch.Id), 19);
                // The button's own graphic takes the swatch's main colour, and hovering tints it
                // with a light grey.
                button.targetGraphic.color = Color32(swatch.Main);
                var colors = button.colors;
                colors.highlightedColor = LobbyStyle.Hex("DDDDDD");
                button.colors = colors;
                UIFactory.Place(button.transform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(x, -3),
                    new Vector2(26, 26));
                HoverTip.Add(button, () => swatch.Name);
                // Only the ring of the swatch matching the slot's current Look entry is enabled. A
                // slot with no entry shows no ring.
                refreshers.Add(() => ring.enabled = Recipe.Look.TryGetValue(slot.Channel, out var id) && id == swatch.Id);
                x += 29;
            }
        }
    }
}
