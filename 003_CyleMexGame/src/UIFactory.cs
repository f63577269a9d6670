using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>Small helpers around the uGUI API that keep the menu code readable.</summary>
    public static class UIFactory
    {
        /// The font every label is drawn in.
        public static Font Font { get; set; }

        /// A screen-space canvas that scales with the window — every menu shares this layout.
        public static Canvas CreateCanvas(string name, int sortingOrder)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;

            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Matching height only: the layout keeps its 1080-unit height on any aspect ratio, and
            // width varies instead.
            scaler.matchWidthOrHeight = 1f;

            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        /// uGUI needs an event system to be driven; the new Input System's module is used.
        public static void EnsureEventSystem()
        {
            // Only one event system may drive uGUI; an existing one is kept.
            if (EventSystem.current != null) return;
            var go = new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
            // Kept across scene loads so later menus find it through EventSystem.current.
            Object.DontDestroyOnLoad(go);
        }

        public static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // false keeps local values, so the new rect is not adjusted to preserve a world
            // position.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// Anchors a rect to a point on its parent — the layout language for every overlay in the client:
        /// a named anchor, where that anchor sits on the rect, an offset from there, and the size.
        public static RectTransform Place(this RectTransform rt, Vector2 anchor, Vector2 pivot,
            Vector2 offset, Vector2 size)
        {
            // Min and max set to one point makes sizeDelta the real size, independent of the
            // parent's size.
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = offset;
            rt.sizeDelta = size;
            return rt;
        }

        /// A UI component's transform is its RectTransform: the same placement, reached through <c>x.transform</c>.
        public static RectTransform Place(this Transform t, Vector2 anchor, Vector2 pivot,
            Vector2 offset, Vector2 size) => Place((RectTransform)t, anchor, pivot, offset, size);

        public static RectTransform Stretch(this RectTransform rt, float inset = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            // Positive inset shrinks the rect inward on all four sides.
            rt.offsetMax = new Vector2(-inset, -inset);
            return rt;
        }

        public static Image Image(string name, Transform parent, Color color, Sprite sprite = null)
        {
            var image = Rect(name, parent).gameObject.AddComponent<Image>();
            image.color = color;
            image.sprite = sprite;
            return image;
        }

        public static Text Label(string name, Transform parent, string text, int size,
            Color color, TextAnchor align = TextAnchor.MiddleLeft)
        {
            var t = Rect(name, parent).gameObject.AddComponent<Text>();
            t.font = Font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            // Every label is bold by default; Paragraph sets its own style afterwards.
            t.fontStyle = FontStyle.Bold;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // Labels never block clicks meant for what lies beneath.
            t.raycastTarget = false;
            return t;
        }
    }
}
