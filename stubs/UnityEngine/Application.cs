// Stand-in for UnityEngine.Application (Unity engine): paths under the stand-in's data folder, and OpenURL.
using System;
using System.IO;
using System.Net.Http;
using StandIn;

namespace UnityEngine
{
    public static class Application
    {
        public static string persistentDataPath => Folder("Persistent");
        public static string dataPath => Folder("Data");
        public static string temporaryCachePath => Folder("Cache");
        public static string streamingAssetsPath => Engine.StreamingAssetsFolder;
        public static bool isPlaying => true;
        public static bool isEditor => false;

        private static string Folder(string name)
        {
            var path = Path.Combine(Engine.DataFolder, name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Prints the URL; an http(s) URL on this machine is requested as a browser would.</summary>
        public static void OpenURL(string url)
        {
            System.Console.Out.WriteLine("OpenURL: " + url);
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsLoopback && uri.Scheme.StartsWith("http"))
            {
                _ = new HttpClient().GetAsync(uri).ContinueWith(t => t.Exception, System.Threading.Tasks.TaskScheduler.Default);
            }
        }
    }
}
