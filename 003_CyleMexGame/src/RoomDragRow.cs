using UnityEngine;
using UnityEngine.EventSystems;

namespace CyleMex.Game
{
    /// <summary>Goes on each room seat row and hands its drag events to the room panel.</summary>
    public sealed class RoomDragRow : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public RoomPanel Panel;
        public int MemberId;
        public string Label;
        /// <summary>
        /// The panel owns the drag state; this row only forwards its own identity and the pointer
        /// data.
        /// </summary>
        public void OnBeginDrag(PointerEventData e) => Panel.BeginDrag(this, e);
        public void OnDrag(PointerEventData e) => Panel.MoveGhost(e);
        public void OnEndDrag(PointerEventData e) => Panel.EndDrag();
    }

    /// <summary>A drop target for a dragged row: a drop here moves the row to Slot.</summary>
    public sealed class RoomDropZone : MonoBehaviour, IDropHandler
    {
        public RoomPanel Panel;
        public int Slot;
        /// <summary>
        /// A DraggingId of 0 counts as no drag in progress, so drops that arrive without a row
        /// being dragged are ignored.
        /// </summary>
        public void OnDrop(PointerEventData e) { if (Panel.DraggingId != 0) Panel.Drop(Slot); }
    }
}
