// Stand-in for UnityEngine.ScriptableObject, TextAsset and Resources (Unity engine): Resources.Load reads the files
// of the shipped `Resources` folders (text -> TextAsset, `.json` -> a ScriptableObject filled by JsonUtility);
// UnloadUnusedAssets has nothing to free.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public class TextAsset : Object
    {
        private readonly byte[] data;

        public TextAsset(string text) : this(System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty)) { }
        internal TextAsset(byte[] data) => this.data = data;

        public string text => System.Text.Encoding.UTF8.GetString(data);
        public byte[] bytes => data;
        public override string ToString() => text;
    }

    public static class Resources
    {
        private static readonly string[] textExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".md", ".yaml" };

        /// <summary>Every folder named Resources under the parts' sources.</summary>
        internal static IEnumerable<string> Folders =>
            Engine.RepositoryRoot is string root
                ? Directory.EnumerateDirectories(root, "0*").Select(part => Path.Combine(part, "src"))
                    .Where(Directory.Exists)
                    .SelectMany(src => Directory.EnumerateDirectories(src, "Resources", SearchOption.AllDirectories))
                : Enumerable.Empty<string>();

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type type)
        {
            foreach (var folder in Folders)
            {
                var dir = Path.GetDirectoryName(Path.Combine(folder, path));
                if (!Directory.Exists(dir)) continue;
                foreach (var file in Directory.EnumerateFiles(dir, Path.GetFileName(path) + ".*"))
                {
                    var asset = LoadFile(file, type);
                    if (asset != null && type.IsInstanceOfType(asset)) return asset;
                }
            }
            return null;
        }

        /// <summary>Every asset of that type in the folder (of every Resources folder).</summary>
        public static Object[] LoadAll(string path, Type type) =>
            Folders.Select(folder => Path.Combine(folder, path)).Where(Directory.Exists)
                .SelectMany(dir => Directory.EnumerateFiles(dir)).Select(file => LoadFile(file, type))
                .Where(asset => asset != null && type.IsInstanceOfType(asset)).ToArray();

        /// <summary>The stand-in holds no unused assets to free: the operation is done at once.</summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            var operation = new AsyncOperation();
            operation.Complete();
            return operation;
        }

        /// <summary>
        /// Loads only a .json file, read into a ScriptableObject by JsonUtility, or a file with a
        /// text extension, read as a TextAsset; any other file or requested type gives null,
        /// whereas Unity also loads imported assets such as textures, audio and prefabs.
        /// </summary>
        private static Object LoadFile(string file, Type type)
        {
            var extension = Path.GetExtension(file).ToLowerInvariant();
            var name = Path.GetFileNameWithoutExtension(file);
            if (typeof(ScriptableObject).IsAssignableFrom(type) && extension == ".json")
            {
                var asset = ScriptableObject.CreateInstance(type);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), asset);
                asset.name = name;
                return asset;
            }
            if (type.IsAssignableFrom(typeof(TextAsset)) && textExtensions.Contains(extension))
            {
                return new TextAsset(File.ReadAllBytes(file)) { name = name };
            }
            return null;
        }
    }
}
