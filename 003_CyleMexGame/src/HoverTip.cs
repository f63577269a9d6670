/*
 * Shows a single shared tooltip box while the pointer is over any control carrying this component.
 * Add attaches the component or reuses an existing one and stores the text delegate. On pointer
 * enter, the delegate is evaluated and, if the result is non-empty, this instance becomes the
 * static owner. The box is built lazily and filled, and Update keeps it next to the mouse. Exit or
 * disable hides the box only when this instance is still the owner, so a late exit from an earlier
 * control cannot hide a newer tip.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>Themed mouse tooltip. Attach to any interactable; the text is read lazily via
    /// delegate so it stays live. A single shared, click-through canvas backs all tips.</summary>
    public sealed class HoverTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Evaluated on each pointer enter; the text is not refreshed while the tip stays open.
        /// </summary>
        public Func<string> Text;

        private static RectTransform box;
        private static Text label;
        private static HoverTip owner;

        public static HoverTip Add(Component target, Func<string> text)
        {
            // Reusing an existing component means a repeated Add replaces the delegate instead of
            // stacking a second tip.
            var tip = target.gameObject.GetComponent<HoverTip>();
            if (tip == null) tip = target.gameObject.AddComponent<HoverTip>();
            tip.Text = text;
            return tip;
        }

        public void OnPointerEnter(PointerEventData e)
        {
            string value = Text?.Invoke();
            if (string.IsNullOrEmpty(value)) return;
            owner = this;
            EnsureBox();
            SafeText.Set(label, value);
            box.gameObject.SetActive(true);
            box.SetAsLastSibling();
            Place();
        }

        public void OnPointerExit(PointerEventData e) { HideIfOwner(); }

        private void OnDisable() { HideIfOwner(); }

        private void HideIfOwner()
        {
            if (owner != this) return;
            owner = null;
            if (box != null) box.gameObject.SetActive(false);
        }

        private void Update()
        {
            if (owner == this && box != null && box.gameObject.activeSelf) Place();
        }

        private void EnsureBox()
        {
            if (box != null) return;
            var canvas = UIFactory.CreateCanvas("Tooltips", 90);
            DontDestroyOnLoad(canvas.gameObject);
            // Without the raycaster, the tip's graphics cannot catch pointer events meant for the
            // control beneath it.
            Destroy(canvas.GetComponent<GraphicRaycaster>());
            var panel = LobbyStyle.Panel("Tip", canvas.transform, LobbyStyle.Hex("202426F0"), false);
            box = panel.rectTransform;
            // The pivot at the top-left and anchors at the parent's bottom-left let Place measure
            // the position from the bottom-left, with the box hanging down and to the right.
            box.pivot = new Vector2(0f, 1f);
            box.anchorMin = box.anchorMax = Vector2.zero;
            label = LobbyStyle.Text("Text", box, "", 16, Color.white, TextAnchor.MiddleLeft);
            UIFactory.Stretch(label.rectTransform, 8);
            var fit = panel.gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var pad = panel.gameObject.AddComponent<HorizontalLayoutGroup>();
            pad.padding = new RectOffset(10, 10, 6, 6);
            pad.childControlWidth = pad.childControlHeight = true;
        }

        private void Place()
        {
            var parent = (RectTransform)box.parent;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Input.mousePosition, null, out Vector2 mouse);
            Vector2 size = parent.rect.size;
            // The mouse point is relative to the parent's centre; adding half the parent's size
            // moves the origin to the bottom-left.
            Vector2 pos = mouse + size / 2f + new Vector2(16f, -22f);
            // For example, on a 1920-wide parent with a 200-wide box, x is capped at 1712, keeping
            // 8 units clear of the right edge. The y clamp keeps the bottom 8 units above the
            // parent's bottom.
            pos.x = Mathf.Min(pos.x, size.x - box.rect.width - 8f);
            pos.y = Mathf.Max(pos.y, box.rect.height + 8f);
            box.anchoredPosition = pos;
        }
    }
}
