using System;
using System.Collections.Generic;
using GameCommons.Unity;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Presentation;
using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>
    /// The mode's own HUD panels — the custom surfaces an action game needs (squad, deliveries,
    /// medals…), built from the mode's declarations through the shared HUD widget view.
    ///
    /// Only one panel is open at a time. Two ways to open one: its own key, or while some
    /// modeState value says yes (the bazaar queue while a shipment leaks).
    /// </summary>
    public sealed class ModeScreensView
    {
        static readonly Color PanelColor = new Color(0.070f, 0.080f, 0.100f, 0.94f);

        readonly List<Screen> screens = new List<Screen>();
        readonly AssetService assets;
        readonly RectTransform root;
        readonly HashSet<string> openWhenSeen = new HashSet<string>(StringComparer.Ordinal);
        readonly RectTransform hintBox;
        readonly Text hintText;
        ModeScreenJson[] bound;
        Screen open;

        /// <summary>A widget with a command (a button, or a clickable row) was used.</summary>
        public event Action<String, String> Command;

        public ModeScreensView(AssetService assets, RectTransform parent)
        {
            this.assets = assets;
            root = UIFactory.Stretch(UIFactory.Rect("ModeScreens", parent));

            hintBox = UIFactory.Image("Hint", root, new Color(0.02f, 0.02f, 0.03f, 0.95f), assets.Whole("DEBUG/white")).rectTransform;
            hintBox.GetComponent<Image>().raycastTarget = false;
            hintText = UIFactory.Label("Text", hintBox, "", 18, UITheme.Bright, TextAnchor.UpperLeft);
            hintText.supportRichText = true;            // item names and formulas are colour-tagged
            hintText.raycastTarget = false;
            hintText.horizontalOverflow = HorizontalWrapMode.Wrap;
            hintText.verticalOverflow = VerticalWrapMode.Overflow;
            UIFactory.Stretch(hintText.rectTransform, 10f);
            hintBox.gameObject.SetActive(false);
        }

        /// <summary>True when a declared single-character key belongs to some mode screen (so the
        /// universal intel panel yields to it instead of opening over it).</summary>
        public bool UsesKey(Char key)
        {
            // Only single-character keys count, and they match regardless of case.
            foreach (var s in screens)
                if (s.Def.key != null && s.Def.key.Length == 1
                    && Char.ToUpperInvariant(s.Def.key[0]) == Char.ToUpperInvariant(key)) return true;
            return false;
        }

        public bool IsOpen => open != null;
        public String OpenId => open == null ? null : open.Def.id;

        static Vector2 AnchorOf(String anchor)
        {
            switch (anchor)
            {
                case "top": return new Vector2(0.5f, 1f);
                case "bottom": return new Vector2(0.5f, 0f);
                case "left": return new Vector2(0f, 0.5f);
                case "right": return new Vector2(1f, 0.5f);
                default: return new Vector2(0.5f, 0.5f);
            }
        }

        /// <summary>(Re)build the panels from the mode's declarations. Every panel takes its
        /// declared colour (a dark default otherwise) and starts hidden.</summary>
        public void Bind(ModeScreenJson[] defs)
        {
            // This is reference equality: the same array rebuilds nothing, while a new array with
            // equal contents rebuilds every panel.
            if (defs == bound) return;
            bound = defs;
            Close();
            foreach (var s in screens) UnityEngine.Object.Destroy(s.Panel.gameObject);
            screens.Clear();
            openWhenSeen.Clear();
            if (defs == null) return;

            foreach (var d in defs)
            {
                // An entry whose key fails IsScreenKey gets no panel at all, so neither its key
                // nor its openWhen can open anything.
                if (d == null || !GameTypeValidator.IsScreenKey(d.key)) continue;
                // Three components give an opaque colour, e.g. [0.2, 0.3, 0.4] gives alpha 1.
                // Fewer than three fall back to PanelColor.
                var panel = UIFactory.Image("Screen_" + d.id, root,
                    d.color != null && d.color.Length >= 3
                        ? new Color(d.color[0], d.color[1], d.color[2], d.color.Length > 3 ? d.color[3] : 1f)
                        : PanelColor, assets.Whole("DEBUG/white")).rectTransform;
                var a = AnchorOf(d.anchor);
                // The declared y is negated, so a positive y moves the panel down from its anchor.
                UIFactory.Place(panel, a, a, new Vector2(d.x, -d.y), new Vector2(d.width, d.height));

                // One origin for the whole panel: widgets are placed from its top-left corner.
                var content = UIFactory.Place(UIFactory.Rect("Origin", panel), new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, Vector2.zero);

                // No scrim beyond the panel's own: the world under an action screen stays visible.
                // The title is this mode's own caption.
                if (!String.IsNullOrEmpty(d.title))
                {
                    var t = UIFactory.Label("Title", panel, d.title, 26, UITheme.Accent, TextAnchor.MiddleLeft);
                    t.fontStyle = FontStyle.Bold;
                    t.raycastTarget = false;
                    UIFactory.Place(t.rectTransform, new Vector2(0, 1), new Vector2(0, 1),
                        new Vector2(18, -10), new Vector2(d.width - 140, 36));
                }
                var closeHint = UIFactory.Label("CloseHint", panel, "[" + d.key.ToUpperInvariant() + "] / Esc", 15, UITheme.Muted, TextAnchor.MiddleRight);
                closeHint.raycastTarget = false;
                UIFactory.Place(closeHint.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-14, -12), new Vector2(160, 30));

                // The shared HUD widget path: ONE view implementation for every custom surface
                // (classHud, mode screens), one fully-worked set of widget kinds inside each panel.
                var view = ClassHudView.ForPanel(assets, content, root);
                view.Bind(new ClassHudJson { id = d.id, widgets = d.widgets ?? Array.Empty<HudWidgetJson>() });
                // The panel's verb bubbles up to this view's Command event.
                view.Clicked += (command, arg) => Command?.Invoke(command, arg);   // bubble the panel's verb up
                panel.gameObject.SetActive(false);

                Key key;
                // A single digit maps to its Digit key, e.g. "5" to Digit5, and a letter is
                // upper-cased, e.g. "q" to Q. A name that fails to parse leaves Key.None, which
                // HandleKeys skips.
                Enum.TryParse((d.key.ToUpperInvariant().Length == 1 && Char.IsDigit(d.key[0]))
                    ? "Digit" + d.key : d.key.ToUpperInvariant(), out key);
                screens.Add(new Screen { Def = d, Panel = panel, View = view, Key = key });
            }
            // The hint stays last in sibling order so it draws above every panel.
            hintBox.SetAsLastSibling();
        }

        /// <summary>Key toggles, plus value-driven open (a panel whose modeState says it should be up).
        /// `keysAllowed` false while an open screen takes the keyboard.
        /// Value-driven panels still appear and close on their own.</summary>
        public void HandleKeys(Func<Key, bool> taken, IHudValues values, bool keysAllowed)
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (keysAllowed && kb != null)
                foreach (var s in screens)
                {
                    if (s.Key == Key.None || taken(s.Key)) continue;
                    // The break means at most one panel toggles per frame; the first declared
                    // matching screen wins.
                    if (kb[s.Key].wasPressedThisFrame) { Toggle(s); break; }
                }

            foreach (var s in screens)
            {
                var key = s.Def.openWhen;
                if (String.IsNullOrEmpty(key)) continue;
                // A Bool counts as itself and a Number counts when it is non-zero. Any Text value
                // counts as on, and every other tag counts as off.
                bool on = values != null && values.TryGet(key, out var v)
                    && (v.Tag == HudTag.Bool ? v.Bool : v.Tag == HudTag.Number ? v.Number != 0f : v.Tag == HudTag.Text);
                // openWhenSeen makes opening edge-triggered. A panel opens only on the frame its
                // value turns on, and only if no panel is open then. If the player closes it while
                // the value stays on, it does not reopen until the value goes off and on again.
                if (on && openWhenSeen.Add(s.Def.id) && open == null)
                {
                    Show(s);
                    // This is set after Show because Show resets it to false.
                    s.OpenedByValue = true;
                }
                else if (!on)
                {
                    openWhenSeen.Remove(s.Def.id);
                    // Only a panel the value opened closes by itself; one opened by its key stays
                    // up.
                    if (open == s && s.OpenedByValue) Close();   // the condition passed: it retreats
                }
            }
        }

        /// <summary>
        /// A null arg reaches subscribers as "".
        /// </summary>
        public void Press(String command, String arg) => Command?.Invoke(command, arg ?? "");

        public void Toggle(String id)
        {
            foreach (var s in screens) if (s.Def.id == id) { Toggle(s); return; }
        }

        void Toggle(Screen s) { if (open == s) Close(); else Show(s); }
        /// <summary>
        /// Show closes the open panel first, so only one is ever active. It then raises the panel,
        /// and the hint above it.
        /// </summary>
        void Show(Screen s) { Close(); open = s; s.OpenedByValue = false; s.Panel.gameObject.SetActive(true); s.Panel.SetAsLastSibling(); hintBox.SetAsLastSibling(); }

        public void Close()
        {
            if (open != null) open.Panel.gameObject.SetActive(false);
            open = null;
            hintBox.gameObject.SetActive(false);
        }

        /// <summary>Refreshes the open screen and the hint of the widget under the cursor; nothing
        /// is drawn while no screen is open.</summary>
        public void Render(IHudValues values, HudContext context)
        {
            if (open == null)
            {
                hintBox.gameObject.SetActive(false);
                return;
            }
            open.View.Render(values, 0, Vector2.zero, context);

            // The hint lives in the viewport (root) space and names exactly one thing: the widget the
            // cursor is on.
            var hint = open.View.HoveredHint;
            bool show = !String.IsNullOrEmpty(hint) && Mouse.current != null;
            hintBox.gameObject.SetActive(show);
            if (!show) return;

            hintText.text = hint;

            // A hint is a floating sheet at the cursor: its height follows the wrapped text and the
            // whole box is kept inside the viewport.
            float scale = root.lossyScale.x > 0f ? root.lossyScale.x : 1f;
            var mouse = Mouse.current.position.ReadValue() / scale;
            // The minimum height is 48, and the extra 22 covers the text's 10-unit inset on each
            // side.
            float h = Mathf.Max(48f, hintText.preferredHeight + 22f);
            var rootSize = root.rect.size;
            // This keeps the box's right edge 8 inside the viewport. For example, with a 1920 wide
            // root and the cursor at 1800, x is min(1822, 1572) = 1572.
            float x = Mathf.Min(mouse.x + 22f, rootSize.x - Width - 8f);
            // Pointer positions count from the bottom-left. The box hangs 22 below the cursor, but
            // its top never drops below h + 8; for example, h = 100 and cursor y = 50 gives 108.
            float y = Mathf.Max(mouse.y - 22f, h + 8f);   // room above the cursor for the height
            UIFactory.Place(hintBox, Vector2.zero, new Vector2(0f, 1f), new Vector2(x, y), new Vector2(Width, h));
        }
        const float Width = 340f;

        void RaiseCommand(string command, string arg) => Command?.Invoke(command, arg);

        sealed class Screen
        {
            public ModeScreenJson Def;
            public RectTransform Panel;
            public ClassHudView View;
            public Key Key;
            public bool OpenedByValue;
        }
    }
}
