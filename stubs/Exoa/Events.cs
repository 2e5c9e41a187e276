// Stand-in for Exoa Home Designer's editor events (namespace Exoa.Events): a static delegate the code subscribes to;
// a scene or test raises it with GameEditorEvents.OnRequestButtonAction?.Invoke(action, active).
namespace Exoa.Events
{
    public static class GameEditorEvents
    {
        /// <summary>The editor's buttons.</summary>
        public enum Action { NewProject }

        /// <summary>A button asked for its action (active: its toggle state).</summary>
        public static System.Action<Action, bool> OnRequestButtonAction;
    }
}
