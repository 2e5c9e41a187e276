// Stand-in for StandaloneFileBrowser (SFB, the native file dialog plug-in): the console's `pick` answers the dialog;
// with no pick queued the dialog is cancelled (an empty result).
using StandIn;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    public static class StandaloneFileBrowser
    {
        /// <summary>The picked path (one, whatever multiselect says), or none when the dialog is cancelled.</summary>
        public static string[] OpenFilePanel(string title, string directory, string extension, bool multiselect)
        {
            var path = Terminal.TakePick();
            return path == null ? new string[0] : new[] { path };
        }
    }
}
