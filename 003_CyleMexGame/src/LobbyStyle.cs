/*
 * Builds the lobby's uGUI controls entirely from code: a static palette and size set, plus factory
 * methods that create Image-backed panels, text, buttons, inputs, scroll lists, sliders, toggles
 * and two selector components. Every factory creates its objects through UIFactory and sets label
 * strings through SafeText, then wires the pieces with stock Unity components. Options and Tabs
 * add OptionRow or TabRow to a fresh rect and call its Build, which ends in Select without
 * notifying, so the starting choice is drawn without firing the callback. TabRow colours its tabs
 * through Hoverable, which rewrites its Image colour every frame from pointer state, so colour
 * changes there go through Regular and Hover.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UIFactory = CyleMex.Game.UIFactory;
using System;
using System.Collections.Generic;
using System.Text;

namespace CyleMex.Game
{
    /// <summary>
    /// CyleMex's UI vocabulary. The look and the small parts it is built
    /// from: grey panels, light type, hover as a second colour.
    /// </summary>
    public static class LobbyStyle
    {
        /// <summary>
        /// Parsed once, when the class is first touched. Six-digit strings are opaque and
        /// eight-digit strings carry alpha as the last pair, so "00000064" is black at 0x64/255,
        /// about 39% opacity.
        /// </summary>
        public static readonly Color Backdrop = Hex("99B6BD");
        public static readonly Color MainPanel = Hex("00000064");
        public static readonly Color Strip = Hex("C5C5C564");
        public static readonly Color Well = Hex("00000064");
        public static readonly Color WellHover = Hex("00000080");
        public static readonly Color Row = Hex("0000001E");
        public static readonly Color RowHover = Hex("00000040");
        public static readonly Color ChatContent = Hex("00000032");
        public static readonly Color ButtonFill = Hex("C1C1C1");
        public static readonly Color ButtonText = Hex("323232");
        public static readonly Color DarkButton = Hex("4B4B4B");
        public static readonly Color DarkButtonText = Hex("E7E7E7");
        public static readonly Color PopupFill = Hex("CCCCCCFA");
        public static readonly Color Dimmer = Hex("494949C0");
        public static readonly Color ShellText = Hex("25261C");
        public static readonly Color Timestamp = Hex("929292");
        public static readonly Color ChatName = Hex("FFA500");
        public static readonly Color ChatText = Color.white;
        public static readonly Color SystemText = Hex("9FE8FF");
        public static readonly Color ErrorText = Hex("FF6B5E");
        public static readonly Color Value = Hex("9FFF9C");
        public static readonly Color Status = Hex("F0FF67");
        public static readonly Color Ready = Hex("00DB1440");
        public static readonly Color ScrollTrack = Hex("454545");
        public static readonly Color ScrollHandle = Hex("CACACA");
        public static readonly Color PoolHeader = Hex("373737");
        public static readonly Color Danger = Hex("DB0000");
        public static readonly Color ScriptsBadge = Hex("8FE0FF");
        public static readonly Color ArtBadge = Hex("FFBDEE");
        public static readonly Color ViewsBadge = Hex("E6E6E6");

        /// <summary>
        /// One size per level, so type reads as intentional: 26 the screen
        /// title, 19 everything else, 16 the smallest labels.
        /// </summary>
        public const int HeaderSize = 26;
        public const int TextSize = 19;
        public const int SmallSize = 16;
        /// <summary>
        /// Forwarded on every read, so it follows whatever UIFactory.Font returns at that moment.
        /// </summary>
        public static Font Font { get { return UIFactory.Font; } }

        /// <summary>
        /// The wheel notch distance handed to every ScrollRect.
        /// </summary>
        public const float WheelPixelsPerNotch = 100f;

        /// <summary>
        /// Callers pass bare digits and the '#' is added here. ColorUtility accepts RRGGBB or
        /// RRGGBBAA. A string that fails to parse gives magenta instead of throwing, so a mistyped
        /// colour shows on screen rather than breaking class initialisation.
        /// </summary>
        public static Color Hex(string hex)
        {
            Color c;
            return ColorUtility.TryParseHtmlString("#" + hex, out c) ? c : Color.magenta;
        }

        /// <summary>A grey panel. Pass raycast false where whatever lies beneath should
        /// stay clickable through it.</summary>
        public static Image Panel(string name, Transform parent, Color color, bool raycast = false)
        {
            var panel = UIFactory.Image(name, parent, color);
            // Defaults to false, so a plain panel never swallows clicks meant for controls behind
            // it.
            panel.raycastTarget = raycast;
            return panel;
        }

        /// <summary>Plain white text, set through SafeText.</summary>
        public static Text Text(string name, Transform parent, string text, int size) => Text(name, parent, text, size, Color.white);

        /// <summary>Plain text, set through SafeText.</summary>
        public static Text Text(string name, Transform parent, string text, int size,
                                Color color, TextAnchor align = TextAnchor.MiddleLeft)
        {
            // The label is created empty and filled through SafeText.Set, so every string goes
            // through the same path. The style is forced to Normal whatever UIFactory set.
            var t = UIFactory.Label(name, parent, "", size, color, align);
            t.fontStyle = FontStyle.Normal;
            SafeText.Set(t, text);
            return t;
        }

        /// <summary>
        /// A list row's type name with its badges: scripted, client art,
        /// ship views, and an optional filter mark.
        /// </summary>
        public static void TypeName(Text t, string text, bool scripts, bool art,
                                    string views = null, string mark = null)
        {
            // A null Text is ignored. Badge size is two below the text size with a floor of 13:
            // for fontSize 19 it is 17, and for fontSize 14 it is 13.
            if (t == null) return;
            var small = Mathf.Max(13, t.fontSize - 2);
            // Caller-supplied text, views and mark go through ForRichText because rich text is
            // switched on below. The badge words "scripts" and "art" are literals and are appended
            // as they are.
            var s = new StringBuilder(SafeText.ForRichText(text));
            if (scripts) Badge(s, "scripts", ScriptsBadge, small);
            if (art) Badge(s, "art", ArtBadge, small);
            if (!string.IsNullOrEmpty(views)) Badge(s, SafeText.ForRichText(views), ViewsBadge, small);
            if (!string.IsNullOrEmpty(mark)) s.Append("  ").Append(SafeText.ForRichText(mark));
            // Needed so the size and color tags added by Badge render as styling instead of
            // showing as text.
            t.supportRichText = true;
            t.text = s.ToString();
        }

        private static void Badge(StringBuilder s, string word, Color color, int size)
        {
            // ToHtmlStringRGB returns six hex digits without '#' and drops alpha, hence the '#' in
            // the format. For size 17 with ScriptsBadge this appends "
            // <size=17><color=#8FE0FF>scripts</color></size>".
            s.Append(string.Format("  <size={0}><color=#{1}>{2}</color></size>", size,
                ColorUtility.ToHtmlStringRGB(color), word));
        }

        /// <summary>
        /// A flat button. Hover answers by stepping the colours rather than
        /// painting over the image.
        /// </summary>
        public static Button Button(string name, Transform parent, string label,
                                    Action onClick, int size = TextSize)
        {
            // The Image holds ButtonFill as its base colour. Button tints multiply with that
            // colour, so normalColor white leaves ButtonFill unchanged. Highlighted and pressed
            // darken it slightly, and disabled halves its opacity.
            var img = UIFactory.Image(name, parent, ButtonFill);

            var b = img.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            var colors = b.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = Hex("F5F5F5");
            colors.pressedColor = Hex("C8C8C8");
            colors.selectedColor = Color.white;
            colors.disabledColor = Hex("C8C8C880");
            colors.fadeDuration = 0.1f;
            b.colors = colors;

            var t = Text("Text", img.transform, label, size, ButtonText, TextAnchor.MiddleCenter);
            UIFactory.Stretch(t.rectTransform, 2f);

            // With a null onClick no listener is added, and the button still shows its tints.
            if (onClick != null) b.onClick.AddListener(() => onClick());
            return b;
        }

        /// <summary>
        /// The same plate inverted: for actions that must read as the
        /// recommended one.
        /// </summary>
        public static Button DarkButtonOf(string name, Transform parent, string label,
                                          Action onClick, int size = TextSize)
        {
            var b = Button(name, parent, label, onClick, size);
            // Only the base colour changes, so the inherited tints still multiply over DarkButton.
            // The label is found as the first Text under the button, which is the one Button
            // created.
            b.targetGraphic.color = DarkButton;
            b.GetComponentInChildren<Text>().color = DarkButtonText;
            return b;
        }

        public static void SetLabel(Button b, string label)
        {
            // Uses the same first-Text lookup, so it works for buttons from Button, DarkButtonOf
            // and CloseX.
            SafeText.Set(b.GetComponentInChildren<Text>(), label);
        }

        public static InputField Input(string name, Transform parent, string value,
                                       int maxLength, int size = TextSize, string placeholder = "...")
        {
            // A white Image is the field's background and its target graphic for InputField's
            // tints.
            var img = UIFactory.Image(name, parent, Color.white);
            var input = img.gameObject.AddComponent<InputField>();
            input.targetGraphic = img;

            var text = Text("Text", img.transform, "", size, ButtonText, TextAnchor.MiddleLeft);
            UIFactory.Stretch(text.rectTransform, 0f);
            // Text and placeholder both get 10px horizontal and 2px vertical padding, so the caret
            // and placeholder line up.
            text.rectTransform.offsetMin = new Vector2(10f, 2f);
            text.rectTransform.offsetMax = new Vector2(-10f, -2f);
            // Rich text is off so typed markup shows literally. Overflow keeps a long entry on one
            // line instead of wrapping it.
            text.supportRichText = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;

            var ph = Text("Placeholder", img.transform, placeholder, size,
                          Hex("32323280"), TextAnchor.MiddleLeft);
            ph.fontStyle = FontStyle.Italic;
            UIFactory.Stretch(ph.rectTransform, 0f);
            ph.rectTransform.offsetMin = new Vector2(10f, 2f);
            ph.rectTransform.offsetMax = new Vector2(-10f, -2f);

            input.textComponent = text;
            input.placeholder = ph;
            // InputField treats a limit of 0 as no limit.
            input.characterLimit = maxLength;
            input.customCaretColor = true;
            input.caretColor = Hex("545454");
            input.caretWidth = 2;
            input.selectionColor = Hex("A8CEFFC0");
            // A null value becomes an empty field. It is assigned after textComponent is set so it
            // is drawn at once.
            input.text = value ?? "";
            return input;
        }

        /// <summary>
        /// A vertical list: a ContentSizeFitter layout group grows with its
        /// rows and the viewport clips the overflow.
        /// </summary>
        public static RectTransform ScrollList(string name, Transform parent, Color bg,
                                               float spacing, out ScrollRect scroll,
                                               bool raycastBackground = true)
        {
            // The returned content rect is where rows go. The background is a raycast target by
            // default so wheel and drag events over empty space reach the ScrollRect. With
            // raycastBackground false they register only over raycast children such as ListRow
            // rows.
            var bgImg = UIFactory.Image(name, parent, bg);
            bgImg.raycastTarget = raycastBackground;
            scroll = bgImg.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // 100/6 gives about 16.7 as the sensitivity.
            scroll.scrollSensitivity = WheelPixelsPerNotch / 6f;
            scroll.inertia = true;
            scroll.decelerationRate = 0.135f;
            // Room for the scrollbar on the right.
            const float rightMargin = 12f;

            var viewport = UIFactory.Rect("Viewport", bgImg.transform);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = Vector2.zero;
            // The viewport stops 14px short of the right edge: the 12px scrollbar plus a 2px gap,
            // so rows never run under the bar.
            viewport.offsetMax = new Vector2(-rightMargin - 2f, 0f);
            viewport.gameObject.AddComponent<RectMask2D>();

            var content = UIFactory.Rect("Content", viewport);
            // Content spans the viewport's width and is anchored and pivoted at the top. When
            // ContentSizeFitter grows it, it extends downward and the first row stays at the top.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = content.offsetMax = Vector2.zero;
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = spacing;
            layout.childControlWidth = true;
            // Heights come from each child's preferred height without expansion, so a ListRow
            // keeps its fixed height. The fitter then sums them with spacing: three rows of 40
            // with spacing 4 give 128.
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            var fit = content.gameObject.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The flat scrollbar.
            var trackImg = UIFactory.Image("Scrollbar", bgImg.transform, ScrollTrack);
            // The track is pinned to the right edge at full height and is 12px wide, matching
            // rightMargin.
            trackImg.rectTransform.anchorMin = new Vector2(1f, 0f);
            trackImg.rectTransform.anchorMax = new Vector2(1f, 1f);
            trackImg.rectTransform.pivot = new Vector2(1f, 0.5f);
            trackImg.rectTransform.sizeDelta = new Vector2(12f, 0f);
            trackImg.rectTransform.anchoredPosition = Vector2.zero;
            var slide = UIFactory.Stretch(UIFactory.Rect("Sliding Area", trackImg.transform), 0f);
            var handle = UIFactory.Image("Handle", slide, ScrollHandle);
            UIFactory.Stretch(handle.rectTransform, 0f);
            var bar = trackImg.gameObject.AddComponent<Scrollbar>();
            // BottomToTop matches ScrollRect's vertical position, where 0 is the bottom and 1 is
            // the top.
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.handleRect = handle.rectTransform;
            bar.targetGraphic = handle;

            scroll.viewport = viewport;
            scroll.content = content;
            scroll.verticalScrollbar = bar;
            // Permanent keeps the bar shown even when everything fits, so the 14px viewport inset
            // is never wasted on an empty gap that appears and disappears.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            return content;
        }

        /// <summary>A plate a layout group can size: the row layout's
        /// LayoutElement, shared so no screen re-spells it.</summary>
        public static Image ListRow(string name, Transform parent, float height, Color color)
        {
            // This is a raycast target, unlike Panel's default, so pointer events and a Hoverable
            // on the row work. Min and preferred heights are equal, so the VerticalLayoutGroup
            // gives every row exactly this height.
            var row = Panel(name, parent, color, true);
            var element = row.gameObject.AddComponent<LayoutElement>();
            element.minHeight = element.preferredHeight = height;
            return row;
        }

        /// <summary>A uGUI slider: whole-number values, flat bar and handle,
        /// and a value label after the handle.</summary>
        public static Slider Slider(string name, Transform parent, int min, int max, int value,
                                    Action<int> onChange, Func<int, string> format = null)
        {
            var root = UIFactory.Rect(name, parent);
            var slider = root.gameObject.AddComponent<Slider>();

            var bg = Panel("Background", root, Color.white);
            // The track, fill and handle all sit in the middle band between 35% and 65% of the
            // root's height.
            bg.rectTransform.anchorMin = new Vector2(0f, 0.35f);
            bg.rectTransform.anchorMax = new Vector2(1f, 0.65f);
            bg.rectTransform.offsetMin = bg.rectTransform.offsetMax = Vector2.zero;

            var fillArea = UIFactory.Rect("Fill Area", root);
            fillArea.anchorMin = new Vector2(0f, 0.35f);
            fillArea.anchorMax = new Vector2(1f, 0.65f);
            fillArea.offsetMin = Vector2.zero;
            fillArea.offsetMax = new Vector2(-12f, 0f);
            var fill = Panel("Fill", fillArea, Value);
            // The fill area is inset 12px on the right and the fill itself gets 12px extra width.
            // The handle area is inset 12px on both sides for a 24px handle, so the handle's
            // centre travels the inner width.
            fill.rectTransform.sizeDelta = new Vector2(12f, 0f);

            var slideArea = UIFactory.Rect("Handle Slide Area", root);
            UIFactory.Stretch(slideArea, 0f);
            slideArea.offsetMin = new Vector2(12f, 0f);
            slideArea.offsetMax = new Vector2(-12f, 0f);
            var handle = Panel("Handle", slideArea, Hex("30782E"), true);
            handle.rectTransform.sizeDelta = new Vector2(24f, 0f);

            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.direction = UnityEngine.UI.Slider.Direction.LeftToRight;
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = true;
            // The value is clamped and set before any listener exists, so building the slider
            // never calls onChange.
            slider.value = Mathf.Clamp(value, min, max);

            var valueText = Text("Value", root, "", TextSize, Value, TextAnchor.MiddleLeft);
            // The value label sits outside the root, 14px beyond the middle of its right edge, and
            // is 130 by 30.
            UIFactory.Place(valueText.rectTransform, new Vector2(1f, 0.5f), new Vector2(0f, 0.5f),
                            new Vector2(14f, 0f), new Vector2(130f, 30f));
            // The default format is the plain number. Casting to int is exact because wholeNumbers
            // is on.
            if (format == null) format = v => v.ToString();
            valueText.text = format((int)slider.value);
            // The label is updated before onChange runs, so the callback sees the new text already
            // shown.
            slider.onValueChanged.AddListener(v =>
            {
                valueText.text = format((int)v);
                if (onChange != null) onChange((int)v);
            });
            return slider;
        }

        /// <summary>
        /// A flat checkbox with its label to the left and the box at boxX.
        /// </summary>
        public static Toggle Toggle(string name, Transform parent, string label, bool value,
                                    Action<bool> onChange, float boxX)
        {
            var root = UIFactory.Rect(name, parent);
            var toggle = root.gameObject.AddComponent<Toggle>();

            // The label is boxX - 8 wide, which leaves an 8px gap before the 24px box. With boxX
            // 200 the label spans 0 to 192 and the box 200 to 224.
            UIFactory.Place(Text("Label", root, label, TextSize, Color.white).rectTransform,
                new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(boxX - 8f, 30f));

            var box = Panel("Box", root, Color.white, true);
            UIFactory.Place(box.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                            new Vector2(boxX, 0f), new Vector2(24f, 24f));
            var mark = Panel("Checkmark", box.transform, Hex("30782E"));
            // The checkmark is the Toggle's graphic. Toggle fades it in and out with isOn, and it
            // sits inset inside the box.
            UIFactory.Stretch(mark.rectTransform, 4f);

            toggle.targetGraphic = box;
            toggle.graphic = mark;
            // isOn is set before the listener is added, so the initial value fires no callback.
            toggle.isOn = value;
            toggle.onValueChanged.AddListener(v => { if (onChange != null) onChange(v); });
            return toggle;
        }

        /// <summary>One button per choice: the chosen one green, the rest
        /// grey, exactly one on at a time.</summary>
        public static OptionRow Options(string name, Transform parent, string[] labels,
                                        int index, Action<int> onChange, float buttonWidth)
        {
            // The row starts as an empty rect. OptionRow.Build fills it with the buttons and draws
            // the initial choice.
            var row = UIFactory.Rect(name, parent);
            var sel = row.gameObject.AddComponent<OptionRow>();
            sel.Build(labels, index, onChange, buttonWidth);
            return sel;
        }

        /// <summary>A row of flat equal-width tabs, the active one a
        /// darker panel with a 3px green edge along its top.</summary>
        public static TabRow Tabs(string name, Transform parent, string[] labels, int index,
                                  Action<int> onChange, float tabWidth, float height)
        {
            // Width(labels.Length, tabWidth) gives the total width these tabs will take.
            var row = UIFactory.Rect(name, parent);
            var sel = row.gameObject.AddComponent<TabRow>();
            sel.Build(labels, index, onChange, tabWidth, height);
            return sel;
        }

        /// <summary>An X on a transparent plate that turns red on hover.</summary>
        public static Button CloseX(string name, Transform parent, Action onClick, Color color, int size = 26)
        {
            // A fully transparent image gives the hit area. The tints target the X text, so hover
            // multiplies Danger into the given colour; with white the X turns pure red.
            var img = UIFactory.Image(name, parent, new Color(0f, 0f, 0f, 0f));
            var b = img.gameObject.AddComponent<Button>();
            var t = Text("X", img.transform, "X", size, color, TextAnchor.MiddleCenter);
            t.fontStyle = FontStyle.Bold;
            UIFactory.Stretch(t.rectTransform, 0f);
            b.targetGraphic = t;
            var colors = b.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = Danger;
            colors.pressedColor = Hex("7C7C7C");
            colors.selectedColor = Color.white;
            colors.fadeDuration = 0.1f;
            b.colors = colors;
            b.onClick.AddListener(() => onClick());
            return b;
        }
    }

    /// <summary>
    /// A row of buttons, one chosen at a time. The chosen one keeps
    /// the green every selected control on this screen uses.
    /// </summary>
    public sealed class OptionRow : MonoBehaviour
    {
        /// <summary>
        /// Kept in Build order, so list position i is option i.
        /// </summary>
        private readonly List<Button> buttons = new List<Button>();
        private Action<int> onChange;

        public int Index { get; private set; }

        internal void Build(string[] labels, int index, Action<int> changed, float buttonWidth)
        {
            onChange = changed;
            for (int i = 0; i < labels.Length; i++)
            {
                // A per-iteration copy, so each button's closure selects its own index and not the
                // loop's final value.
                int k = i;
                var b = LobbyStyle.Button("Option" + i, transform, labels[i],
                                          () => Select(k, true), 17);
                // Buttons run left to right with a 6px gap at x = i * (buttonWidth + 6). With
                // width 100 they start at 0, 106 and 212.
                UIFactory.Place(b.transform as RectTransform,
                                new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                                new Vector2(i * (buttonWidth + 6f), 0f),
                                new Vector2(buttonWidth, 32f));
                buttons.Add(b);
            }
            Select(index, false);
        }

        public void Select(int index, bool notify)
        {
            // An out-of-range index snaps to the nearest end, so -3 selects the first option and
            // 99 the last.
            Index = Mathf.Clamp(index, 0, buttons.Count - 1);
            for (int i = 0; i < buttons.Count; i++)
                buttons[i].targetGraphic.color = i == Index ? LobbyStyle.Value : LobbyStyle.ButtonFill;
            // With notify true, onChange fires even when the index did not change.
            if (notify && onChange != null) onChange(Index);
        }

        public void SetInteractable(bool on)
        {
            // Disabled buttons take the semi-transparent disabled tint from LobbyStyle.Button.
            foreach (var b in buttons) b.interactable = on;
        }

        public Button OptionButton(int index) { return buttons[index]; }
    }

    /// <summary>
    /// A flat tab bar: one flat panel per name, the active one a
    /// darker panel with a 3px green edge along its own top, inactive
    /// tabs' type faint.
    /// </summary>
    public sealed class TabRow : MonoBehaviour
    {
        /// <summary>
        /// These four lists are parallel: entry i in each belongs to tab i, so all are appended
        /// together in Build.
        /// </summary>
        private readonly List<Button> tabs = new List<Button>();
        private readonly List<Hoverable> fills = new List<Hoverable>();
        private readonly List<Text> labels = new List<Text>();
        private readonly List<GameObject> edges = new List<GameObject>();
        private Action<int> onChange;

        const float Gap = 4f;
        static readonly Color Faint = LobbyStyle.Hex("00000028");
        static readonly Color FaintHover = LobbyStyle.Hex("00000046");
        static readonly Color FaintText = LobbyStyle.Hex("BDBDBD");

        public int Index { get; private set; }

        /// <summary>
        /// Spacing matches Build: 3 tabs of 120 give 360 + 2 * 4 = 368. Max keeps the gap count at
        /// zero for 0 tabs, so the result is 0.
        /// </summary>
        public static float Width(int count, float tabWidth)
        {
            return count * tabWidth + Math.Max(0, count - 1) * Gap;
        }

        internal void Build(string[] names, int index, Action<int> changed, float width, float height)
        {
            onChange = changed;
            for (int i = 0; i < names.Length; i++)
            {
                int k = i;
                var img = UIFactory.Image("Tab" + i, transform, Faint);
                // Tabs are placed from the bottom-left at x = i * (width + Gap), the same spacing
                // Width computes.
                UIFactory.Place(img.rectTransform, Vector2.zero, Vector2.zero,
                                new Vector2(i * (width + Gap), 0f), new Vector2(width, height));
                var button = img.gameObject.AddComponent<Button>();
                // Button tints are off because Hoverable drives the fill colour. A tint would
                // multiply over it.
                button.transition = Selectable.Transition.None;
                button.targetGraphic = img;
                button.onClick.AddListener(() => Select(k, true));
                var label = LobbyStyle.Text("Text", img.transform, names[i], LobbyStyle.TextSize,
                                            FaintText, TextAnchor.MiddleCenter);
                UIFactory.Stretch(label.rectTransform, 2f);
                var edge = LobbyStyle.Panel("Edge", img.transform, LobbyStyle.Value).rectTransform;
                // After placement the anchors are widened across the top edge. With a sizeDelta
                // width of 0 the 3px edge spans the tab's full width.
                UIFactory.Place(edge, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                                Vector2.zero, new Vector2(0f, 3f));
                edge.anchorMin = new Vector2(0f, 1f);
                edge.anchorMax = new Vector2(1f, 1f);
                tabs.Add(button);
                // Hoverable.Add also sets the image to Faint right away.
                fills.Add(Hoverable.Add(img, Faint, FaintHover));
                labels.Add(label);
                edges.Add(edge.gameObject);
            }
            Select(index, false);
        }

        public void Select(int index, bool notify)
        {
            Index = Mathf.Clamp(index, 0, tabs.Count - 1);
            for (int i = 0; i < tabs.Count; i++)
            {
                bool on = i == Index;
                // The active tab uses Well for both states, so hovering it shows no change. The
                // fills update on Hoverable's next Update, while labels and edges change here
                // immediately.
                fills[i].Regular = on ? LobbyStyle.Well : Faint;
                fills[i].Hover = on ? LobbyStyle.Well : FaintHover;
                labels[i].color = on ? Color.white : FaintText;
                edges[i].SetActive(on);
            }
            // With notify true, onChange fires even for the already active tab.
            if (notify && onChange != null) onChange(Index);
        }

        /// <summary>
        /// Indexes the list directly, so an index outside 0..Count-1 throws.
        /// </summary>
        public Button TabButton(int index) { return tabs[index]; }
        public int Count { get { return tabs.Count; } }
    }

    /// <summary>
    /// Steers a panel plate's color by pointer enter/exit, showing the
    /// regular colour while disabled.
    /// </summary>
    public sealed class Hoverable : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Public and read every frame, so changes take effect on the next Update; TabRow.Select
        /// relies on this.
        /// </summary>
        public Color Regular, Hover;
        /// <summary>
        /// Null counts as enabled. When it returns false, Regular is shown even while the pointer
        /// is over the image.
        /// </summary>
        public Func<bool> Enabled;

        private Image image;
        private bool over;

        /// <summary>
        /// The colour is set at once so the image is right before its first Update.
        /// </summary>
        public static Hoverable Add(Image image, Color regular, Color hover, Func<bool> enabled = null)
        {
            var h = image.gameObject.AddComponent<Hoverable>();
            h.image = image;
            h.Regular = regular;
            h.Hover = hover;
            h.Enabled = enabled;
            image.color = regular;
            return h;
        }

        /// <summary>
        /// These events arrive only when the image or a child is a raycast target.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { over = true; }
        public void OnPointerExit(PointerEventData e) { over = false; }

        private void Update()
        {
            // The colour is rewritten every frame, which overrides any direct write to
            // image.color. Change Regular or Hover instead.
            if (image != null)
                image.color = over && (Enabled == null || Enabled()) ? Hover : Regular;
        }
    }
}
