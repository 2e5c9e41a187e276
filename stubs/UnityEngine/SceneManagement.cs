// Stand-in for UnityEngine.SceneManagement (Unity engine): scenes are the builders registered with StandIn.Scenes;
// LoadScene and the async calls take effect at the start of the next frame, as in the engine.
using System.Linq;
using StandIn;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// A Scene wraps one engine scene record and compares, hashes and validates by that record
    /// alone, so a default Scene is invalid; SceneManager finds scenes in the engine's loaded list
    /// and queues loads and unloads, completing any returned operation when the queued step runs.
    /// </summary>
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        private readonly Engine.SceneData data;

        internal Scene(Engine.SceneData data) => this.data = data;

        public string name => data?.name;
        public int buildIndex => data?.buildIndex ?? -1;

        /// <summary>Scenes here are built by code, not loaded from files: the path is the scene's name.</summary>
        public string path => data?.name ?? string.Empty;
        public bool isLoaded => data?.isLoaded ?? false;
        public bool IsValid() => data != null;

        public GameObject[] GetRootGameObjects()
        {
            var scene = data;
            return Engine.LiveGameObjects.Where(g => g.transform.parent is null && g.sceneData == scene).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
        public override bool Equals(object other) => other is Scene s && s.data == data;
        public override int GetHashCode() => data?.GetHashCode() ?? 0;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static int sceneCount => Engine.loadedScenes.Count;
        public static Scene GetSceneAt(int index) => new Scene(Engine.loadedScenes[index]);
        public static Scene GetSceneByName(string name) => new Scene(Engine.loadedScenes.FirstOrDefault(s => s.name == name));

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) =>
            Engine.Enqueue(() => Engine.LoadSceneNow(sceneName, mode));

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var operation = new AsyncOperation();
            Engine.Enqueue(() =>
            {
                Engine.LoadSceneNow(sceneName, mode);
                operation.Complete();
            });
            return operation;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.IsValid()) return null;
            var operation = new AsyncOperation();
            var data = Engine.loadedScenes.First(s => new Scene(s) == scene);
            Engine.Enqueue(() =>
            {
                Engine.UnloadSceneNow(data);
                operation.Complete();
            });
            return operation;
        }

        internal static void RaiseSceneLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);
    }
}
