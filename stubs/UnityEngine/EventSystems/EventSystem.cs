// Stand-in for UnityEngine.EventSystems (uGUI's event system): the selection, the handler dispatch
// and the graphic raycast that finds the UI object under the pointer are real.
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        private GameObject selected;
        private bool selecting;

        public GameObject currentSelectedGameObject => selected;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (current == null) current = this;
        }

        protected override void OnDisable()
        {
            if (current == this) current = null;
            base.OnDisable();
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A selection changed from inside OnSelect / OnDeselect is ignored, as in Unity.
            if (selecting || selected == this.selected) return;
            selecting = true;
            try
            {
                if (this.selected != null) ExecuteEvents.Execute(this.selected, pointer, ExecuteEvents.deselectHandler);
                this.selected = selected;
                if (selected != null) ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
            }
            finally { selecting = false; }
        }

        public bool IsPointerOverGameObject() => Mouse.current != null && Raycast(Mouse.current.position.ReadValue()) != null;

        /// <summary>The UI object at the screen point, as uGUI's graphic raycast finds it: the topmost enabled graphic
        /// that is a raycast target and holds the point, on a drawn canvas with a raycaster, in no canvas group that
        /// lets raycasts through; a higher sorting order is on top, and in one order what is drawn later.</summary>
        internal static GameObject Raycast(Vector2 point)
        {
            GameObject top = null;
            int topOrder = int.MinValue;
            foreach (GameObject root in Lifecycle.Roots()) Raycast(root.transform, point, null, ref top, ref topOrder);
            return top;
        }

        private static void Raycast(Transform t, Vector2 point, int? order, ref GameObject top, ref int topOrder)
        {
            if (!t.gameObject.activeSelf) return;
            if (t.GetComponent<Canvas>() is Canvas canvas)
            {
                if (!canvas.enabled) return;
                order = t.GetComponent<GraphicRaycaster>() is GraphicRaycaster r && r && r.enabled ? canvas.sortingOrder : null;
            }
            if (order >= topOrder && t.GetComponent<Graphic>() is Graphic g && g.enabled && g.raycastTarget
                && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, point) && CanvasGroup.Allows(t.gameObject, c => c.blocksRaycasts))
            {
                top = t.gameObject;
                topOrder = order.Value;
            }
            for (int i = 0; i < t.childCount; i++) Raycast(t.GetChild(i), point, order, ref top, ref topOrder);
        }

        protected virtual void Update()
        {
            var module = GetComponent<BaseInputModule>();
            if (module != null && module.isActiveAndEnabled) module.Process();
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        protected EventSystem eventSystem => GetComponent<EventSystem>();

        /// <summary>Once a frame, from the event system: the selected object hears about the
        /// frame (an input field reads its typing there).</summary>
        public virtual void Process() => SendUpdateEventToSelectedObject();

        /// <summary>True when the selected object used the event.</summary>
        protected bool SendUpdateEventToSelectedObject()
        {
            var es = eventSystem;
            if (es == null || es.currentSelectedGameObject == null) return false;
            var data = new BaseEventData(es);
            ExecuteEvents.Execute(es.currentSelectedGameObject, data, ExecuteEvents.updateSelectedHandler);
            return data.used;
        }
    }

    public abstract class BaseRaycaster : UIBehaviour { }

    public abstract class AbstractEventData
    {
        protected bool m_Used;
        public virtual bool used => m_Used;
        public virtual void Use() => m_Used = true;
    }

    public class BaseEventData : AbstractEventData
    {
        private readonly EventSystem eventSystem;
        public BaseEventData(EventSystem eventSystem) { this.eventSystem = eventSystem; }
        public GameObject selectedObject
        {
            get => eventSystem == null ? null : eventSystem.currentSelectedGameObject;
            set => eventSystem?.SetSelectedGameObject(value, this);
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }
        public int clickCount { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
    }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 moveVector { get; set; }
        public MoveDirection moveDir { get; set; }
    }

    public enum MoveDirection { Left, Up, Right, Down, None }
}
