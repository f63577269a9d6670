/*
 * Builds several sections of the character creator form: a picker of step kinds, a two-column grid
 * of move or bar fields, the stats and bars section, and the look section with its sprite-sheet
 * layout editor. Each builder creates its widgets once, inside blocks, and adds closures to
 * refreshers. Those closures re-read Recipe and Creator state and push it into the existing
 * widgets without firing their change events, while player edits go straight to Creator setters.
 * Adding or removing a bar and resetting a stat also increment rebuilds. Sliders work in indices
 * from 0 to a Knob's Steps, and the Knob turns an index into a value (At), a value back into an
 * index (IndexOf), and a value into text (Format).
 */
using System.Linq;
using CyleMex.Presentation;
using CyleMex.Scripting.Creator;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>
    /// The character creator screen, and everything under it: the stats, the bars, the 2D
    /// look and the 3D kit.
    /// </summary>
    public sealed partial class CharacterCreatorPanel : MonoBehaviour
    {
        /// <summary>One step to add: the step kinds, four to a row, each adding its step to the
        /// move when picked.</summary>
        void StepChooser(System.Collections.Generic.List<StepRecipe> steps)

        {   var kinds = Moves.Steps.ToList();
            // Rows hold four kinds each, so 10 kinds give rows 0, 1 and 2, and the last row holds
            // only kinds 8 and 9.
            for (int row = 0; row * 4 < kinds.Count; row++)
            {
                var block = Block("Steps_" + row, 72f);
                // Only the first row's block is kept in chooserBlock.
                if (row == 0) chooserBlock = block;
                for (int i = 0; i < 4 && row * 4 + i < kinds.Count; i++)
                {
                    // kind is declared inside the loop body, so each button's click and tooltip
                    // closures hold their own kind and not the last one.
                    var kind = kinds[row * 4 + i];
                    var cell = LobbyStyle.Panel("StepKind_" + kind.Id, block, Card);
                    // Cells sit 192 px apart and are 186 px wide, which leaves a 6 px gap, so the
                    // fourth cell (i = 3) starts at x = 576.
                    UIFactory.Place(cell.rectTransform,
                        new Vector2(0, 1), new Vector2(0, 1),
                        new Vector2(i * 192f, 0f), new Vector2(186f, 66f));
                    Hoverable.Add(cell, Card, CardHover);
                    var pick = cell.gameObject.AddComponent<Button>();
                    pick.targetGraphic = cell;
                    // A pick clears chooser first and then appends the step kind's Id to the list
                    // this chooser was built for.
                    pick.onClick.AddListener(() => { chooser = null; Creator.AddStep(steps, kind.Id); });
                    HoverTip.Add(pick, () => kind.Blurb);
                    var icon = UIFactory.Image("Icon", cell.transform, Tint(),
                        assets?.Frame("Creator/Icons", 48, 48, Moves.IconColumn(kind.Icon)));
                    // With raycasts off, the icon does not catch pointer events, so pointing at it
                    // still reaches the card's button and hover.
                    icon.raycastTarget = false;
                    UIFactory.Place(icon.rectTransform,
                        new Vector2(0, 1), new Vector2(0, 1),
                        new Vector2(6f, -6f), new Vector2(34f, 34f));
                    var name = LobbyStyle.Text("Name", cell.transform, kind.Name, 18, Color.white,
                        TextAnchor.MiddleLeft);
                    name.fontStyle = FontStyle.Bold;
                    UIFactory.Place(name.rectTransform,
                        new Vector2(0, 1), new Vector2(0, 1),
                        new Vector2(46f, -6f), new Vector2(136f, 30f));
                    var blurb = LobbyStyle.Text("Blurb", cell.transform, kind.Blurb, 12, Soft,
                        TextAnchor.UpperLeft);
                    // Wrapping keeps a long blurb inside the 176 px width instead of spilling past
                    // the card.
                    blurb.horizontalOverflow = HorizontalWrapMode.Wrap;
                    UIFactory.Place(blurb.rectTransform,
                        new Vector2(0, 1), new Vector2(0, 1),
                        new Vector2(6f, -40f), new Vector2(176f, 26f));
                }
            }
        }

        /// <summary>A step's or bar's fields, two to a row.</summary>
        void FieldGrid(string name, System.Collections.Generic.List<MoveField> fields,
            System.Func<MoveField, object> value, System.Action<MoveField, object> set, Color fill)
        {   for (int row = 0; row < fields.Count; row += 2)
            {
                // Each block takes a pair of fields, so 5 fields give blocks with suffixes 0, 2
                // and 4, and the last holds one field.
                var block = Block(name + "_" + row, 42f, fill);
                for (int c = 0; c < 2 && row + c < fields.Count; c++)
                {
                    var f = fields[row + c];
                    // The second column is shifted right by FieldW. The getter and setter are
                    // wrapped so that FieldWidget sees plain value and set calls already bound to
                    // this field.
                    FieldWidget(block, f, 16f + c * FieldW, 4f, 366f,
                        () => value(f), v => set(f, v));
                }
            }
        }

        /// <summary>One field of a move, in the width it is given, WITH ITS NAME: a number
        /// slider (stepped, bounded, every value nameable), a menu, or a Yes/No. The label
        /// takes its own width and wraps, and the thing after it takes what remains.</summary>
        void FieldWidget(RectTransform parent, MoveField f, float x, float y, float w,
            System.Func<object> value, System.Action<object> set, float labelW = 130f)
        {   var label = Words(parent, "Label_" + f.Key, f.Label, x, y, labelW - 6f, 34f, 15, Color.white);
            // Raycasts are turned on so the label can be pointed at, which lets its help tooltip
            // show.
            label.raycastTarget = true;
            if (!string.IsNullOrEmpty(f.Help)) HoverTip.Add(label, () => f.Help);
            // The control takes the width left after the label: with w = 366 and labelW = 130 it
            // starts at x + 130 and is 236 px wide.
            float cx = x + labelW, cw = w - labelW;
            switch (f.Type)
            {
                case FieldType.Number:
                    // A field tied to the custom sheet gets a knob bounded by the sheet's size.
                    // Any other field uses its own Number knob.
                    var knob = SheetKnob(f) ?? f.Number;
                    // The starting index comes from the current value when it is a double.
                    // Otherwise the knob's Default is used. Moving the slider sets the value for
                    // that index, and the readout shows it through Format.
                    var slider = LobbyStyle.Slider("Field_" + f.Key, parent, 0, knob.Steps,
                        knob.IndexOf(value() is double d ? d : knob.Default),
                        i => set(knob.At(i)), i => knob.Format(knob.At(i)));
                    // The slider stops 100 px short of the column's end, which leaves room for the
                    // 96 px readout.
                    UIFactory.Place(slider.transform, new Vector2(0, 1), new Vector2(0, 1),
                        new Vector2(cx, -y - 1f), new Vector2(cw - 100f, 32f));
                    // The readout is looked up by the child name "Value", and the block below is
                    // skipped if no such Text exists.
                    var readout = slider.transform.Find("Value")?.GetComponent<Text>();
                    if (readout != null)
                    {   readout.fontSize = 16;
                        readout.rectTransform.sizeDelta = new Vector2(96f, 30f);
                        readout.rectTransform.anchoredPosition = new Vector2(8f, 0f);
                    }
                    // The tooltip is the knob's help when it has some. Otherwise it shows the
                    // range, as "min to max" in the knob's own format.
                    HoverTip.Add(slider, () => knob.Help.Length > 0 ? knob.Help : knob.Format(knob.Min)
                        + " to " + knob.Format(knob.Max));
                    // On each refresh the value is read again and its index is passed to
                    // SetSlider, so outside changes show up on the slider.
                    refreshers.Add(() => SetSlider(slider, knob.IndexOf(value() is double x2 ? x2 : knob.Default)));
                    break;
                case FieldType.Options:
                    // A "bars" field lists the fighter's current bars after a first "None" entry
                    // whose Id is empty. This lets a move use no bar.
                    var options = f.DynamicOptions == "bars"
                        ? (new[] { new LookOption("", "None") })
                            .Concat(Recipe.Bars.Select(b => new LookOption(b.Id, b.Name))).ToList()
                        : f.Options.ToList();
                    // A null value is matched as an empty Id, and a value that matches nothing
                    // falls back to the first option (index 0).
                    int i2 = System.Math.Max(0, options.FindIndex(o => o.Id == (value() as string ?? "")));
                    // Up to three short names (12 characters or fewer) are laid out side by side.
                    // Each chip's width is what's left after 6 px gaps: with cw = 236 and two
                    // options, (236 - 6) / 2 = 115 px each. Any other list uses the arrows below.
                    float spread = options.Count <= 3 && options.All(o => o.Name.Length <= 12)
                        ? (cw - 6f * (options.Count - 1)) / options.Count : 0f;
                    if (spread > 0)
                    {
                        var chips = LobbyStyle.Options("Field_" + f.Key, parent,
                            options.Select(o => o.Name).ToArray(), i2, c => set(options[c].Id), spread);
                        UIFactory.Place(chips.transform, new Vector2(0, 1), new Vector2(0f, .5f),
                            new Vector2(cx, -y - 17f), new Vector2(cw, 32f));
                        break;
                    }
                    // The previous arrow wraps around: with 4 options and index 0, (0 + 4 - 1) % 4
                    // = 3 picks the last one.
                    Small(parent, "Prev_" + f.Key, "◄", cx, y + 1f, 30f, () =>
                        set(options[(i2 + options.Count - 1) % options.Count].Id), h: 32f);
                    // The name box sits between the two 30 px arrows, from cx + 34, and is 68 px
                    // narrower than the column.
                    var box = LobbyStyle.Panel("Box_" + f.Key, parent, LobbyStyle.Hex("00000059"), false);
                    UIFactory.Place(box.rectTransform, new Vector2(0, 1), new Vector2(0, 1),
                        new Vector2(cx + 34f, -y - 1f), new Vector2(cw - 68f, 32f));
                    // An empty option list shows an empty box instead of reading options[0].
                    UIFactory.Stretch(LobbyStyle.Text("Text", box.transform,
                        options.Count > 0 ? options[i2].Name : "", 16).rectTransform);
                    // The next arrow is at the column's right edge and wraps from the last option
                    // back to index 0.
                    Small(parent, "Next_" + f.Key, "►", cx + cw - 30f, y + 1f, 30f, () =>
                        set(options[(i2 + 1) % options.Count].Id), h: 32f);
                    break;
                // Any other field type is shown as a Yes/No choice, and a value that is not a bool
                // counts as No.
                default:
                    bool b = value() is bool q && q;
                    // Index 1 is "Yes", so a pick stores true only for that chip.
                    var row = LobbyStyle.Options("Field_" + f.Key, parent, new[] { "No", "Yes" },
                        b ? 1 : 0, i => set(i == 1), 70f);
                    UIFactory.Place(row.transform, new Vector2(0, 1), new Vector2(0f, .5f),
                        new Vector2(cx, -y - 17f), new Vector2(146f, 32f));
                    break;
            }
        }

        /// <summary>A field about the custom sheet is stepped and bounded by the sheet's own
        /// rows or columns.</summary>
        Knob SheetKnob(MoveField f)
        {   if (f.OnlyIf != "@sheet" || f.Number == null) return null;
            // Keys ending in "row" are bounded by the sheet's row count, and all other keys by its
            // column count. The suffix check is case-sensitive.
            bool row = f.Key.EndsWith("row", System.StringComparison.Ordinal);
            // The count is raised to at least 1 so the knob never has an empty range.
            var n = System.Math.Max(1, row ? Creator.SheetRowCount : Creator.SheetColumnCount);
            // The range runs from 0 up to the smaller of the field's own maximum and the sheet's
            // count, in steps of 1. A field with a maximum of 10 on a 4-row sheet ends at 4.
            return new Knob(f.Key, f.Label, 0, System.Math.Min(f.Number.Max, n), 1,
                0, "", 1, true, 0, null, f.Help);
        }

        /// <summary>The screen refreshes as the player works; a slider under their finger must
        /// not be yanked back to where it was.</summary>
        static bool Dragging(Slider s) => EventSystem.current != null
            && EventSystem.current.currentSelectedGameObject == s.gameObject;

        // ----- stats -----

        void BuildStats()
        {   var built = Creator.Base;
            Section("STATS", built != null
                ? "The middle word is what's normal. Grey: the game's " + built.Name + "."
                : "The middle word is what's normal for the game's fighters.");
            foreach (var knob in Catalog.Stats)
            {   var block = Block("Stat_" + knob.Key, 98f, StepFill);
                // The name, the word and the game's value sit on one line, and the slider and help
                // text go below in the 98 px block.
                var label = Words(block, "Label", knob.Label, 16f, 8f, 200f, 30f, 21, Color.white);
                label.fontStyle = FontStyle.Bold;
                // The word and game texts start empty and are filled by the refresher below.
                var word = Words(block, "Word", "", 220f, 8f, 180f, 30f, 19, Picked);
                var game = Words(block, "Game", "", 410f, 8f, 220f, 30f, 15, LobbyStyle.Timestamp);
                // Reset is a structural change, so it also increments rebuilds. The button stays
                // hidden until the stat differs from its base.
                var reset = Small(block, "Reset", "Reset", 660f, 6f, 100f,
                    () => { Creator.ResetStat(knob); rebuilds++; },
                    () => built != null ? "Back to the " + built.Name + "'s" : "Back to normal", h: 30f);
                // Each slider step sends its value straight to Creator.SetStat.
                var slider = LobbyStyle.Slider("Slider", block, 0, knob.Steps,
                    knob.IndexOf(Stat(knob)), i => Creator.SetStat(knob, knob.At(i)),
                    i => knob.Format(knob.At(i)));
                UIFactory.Place(slider.transform, new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(16f, -42f), new Vector2(560f, 30f));
                HoverTip.Add(slider, () => knob.Label + ": " + knob.Format(knob.Min) + " to " + knob.Format(knob.Max));
                Words(block, "Help", knob.Help, 16f, 72f, 740f, 24f, 14, Soft);
                // On each refresh the row reads the stat again. It updates the word and the base
                // value, colors the base text when the stat has changed, shows Reset only then,
                // and moves the slider without notify so that SetStat is not called again.
                refreshers.Add(() =>
                {   var current = Stat(knob);
                    SafeText.Set(word, knob.WordFor(current));
                    bool changed = Creator.StatChanged(knob);
                    SafeText.Set(game, (built != null ? "the " + built.Name + "'s: " : "normal: ")
                        + knob.Format(Creator.StatBase(knob)));
                    game.color = changed ? Changed : LobbyStyle.Timestamp;
                    reset.gameObject.SetActive(changed);
                    int i = knob.IndexOf(current);
                    // A slider the player is dragging is left alone, so the refresh does not pull
                    // it back under their pointer.
                    if ((int)slider.value != i && !Dragging(slider)) slider.SetValueWithoutNotify(i);
                });
            }

            Section("BARS", "Resources its moves spend, like the Bully's shield juice: pick one on "
                + "a move's \"Uses bar\" (Moves page). Each shows as a meter on the ability bar.");
            foreach (var bar in Recipe.Bars) BarBlock(bar);
            // Adding a bar increments rebuilds. The tooltip explains the limit when MaxBars is
            // reached.
            var add = Small(Block("AddBar", 46f), "AddBarButton", "+  Add a bar", 0f, 4f, 200f,
                () => { Creator.AddBar(); rebuilds++; },
                () => Recipe.Bars.Count >= Moves.MaxBars
                    ? $"A fighter has at most {Moves.MaxBars} bars" : "A new bar for its moves to spend", h: 38f);
            // The limit is checked when the button is built, against the bar count at that moment.
            add.interactable = Recipe.Bars.Count < Moves.MaxBars;
            add.targetGraphic.color = Picked;
        }

        /// <summary>
        /// Each bar gets one row for its name, icon, color and remove button, followed by a grid of
        /// its fields.
        /// </summary>
        void BarBlock(BarRecipe bar)
        {   var block = Block("Bar_" + bar.Id, 44f, ButtonCard);
            var name = LobbyStyle.Input("BarName", block, bar.Name, 20, 18, "name it");
            name.lineType = InputField.LineType.SingleLine;
            UIFactory.Place(name.transform, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(12f, -5f), new Vector2(190f, 34f));
            // Every keystroke renames the bar through Creator.SetBarName.
            name.onValueChanged.AddListener(t => Creator.SetBarName(bar, t));
            HoverTip.Add(name, () => "What its meter's tooltip calls it");
            // While the player is typing, the box is not overwritten, so a refresh cannot undo
            // text they are still entering.
            refreshers.Add(() => { if (!name.isFocused && name.text != bar.Name) name.SetTextWithoutNotify(bar.Name); });
            var icons = Moves.Icons.ToList();
            // The arrows step through Moves.Icons and wrap, so with 8 icons, going back from index
            // 0 picks index 7.
            Small(block, "IconPrev", "◄", 214f, 5f, 30f,
                () => Creator.SetBarIcon(bar, icons[(icons.IndexOf(bar.Icon) + icons.Count - 1) % icons.Count]),
                () => "Its meter's picture", 34f);
            var icon = UIFactory.Image("Icon", block, Color.white,
                assets?.Frame("Creator/Icons", 48, 48, Moves.IconColumn(bar.Icon)));
            icon.raycastTarget = false;
            UIFactory.Place(icon.rectTransform, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(248f, -4f), new Vector2(36f, 36f));
            Small(block, "IconNext", "►", 288f, 5f, 30f,
                () => Creator.SetBarIcon(bar, icons[(icons.IndexOf(bar.Icon) + 1) % icons.Count]),
                () => "Its meter's picture", 34f);
            // On each refresh the icon is redrawn for the bar's current icon and tinted by its
            // color. If that color does not parse as HTML, the tint is white.
            refreshers.Add(() =>
            {   icon.sprite = assets?.Frame("Creator/Icons", 48, 48, Moves.IconColumn(bar.Icon));
                icon.color = ColorUtility.TryParseHtmlString(CharacterFiles.BarColor(Catalog, bar), out var c) ? c : Color.white;
            });
            // Swatches go 23 px apart from x = 332. The loop stops once x passes 700, so at most
            // 17 are drawn, the last at x = 700.
            float x = 332f;
            foreach (var slot in Catalog.SwatchesFor("accent"))
            {   var ring = LobbyStyle.Panel("Ring_" + slot.Id, block, Color.white, false);
                UIFactory.Place(ring.rectTransform, new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(x - 2f, -10f), new Vector2(24f, 24f));
                var swatch = LobbyStyle.Button("BarColor_" + slot.Id, block, "",
                    () => Creator.SetBarColor(bar, slot.Id), 19);
                swatch.targetGraphic.color = Color32(slot.Main);
                UIFactory.Place(swatch.transform, new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(x, -12f), new Vector2(20f, 20f));
                HoverTip.Add(swatch, () => slot.Name);
                refreshers.Add(() => ring.enabled = bar.Color == slot.Id);
                x += 23f;
                if (x > 700f) break;
            }
            // Removing a bar increments rebuilds. The tooltip says what happens to moves that used
            // it.
            var remove = LobbyStyle.CloseX("RemoveBar", block, () => { Creator.RemoveBar(bar); rebuilds++; },
                LobbyStyle.ErrorText, 22);
            UIFactory.Place(remove.transform, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(728f, -5f), new Vector2(40f, 34f));
            HoverTip.Add(remove, () => "Take the " + bar.Name + " bar away (moves that used it use none)");
            // A bar field with no stored value shows its default until it is set.
            FieldGrid("BarFields_" + bar.Id, Moves.BarFields.ToList(),
                f => bar.Values.TryGetValue(f.Key, out var v) ? v : f.Default,
                (f, v) => Creator.SetBarValue(bar, f, v), StepFill);
        }

        /// <summary>
        /// A stat with no stored value reads as the knob's default.
        /// </summary>
        double Stat(Knob knob) => Recipe.Stats.TryGetValue(knob.Key, out var v) ? v : knob.Default;

        // ----- look -----

        void BuildLook()
        {   var built = Creator.Base;
            // The art-mode row offers three choices on one line, next to the "Drawn by" label.
            var row = Block("ArtMode", 46f);
            Words(row, "Label", "Drawn by", 0f, 6f, 140f, 34f, 19, Color.white);
            // modes and names are parallel arrays. A Recipe.Art that is not in modes selects the
            // first chip.
            string[] modes = { "builtin", "picture", "sheet" };
            string[] names = { (built != null ? "The " + built.Name + "'s own look" : "Built-in looks"),
                "My own picture", "My own sprite sheet" };
            var chips = LobbyStyle.Options("ArtModeOptions", row, names,
                System.Math.Max(0, System.Array.IndexOf(modes, Recipe.Art)),
                i => Creator.SetArtMode(modes[i]), 200f);
            UIFactory.Place(chips.transform, new Vector2(0, 1), new Vector2(0, .5f),
                new Vector2(140f, -23f), new Vector2(620f, 34f));
            HoverTip.Add(chips.OptionButton(0), () => built != null
                ? "The " + built.Name + "'s sprites and 3D model"
                : "Put your fighter together from the game's outfits, faces, hats and weapons");
            HoverTip.Add(chips.OptionButton(1), () => "Use any PNG picture of your fighter: the game cuts it out, sizes it and animates it for you");
            // The tooltip gives the largest sheet size the editor accepts.
            HoverTip.Add(chips.OptionButton(2), () => "Your own sprite sheet, any layout up to " + 1024
                + " x " + 2048 + ": say how big a frame is, and which row each animation plays");
            // Built-in art with no base gets the parts builder, and any other art mode gets the
            // own-art builder. Built-in art on a base only gets a line of text.
            if (Recipe.Art == "builtin" && built == null) BuildParts();
            else if (Recipe.Art != "builtin") BuildOwnArt();
            else
            {   var mine = Block("OwnLook", 40f);
                Words(mine, "Text", "It looks like the " + built.Name + ", in 2D and in 3D.", 0f, 4f, 760f, 30f, 18, Soft);
            }
            // The sheet layout and the animation rows are separate checks and can both appear.
            if (CharacterFiles.OwnSheet(Recipe)) BuildSheetLayout();
            if (Recipe.PlaysSheetRows) BuildAnimationRows();
            // Unless the parts are being put together here, the accent color gets its own row.
            var slot = Catalog.ColorSlots.FirstOrDefault(c => c.Channel == "accent");
            // The first accent color slot is used, and if there is none, the row is left out.
            if (slot != null && (built != null || Recipe.Art != "builtin"))
                SwatchRow(slot, "New moves' color");
            // The 3D model section is always built last.
            BuildModel();
        }

        /// <summary>A custom sheet's frame size and stunned row, with the grid drawn over the
        /// picture so the player can see what those sliders are doing. Guess again learns the
        /// layout from the picture.</summary>
        void BuildSheetLayout()
        {   var img = Recipe.ArtImage;
            Section("THE SHEET'S LAYOUT", $"{img.Width} x {img.Height} pixels. Set how big one frame "
                + "is: the grid over the sheet should go round each frame. The top row is idle.");
            // The preview is a 236 px block, with the grid image on the left and the sliders on
            // the right.
            var view = Block("SheetGrid", 236f, StepFill);
            var grid = GridTexture(img, Recipe.SheetFrameWidth, Recipe.SheetFrameHeight, 220);
            // drawnW and drawnH remember the frame size the current grid image was made for.
            int drawnW = Recipe.SheetFrameWidth, drawnH = Recipe.SheetFrameHeight;
            var preview = UIFactory.Image("Sheet", view, Color.white,
                Sprite.Create(grid, new Rect(0, 0, grid.width, grid.height), new Vector2(0.5f, 0.5f), 1f));
            preview.preserveAspect = true;
            preview.raycastTarget = false;
            UIFactory.Place(preview.rectTransform, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(12f, -8f), new Vector2(220f, 220f));
            var info = Words(view, "Info", "", 250f, 8f, 510f, 50f, 18, Color.white, TextAnchor.UpperLeft);
            // The grid texture is only made again when the frame size has changed. The old sprite
            // is then destroyed so the replaced sprites do not pile up.
            void Shown()
            {   if (drawnW != Recipe.SheetFrameWidth || drawnH != Recipe.SheetFrameHeight)
                {   drawnW = Recipe.SheetFrameWidth;
                    drawnH = Recipe.SheetFrameHeight;
                    var old = preview.sprite;
                    grid = GridTexture(img, drawnW, drawnH, 220);
                    preview.sprite = Sprite.Create(grid, new Rect(0, 0, grid.width, grid.height),
                        new Vector2(0.5f, 0.5f), 1f);
                    if (old != null) Destroy(old);
                }
                int t = Creator.SheetGridType(img, Recipe.SheetFrameWidth, Recipe.SheetFrameHeight);
                // Counts are rounded up, so a partial frame counts: a 1000 px wide sheet with 64
                // px frames gives (1000 + 63) / 64 = 16 across.
                SafeText.Set(info, CharacterCreator.Explain((img.Width + Recipe.SheetFrameWidth - 1) / Recipe.SheetFrameWidth)
                    + " across and " + CharacterCreator.Explain((img.Height + Recipe.SheetFrameHeight - 1) / Recipe.SheetFrameHeight)
                    + " down, " + Recipe.SheetRows + " animations.\nLooks like: " + CharacterCreator.GridTypeName(t));
            }
            // Shown runs on each refresh and also right after each size edit below, so the grid
            // follows the slider at once.
            refreshers.Add(Shown);
            // A frame is never bigger than the picture it is cut from.
            var frameW = new Knob("frame_w", "Frame width", 16,
                System.Math.Min(512, img.Width), 1,
                64, "px", 1, true, 0, null, "");
            // The frame height runs from 16 up to the picture's height, capped at 512, and starts
            // from 64.
            var frameH = new Knob("frame_h", "Frame height", 16,
                System.Math.Min(512, img.Height), 1,
                64, "px", 1, true, 0, null, "");
            // Stunned rows are counted from 1, up to the sheet's row count (at least 1).
            var stun = new Knob("stun_row", "Stunned row", 1, System.Math.Max(1, Recipe.SheetRows), 1, 4, "",
                1, true, 0, null, "");
            // The setter writes the new width into Recipe and passes it to SetSheetSize with
            // layoutMatched false, keeping the current height.
            LayoutSlider(view, "FrameWidth", "Frame width", frameW, 64f,
                () => Recipe.SheetFrameWidth, v => { Creator.SetSheetSize(Recipe.SheetFrameWidth = (int)v,
                    Recipe.SheetFrameHeight, layoutMatched: false); Shown(); });
            LayoutSlider(view, "FrameHeight", "Frame height", frameH, 110f,
                () => Recipe.SheetFrameHeight, v => { Creator.SetSheetSize(Recipe.SheetFrameWidth,
                    Recipe.SheetFrameHeight = (int)v, layoutMatched: false); Shown(); });
            // The stunned row is written into Recipe and sent to Creator.SetStunRow.
            LayoutSlider(view, "StunRow", "Stunned row", stun, 156f,
                () => Recipe.StunRow, v => Creator.SetStunRow(Recipe.StunRow = (int)v));
            // Square frames sets both sides to Creator.SheetFrameSide, then redraws the grid.
            Small(view, "Square", "Square frames", 250f, 196f, 160f, () =>
            {   Creator.SetSheetSize(Creator.SheetFrameSide, Creator.SheetFrameSide, layoutMatched: false);
                Shown(); }, () => "Every frame is a square (the most common layout)", h: 30f);
            // Guess again lets Creator learn the layout from the picture, then redraws the grid
            // and the text for the new values.
            Small(view, "Guess", "Guess again", 420f, 196f, 160f, () =>
            {   Creator.LearnSheetFromImage();
                Shown(); }, () => CharacterCreator.ArtSheetGuide, h: 30f);
        }
    }
}
