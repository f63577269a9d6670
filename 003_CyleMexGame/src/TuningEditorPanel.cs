/*
 * Builds and runs a two-column editor over the TuningEdit that actions.Tuning holds. Create
 * attaches the component and lays out the heading, status line, two scroll lists and four bottom
 * buttons once. Open rebuilds the left list from the edit's groups and picks a section.
 * ShowSection rebuilds that section's number rows and highlights its entry. Each row writes back
 * to the edit when typing ends and calls RefreshStatus, which recounts changes and problems and
 * disables both save buttons while any problem remains.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>The numbers editor of a game type: the tuning sections grouped by fighter on the left, the
    /// selected section's numbers on the right (a box each, its default, its unit and any complaint), and
    /// Save, Save &amp; Practice (Save &amp; Use in Room inside a room), Reset all and Cancel below. Edits go
    /// to the controller's <see cref="TuningEdit"/>. Built in code.</summary>
    public sealed class TuningEditorPanel : MonoBehaviour
    {
        /// <summary>
        /// RowH is a number row's height and SectionH a group or section entry's; Row takes 6 and 8
        /// off RowH so the box and the Reset button fit inside their row.
        /// </summary>
        private const float RowH = 34f, SectionH = 28f;
        private static readonly Color GroupText = LobbyStyle.Hex("9FE8FF");
        private static readonly Color RowText = LobbyStyle.Hex("FFFB6B");

        private IGameTypesActions actions;
        private Text heading, status;
        private RectTransform sections, rows;
        private ScrollRect rowScroll;
        private Button save, savePractice, resetAll, cancel;
        /// <summary>
        /// The edit the last Open showed; comparing against it decides whether the remembered
        /// section still applies.
        /// </summary>
        private TuningEdit shownEdit;
        /// <summary>
        /// The section shown on the right, null for none; both Reset buttons re-show it to redraw
        /// the boxes.
        /// </summary>
        private string section;

        /// <summary>Save: the first thing an editor that changed a number wants.</summary>
        public Selectable DefaultButton => save;

        public static TuningEditorPanel Create(RectTransform panel, IGameTypesActions actions)
        {
            // actions is set before Build because the button handlers and hover tips made there
            // call through it.
            TuningEditorPanel view = panel.gameObject.AddComponent<TuningEditorPanel>();
            view.actions = actions;
            view.Build(panel);
            return view;
        }

        private void Build(RectTransform root)
        {
            heading = LobbyStyle.Text("Header", root, "Edit numbers", 30, Color.white, TextAnchor.UpperLeft);
            heading.rectTransform.Place(new Vector2(0, 1), new Vector2(0, 1), new Vector2(44, -28), new Vector2(900, 40));
            status = LobbyStyle.Text("Status", root, "", 16, LobbyStyle.Status, TextAnchor.MiddleLeft);
            status.rectTransform.Place(new Vector2(0, 1), new Vector2(0, 0.5f), new Vector2(44, -86), new Vector2(900, 28));

            var left = UIFactory.Rect("Sections", root);
            // Both columns leave 80 px at the bottom for the button row and 110 px at the top for
            // the heading and status line.
            left.anchorMin = new Vector2(0.0248f, 0f);
            left.anchorMax = new Vector2(0.27f, 1f);
            left.offsetMin = new Vector2(0, 80);
            left.offsetMax = new Vector2(0, -110);
            sections = LobbyStyle.ScrollList("List", left, LobbyStyle.Well, 2f, out _);
            UIFactory.Stretch((RectTransform)sections.parent.parent);

            var right = UIFactory.Rect("Numbers", root);
            right.anchorMin = new Vector2(0.29f, 0f);
            right.anchorMax = new Vector2(0.9768f, 1f);
            right.offsetMin = new Vector2(0, 80);
            right.offsetMax = new Vector2(0, -110);
            rows = LobbyStyle.ScrollList("List", right, LobbyStyle.Well, 2f, out rowScroll);
            UIFactory.Stretch((RectTransform)rows.parent.parent);

            save = Bottom(root, "Save", "Save", () => actions.SaveTuning(false), 0);
            savePractice = Bottom(root, "SavePractice", "Save & Practice", () => actions.SaveTuning(true), 1);
            // Re-showing the current section after the reset makes every box show its default; the
            // ?. lets the button do nothing when no edit is held.
            resetAll = Bottom(root, "ResetAll", "Reset all", () => { actions.Tuning?.ResetAll(); ShowSection(section); }, 2);
            cancel = Bottom(root, "Cancel", "Cancel", actions.CloseTuningEditor, 3);
            HoverTip.Add(save, () => "Keep these numbers in the game type");
            HoverTip.Add(savePractice, () => actions.InRoom ? "Keep these numbers and play them in this room" : "Keep these numbers and try them against sparring bots");
            HoverTip.Add(resetAll, () => "Every number back to Standard");
            HoverTip.Add(cancel, () => "Leave without saving");
        }

        private static Button Bottom(RectTransform root, string name, string label, System.Action onClick, int column)
        {
            var b = LobbyStyle.Button(name, root, label, onClick, 18);
            // Buttons are 200 wide on a 210 step, leaving 10 px gaps: column 2 sits at x = 44 + 2
            // * 210 = 464.
            b.transform.Place(new Vector2(0, 0), new Vector2(0, 0), new Vector2(44 + column * 210, 24), new Vector2(200, 38));
            return b;
        }

        /// <summary>Shows the edit the controller holds, on its first section.</summary>
        public void Open()
        {
            var edit = actions.Tuning;
            // The label is chosen on every open because InRoom can differ between openings.
            LobbyStyle.SetLabel(savePractice, actions.InRoom ? "Save & Use in Room" : "Save & Practice");
            // A different edit, or none, drops the remembered section so the new edit opens on its
            // first one; reopening the same edit keeps the reader's place.
            if (edit != shownEdit) section = null;
            shownEdit = edit;
            SafeText.Set(heading, edit == null ? "Edit numbers" : "Edit numbers: " + edit.Entry.Name);
            for (int i = sections.childCount - 1; i >= 0; i--) Destroy(sections.GetChild(i).gameObject);
            if (edit == null) { ShowSection(null); return; }
            foreach (var (title, list) in edit.Groups)
            {
                var group = LobbyStyle.ListRow("Group_" + title, sections, SectionH, LobbyStyle.PoolHeader);
                UIFactory.Stretch(LobbyStyle.Text("Text", group.transform, title, 17, GroupText).rectTransform, 8f);
                foreach (var s in list)
                {
                    var name = s;
                    var row = LobbyStyle.ListRow("Section_" + s, sections, SectionH, LobbyStyle.Row);
                    var button = row.gameObject.AddComponent<Button>();
                    button.targetGraphic = row;
                    button.onClick.AddListener(() => ShowSection(name));
                    UIFactory.Stretch(LobbyStyle.Text("Text", row.transform, "  " + s, 16, Color.white).rectTransform, 8f);
                }
            }
            // The remembered section, else the first section of the first group that has any; with
            // no sections at all this is null and the right column stays empty.
            ShowSection(section ?? edit.Groups.SelectMany(g => g.Sections).FirstOrDefault());
        }

        /// <summary>The numbers of one tuning section, in the right column.</summary>
        public void ShowSection(string name)
        {
            section = name;
            for (int i = rows.childCount - 1; i >= 0; i--) Destroy(rows.GetChild(i).gameObject);
            var edit = actions.Tuning;
            foreach (Transform s in sections)
            {
                var image = s.GetComponent<Image>();
                // Only Section_ entries are recoloured, so group headers keep their PoolHeader
                // colour; the chosen entry gets RowHover and the rest Row.
                if (image != null && s.name.StartsWith("Section_")) image.color = s.name == "Section_" + name ? LobbyStyle.RowHover : LobbyStyle.Row;
            }
            // With no edit or section the rows stay empty, but the status is still refreshed,
            // which blanks it when there is no edit.
            if (edit == null || name == null) { RefreshStatus(); return; }
            foreach (var (key, def, value, problem) in edit.Rows(name))
                Row(edit, key, def, value, problem);
            // New rows are shown from the top rather than at the previous section's scroll
            // position.
            if (rowScroll != null) rowScroll.verticalNormalizedPosition = 1f;
            RefreshStatus();
        }

        private void Row(TuningEdit edit, string key, double def, double value, string problem)
        {
            // Changed numbers get the RowHover background and a yellow label so departures from
            // Standard stand out.
            var row = LobbyStyle.ListRow("Row_" + key, rows, RowH, edit.IsChanged(key) ? LobbyStyle.RowHover : LobbyStyle.Row);
            // The label drops everything up to the first dot, so "Fighter.Speed" shows "Speed"; a
            // key without a dot gives IndexOf -1 and Substring(0), the whole key.
            var label = LobbyStyle.Text("Key", row.transform, key.Substring(key.IndexOf('.') + 1), 16, edit.IsChanged(key) ? RowText : Color.white);
            label.rectTransform.Place(new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(8, 0), new Vector2(330, RowH));
            var field = LobbyStyle.Input("Value", row.transform, Format(value), 24, 16, Format(def));
            field.transform.Place(new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(344, 0), new Vector2(110, RowH - 6));
            var unit = TuningEdit.UnitOf(key);
            // A unit "px" and default 2.5 give "px · default 2.5"; an empty unit gives just
            // "default 2.5".
            var info = LobbyStyle.Text("Default", row.transform, (unit.Length > 0 ? unit + " · " : "") + "default " + Format(def), 14, LobbyStyle.Timestamp);
            info.rectTransform.Place(new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(462, 0), new Vector2(200, RowH));
            var complaint = LobbyStyle.Text("Problem", row.transform, problem ?? "", 14, LobbyStyle.ErrorText);
            complaint.rectTransform.Place(new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(664, 0), new Vector2(300, RowH));
            var reset = LobbyStyle.Button("Reset", row.transform, "Reset", null, 14);
            reset.transform.Place(new Vector2(1, 0.5f), new Vector2(1, 0.5f), new Vector2(-6, 0), new Vector2(70, RowH - 8));
            // Resetting one number rebuilds the whole section so its box shows the default again.
            reset.onClick.AddListener(() => { edit.Reset(key); ShowSection(section); });
            field.onEndEdit.AddListener(text =>
            {
                // Set returns the complaint for the typed text, or null, which clears the message;
                // the row is then recoloured in place instead of rebuilt.
                SafeText.Set(complaint, edit.Set(key, text) ?? "");
                label.color = edit.IsChanged(key) ? RowText : Color.white;
                row.color = edit.IsChanged(key) ? LobbyStyle.RowHover : LobbyStyle.Row;
                RefreshStatus();
            });
        }

        private void RefreshStatus()
        {
            var edit = actions.Tuning;
            if (edit == null) { SafeText.Set(status, ""); return; }
            int changed = edit.ChangedCount;
            // One changed number and two problems read "1 number changed from Standard · 2 not
            // allowed", and both save buttons turn off until the problems are gone.
            string line = changed + " number" + (changed == 1 ? "" : "s") + " changed from Standard";
            if (edit.ProblemCount > 0) line += " · " + edit.ProblemCount + " not allowed";
            SafeText.Set(status, line);
            save.interactable = savePractice.interactable = edit.ProblemCount == 0;
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal mark in every locale; "0.####" gives at
        /// most four decimals and drops trailing zeros, so 1.5 shows "1.5", 0.123456 shows "0.1235"
        /// and 3 shows "3".
        /// </summary>
        private static string Format(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
