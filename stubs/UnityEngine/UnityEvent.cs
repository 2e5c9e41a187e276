// Stand-in for UnityEngine.Events.UnityEvent (Unity engine): listeners added by code or wired by a scene builder.
namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private UnityAction listeners;

        public void AddListener(UnityAction call) => listeners += call;
        public void Invoke() => listeners?.Invoke();
    }
}
