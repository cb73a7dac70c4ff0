// Stand-in for UnityEngine.SceneManagement (UnityEngine.CoreModule): Scene, SceneManager and
// AsyncOperation. A scene's objects are made by code registered with Engine.RegisterScene; loads and
// unloads advance with Engine.Frame, an async load over a few frames (progress 0..0.9, then done).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Unity's AsyncOperation also has a completed event, allowSceneActivation and priority; this
    /// stub has none of them, so a load here can only be followed by polling isDone or progress.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public float progress { get; internal set; }
        internal void Finish() { progress = 1f; isDone = true; }
    }

    internal sealed class SceneData
    {
        private static int s_handles;
        internal static readonly SceneData DontDestroy = new SceneData("DontDestroyOnLoad");
        internal readonly string name;
        internal readonly int handle = ++s_handles;
        internal bool loaded = true;
        internal readonly List<GameObject> roots = new List<GameObject>();
        internal SceneData(string name) { this.name = name; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal readonly SceneData _d;
        internal Scene(SceneData d) { _d = d; }
        public string name => _d?.name;
        public int handle => _d?.handle ?? 0;
        public bool IsValid() => _d != null && _d.loaded;
        /// <summary>
        /// For a default or unloaded scene this gives an array and raises nothing, whereas Unity
        /// throws an ArgumentException when asked for the roots of a scene that is not loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects() => _d?.roots.Where(Object.Alive).ToArray() ?? new GameObject[0];
        public static bool operator ==(Scene a, Scene b) => a._d == b._d;
        public static bool operator !=(Scene a, Scene b) => a._d != b._d;
        public override bool Equals(object o) => o is Scene s && s._d == _d;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal sealed class Op
        {
            public AsyncOperation op;
            public string name;
            public LoadSceneMode mode;
            public SceneData unload;
            public int frames, needs;
        }

        internal static readonly Dictionary<string, Action<Scene>> s_builders = new Dictionary<string, Action<Scene>>();
        internal static readonly List<Op> s_ops = new List<Op>();
        // the scene a player starts in, until the first load replaces it
        private static readonly List<SceneData> s_loaded = new List<SceneData> { new SceneData("") };
        internal static SceneData s_active = s_loaded[0];
        internal static SceneData s_loading;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        public static int sceneCount => s_loaded.Count;
        public static Scene GetActiveScene() => new Scene(s_active);

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Queue(sceneName, mode, 1);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Queue(sceneName, mode, 4);

        private static AsyncOperation Queue(string sceneName, LoadSceneMode mode, int frames)
        {
            if (sceneName == null || !s_builders.ContainsKey(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var op = new AsyncOperation();
            s_ops.Add(new Op { op = op, name = sceneName, mode = mode, needs = frames });
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.IsValid() || !s_loaded.Contains(scene._d)) return null;
            if (s_loaded.Count - s_ops.Count(o => o.unload != null) <= 1)
            {
                Debug.LogWarning("Unloading the last loaded scene " + scene.name + " is not supported.");
                return null;
            }
            var op = new AsyncOperation();
            s_ops.Add(new Op { op = op, unload = scene._d, needs = 2 });
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            var s = s_loaded.FirstOrDefault(x => x.name == sceneName);
            return s != null ? UnloadSceneAsync(new Scene(s)) : null;
        }

        // one frame of the first pending operation (Engine.Frame)
        internal static void Advance()
        {
            if (s_ops.Count == 0) return;
            var o = s_ops[0];
            if (++o.frames < o.needs) { o.op.progress = Mathf.Min(0.9f, 0.9f * o.frames / (o.needs - 1)); return; }
            s_ops.RemoveAt(0);
            if (o.unload != null) Unload(o.unload);
            else Load(o.name, o.mode);
            o.op.Finish();
        }

        private static void Load(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var old in s_loaded.ToArray()) Unload(old);
            var s = new SceneData(name);
            s_loaded.Add(s);
            if (mode == LoadSceneMode.Single || s_active == null) s_active = s;
            var outer = s_loading;
            s_loading = s;
            try { s_builders[name](new Scene(s)); }
            catch (Exception e) { Debug.LogException(e); }
            finally { s_loading = outer; }
            // the loaded objects wake up together: Awake and OnEnable, then sceneLoaded, then Start
            foreach (var root in s.roots.ToArray()) Life.Sync(root);
            Internal_SceneLoaded(new Scene(s), mode);
        }

        private static void Unload(SceneData s)
        {
            foreach (var root in s.roots.ToArray()) Life.DestroyNow(root);
            s.loaded = false;
            s_loaded.Remove(s);
            if (s_active == s) s_active = s_loaded.FirstOrDefault();
            Internal_SceneUnloaded(new Scene(s));
        }

        // each handler on its own: one that throws is logged and the rest still hear of it
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Internal_SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            foreach (var h in sceneLoaded?.GetInvocationList() ?? new Delegate[0])
                try { ((Action<Scene, LoadSceneMode>)h)(scene, mode); } catch (Exception e) { Debug.LogException(e); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Internal_SceneUnloaded(Scene scene)
        {
            foreach (var h in sceneUnloaded?.GetInvocationList() ?? new Delegate[0])
                try { ((Action<Scene>)h)(scene); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
