/*
 * Builds three pages of the character creator (the numbers table with its search, the name and
 * text fields, and the Lua script boxes) and runs the fighter preview. Each builder makes blocks,
 * sends edits to Creator's setters, and adds closures to refreshers that read Creator state again
 * to keep colours, counts and field text in step. numberBlocks is filled by BuildNumbers and read
 * by ApplySearch; its last entry, with a null row, is the "no match" notice. Animate is the
 * per-frame entry: it recomposes the sheet or 3D model when Creator.Version moves, then drives
 * Tick, FramesIn and NextRow on a fixed step.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Scripting;
using CyleMex.Scripting.Creator;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static CyleMex.Game.LobbyStyle;

namespace CyleMex.Game
{
    public sealed partial class CharacterCreatorPanel : MonoBehaviour
    {
        /// <summary>
        /// Builds the header, then one heading per run of rows sharing a Group, each followed by
        /// its row blocks. A heading starts whenever a row's group differs from the previous row's,
        /// so rows of one group must come together to share one heading. Nothing is built when
        /// Creator has no base fighter.
        /// </summary>
        private void BuildNumbers()
        {
            GameFighter baseFighter = Creator.Base;
            if (baseFighter == null) return;
            List<CharacterCreator.NumberRow> rows = Creator.NumberRows();

            RectTransform top = Block("NumbersTop", 84);
            // The second sentence appears only when the recipe does not replace the base, since
            // only then are the attack numbers shared with the game's fighter.
            Words(top, "Hint", "Every number the " + baseFighter.Name + " has, beside the game's. Type a new one and press Enter; orange ones are changed. " +
                (Recipe.ReplacesBase ? "" : "Its attacks' numbers are the " + baseFighter.Name + "'s too: change them here and the " + baseFighter.Name + " in this game type changes with it."),
                0, 0, 780, 44, 14, Soft);
            InputField searchField = LobbyStyle.Input("Search", top, search, 40, 16, "find a number");
            searchField.lineType = InputField.LineType.SingleLine;
            UIFactory.Place((RectTransform)searchField.transform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, -48), new Vector2(260, 32));
            // Null becomes "" so that ApplySearch can always call Trim on search.
            searchField.onValueChanged.AddListener(text => { search = text ?? ""; ApplySearch(); });
            Text count = Words(top, "Count", "", 274, 48, 300, 32, 15, Changed, TextAnchor.MiddleLeft);
            Button resetAll = Small(top, "ResetAll", "Reset them all", 600, 48, 170, () => { Creator.ResetNumbers(); rebuilds++; },
                () => "Every number back to the " + baseFighter.Name + "'s", 32);
            // Recounts on every refresh. With 3 changed rows the count reads "3 changed"; with
            // none it is empty and "Reset them all" is disabled.
            refreshers.Add(() =>
            {
                int changed = rows.Count(r => Creator.NumberChanged(r));
                SafeText.Set(count, changed == 0 ? "" : changed + " changed");
                resetAll.interactable = changed > 0;
            });

            // Emptied first so a rebuilt page does not keep blocks from an earlier build in the
            // search list.
            numberBlocks.Clear();
            RectTransform group = null; string current = null;
            foreach (CharacterCreator.NumberRow row in rows)
            {
                if (row.Group != current)
                {
                    current = row.Group;
                    group = Block("Group_" + current, 30);
                    // The title is upper-cased, and it says "shared" when that row is marked
                    // Shared.
                    Words(group, "Title", current.ToUpperInvariant() + (row.Shared ? "   (shared with the game's " + baseFighter.Name + " in this game type)" : ""),
                        0, 4, 770, 24, 14, Heading, TextAnchor.MiddleLeft);
                }
                // Each entry keeps its heading, so ApplySearch can hide a heading none of whose
                // rows match.
                numberBlocks.Add((group, NumberRowBlock(row), row));
            }
            RectTransform none = Block("NoMatch", 40);
            Words(none, "Text", "No number's name has that in it.", 0, 4, 600, 30, 16, Timestamp, TextAnchor.MiddleLeft);
            // The last entry has no heading and no row; ApplySearch shows it only when nothing
            // matched.
            numberBlocks.Add((null, none, null));
            // Applies the current search at once, so a rebuilt page keeps the filter typed
            // earlier.
            ApplySearch();
        }

        /// <summary>Shows the numbers whose name has the searched text in it; a group with no
        /// match doesn't show either, and with no search the page is the whole list again.</summary>
        private void ApplySearch()
        {
            // Trimmed, so a search of only spaces counts as empty and shows every row.
            string text = search.Trim();
            HashSet<RectTransform> shown = new HashSet<RectTransform>();
            int matches = 0;
            foreach ((RectTransform heading, RectTransform block, CharacterCreator.NumberRow row) in numberBlocks)
            {
                if (row == null) continue;
                // A row matches if its label, group or key contains the text, ignoring case.
                // Searching a group's name therefore shows that whole group.
                bool match = text.Length == 0 || row.Label.IndexOf(text, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                             row.Group.IndexOf(text, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                             row.Key.IndexOf(text, System.StringComparison.OrdinalIgnoreCase) >= 0;
                block.gameObject.SetActive(match);
                // A set collects headings, so a heading with several matching rows is kept once.
                if (match) { matches++; if (heading != null) shown.Add(heading); }
            }
            // A second pass is needed because a heading's visibility depends on all of its rows,
            // which is known only after the first pass.
            foreach ((RectTransform heading, RectTransform block, CharacterCreator.NumberRow row) in numberBlocks)
            {
                if (heading != null) heading.gameObject.SetActive(shown.Contains(heading));
                if (row == null) block.gameObject.SetActive(matches == 0);
            }
        }

        /// <summary>
        /// Builds one row: a label whose hover shows the key, the value field with the game's value
        /// as its grey placeholder, the unit, the game's value and a reset X. Unlike the text page,
        /// a value is sent only when editing ends, not on each keystroke.
        /// </summary>
        private RectTransform NumberRowBlock(CharacterCreator.NumberRow row)
        {
            RectTransform block = Block("Number_" + row.Key, 34, StepFill);
            Text label = Words(block, "Label", row.Label, 12, 2, 300, 30, 16, Color.white, TextAnchor.MiddleLeft);
            label.raycastTarget = true;
            HoverTip.Add(label, () => row.Key);
            InputField field = LobbyStyle.Input("Value", block, Format(Creator.NumberOf(row)), 16, 16, Format(row.Game));
            field.lineType = InputField.LineType.SingleLine;
            field.contentType = InputField.ContentType.DecimalNumber;
            UIFactory.Place((RectTransform)field.transform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(320, -2), new Vector2(140, 30));
            // The raw text goes to SetNumber; the decimal content type only limits what can be
            // typed.
            field.onEndEdit.AddListener(text => Creator.SetNumber(row, text));
            Words(block, "Unit", row.Unit, 468, 2, 90, 30, 14, Soft, TextAnchor.MiddleLeft);
            Text game = Words(block, "Game", "game: " + Format(row.Game), 560, 2, 150, 30, 14, Timestamp, TextAnchor.MiddleLeft);
            Button reset = CloseX("Reset", block, () => Creator.ResetNumber(row), ErrorText, 18);
            UIFactory.Place((RectTransform)reset.transform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(728, -2), new Vector2(34, 30));
            HoverTip.Add(reset, () => "Back to the game's " + Format(row.Game));
            // The tip shows the current problem when there is one, otherwise the label, the game's
            // value and the unit.
            HoverTip.Add(field, () => Creator.NumberProblem(row) ?? row.Label + ": the game's is " + Format(row.Game) + " " + row.Unit);
            refreshers.Add(() =>
            {
                bool changed = Creator.NumberChanged(row);
                string problem = Creator.NumberProblem(row);
                // A problem outranks a change, so a bad entry shows in the error colour even
                // though it also differs from the game's value.
                label.color = problem != null ? ErrorText : changed ? Changed : Color.white;
                // Reset is also shown for a problem, so a rejected entry can be put back with one
                // click.
                reset.gameObject.SetActive(changed || problem != null);
                // The field is rewritten only when not focused and without a problem. Typing is
                // never replaced, and a bad entry stays visible to correct. SetTextWithoutNotify
                // keeps this from calling the listeners.
                if (!field.isFocused && problem == null && field.text != Format(Creator.NumberOf(row))) field.SetTextWithoutNotify(Format(Creator.NumberOf(row)));
                game.color = changed ? Changed : Timestamp;
            });
            return block;
        }

        /// <summary>How a number shows in the inputs: plainly, not 1E+02.</summary>
        private static string Format(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);

        /// <summary>
        /// Builds the name, tagline and description fields and a how-to-play note. These three
        /// fields send every change to Creator as it is typed. The tagline and description
        /// placeholders show the automatic text used when the field is left empty.
        /// </summary>
        private void BuildText()
        {
            RectTransform nameLine = Block("NameBlock", 48);
            Words(nameLine, "Label", "Name", 0, 6, 140, 36, 19, Color.white, TextAnchor.MiddleLeft);
            InputField name = LobbyStyle.Input("NameField", nameLine, Recipe.Name, 24, 20, "type a name");
            name.lineType = InputField.LineType.SingleLine;
            UIFactory.Place((RectTransform)name.transform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(140, -4), new Vector2(330, 38));
            name.onValueChanged.AddListener(text => Creator.SetName(text));
            HoverTip.Add(name, () => "Up to 24 letters. Everyone sees it in the class list.");
            // Copies Recipe.Name back into the field when it changes elsewhere, such as from
            // Random name, but never while the field is focused.
            refreshers.Add(() => { if (!name.isFocused && name.text != Recipe.Name) name.SetTextWithoutNotify(Recipe.Name); });
            Small(nameLine, "RandomName", "Random name", 484, 6, 170, () => Creator.RandomName(), null, 36);

            RectTransform tagLine = Block("TaglineBlock", 46);
            Words(tagLine, "Label", "Tagline", 0, 4, 140, 36, 19, Color.white, TextAnchor.MiddleLeft);
            InputField tagline = LobbyStyle.Input("Tagline", tagLine, Recipe.Tagline, 60, 17,
                CharacterFiles.AutoTagline(Catalog, Recipe));
            tagline.lineType = InputField.LineType.SingleLine;
            UIFactory.Place((RectTransform)tagline.transform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(140, -4), new Vector2(620, 36));
            tagline.onValueChanged.AddListener(text => Creator.SetTagline(text));
            HoverTip.Add(tagline, () => "A few words under the name in the class list. Leave it empty and the grey words are used.");

            RectTransform descriptionLine = Block("DescriptionBlock", 130);
            Words(descriptionLine, "Label", "Description", 0, 4, 140, 36, 19, Color.white, TextAnchor.MiddleLeft);
            InputField description = LobbyStyle.Input("Description", descriptionLine, Recipe.Description, 400, 16, Creator.AutoDescription);
            // Multi-line with wrapping and top-left alignment, set on both the text and the
            // placeholder so the grey automatic description wraps the same way.
            description.lineType = InputField.LineType.MultiLineNewline;
            description.textComponent.horizontalOverflow = HorizontalWrapMode.Wrap;
            description.textComponent.alignment = TextAnchor.UpperLeft;
            ((Text)description.placeholder).horizontalOverflow = HorizontalWrapMode.Wrap;
            ((Text)description.placeholder).alignment = TextAnchor.UpperLeft;
            UIFactory.Place((RectTransform)description.transform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(140, -4), new Vector2(620, 120));
            description.onValueChanged.AddListener(text => Creator.SetDescription(text));
            HoverTip.Add(description, () => "What the class list says about it. Leave it empty and the grey words are used.");

            RectTransform playLine = Block("HowToPlay", 110);
            Text play = Words(playLine, "Text", "", 0, 6, 780, 100, 16, Soft, TextAnchor.UpperLeft);
            // Remade on every refresh, so the note follows the current name ("this fighter" when
            // empty) and target. A label "Duel (new)" would show as "Duel".
            refreshers.Add(() => play.text = SafeText.Clean(
                "After saving:\n" +
                "• Save & Try It puts you in practice as " + (string.IsNullOrEmpty(Recipe.Name) ? "this fighter" : Recipe.Name) + ".\n" +
                "• To play with friends, Create Custom and pick the game type \"" + Creator.TargetLabel.Replace(" (new)", "") + "\". Everyone who joins gets it.\n" +
                "• Come back and change it any time: it's in the list on the left.", true));
        }

        /// <summary>
        /// Builds the editor's script part. When the game's base script runs, its section comes
        /// first, and this part is titled as the editor's part added after it. The hint and buttons
        /// depend on two flags: own (the recipe has its own custom script) and baseScript. own
        /// gives Check and "Use the editor's script again"; otherwise a "Write it myself" button.
        /// </summary>
        private void BuildScript()
        {
            string who = string.IsNullOrEmpty(Recipe.Name) ? "this fighter" : Recipe.Name;
            if (Creator.RunsGameScript) BuildGameScript(who);
            bool own = Recipe.CustomScript != null;
            bool baseScript = Creator.RunsGameScript;
            if (baseScript) Section("THE EDITOR'S PART", "Loads the " + Creator.BaseName +
                " script above, then adds the moves made or changed on the Moves page.");
            RectTransform top = Block("ScriptTop", 92);
            Words(top, "Hint", own
                    ? "You write this script yourself. The Moves page's changes don't play while you do (its stats, look, numbers and name still do). Check finds typing mistakes; Save & Try It runs it. The Lua guide is docs/LUA_API.md in the game's source."
                    : baseScript
                        ? "The editor writes this from the Moves page, so you never have to. To change what the " + Creator.BaseName + "'s moves do, change the script above; to do things the editor can't, write this part yourself."
                        : "This is the Lua the game runs for " + who + ": the editor writes it from the Moves page, so you never have to. To do things the editor can't, write it yourself.", 0, 0, 770, 50, 14, Soft);
            if (own)
            {
                Button check = Small(top, "Check", "Check it", 0, 54, 140, () => Creator.CheckScript(), () => "Reads it as the game would (without running it) and says where a mistake is", 34);
                check.targetGraphic.color = Picked;
                Button use = Small(top, "UseEditors", "Use the editor's script again", 150, 54, 280, () => Creator.UseEditorsScript(),
                    () => "Your text goes, and the Moves page writes the script again", 34);
            }
            else
            {
                Button mine = Small(top, "WriteMyself", baseScript ? "Write this part myself" : "Write it myself", 0, 54, baseScript ? 240 : 200, () => Creator.WriteScriptMyself(),
                    () => "The script below becomes yours to change here", 34);
                // This button is grey when a base script sits above it, and in the Picked colour
                // when it does not.
                mine.targetGraphic.color = baseScript ? Hex("C8C8C8") : Picked;
            }
            // Only without a base script: otherwise BuildGameScript has already added a result
            // line reading the same Creator.ScriptCheck.
            if (!baseScript) CheckResult(top, 440, 54, 330);
            // Editable only when own. The box is 200 high under the game script and 470 when
            // alone.
            CodeBox("ScriptBox", () => Creator.ScriptText, readOnly: !own, text => Creator.SetScript(text), baseScript ? 200 : 470);
        }

        /// <summary>The game's base class's Lua, shown above the editor's part: yours to copy and
        /// change, or shared until you ask to change it.</summary>
        private void BuildGameScript(string who)
        {
            // own means this fighter has its own copy of the base class script; without it the box
            // is read-only until Change it copies the script.
            bool own = Creator.OwnBaseScript;
            string game = Creator.BaseName;
            Section("THE " + game.ToUpperInvariant() + " SCRIPT", own
                ? who + "'s own copy of the " + game + "'s Lua: what its moves do. The game's " + game + " keeps its own."
                : "The game's " + game + " Lua (Data/Classes/" + Recipe.BaseClass + ".lua): every move " + who + " keeps from the " + game + " is this code.");
            RectTransform top = Block("GameScriptTop", 92);
            // Three hints: editing one's own copy, a game type that replaces the base (its copy
            // serves that game type), or a single fighter's copy.
            Words(top, "Hint", own
                ? "Change anything. Check finds typing mistakes; Save & Try It runs it. Back to the game's script throws your changes away. The Lua guide is docs/LUA_API.md in the game's source."
                : Recipe.ReplacesBase
                    ? "To change it, press Change it: the " + game + " in this game type gets a copy of its own to change; the game's own " + game + " stays as it is everywhere else."
                    : "To change it, press Change it: " + who + " gets a copy of its own to change; the " + game + " stays as it is.", 0, 0, 770, 50, 14, Soft);
            if (own)
            {
                Button check = Small(top, "CheckGame", "Check it", 0, 54, 140, () => Creator.CheckScript(), () => "Reads both scripts as the game would (without running them) and says where a mistake is", 34);
                check.targetGraphic.color = Picked;
                Button use = Small(top, "UseGame", "Back to the game's script", 150, 54, 260, () => Creator.UseGameBaseScript(),
                    () => "Your copy goes, and " + who + " runs the game's " + game + " script again", 34);
            }
            else
            {
                Button change = Small(top, "ChangeGame", "Change it", 0, 54, 160, () => Creator.CopyBaseScript(),
                    () => "Gives " + who + " its own copy of the " + game + "'s script to change here", 34);
                change.targetGraphic.color = Picked;
            }
            // This result line serves both boxes, since the Check in either box reports through
            // Creator.ScriptCheck.
            CheckResult(top, 420, 54, 350);
            CodeBox("GameScriptBox", () => Creator.BaseScriptText, readOnly: !own, text => Creator.SetBaseScript(text), 200);
        }

        /// <summary>
        /// Adds a line showing Creator.ScriptCheck. Null means no check has run and shows nothing.
        /// An empty string shows "It reads fine.", and any other text is shown as the mistake, in
        /// the error colour.
        /// </summary>
        private void CheckResult(RectTransform parent, float x, float y, float w)
        {
            Text result = Words(parent, "Result", "", x, y, w, 36, 15, Value, TextAnchor.MiddleLeft);
            refreshers.Add(() =>
            {
                string check = Creator.ScriptCheck; SafeText.Set(result, check == null ? "" : check.Length == 0 ? "It reads fine." : check);
                result.color = check != null && check.Length > 0 ? ErrorText : Value;
            });
        }

        /// <summary>A code box as tall as its text, in parts.</summary>
        private void CodeBox(string name, System.Func<string> text, bool readOnly, System.Action<string> changed, float minHeight)
        {
            // The text is split once, when built, so the number of parts is fixed for this box;
            // the refreshers only resize and, for read-only boxes, restore these parts.
            string[] parts = CodeField.Pieces(text(), CodeField.MaxPieceChars, 1800).ToArray();
            CodeField[] fields = new CodeField[parts.Length];
            for (int k = 0; k < parts.Length; k++)
            {
                // A copy for the closures below: they would otherwise all share k, which ends at
                // parts.Length.
                int partIndex = k;
                bool last = partIndex == parts.Length - 1;
                // The holder's name gets an index only when there are several parts. Parts before
                // the last start 52 high (40 + 12), and the last starts at minHeight + 12.
                RectTransform holder = Block(parts.Length == 1 ? name : name + "_" + partIndex, (last ? minHeight : 40) + 12, Hex("1E1E1EF0"));
                LayoutElement holderLayout = holder.GetComponent<LayoutElement>();
                CodeField field = fields[partIndex] = CodeField.Create(holder, parts[partIndex], readOnly);
                RectTransform fieldRect = (RectTransform)field.transform;
                float? sized = null;
                // Each line of text adds 23.5 to the box's height, plus 40. So 3 lines give 40 + 3
                // × 23.5 = 110.5, and the box is set to 122.5. The box only ever grows: deleting
                // lines never shrinks it, because that would make the page jump while typing. Every
                // part raises its holder's layout height, so no part's text runs over the next; the
                // last holder keeps at least the height asked for.
                void Resize(string t) { float h = 40 + (t.Count(c => c == '\n') + 1) * 23.5f; if (sized == null || h > sized) { sized = h; Stretch(fieldRect, 6, 6, h + 12); holderLayout.minHeight = h + 12; } }
                // Sizes the box to its part's text before any typing.
                Resize(parts[partIndex]);
                // An edit in any part joins every part's current text in order and sends the whole
                // script, so the parts act as one script.
                field.onValueChanged.AddListener(t => { Resize(t); changed(string.Concat(fields.Select(f => f.text))); });
                refreshers.Add(() =>
                {
                    // A read-only box that differs from its part is put back to the text it was
                    // built with.
                    if (readOnly && field.text != parts[partIndex]) field.SetTextWithoutNotify(parts[partIndex]);
                    Resize(field.text);
                });
            }
            // Only the first field is checked, and the CodeText style is applied again whenever
            // the theme says it lacks it.
            refreshers.Add(() => { if (!Theme.Of(gameObject).Is(fields[0], StyleKinds.CodeText)) Theme.Of(gameObject).Apply(fields[0], StyleKinds.CodeText); });
        }

        /// <summary>
        /// dt is in seconds. Recompose runs only when Creator.Version has moved since the last
        /// compose. The clock then runs Tick once per whole FrameSeconds and carries the rest: a dt
        /// of three FrameSeconds gives three ticks.
        /// </summary>
        private void Animate(float dt)
        {
            if (composedVersion != Creator.Version) { composedVersion = Creator.Version; Recompose(); }
            clock += dt;
            while (clock >= FrameSeconds) { clock -= FrameSeconds; Tick(); }
            bool draw3D = show3D && model3D != null;
            preview3D.gameObject.SetActive(draw3D);
            previewImage.enabled = !draw3D;
            if (draw3D)
            {
                // Pose gets dt × 60, so a 1/60 second frame gives 1. The return skips the 2D
                // sprite while the 3D view is up.
                model3D.Pose(playRow, playCol, dt * 60f);
                model3D.Tick(dt);
                preview3D.texture = model3D.Texture;
                SafeText.Set(previewCaption, model3D.Loading ? "loading…" : model3D.Problem != null ? "no 3D model" : "");
                return;
            }
            SafeText.Set(previewCaption, "");
            // frames is indexed [column, row]. The clamps keep play positions beyond the sheet
            // inside it; with no sheet the last sprite stays.
            Sprite frame = frames != null && framesCols > 0 && framesRows > 0
                ? frames[Mathf.Clamp(playCol, 0, framesCols - 1), Mathf.Clamp(playRow, 0, framesRows - 1)] : null;
            if (frame != null) previewImage.sprite = frame;
        }

        /// <summary>One frame of the preview: a row played through, a pause at its end, then the
        /// next row.</summary>
        private void Tick()
        {
            // During a pause row 0, frame 0 shows; on the tick the count reaches zero, the next
            // row is picked. With 4 frames, columns 0 to 3 play, the next tick starts a 7-tick
            // pause, and the seventh pause tick chooses the row.
            if (playPause > 0) { playPause--; playRow = 0; playCol = 0; if (playPause == 0) playRow = NextRow(); return; }
            playCol++;
            if (playCol >= FramesIn(playRow)) { playCol = 0; playPause = 7; }
        }

        /// <summary>How many frames the preview holds on a row: the one the move shows, else what
        /// the row's art actually has, then the game's for a library fighter.</summary>
        private int FramesIn(int row)
        {
            // A move's frame count is capped at the sheet's width, with at least 1: 8 frames on 6
            // columns plays 6, and on 0 columns plays 1.
            if (playFrames > 0) return System.Math.Min(playFrames, System.Math.Max(1, framesCols));
            if (Recipe.PlaysSheetRows && frames != null && row < framesRows)
            {
                // Counts frames from the left until the first empty cell: art in columns 0, 1 and
                // 2 with column 3 empty gives 3. An empty row still plays 1.
                int n = 0; while (n < framesCols && frames[n, row] != null) n++;
                return System.Math.Max(1, n);
            }
            // With a base fighter its column count is used, or 1 without one; rows past the
            // catalog's list hold 1 frame.
            if (Recipe.HasBase) return Creator.Base?.Columns ?? 1;
            return row < Catalog.RowFrames.Count ? Catalog.RowFrames[row] : 1;
        }

        /// <summary>The row the preview shows next: the selected move on the Moves page, else the
        /// next row of the sheet.</summary>
        private int NextRow()
        {
            // At least 1, so neither the modulo nor rows - 1 meets zero.
            int rows = System.Math.Max(1, framesRows);
            // Cleared so FramesIn falls back to the sheet unless a move sets a count below.
            playFrames = 0;
            MoveRecipe move = Creator.Page == "moves" ? Recipe.MoveOn(Creator.Button) : null;
            if (move != null)
            {
                // A move's row is numbered from 1, with 0 meaning unset: row 3 plays sheet row 2,
                // capped at the last row.
                if (Recipe.PlaysSheetRows && move.Number("row", 0) >= 1) { playFrames = (int)move.Number("frames", 0); return System.Math.Min(rows - 1, (int)move.Number("row", 0) - 1); }
                string pose = move.Choice("pose", "attack");
                // A pose set in the recipe is likewise numbered from 1 and gives its own frame
                // count.
                if (Recipe.PlaysSheetRows && Recipe.Poses.TryGetValue(pose, out (int row, int frames) picked) && picked.row >= 1) { playFrames = picked.frames; return System.Math.Min(rows - 1, picked.row - 1); }
                // Only a fighter without a base uses the fixed pose rows; one with a base falls
                // through to the showcase.
                if (!Recipe.HasBase) return System.Math.Min(rows - 1, RowOfPose(pose));
            }
            // Cycles through the sheet: with 4 rows, 0, 1, 2, 3, then 0 again.
            showcase = (showcase + 1) % rows;
            return showcase;
        }

        /// <summary>Where a move's row plays on the sheet the game works with.</summary>
        private static int RowOfPose(string pose)
        {
            // Rows here count from 0. Any other pose, "attack" among them, plays row 1.
            switch (pose)
            {
                case "cast": return 2;
                case "move": return 4;
                case "ultimate": return 5;
                case "guard": return 6;
                default: return 1;
            }
        }

        /// <summary>
        /// A composed preview sheet from Creator wins when there is one. Otherwise the base
        /// fighter's frames are loaded, only when framesOf shows another fighter's are held. The 3D
        /// model is then made lazily and shown again only when the look key changes.
        /// </summary>
        private void Recompose()
        {
            GameFighter baseFighter = Creator.Base;
            (PngDecoder.Image image, int frameWidth, int frameHeight, int columns, int rows)? composed = Creator.PreviewSheet(Recipe);
            if (composed != null)
            {
                (PngDecoder.Image image, int frameWidth, int frameHeight, int columns, int rows) = composed.Value;
                SetSheet(image.Width, image.Height, image.Rgba, frameWidth, frameHeight, columns, rows);
            }
            else if (baseFighter != null && framesOf != baseFighter.Id)
            {
                framesOf = baseFighter.Id;
                SpriteSheetDef sheet = content?.GetFighter(baseFighter.Id)?.Sprite;
                // Cells without art stay null, which is where FramesIn's count of a row's frames
                // stops.
                bool[,] filled = FilledFrames(sheet, baseFighter.Columns, baseFighter.Rows);
                framesCols = baseFighter.Columns; framesRows = baseFighter.Rows;
                frames = new Sprite[framesCols, framesRows];
                for (int row = 0; row < framesRows; row++)
                    for (int column = 0; column < framesCols; column++)
                        frames[column, row] = sheet != null && filled[column, row] ? assets?.Frame(sheet, column, row) : null;
            }

            if (!show3D || !ModelPreviews.Available) return;
            if (model3D == null) model3D = ModelPreviews.Create();
            // Create can give null; the preview then stays 2D.
            if (model3D == null) return;
            // The key joins every recipe field the 3D look uses, with hash codes standing in for
            // the art image and JSON. Look entries are sorted by key so their order does not
            // change the key.
            string look = RuntimeId(Recipe) + "|" + Recipe.BaseClass + "|" + Recipe.Art + "|" + Recipe.ArtFacing + "|" + Recipe.ArtSize + "|" + Recipe.ArtKeepBackground + "|" + (Recipe.ArtImage?.GetHashCode() ?? 0) +
                          "|" + Recipe.Model3D + "|" + (Recipe.ModelJson?.GetHashCode() ?? 0) + "|" + (Recipe.PosesJson?.GetHashCode() ?? 0) + "|" + Recipe.SheetFrameWidth + "x" + Recipe.SheetFrameHeight + "|" +
                          string.Join(",", Recipe.Look.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + kv.Value));
            if (look == lookKey) return;
            lookKey = look;
            bool ownSheet = CharacterFiles.OwnSheet(Recipe);
            // The recipe's stun row counts from 1, so an own sheet's row 3 becomes 2; otherwise
            // the base fighter's or the catalog's is used.
            model3D.StunRow = !ownSheet ? (baseFighter != null ? baseFighter.StunRow : Catalog.StunRow) : Recipe.SheetStunRow - 1;
            model3D.Columns = !ownSheet ? (baseFighter != null ? baseFighter.Columns : Catalog.Columns) : Recipe.SheetColumns;
            // When Creator gives no model, the base fighter's class model is shown instead.
            JObject model = Creator.PreviewModel(Recipe, out JObject poses);
            if (model != null) model3D.Show(model, poses);
            else if (baseFighter != null) model3D.ShowClass(baseFighter.Id);
        }
    }
}
