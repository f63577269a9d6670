/*
 * Builds three themed input controls in code: a numeric stepper, a segmented row of buttons and a
 * text field. Each has a static Create that makes the UI objects under a parent, wires button or
 * edit callbacks back into the control, and sets the starting value without firing its change
 * callback. Stepper and Segmented clamp their value into range and restyle or disable buttons when
 * it changes. TextField only configures and returns a Unity InputField.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>
    /// A stepper (‹ 120 ›). Presses that would leave the range do nothing and the
    /// button is disabled at the limit.
    /// </summary>
    public sealed class Stepper : MonoBehaviour
    {
        Text value;
        int min;
        int max;
        /// <summary>
        /// There is no check on sign or size: with a step of 0, Set sees an unchanged value, so
        /// presses do nothing.
        /// </summary>
        int step;
        int current;
        Func<int, string> format;
        Action<int> onChange;
        MenuButton minus;
        MenuButton plus;

        /// <summary>The current value.</summary>
        public int Value => current;

        public static Stepper Create(Transform parent, int min, int max, int step, int value, Action<int> onChange,
                                     Func<int, string> format = null)
        {
            var root = UIFactory.Rect("Stepper", parent);
            var s = root.gameObject.AddComponent<Stepper>();
            s.min = min;
            s.max = max;
            s.step = step;
            s.format = format ?? (v => v.ToString());
            s.onChange = onChange;

            // The lambdas read s.current when pressed, not when built, so each press steps from
            // whatever value is current at that moment.
            s.minus = MenuButton.Create("Minus", root, "−", () => s.Set(s.current - s.step), ButtonStyle.Normal, 28);
            UIFactory.Place(s.minus.Rect, new Vector2(0, .5f), new Vector2(0, .5f), Vector2.zero, new Vector2(52, 48));
            s.plus = MenuButton.Create("Plus", root, "+", () => s.Set(s.current + s.step), ButtonStyle.Normal, 28);
            UIFactory.Place(s.plus.Rect, new Vector2(1, .5f), new Vector2(1, .5f), Vector2.zero, new Vector2(52, 48));

            var box = UITheme.Box("Value", root, fill: UITheme.Sunken, border: UITheme.Ink, borderWidth: 2, radius: 6);
            UIFactory.Stretch(box.Root, 0);
            // The 60-pixel insets clear the 52-pixel buttons anchored at each edge, leaving an
            // 8-pixel gap on each side.
            box.Root.offsetMin = new Vector2(60, 0);
            box.Root.offsetMax = new Vector2(-60, 0);
            s.value = UITheme.Label("Text", box.Fill.transform, "", 22, UITheme.Bright, TextAnchor.MiddleCenter, false);
            UIFactory.Stretch(s.value.rectTransform, 0);

            // Assigned directly rather than through Set, so building never calls onChange; a value
            // of 150 with max 120 shows 120 without any callback.
            s.current = Mathf.Clamp(value, min, max);
            // Refresh reads value, minus and plus, so it can only run once all three exist.
            s.Refresh();
            return s;
        }

        /// <summary>Enables or disables the whole stepper (a read-only row).</summary>
        public void SetInteractable(bool on)
        {
            // Even when turned on, a button that sits at its limit stays disabled.
            minus.interactable = on && current > min;
            plus.interactable = on && current < max;
            value.color = on ? UITheme.Bright : UITheme.Faint;
            // Stored so that later Refresh calls keep a read-only stepper's buttons off.
            enabledLook = on;
        }

        bool enabledLook = true;

        /// <summary>
        /// Clamps the value and reports only real changes. With current 110, step 20 and max 120,
        /// plus gives 130, which clamps to 120, so onChange gets 120. The next press gives 120
        /// again and returns without a callback.
        /// </summary>
        void Set(int v)
        {
            v = Mathf.Clamp(v, min, max);
            if (v == current) return;
            current = v;
            Refresh();
            // Runs after Refresh, so the label and buttons already show the new value when the
            // handler runs.
            onChange?.Invoke(current);
        }

        void Refresh()
        {
            value.text = format(current);
            minus.interactable = enabledLook && current > min;
            plus.interactable = enabledLook && current < max;
        }
    }

    /// <summary>
    /// A segmented control: one row of buttons, the chosen one in the primary style.
    /// </summary>
    public sealed class Segmented : MonoBehaviour
    {
        readonly System.Collections.Generic.List<MenuButton> buttons = new System.Collections.Generic.List<MenuButton>();
        Action<int> onChange;

        /// <summary>The chosen index.</summary>
        public int Index { get; private set; }

        public static Segmented Create(Transform parent, System.Collections.Generic.IList<string> options, int index,
                                       Action<int> onChange, int fontSize = 18)
        {
            var root = UIFactory.Rect("Segmented", parent);
            var s = root.gameObject.AddComponent<Segmented>();
            s.onChange = onChange;
            var layout = root.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 8;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = true;

            for (int i = 0; i < options.Count; i++)
            {
                // A fresh copy for each iteration. A for loop's variable is shared by all
                // closures, so without this copy every button would call Select with
                // options.Count.
                int idx = i;
                s.buttons.Add(MenuButton.Create("Option" + i, root, options[i], () => s.Select(idx, true),
                    ButtonStyle.Normal, fontSize));
            }
            // notify is false so that construction does not call onChange.
            s.Select(index, false);
            return s;
        }

        /// <summary>Chooses a segment; notifies only when asked.</summary>
        public void Select(int index, bool notify)
        {
            // Out-of-range indexes snap to the nearest segment: index 7 with three options selects
            // 2.
            Index = Mathf.Clamp(index, 0, buttons.Count - 1);
            for (int i = 0; i < buttons.Count; i++)
                buttons[i].SetStyle(i == Index ? ButtonStyle.Primary : ButtonStyle.Normal);
            // Unlike Stepper, there is no equality check, so clicking the segment that is already
            // chosen calls onChange again.
            if (notify) onChange?.Invoke(Index);
        }
    }

    /// <summary>
    /// A text box in the theme: a sunken box that wears the accent when focused.
    /// </summary>
    public static class TextField
    {
        public static InputField Create(Transform parent, string value, Action<string> onEndEdit, int maxLength = 16)
        {
            var box = UITheme.Box("Field", parent, fill: UITheme.Sunken, border: UITheme.Line, borderWidth: 2, radius: 6);
            var field = box.Root.gameObject.AddComponent<InputField>();
            // A white base colour lets the ColorBlock tints show unchanged, since Unity multiplies
            // the target graphic's colour by the tint; colorMultiplier 1 keeps the tints unscaled.
            box.Border.color = Color.white;
            field.targetGraphic = box.Border;

            var colors = field.colors;
            colors.highlightedColor = UITheme.Accent;
            colors.selectedColor = UITheme.Accent;
            colors.normalColor = UITheme.Line;
            colors.colorMultiplier = 1;
            field.colors = colors;

            var text = UITheme.Label("Text", box.Fill.transform, value, 22, UITheme.Bright, TextAnchor.MiddleLeft, false);
            UIFactory.Stretch(text.rectTransform, 0);
            text.rectTransform.offsetMin = new Vector2(14, 0);
            text.rectTransform.offsetMax = new Vector2(-14, 0);
            // Typed markup is shown as literal text instead of being parsed as tags.
            text.supportRichText = false;

            field.textComponent = text;
            // maxLength defaults to 16 characters.
            field.characterLimit = maxLength;
            field.caretWidth = 3;
            field.customCaretColor = true;
            field.caretColor = UITheme.Accent;
            field.selectionColor = UITheme.WithAlpha(UITheme.Accent, 0.35f);
            field.text = value;
            // The null-conditional call means onEndEdit may be null. The listener is added after
            // the text is set, so the starting value does not pass through it.
            field.onEndEdit.AddListener(v => onEndEdit?.Invoke(v));
            return field;
        }
    }
}
