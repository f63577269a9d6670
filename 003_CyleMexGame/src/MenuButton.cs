using System;
using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>A button in the game's style: rounded corners, a flat border, uppercase caps, and a solid
    /// fill from the styles the products use. Being a <see cref="Selectable"/> it takes part in keyboard and
    /// gamepad navigation as normal — the caller's job is to point
    /// <see cref="MenuScreen.DefaultSelection"/> at the one that should have it.
    ///
    /// The styles are <see cref="ButtonStyle"/>'s: the accent fill, the neutral panel, red, and a neutral
    /// panel with red caps that turns red when lit.</summary>
    public sealed class MenuButton : Selectable, IPointerClickHandler, ISubmitHandler
    {
        private Box box;
        private Text label;
        private Text hint;
        private ButtonStyle style;
        private bool selectedLook;
        private Action onClick;

        public Text LabelText => label;
        public Transform Content => box.Fill.transform;
        public RectTransform Rect => (RectTransform)transform;

        /// Keeps the button's selected frame on regardless of focus, e.g. to mark the chosen option.
        public bool Chosen
        {
            get => selectedLook;
            set
            {
                selectedLook = value;
                Apply(currentSelectionState, true);
            }
        }

        public static MenuButton Create(string name, Transform parent, string text, Action onClick,
            ButtonStyle style = ButtonStyle.Normal, int fontSize = 22, string hintText = null)
        {
            // A white fill; Apply sets the real colour for the style and state.
            var box = UITheme.Box(name, parent, Color.white);
            var button = box.Root.gameObject.AddComponent<MenuButton>();
            button.box = box;
            button.style = style;
            button.onClick = onClick;
            button.transition = Transition.None;      // Everything draws itself in Apply (selection included).

            button.label = UITheme.Label("Label", box.Fill.transform, text?.ToUpperInvariant(),
                fontSize, UITheme.Bright, TextAnchor.MiddleCenter, false);
            // Ten units of padding keep the caps clear of the border.
            UIFactory.Stretch(button.label.rectTransform, 10f);

            if (!string.IsNullOrEmpty(hintText))
            {
                button.hint = UITheme.Label("Hint", box.Fill.transform, hintText, UITheme.SmallSize,
                    UITheme.Muted, TextAnchor.MiddleRight, false);
                UIFactory.Stretch(button.hint.rectTransform);
                // Right-aligned hint, pulled in 20 units from the right edge; it shares the fill
                // with the centred label.
                button.hint.rectTransform.offsetMax = new Vector2(-20f, 0f);
            }

            // Selectable needs a target graphic; the border covers the whole button, so it takes
            // the pointer.
            button.targetGraphic = box.Border;
            button.Apply(SelectionState.Normal, true);
            return button;
        }

        public void SetText(string text) => label.text = text?.ToUpperInvariant();

        public void SetStyle(ButtonStyle s)
        {
            style = s;
            Apply(currentSelectionState, true);
        }

        // Clicked with the mouse — only while the pointer is over the button, so dragging away cancels it.
        public void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left) Press();
        }

        // Triggered by keyboard or gamepad submit when selected.
        public void OnSubmit(BaseEventData e) => Press();

        private void Press()
        {
            // Guards submit as well as click, so a disabled or hidden button does nothing either
            // way.
            if (!isActiveAndEnabled || !IsInteractable()) return;
            onClick?.Invoke();
        }

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            Apply(state, instant);
        }

        /// Fill, border and caps for a selection state: brighter when highlighted or selected, darker and
        /// with its caps dropped while pressed, greyed out when disabled.
        private void Apply(SelectionState state, bool instant)
        {
            // DoStateTransition can run from Selectable's own enable before Create has assigned
            // box and label.
            if (box.Fill == null || label == null) return;

            bool lit = state == SelectionState.Highlighted || state == SelectionState.Selected;
            bool pressed = state == SelectionState.Pressed;
            bool dead = state == SelectionState.Disabled;

            var fill = style switch
            {
                ButtonStyle.Primary => (lit || pressed) ? UITheme.AccentHover : UITheme.Accent,
                ButtonStyle.Danger => (lit || pressed) ? UITheme.DangerHover : UITheme.Danger,
                ButtonStyle.DangerGhost => (lit || pressed) ? UITheme.Danger : UITheme.Raised,
                _ => (lit || pressed) ? UITheme.RaisedHover : UITheme.Raised,
            };
            var cap = style == ButtonStyle.Primary ? UITheme.Ink
                : style == ButtonStyle.DangerGhost && !(lit || pressed) ? UITheme.Danger : UITheme.Bright;
            // Scaling darkens the colour but also scales alpha, hence alpha reset to 1 below.
            if (pressed) fill *= 0.85f;     // It gives slightly under the finger.
            fill.a = 1f;

            var frame = lit || selectedLook ? (style == ButtonStyle.Primary ? UITheme.Accent : Color.white) : UITheme.Ink;   // The selection brightens the black outline.

            // Disabled overrides every style and the Chosen frame.
            if (dead)
            {
                fill = UITheme.Raised * 0.8f;
                fill.a = 1f;
                cap = UITheme.Faint;
                frame = UITheme.Ink;
            }

            box.Fill.color = fill;
            box.Border.color = frame;
            // Must match UITheme.Border (3) in the plain state, or the fill would jump when first
            // styled.
            UIFactory.Stretch(box.Fill.rectTransform, lit || selectedLook ? 4f : 3f);   // The selection thickens the outline by one pixel.

            label.color = cap;
            if (hint != null) hint.color = style == ButtonStyle.Primary ? UITheme.WithAlpha(UITheme.Ink, 0.7f) : UITheme.Muted;
            // Only y moves, so the horizontal layout set by Stretch is kept.
            label.rectTransform.anchoredPosition = new Vector2(label.rectTransform.anchoredPosition.x, pressed ? -2f : 0f);
        }
    }
}
