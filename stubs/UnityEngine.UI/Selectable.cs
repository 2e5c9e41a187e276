// Stand-in for the uGUI controls (Unity UI package): Selectable and its settings (Select makes it the selected object),
// Button (the console's `click` fires onClick), Scrollbar and Slider. A control can be used when it is interactable and
// no CanvasGroup above it says otherwise.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None = 0 }

        public Mode mode { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None = 0, ColorTint = 1 }

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; }

        /// <summary>Makes this the event system's selected object and tells it so (OnSelect).</summary>
        public void Select()
        {
            if (EventSystem.current != null) EventSystem.current.currentSelectedGameObject = gameObject;
            OnSelect(new BaseEventData(EventSystem.current));
        }

        public virtual void OnSelect(BaseEventData eventData) { }

        /// <summary>Interactable, and every enabled CanvasGroup on this object and above lets it be used.</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                foreach (var group in t.GetComponents<CanvasGroup>())
                {
                    if (group.enabled && !group.interactable) return false;
                }
            }
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [System.Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (IsInteractable() && isActiveAndEnabled) onClick.Invoke();
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight = 0, BottomToTop = 2 }

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }

    /// <summary>A value kept between minValue and maxValue; onValueChanged fires when it changes.</summary>
    public class Slider : Selectable
    {
        [System.Serializable]
        public class SliderEvent : UnityEvent<float> { }

        public enum Direction { LeftToRight = 0 }

        private float valueField;

        public Direction direction { get; set; }
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value
        {
            get => valueField;
            set
            {
                var clamped = Mathf.Clamp(wholeNumbers ? Mathf.Round(value) : value, minValue, maxValue);
                if (clamped == valueField) return;
                valueField = clamped;
                onValueChanged.Invoke(clamped);
            }
        }

        /// <summary>Sets the value (clamped) without firing onValueChanged.</summary>
        public void SetValueWithoutNotify(float input) => valueField = Mathf.Clamp(input, minValue, maxValue);
    }
}
