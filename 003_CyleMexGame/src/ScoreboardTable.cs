/*
 * Builds a standings table under a RectTransform from Match data. Groups keeps non-spectator
 * players, groups them by team with the team score, and sorts teams by score and players by kills
 * and then damage. Build draws a header, a tinted band per team and a row per player at fixed
 * column fractions of the width. Refresh rebuilds only when the ScoreStamp reports movement or the
 * root is empty, and HeightFor gives the same capped height without building anything. Hovering a
 * damage number opens a breakdown under the popups transform, and hovered lets a rebuild reopen
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>The standings of a match: a band per team with its score, then its players with their
    /// class, kills, deaths and damage, best first. Pointing at a damage number opens its breakdown.
    /// Shared by the held scoreboard and the victory screen; rebuilt whenever the numbers move.</summary>
    public sealed class ScoreboardTable
    {
        /// <summary>
        /// Fixed heights for the header, team bands and rows; MinRowH is the floor when rows shrink
        /// to fit maxHeight.
        /// </summary>
        const float HeaderH = 30f, TeamH = 34f, RowH = 34f, MinRowH = 22f;
        // Column starts as fractions of the width: player, class, kills, deaths, damage, taken.
        static readonly float[] Columns = { 0.02f, 0.36f, 0.58f, 0.68f, 0.78f, 0.90f };

        readonly Match match;
        readonly ContentDatabase content;
        readonly AssetService assets;
        readonly int localPlayerId;
        /// <summary>
        /// Parent for the damage breakdown popup. When it is null, no breakdown is ever shown.
        /// </summary>
        readonly RectTransform popups;
        readonly float width, maxHeight;
        readonly ScoreStamp stamp = new ScoreStamp();
        /// <summary>
        /// The one open breakdown popup, or null.
        /// </summary>
        RectTransform breakdown;

        public RectTransform Root { get; }
        public float Height { get; private set; }

        /// <summary>
        /// Private: Create is the way in, and it builds the table right away.
        /// </summary>
        ScoreboardTable(RectTransform root, float width, float maxHeight, Match match, ContentDatabase content,
            AssetService assets, int localPlayerId, RectTransform popups)
        {
            Root = root;
            this.width = width;
            this.maxHeight = maxHeight;
            this.match = match;
            this.content = content;
            this.assets = assets;
            this.localPlayerId = localPlayerId;
            this.popups = popups;
        }

        public static ScoreboardTable Create(Transform parent, float width, float maxHeight, Match match,
            ContentDatabase content, AssetService assets, int localPlayerId, RectTransform popups)
        {
            var root = UIFactory.Rect("ScoreboardTable", parent);
            var table = new ScoreboardTable(root, width, maxHeight, match, content, assets, localPlayerId, popups);
            // The new root has no children, so this first Refresh always builds.
            table.Refresh();
            return table;
        }

        /// <summary>How tall the table of this match is, never more than max.</summary>
        public static float HeightFor(Match match, ContentDatabase content, float max)
        {
            var groups = Groups(match, content);
            // For example, 2 teams and 5 players give 30 + 2 × 34 + 5 × 34 = 268, capped at max.
            // Build ends up with the same Height, because shrunk rows only happen when this sum
            // exceeds max.
            float full = HeaderH + groups.Count * TeamH + groups.Sum(g => g.Players.Count) * RowH;
            return Mathf.Min(full, max);
        }

        /// <summary>Rebuilds the rows when a score, a stat or a seat moved.</summary>
        public void Refresh()
        {
            // A table that already has rows is kept when the stamp shows nothing moved; an empty
            // root always builds.
            if (!stamp.Moved(match, true) && Root.childCount > 0) return;
            for (int i = Root.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(Root.GetChild(i).gameObject);
            // The popup lives under popups, not Root, so it is closed separately. Hovered is kept,
            // so Row can reopen it on the new number.
            CloseBreakdown();
            Build();
        }

        sealed class Group
        {
            public Team Team;
            public float Score;
            public List<MatchPlayer> Players;
        }

        static List<Group> Groups(Match match, ContentDatabase content)
        {
            if (match == null) return new List<Group>();
            // Spectators are dropped. Players without stats count as 0 kills and 0 damage. Teams
            // tied on score are ordered by their Team value ascending.
            return match.Players.Where(p => !p.IsSpectator(content))
                .GroupBy(p => p.Team)
                .Select(g => new Group
                {
                    Team = g.Key,
                    Score = match.ScoreOf(g.Key),
                    Players = g.OrderByDescending(p => match.Stats.Of(p.PlayerId)?.Kills ?? 0)
                               .ThenByDescending(p => match.Stats.Of(p.PlayerId)?.Damage ?? 0f).ToList(),
                })
                .OrderByDescending(g => g.Score).ThenBy(g => g.Team).ToList();
        }

        void Build()
        {
            var groups = Groups(match, content);
            int rows = groups.Sum(g => g.Players.Count);
            float full = HeaderH + groups.Count * TeamH + rows * RowH;
            // Too many rows for the ceiling: the player rows give up height first.
            float rowH = full <= maxHeight || rows == 0 ? RowH
                : Mathf.Max(MinRowH, (maxHeight - HeaderH - groups.Count * TeamH) / rows);
            // Example: maxHeight 300, 2 teams, 10 players. The full height is 30 + 68 + 340 = 438,
            // so rowH = max(22, 202 / 10 = 20.2) = 22 and Height = min(300, 318) = 300.
            Height = Mathf.Min(maxHeight, HeaderH + groups.Count * TeamH + rows * rowH);

            float y = 0;
            var header = UIFactory.Place(UIFactory.Rect("Header", Root), new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(width, HeaderH));
            string[] titles = { "PLAYER", "CLASS", "KILLS", "DEATHS", "DAMAGE", "TAKEN" };
            // Header cells take their titles as object names.
            for (int c = 0; c < titles.Length; c++) Cell(header, titles[c], titles[c], c, 15, UITheme.Faint);
            y -= HeaderH;

            foreach (var g in groups)
            {
                // The band is 4 shorter than TeamH, which leaves a gap, and ignores raycasts so
                // the pointer passes through.
                var band = UITheme.RoundedImage("Team_" + g.Team, Root, UITheme.WithAlpha(TeamColors.Accent(g.Team), 0.35f), 4f);
                band.raycastTarget = false;
                UIFactory.Place(band.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, y), new Vector2(width, TeamH - 4));
                Cell(band.rectTransform, "Name", g.Team.ToString().ToUpperInvariant() + " TEAM", 0, 18, UITheme.Bright);
                // The score shows at most one decimal: 12 shows as "12", 7.5 as "7.5".
                Cell(band.rectTransform, "Score", "SCORE " + g.Score.ToString("0.#", CultureInfo.InvariantCulture), 4, 18, UITheme.Bright);
                y -= TeamH;
                foreach (var p in g.Players)
                {
                    // A row that would pass Height (with half a pixel of slack) ends the whole
                    // build, so any later team bands are not drawn either. In the example above,
                    // the rows at 98 + 22k stop once 120 + 22k exceeds 300.5.
                    if (-y + rowH > Height + 0.5f) return;
                    Row(p, g, y, rowH);
                    y -= rowH;
                }
            }
        }

        void Row(MatchPlayer p, Group team, float y, float rowH)
        {
            bool me = p.PlayerId == localPlayerId;
            // The local player's row gets an accent tint and an accent-coloured name.
            var row = UIFactory.Image("Player_" + p.PlayerId, Root, me ? UITheme.WithAlpha(UITheme.Accent, 0.18f) : UITheme.WithAlpha(UITheme.Raised, 0.6f));
            row.raycastTarget = false;
            UIFactory.Place(row.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, y), new Vector2(width, rowH - 2));
            var stats = match.Stats.Of(p.PlayerId);
            // Squeezed rows drop to a smaller font.
            int size = rowH < RowH ? 15 : 18;
            string name = SafeText.Clean(string.IsNullOrEmpty(p.Name) ? "Player" : p.Name, false) + (p.IsBot ? "  (bot)" : "");
            Cell(row.rectTransform, "Name", name, 0, size, me ? UITheme.Accent : UITheme.Bright);
            var cls = content?.GetClassJson(p.ClassId ?? "");
            // Shows the class display name, else the raw ClassId, else an empty cell.
            Cell(row.rectTransform, "Class", cls?.displayName ?? p.ClassId ?? "", 1, size, UITheme.Muted);
            Cell(row.rectTransform, "Kills", (stats?.Kills ?? 0).ToString(CultureInfo.InvariantCulture), 2, size, UITheme.Bright);
            Cell(row.rectTransform, "Deaths", (stats?.Deaths ?? 0).ToString(CultureInfo.InvariantCulture), 3, size, UITheme.Bright);
            var damage = Cell(row.rectTransform, "Damage", Number(stats?.Damage ?? 0f), 4, size, UITheme.Cyan);
            Cell(row.rectTransform, "Taken", Number(stats?.DamageTaken ?? 0f), 5, size, UITheme.Muted);
            // The damage number takes the pointer: hovering it opens where it came from.
            damage.raycastTarget = true;
            // Only the damage cell gets pointer handlers; the row beneath ignores raycasts.
            var hover = damage.gameObject.AddComponent<CellHover>();
            // Recording hovered before opening lets the next rebuild find this player again.
            hover.Enter = () => { hovered = p.PlayerId; OpenBreakdown(p, team, damage.rectTransform); };
            hover.Exit = () => { hovered = -1; CloseBreakdown(); };
            // A rebuild keeps the breakdown the pointer had open, on the new number.
            if (p.PlayerId == hovered) OpenBreakdown(p, team, damage.rectTransform);
        }

        /// <summary>The player whose damage number the pointer is on, or -1.</summary>
        int hovered = -1;

        Text Cell(RectTransform parent, string name, string text, int column, int size, Color color)
        {
            // Each cell spans from its column fraction to the next one, or to the full width for
            // the last column, minus a 6 px gap. At width 800, kills spans 464 to 544, so it is 74
            // wide.
            float left = Columns[column] * width;
            float right = column + 1 < Columns.Length ? Columns[column + 1] * width : width;
            var t = UITheme.Label(name, parent, text, size, color, TextAnchor.MiddleLeft, false);
            // Anchored to the left edge and stretched to the parent's full height, so the text is
            // centred vertically in the band or row.
            t.rectTransform.anchorMin = new Vector2(0, 0);
            t.rectTransform.anchorMax = new Vector2(0, 1);
            t.rectTransform.pivot = new Vector2(0, 0.5f);
            t.rectTransform.anchoredPosition = new Vector2(left, 0);
            t.rectTransform.sizeDelta = new Vector2(right - left - 6, 0);
            return t;
        }

        /// <summary>
        /// Rounds to a whole number and groups thousands with commas: 12345.6 becomes "12,346".
        /// </summary>
        static string Number(float value) => Mathf.RoundToInt(value).ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>Where one player's damage stands: dealt against taken, per kill, and its share of the team's.</summary>
        void OpenBreakdown(MatchPlayer p, Group team, RectTransform at)
        {
            // Only one breakdown can be open at a time; opening a new one closes the old first.
            CloseBreakdown();
            if (popups == null) return;
            var stats = match.Stats.Of(p.PlayerId);
            float dealt = stats?.Damage ?? 0f;
            // The team total sums the damage of every player in the group, including this one.
            float teamDealt = team.Players.Sum(m => match.Stats.Of(m.PlayerId)?.Damage ?? 0f);
            var lines = new List<string>
            {
                SafeText.Clean(string.IsNullOrEmpty(p.Name) ? "Player" : p.Name, false),
                "Dealt: " + Number(dealt),
                "Taken: " + Number(stats?.DamageTaken ?? 0f),
                "Per kill: " + (stats != null && stats.Kills > 0 ? Number(dealt / stats.Kills) : "-"),
                "Share of the team's damage: " + (teamDealt > 0f ? Mathf.RoundToInt(100f * dealt / teamDealt) + "%" : "-"),
            };
            var box = UITheme.Box("DamageBreakdown", popups, UITheme.Panel, UITheme.Line, 2f, 6f, true);
            breakdown = box.Root;
            box.Border.raycastTarget = false;
            var text = UITheme.Paragraph("Lines", box.Fill.transform, string.Join("\n", lines), 17, UITheme.Bright);
            UIFactory.Stretch(text.rectTransform, 10f);
            // Hangs under the number, in the popups' own space.
            Vector3 corner = at.TransformPoint(new Vector3(at.rect.xMin, at.rect.yMin, 0));
            // The number's bottom-left corner goes to world space and then into the popups' local
            // space. The popup hangs 4 px below it, 320 wide and 24 + 22 px per line tall.
            Vector3 local = popups.InverseTransformPoint(corner);
            UIFactory.Place(breakdown, new Vector2(0.5f, 0.5f), new Vector2(0, 1), new Vector2(local.x, local.y - 4), new Vector2(320, 24 + lines.Count * 22));
            // Moved to the end of the popups' children so it draws above them.
            breakdown.SetAsLastSibling();
        }

        void CloseBreakdown()
        {
            // Does nothing when no popup is open, so Refresh and Exit may call it freely.
            if (breakdown != null) UnityEngine.Object.Destroy(breakdown.gameObject);
            breakdown = null;
        }

        /// <summary>Pointer enter and exit on one cell.</summary>
        sealed class CellHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            /// <summary>
            /// Set by Row; either may be left null.
            /// </summary>
            public Action Enter, Exit;
            public void OnPointerEnter(PointerEventData e) => Enter?.Invoke();
            public void OnPointerExit(PointerEventData e) => Exit?.Invoke();
        }
    }
}
