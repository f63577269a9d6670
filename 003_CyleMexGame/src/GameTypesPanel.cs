/*
 * Builds and runs a Unity game-types screen entirely in code: a scrolling left column lists the
 * Standard type, your own, your downloads and, while the browser is online, the server's published
 * types, and a detail box on the right shows and acts on the one selected. A GameTypeWorkspace
 * holds the library and its selection, and a GameTypeBrowser holds the server list and a separate
 * online selection; both come through the IGameTypesActions given to Create. Refresh is the hub:
 * it rebuilds the list only when a text key of its contents changes, fills the details for the
 * online selection if one is valid or else for the library selection, and updates the status line.
 * Open resets the panel state, hooks Refresh and OnValidated to the workspace events and then asks
 * the workspace to refresh.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using GameCommons.CustomContent;
using CyleMex.Client;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Presentation;
using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>The game types panel: your types, the game's own and the server's in the left column, the
    /// selected one's name, changes and actions on the right. Built in code.</summary>
    public sealed class GameTypesPanel : MonoBehaviour
    {
        /// <summary>
        /// Set once by Create; the two properties below read through it, so it must be set before
        /// anything else runs.
        /// </summary>
        private IGameTypesActions actions;
        /// <summary>
        /// May be null; Refresh then shows only an "aren't available" line, and button handlers use
        /// ?. where it is read.
        /// </summary>
        private GameTypeWorkspace Workspace => actions.Workspace;
        /// <summary>
        /// May be null; every use goes through ?. or a prior null check.
        /// </summary>
        private GameTypeBrowser Browser => actions.Browser;

        /// <summary>
        /// list and pickerRows are scroll-list contents that rows are added to; detail is the
        /// right-hand box; picker is an overlay inside detail.
        /// </summary>
        private RectTransform list, detail, picker, pickerRows;
        private Text status, heading, identity, changes, check, pickerNote;
        private InputField nameField, versionField, descriptionField;
        private Button saveDetails, editNumbers, customize, openFolder, validate, practice, duplicate,
            export, delete, newButton, importButton, backButton, publish, download, report;
        /// <summary>
        /// Every row RebuildList creates, so the next rebuild can destroy all of them.
        /// </summary>
        private readonly List<GameObject> rowObjects = new List<GameObject>();
        /// <summary>
        /// Row buttons by library entry, read by DefaultButton to focus the selected entry's row.
        /// </summary>
        private readonly Dictionary<GameTypeEntry, Button> rowButtons = new Dictionary<GameTypeEntry, Button>();
        /// <summary>
        /// Online row buttons by content hash, read by DefaultButton when an online type is shown.
        /// </summary>
        private readonly Dictionary<Hash32, Button> onlineButtons = new Dictionary<Hash32, Button>();
        /// <summary>Hash -> Why text of the last validations, for entries selected since they ran.</summary>
        private readonly Dictionary<Hash32, string> reports = new Dictionary<Hash32, string>();
        /// <summary>
        /// The library entry whose name, version and description were last loaded into the input
        /// fields; ShowDetail reloads them only when this differs, so text being typed survives
        /// later refreshes.
        /// </summary>
        private GameTypeEntry shown;
        /// <summary>
        /// True while the script picker should cover the details; ShowDetail shows it only for an
        /// editable entry.
        /// </summary>
        private bool picking;
        /// <summary>
        /// The last ListKey result; setting it to null makes the next Refresh rebuild the list.
        /// </summary>
        private string listKey;

        /// <summary>
        /// Label colours for type rows, group headers and secondary info lines.
        /// </summary>
        private static readonly Color RowText = LobbyStyle.Hex("FFFB6B");
        private static readonly Color GroupText = LobbyStyle.Hex("9FE8FF");
        private static readonly Color InfoText = LobbyStyle.Hex("FFAE00");
        /// <summary>
        /// Library rows and the More row are RowH tall; online rows are taller to fit a name line
        /// over an info line.
        /// </summary>
        private const float RowH = 30f, OnlineRowH = 46f;

        /// <summary>
        /// Adds the panel to the given object's own GameObject. actions is set before Build because
        /// Build turns its methods into button callbacks.
        /// </summary>
        public static GameTypesPanel Create(RectTransform panel, IGameTypesActions actions)
        {
            GameTypesPanel view = panel.gameObject.AddComponent<GameTypesPanel>();
            view.actions = actions;
            view.Build(panel);
            return view;
        }

        /// <summary>Whether an online type's details are on show (false while a library entry's are).</summary>
        private bool ShowsOnline(out GameTypeRef type)
        {
            // The online details win only when there is a browser, its selection is non-zero, it
            // is online (WhyNotOnline is null) and it can still resolve that selection. Otherwise,
            // for example after going offline with a type selected, the library details show.
            type = default;
            return Browser != null && !Browser.Selected.IsZero && Browser.WhyNotOnline() == null
                && Browser.TryGet(Browser.Selected, out type);
        }

        /// <summary>The shown entry's own button (else New).</summary>
        public Selectable DefaultButton => ShowsOnline(out GameTypeRef type) && onlineButtons.TryGetValue(type.ContentHash, out Button onlineButton) ? onlineButton
            : Workspace != null && rowButtons.TryGetValue(Workspace.Selected, out Button entryButton) ? (Selectable) entryButton : newButton;

        /// <summary>
        /// Clears the picker and the online selection and forgets the list key, so the first
        /// Refresh after opening always rebuilds the list.
        /// </summary>
        public void Open()
        {
            picking = false;
            listKey = null;
            Browser?.ClearSelection();
            Browser?.Refresh();
            if (Workspace != null)
            {
                // Removing before adding keeps exactly one subscription of each handler however
                // often Open is called.
                Workspace.Changed -= Refresh;
                Workspace.Changed += Refresh;
                Workspace.Validated -= OnValidated;
                Workspace.Validated += OnValidated;
                Workspace.Refresh();
            }
            else
            {
                // With no workspace there are no events to hook, so the panel refreshes directly
                // to show its unavailable message.
                Refresh();
            }
        }

        /// <summary>
        /// Unhooks the workspace events so they stop calling into a destroyed panel.
        /// </summary>
        private void OnDestroy()
        {
            if (Workspace != null)
            {
                Workspace.Changed -= Refresh;
                Workspace.Validated -= OnValidated;
            }
        }

        /// <summary>
        /// Stores the report text by the entry's Hash: the full text when accepted, else
        /// ToShortText with 2000 as its argument. ShowDetail looks it up by Hash, so a report shows
        /// only while the entry still carries that Hash.
        /// </summary>
        private void OnValidated(GameTypeEntry entry, ValidationReport report)
        {
            reports[entry.Hash] = report.Accepted ? report.ToText() : report.ToShortText(2000);
        }

        /// <summary>
        /// Lays out the header, status line, the four top-right buttons, the inset box holding the
        /// list and detail columns, and Back at the bottom right.
        /// </summary>
        private void Build(RectTransform root)
        {
            LobbyStyle.Text("Header", root, "Game Types", 30, Color.white, TextAnchor.UpperLeft).rectTransform.Place(
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(44, -28), new Vector2(500, 40));

            status = LobbyStyle.Text("Status", root, "", 16, LobbyStyle.Status, TextAnchor.MiddleLeft);
            status.rectTransform.Place(new Vector2(0, 1), new Vector2(0, 0.5f), new Vector2(44, -100), new Vector2(700, 28));
            // Lets the pointer reach the status text so its hover tip (the library's folder) can
            // show.
            status.raycastTarget = true;
            HoverTip.Add(status, () => Workspace == null ? null : "Your game types are in " + Workspace.Library.Root + " (and downloads in its Download folder)");

            // A new type starts as "New Game Type"; ?. makes the click do nothing when there is no
            // workspace.
            newButton = LobbyStyle.Button("New", root, "New", () => Workspace?.CreateNew("New Game Type", null), 19);
            newButton.transform.Place(new Vector2(1, 1), new Vector2(1, 1), new Vector2(-352, -28), new Vector2(110, 38));
            HoverTip.Add(newButton, () => "A new game type of your own, starting from Standard (Duplicate starts from the selected one)");
            importButton = LobbyStyle.Button("Import", root, "Import", actions.ImportTypes, 19);
            importButton.transform.Place(new Vector2(1, 1), new Vector2(1, 1), new Vector2(-232, -28), new Vector2(110, 38));
            HoverTip.Add(importButton, () => "Add a game type you were given: drop its .nqgt (or its folder) into your Custom folder, which opens");
            Button workshop = LobbyStyle.Button("CharacterCreator", root, "Fighter Editor", actions.OpenCreator, 19);
            workshop.transform.Place(new Vector2(1, 1), new Vector2(1, 1), new Vector2(-474, -28), new Vector2(200, 38));
            HoverTip.Add(workshop, () => "The Fighter Editor: change the game's fighters or make new ones (moves, stats, look, numbers)," +
                " saved into a game type of yours");
            Button folder = LobbyStyle.Button("Library", root, "Open folder", () => Workspace?.OpenFolder(), 19);
            folder.transform.Place(new Vector2(1, 1), new Vector2(1, 1), new Vector2(-30, -28), new Vector2(190, 38));
            HoverTip.Add(folder, () => "Opens your Custom folder: your game types, the ones you downloaded, and your maps");

            // The box spans about 95% of the width and leaves 124 at the top for the header row
            // and 90 at the bottom for Back.
            RectTransform panelBox = LobbyStyle.Panel("TypesPanel", root, LobbyStyle.Hex("FFFFFF0A"), false).rectTransform;
            panelBox.anchorMin = new Vector2(0.0248f, 0f);
            panelBox.anchorMax = new Vector2(0.9768f, 1f);
            panelBox.offsetMin = new Vector2(0, 90);
            panelBox.offsetMax = new Vector2(0, -124);

            // ScrollList returns the content rows go into; the ScrollRect's own transform is the
            // area positioned here, the left 36% of the box.
            list = LobbyStyle.ScrollList("TypeList", panelBox, LobbyStyle.Well, 0, out ScrollRect scroll, true);
            RectTransform listArea = (RectTransform) scroll.transform;
            listArea.anchorMin = new Vector2(0.0176f, 0.0282f);
            listArea.anchorMax = new Vector2(0.38f, 0.975f);
            listArea.offsetMin = listArea.offsetMax = Vector2.zero;

            // The detail box fills the box from 39% to about 98% of its width, beside the list.
            detail = LobbyStyle.Panel("TypeDetail", panelBox, LobbyStyle.Well, false).rectTransform;
            detail.anchorMin = new Vector2(0.39f, 0.0282f);
            detail.anchorMax = new Vector2(0.9796f, 0.975f);
            detail.offsetMin = detail.offsetMax = Vector2.zero;
            BuildDetail(detail);

            backButton = LobbyStyle.Button("Back", root, "Back", actions.CloseGameTypes, 19);
            // Back's vertical offset reuses RowH, 30.
            backButton.transform.Place(new Vector2(1, 0), new Vector2(1, 0), new Vector2(-30, RowH), new Vector2(150, 40));
        }

        /// <summary>
        /// Builds every detail control once; ShowDetail and ShowOnline later only show, hide,
        /// relabel and fill them. The picker is built last, so as the last child it draws over the
        /// rest of the box.
        /// </summary>
        private void BuildDetail(RectTransform box)
        {
            heading = LobbyStyle.Text("Name", box, "", 26, Color.white, TextAnchor.UpperLeft);
            heading.rectTransform.Place(new Vector2(0, 1), new Vector2(0, 1), new Vector2(16, -12), new Vector2(560, 34));
            identity = LobbyStyle.Text("Identity", box, "", 16, InfoText, TextAnchor.UpperLeft);
            identity.rectTransform.Place(new Vector2(0, 1), new Vector2(0, 1), new Vector2(16, -48), new Vector2(560, 24));

            // Name, version and description have 32, 16 and 500 as their first number, next to the
            // font size.
            nameField = LobbyStyle.Input("NameField", box, "", 32, 17, "name");
            nameField.lineType = InputField.LineType.SingleLine;
            nameField.transform.Place(new Vector2(0, 1), new Vector2(0, 1), new Vector2(16, -78), new Vector2(300, 32));
            versionField = LobbyStyle.Input("VersionField", box, "", 16, 17, "version");
            versionField.lineType = InputField.LineType.SingleLine;
            versionField.transform.Place(new Vector2(0, 1), new Vector2(0, 1), new Vector2(326, -78), new Vector2(90, 32));
            saveDetails = LobbyStyle.Button("SaveDetails", box, "Save", SaveDetails, 16);
            saveDetails.transform.Place(new Vector2(0, 1), new Vector2(0, 1), new Vector2(426, -78), new Vector2(90, 32));
            HoverTip.Add(saveDetails, () => "Saves the name, version and description (gametype.json)");
            descriptionField = LobbyStyle.Input("DescriptionField", box, "", 500, 16,
                "what's different in this game type");
            descriptionField.lineType = InputField.LineType.MultiLineNewline;
            descriptionField.transform.Place(new Vector2(0, 1), new Vector2(0, 1), new Vector2(16, -116), new Vector2(500, 64));

            changes = LobbyStyle.Text("Changes", box, "", 16, LobbyStyle.Value, TextAnchor.UpperLeft);
            changes.horizontalOverflow = HorizontalWrapMode.Wrap;
            changes.rectTransform.Place(new Vector2(0, 1), new Vector2(0, 1), new Vector2(16, -188), new Vector2(560, 44));
            check = LobbyStyle.Text("Check", box, "", 16, LobbyStyle.Status, TextAnchor.UpperLeft);
            check.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The check text fills the room between the changes line and the action rows,
            // truncating what doesn't fit.
            check.verticalOverflow = VerticalWrapMode.Truncate;
            check.rectTransform.anchorMin = new Vector2(0, 0);
            check.rectTransform.anchorMax = new Vector2(1, 1);
            // 104 is 16 + 2 × 44, two action rows; ShowActions resets it for the set of actions
            // shown. The top edge, -236, sits just under the changes line, which ends at -188 - 44
            // = -232.
            check.rectTransform.offsetMin = new Vector2(16, 104);
            check.rectTransform.offsetMax = new Vector2(-16, -236);

            // Library actions: Edit numbers, Customize script, Open folder and Validate on row 1,
            // Practice, Duplicate, Export and Delete on row 0, Publish alone on row 2. Each
            // handler acts on the workspace selection at click time.
            editNumbers = Action(box, "EditNumbers", "Edit numbers", 0, 1, () => actions.OpenTuningEditor(Workspace.Selected),
                () => "Change this type's numbers (sizes, speeds, damage, cooldowns…)");
            // Only sets picking; the following Refresh reaches ShowDetail, which opens the picker
            // for an editable entry.
            customize = Action(box, "CustomizeScript", "Customize script", 1, 1, () =>
            { picking = true; Refresh(); }, () => "Copy one of the game's scripts into this type to change how something works");
            // A null Folder means the type is a single .nqgt file, so the tip says its containing
            // folder opens instead.
            openFolder = Action(box, "OpenFolder", "Open folder", 2, 1, () => Workspace.OpenFolder(Workspace.Selected),
                () => Workspace.Selected?.Folder == null ? "Opens the folder this type's .nqgt file is in" : "Opens this type's folder: its files are edited there");
            validate = Action(box, "Validate", "Validate", 3, 1, () => Workspace.StartValidate(Workspace.Selected),
                () => "Runs the server's whole check: files, numbers, scripts and a bot brawl on every arena");
            // Practice doubles as the room action: in a room it applies the type to the room, and
            // ShowDetail labels it from RoomTypeAction. The tip shows the blocking reason first,
            // then wording chosen by whether that label is "Update Room".
            practice = Action(box, "Practice", "Practice", 0, 0, () =>
            {
                if (actions.InRoom) { actions.UseTypeInRoom(Workspace.Selected, false); }
                else { actions.PracticeType(Workspace.Selected); }
            }, () => actions.InRoom ? actions.WhyNotUseInRoom(Workspace.Selected) ?? (actions.RoomTypeAction(Workspace.Selected) == "Update Room"
                    ? "The room plays an older version of this type: bring it these numbers and files (the room's chat says what changes)"
                    : "Switch the room to this game type, its settings kept (the room's chat says what changes)")
                : Workspace.WhyNotPractice(Workspace.Selected) ?? "Try the type against sparring bots");
            duplicate = Action(box, "Duplicate", "Duplicate", 1, 0, () => Workspace.Duplicate(Workspace.Selected),
                () => "Makes a copy of your own to change");
            export = Action(box, "Export", "Export", 2, 0, () => actions.ExportType(Workspace.Selected),
                () => "Saves the type as a .nqgt file to share");
            // The tip depends on origin: your own types go to Trash, anything else is a download.
            delete = Action(box, "Delete", "Delete", 3, 0, () => actions.ConfirmDeleteType(Workspace.Selected),
                () => Workspace.Selected?.Origin == GameTypeOrigin.Mine ? "Moves your type to the Trash folder"
                    : "Removes the download (it comes back with a room that uses it)");
            publish = Action(box, "Publish", "Publish", 0, 2, () => actions.ConfirmPublishType(Workspace.Selected),
                () => Browser?.WhyNotPublish(Workspace.Selected) ?? "Puts it on the server: everyone there can download it from Game Types");
            // Online actions:
            download = Action(box, "Download", "Download", 0, 0, DownloadShown,
                () => ShowsOnline(out GameTypeRef shown) ? Browser.WhyNotDownload(shown.ContentHash) ?? "Keeps a copy in your game types (a room with it starts at once)" : null);
            report = Action(box, "Report", "Report", 1, 0, ReportShown,
                () => "Report it to the server's moderators; it is hidden for you at once");

            // The script picker (Customize script)
            picker = UIFactory.Rect("ScriptPicker", box);
            picker.anchorMin = Vector2.zero;
            picker.anchorMax = Vector2.one;
            picker.offsetMin = new Vector2(10, 10);
            picker.offsetMax = new Vector2(-10, -10);
            UIFactory.Stretch(LobbyStyle.Panel("Background", picker, LobbyStyle.Hex("202020F0"), true).rectTransform);
            pickerNote = LobbyStyle.Text("Note", picker, "", 16, InfoText, TextAnchor.UpperLeft);
            pickerNote.horizontalOverflow = HorizontalWrapMode.Wrap;
            pickerNote.rectTransform.Place(new Vector2(0, 1), new Vector2(0, 1), new Vector2(10, -8), new Vector2(560, 48));
            pickerRows = LobbyStyle.ScrollList("Scripts", picker, LobbyStyle.Well, 0, out ScrollRect pickerScroll, true);
            RectTransform pickerBox = (RectTransform) pickerScroll.transform;
            pickerBox.anchorMin = Vector2.zero;
            pickerBox.anchorMax = Vector2.one;
            pickerBox.offsetMin = new Vector2(8, 56);
            // The script list leaves 60 at the top for the note and 56 at the bottom for Cancel.
            pickerBox.offsetMax = new Vector2(-8, -60);
            Button pickerBack = LobbyStyle.Button("Cancel", picker, "Cancel", () => { picking = false; Refresh(); }, 16);
            pickerBack.transform.Place(new Vector2(1, 0), new Vector2(1, 0), new Vector2(-8, 10), new Vector2(120, 36));
            picker.gameObject.SetActive(false);
        }

        /// <summary>One action on a fixed grid (136 wide, 144 apart) at the detail box's bottom: the
        /// lowest row is row 0.</summary>
        private Button Action(RectTransform box, string name, string label, int column, int row, System.Action onClick,
            System.Func<string> tip)
        {
            // Each button is 136 by 36 at x = 16 + 144 × column, y = 12 + 44 × row from the bottom
            // left; column 2, row 1 lands at (304, 56).
            Button button = LobbyStyle.Button(name, box, label, onClick, 16);
            button.transform.Place(new Vector2(0, 0), new Vector2(0, 0),
                new Vector2(16 + column * 144, 12 + row * 44), new Vector2(136, 36));
            HoverTip.Add(button, tip);
            return button;
        }

        /// <summary>
        /// Called after each click and each workspace Changed event. The list is rebuilt only when
        /// the key differs, so ordinary refreshes keep the existing row objects; the details and
        /// status line are refilled every time.
        /// </summary>
        public void Refresh()
        {
            if (Workspace == null) { SafeText.Set(status, "Game types aren't available: the game's files weren't found."); return; }
            // Makes sure the browser has started loading before its rows are read.
            Browser?.EnsureLoaded();
            List<GameTypeRef> online = OnlineRows();
            string key = ListKey(online);
            if (key != listKey) { listKey = key; RebuildList(online); }
            // An online selection shows over the library one; clicking a library row clears it.
            if (ShowsOnline(out GameTypeRef shownOnline)) { ShowOnline(shownOnline); } else { ShowDetail(Workspace.Selected); }
            // For example "2 of your own · 1 downloaded · 5 on the server"; the server part only
            // shows while online.
            string line = $"{Workspace.Library.Mine.Count} of your own · {Workspace.Library.Downloaded.Count} downloaded"
                + (online != null ? $" · {online.Count} on the server" : "");
            // While the workspace reports a Busy text it replaces the counts, and New is disabled
            // until it clears.
            SafeText.Set(status, Workspace.Busy ?? line);
            newButton.interactable = Workspace.Busy == null;
        }

        /// <summary>The online rows while the browser is about the current server, else none.</summary>
        private List<GameTypeRef> OnlineRows() => Browser != null && Browser.WhyNotOnline() == null ? Browser.Rows() : null;

        /// <summary>
        /// Builds one text from everything RebuildList draws: each entry's location, short hash,
        /// name and mark, both selections (they colour rows), and, while online, the server name,
        /// HasMore, Loading and Loaded (they pick the notes and the More caption) with each online
        /// hash marked + or - for being in the library. The list is only redrawn when this text
        /// changes, so what the rows show has to be reflected here.
        /// </summary>
        private string ListKey(List<GameTypeRef> online)
        {
            StringBuilder builder = new StringBuilder();
            foreach (GameTypeEntry entry in Workspace.Entries)
            {
                builder.Append(entry.Location).Append('|').Append(entry.Hash.Short).Append('|')
                    .Append(entry.Name).Append('|').Append(Workspace.Mark(entry)).Append('\n');
            }
            builder.Append("selected ").Append(Workspace.Selected?.Location).Append(' ').Append(Browser?.Selected.Short).Append('\n');
            if (online != null)
            {
                builder.Append("online ").Append(Browser.ServerName).Append(' ').Append(Browser.HasMore).Append(' '
                    ).Append(Browser.Loading).Append(' ').Append(Browser.Loaded).Append('\n');
                foreach (GameTypeRef type in online)
                {
                    builder.Append(type.ContentHash.Short).Append(Browser.InLibrary(type.ContentHash) ? "+" : "-");
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Destroys the old rows and clears both button maps, then adds groups in a fixed order:
        /// STANDARD (always one row), MINE and DOWNLOADED (each with a note when empty), then the
        /// online block only when online rows exist, ending with More when the server has another
        /// page.
        /// </summary>
        private void RebuildList(List<GameTypeRef> online)
        {
            foreach (GameObject gameObject in rowObjects) { Destroy(gameObject); }
            rowObjects.Clear();
            rowButtons.Clear();
            onlineButtons.Clear();
            Group("STANDARD");
            Row(Workspace.Library.Standard);
            Group("MINE");
            if (Workspace.Library.Mine.Count == 0) { Note("None yet: New or Duplicate makes one."); }
            foreach (GameTypeEntry entry in Workspace.Library.Mine) { Row(entry); }
            Group("DOWNLOADED");
            if (Workspace.Library.Downloaded.Count == 0) { Note("Types you played online or downloaded are kept here."); }
            foreach (GameTypeEntry entry in Workspace.Library.Downloaded) { Row(entry); }
            if (online == null) { return; }
            // The server's name is cleaned and upper-cased into the header; a blank name leaves
            // just "ONLINE".
            Group(string.IsNullOrWhiteSpace(Browser.ServerName) ? "ONLINE" : "ONLINE · " + SafeText.Clean(Browser.ServerName).ToUpperInvariant());
            // Before the first page arrives, the loading note; once loaded and empty, an
            // invitation to publish if the server takes publishes, else a note that it lists none.
            if (online.Count == 0) { Note(Browser.Loaded ? (Browser.TakesPublishes ? "Nothing published here yet: Publish one of yours." : "This server lists no game types.") : "Loading the server's game types…"); }
            foreach (GameTypeRef type in online) { OnlineRow(type); }
            if (Browser.HasMore) { MoreRow(); }
        }

        /// <summary>
        /// Group headers and notes are transparent and don't take the pointer, so they can't be
        /// clicked.
        /// </summary>
        private void Group(string label)
        {
            Image row = LobbyStyle.ListRow("Group_" + label, list, 26, LobbyStyle.Hex("00000000"));
            row.raycastTarget = false;
            Indent(LobbyStyle.Text("Label", row.transform, label, 15, GroupText, TextAnchor.MiddleLeft).rectTransform, 8);
            rowObjects.Add(row.gameObject);
        }

        private void Note(string text)
        {
            Image row = LobbyStyle.ListRow("Note", list, 26, LobbyStyle.Hex("00000000"));
            row.raycastTarget = false;
            Indent(LobbyStyle.Text("Label", row.transform, text, 15, LobbyStyle.Timestamp, TextAnchor.MiddleLeft).rectTransform, 16);
            rowObjects.Add(row.gameObject);
        }

        /// <summary>
        /// A clickable library row: tinted green with a brighter normal colour when it is the
        /// workspace selection by reference, white otherwise. The standard entry has no Location,
        /// so its object is named "Type_standard".
        /// </summary>
        private void Row(GameTypeEntry entry)
        {
            bool selected = ReferenceEquals(entry, Workspace.Selected);
            Image row = LobbyStyle.ListRow("Type_" + (entry.Location ?? "standard"), list, RowH, selected ? LobbyStyle.Hex("00FF0C") : Color.white);
            Button button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = row;
            ColorBlock colors = button.colors;
            colors.normalColor = LobbyStyle.Hex(selected ? "FFFFFF40" : "FFFFFF0A");
            colors.highlightedColor = LobbyStyle.Hex("FEFFA31E");
            colors.pressedColor = LobbyStyle.Hex("F3FF8764");
            colors.selectedColor = LobbyStyle.Hex("FEFFA31E");
            colors.fadeDuration = 0.05f;
            button.colors = colors;
            // The library selection and the online selection exclude each other, so the online one
            // is cleared first. When the clicked entry is already selected, Refresh is called here
            // so the cleared picker and browser state show. Otherwise the refresh is left to
            // Workspace.Select.
            button.onClick.AddListener(() => { picking = false; Browser?.ClearSelection(); bool same = ReferenceEquals(entry, Workspace.Selected); Workspace.Select(entry); if (same) { Refresh(); } });

            string mark = Workspace.Mark(entry);
            string views = entry.Manifest?.ViewsLabel;
            // An entry marked "!" gets error-coloured text.
            Text label = LobbyStyle.Text("Label", row.transform, "", 17, mark == "!" ? LobbyStyle.ErrorText : RowText, TextAnchor.MiddleLeft);
            LobbyStyle.TypeName(label, entry.Name, entry.HasScripts, entry.HasArt, views, mark);
            Indent(label.rectTransform);
            label.raycastTarget = false;
            // The tip reads the entry's status line when the pointer arrives, so it is always
            // current.
            HoverTip.Add(button, () => Workspace.StatusLine(entry));
            rowObjects.Add(row.gameObject);
            rowButtons[entry] = button;
        }

        /// <summary>
        /// Fills the details for a library entry; null is treated as Standard. The kind is Built
        /// in, Yours for editable, Yours (.nqgt file) for your own non-editable, else Downloaded.
        /// </summary>
        private void ShowDetail(GameTypeEntry e)
        {
            bool own = e != null && e.Origin == GameTypeOrigin.Mine;
            bool editable = e != null && e.IsEditable;
            bool standard = e == null || e.IsStandard;
            GameTypeManifest manifest = Workspace.ManifestOf(e);

            SafeText.Set(heading, standard ? "Standard" : e.Name);
            string kind = standard ? "Built in" : editable ? "Yours" : (own ? "Yours (.nqgt file)" : "Downloaded");
            // For example an own .nqgt type with no author reads "Yours (.nqgt file) · by ? · v"
            // then its version, "#" and its short hash, plus the views label if any.
            string tag = e?.Manifest?.ViewsLabel, info = standard ? "The game as it ships: every class, arena and number."
                : kind + " · by " + (string.IsNullOrEmpty(e.Author) ? "?" : e.Author) + " · v" + e.Version
                    + " · #" + e.Hash.Short + (tag != null ? " · " + tag : "");
            SafeText.Set(identity, info);

            // SetTextWithoutNotify fills the fields without raising their change events.
            if (!ReferenceEquals(shown, e))
            {
                shown = e;
                nameField.SetTextWithoutNotify(standard ? "" : e.Name);
                versionField.SetTextWithoutNotify(manifest?.Version ?? "");
                descriptionField.SetTextWithoutNotify(manifest?.Description ?? "");
            }
            // Name, version and Save show only for editable types; the description shows for every
            // non-Standard type but can be edited only when editable.
            nameField.gameObject.SetActive(editable);
            versionField.gameObject.SetActive(editable);
            saveDetails.gameObject.SetActive(editable);
            descriptionField.interactable = editable;
            descriptionField.gameObject.SetActive(!standard);

            GameTypeSummary summary = Workspace.SummaryOf(e);
            SafeText.Set(changes, standard ? "" : (summary == null ? "" : "Changes: " + summary.ChangesLine() + " · " + PackageArchive.Kb(summary.ArchiveBytes)));

            // A stored validation report is appended after a blank line, cut to 1400 characters by
            // Clip.
            string history = !standard && reports.TryGetValue(e.Hash, out string report) ? report : null;
            // Rich text is off, so tags in names or reports show as typed.
            check.supportRichText = false;
            check.text = SafeText.Clean(Workspace.StatusLine(e)) + (history != null ? "\n\n" + Clip(history, 1400) : "");

            bool idle = Workspace.Busy == null;
            // The actions are shown first: a label under an inactive button isn't found.
            ShowActions(true, own);
            // Editing, scripting, validating, publishing, duplicating and deleting wait while the
            // workspace is busy; Open folder and Export don't.
            editNumbers.interactable = editable && idle;
            customize.interactable = editable && idle;
            openFolder.interactable = !standard;
            validate.interactable = own && idle;
            LobbyStyle.SetLabel(practice, actions.InRoom ? actions.RoomTypeAction(e) : "Practice");
            practice.interactable = actions.InRoom ? actions.WhyNotUseInRoom(e) == null : Workspace.WhyNotPractice(e) == null;
            duplicate.interactable = idle;
            // Export needs a non-Standard type with no problems and a non-zero hash.
            export.interactable = !standard && e.Problems.Count == 0 && !e.Hash.IsZero;
            delete.interactable = !standard && idle;
            // On Standard, Duplicate is labelled "New from it".
            LobbyStyle.SetLabel(duplicate, standard ? "New from it" : "Duplicate");
            publish.interactable = own && idle && Browser?.WhyNotPublish(e) == null;
            // The picker stays hidden for types that can't be edited even while picking is set,
            // and its rows are rebuilt on each refresh while shown.
            picker.gameObject.SetActive(picking && editable);
            if (picking && editable) { ShowPicker(e); }
        }

        /// <summary>The details' actions: a library type's (with Publish for your own) or an online type's
        /// Download / Report; the check text sits above them.</summary>
        private void ShowActions(bool library, bool publishRow)
        {
            // Shows the library actions or the online pair and moves the check text's bottom edge
            // above the rows in use: 3 rows with Publish give 16 + 3 × 44 = 148, 2 rows give 104,
            // online's 1 row gives 60.
            foreach (Button button in new[] { editNumbers, customize, openFolder, validate, practice, duplicate, export, delete })
            {
                button.gameObject.SetActive(library);
            }
            publish.gameObject.SetActive(library && publishRow);
            download.gameObject.SetActive(!library);
            report.gameObject.SetActive(!library);
            int rows = library ? (publishRow ? 3 : 2) : 1;
            check.rectTransform.offsetMin = new Vector2(16, 16 + rows * 44);
        }

        /// <summary>An online row (a game type the server publishes).</summary>
        private void OnlineRow(GameTypeRef t)
        {
            // A row for a server type, tinted like a library row when it is the browser's
            // selection. A click selects it in the browser only; the library selection stays but
            // ShowsOnline puts the online details first.
            Hash32 hash = t.ContentHash;
            bool chosen = Browser.Selected == hash;
            Image row = LobbyStyle.ListRow("Online_" + hash.Short, list, OnlineRowH,
                chosen ? LobbyStyle.Hex("00FF0C") : Color.white);
            Button button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = row;
            ColorBlock colors = button.colors;
            colors.normalColor = LobbyStyle.Hex(chosen ? "FFFFFF40" : "FFFFFF0A");
            colors.highlightedColor = LobbyStyle.Hex("FEFFA31E");
            colors.pressedColor = LobbyStyle.Hex("F3FF8764");
            colors.selectedColor = LobbyStyle.Hex("FEFFA31E");
            colors.fadeDuration = 0.05f;
            button.colors = colors;
            button.onClick.AddListener(() => { picking = false; Browser.Select(hash); Refresh(); });

            string views = t.ViewsLabel;
            Text nameText = LobbyStyle.Text("Label", row.transform, "", 17, RowText, TextAnchor.MiddleLeft);
            LobbyStyle.TypeName(nameText, t.Name, t.HasScripts, t.HasArt, views, null);
            // The name fills the top 55% of the row and the author/size line the bottom half.
            Place(nameText.rectTransform, 0.45f, 1);
            Text info = LobbyStyle.Text("Info", row.transform, "", 14, InfoText, TextAnchor.MiddleLeft);
            SafeText.Set(info, "by " + (string.IsNullOrWhiteSpace(t.Author) ? "?" : t.Author) + " · " + PackageArchive.Kb(t.ArchiveBytes)
                + (Browser.InLibrary(hash) ? " · in your game types" : ""));
            Place(info.rectTransform, 0, 0.5f);
            nameText.raycastTarget = info.raycastTarget = false;
            HoverTip.Add(button, () =>
            {
                // The tip prefers the download status, then whether the type is already in the
                // library.
                string status = Browser.DownloadStatus(hash);
                return status != null ? status : (Browser.InLibrary(hash) ? "In your game types" : "On the server: select it to see what it changes, then Download");
            });
            rowObjects.Add(row.gameObject);
            onlineButtons[hash] = button;
        }

        /// <summary>The "more" row at the online block's end: loads the server's next page.</summary>
        private void MoreRow()
        {
            // Clicking asks the browser for its next page. The caption is fixed when the row is
            // built, but Loading is part of the list key, so a change rebuilds the row.
            Image row = LobbyStyle.ListRow("MoreTypes", list, RowH, LobbyStyle.Row);
            Button button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = row;
            button.onClick.AddListener(() => Browser.More());
            Text caption = LobbyStyle.Text("Text", row.transform, Browser.Loading ? "Loading…" : "More…", 17, LobbyStyle.Status, TextAnchor.MiddleCenter);
            UIFactory.Stretch(caption.rectTransform);
            caption.raycastTarget = false;
            rowObjects.Add(row.gameObject);
        }

        /// <summary>The details for an online row: name, server/author/version/hash, the description, a changes
        /// line from the server's facts, notes and actions for the download status.</summary>
        private void ShowOnline(GameTypeRef t)
        {
            // shown is cleared so that going back to any library entry reloads the input fields.
            Hash32 hash = t.ContentHash;
            shown = null;
            SafeText.Set(heading, t.Name);
            string tag = t.ViewsLabel;
            SafeText.Set(identity, "On " + (string.IsNullOrWhiteSpace(Browser.ServerName) ? "the server" : Browser.ServerName) + " · by " + (string.IsNullOrWhiteSpace(t.Author) ? "?" : t.Author)
                + " · v" + t.Version + " · #" + hash.Short + (tag != null ? " · " + tag : ""));
            nameField.gameObject.SetActive(false);
            versionField.gameObject.SetActive(false);
            saveDetails.gameObject.SetActive(false);
            // A null description shows "…" and an empty one "(no description)"; otherwise it is
            // cleaned before it is shown, read-only.
            string manifest = Browser.Description(hash);
            descriptionField.gameObject.SetActive(true);
            descriptionField.interactable = false;
            descriptionField.SetTextWithoutNotify(manifest == null ? "…"
                : manifest.Length == 0 ? "(no description)" : SafeText.Clean(manifest));
            SafeText.Set(changes, "Changes: " + GameTypeBrowser.ChangesLine(t) + " · " + PackageArchive.Kb(t.ArchiveBytes));
            List<string> notes = new List<string>();
            string status = Browser.DownloadStatus(hash);
            // The first note is about the library: already in it, otherwise the download status,
            // otherwise what Download does.
            if (Browser.InLibrary(hash)) { notes.Add("In your game types: a room with it starts at once."); }
            else if (status != null) { notes.Add(SafeText.Clean(status)); }
            else { notes.Add("Download keeps a copy in your game types, so a room with it starts at once."); }
            if (t.HasScripts) { notes.Add("scripts: it has its own scripts; they run on the server, not on your PC."); }
            if (t.HasArt) { notes.Add("art: it brings its own images; you're asked before they show."); }
            // Any non-zero Views other than Views2D is described as 3D.
            if (t.Views != 0) { notes.Add("Its games show in the " + (t.Views == GameTypeViews.Views2D ? "2D" : "3D") + " view only."); }
            check.supportRichText = false;
            check.text = string.Join("\n", notes);

            // No editing/testing/exporting an online type: Download / Report only.
            ShowActions(false, false);
            bool downloading = Browser.IsDownloading(hash);
            // While downloading, the label shows the browser's percentage; otherwise "Downloaded"
            // or "Download".
            LobbyStyle.SetLabel(download, downloading ? $"{Browser.DownloadPercent}%" : (Browser.InLibrary(hash) ? "Downloaded" : "Download"));
            download.interactable = Browser.WhyNotDownload(hash) == null;
            report.interactable = true;
            picker.gameObject.SetActive(false);
        }

        /// <summary>Download the shown online type.</summary>
        private void DownloadShown() { if (ShowsOnline(out GameTypeRef type)) { Browser.Download(type.ContentHash); } }

        /// <summary>Report the shown online type.</summary>
        private void ReportShown() { if (ShowsOnline(out GameTypeRef type)) { actions.ReportGameType(type.ContentHash, type.Name); } }

        /// <summary>A label's place in its row strip (anchors 0-1): the bottom edge and the top fraction.</summary>
        private static void Place(RectTransform label, float bottom, float top)
        {
            // Stretches the label across its row between the given vertical fractions, 16 in from
            // the left and 6 from the right.
            label.anchorMin = new Vector2(0, bottom);
            label.anchorMax = new Vector2(1, top);
            label.offsetMin = new Vector2(16, 0);
            label.offsetMax = new Vector2(-6, 0);
        }

        /// <summary>
        /// Lists the game's base scripts as buttons under group headers. The group is a path's
        /// first segment, and for actors its first two: "actors/a/b.lua" goes under ACTORS/A, and a
        /// path with no slash is its own group. A header is added only when the group differs from
        /// the previous file's, so a group's files need to come together from BaseScripts.
        /// </summary>
        private void ShowPicker(GameTypeEntry own)
        {
            SafeText.Set(pickerNote, "Copy a script into \"" + own.Name + "\" to change it. The folder opens: edit the file there (any text editor), then Validate. "
                + "LUA_API.md, in the Custom folder next to the game, describes the API.");
            // Unity's Destroy takes effect at the end of the frame.
            foreach (Transform child in pickerRows) { Destroy(child.gameObject); }
            string group = null;
            foreach (string file in Workspace.BaseScripts())
            {
                int slash = file.IndexOf('/');
                string area = slash > 0 ? file.Substring(0, slash) : file;
                if (area == "actors") // actors/<kind>/<file>: group by the kind
                {
                    int slash2 = file.IndexOf('/', slash + 1);
                    if (slash2 > 0) { area = "actors/" + file.Substring(slash + 1, slash2 - slash - 1); }
                }
                if (area != group)
                {
                    group = area;
                    Image head = LobbyStyle.ListRow("Group_" + area, pickerRows, 24, LobbyStyle.Hex("00000000"));
                    head.raycastTarget = false;
                    Indent(LobbyStyle.Text("Label", head.transform, area.ToUpperInvariant(), 14, GroupText, TextAnchor.MiddleLeft).rectTransform, 6);
                }
                string captured = file;
                Image row = LobbyStyle.ListRow("Script_" + file, pickerRows, 26, LobbyStyle.Row);
                Button button = row.gameObject.AddComponent<Button>();
                button.targetGraphic = row;
                button.onClick.AddListener(() =>
                {
                    // Whatever CustomizeScript returns, the picker closes, that text is passed to
                    // ShowMessage, and the panel refreshes.
                    string error = Workspace.CustomizeScript(own, captured);
                    picking = false;
                    actions.ShowMessage("Customize script", error);
                    Refresh();
                });
                Text label = LobbyStyle.Text("Label", row.transform, "", 16, RowText, TextAnchor.MiddleLeft);
                // "(yours)" marks scripts the type's folder already has at the same relative path;
                // a .nqgt type without a folder never shows it.
                SafeText.Set(label, file + (own.Folder != null && File.Exists(System.IO.Path.Combine(own.Folder, file)) ? "   (yours)" : ""));
                Indent(label.rectTransform);
                label.raycastTarget = false;
            }
        }

        /// <summary>
        /// Keeps text up to max characters; 1500 characters with max 1400 become the first 1400
        /// plus "…".
        /// </summary>
        private static string Clip(string text, int max) => text.Length <= max ? text : text.Substring(0, max) + "…";

        /// <summary>
        /// Stretches a label over its row, then insets it by left on the left (16 by default) and 6
        /// on the right.
        /// </summary>
        private static void Indent(RectTransform label, float left = 16)
        {
            UIFactory.Stretch(label);
            label.offsetMin = new Vector2(left, 0);
            label.offsetMax = new Vector2(-6, 0);
        }

        /// <summary>
        /// Saves the field texts into the selected type and shows any error. Clearing shown makes
        /// the following Refresh reload the fields from the type's manifest.
        /// </summary>
        private void SaveDetails()
        {
            GameTypeEntry entry = Workspace.Selected;
            string error = Workspace.SaveDetails(entry, nameField.text, versionField.text, descriptionField.text);
            if (error != null) { actions.ShowMessage("Game type", error); }
            shown = null;
            Refresh();
        }
    }
}
