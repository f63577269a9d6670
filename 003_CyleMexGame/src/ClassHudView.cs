/*
 * Bind turns a layout's widget definitions into Widget records under one root, replacing the old
 * ones only when the layout object changes. Render shows the root only while a layout is bound,
 * draws each widget in order, then places the tooltip. Draw reads every key through Flag, Number,
 * Value and Tint, which turn a value's tag into a bool, number or colour and fall back when a key
 * is missing. The hovered widget is shared state, set and cleared by WidgetHover components on the
 * widgets' graphics. Bind must run before Render shows anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyleMex.Net;
using CyleMex.Presentation;
using CyleMex.Scripting;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>
    /// Draws a HUD layout (<see cref="ClassHudJson"/>): the class HUD over the health bars, the mode's own
    /// HUD, and the widgets inside a mode screen. Every widget reads its numbers, flags and texts from an
    /// <see cref="IHudValues"/> each frame. Positions count from the layout's anchor, y growing downward.
    /// The class HUD shows the tooltip of the widget under the mouse; a panel reports its hovered hint
    /// and raises <see cref="Clicked"/> for its buttons.
    /// </summary>
    public sealed class ClassHudView
    {
        readonly AssetService assets;
        readonly RectTransform root;
        readonly bool modeHud;
        /// <summary>
        /// Kept in the layout's order. Draw runs over this list, and the tooltip search also uses
        /// this order, so later widgets win there.
        /// </summary>
        readonly List<Widget> widgets = new List<Widget>();
        readonly Box tip;
        readonly Text tipText;
        /// <summary>
        /// Compared by reference, so handing the same layout object again keeps the widgets and
        /// their toast serials.
        /// </summary>
        ClassHudJson bound;
        /// <summary>
        /// Set by the hovered widget's WidgetHover and cleared on exit, or when Bind rebuilds.
        /// </summary>
        Widget hovered;

        /// <summary>The tooltip id under the mouse, null when none is.</summary>
        public string ActiveTooltip { get; private set; }
        /// <summary>The hint of the panel widget under the pointer, null when none is.</summary>
        public string HoveredHint => hovered?.Def.hint;
        /// <summary>
        /// When set, replaces "{ping}" in text widgets with the value rounded to a whole number.
        /// </summary>
        public float? PingMs { get; set; }
        /// <summary>A button widget was pressed: its command and argument ("" for none).</summary>
        public event Action<string, string> Clicked;

        public ClassHudView(AssetService assets, RectTransform parent, bool modeHud)
        {
            this.assets = assets;
            this.modeHud = modeHud;
            root = UIFactory.Stretch(UIFactory.Rect(modeHud ? "ModeHud" : "ClassHud", parent));
            // The tooltip starts hidden, and its border ignores raycasts so it does not block the
            // pointer.
            tip = UITheme.Box("Tooltip", root, UITheme.WithAlpha(UITheme.Panel, 0.95f), UITheme.Line, 2f, 6f, true);
            tip.Border.raycastTarget = false;
            tipText = UITheme.Paragraph("Text", tip.Fill.transform, "", 17, UITheme.Bright);
            tipText.supportRichText = true;
            UIFactory.Stretch(tipText.rectTransform, 10f);
            tip.Root.gameObject.SetActive(false);
        }

        /// <summary>The widget view of a mode screen: widgets count from the panel's top-left corner.</summary>
        public static ClassHudView ForPanel(AssetService assets, RectTransform content, RectTransform root)
        {
            // Widgets go straight under the panel's content rect as a mode view, so their anchors
            // refer to that rect.
            return new ClassHudView(assets, content, true);
        }

        /// <summary>Rebuilds the widgets when the layout is another one; null clears them.</summary>
        public void Bind(ClassHudJson layout)
        {
            // A different object with the same contents still rebuilds every widget.
            if (layout == bound) return;
            bound = layout;
            foreach (var w in widgets) UnityEngine.Object.Destroy(w.Rect.gameObject);
            widgets.Clear();
            hovered = null;
            if (layout?.widgets == null) return;
            foreach (var def in layout.widgets)
                if (def != null) widgets.Add(Build(def, def.anchor ?? layout.anchor));
            // Moving the tooltip to the last sibling draws it over the widgets just built.
            tip.Root.SetAsLastSibling();
        }

        public void Hide()
        {
            root.gameObject.SetActive(false);
            // Clearing the id means nothing reports a tooltip while hidden. The next Render shows
            // the root again if a layout is bound.
            ActiveTooltip = null;
        }

        public void Render(IHudValues values, int uiTime, Vector2 mouse, HudContext context)
        {
            root.gameObject.SetActive(bound != null);
            if (bound == null) return;
            foreach (var w in widgets) Draw(w, values, uiTime, context);
            Tooltip(values, mouse);
        }

        sealed class Widget
        {
            public HudWidgetJson Def;
            public RectTransform Rect;
            public Vector2 At;
            public Image Image;
            public Image Back;
            public Text Text;
            /// <summary>
            /// NaN means no serial has been seen yet, so a toast's first draw only records the
            /// serial.
            /// </summary>
            public float LastSerial = float.NaN;
        }

        /// <summary>
        /// Case-insensitive, and lookups strip '-' and '_', so "Top-Left" and "top_left" both find
        /// "topleft".
        /// </summary>
        static readonly Dictionary<string, Vector2> Anchors = new Dictionary<string, Vector2>(StringComparer.OrdinalIgnoreCase)
        {
            ["top"] = new Vector2(0.5f, 1f), ["bottom"] = new Vector2(0.5f, 0f), ["left"] = new Vector2(0f, 0.5f),
            ["right"] = new Vector2(1f, 0.5f), ["center"] = new Vector2(0.5f, 0.5f), ["topleft"] = new Vector2(0f, 1f),
            ["topright"] = new Vector2(1f, 1f), ["bottomleft"] = new Vector2(0f, 0f), ["bottomright"] = new Vector2(1f, 0f),
        };

        static Vector2 AnchorOf(string name)
        {
            if (name != null && Anchors.TryGetValue(name.Replace("-", "").Replace("_", ""), out var a)) return a;
            // A missing or unknown anchor falls back to the centre.
            return new Vector2(0.5f, 0.5f);
        }

        Widget Build(HudWidgetJson def, string anchor)
        {
            string type = def.type ?? "sprite";
            // Layout y grows downward and Unity's grows upward, so y is negated: y=20 becomes -20.
            var w = new Widget { Def = def, At = new Vector2(def.x, -def.y) };
            var a = AnchorOf(anchor);
            w.Rect = UIFactory.Place(UIFactory.Rect(string.IsNullOrEmpty(def.name) ? "Widget_" + type : def.name, root),
                a, new Vector2(0f, 1f), w.At, Size(def));
            w.Rect.localScale = Vector3.one * (def.scale > 0 ? def.scale : 1f);
            switch (type)
            {
                case "text":
                case "toast":
                    // The widget's own object carries the text, so a lookup by its name finds it.
                    w.Text = TextOn(w.Rect, def);
                    break;
                case "bar":
                    w.Back = UIFactory.Image("Back", w.Rect, Colour(def.back, new Color(0, 0, 0, 0.5f)), assets.Whole("DEBUG/white"));
                    UIFactory.Stretch(w.Back.rectTransform, 0f);
                    w.Image = UIFactory.Image("Fill", w.Rect, Colour(def.color, Color.white), assets.Whole("DEBUG/white"));
                    UIFactory.Stretch(w.Image.rectTransform, 0f);
                    // A horizontal fill lets Draw set the bar's length through fillAmount.
                    w.Image.type = Image.Type.Filled;
                    w.Image.fillMethod = Image.FillMethod.Horizontal;
                    break;
                case "button":
                    w.Image = UIFactory.Image("Plate", w.Rect, Colour(def.color, UITheme.Raised), assets.Whole(string.IsNullOrEmpty(def.texture) ? "DEBUG/white" : def.texture));
                    UIFactory.Stretch(w.Image.rectTransform, 0f);
                    var button = w.Image.gameObject.AddComponent<Button>();
                    button.targetGraphic = w.Image;
                    var colors = button.colors;
                    // Button colours multiply the graphic's colour, so the default 1.2 brightens
                    // the plate on hover.
                    colors.highlightedColor = Colour(def.hover, new Color(1.2f, 1.2f, 1.2f, 1f));
                    button.colors = colors;
                    // Copied into locals so the click handler uses the build-time command. An
                    // empty command raises nothing.
                    string command = def.command, arg = def.arg ?? "";
                    button.onClick.AddListener(() => { if (!string.IsNullOrEmpty(command)) Clicked?.Invoke(command, arg); });
                    w.Text = UIFactory.Label("Label", w.Rect, KeyLabels.Expand(def.label ?? ""), def.fontSize > 0 ? def.fontSize : 14, UITheme.Bright, TextAnchor.MiddleCenter);
                    UIFactory.Stretch(w.Text.rectTransform, 2f);
                    break;
                default:
                    w.Image = UIFactory.Image("Sprite", w.Rect, Color.white);
                    UIFactory.Stretch(w.Image.rectTransform, 0f);
                    // A vertical fill lets a crop key shorten the sprite from one end.
                    w.Image.type = Image.Type.Filled;
                    w.Image.fillMethod = Image.FillMethod.Vertical;
                    if (!string.IsNullOrEmpty(def.texture)) assets.MarkCanvasArt(def.texture);
                    break;
            }
            var raycast = w.Image ?? (Graphic)w.Text;
            // Only buttons and widgets with a hint catch the pointer, so plain widgets never block
            // clicks under them. This overrides the false that TextOn sets on text widgets.
            if (raycast != null) raycast.raycastTarget = type == "button" || !string.IsNullOrEmpty(def.hint);
            if (!string.IsNullOrEmpty(def.hint) && raycast != null)
            {
                var hover = raycast.gameObject.AddComponent<WidgetHover>();
                hover.Enter = () => hovered = w;
                // The exit clears only if this widget is still the hovered one, so entering the
                // next widget first is not undone.
                hover.Exit = () => { if (hovered == w) hovered = null; };
            }
            return w;
        }

        static Text TextOn(RectTransform rect, HudWidgetJson def)
        {
            var t = rect.gameObject.AddComponent<Text>();
            t.font = UIFactory.Font;
            t.fontSize = def.fontSize > 0 ? def.fontSize : 14;
            t.color = Colour(def.color, Color.white);
            t.alignment = Align(def.align, def.valign);
            t.fontStyle = def.bold ? FontStyle.Bold : FontStyle.Normal;
            t.supportRichText = def.rich;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.text = def.label ?? "";
            // The outline is on unless the layout sets outline to false.
            if (def.outline ?? true) rect.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.8f);
            return t;
        }

        static Vector2 Size(HudWidgetJson def)
        {
            // Text and toasts default to 400 wide and the font size plus 8 tall, at least 20: size
            // 18 gives 26. Other widgets default to 32 by 32.
            float w = def.width > 0 ? def.width : def.type == "text" || def.type == "toast" ? 400 : 32;
            float h = def.height > 0 ? def.height : def.type == "text" || def.type == "toast" ? Mathf.Max(20, def.fontSize + 8) : 32;
            return new Vector2(w, h);
        }

        static TextAnchor Align(string align, string valign)
        {
            int col = align == "center" ? 1 : align == "right" ? 2 : 0;
            int row = valign == "top" ? 0 : valign == "bottom" ? 2 : 1;
            // TextAnchor counts rows top to bottom, three columns each. Bottom and right give
            // 2*3+2 = 8, LowerRight. Unknown values give row 1 and column 0, MiddleLeft.
            return (TextAnchor)(row * 3 + col);
        }

        static Color Colour(float[] c, Color fallback)
        {
            // Fewer than three parts use the fallback, and three parts get full alpha.
            if (c == null || c.Length < 3) return fallback;
            return new Color(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1f);
        }

        void Draw(Widget w, IHudValues values, int uiTime, HudContext context)
        {
            var d = w.Def;
            bool visible = string.IsNullOrEmpty(d.visible) || Flag(values, d.visible);
            // SetActive is called only when visibility changes.
            if (w.Rect.gameObject.activeSelf != visible) w.Rect.gameObject.SetActive(visible);
            if (!visible) return;

            // Live offsets are added to the base position, y negated again, so offsetY 10 moves
            // the widget 10 px lower.
            var at = w.At + new Vector2(Number(values, d.offsetX, 0f), -Number(values, d.offsetY, 0f));
            // Swings about ±8% on unscaled time, so it keeps pulsing when game time is paused.
            float pulse = !string.IsNullOrEmpty(d.pulse) && Flag(values, d.pulse) ? 1f + 0.08f * Mathf.Sin(Time.unscaledTime * 10f) : 1f;
            // The scale is set fresh each frame, so the pulse does not build up.
            w.Rect.localScale = Vector3.one * (d.scale > 0 ? d.scale : 1f) * pulse;
            float alpha = Value(d.alpha, values, 1f);
            Color? tint = Tint(d.tint, values);

            switch (d.type ?? "sprite")
            {
                case "text":
                    w.Text.text = TextOf(values, d);
                    // A tint takes the place of the set colour, and alpha multiplies into it.
                    var ink = tint ?? Colour(d.color, Color.white);
                    w.Text.color = ink.WithAlpha(ink.a * alpha);
                    break;
                case "toast":
                    string toast = TextOf(values, d);
                    float serial = Number(values, d.serial, 0f);
                    // A new serial announces the line once; the widget itself keeps showing it.
                    if (!float.IsNaN(w.LastSerial) && serial != w.LastSerial && !string.IsNullOrEmpty(toast))
                        context?.Announce?.Invoke(toast, tint ?? Colour(d.color, Color.white));
                    w.LastSerial = serial;
                    // The widget's own text is set empty every frame, so the line appears only
                    // through Announce.
                    w.Text.text = "";
                    break;
                case "bar":
                    // Clamped to the 0 to 1 fill range.
                    w.Image.fillAmount = Mathf.Clamp01(Number(values, d.value, 0f));
                    if (tint.HasValue) w.Image.color = tint.Value;
                    break;
                case "pointer":
                    DrawSprite(w, values, uiTime, alpha, tint);
                    // The pointer replaces the layout position with the one Pointer works out.
                    at = Pointer(w, values, context, at);
                    break;
                case "button":
                    // Without the key, the label keeps the text it was given at build.
                    if (!string.IsNullOrEmpty(d.text) && values != null && values.TryGet(d.text, out var label))
                        w.Text.text = KeyLabels.Expand(label.ToString());
                    break;
                default:
                    DrawSprite(w, values, uiTime, alpha, tint);
                    break;
            }
            w.Rect.anchoredPosition = at;
        }

        void DrawSprite(Widget w, IHudValues values, int uiTime, float alpha, Color? tint)
        {
            var d = w.Def;
            // A sprite with no texture is hidden.
            if (string.IsNullOrEmpty(d.texture)) { w.Image.enabled = false; return; }
            w.Image.enabled = true;
            // Either a literal or a key, truncated to a whole cell.
            int col = (int)Value(d.col, values, 0f), row = (int)Value(d.row, values, 0f);
            // Blinking swaps the column for the blink frames while the flag is up.
            if (!string.IsNullOrEmpty(d.blinkWhen) && Flag(values, d.blinkWhen) && d.blinkFrames != null && d.blinkFrames.Length > 0)
                col = d.blinkFrames[uiTime % 40 > d.blinkAt ? d.blinkFrames.Length - 1 : 0];
            int width = d.width > 0 ? d.width : assets.Texture(d.texture).width;
            int height = d.height > 0 ? d.height : assets.Texture(d.texture).height;
            // The stride defaults to the frame size, so cell (2,1) of 32 px frames starts at
            // (64,32).
            int sx = d.strideX > 0 ? d.strideX : width, sy = d.strideY > 0 ? d.strideY : height;
            w.Image.sprite = assets.Region(d.texture, col * sx, row * sy, width, height);
            // Without a crop key the sprite shows whole, and a missing value also counts as 1.
            float crop = string.IsNullOrEmpty(d.crop) ? 1f : Mathf.Clamp01(Number(values, d.crop, 1f));
            w.Image.fillAmount = crop;
            // While cropped, croppedAlpha replaces the alpha.
            if (crop < 1f && d.croppedAlpha.HasValue) alpha = d.croppedAlpha.Value;
            w.Image.color = (tint ?? Color.white).WithAlpha(alpha);
        }

        Vector2 Pointer(Widget w, IHudValues values, HudContext context, Vector2 at)
        {
            var d = w.Def;
            Vector2? sim = null;
            // Entity id 0 means no entity, and then the atX and atY keys are tried.
            int id = (int)Number(values, d.entity, 0f);
            var entity = id != 0 ? context?.Match?.World?.Find(id) : null;
            if (entity != null) sim = entity.Position;
            else if (values != null && !string.IsNullOrEmpty(d.atX) && values.TryGet(d.atX, out var x) && values.TryGet(d.atY ?? "", out var y))
                sim = new Vector2(x.Number, y.Number);
            // Both a position and a camera are needed. Otherwise the image is hidden and the
            // layout position stands.
            bool shown = sim.HasValue && context?.Camera != null;
            if (w.Image != null) w.Image.enabled = shown;
            if (!shown) return at;
            // A null camera is used for the conversion, as for a screen-space overlay canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(root, context.Camera.SimToScreen(sim.Value), null, out var local);
            var r = root.rect;
            var size = w.Rect.sizeDelta;
            // Kept on screen: a target off the edge is pointed at from the edge.
            local = new Vector2(Mathf.Clamp(local.x, r.xMin, r.xMax - size.x), Mathf.Clamp(local.y, r.yMin + size.y, r.yMax));
            // Subtracting the anchor point's local position turns the point into an
            // anchoredPosition. With root x from -960 to 960 and an anchor x of 0.5, local 500
            // stays 500.
            var anchor = new Vector2(Mathf.Lerp(r.xMin, r.xMax, w.Rect.anchorMin.x), Mathf.Lerp(r.yMin, r.yMax, w.Rect.anchorMin.y));
            return local - anchor;
        }

        string TextOf(IHudValues values, HudWidgetJson d)
        {
            string text = null;
            if (values != null && !string.IsNullOrEmpty(d.text) && values.TryGet(d.text, out var v))
                text = v.Tag == HudTag.Number ? v.Number.ToString("0.##", CultureInfo.InvariantCulture) : v.ToString();
            text = text ?? d.label ?? "";
            if (PingMs.HasValue) text = text.Replace("{ping}", Mathf.RoundToInt(PingMs.Value).ToString(CultureInfo.InvariantCulture));
            return KeyLabels.Expand(text);
        }

        /// <summary>The class HUD's tooltip: the hovered widget's or hover region's, drawn above it.</summary>
        void Tooltip(IHudValues values, Vector2 mouse)
        {
            string id = null;
            Rect area = default;
            // A mode HUD never shows tooltips, and a layout needs a tooltips table for any to
            // show.
            if (!modeHud && bound.tooltips != null)
            {
                foreach (var w in widgets)
                {
                    if (string.IsNullOrEmpty(w.Def.tooltip) || !w.Rect.gameObject.activeSelf) continue;
                    // The x scale is used for both sides.
                    var size = w.Rect.sizeDelta * w.Rect.localScale.x;
                    // Built in the layout's y-down space from the widget's top-left corner, to be
                    // tested against the mouse.
                    var r = new Rect(w.Rect.anchoredPosition.x, -w.Rect.anchoredPosition.y, size.x, size.y);
                    // There is no break, so the last matching widget wins.
                    if (r.Contains(mouse)) { id = w.Def.tooltip; area = r; }
                }
                // Hover regions, given as x, y, width and height, are checked only when no widget
                // matched.
                if (id == null && bound.hovers != null)
                    foreach (var h in bound.hovers)
                    {
                        if (h?.rect == null || h.rect.Length < 4) continue;
                        var r = new Rect(h.rect[0], h.rect[1], h.rect[2], h.rect[3]);
                        if (r.Contains(mouse)) { id = h.tooltip; area = r; }
                    }
            }
            HudTooltipJson tooltip = null;
            // An id with no entry in the table shows nothing.
            if (id != null) bound.tooltips.TryGetValue(id, out tooltip);
            ActiveTooltip = tooltip == null ? null : id;
            tip.Root.gameObject.SetActive(tooltip != null);
            if (tooltip == null) return;

            string cooldown = tooltip.cooldown;
            // A live cooldown value overrides the fixed text.
            if (!string.IsNullOrEmpty(tooltip.cooldownKey) && values != null && values.TryGet(tooltip.cooldownKey, out var live))
                cooldown = live.ToString();
            // Each text is escaped for rich text so that its contents can't add tags. The title
            // falls back to the id.
            var text = "<b>" + SafeText.ForRichText(tooltip.title ?? id) + "</b>";
            var keys = KeyCap.KeyTokens(tooltip.key);
            if (keys.Count > 0) text += "  [" + string.Join("] / [", keys) + "]";
            if (!string.IsNullOrEmpty(cooldown)) text += "\n<color=#5fd3e6>" + SafeText.ForRichText(cooldown) + "</color>";
            text += "\n" + SafeText.ForRichText(KeyLabels.Expand(tooltip.description ?? ""));
            if (!string.IsNullOrEmpty(tooltip.description2)) text += "\n" + SafeText.ForRichText(KeyLabels.Expand(tooltip.description2));
            tipText.text = text;
            // At least 60 tall, otherwise the text's height plus 24 for padding.
            float height = Mathf.Max(60f, tipText.preferredHeight + 24f);
            // Above the hovered widget, centred on it.
            UIFactory.Place(tip.Root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0f),
                new Vector2(area.center.x, -area.yMin + 12f), new Vector2(420f, height));
        }

        static bool Flag(IHudValues values, string key)
        {
            if (values == null || !values.TryGet(key, out var v)) return false;
            // A bool is used as is, a number counts when not 0, and text counts when not empty.
            return v.Tag == HudTag.Bool ? v.Bool : v.Tag == HudTag.Number ? v.Number != 0f : !string.IsNullOrEmpty(v.Text);
        }

        static float Number(IHudValues values, string key, float fallback)
        {
            if (values == null || string.IsNullOrEmpty(key) || !values.TryGet(key, out var v)) return fallback;
            // A bool becomes 1 or 0, and text is parsed invariantly. Text that does not parse
            // falls back.
            return v.Tag == HudTag.Number ? v.Number : v.Tag == HudTag.Bool ? (v.Bool ? 1f : 0f)
                : float.TryParse(v.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : fallback;
        }

        /// <summary>A literal number, or the number under a manifest key.</summary>
        static float Value(JToken token, IHudValues values, float fallback)
        {
            if (token == null) return fallback;
            // Literal numbers are used directly and strings are keys. Any other token falls back.
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float) return (float)token;
            return token.Type == JTokenType.String ? Number(values, (string)token, fallback) : fallback;
        }

        /// <summary>A "#rrggbb" literal, or the colour text under a tint key.</summary>
        static Color? Tint(JToken token, IHudValues values)
        {
            if (token == null || token.Type != JTokenType.String) return null;
            string s = (string)token;
            if (!s.StartsWith("#"))
            {
                if (values == null || !values.TryGet(s, out var v) || string.IsNullOrEmpty(v.Text)) return null;
                // The key's text may leave out the '#'. A colour that doesn't parse gives no tint.
                s = v.Text.StartsWith("#") ? v.Text : "#" + v.Text;
            }
            return ColorUtility.TryParseHtmlString(s, out var c) ? c : (Color?)null;
        }

        /// <summary>
        /// Passes Unity's pointer enter and exit events on to the closures Build sets.
        /// </summary>
        sealed class WidgetHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public Action Enter, Exit;
            public void OnPointerEnter(PointerEventData e) => Enter?.Invoke();
            public void OnPointerExit(PointerEventData e) => Exit?.Invoke();
        }
    }
}
