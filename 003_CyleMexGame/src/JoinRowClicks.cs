using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CyleMex.Game
{
    /// <summary>A browser list row's double click and hover, reported to the panel that owns the row.</summary>
    public sealed class JoinRowClicks : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public Action DoubleClicked;
        public Action<bool> Hovered;

        /// <summary>
        /// Single clicks go to the row's Button; only the second and later clicks of a left-button
        /// click trigger this.
        /// </summary>
        public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left && e.clickCount >= 2) DoubleClicked?.Invoke(); }
        /// <summary>
        /// Enter and exit only report true or false; the panel decides what is hovered.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) => Hovered?.Invoke(true);
        public void OnPointerExit(PointerEventData e) => Hovered?.Invoke(false);
    }
}
