/*
 * Builds and runs the end-of-match screen. For() creates the screen and stores the menu, match and
 * content that Build later reads, so it must come first. Build lays out one card from top to
 * bottom: a result banner with a title and subtitle, the final standings in a clipped viewport,
 * and the menu's buttons along the bottom edge. After that, Update refreshes the scoreboard every
 * frame. The subtitle is rewritten only when the match's stats version changes, at which point it
 * appends the current MVP line to the base text.
 */
using System.Globalization;
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>The end-of-match screen. A banner in the winning team's colour names the result and, once
    /// there is one, the match's MVP. The final standings sit beneath it, and the menu's options run along
    /// the bottom.</summary>
    public sealed class VictoryScreen : MenuScreen
    {
        private const float Width = 1240f;
        private const float Inset = 40f;
        private const float BannerHeight = 150f;
        private const float ButtonHeight = 64f;

        private MenuDef menu;
        private Match match;
        private ContentDatabase content;
        private AssetService assets;
        private int localPlayerId;
        private ScoreboardTable table;
        private Text subtitle;
        /// <summary>
        /// -1 means no stats version has been shown yet, so the RefreshSubtitle call at the end of
        /// Build writes the MVP line straight away.
        /// </summary>
        private int subtitleStats = -1;
        private string subtitleBase;

        public static VictoryScreen For(MenuDef menu, Match match, ContentDatabase content,
            AssetService assets = null, int localPlayerId = 0)
        {
            var screen = MenuHost.Create<VictoryScreen>(menu.Id);
            screen.Id = menu.Id;
            screen.menu = menu;
            screen.match = match;
            screen.content = content;
            screen.assets = assets;
            screen.localPlayerId = localPlayerId;
            return screen;
        }

        public override void Build()
        {
            Team winner = match.WinTeam;
            bool coop = ModeTexts.IsCoop(match);
            // In co-op the banner is gold for a win and dark grey for a loss. Otherwise it takes
            // the winning team's accent colour.
            Color banner = coop ? (ModeTexts.CoopWon(match) ? new Color(0.95f, 0.76f, 0.25f) : new Color(0.22f, 0.20f, 0.24f)) : TeamColors.Accent(winner);
            // Rec. 709 luminance: a banner lighter than 0.6 gets dark ink and no outline. The
            // co-op gold gives 0.202 + 0.544 + 0.018 ≈ 0.76, so it gets Ink. The loss grey gives ≈
            // 0.21, so it gets white.
            bool darkBanner = 0.2126f * banner.r + 0.7152f * banner.g + 0.0722f * banner.b > 0.6f;
            Color bannerInk = darkBanner ? UITheme.Ink : Color.white;

            var buttons = MenuScript.Items(menu);
            // The card's fixed parts take 244 plus 94 for the button row plus 24 of padding, which
            // is 362. That leaves the scoreboard at most 1040 − 362 = 678 pixels. Without buttons
            // the card's fixed part is 268 and the limit is 772.
            float hintHeight = buttons.Count > 0 ? (96f - 2f) : 0f;
            float cardHeight = 244f + hintHeight + 24f;
            float boardMax = 1040f - cardHeight;
            float boardH = ScoreboardTable.HeightFor(match, content, boardMax);
            float height = cardHeight + boardH;

            var card = Card(new Vector2(Width, height));
            var fill = card.Fill.transform;

            // The verdict's banner: the winner's colour spanning the card, the result on it.
            var band = UITheme.RoundedImage("Banner", fill, banner, 5f);
            band.raycastTarget = false;
            UIFactory.Place(band.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                Vector2.zero, new Vector2(1234f, BannerHeight));

            string teamName = winner.ToString().ToUpperInvariant() + " TEAM";
            // The menu's title template has {team} replaced by the winner's enum name plus "
            // TEAM". With the default template, a winner named X reads "X TEAM WINS!".
            string title = coop ? ModeTexts.CoopTitle(match, content).ToUpperInvariant() : (menu.Json.title ?? "{team} wins!").Replace("{team}", teamName).ToUpperInvariant();
            var heading = UITheme.Label("Title", band.transform, title, 58, bannerInk, TextAnchor.MiddleCenter, !darkBanner);
            UIFactory.Place(heading.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -22f), new Vector2(1200f, 72f));

            // The base text is kept apart so each refresh rebuilds the subtitle from it, rather
            // than appending another MVP line to the old one.
            subtitleBase = menu.Json.subtitle ?? MatchSummary();
            subtitle = UITheme.Label("Subtitle", band.transform, subtitleBase, 22, UITheme.WithAlpha(bannerInk, darkBanner ? 0.85f : 0.9f),
                TextAnchor.MiddleCenter, !darkBanner);
            UIFactory.Place(subtitle.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -94f), new Vector2(1200f, 32f));
            RefreshSubtitle();

            UIFactory.Place(UITheme.Label("Standings", fill, "FINAL STANDINGS", UITheme.SmallSize, UITheme.Muted,
                TextAnchor.MiddleLeft, false).rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(Inset, -172f), new Vector2(300f, 26f));
            UIFactory.Place(UITheme.Label("Hint", fill, "Point at a damage number to see where it came from", 15,
                UITheme.Faint, TextAnchor.MiddleRight, false).rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-Inset, -172f), new Vector2(600f, 26f));

            // The scoreboard fills the card, clipped to a window when there are too many rows to fit.
            var viewport = UIFactory.Rect("Viewport", fill);
            // The viewport starts 202 pixels below the card top. It is 12 pixels taller than the
            // board, which leaves room for the table's 6-pixel top offset.
            UIFactory.Place(viewport, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -(202f)), new Vector2(1160f, boardH + 12f));
            viewport.gameObject.AddComponent<RectMask2D>();
            // The popups belong to the screen, not to the clipped window.
            var popups = UIFactory.Stretch(UIFactory.Rect("Popups", Root));
            table = ScoreboardTable.Create(viewport, 1160f, boardMax, match, content, assets, localPlayerId, popups);
            UIFactory.Place(table.Root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -(6f)), new Vector2(1160f, table.Height));

            // Any further options sit on one line beneath, splitting the card width between them.
            const float gap = 16f;
            // The card width minus 40 on each side and the gaps, split evenly between the buttons.
            // With two buttons, (1240 − 80 − 16) / 2 = 572.
            float buttonWidth = buttons.Count > 0 ? (Width - 2f * 40f - gap * (buttons.Count - 1)) / buttons.Count : 0f;
            for (int i = 0; i < buttons.Count; i++)
            {
                var item = buttons[i];
                // item is declared inside the loop, so each closure captures its own entry and
                // each button clicks its own id.
                var button = MenuButton.Create(item.id, fill, item.label ?? item.id,
                    () => MenuScript.Click(menu, item.id), MenuScript.Style(item.style),
                    24, KeyLabels.Expand(item.hint, false));
                UIFactory.Place(button.Rect, new Vector2(0f, 0f), new Vector2(0f, 0f),
                    new Vector2(40f + i * (buttonWidth + gap), 26f), new Vector2(buttonWidth, ButtonHeight));
                // The first button gets focus for keyboard and gamepad navigation.
                if (i == 0) DefaultSelection = button;
            }

            if (!string.IsNullOrEmpty(menu.Json.footer)) Footer(menu.Json.footer);
        }

        protected override void Update()
        {
            base.Update();
            // table is only set by Build, so the null check skips refreshing until the screen has
            // been built.
            table?.Refresh();
            RefreshSubtitle();
        }

        /// The line under the title names the match's MVP whenever the stats change — the most kills, damage
        /// as the tiebreak — as "MVP NAME: N kills, N damage". Spectators don't count, a player with neither
        /// a kill nor a point of damage is no candidate, and a match of fewer than two players has none.
        private void RefreshSubtitle()
        {
            // Before Build, subtitle is null. Once built, an unchanged stats version means there
            // is nothing new to show.
            if (subtitle == null || match.Stats.Version == subtitleStats) return;
            subtitleStats = match.Stats.Version;
            string mvp = Mvp();
            subtitle.text = mvp == null ? subtitleBase : subtitleBase + "     ·     " + mvp;
        }

        private string Mvp()
        {
            MatchPlayer best = null;
            PlayerStats bestStats = null;
            int fought = 0;
            foreach (var player in match.Players)
            {
                if (player.IsSpectator(content)) continue;
                // Every non-spectator counts toward the two-player minimum, even one with no stats
                // or no score.
                fought++;
                var stats = match.Stats.Of(player.PlayerId);
                if (stats == null || (stats.Kills == 0 && stats.Damage < 1f)) continue;
                // More kills wins outright, and with equal kills the higher damage wins. If both
                // are equal, the earlier player in match.Players keeps the title.
                if (bestStats == null || stats.Kills > bestStats.Kills ||
                    (stats.Kills == bestStats.Kills && stats.Damage > bestStats.Damage))
                {
                    best = player;
                    bestStats = stats;
                }
            }
            if (best == null || fought < 2) return null;
            // An empty name is shown as "Player".
            string name = SafeText.Clean(string.IsNullOrEmpty(best.Name) ? "Player" : best.Name, false);
            // For example, 1 kill and 1234.6 damage gives "MVP NAME: 1 kill, 1,235 damage". The
            // damage is rounded and grouped with invariant-culture commas.
            return "MVP " + name + ": "
                + UITheme.Plural(bestStats.Kills, "kill", "kills") + ", "
                + Mathf.RoundToInt(bestStats.Damage).ToString("N0", CultureInfo.InvariantCulture) + " damage";
        }

        /// <summary>
        /// Overridden with an empty body, so Cancel has no effect on this screen.
        /// </summary>
        public override void Cancel() { }

        private string MatchSummary()
        {
            return ModeTexts.Summary(match, content);
        }

    }
}
