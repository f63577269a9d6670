using System;
using System.Collections.Generic;
using GameCommons.CustomContent;
using CyleMex.Client;
using CyleMex.Model;
using CyleMex.Net;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyleMex.Game
{
    // The browser: every game open right now, on the server and on your network, in one list. The "Where" column says
    // whose machine runs each (the server, a player's PC, or your network). The game's settings are its host's, so this
    // panel only shows them.
    public sealed class JoinGamePanel : MonoBehaviour
    {
        /// <summary>
        /// Height of every list row, the "More…" row and the column header; status and the bottom
        /// buttons also reuse it as a height or offset.
        /// </summary>
        const float RowH = 30f;
        // Fraction of the list's width each column starts at.
        static readonly float[] Columns = { 0.00f, 0.28f, 0.37f, 0.49f, 0.71f, 0.86f, 1.00f };
        static readonly Color RowText = LobbyStyle.Hex("FFFB6B");
        static readonly Color LanText = LobbyStyle.Hex("B9FF8A");
        static readonly Color InfoText = LobbyStyle.Hex("FFAE00");

        // Every row in the panel so far, built once and moved/refilled on each Refresh (see Refresh for why): the game name,
        // its player count, its mode, its type, its status, whose machine runs it.
        readonly Dictionary<string, RowView> rowViews = new Dictionary<string, RowView>();
        sealed class RowView
        {
            public Image Image;
            public Button Button;
            /// <summary>
            /// One text per column, filled by Cell in column order: name, players, mode, type,
            /// status, where.
            /// </summary>
            public readonly Text[] Cells = new Text[6];
        }

        // One game in the list: a server game keyed by its room id, a LAN game by its address.
        readonly struct Row
        {
            public readonly string Key;
            public readonly RoomSummary Room;
            public readonly LanBrowser.LanGame Lan;

            public Row(in RoomSummary room)
            {
                // The "s:" and "l:" prefixes keep a server room id and a LAN address from ever
                // sharing a key in rowViews.
                Key = "s:" + room.RoomId.ToString();
                Room = room;
                Lan = null;
            }

            public Row(LanBrowser.LanGame lan)
            {
                Key = "l:" + lan.Address;
                // A LAN game's settings come from the room summary in its advert, so the rest of
                // the panel reads server and LAN rows the same way.
                Room = lan.Advert.Room;
                Lan = lan;
            }

            /// <summary>
            /// The object cast makes this a plain reference check, so no == overload on LanGame
            /// takes part.
            /// </summary>
            public bool IsLan => (object)Lan != null;
        }

        ILobbyActions actions;
        RectTransform rows;
        Text empty;
        Text info;
        Text status;
        Text moreText;
        // The "More…" row below the last game: shown while the server has more to send. Clicking it asks for more.
        GameObject moreRow;
        InputField password;
        InputField address;
        Button joinButton;
        Button watchButton;
        Button refreshButton;
        Button connectButton;
        Button reportButton;
        string selected;

        // The row the pointer is over, for the info panel (hover shows, a click selects; nothing under the pointer shows the
        // selected game).
        string hovered;

        public InputField Password => password;

        // The button Return should press: Join Game when it's live, else the first row, else Refresh.
        public Selectable DefaultButton => joinButton.IsInteractable() ? (Selectable)joinButton : current.Count > 0 && rowViews.TryGetValue(current[0].Key, out RowView first) ? first.Button : refreshButton;

        // Every game open right now, your network's and the server's (see Refresh).
        readonly List<Row> current = new List<Row>();

        public static JoinGamePanel Create(RectTransform panel, ILobbyActions actions)
        {
            var built = panel.gameObject.AddComponent<JoinGamePanel>();
            built.actions = actions;
            built.Build(panel);
            return built;
        }

        public void Open()
        {
            hovered = null;
            Refresh();
        }

        void Build(RectTransform root)
        {
            UIFactory.Place(LobbyStyle.Text("Header", root, "Join Custom Game", 30, Color.white, TextAnchor.UpperLeft).rectTransform,
                new Vector2(0.00f, 1f), new Vector2(0.00f, 1f), new Vector2(44f, -28f), new Vector2(700f, 40f));

            UIFactory.Place(LobbyStyle.Text("Label_Password", root, "Game Password", 19, Color.white, TextAnchor.MiddleLeft).rectTransform,
                new Vector2(0.00f, 1f), new Vector2(0.00f, 0.5f), new Vector2(44f, -110f), new Vector2(230f, 34f));
            password = LobbyStyle.Input("GamePasswordInputField", root, "", 32, 19, "only if the game has one");
            password.lineType = InputField.LineType.SingleLine;
            password.contentType = InputField.ContentType.Password;
            UIFactory.Place((RectTransform)password.transform, new Vector2(0.00f, 1f), new Vector2(0.00f, 0.5f), new Vector2(290f, -110f), new Vector2(310f, 38f));

            status = LobbyStyle.Text("Status", root, "", 16, LobbyStyle.Status, TextAnchor.MiddleRight);
            UIFactory.Place(status.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 0.5f), new Vector2(-30f, -110f), new Vector2(420f, RowH));

            var list = LobbyStyle.Panel("GamesPanel", root, LobbyStyle.Hex("FFFFFF0A")).rectTransform;
            list.anchorMin = new Vector2(0.0248f, 0f);
            list.anchorMax = new Vector2(0.9768f, 1f);
            list.offsetMin = new Vector2(0f, 90f);
            list.offsetMax = new Vector2(0f, -150f);

            var header = UIFactory.Rect("Header", list);
            header.anchorMin = new Vector2(0.0176f, 1f);
            header.anchorMax = new Vector2(0.6514f, 1f);
            header.pivot = new Vector2(0.5f, 1f);
            header.sizeDelta = new Vector2(0f, RowH);
            header.anchoredPosition = Vector2.zero;
            string[] titles = { "Game Name", "Players", "Mode", "Game Type", "Status", "Where" };
            // The header is anchored like the scroll clip below (0.0176 to 0.6514) so each title
            // sits over its column.
            for (int i = 0; i < titles.Length; i++) Cell(header, titles[i], i, Color.white, "Title");

            var content = LobbyStyle.ScrollList("GameList", list, LobbyStyle.Well, 0f, out ScrollRect scroll, true);
            var clip = (RectTransform)scroll.transform;
            clip.anchorMin = new Vector2(0.0176f, 0.0282f);
            clip.anchorMax = new Vector2(0.6514f, 1f);
            clip.offsetMin = Vector2.zero;
            // The top 30 units of the list are left for the header row, which is RowH tall.
            clip.offsetMax = new Vector2(0f, -30f);
            rows = content;

            var moreBg = LobbyStyle.ListRow("MoreRow", rows, RowH, LobbyStyle.Row);
            var more = moreBg.gameObject.AddComponent<Button>();
            more.targetGraphic = moreBg;
            more.onClick.AddListener(actions.MoreGames);
            moreText = LobbyStyle.Text("Text", moreBg.transform, "More…", 17, LobbyStyle.Status, TextAnchor.MiddleCenter);
            UIFactory.Stretch(moreText.rectTransform, 0f);
            moreRow = moreBg.gameObject;
            // Hidden until Refresh finds the server has more games to send.
            moreRow.SetActive(false);

            empty = LobbyStyle.Text("Empty", clip, "", 19, LobbyStyle.Status, TextAnchor.MiddleCenter);
            empty.horizontalOverflow = HorizontalWrapMode.Wrap;
            UIFactory.Stretch(empty.rectTransform, 20f);

            var infoPanel = LobbyStyle.Panel("GameInfoPanel", list, LobbyStyle.Well).rectTransform;
            infoPanel.anchorMin = new Vector2(0.6614f, 0.0282f);
            infoPanel.anchorMax = new Vector2(0.9796f, 1f);
            infoPanel.offsetMin = Vector2.zero;
            infoPanel.offsetMax = new Vector2(0f, -30f);

            info = LobbyStyle.Text("Text", infoPanel, "", 17, InfoText, TextAnchor.UpperLeft);
            info.horizontalOverflow = HorizontalWrapMode.Wrap;
            info.verticalOverflow = VerticalWrapMode.Truncate;
            info.lineSpacing = 1.2f;
            UIFactory.Stretch(info.rectTransform, 12f);
            // Room at the bottom for the report button.
            info.rectTransform.offsetMin = new Vector2(12f, 52f);

            reportButton = LobbyStyle.Button("ReportType", infoPanel, "Report game type", ReportShown, 16);
            UIFactory.Place((RectTransform)reportButton.transform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-10f, 10f), new Vector2(190f, 32f));
            // The tip is a callback so it follows whichever game is selected or hovered when the
            // pointer arrives.
            HoverTip.Add(reportButton, () => ReportTarget(out _, out _)
                ? "Report this game's type to the server's moderators; it is hidden for you at once"
                : "Only a custom game type on the server can be reported");

            UIFactory.Place((RectTransform)LobbyStyle.Button("Back", root, "Back", actions.Back, 19).transform,
                new Vector2(1.00f, 0.00f), new Vector2(1.00f, 0.00f), new Vector2(-30f, RowH), new Vector2(150f, 40f));
            joinButton = LobbyStyle.Button("JoinGame", root, "Join Game", () => Join(false), 19);
            UIFactory.Place((RectTransform)joinButton.transform, new Vector2(1.00f, 0.00f), new Vector2(1.00f, 0.00f), new Vector2(-192f, RowH), new Vector2(170f, 40f));
            HoverTip.Add(joinButton, () => WhyNot(false) ?? "Join the selected game");
            watchButton = LobbyStyle.Button("Watch", root, "Watch", () => Join(true), 19);
            UIFactory.Place((RectTransform)watchButton.transform, new Vector2(1.00f, 0.00f), new Vector2(1.00f, 0.00f), new Vector2(-374f, RowH), new Vector2(150f, 40f));
            HoverTip.Add(watchButton, () => WhyNot(true) ?? "Join the selected game as a spectator");

            refreshButton = LobbyStyle.Button("Refresh", root, "Refresh", actions.RefreshGames, 19);
            UIFactory.Place((RectTransform)refreshButton.transform, new Vector2(1.00f, 0.00f), new Vector2(1.00f, 0.00f), new Vector2(-536f, RowH), new Vector2(150f, 40f));
            HoverTip.Add(refreshButton, () => "The lists also refresh by themselves (the server's every 5 seconds, your network's every 2)");

            // For a game on a PC the browser can't list, you need its address: type it here, Connect joins it as a player
            // (with the game password above, if it has one).
            address = LobbyStyle.Input("AddressInputField", root, "", 64, 19, "address[:port]");
            address.lineType = InputField.LineType.SingleLine;
            UIFactory.Place((RectTransform)address.transform, new Vector2(0.00f, 0.00f), new Vector2(0.00f, 0.00f), new Vector2(44f, 31f), new Vector2(250f, 38f));
            HoverTip.Add(address, () => "A game on a PC: its address and port (8088 when left out)");
            connectButton = LobbyStyle.Button("Connect", root, "Connect", () => actions.ConnectDirect(address.text, password.text), 19);
            UIFactory.Place((RectTransform)connectButton.transform, new Vector2(0.00f, 0.00f), new Vector2(0.00f, 0.00f), new Vector2(304f, RowH), new Vector2(130f, 40f));
            HoverTip.Add(connectButton, () => actions.WhyNotHop() ?? "Connect to the game at that address");

        }

        static Text Cell(RectTransform row, string text, int column, Color color, string name)
        {
            var c = LobbyStyle.Text(name + column, row, text, 17, color, TextAnchor.MiddleLeft);
            var r = c.rectTransform;
            // Columns holds one more edge than there are columns, so column + 1 is always the next
            // edge; column must be 0 to 5.
            r.anchorMin = new Vector2(Columns[column], 0);
            r.anchorMax = new Vector2(Columns[column + 1], 1);
            r.offsetMin = new Vector2(6, 0);
            r.offsetMax = new Vector2(-4, 0);
            // Cells don't take raycasts, so clicks and hover go to the row's button and
            // JoinRowClicks.
            c.raycastTarget = false;
            return c;
        }

        /// <summary>
        /// Redraw from the model. Rows are reused, matched by key, so a refresh keeps the selection and the hovered row
        /// instead of rebuilding every row.
        /// </summary>
        public void Refresh()
        {
            DirectoryModel games = actions.Games;
            // current is rebuilt in full each time; rowViews keeps the row objects between calls.
            current.Clear();
            // Game types the player hid are left out, and so are game types with their own scripts when custom scripts
            // are blocked.
            bool blockScripts = actions.BlocksCustomScripts;
            foreach (RoomSummary game in games.Rows)
            {
                // Hidden types and, when custom scripts are blocked, scripted types are filtered
                // the same way for server and LAN games.
                if (actions.IsGameTypeHidden(game.GameTypeHashPrefix)) continue;
                if (blockScripts && game.GameTypeHasScripts) continue;
                current.Add(new Row(game));
            }
            // Your network's games
            foreach (LanBrowser.LanGame lan in actions.LanGames)
            {
                if (actions.IsGameTypeHidden(lan.Advert.Room.GameTypeHashPrefix)) continue;
                if (blockScripts && lan.Advert.Room.GameTypeHasScripts) continue;
                current.Add(new Row(lan));
            }

            // A selection or hover whose game is no longer listed is dropped, so WhyNot and the
            // info panel never point at a gone row.
            if (selected != null && !TryGet(selected, out _)) selected = null;
            if (hovered != null && !TryGet(hovered, out _)) hovered = null;
            gone.Clear();
            // Starts with every existing view; each key still listed is removed below, leaving
            // only the rows to destroy.
            gone.AddRange(rowViews.Keys);
            for (int i = 0; i < current.Count; i++)
            {
                Row row = current[i];
                gone.Remove(row.Key);
                if (!rowViews.TryGetValue(row.Key, out RowView view)) rowViews[row.Key] = view = MakeRow(row.Key, row.IsLan);
                RoomSummary game = row.Room;
                SafeText.Set(view.Cells[0], game.Name);
                SafeText.Set(view.Cells[1], $"{game.Players} / {game.MaxPlayers}");
                SafeText.Set(view.Cells[2], ModeName(game));
                TypeCell(view.Cells[3], game);
                SafeText.Set(view.Cells[4], row.IsLan && !row.Lan.Compatible ? "Other version" : StatusOf(game));
                SafeText.Set(view.Cells[5], row.IsLan ? "LAN" : game.Hosted ? "Player's PC" : "Server");
                // Sibling order follows current: server games first, then LAN games, in the order
                // they came.
                view.Image.transform.SetSiblingIndex(i);
            }
            foreach (string key in gone)
            {
                RowView view = rowViews[key];
                rowViews.Remove(key);
                // Hide first, then destroy.
                view.Image.gameObject.SetActive(false);
                Destroy(view.Image.gameObject);
            }

            // More below the last game: while the server can send more of its games.
            moreRow.SetActive(games.HasMore);
            // The More row goes after the server's games. When hidden or skipped games make
            // current shorter than games.Rows, the index can run past the last game row, and Unity
            // clamps it.
            moreRow.transform.SetSiblingIndex(games.Rows.Count);
            SafeText.Set(moreText, games.Loading ? "Loading…" : "More…");

            string blocked = actions.WhyNotBrowse();
            string emptyText = null;
            // The empty text shows only when nothing is listed after filtering, so games that are
            // all hidden also count as empty.
            if (current.Count == 0)
                // Tell "nothing open" apart from "couldn't reach" and "no answer yet".
                emptyText = blocked != null ? "No games on your network.\nThe server's games: " + blocked
                    : games.UpdatedAt < 0 ? "Looking for games…"
                    : "No games on the server or your network right now.\nCreate one, and others can join it here.";
            empty.gameObject.SetActive(emptyText != null);
            if (emptyText != null) empty.text = emptyText;

            int lanCount = actions.LanGames.Count;
            string serverStatus = blocked != null ? "Server not connected"
                : games.Total == 1 ? "1 game on the server" : $"{games.Total} games on the server";
            string lanSuffix = lanCount == 1 ? " · 1 on your network" : lanCount > 0 ? $" · {lanCount} on your network" : "";
            SafeText.Set(status, serverStatus + lanSuffix);

            // Refresh stays clickable at all times; Connect follows WhyNotHop, the same check LAN
            // joins use.
            refreshButton.interactable = true;
            connectButton.interactable = actions.WhyNotHop() is null;
            RefreshSelection();

        }

        bool TryGet(string key, out Row row)
        {
            foreach (Row r in current) if (r.Key == key) { row = r; return true; }
            row = default;
            return false;
        }
        /// <summary>
        /// Scratch list reused by Refresh so each redraw doesn't allocate a new one.
        /// </summary>
        readonly List<string> gone = new List<string>();

        RowView MakeRow(string key, bool lan)
        {
            // The row's image stays white and its tint comes from the button colours;
            // RefreshSelection recolours both for the selected row.
            // A server game's row is named by its room id ("Join_Room_12"), a LAN game's by its key.
            var bg = LobbyStyle.ListRow(lan ? "Game_" + key : "Join_Room_" + key.Substring(2), rows, RowH, Color.white);
            var row = bg.gameObject.AddComponent<Button>();
            row.targetGraphic = bg;
            var colors = row.colors;
            colors.normalColor = LobbyStyle.Hex("FFFFFF0A");
            colors.highlightedColor = LobbyStyle.Hex("FEFFA31E");
            colors.pressedColor = LobbyStyle.Hex("F3FF8764");
            colors.selectedColor = LobbyStyle.Hex("FEFFA31E");
            colors.disabledColor = LobbyStyle.Hex("FFFFFF0A");
            colors.fadeDuration = 0.05f;
            row.colors = colors;
            // key is captured, so the callbacks keep pointing at this game even after reordering.
            row.onClick.AddListener(() => Select(key));
            // A double click selects the game and joins it
            var clicks = bg.gameObject.AddComponent<JoinRowClicks>();
            clicks.DoubleClicked = () => { Select(key); Join(false); };
            // On leaving, hovered clears only if it still names this row, so an enter on the next
            // row that arrives first isn't undone.
            clicks.Hovered = over => { hovered = over ? key : hovered == key ? null : hovered; RefreshInfo(); };

            var view = new RowView { Image = bg, Button = row };
            for (int c = 0; c < view.Cells.Length; c++) view.Cells[c] = Cell(bg.rectTransform, "", c, lan ? LanText : RowText, "Cell");
            return view;
        }

        void Select(string key)
        {
            selected = key;
            RefreshSelection();
        }

        /// <summary>Repaint the selection highlight across the rows that exist right now and update the Join and Watch
        /// buttons. Run from Refresh and on its own when only the selection changed.</summary>
        void RefreshSelection()
        {
            foreach (KeyValuePair<string, RowView> pair in rowViews)
            {
                bool sel = pair.Key == selected;
                // Each row is recoloured on every call, so the old selection loses its highlight
                // without being tracked.
                pair.Value.Image.color = sel ? LobbyStyle.Hex("00FF0C") : Color.white;
                var colors = pair.Value.Button.colors;
                colors.normalColor = LobbyStyle.Hex(sel ? "FFFFFF40" : "FFFFFF0A");
                pair.Value.Button.colors = colors;
            }
            joinButton.interactable = WhyNot(false) is null;
            watchButton.interactable = WhyNot(true) is null;
            RefreshInfo();
        }

        /// <summary>The game info text: every setting of the selected game, or of the row under the pointer when nothing
        /// is selected.</summary>
        void RefreshInfo()
        {
            // A selection takes priority, so hovering other rows doesn't change the info while a
            // game is selected.
            string shown = selected ?? hovered;
            reportButton.interactable = ReportTarget(out _, out _);
            // A key no longer in current leaves the panel blank; only no game at all gets the
            // prompt.
            if (shown == null || !TryGet(shown, out Row row)) { SafeText.Set(info, ""); if (shown == null) info.text = "Select a game to see its settings."; return; }
            RoomSummary game = row.Room;
            var lines = new List<string>
            {
                SafeText.Clean(game.Name), "Host: " + SafeText.Clean(game.HostName), "Where: " + WhereOf(row), "Mode: " + ModeName(game),
                "Arena: " + SafeText.Clean(game.ArenaName),
                $"Players: {game.Players} / {game.MaxPlayers}",
                "Spectators: " + (game.AllowSpectators ? "allowed" : "not allowed"),
                "Password: " + (game.HasPassword ? "yes" : "no"),
                "Status: " + (row.IsLan && !row.Lan.Compatible ? "another version of CyleMex" : StatusOf(game)),
            };
            lines.AddRange(TypeLines(row));
            // Rich text is off so markup in names or descriptions shows as plain text.
            info.supportRichText = false;
            info.text = string.Join("\n", lines);
        }

        static void TypeCell(Text cell, in RoomSummary game)
        {
            // Hash prefix 0 or a blank type name both count as the standard game.
            if (game.GameTypeHashPrefix == 0 || string.IsNullOrWhiteSpace(game.GameTypeName)) { SafeText.Set(cell, "Standard"); return; }
            LobbyStyle.TypeName(cell, game.GameTypeName, game.GameTypeHasScripts, game.GameTypeHasArt);
        }

        /// <summary>The game's type in the game info panel: name, author, version, description and what it changes
        /// (from the server's catalogue; a LAN game only has the name), plus its scripts and art notes and the download size.</summary>
        List<string> TypeLines(in Row row)
        {
            RoomSummary game = row.Room;
            var lines = new List<string>();
            if (game.GameTypeHashPrefix == 0 || string.IsNullOrWhiteSpace(game.GameTypeName)) { lines.Add("Game type: Standard"); return lines; }
            string head = "Game type: " + SafeText.Clean(game.GameTypeName);
            // Only server games are looked up in the catalogue; a LAN game gets the bare name.
            if (!row.IsLan && actions.TryGetGameTypeInfo(game.GameTypeHashPrefix, out GameTypeInfo info))
            {
                GameTypeRef type = info.GameType;
                if (!string.IsNullOrWhiteSpace(type.Author)) head += " by " + SafeText.Clean(type.Author);
                if (!string.IsNullOrWhiteSpace(type.Version)) head += " (v" + SafeText.Clean(type.Version) + ")";
                lines.Add(head);
                string desc = SafeText.Clean(info.Description ?? "");
                // Longer text becomes 159 characters plus "…", 160 in all.
                if (desc.Length > 160) desc = desc.Substring(0, 159) + "…";
                if (desc.Length > 0) lines.Add("  " + desc);
                var parts = new List<string>();
                if (type.TuningChanges > 0) parts.Add($"{type.TuningChanges} number{(type.TuningChanges == 1 ? "" : "s")}");
                if (type.LuaFiles > 0) parts.Add($"{type.LuaFiles} script{(type.LuaFiles == 1 ? "" : "s")}");
                if (type.JsonFiles > 0) parts.Add($"{type.JsonFiles} data file{(type.JsonFiles == 1 ? "" : "s")}");
                if (type.SpriteFiles > 0) parts.Add($"{type.SpriteFiles} image{(type.SpriteFiles == 1 ? "" : "s")}");
                if (type.Removed > 0) parts.Add($"{type.Removed} removed");
                if (parts.Count > 0) lines.Add("  Changes: " + string.Join(", ", parts));
            }
            else lines.Add(head);
            if (game.GameTypeHasScripts) lines.Add("  scripts: it has its own (the server runs them)");
            if (game.GameTypeHasArt) lines.Add("  art: its own images (you're asked before they show)");
            lines.Add(actions.HasGameType(game.GameTypeHashPrefix) ? "  In your game types: nothing to download" : "  Download: " + Size(game.GameTypeArchiveBytes));
            return lines;
        }

        /// <summary>
        /// Under 1 MiB shows whole KB, rounded down, at least 1: 500 bytes gives "1 KB", 5000 gives
        /// "4 KB". From 1 MiB on, MB with one decimal: 1572864 gives "1.5 MB".
        /// </summary>
        static string Size(uint bytes)
            => bytes < 1024 * 1024 ? $"{Math.Max(1u, bytes / 1024)} KB" : $"{(float)bytes / (1024 * 1024):0.0} MB";

        /// <summary>The selected (or hovered) game's type for the report button: its content hash from the catalogue, otherwise
        /// from the hash prefix the server advertised. False for a LAN game, a game on a player's PC, a standard game, or
        /// nothing shown.</summary>
        bool ReportTarget(out Hash32 hash, out string name)
        {
            hash = default;
            name = null;
            string shown = selected ?? hovered;
            // Only server-run games with a custom type qualify.
            if (shown == null || !TryGet(shown, out Row row) || row.IsLan || row.Room.Hosted || row.Room.GameTypeHashPrefix == 0) return false;
            name = row.Room.GameTypeName;
            hash = actions.TryGetGameTypeInfo(row.Room.GameTypeHashPrefix, out GameTypeInfo info)
                ? info.GameType.ContentHash
                : Hash32.FromPrefix(row.Room.GameTypeHashPrefix);
            // A zero hash means nothing to report, so the button stays off.
            return !hash.IsZero;
        }

        void ReportShown()
        {
            // The check is run again at click time, so a stale button does nothing.
            if (ReportTarget(out Hash32 hash, out string name)) actions.ReportGameType(hash, name);
        }

        /// <summary>Who is running the game: the server, one of its players' PCs, or this machine's LAN.</summary>
        static string WhereOf(in Row row)
            => row.IsLan ? "your network, " + row.Lan.Address
            : !row.Room.Hosted ? "the server"
            : "a player's PC (the server connects you, no port forwarding)";

        /// <summary>The first thing stopping a Join on the selected game, or null when the button is live.</summary>
        string WhyNot(bool asSpectator)
        {
            // The order fixes which reason the tooltip shows: LAN games check WhyNotHop, server
            // games WhyNotBrowse, and both end with DirectoryModel.CanJoin for the room's own
            // rules.
            if (selected == null || !TryGet(selected, out Row row)) return "Select a game first.";
            string gate;
            if (row.IsLan)
            {
                if ((gate = actions.WhyNotHop()) != null) return gate;
                if (!row.Lan.Compatible) return "That game runs another version of CyleMex.";
                if (!DirectoryModel.CanJoin(row.Room, asSpectator, out gate)) return gate;
                return null;
            }
            if ((gate = actions.WhyNotBrowse()) != null) return gate;
            if (!DirectoryModel.CanJoin(row.Room, asSpectator, out gate)) return gate;
            return null;
        }

        void Join(bool asSpectator)
        {
            // Join checks WhyNot again, so a double click on a row that can't be joined does
            // nothing.
            if (WhyNot(asSpectator) != null || !TryGet(selected, out Row row)) return;
            if (row.IsLan) actions.JoinLan(row.Lan.EndPoint, password.text, asSpectator);
            else actions.JoinGame(row.Room.RoomId, password.text, asSpectator);
        }

        /// <summary>
        /// An unknown match type shows as "?" instead of throwing.
        /// </summary>
        static string ModeName(in RoomSummary game) => (MatchType)game.MatchType switch
        {
            MatchType.Rounds => "Rounds", MatchType.Stock => "Stock", MatchType.Deathmatch => "Deathmatch",
            MatchType.Custom => !string.IsNullOrEmpty(game.ModeName) ? game.ModeName : "Custom mode", _ => "?",
        };

        static string StatusOf(in RoomSummary game) => game.Phase switch
        {
            RoomPhase.StartCountdown => "Starting",
            RoomPhase.InGame => "In a match",
            _ => game.Players >= game.MaxPlayers ? "Full" : !game.HasPassword ? "Open" : "Password",
        };
    }
}
