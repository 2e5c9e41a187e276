// Stand-in for UnityEngine.Application, SystemLanguage and SystemInfo (Unity engine): paths under the stand-in's data
// folder, OpenURL, the machine's platform and language, camera and microphone permission (granted, as on a desktop) and
// a description of the machine (no graphics device).
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using StandIn;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13 }

    public enum UserAuthorization { WebCam = 1, Microphone = 2 }

    public enum SystemLanguage { Chinese = 6, English = 10, Japanese = 22, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42 }

    public static partial class Application
    {
        private static CancellationTokenSource exitSource = new CancellationTokenSource();

        public static string persistentDataPath => Folder("Persistent");
        public static string dataPath => Folder("Data");
        public static string temporaryCachePath => Folder("Cache");
        public static string streamingAssetsPath => Engine.StreamingAssetsFolder;
        public static bool isPlaying => true;
        public static bool isEditor => false;

        /// <summary>The player of the machine's operating system.</summary>
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        /// <summary>A desktop player needs no permission for the camera or microphone: done at once, granted.</summary>
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode)
        {
            var operation = new AsyncOperation();
            operation.Complete();
            return operation;
        }

        public static bool HasUserAuthorization(UserAuthorization mode) => true;

        /// <summary>The project's bundle version (Unity's default: the repository has no ProjectSettings).</summary>
        public static string version => "1.0";

        /// <summary>The page URL of a WebGL build: empty in a desktop player.</summary>
        public static string absoluteURL => string.Empty;

        /// <summary>Cancelled when the program quits.</summary>
        public static CancellationToken exitCancellationToken => exitSource.Token;

        /// <summary>The language of the machine's user interface (CultureInfo.CurrentUICulture).</summary>
        public static SystemLanguage systemLanguage
        {
            get
            {
                var culture = CultureInfo.CurrentUICulture;
                switch (culture.TwoLetterISOLanguageName)
                {
                    case "ja": return SystemLanguage.Japanese;
                    case "en": return SystemLanguage.English;
                    case "zh":
                        return culture.Name.StartsWith("zh-Hant") || culture.Name is "zh-TW" or "zh-HK" or "zh-MO"
                            ? SystemLanguage.ChineseTraditional
                            : SystemLanguage.ChineseSimplified;
                    default: return SystemLanguage.Unknown;
                }
            }
        }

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

        /// <summary>Cancels exitCancellationToken; the next run of the engine gets a fresh one (Engine.Quit).</summary>
        internal static void Exit()
        {
            var source = exitSource;
            exitSource = new CancellationTokenSource();
            source.Cancel();
        }
    }

    public static class SystemInfo
    {
        /// <summary>A stable identifier of this machine and user (a SHA-1 of their names, in hex).</summary>
        public static string deviceUniqueIdentifier =>
            Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName))).ToLowerInvariant();

        public static string operatingSystem => RuntimeInformation.OSDescription;

        /// <summary>The name the engine gives when it runs without a graphics device.</summary>
        public static string graphicsDeviceName => "Null Device";

        /// <summary>The largest texture side a common desktop GPU takes.</summary>
        public static int maxTextureSize => 16384;

        /// <summary>Every render texture format there is here (ARGB32) can be rendered into.</summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }
}
