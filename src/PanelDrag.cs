using UnityEngine;
using UnityEngine.EventSystems;

namespace BagOHeim
{
    // The standard "drag this by its header" behavior every game window has.
    //
    // It works in the parent's own units (the game scales its UI canvas), and a double click
    // raises Reset.
    internal class PanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler
    {
        public RectTransform Target;

        // Moved is raised with each drag step, Dropped when the drag ends.
        public System.Action<Vector2> Moved;
        public System.Action Dropped;
        public System.Action Reset;

        public void OnBeginDrag(PointerEventData eventData) { }

        public void OnDrag(PointerEventData eventData)
        {
            if (Target == null || Target.parent == null)
            {
                return;
            }
            // Screen pixels are divided by the parent's scale. At scale 2, a 10-pixel drag moves
            // the panel 5 units. The floor keeps a zero scale from dividing by zero.
            var scale = Mathf.Max(0.0001f, Target.parent.lossyScale.x);
            Moved?.Invoke(eventData.delta / scale);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            Dropped?.Invoke();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // A single click does nothing. Only the second click of a quick pair raises Reset.
            if (eventData.clickCount >= 2)
            {
                Reset?.Invoke();
            }
        }
    }
}
