// Stand-in for UnityEngine.EventSystems (Unity uGUI package): the pointer events that the console's `click` sends
// (down, up, then click, with the left button) and its `drag` (down, drags, then up), the event system that keeps the
// selected object, and the handlers and event data of moves, exits and scrolls (which the console does not send).
namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerMoveHandler : IEventSystemHandler
    {
        void OnPointerMove(PointerEventData eventData);
    }

    public interface IScrollHandler : IEventSystemHandler
    {
        void OnScroll(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    /// <summary>Sent by the console's `drag`, between the pointer's down and up.</summary>
    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public class EventSystem : MonoBehaviour
    {
        /// <summary>The event system last enabled.</summary>
        public static EventSystem current { get; set; }

        /// <summary>The object the last click selected (console `click` on a UI control).</summary>
        public GameObject currentSelectedGameObject { get; internal set; }

        /// <summary>The input module on the event system's object, if any.</summary>
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();

        private void OnEnable() => current = this;

        private void OnDisable()
        {
            if (current == this) current = null;
        }
    }

    public abstract class BaseInputModule : MonoBehaviour
    {
        /// <summary>The scroll as wheel ticks: one tick a unit of scroll.</summary>
        public virtual Vector2 ConvertPointerEventScrollDeltaToTicks(Vector2 scrollDelta) => scrollDelta;
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }
        public int clickCount { get; set; }
        public Vector2 position { get; set; }

        /// <summary>How far the pointer moved since the last event.</summary>
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }

        /// <summary>The pen's pressure, 0..1.</summary>
        public float pressure { get; set; }
    }
}
