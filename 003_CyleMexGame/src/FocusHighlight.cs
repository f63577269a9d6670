/*
 * Draws an outline around the UI control selected through the EventSystem, but only when that
 * selection did not come from a mouse click. Add builds the frame once as a hidden child of the
 * canvas with four thin edge panels. Each LateUpdate reads the current selection and decides
 * whether to show the frame. When shown, it converts the target's corners into canvas space, then
 * centres and sizes the frame around them with a margin. Framed reports which object is currently
 * outlined.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace CyleMex.Game
{
    /// <summary>A keyboard/directional-navigation marker, drawn OUTSIDE and matching the focused
    /// control's rect. Controls selected with the mouse are not framed.</summary>
    public sealed class FocusHighlight : MonoBehaviour
    {
        /// <summary>
        /// Each edge is Thickness thick, and the frame extends Thickness + Margin past every side
        /// of the target.
        /// </summary>
        private const float Thickness = 3f, Margin = 3f;
        /// <summary>
        /// Scratch buffer for GetWorldCorners, reused every frame instead of allocating a new
        /// array.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        private RectTransform frame;
        private GameObject tracked;
        private bool byPointer;

        /// <summary>
        /// Returns null while the frame is hidden, even when a pointer-chosen selection is being
        /// tracked.
        /// </summary>
        public GameObject Framed => frame.gameObject.activeSelf ? tracked : null;

        public static FocusHighlight Add(Canvas canvas)
        {
            var highlight = canvas.gameObject.AddComponent<FocusHighlight>();
            highlight.frame = UIFactory.Rect("FocusFrame", canvas.transform);
            highlight.frame.anchorMin = highlight.frame.anchorMax = highlight.frame.pivot = new Vector2(0.5f, 0.5f);
            // Top edge: stretches across the frame's width at its top with height Thickness. The
            // next three lines lay out the bottom, left and right edges the same way, so every
            // edge sits inside the frame's rect.
            Edge(highlight.frame, new Vector2(0, 1), new Vector2(1, 1), new Vector2(.5f, 1), new Vector2(0, Thickness));
            Edge(highlight.frame, new Vector2(0, 0), new Vector2(1, 0), new Vector2(.5f, 0), new Vector2(0, Thickness));
            Edge(highlight.frame, new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, .5f), new Vector2(Thickness, 0));
            Edge(highlight.frame, new Vector2(1, 0), new Vector2(1, 1), new Vector2(1, .5f), new Vector2(Thickness, 0));
            highlight.frame.gameObject.SetActive(false);
            return highlight;
        }

        private static void Edge(RectTransform frame, Vector2 min, Vector2 max, Vector2 pivot, Vector2 size)
        {
            var rect = LobbyStyle.Panel("Edge", frame, LobbyStyle.ChatName, false).rectTransform;
            rect.anchorMin = min; rect.anchorMax = max; rect.pivot = pivot; rect.sizeDelta = size;
            rect.anchoredPosition = Vector2.zero;
        }

        private void LateUpdate()
        {
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selected != tracked)
            {
                tracked = selected;
                // Decided only when the selection changes. Holding or just releasing either mouse
                // button marks the new selection as pointer-made, and it stays unframed until the
                // selection changes again.
                byPointer = Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButtonUp(0) || Input.GetMouseButtonUp(1);
            }
            // Framed only if the target is active and lies under this canvas.
            RectTransform target = tracked != null && !byPointer && tracked.activeInHierarchy && tracked.transform.IsChildOf(transform)
                ? tracked.transform as RectTransform : null;
            if (frame.gameObject.activeSelf != (target != null)) frame.gameObject.SetActive(target != null);
            if (target == null) return;
            RectTransform coordinateRoot = (RectTransform)transform;
            target.GetWorldCorners(Corners);
            // World corners 0 and 2 are bottom-left and top-right; they are mapped into the
            // canvas's local space.
            Vector2 bottomLeft = coordinateRoot.InverseTransformPoint(Corners[0]);
            Vector2 topRight = coordinateRoot.InverseTransformPoint(Corners[2]);
            frame.anchoredPosition = (bottomLeft + topRight) / 2f;
            // For example, a 100×40 target gives a 112×52 frame, since (3 + 3) × 2 = 12. The
            // 3-unit edges sit inside that, leaving a 3-unit gap around the target.
            frame.sizeDelta = new Vector2(Mathf.Abs(topRight.x - bottomLeft.x), Mathf.Abs(topRight.y - bottomLeft.y)) + Vector2.one * (Thickness + Margin) * 2f;
            frame.SetAsLastSibling();
        }
    }
}
