// Stand-in host for the Unity engine: the object registry, the MonoBehaviour lifecycle, coroutines, scenes and
// the frame loop on one main thread with a SynchronizationContext. Tests and the Player drive it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static partial class Engine
    {
        internal sealed class SceneData
        {
            public string name;
            public int buildIndex;
            public bool isLoaded;
        }

        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object target, float at)> pendingDestroy = new List<(Object, float)>();
        private static readonly List<Action> pendingSceneOperations = new List<Action>();
        private static readonly List<MonoBehaviour> deferred = new List<MonoBehaviour>();
        private static readonly List<(int frame, Func<bool> step)> frameSteps = new List<(int, Func<bool>)>();
        private static readonly Dictionary<MonoBehaviour, CancellationTokenSource> destroyTokens = new Dictionary<MonoBehaviour, CancellationTokenSource>();
        private static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();
        private static readonly MainThreadContext context = new MainThreadContext();
        private static int loading;

        internal static readonly SceneData dontDestroyScene = new SceneData { name = "DontDestroyOnLoad", buildIndex = -1, isLoaded = true };
        internal static readonly List<SceneData> loadedScenes = new List<SceneData>();
        internal static SceneData activeScene = new SceneData { name = "Untitled", buildIndex = -1, isLoaded = true };

        /// <summary>Game seconds that one frame lasts (time is simulated: frames run as fast as the code allows).</summary>
        public static float FrameDeltaTime { get; set; } = 1f / 60f;

        /// <summary>True once Application.Quit or the console's `quit` asked the program to end.</summary>
        public static bool QuitRequested { get; internal set; }

        internal static IEnumerable<GameObject> LiveGameObjects => gameObjects;
        internal static Thread MainThread { get; private set; } = Thread.CurrentThread;

        // ---- settings -------------------------------------------------------------------------------------

        /// <summary>The folder that holds persistentDataPath, dataPath, temporaryCachePath and PlayerPrefs
        /// (environment variable STANDIN_DATA_DIR; by default a folder under the user's local application data).</summary>
        public static string DataFolder { get; set; } = Environment.GetEnvironmentVariable("STANDIN_DATA_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UnityStandIn");

        /// <summary>Application.streamingAssetsPath (environment variable STANDIN_STREAMING_ASSETS; by default the shipped folder).</summary>
        public static string StreamingAssetsFolder { get; set; } = Environment.GetEnvironmentVariable("STANDIN_STREAMING_ASSETS") is { Length: > 0 } sa
            ? sa
            : Path.Combine(RepositoryRoot ?? ".", "007_Assets", "src", "StreamingAssets");

        /// <summary>The checkout the program runs from: the folder holding Program.slnx above the running binaries.</summary>
        public static string RepositoryRoot
        {
            get
            {
                for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                {
                    if (File.Exists(Path.Combine(dir.FullName, "Program.slnx"))) return dir.FullName;
                }
                return null;
            }
        }

        /// <summary>Starts afresh: every object is destroyed, scenes, time, input and PlayerPrefs start over (tests).</summary>
        public static void Reset(string dataFolder = null)
        {
            // What the teardown's OnDisable/OnDestroy create (a singleton found missing...) goes in a further pass.
            for (var pass = 0; pass < 3 && gameObjects.Count > 0; pass++)
            {
                foreach (var go in gameObjects.Where(g => g.transform.parent is null).ToList()) DestroyNow(go);
            }
            gameObjects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            pendingSceneOperations.Clear();
            deferred.Clear();
            lock (frameSteps) frameSteps.Clear();
            destroyTokens.Clear();
            loadedScenes.Clear();
            loading = 0;
            activeScene = new SceneData { name = "Untitled", buildIndex = -1, isLoaded = true };
            if (dataFolder != null) DataFolder = dataFolder;
            Time.Reset();
            // Random restarts from a fixed seed, so every run after a Reset draws the same
            // sequence; Unity seeds it differently on each run.
            UnityEngine.Random.Seed(12345);
            Input.Clear();
            PlayerPrefs.Reload();
            Terminal.Clear();
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            GUIUtility.systemCopyBuffer = string.Empty;
            QuitRequested = false;
            context.Drain();
            InstallContext();
        }

        // ---- objects and the lifecycle --------------------------------------------------------------------

        internal static void Register(GameObject go, Transform transform)
        {
            transform.gameObject = go;
            go.components.Add(transform);
            go.sceneData = activeScene;
            gameObjects.Add(go);
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var required in require.Types)
                {
                    if (go.GetComponent(required) == null) AddComponent(go, required);
                }
            }
            return AddComponentRaw(go, type);
        }

        private static Component AddComponentRaw(GameObject go, Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return go.transform;
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = go;
            go.components.Add(component);
            if (component is MonoBehaviour mb)
            {
                behaviours.Add(mb);
                if (loading > 0) deferred.Add(mb);
                else Activate(mb);
            }
            return component;
        }

        private static void Activate(MonoBehaviour mb)
        {
            if (mb.destroyed || loading > 0 && deferred.Contains(mb) || !mb.gameObject.activeInHierarchy) return;
            if (!mb.awoken)
            {
                mb.awoken = true;
                SendMessage(mb, "Awake");
            }
            if (mb.enabled && !mb.enableCalled && !mb.destroyed && mb.gameObject.activeInHierarchy)
            {
                mb.enableCalled = true;
                SendMessage(mb, "OnEnable");
            }
        }

        private static void Deactivate(MonoBehaviour mb)
        {
            if (!mb.enableCalled) return;
            mb.enableCalled = false;
            SendMessage(mb, "OnDisable");
        }

        internal static void RefreshBehaviour(MonoBehaviour mb)
        {
            if (!mb.awoken) return;
            if (mb.isActiveAndEnabled) Activate(mb);
            else Deactivate(mb);
        }

        internal static void RefreshActivation(GameObject go)
        {
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb.gameObject.activeInHierarchy)
                {
                    Activate(mb);
                    continue;
                }
                Deactivate(mb);
                coroutines.RemoveAll(c => c.owner == mb);
            }
        }

        /// <summary>Calls a Unity message (Awake, Update, OnTriggerEnter(Collider)...) declared anywhere in the behaviour's
        /// class chain; a message that takes an argument is given it with the parameter type it is declared with.</summary>
        internal static object SendMessage(MonoBehaviour mb, string message, Type parameterType = null, object argument = null)
        {
            var method = FindMessage(mb.GetType(), message, parameterType);
            if (method == null) return null;
            try
            {
                var result = method.Invoke(mb, parameterType == null ? null : new[] { argument });
                if (result is IEnumerator routine) return StartCoroutine(mb, routine);
                return result;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        private static MethodInfo FindMessage(Type type, string message, Type parameterType)
        {
            if (messageCache.TryGetValue((type, message), out var method)) return method;
            var parameters = parameterType == null ? Type.EmptyTypes : new[] { parameterType };
            for (var t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
            {
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameters, null);
            }
            return messageCache[(type, message)] = method;
        }

        internal static void Destroy(Object target, float delay)
        {
            if (target) pendingDestroy.Add((target, Time.time + delay));
        }

        internal static void DestroyNow(Object target)
        {
            if (!target) return;
            switch (target)
            {
                case GameObject go:
                    var all = go.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
                    foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true)) Deactivate(mb);
                    foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true)) DestroyComponent(mb);
                    go.transform.parent?.children.Remove(go.transform);
                    foreach (var g in all)
                    {
                        foreach (var c in g.components) c.destroyed = true;
                        g.destroyed = true;
                        gameObjects.Remove(g);
                    }
                    break;
                case Transform:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component component:
                    if (component is MonoBehaviour behaviour) Deactivate(behaviour);
                    DestroyComponent(component);
                    component.gameObject.components.Remove(component);
                    break;
                default:
                    // Any other Object, a ScriptableObject included, is only flagged destroyed
                    // with no message sent; Unity also sends a ScriptableObject its OnDisable and
                    // OnDestroy.
                    target.destroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour mb)
            {
                if (mb.awoken) SendMessage(mb, "OnDestroy");
                behaviours.Remove(mb);
                coroutines.RemoveAll(c => c.owner == mb);
            }
            component.destroyed = true;
            if (component is MonoBehaviour behaviour && destroyTokens.Remove(behaviour, out var destroyToken)) CancelDestroyToken(destroyToken);
        }

        /// <summary>A token cancelled when the behaviour is destroyed, after its OnDestroy (UniTask's GetCancellationTokenOnDestroy).</summary>
        internal static CancellationToken DestroyToken(MonoBehaviour mb)
        {
            if (mb.destroyed) return new CancellationToken(true);
            if (!destroyTokens.TryGetValue(mb, out var source)) destroyTokens[mb] = source = new CancellationTokenSource();
            return source.Token;
        }

        private static void CancelDestroyToken(CancellationTokenSource source)
        {
            try
            {
                source.Cancel();
            }
            catch (AggregateException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // A child object's whole hierarchy is moved by marking its root; Unity only logs a
            // warning for an object that is not a root and leaves it where it is.
            if (go) go.transform.root.gameObject.sceneData = dontDestroyScene;
        }

        internal static Object RootOf(Object clone) => clone as GameObject ?? (clone as Component)?.gameObject;

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive) =>
            gameObjects.Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.components)
                .Where(c => type.IsInstanceOfType(c) && !c.destroyed)
                .ToList();

        /// <summary>Finds a GameObject by name, or by path from a root ("Canvas/Panel/OK").</summary>
        internal static GameObject FindGameObject(string nameOrPath, bool includeInactive)
        {
            var path = nameOrPath.TrimStart('/');
            var slash = path.IndexOf('/');
            var candidates = gameObjects.Where(g => includeInactive || g.activeInHierarchy);
            if (slash < 0) return candidates.FirstOrDefault(g => g.name == path);
            var rootName = path.Substring(0, slash);
            return candidates.Where(g => g.transform.parent is null && g.name == rootName)
                .Select(g => g.transform.Find(path.Substring(slash + 1))?.gameObject)
                .FirstOrDefault(g => g != null && (includeInactive || g.activeInHierarchy));
        }

        // ---- Instantiate ----------------------------------------------------------------------------------

        internal static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is not (GameObject or Component))
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>(), copy.GetType().Assembly == typeof(Engine).Assembly);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            loading++;
            GameObject clone;
            try
            {
                clone = CloneTree(source, parent, map);
                clone.name = source.name + "(Clone)";
                foreach (var pair in map.Where(p => p.Key is Component and not Transform))
                {
                    CopyFields(pair.Key, pair.Value, map, pair.Key.GetType().Assembly == typeof(Engine).Assembly);
                    if (pair.Key is Behaviour b) ((Behaviour)pair.Value).enabledValue = b.enabled;
                }
            }
            finally
            {
                loading--;
            }
            FinishDeferred();
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform.GetType()) { tag = source.tag, layer = source.layer };
            go.activeSelfValue = source.activeSelf;
            var t = go.transform;
            if (parent != null) t.SetParent(parent, false);
            t.localPosition = source.transform.localPosition;
            t.localRotation = source.transform.localRotation;
            t.localScale = source.transform.localScale;
            CopyFields(source.transform, t, map, true);
            map[source] = go;
            map[source.transform] = t;
            foreach (var component in source.components.Where(c => c is not Transform)) map[component] = AddComponentRaw(go, component.GetType());
            foreach (var child in source.transform.children.ToList()) CloneTree(child.gameObject, t, map);
            return go;
        }

        private static readonly Type[] copyStops = { typeof(Transform), typeof(MonoBehaviour), typeof(Behaviour), typeof(Component), typeof(ScriptableObject), typeof(Object), typeof(object) };

        /// <summary>Copies what Unity would serialize (every field, for the stand-in's own types), mapping links into the clone.</summary>
        private static void CopyFields(object source, object target, Dictionary<Object, Object> map, bool allFields)
        {
            for (var type = source.GetType(); type != null && Array.IndexOf(copyStops, type) < 0; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (allFields || JsonUtility.IsSerialized(field)) field.SetValue(target, CloneValue(field.GetValue(source), map, allFields));
                }
            }
        }

        private static object CloneValue(object value, Dictionary<Object, Object> map, bool allFields)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string:
                    return value;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (var i = 0; i < arrayCopy.Length; i++) arrayCopy.SetValue(CloneValue(array.GetValue(i), map, allFields), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) listCopy.Add(CloneValue(item, map, allFields));
                    return listCopy;
            }
            var type = value.GetType();
            if (type.IsValueType || allFields && !type.IsSerializable) return value;
            if (!type.IsSerializable || type.IsSubclassOf(typeof(Delegate))) return null;
            var copy = Activator.CreateInstance(type, true);
            CopyFields(value, copy, map, false);
            return copy;
        }

        // ---- coroutines -----------------------------------------------------------------------------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                coroutine.done = true;
                return coroutine;
            }
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        private static void Step(Coroutine co)
        {
            co.lastStepFrame = Time.frameCount;
            while (co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    break;
                }
                if (!moved)
                {
                    co.stack.Pop();
                    continue;
                }
                var yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.waitingFor = yielded;
                if (yielded is WaitForSeconds wait) co.resumeAt = Time.time + wait.seconds;
                return;
            }
            co.done = true;
            coroutines.Remove(co);
        }

        /// <summary>
        /// yield null and any value not matched here resume once the frame count has moved past the
        /// step's frame, in the coroutine pass after Update. That includes a WaitForEndOfFrame or
        /// WaitForFixedUpdate if one is yielded; Unity resumes those at the end of the same frame
        /// and after the physics step respectively. A nested IEnumerator, such as a
        /// CustomYieldInstruction, never reaches this check: Step pushes it onto the stack instead.
        /// </summary>
        private static bool IsReady(Coroutine co) => co.waitingFor switch
        {
            WaitForSeconds => Time.time >= co.resumeAt,
            Coroutine other => other.done,
            AsyncOperation operation => operation.isDone,
            _ => co.lastStepFrame < Time.frameCount,
        };

        private static void RunCoroutines()
        {
            foreach (var co in coroutines.ToList())
            {
                if (!co.done && coroutines.Contains(co) && IsReady(co)) Step(co);
            }
        }

        // ---- scenes ---------------------------------------------------------------------------------------

        internal static void Enqueue(Action sceneOperation) => pendingSceneOperations.Add(sceneOperation);

        /// <summary>Loads a registered scene now: its builder creates the root objects, then Awake/OnEnable run as after
        /// deserialization; Start follows on the next frame.</summary>
        public static void LoadSceneNow(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var index = Scenes.IndexOf(name);
            if (index < 0) throw new ArgumentException($"Scene '{name}' couldn't be loaded because it has not been added to the build settings.");
            if (mode == LoadSceneMode.Single)
            {
                foreach (var scene in loadedScenes.ToList()) UnloadSceneNow(scene);
            }
            var data = new SceneData { name = Scenes.Names[index], buildIndex = index };
            loadedScenes.Add(data);
            var previous = activeScene;
            activeScene = data;
            loading++;
            try
            {
                Scenes.Build(index);
            }
            finally
            {
                loading--;
                if (mode == LoadSceneMode.Additive && previous.isLoaded && loadedScenes.Contains(previous)) activeScene = previous;
            }
            data.isLoaded = true;
            FinishDeferred();
            SceneManager.RaiseSceneLoaded(new Scene(data), mode);
        }

        internal static void UnloadSceneNow(SceneData scene)
        {
            foreach (var root in gameObjects.Where(g => g.transform.parent is null && g.sceneData == scene).ToList()) DestroyNow(root);
            scene.isLoaded = false;
            loadedScenes.Remove(scene);
            if (activeScene == scene) activeScene = loadedScenes.FirstOrDefault() ?? new SceneData { name = "Untitled", buildIndex = -1, isLoaded = true };
        }

        internal static void BeginLoad() => loading++;

        internal static void EndLoad()
        {
            loading--;
            FinishDeferred();
        }

        private static void FinishDeferred()
        {
            if (loading > 0) return;
            var awaking = deferred.ToList();
            deferred.Clear();
            foreach (var mb in awaking) Activate(mb);
        }

        // ---- frame steps (UniTask's player loop) ----------------------------------------------------------

        /// <summary>Runs the step on the main thread once a frame, just before Update, from the frame after the one it
        /// was added in, for as long as it returns true (UniTask's PlayerLoopTiming.Update). Any thread may add one.</summary>
        internal static void AddFrameStep(Func<bool> step)
        {
            lock (frameSteps) frameSteps.Add((Time.frameCount, step));
        }

        private static void RunFrameSteps()
        {
            List<(int frame, Func<bool> step)> due;
            lock (frameSteps)
            {
                due = frameSteps.Where(s => s.frame < Time.frameCount).ToList();
                frameSteps.RemoveAll(s => s.frame < Time.frameCount);
            }
            var kept = new List<(int, Func<bool>)>();
            foreach (var entry in due)
            {
                if (entry.step()) kept.Add(entry);
            }
            lock (frameSteps) frameSteps.InsertRange(0, kept);
        }

        /// <summary>Runs the action on the main thread in the frames (work that ended on another thread, e.g. a web request).</summary>
        internal static void Post(Action action) => context.Post(_ => action(), null);

        // ---- the frame loop -------------------------------------------------------------------------------

        private static void InstallContext()
        {
            MainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(context);
        }

        /// <summary>Runs one frame: scene loads, Start, FixedUpdate, the frame steps, Update, posted continuations,
        /// coroutines, LateUpdate, OnGUI, then the frame's destroys.</summary>
        public static void RunFrame()
        {
            InstallContext();
            Time.Advance(FrameDeltaTime);
            var operations = pendingSceneOperations.ToList();
            pendingSceneOperations.Clear();
            foreach (var operation in operations) operation();

            foreach (var mb in behaviours.ToList())
            {
                if (mb.enableCalled && !mb.started && !mb.destroyed)
                {
                    mb.started = true;
                    SendMessage(mb, "Start");
                }
            }
            // FixedUpdate and the physics step run exactly once per frame here, whatever
            // FrameDeltaTime is. Unity runs them as many times as Time.fixedDeltaTime fits into
            // the elapsed time, which can be zero or several times in one frame.
            Broadcast("FixedUpdate");
            Physics.Step();
            RunFrameSteps();
            Broadcast("Update");
            context.Pump();
            RunCoroutines();
            Broadcast("LateUpdate");
            Broadcast("OnGUI");
            Terminal.EndOfFrame();
            Input.EndFrame();

            var due = pendingDestroy.Where(p => p.at <= Time.time).ToList();
            pendingDestroy.RemoveAll(p => p.at <= Time.time);
            foreach (var (target, _) in due) DestroyNow(target);

            // Game time here advances by FrameDeltaTime per frame whatever real time passes, while
            // Unity frames take real time of their own. So while a UnityWebRequest is in flight,
            // the frame blocks for up to FrameDeltaTime of real time waiting for one to finish;
            // this keeps RunFor and RunUntil from spending their game-second budgets before a
            // network reply can arrive. WaitAndPump then blocks at most 1 ms, and only when
            // nothing has been posted yet.
            if (Volatile.Read(ref UnityEngine.Networking.UnityWebRequest.InFlight) > 0)
                UnityEngine.Networking.UnityWebRequest.Finished.WaitOne(TimeSpan.FromSeconds(FrameDeltaTime));
            context.WaitAndPump(1);
        }

        private static void Broadcast(string message)
        {
            foreach (var mb in behaviours.ToList())
            {
                if (mb.enableCalled && mb.started && !mb.destroyed) SendMessage(mb, message);
            }
        }

        public static void RunFrames(int count)
        {
            for (var i = 0; i < count && !QuitRequested; i++) RunFrame();
        }

        /// <summary>Runs frames for that many unscaled game seconds.</summary>
        public static void RunFor(float seconds)
        {
            var end = Time.unscaledTime + seconds;
            while (Time.unscaledTime < end - 1e-4f && !QuitRequested) RunFrame();
        }

        /// <summary>Runs frames until the condition holds or the game seconds run out; returns whether it held.</summary>
        public static bool RunUntil(Func<bool> condition, float maxSeconds)
        {
            var end = Time.unscaledTime + maxSeconds;
            while (!condition())
            {
                if (Time.unscaledTime >= end || QuitRequested) return false;
                RunFrame();
            }
            return true;
        }

        /// <summary>Ends the program as the engine does: OnApplicationQuit, then every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (var mb in behaviours.ToList()) SendMessage(mb, "OnApplicationQuit");
            Application.Exit();
            foreach (var go in gameObjects.Where(g => g.transform.parent is null).ToList()) DestroyNow(go);
            QuitRequested = true;
        }

        /// <summary>The engine's main-thread SynchronizationContext: continuations posted to it run during the frames.</summary>
        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback callback, object state)> queue =
                new System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object)>();
            private readonly AutoResetEvent posted = new AutoResetEvent(false);

            public override void Post(SendOrPostCallback d, object state)
            {
                queue.Enqueue((d, state));
                posted.Set();
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == MainThread)
                {
                    d(state);
                    return;
                }
                using var done = new ManualResetEventSlim();
                Post(s =>
                {
                    try { d(s); }
                    finally { done.Set(); }
                }, state);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            public void Pump()
            {
                for (var n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
                {
                    try
                    {
                        item.callback(item.state);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }

            public void WaitAndPump(int milliseconds)
            {
                if (queue.IsEmpty) posted.WaitOne(milliseconds);
                Pump();
            }

            public void Drain()
            {
                while (queue.TryDequeue(out _)) { }
            }
        }
    }
}
