// Stand-in for Unity's UI, its events and its event system: the controls keep their state and
// raise their events when the host hands them a click, a drag or typed text. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke()
        {
            foreach (UnityAction listener in _listeners.ToArray())
            {
                listener();
            }
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in _listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 delta;
        public int clickCount;
    }

    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;
        public bool preserveAspect;
        public bool raycastTarget = true;
    }

    public class Text : Behaviour
    {
        public string text = "";
    }

    public class Button : Behaviour, IPointerClickHandler
    {
        public UnityEvent onClick { get; } = new UnityEvent();
        /// <summary>
        /// Any click invokes onClick in this stub, whatever button it came from. Unity's button
        /// reacts only to the left button, and only while it is active and interactable.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) => onClick.Invoke();
    }

    public class Toggle : Behaviour, IPointerClickHandler
    {
        private bool _isOn;
        public UnityEvent<bool> onValueChanged { get; } = new UnityEvent<bool>();

        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value)
                {
                    return;
                }
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void OnPointerClick(PointerEventData eventData) => isOn = !isOn;
    }

    public class InputField : Behaviour
    {
        /// <summary>
        /// This is a plain field here, so setting it raises nothing. In Unity, setting text also
        /// raises onValueChanged.
        /// </summary>
        public string text = "";
        public UnityEvent<string> onEndEdit { get; } = new UnityEvent<string>();
        public bool isFocused { get; private set; }

        public void ActivateInputField() => isFocused = true;

        // Leaving the field ends the edit, as pressing Enter or clicking elsewhere does.
        public void DeactivateInputField()
        {
            isFocused = false;
            onEndEdit.Invoke(text);
        }
    }
}
