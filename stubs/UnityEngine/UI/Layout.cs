// Stand-in for uGUI's layout and effect components (UnityEngine.UI): their settings are data.
// The one layout pass: Canvas.ForceUpdateCanvases sizes a vertical size fitter's height to its
// layout group's rows; otherwise RectTransforms keep the sizes and positions code gives them.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        /// <summary>
        /// Setting these does not change the canvas's scaleFactor here, which uGUI's CanvasScaler
        /// updates from the scale mode.
        /// </summary>
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster { }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }

        /// <summary>Sets the height of every active vertical fitter to its rows' height.</summary>
        internal static void FitAll()
        {
            // horizontalFit is ignored, and fitters without a horizontal or vertical layout group
            // stay as they are, where uGUI fits either axis on each layout rebuild.
            foreach (var fit in FindObjectsOfType<ContentSizeFitter>())
                if (fit.verticalFit != FitMode.Unconstrained && fit.GetComponent<HorizontalOrVerticalLayoutGroup>() != null)
                {
                    var rt = (RectTransform)fit.transform;
                    rt.sizeDelta = new Vector2(rt.sizeDelta.x, Height(rt));
                }
        }

        // A row's height: its LayoutElement's, a nested group's rows', or its own rect's.
        static float Height(RectTransform rt)
        {
            var element = rt.GetComponent<LayoutElement>();
            if (element != null && (element.minHeight >= 0f || element.preferredHeight >= 0f))
                return Mathf.Max(element.minHeight, element.preferredHeight);
            var group = rt.GetComponent<HorizontalOrVerticalLayoutGroup>();
            // Components such as Text are not asked for their preferred height here, as uGUI's
            // layout would ask them.
            if (group == null) return rt.rect.height;
            float sum = 0f, max = 0f;
            int rows = 0;
            for (int i = 0; i < rt.childCount; i++)
                if (rt.GetChild(i) is RectTransform child && child.gameObject.activeSelf)
                {
                    float h = Height(child);
                    sum += h; max = Mathf.Max(max, h); rows++;
                }
            return group.padding.vertical + (group is VerticalLayoutGroup ? sum + group.spacing * Mathf.Max(0, rows - 1) : max);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        protected Graphic graphic => GetComponent<Graphic>();
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        private Vector2 m_Normalized = new Vector2(0f, 1f);

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>
        /// Changing the scrollbar's value does not scroll here, whereas uGUI's ScrollRect listens
        /// to it and moves the content.
        /// </summary>
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        /// <summary>0..1 on each axis, 1 at the top; kept as data (no layout to scroll).</summary>
        public Vector2 normalizedPosition
        {
            get => m_Normalized;
            set
            {
                var v = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
                if (v == m_Normalized) return;
                m_Normalized = v;
                if (verticalScrollbar != null) verticalScrollbar.SetValueWithoutNotify(v.y);
                onValueChanged.Invoke(v);
            }
        }

        public float verticalNormalizedPosition { get => m_Normalized.y; set => normalizedPosition = new Vector2(m_Normalized.x, value); }
    }
}
