/*
 * Shows a full-screen fighter picker and reports the chosen class id through a stored callback.
 * Build lists playable combatant classes in menuOrder and records the health and speed ranges of
 * the loaded fighters. When allowed, it adds one non-combatant entry, lays every entry out as a
 * card in a single row with a detail panel below, and previews the starting card. Cards call
 * Preview when they become highlighted, selected or pressed, and Preview rebuilds the detail panel
 * from the class JSON and its HUD. Clicks, submit, Enter and the digit keys all end in Pick. A
 * factory must set content, assets and title before Build runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Scripting;
using Color = UnityEngine.Color;

namespace CyleMex.Game
{
    // A full-screen picker of playable fighters: a row of cards, one per class, over
    // a detail panel for the previewed one. Picking one - with a click, Enter, or 1-9 -
    // hands the class id to the caller. The Spectator joins the row when the caller
    // lets it.
    public sealed partial class ClassSelectScreen : MenuScreen
    {
        /// <summary>
        /// Card size in canvas units; Build narrows the width when the row would not fit, and uses
        /// 200 instead once there are more than six cards.
        /// </summary>
        private const float CardWidth = 228;
        private const float CardHeight = 300;
        /// <summary>
        /// The same value also sets the stat bar height and the step after each "/" between ability
        /// key caps.
        /// </summary>
        private const float CardGap = 22; // leaves room for the number keycap
        private const float DetailHeight = 430;

        private readonly List<ClassCard> cards = new List<ClassCard>();
        /// <summary>
        /// Caches the IsPlainBox answer for each sprite, false ones included, so each texture is
        /// scanned at most once.
        /// </summary>
        private readonly Dictionary<Sprite, bool> plainBoxes = new Dictionary<Sprite, bool>();
        private ContentDatabase content;
        private AssetService assets;
        private string title, subtitle, footer, initial;
        private bool allowSpectator, pickMode;
        private Color? accent;
        private Action<string> onPick;
        private RectTransform detail;
        /// <summary>
        /// Set by Build from the loaded fighters; StatBar uses them to place each fighter on its
        /// bar. They stay at their earlier values, zero at first, when no fighter loads.
        /// </summary>
        private float minHealth, maxHealth, minSpeed, maxSpeed;
        /// <summary>
        /// Class id that the detail panel shows now; Preview returns early when asked for it again,
        /// and Enter picks it.
        /// </summary>
        private string previewed;
        /// <summary>
        /// Frame of the last Build; Update ignores a confirm press in that same frame.
        /// </summary>
        private int builtFrame;
        private Text footerText;
        /// <summary>
        /// Last KeyLabels.Version seen; when it changes, Update rebuilds the footer and detail
        /// text, which both show key names.
        /// </summary>
        private int keysVersion;

        /// <summary>
        /// Menu-driven variant. Picks go to MenuScript.Click and the screen stays open. With no
        /// initial class the first card starts previewed, and the footer says "play".
        /// </summary>
        public static ClassSelectScreen ForMenu(MenuDef menu, ContentDatabase content, AssetService assets)
        {
            var screen = MenuHost.Create<ClassSelectScreen>(menu.Id);
            screen.Id = menu.Id;
            screen.content = content;
            screen.assets = assets;
            screen.title = menu.Json.title ?? "Choose your fighter";
            screen.subtitle = menu.Json.subtitle;
            screen.footer = menu.Json.footer;
            screen.onPick = id => MenuScript.Click(menu, id);
            return screen;
        }

        /// <summary>
        /// Ad-hoc variant. The screen closes itself before calling pick, so the callback runs once
        /// the screen is already closed. current picks the starting card, and accent tints the
        /// title.
        /// </summary>
        public static ClassSelectScreen ForPick(ContentDatabase content, AssetService assets, string title, string current,
                                                bool allowSpectator, Action<string> pick, string subtitle = null,
                                                Color? accent = null)
        {
            var screen = MenuHost.Create<ClassSelectScreen>("class_pick");
            screen.Id = "class_pick";
            screen.content = content;
            screen.assets = assets;
            screen.title = title;
            screen.subtitle = subtitle;
            screen.accent = accent;
            screen.initial = current;
            screen.allowSpectator = allowSpectator;
            screen.pickMode = true;
            screen.onPick = id =>
            {
                screen.Host.Close(screen);
                pick(id);
            };
            return screen;
        }

        public override void Build()
        {
            builtFrame = Time.frameCount;
            // Only playable combatants get a card; the sort puts them in menuOrder.
            var all = content.Fighters.AllJson
                .Where(c => c.playable && !c.nonCombatant)
                .OrderBy(c => c.menuOrder).ToList();
            // Classes whose fighter fails to load still get a card, but they do not widen the stat
            // ranges.
            var fighters = all.Select(c => content.GetFighter(c.id))
                              .Where(d => d != null).ToList();
            if (fighters.Count > 0)
            {
                minHealth = fighters.Min(d => d.MaxHealth);
                maxHealth = fighters.Max(d => d.MaxHealth);
                minSpeed = fighters.Min(d => d.RunSpeed);
                maxSpeed = fighters.Max(d => d.RunSpeed);
            }
            // The Spectator card is appended after the fighters from its roster entry.
            if (allowSpectator)
            {
                // Only the first playable non-combatant entry is used, whatever its menuOrder.
                var spectator = content.Fighters.AllJson.FirstOrDefault(
                    c => c.playable && c.nonCombatant);
                if (spectator != null) all.Add(spectator);
            }

            UITheme.Title(Root, title.ToUpperInvariant(), 44, accent);
            if (!string.IsNullOrEmpty(subtitle))
                UIFactory.Place(UITheme.Label("Subtitle", Root, subtitle, 22, UITheme.Muted, TextAnchor.MiddleCenter, true).rectTransform,
                                new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -138), new Vector2(1400, 32));

            // A zero width means the root has not been laid out yet; the budget is then unbounded,
            // so cards keep their preferred width.
            var availW = Root.rect.width > 0 ? Root.rect.width - 96 : float.MaxValue;
            // Every card sits in one row. Example: 8 cards on a 1920-wide root give availW 1824
            // and a fit of (1824 - 7*22)/8 = 208.75, so cardW = min(200, 208.75) = 200 and rowW =
            // 1600 + 154 = 1754.
            var perRow = Mathf.Max(1, all.Count);
            var cardW = Mathf.Min(
                all.Count > 6 ? 200f : CardWidth,
                (availW - (perRow - 1) * CardGap) / perRow);
            var rowW = all.Count * cardW + (all.Count - 1) * CardGap;
            var strip = UIFactory.Place(UIFactory.Rect("Cards", Root),
                                        new Vector2(0.5f, 1), new Vector2(0.5f, 1),
                                        new Vector2(0, -196),
                                        new Vector2(rowW, CardHeight));
            for (int index = 0; index < all.Count; index++)
            {
                // Cards are placed left to right by index, and that index is also their quick-pick
                // number.
                var card = ClassCard.Create(strip, all[index], index, cardW, this);
                UIFactory.Place(card.Rect, new Vector2(0, 1), new Vector2(0, 1),
                                new Vector2(index * (cardW + CardGap), 0),
                                new Vector2(cardW, CardHeight));
                cards.Add(card);
            }
            // Shrink the shared name size when the longest one would not fit a card.
            float widest = cards.Count > 0 ? cards.Max(c => c.NameLabel.preferredWidth) : 0;
            if (widest > cardW - 24)
            {
                // Every name gets one size, scaled by the ratio of room to widest name and never
                // under 14. Example: cardW 200 leaves 176; a widest name of 220 gives
                // floor(26*176/220) = 20.
                var nameSize = Mathf.Max(14, Mathf.FloorToInt(
                    ClassCard.NameSize * (cardW - 24f) / widest));
                foreach (var card in cards) card.NameLabel.fontSize = nameSize;
            }

            var detailPanel = UITheme.Box("Detail", Root, UITheme.Panel, null, 3f, 8f, true);
            // Panel width is at least 1100 and at least the card row, but never more than the
            // available width.
            UIFactory.Place(detailPanel.Root, new Vector2(0.5f, 1), new Vector2(0.5f, 1),
                            new Vector2(0, -530), new Vector2(Mathf.Min(Mathf.Max(rowW, 1100), availW), DetailHeight));
            detailPanel.Border.raycastTarget = true;
            // Preview clears and refills this Fill rect, so every detail element hangs under it.
            detail = (RectTransform)detailPanel.Fill.transform;
            // Runs after the cards exist, because the quick-pick range in the footer depends on
            // how many there are.
            footerText = Footer(FooterText());
            keysVersion = KeyLabels.Version;

            // The requested class wins; otherwise the first card is used. Preview also sets
            // previewed, so Enter works before any hover.
            var defaultCard = cards.FirstOrDefault(card => card.ClassId == initial) ?? cards.FirstOrDefault();
            DefaultSelection = defaultCard;
            if (defaultCard != null) Preview(defaultCard.ClassId);
        }

        /// <summary>
        /// Every way of choosing a class ends here; nothing happens when no callback was set.
        /// </summary>
        internal void Pick(string classId) => onPick?.Invoke(classId);

        /// <summary>
        /// A custom footer takes priority, then the gamepad text, then the keyboard text.
        /// Placeholders such as {confirm} are expanded through KeyLabels. Example: 4 cards give
        /// "1-4 quick pick", and 12 cards still give "1-9".
        /// </summary>
        private string FooterText()
        {
            var what = pickMode ? "pick" : "play";
            if (footer != null) return KeyLabels.Expand(footer);
            if (KeyLabels.PadActive) return KeyLabels.Expand(
                "D-pad to preview  ·  {confirm} to " + what + "  ·  {back} to go back");
            return KeyLabels.Expand(
                $"Hover to preview  ·  Click or {{confirm}} to {what}  ·  1-{Mathf.Min(cards.Count, 9)} quick pick  ·  {{back}} to go back");
        }

        protected override void Update()
        {
            // Input is handled only while this screen is the host's current one, so a screen
            // stacked above it gets the keys.
            if (Host == null || Host.Current != (MenuScreen)this) return;
            base.Update();
            if (keysVersion != KeyLabels.Version)
            {
                keysVersion = KeyLabels.Version;
                footerText.text = FooterText();
                // previewed is cleared first so Preview does not return early; the detail panel is
                // then rebuilt with the new key caps.
                var shown = previewed;
                previewed = null;
                if (shown != null) Preview(shown);
            }
            var current = EventSystem.current;
            // Enter picks the previewed card only while nothing is selected, so a
            // selected card's own submit does not choose it twice.
            if ((Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || GamepadInput.ConfirmPressed)
                && Time.frameCount > builtFrame && previewed != null
                && (current == null || current.currentSelectedGameObject == null))
            {
                Pick(previewed);
                return;
            }
            // KeyCode.Alpha1..Alpha9 and Keypad1..Keypad9 are consecutive enum values, so adding
            // the index gives the key for card index+1. Cards past the ninth get no digit.
            for (int index = 0; index < cards.Count && index < 9; index++)
                if (Input.GetKeyDown(KeyCode.Alpha1 + index) || Input.GetKeyDown(KeyCode.Keypad1 + index))
                {
                    Pick(cards[index].ClassId);
                    // Only one pick is handled per frame.
                    return;
                }
        }

        internal void Preview(string classId)
        {
            // Hover, selection and press each trigger a state transition, and this check stops
            // them from rebuilding the same panel again.
            if (classId == previewed) return;
            previewed = classId;
            // Unity's Destroy is deferred to the end of the frame, so the old children still exist
            // while the new ones are added.
            foreach (Transform child in detail) Destroy(child.gameObject);
            foreach (var card in cards) card.Previewed = card.ClassId == classId;
            // The default selection follows the previewed card, and is kept when no card matches.
            DefaultSelection = cards.FirstOrDefault(c => c.ClassId == classId) ?? DefaultSelection;

            var cls = content.GetClassJson(classId);
            // With no class JSON the panel stays empty, while the cards still show this class as
            // previewed.
            if (cls == null) return;
            var color = ClassColor(cls);
            content.Huds.TryGetValue(classId, out var hud);
            var detailW = detail.rect.width;

            var left = UIFactory.Place(UIFactory.Rect("Left", detail),
                                       new Vector2(0, 1), new Vector2(0, 1),
                                       new Vector2(36, -30), new Vector2(DetailHeight, 370));
            UIFactory.Place(UITheme.Label("Name", left, (cls.displayName ?? cls.id).ToUpperInvariant(), 52, color, TextAnchor.UpperLeft, true).rectTransform,
                            new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(DetailHeight, 64));
            UIFactory.Place(UITheme.Label("Tagline", left, cls.tagline ?? "", 22, UITheme.Muted).rectTransform,
                            new Vector2(0, 1), new Vector2(0, 1), new Vector2(2, -68), new Vector2(DetailHeight, 30));

            // Vertical cursor in the left column, under the name and tagline; each StatBar lowers
            // it by 40.
            float y = -124;

            // Meters scale between the weakest and the strongest of the loaded fighters.
            var fighter = content.GetFighter(classId);
            // Bars appear only for combatants with a loaded fighter, and a bar is skipped when all
            // fighters share the value.
            if (!cls.nonCombatant && fighter != null)
            {
                if (maxHealth > minHealth)
                    StatBar(left, "HEALTH", fighter.MaxHealth, minHealth, maxHealth,
                            Mathf.RoundToInt(fighter.MaxHealth).ToString(), color, ref y);
                if (maxSpeed > minSpeed)
                    StatBar(left, "SPEED", fighter.RunSpeed, minSpeed, maxSpeed,
                            fighter.RunSpeed.ToString("0.#"), color, ref y);
            }

            // Abilities come from the class HUD's tooltips.
            if (hud?.abilities is not { Length: > 0 } || hud.tooltips == null || cls.nonCombatant)
            {
                // Without abilities the description takes the whole panel.
                UIFactory.Place(UITheme.Paragraph("About", left, cls.description ?? "", 20,
                                UITheme.WithAlpha(UITheme.Bright, 0.85f)).rectTransform,
                                new Vector2(0, 1), new Vector2(0, 1),
                                new Vector2(2, y - 6), new Vector2(detailW - 110, 200));
                return;
            }
            // Its height uses the room left under the bars. With no bars y = -124 gives 238; with
            // two bars y = -204 gives 158.
            UIFactory.Place(UITheme.Paragraph("About", left, cls.description ?? "", 18,
                            UITheme.Muted).rectTransform,
                            new Vector2(0, 1), new Vector2(0, 1),
                            new Vector2(2, y - 8), new Vector2(DetailHeight, Mathf.Max(0f, 370 + y - 8)));
            var divider = UIFactory.Image("Divider", detail, UITheme.Line);
            divider.raycastTarget = false;
            // A thin vertical rule between the left column and the ability list, which starts at x
            // 536.
            UIFactory.Place(divider.rectTransform, new Vector2(0, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(500, 0), new Vector2(3, 370));

            var list = UIFactory.Place(UIFactory.Rect("Abilities", detail),
                                       new Vector2(0, 1), new Vector2(0, 1),
                                       new Vector2(536, -26), new Vector2(detailW - 536 - 30, 390));
            // Abilities follow the HUD's order; any without a tooltip entry are skipped.
            var rows = hud.abilities.Where(a => hud.tooltips.ContainsKey(a))
                                    .Select(a => AbilityRow(list, hud, a, hud.tooltips[a], list.rect.width)).ToList();
            var filled = rows.Sum(r => r.sizeDelta.y);
            // Spread the rows over the list's height, keeping the gap between 4 and 18.
            var gap = Mathf.Clamp((list.rect.height - filled) / Mathf.Max(1, rows.Count - 1), 4f, 18f);
            float curY = 0;
            foreach (var row in rows)
            {
                row.anchoredPosition = new Vector2(0, -curY);
                curY += row.sizeDelta.y + gap;
            }
        }

        // One labelled value with a bar filled in proportion to where the fighter stands.
        private static void StatBar(RectTransform parent, string label, float value, float min, float max,
                                   string text, Color color, ref float y)
        {
            UIFactory.Place(UITheme.Label(label, parent, label, 17, UITheme.Muted,
                                          TextAnchor.MiddleLeft).rectTransform,
                            new Vector2(0, 1), new Vector2(0, 1), new Vector2(2, y), new Vector2(110, 26));
            var track = UITheme.Box(label + "Bar", parent, UITheme.Sunken, UITheme.Ink, 2f, 5f, false);
            UIFactory.Place(track.Root, new Vector2(0, 1), new Vector2(0, 1),
                            new Vector2(110, y - 2), new Vector2(240, CardGap));
            var fill = UITheme.RoundedImage("Fill", track.Fill.transform, color, 3f);
            fill.raycastTarget = false;
            // The weakest class still shows a fifth of the bar.
            float fraction = max > min ? Mathf.Lerp(0.2f, 1f, Mathf.InverseLerp(min, max, value)) : 1f;
            fill.rectTransform.anchorMin = Vector2.zero;
            fill.rectTransform.anchorMax = new Vector2(Mathf.Max(0.04f, fraction), 1);
            // Zero offsets make the fill span exactly that share of the track's inner width.
            fill.rectTransform.offsetMin = fill.rectTransform.offsetMax = Vector2.zero;
            UIFactory.Place(UITheme.Label("Value", parent, text, 18, UITheme.Bright, TextAnchor.MiddleLeft).rectTransform,
                            new Vector2(0, 1), new Vector2(0, 1), new Vector2(362, y), new Vector2(80, 26));
            y -= 40;
        }

        /// <summary>
        /// Builds one ability row, first at height 64, then resizes it to its wrapped description
        /// so Preview can stack the rows.
        /// </summary>
        private RectTransform AbilityRow(RectTransform list, ClassHudJson hud, string id, HudTooltipJson tip, float width)
        {
            var row = UIFactory.Place(UIFactory.Rect("Ability_" + id, list),
                                      new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(width, 64));
            var ult = id == "ultimate";
            var tokens = KeyCap.KeyTokens(tip.key);
            // When the HUD has no usable art, a text glyph is used instead.
            var art = AbilityIcon(hud, id);  // art that replaces the glyph, when the HUD has one
            var icon = UITheme.Box("Icon", row, UITheme.Sunken, ult ? UITheme.Accent : UITheme.Line, 2f, 6f, false);
            UIFactory.Place(icon.Root, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, -4), new Vector2(60, 60));
            if (art != null)
            {
                var image = UIFactory.Image("Art", icon.Fill.transform, Color.white, art);
                image.preserveAspect = true;
                image.raycastTarget = false;
                UIFactory.Stretch(image.rectTransform, 5);
            }
            else
            {
                // The ultimate shows "ULT", and other abilities show their first key token, or "?"
                // when there is none. Glyphs longer than three characters use a smaller font.
                var glyph = ult ? "ULT" : tokens.Count > 0 ? tokens[0] : "?";
                UIFactory.Stretch(UITheme.Label("Glyph", icon.Fill.transform, glyph,
                                  glyph.Length > 3 ? 14 : 17, ult ? UITheme.Accent : UITheme.Muted,
                                  TextAnchor.MiddleCenter).rectTransform, 0);
            }

            // Title, cooldown and description all start at this x, just right of the 60-wide icon.
            const float textLeft = 76;
            var title = UITheme.Label("Title", row, tip.title ?? id, 24, UITheme.Bright);
            UIFactory.Place(title.rectTransform, new Vector2(0, 1), new Vector2(0, 1),
                            new Vector2(textLeft, -2), new Vector2(400, 30));

            // Keys sit right after the title, every token in its own cap.
            var titleEnd = textLeft + title.preferredWidth;
            var keyBaseline = titleEnd + 12;
            for (int index = 0; index < tokens.Count; index++)
            {
                if (index > 0)
                {
                    UIFactory.Place(UITheme.Label("Or", row, "/", 17, UITheme.Muted, TextAnchor.MiddleCenter).rectTransform,
                                    new Vector2(0, 1), new Vector2(0, 1), new Vector2(keyBaseline, -5), new Vector2(16, 24));
                    // The next cap starts 22 past the slash's left edge.
                    keyBaseline += CardGap;
                }
                var pill = KeyCap.Create(row, tokens[index], 15);
                UIFactory.Place(pill, new Vector2(0, 1), new Vector2(0, 1),
                                new Vector2(keyBaseline, -1), pill.sizeDelta);
                titleEnd = keyBaseline + pill.sizeDelta.x;
                keyBaseline = titleEnd + 6;
            }

            // The cooldown tag follows the keys: accent for the ultimate, cyan otherwise.
            var cooldown = CooldownLabel(tip.cooldown);
            if (!string.IsNullOrEmpty(cooldown))
                UIFactory.Place(UITheme.Label("Cooldown", row, cooldown, 16, tip.cooldown == "ULTIMATE" ? UITheme.Accent : UITheme.Cyan).rectTransform,
                                new Vector2(0, 1), new Vector2(0, 1), new Vector2(titleEnd + 14, -6), new Vector2(200, 24));
            var desc = UITheme.Paragraph("Description", row, MenuCopy(tip.description), 17, UITheme.Muted);
            UIFactory.Place(desc.rectTransform, new Vector2(0, 1), new Vector2(0, 1),
                            new Vector2(textLeft, -32), new Vector2(width - textLeft, 200));
            // Size the row to the wrapped description.
            var descHeight = desc.preferredHeight;
            desc.verticalOverflow = VerticalWrapMode.Truncate;
            desc.rectTransform.sizeDelta = new Vector2(width - textLeft, descHeight + 2);
            // Room for the title line plus the description, and never shorter than the icon.
            // Example: a description 50 tall gives a row 84 tall.
            row.sizeDelta = new Vector2(width, Mathf.Max(64, 34 + descHeight));
            return row;
        }

        // Turns "COOLDOWN:<seconds>" into a short phrase; other text passes through,
        // and nothing comes back when there is none.
        private static string CooldownLabel(string raw)
        {
            // The prefix check ignores case, and the first run of digits and dots is kept.
            // Example: "cooldown: 2.5" gives "2.5s cooldown". "COOLDOWN:" with no number comes
            // back unchanged.
            if (string.IsNullOrEmpty(raw)) return null;
            if (raw.StartsWith("COOLDOWN:", StringComparison.OrdinalIgnoreCase))
            {
                var seconds = Regex.Match(raw, @"[\d.]+");
                return seconds.Success ? seconds.Value + "s cooldown" : raw;
            }
            return raw;
        }

        // Crops the ability's sprite from this class's own HUD widget, so the list
        // shows the HUD's art instead of a stand-in glyph.
        private Sprite AbilityIcon(ClassHudJson hud, string id)
        {
            // A widget matches when its tooltip equals the ability id, it has a texture that
            // loads, and its type is empty or "sprite".
            if (hud.widgets == null) return null;
            HudWidgetJson found = null;
            int frame = 0;
            foreach (var widget in hud.widgets)
            {
                if (widget.tooltip != id || string.IsNullOrEmpty(widget.texture)) continue;
                if (widget.type != null && widget.type != "sprite") continue;
                if (assets.Texture(widget.texture) == null) continue;
                // A cropped widget with blink frames is taken at once, using its first blink
                // frame. Other matches keep being overwritten, so the last one wins and uses its
                // integer col as the frame, or 0.
                if (!string.IsNullOrEmpty(widget.crop) && widget.blinkFrames != null && widget.blinkFrames.Length != 0)
                {
                    found = widget;
                    frame = widget.blinkFrames[0];
                    break;
                }
                found = widget;
                frame = widget.col != null && widget.col.Type == JTokenType.Integer ? (int)widget.col : 0;
            }
            if (found == null) return null;

            assets.MarkCanvasArt(found.texture);
            var texture = assets.Texture(found.texture);
            // A missing size falls back to the whole texture, and a missing stride to that size.
            // Example: a width of 32 with no strideX and frame 3 starts the crop at x 96.
            int width = found.width > 0 ? found.width : texture.width;
            int height = found.height > 0 ? found.height : texture.height;
            int strideX = found.strideX > 0 ? found.strideX : width;
            int row = found.row != null && found.row.Type == JTokenType.Integer ? (int)found.row : 0;
            int strideY = found.strideY > 0 ? found.strideY : height;
            var sprite = assets.Region(found.texture, frame * strideX, row * strideY, width, height);
            // A flat placeholder box is rejected, so the caller shows the glyph instead.
            return sprite != null && IsPlainBox(sprite) ? null : sprite;
        }

        // True when the region is an opaque, two-coloured placeholder: the centre
        // colour fills a plain rectangle and everything else is one other colour.
        private bool IsPlainBox(Sprite sprite)
        {
            bool Same(Color32 first, Color32 second) =>
                first.r == second.r && first.g == second.g && first.b == second.b && first.a == second.a;

            // A texture that cannot be read, or an empty rect, is cached as not plain.
            if (plainBoxes.TryGetValue(sprite, out var plain)) return plain;
            plain = false;
            var texture = sprite.texture;
            var rect = sprite.rect;
            int left = Mathf.RoundToInt(rect.x);
            int bottom = Mathf.RoundToInt(rect.y);
            int width = Mathf.RoundToInt(rect.width);
            int height = Mathf.RoundToInt(rect.height);
            if (texture != null && texture.isReadable && width > 0 && height > 0)
            {
                var pixels = texture.GetPixels32();
                // GetPixels32 is row-major from the bottom row, so a pixel sits at index y *
                // texture.width + x. The centre is taken from the sprite's own rect inside the
                // texture.
                var centre = pixels[(bottom + height / 2) * texture.width + left + width / 2];
                Color32 other = default;
                bool hasOther = false;
                int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1, count = 0;
                plain = true;
                // The outer loop checks plain so that an inner break ends the whole scan.
                for (int py = bottom; plain && py < bottom + height; py++)
                {
                    for (int px = left; px < left + width; px++)
                    {
                        var pixel = pixels[py * texture.width + px];
                        // Any translucent pixel means the region is real art.
                        if (pixel.a < 255)
                        {
                            plain = false;
                            break;
                        }
                        if (Same(pixel, centre))
                        {
                            count++;
                            minX = Mathf.Min(minX, px);
                            maxX = Mathf.Max(maxX, px);
                            minY = Mathf.Min(minY, py);
                            maxY = Mathf.Max(maxY, py);
                        }
                        else if (!hasOther)
                        {
                            other = pixel;
                            hasOther = true;
                        }
                        else if (!Same(pixel, other))
                        {
                            plain = false;
                            break;
                        }
                    }
                }
                // The centre-coloured pixels must fill their bounding box exactly. Example: a 2x2
                // centre block gives count 4 against an area of 4, so it is plain; one more
                // centre-coloured pixel in a corner stretches the box and fails the check. A
                // region in one flat colour also counts as plain.
                plain = plain && count == (maxX - minX + 1) * (maxY - minY + 1);
            }
            plainBoxes[sprite] = plain;
            return plain;
        }

        /// <summary>
        /// A null class or an empty menuColor falls back to the theme accent.
        /// </summary>
        internal static Color ClassColor(ClassJson cls) =>
            string.IsNullOrEmpty(cls?.menuColor) ? UITheme.Accent : UITheme.Hex(cls.menuColor);

        /// <summary>
        /// Returns null when the fighter does not load, and the card then shows only its backdrop
        /// disc.
        /// </summary>
        internal Sprite Portrait(ClassJson cls)
        {
            var fighter = content.GetFighter(cls.id);
            return fighter == null ? null : assets.Trimmed(fighter.Sprite, 0, 0);
        }

        /// <summary>
        /// One clickable card that draws its own states in Refresh. hot follows the UI selection
        /// state, and previewed is set by the screen. Either one lights the border and backdrop,
        /// but only hot lifts the card and changes the fill colour.
        /// </summary>
        internal sealed class ClassCard : Selectable, IPointerClickHandler, ISubmitHandler
        {
            public const int NameSize = 26;
            private const float BandHeight = 62;
            private const float PortraitY = -112;

            private ClassSelectScreen screen;
            private Box box;
            private RectTransform lift;
            private RectTransform portrait;
            private Image backdrop;
            private Color color;
            private bool previewed;
            private bool hot;

            public string ClassId { get; private set; }
            public RectTransform Rect => (RectTransform)transform;
            public Text NameLabel { get; private set; }

            public bool Previewed
            {
                set
                {
                    previewed = value;
                    Refresh();
                }
            }

            /// <summary>
            /// Builds the card's layers: a lift rect that moves as one, the framed box, the
            /// backdrop disc, the portrait, the bottom name band and, for the first nine cards, a
            /// number keycap.
            /// </summary>
            public static ClassCard Create(Transform parent, ClassJson cls, int index, float width, ClassSelectScreen screen)
            {
                var rect = UIFactory.Rect("Card_" + cls.id, parent);
                var card = rect.gameObject.AddComponent<ClassCard>();
                card.screen = screen;
                card.ClassId = cls.id;
                card.color = ClassColor(cls);
                // Transition is turned off because Refresh sets every colour and offset itself.
                card.transition = Transition.None;
                card.lift = UIFactory.Rect("Lift", rect);
                UIFactory.Stretch(card.lift, 0);
                card.box = UITheme.Box("Frame", card.lift, UITheme.Raised, null, 3f, 8f, true);
                UIFactory.Stretch(card.box.Root, 0);
                card.box.Border.raycastTarget = true;
                var fill = card.box.Fill.transform;

                card.backdrop = UIFactory.Image("Backdrop", fill, UITheme.WithAlpha(card.color, 0.3f), UITheme.Circle());
                card.backdrop.raycastTarget = false;
                // Example: a 200-wide card gets a disc 180 across; wider cards cap it at 190.
                float disc = Mathf.Min(190, width - 20);
                UIFactory.Place(card.backdrop.rectTransform, new Vector2(0.5f, 1), new Vector2(0.5f, 0.5f),
                                new Vector2(0, PortraitY), new Vector2(disc, disc));

                var sprite = screen.Portrait(cls);
                if (sprite != null)
                {
                    var image = UIFactory.Image("Portrait", fill, Color.white, sprite);
                    image.raycastTarget = false;
                    // Whole-number scale, so the sprite stays crisp.
                    float fit = Mathf.Min(150 / sprite.rect.width, 150 / sprite.rect.height);
                    // Example: a 40x60 sprite gives a fit of min(3.75, 2.5) = 2.5, which rounds
                    // down to 2, so it shows at 80x120. Sprites over 150 keep scale 1 and their
                    // native size.
                    float scale = Mathf.Max(1, Mathf.Floor(fit));
                    card.portrait = image.rectTransform;
                    UIFactory.Place(card.portrait, new Vector2(0.5f, 1), new Vector2(0.5f, 0.5f),
                                    new Vector2(0, PortraitY), sprite.rect.size * scale);
                }

                var band = UIFactory.Rect("NameBand", fill);
                band.anchorMin = Vector2.zero;
                band.anchorMax = new Vector2(1, 0);
                band.pivot = new Vector2(0.5f, 0);
                band.anchoredPosition = Vector2.zero;
                band.sizeDelta = new Vector2(0, BandHeight);
                band.gameObject.AddComponent<RectMask2D>();
                var shade = UITheme.RoundedImage("Shade", band, UITheme.WithAlpha(UITheme.Ink, 0.55f), 5f);
                shade.raycastTarget = false;
                UIFactory.Stretch(shade.rectTransform, 0);
                // The shade reaches 8 units above the band, and the band's RectMask2D clips that
                // strip, so only its lower rounded corners show.
                shade.rectTransform.offsetMax = new Vector2(0, 8);
                card.NameLabel = UITheme.Label("Name", band, (cls.displayName ?? cls.id).ToUpperInvariant(), NameSize,
                                               UITheme.Bright, TextAnchor.MiddleCenter, true);
                UIFactory.Stretch(card.NameLabel.rectTransform, 0);
                card.NameLabel.rectTransform.offsetMin = new Vector2(10, 0);
                card.NameLabel.rectTransform.offsetMax = new Vector2(-10, 0);

                // The numbers shown match the nine digit keys that Update checks.
                if (index < 9)
                {
                    var key = KeyCap.Create(fill, (index + 1).ToString(), 15);
                    UIFactory.Place(key, new Vector2(0, 1), new Vector2(0, 1), new Vector2(8, -8), key.sizeDelta);
                }

                card.targetGraphic = card.box.Border;
                card.Refresh();
                return card;
            }

            public void OnPointerClick(PointerEventData e)
            {
                // Right and middle clicks are ignored.
                if (e.button == PointerEventData.InputButton.Left) screen.Pick(ClassId);
            }

            public void OnSubmit(BaseEventData e) => screen.Pick(ClassId);

            // Hovering moves an existing selection onto this card.
            public override void OnPointerEnter(PointerEventData e)
            {
                base.OnPointerEnter(e);
                var current = EventSystem.current;
                if (current != null && current.currentSelectedGameObject != null
                    && current.currentSelectedGameObject != gameObject)
                    current.SetSelectedGameObject(gameObject);
            }

            protected override void DoStateTransition(SelectionState state, bool instant)
            {
                hot = state == SelectionState.Highlighted || state == SelectionState.Selected
                      || state == SelectionState.Pressed;
                // screen is assigned only after AddComponent returns, so transitions that run
                // before then are not passed on.
                if (hot && screen != null) screen.Preview(ClassId);
                Refresh();
            }

            private void Refresh()
            {
                // Leaves the card unchanged until its visual parts exist.
                if (box.Fill == null || backdrop == null) return;
                bool lit = hot || previewed;
                box.Border.color = lit ? color : UITheme.Ink;
                UIFactory.Stretch(box.Fill.rectTransform, lit ? 5 : 3);
                box.Fill.color = hot ? UITheme.RaisedHover : UITheme.Raised;
                backdrop.color = UITheme.WithAlpha(color, lit ? 0.5f : 0.25f);
                lift.anchoredPosition = new Vector2(0, hot ? 10 : 0);
            }

            // A hot card's portrait bobs in whole pixels.
            private void Update()
            {
                if (portrait == null) return;
                // Moves the portrait up to 4 whole units either way at 6 radians per second. It
                // uses unscaled time, so it keeps moving while the game's time scale is zero.
                float bob = hot ? Mathf.Round(Mathf.Sin(Time.unscaledTime * 6) * 4) : 0;
                portrait.anchoredPosition = new Vector2(0, PortraitY + bob);
            }
        }
    }
}
