/*
 * Builds the room screen from LobbyModel.Room, an IRoomView, and sends every button press and drag
 * to ILobbyActions. Create attaches the component and lays out the fixed text lines and the bottom
 * bar once. Refresh rebuilds the team boxes only when the room object, its Version or the content
 * changed; otherwise it only updates the buttons. Each box carries a RoomDropZone and each row a
 * RoomDragRow, and these call BeginDrag, MoveGhost, Drop and EndDrag. DraggingId carries the
 * dragged member from BeginDrag to Drop.
 */
using System.Collections.Generic;
using System.Linq;
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>The game room: one box per team plus the spectators and the unassigned, each member a row
    /// that can be dragged to another box, and the room's actions along the bottom. Reads the room only
    /// through IRoomView and acts only through ILobbyActions. Built in code.</summary>
    public sealed class RoomPanel : MonoBehaviour
    {
        /// <summary>
        /// Layout in pixels. Rows are 30 tall and sit 34 apart, boxes are 250 wide with 14 between
        /// them, and each box header is 36 tall.
        /// </summary>
        private const float RowH = 30f, BoxW = 250f, BoxGap = 14f, HeaderH = 36f;
        /// <summary>
        /// Colour of the local player's name in its row and in the drag ghost.
        /// </summary>
        private static readonly Color RowText = LobbyStyle.Hex("FFFB6B");

        private LobbyModel model;
        private ILobbyActions actions;
        private ContentDatabase content;
        private AssetService assets;

        private RectTransform boxes;
        private Text title, phase, hostLine, summary, typeLine;
        private Button start, ready, lockTeams, addTeam, settings, leave, cancel, roomArt;
        /// <summary>
        /// The room, version and content last drawn. Refresh compares against them to decide
        /// between a full rebuild and a button-only update.
        /// </summary>
        private IRoomView shown;
        private int shownVersion = -1;
        private ContentDatabase shownContent;
        /// <summary>
        /// Floating copy of the dragged row. It is created in BeginDrag and destroyed in EndDrag,
        /// so it is non-null only while a drag is in progress.
        /// </summary>
        private RectTransform ghost;

        /// <summary>The member being dragged; 0 while nothing is.</summary>
        public int DraggingId { get; private set; }

        /// <summary>Start for the host, Ready for everyone else.</summary>
        public Selectable DefaultButton => shown != null && shown.IsHost ? start : (Selectable)ready;

        public static RoomPanel Create(RectTransform panel, LobbyModel model, ILobbyActions actions, ContentDatabase content, AssetService assets)
        {
            RoomPanel view = panel.gameObject.AddComponent<RoomPanel>();
            view.model = model;
            view.actions = actions;
            view.content = content;
            view.assets = assets;
            // Build only lays out empty texts and the bar, so the panel shows no boxes until the
            // first Refresh.
            view.Build(panel);
            return view;
        }

        /// <summary>The content the room plays: class names come from it.</summary>
        public void SetContent(ContentDatabase db)
        {
            content = db;
            // Refresh sees content differ from shownContent and rebuilds, so class names in the
            // rows follow the new database.
            Refresh();
        }

        private void Build(RectTransform root)
        {
            title = LobbyStyle.Text("Title", root, "", 30, Color.white, TextAnchor.UpperLeft);
            title.rectTransform.Place(new Vector2(0, 1), new Vector2(0, 1), new Vector2(30, -20), new Vector2(700, 40));
            phase = LobbyStyle.Text("Phase", root, "", 22, LobbyStyle.Status, TextAnchor.UpperRight);
            phase.rectTransform.Place(new Vector2(1, 1), new Vector2(1, 1), new Vector2(-30, -24), new Vector2(400, 32));
            summary = LobbyStyle.Text("Summary", root, "", 17, LobbyStyle.Value, TextAnchor.UpperLeft);
            summary.rectTransform.Place(new Vector2(0, 1), new Vector2(0, 1), new Vector2(30, -62), new Vector2(900, 26));
            hostLine = LobbyStyle.Text("HostLine", root, "", 16, Color.white, TextAnchor.UpperLeft);
            hostLine.rectTransform.Place(new Vector2(0, 1), new Vector2(0, 1), new Vector2(30, -88), new Vector2(900, 24));
            typeLine = LobbyStyle.Text("GameType", root, "", 16, Color.white, TextAnchor.UpperLeft);
            typeLine.rectTransform.Place(new Vector2(0, 1), new Vector2(0, 1), new Vector2(30, -112), new Vector2(700, 24));
            // The "Hide art" label is only a placeholder; Refresh relabels the button and hides it
            // unless the game type has art.
            roomArt = LobbyStyle.Button("RoomArt", root, "Hide art", actions.ToggleRoomArt, 15);
            roomArt.transform.Place(new Vector2(0, 1), new Vector2(0, 1), new Vector2(740, -110), new Vector2(130, 26));
            HoverTip.Add(roomArt, () => "Show or hide this game type's own art");

            // The box area fills the panel except 70 at the bottom for the button bar and 146 at
            // the top for the title and info lines.
            boxes = UIFactory.Rect("Teams", root);
            boxes.anchorMin = Vector2.zero;
            boxes.anchorMax = Vector2.one;
            boxes.offsetMin = new Vector2(30, 70);
            boxes.offsetMax = new Vector2(-30, -146);

            settings = BarButton(root, "Settings", "Settings", actions.OpenSettings, 0);
            addTeam = BarButton(root, "AddTeam", "Add Team", actions.AddTeam, 1);
            // Lock and Ready read shown at click time and send the opposite of its current state,
            // so one button toggles both ways.
            lockTeams = BarButton(root, "LockTeams", "Lock Teams", () => actions.LockTeams(!shown.TeamsLocked), 2);
            ready = BarButton(root, "Ready", "Ready", () => actions.SetReady(!(shown.Local?.Ready ?? false)), 3);
            // Start and Cancel share column 4; RefreshButtons shows exactly one of them, depending
            // on CountingDown.
            start = BarButton(root, "Start", "Start", actions.StartMatch, 4);
            cancel = BarButton(root, "CancelCountdown", "Cancel", actions.CancelCountdown, 4);
            leave = BarButton(root, "Leave", "Leave Game", actions.LeaveRoom, 5);
            // Each WhyNot... call returns a reason string, or null when the action is allowed. A
            // null reason falls back to a plain description of the button.
            HoverTip.Add(settings, () => shown?.WhyNotEditSettings() ?? "The game's mode, map and rules");
            HoverTip.Add(addTeam, () => shown?.WhyNotAddTeam() ?? "Another team box");
            HoverTip.Add(lockTeams, () => shown?.WhyNotLock() ?? "Stop players from changing teams");
            HoverTip.Add(ready, () => shown?.WhyNotReady() ?? "Tell the host you are ready");
            HoverTip.Add(start, () => shown?.WhyNotStart() ?? "Start the match");
        }

        /// <summary>
        /// Bar columns start at x = 30 + 150 × column and are 140 wide, 20 above the bottom edge.
        /// For example, column 5 spans 780 to 920.
        /// </summary>
        private static Button BarButton(RectTransform root, string name, string label, System.Action onClick, int column)
        {
            var b = LobbyStyle.Button(name, root, label, onClick, 18);
            b.transform.Place(new Vector2(0, 0), new Vector2(0, 0), new Vector2(30 + column * 150, 20), new Vector2(140, 36));
            return b;
        }

        /// <summary>Redraws when the room, its version or the content changed.</summary>
        public void Refresh()
        {
            var room = model.Room;
            // Without a room the boxes are cleared and shown is reset, so the next room always
            // gets a full rebuild.
            if (room == null) { Clear(); shown = null; return; }
            // Unchanged room, version and content: the existing box and row objects are kept and
            // only the button states are updated.
            if (room == shown && room.Version == shownVersion && content == shownContent) { RefreshButtons(); return; }
            shown = room;
            shownVersion = room.Version;
            shownContent = content;

            SafeText.Set(title, string.IsNullOrEmpty(room.Settings.Name) ? "Game room" : room.Settings.Name);
            SafeText.Set(phase, room.PhaseLabel);
            SafeText.Set(hostLine, room.HostLine);
            SafeText.Set(summary, room.Settings.Summary(ArenaName(room.Settings.ArenaId)));
            var type = actions.RoomType;
            typeLine.gameObject.SetActive(type != null);
            // Game type line: only shown when actions.RoomType is set.
            if (type != null) LobbyStyle.TypeName(typeLine, "Game type: " + type.Label, type.HasScripts, type.HasArt);
            roomArt.gameObject.SetActive(type != null && type.HasArt);
            if (type != null) LobbyStyle.SetLabel(roomArt, type.ArtShown ? "Hide art" : "Show art");

            Clear();
            int column = 0;
            float top = 0;
            float tallest = 0;
            // Boxes per line come from floor((width + 14) / 264), with at least 1. For example,
            // width 1000 gives 1014 / 264 = 3.84, so 3 boxes fit.
            int perRow = Mathf.Max(1, Mathf.FloorToInt((boxes.rect.width + BoxGap) / (BoxW + BoxGap)));
            // Every active team gets a box, then Spectators if the settings allow them, then
            // Unassigned only if someone is in it. Pool boxes pass a null team.
            var slots = room.ActiveTeams.Select(t => (RoomSlots.Of(t), (Team?)t)).ToList();
            if (room.Settings.AllowSpectators) slots.Add((RoomSlots.Spectators, null));
            if (room.Members.Any(m => m.Slot == RoomSlots.Unassigned)) slots.Add((RoomSlots.Unassigned, null));
            foreach (var (slot, team) in slots)
            {
                // When a line is full, the next one starts below the tallest box drawn so far in
                // that line, plus the gap.
                if (column == perRow) { column = 0; top += tallest + BoxGap; tallest = 0; }
                // Positions grow to the right and downward from the top-left of the box area, so y
                // is negative.
                float h = BuildBox(room, slot, team, new Vector2(column * (BoxW + BoxGap), -top));
                tallest = Mathf.Max(tallest, h);
                column++;
            }
            RefreshButtons();
        }

        private void RefreshButtons()
        {
            var room = shown;
            if (room == null) return;
            // A button is interactable exactly when its WhyNot... returns null.
            settings.interactable = room.WhyNotEditSettings() == null;
            addTeam.interactable = room.WhyNotAddTeam() == null;
            // The lock button exists only for the host of an online room.
            lockTeams.gameObject.SetActive(room.IsOnline && room.IsHost);
            lockTeams.interactable = room.WhyNotLock() == null;
            LobbyStyle.SetLabel(lockTeams, room.TeamsLocked ? "Unlock Teams" : "Lock Teams");
            ready.gameObject.SetActive(room.IsOnline);
            // A ready player can always click to become not ready, even while WhyNotReady gives a
            // reason.
            ready.interactable = (room.Local?.Ready ?? false) || room.WhyNotReady() == null;
            LobbyStyle.SetLabel(ready, room.Local != null && room.Local.Ready ? "Not Ready" : "Ready");
            // Start disappears during the countdown, when Cancel takes its place, and stays
            // disabled once the match has Started.
            start.gameObject.SetActive(room.IsHost && !room.CountingDown);
            start.interactable = !room.Started;
            cancel.gameObject.SetActive(room.IsHost && room.CountingDown);
        }

        private void Clear()
        {
            // Clears every box by iterating backward over the children; the ghost is parented to
            // the panel, so it survives this.
            for (int i = boxes.childCount - 1; i >= 0; i--) Destroy(boxes.GetChild(i).gameObject);
        }

        private float BuildBox(IRoomView room, int slot, Team? team, Vector2 at)
        {
            var members = room.InSlot(slot).ToList();
            Color color = team.HasValue ? TeamColors.Accent(team.Value) : LobbyStyle.PoolHeader;
            // An empty box still reserves one row. With 3 members the height is 36 + 3 × 34 + 8 =
            // 146; with none it is 36 + 34 + 8 = 78.
            float height = HeaderH + Mathf.Max(1, members.Count) * (RowH + 4) + 8;
            var box = LobbyStyle.Panel("Slot_" + RoomSlots.Name(slot), boxes, LobbyStyle.Well, true).rectTransform;
            box.Place(new Vector2(0, 1), new Vector2(0, 1), at, new Vector2(BoxW, height));
            // The drop zone is bound to this box's slot, so a drop on it calls Drop with that
            // slot.
            var drop = box.gameObject.AddComponent<RoomDropZone>();
            drop.Panel = this;
            drop.Slot = slot;

            var header = LobbyStyle.Panel("Header", box, UITheme.WithAlpha(color, 0.85f), false).rectTransform;
            header.Place(new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(BoxW, HeaderH));
            LobbyStyle.Text("Name", header, RoomSlots.Name(slot) + " (" + members.Count + ")", 18, Color.white)
                .rectTransform.Place(new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(8, 0), new Vector2(140, 30));

            // Join for yourself, a bot for a team, and X to drop a team the game can do without.
            float right = -4;
            // Header buttons are placed from the right edge leftward; right moves past each placed
            // button's width plus 4. The remove X is only shown to the host, and only when the
            // team may be removed.
            if (team.HasValue && room.WhyNotRemoveTeam(team.Value) == null && room.IsHost)
            {
                // The team is copied into a local so the click lambda captures a plain Team.
                var t = team.Value;
                var x = LobbyStyle.CloseX("RemoveTeam", header, () => actions.RemoveTeam(t), Color.white, 20);
                x.transform.Place(new Vector2(1, 0.5f), new Vector2(1, 0.5f), new Vector2(right, 0), new Vector2(24, 24));
                right -= 28;
            }
            // Host only: +Bot appears on every team box and is greyed out when WhyNotAddBot gives
            // a reason.
            if (team.HasValue && room.IsHost)
            {
                var t = team.Value;
                var bot = LobbyStyle.Button("AddBot", header, "+Bot", () => actions.AddBot(t), 14);
                bot.transform.Place(new Vector2(1, 0.5f), new Vector2(1, 0.5f), new Vector2(right, 0), new Vector2(50, 26));
                bot.interactable = room.WhyNotAddBot(t) == null;
                right -= 54;
            }
            // Join is shown to anyone, on team and pool boxes alike, whenever WhyNotJoin allows
            // it.
            if (room.WhyNotJoin(slot) == null)
            {
                var join = LobbyStyle.Button("Join", header, "Join", () => actions.JoinSlot(slot), 14);
                join.transform.Place(new Vector2(1, 0.5f), new Vector2(1, 0.5f), new Vector2(right, 0), new Vector2(46, 26));
            }

            // Row i sits at -(36 + 4 + 34i); for example, the third row (i = 2) is at -108.
            for (int i = 0; i < members.Count; i++)
                BuildRow(room, box, members[i], -(HeaderH + 4 + i * (RowH + 4)));
            return height;
        }

        private void BuildRow(IRoomView room, RectTransform box, RoomMember m, float y)
        {
            // Whether this row is the local player is decided by reference equality with
            // room.Local.
            bool me = m == room.Local;
            var row = LobbyStyle.Panel("Member_" + m.Id, box, m.Ready ? LobbyStyle.Ready : LobbyStyle.Row, true).rectTransform;
            row.Place(new Vector2(0, 1), new Vector2(0, 1), new Vector2(4, y), new Vector2(BoxW - 8, RowH));
            var drag = row.gameObject.AddComponent<RoomDragRow>();
            drag.Panel = this;
            drag.MemberId = m.Id;
            drag.Label = m.Name;

            // A star marks the host, and bots show their skill in brackets.
            string name = (m.IsHost ? "★ " : "") + m.Name + (m.IsBot && m.Skill != null ? " (" + m.Skill + ")" : "");
            var label = LobbyStyle.Text("Name", row, name, 16, me ? RowText : Color.white);
            label.rectTransform.Place(new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(6, 0), new Vector2(120, RowH));
            // The hover tip captures m, so it shows this member's note as it was at build time.
            if (!string.IsNullOrEmpty(m.ContentNote)) HoverTip.Add(label, () => m.ContentNote);

            float x = -2;
            // The host may remove anyone, and any member may remove themselves, as long as
            // WhyNotRemove allows it.
            if (room.WhyNotRemove(m.Id) == null && (room.IsHost || me))
            {
                var remove = LobbyStyle.CloseX("Remove", row, () => actions.RemoveMember(m.Id), LobbyStyle.Danger, 18);
                remove.transform.Place(new Vector2(1, 0.5f), new Vector2(1, 0.5f), new Vector2(x, 0), new Vector2(22, 22));
                x -= 24;
            }
            // The skill button only appears for the host of an offline room. Its label is the
            // first letter of Skill, and each click asks for the next skill.
            if (m.IsBot && room.IsHost && !room.IsOnline)
            {
                var skill = LobbyStyle.Button("Skill", row, m.Skill.Substring(0, 1), () => actions.CycleBotSkill(m.Id), 13);
                skill.transform.Place(new Vector2(1, 0.5f), new Vector2(1, 0.5f), new Vector2(x, 0), new Vector2(24, 24));
                HoverTip.Add(skill, () => "Bot skill: " + m.Skill + ". Click for the next");
                x -= 26;
            }
            // Members on a team and the local player get a class button. Its label is the class
            // display name, else the raw ClassId, else "Pick class". It is clickable for yourself,
            // or for bots when you are host.
            if (m.OnTeam || me)
            {
                var cls = content?.GetClassJson(m.ClassId ?? "");
                var pick = LobbyStyle.Button("Class", row, cls?.displayName ?? (string.IsNullOrEmpty(m.ClassId) ? "Pick class" : m.ClassId), () => actions.PickClass(m.Id), 13);
                pick.transform.Place(new Vector2(1, 0.5f), new Vector2(1, 0.5f), new Vector2(x, 0), new Vector2(84, 24));
                pick.interactable = room.WhyNotPickClass(m.Id) == null && (me || (m.IsBot && room.IsHost));
            }
        }

        private string ArenaName(string id)
        {
            // Falls back to the raw id when there is no content, no arena with that id, or no
            // display name.
            var arena = content?.Arenas.Get(id);
            return string.IsNullOrEmpty(arena?.displayName) ? id : arena.displayName;
        }

        public void BeginDrag(RoomDragRow row, PointerEventData e)
        {
            // The host may drag anyone, and others only themselves. Otherwise DraggingId stays 0
            // and no ghost appears, so a later Drop does nothing.
            if (shown == null || !(shown.IsHost || row.MemberId == shown.Local?.Id)) return;
            DraggingId = row.MemberId;
            // The ghost is parented to the panel itself rather than the box area, and added last,
            // so it draws over the boxes.
            ghost = LobbyStyle.Panel("DragGhost", transform, LobbyStyle.RowHover, false).rectTransform;
            ghost.sizeDelta = new Vector2(BoxW - 8, RowH);
            UIFactory.Stretch(LobbyStyle.Text("Name", ghost, row.Label, 16, RowText).rectTransform, 6f);
            MoveGhost(e);
        }

        public void MoveGhost(PointerEventData e)
        {
            if (ghost == null) return;
            // Converts the pointer's screen position into the panel's local space. It passes no
            // camera, which fits a screen-space overlay canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform, e.position, null, out var p);
            ghost.anchorMin = ghost.anchorMax = new Vector2(0.5f, 0.5f);
            ghost.anchoredPosition = p;
        }

        /// <summary>Drop runs before EndDrag, so the move is already asked for when the ghost goes.</summary>
        public void EndDrag()
        {
            // Runs whether or not a drop happened, so a drag released outside any box just ends.
            if (ghost != null) Destroy(ghost.gameObject);
            ghost = null;
            DraggingId = 0;
        }

        public void Drop(int slot)
        {
            int id = DraggingId;
            // DraggingId is cleared before acting, so a second Drop for the same drag does
            // nothing.
            DraggingId = 0;
            if (id == 0 || shown == null) return;
            // Your own row moves through JoinSlot; any other member moves through MoveMember.
            if (shown.Local != null && id == shown.Local.Id) actions.JoinSlot(slot);
            else actions.MoveMember(id, slot);
        }
    }
}
