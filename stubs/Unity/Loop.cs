// Stand-in for UnityEngine's player loop (UnityEngine.CoreModule): the magic methods Awake, OnEnable,
// Start, Update, OnDisable, OnDestroy; coroutines and their yield instructions; Time; Application; Debug.
// The host ticks it through Engine.Frame with a fixed simulated step, so runs are fast and repeatable.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // what the host and the game stand-in drive the engine with (stand-in only)
    public static class Engine
    {
        /// <summary>
        /// Every frame lasts exactly this many simulated seconds, so deltaTime is Step times
        /// timeScale each frame, where Unity measures each frame's real length.
        /// </summary>
        public static float Step = 1f / 30f;

        public static void Boot(string dataPath, string persistentDataPath)
        {
            Application.dataPath = dataPath;
            Application.persistentDataPath = persistentDataPath;
            // Unity's persistent data folder always exists
            if (!string.IsNullOrEmpty(persistentDataPath)) System.IO.Directory.CreateDirectory(persistentDataPath);
            Time.Reset();
        }

        public static void Frame()
        {
            Time.Advance(Step);
            InputSystem.Keyboard.BeginFrame();
            SceneManager.Advance();
            Life.RunStarts();
            Life.Compact();
            // FixedUpdate runs exactly once per frame here, with the frame's deltaTime, where
            // Unity runs it zero or more times per frame on its own fixed timestep.
            Life.Broadcast("FixedUpdate");
            Life.Broadcast("Update");
            Coroutine.RunAll(false);
            Life.RunStarts();
            Life.Broadcast("LateUpdate");
            Life.DestroyDue();
            Coroutine.RunAll(true);
            InputSystem.Keyboard.EndFrame();
        }

        public static bool Idle => SceneManager.s_ops.Count == 0;
        public static bool QuitRequested => Application.s_quit;
        public static void RegisterScene(string name, Action<Scene> build) => SceneManager.s_builders[name] = build;
        public static void Hold(InputSystem.Key key) => InputSystem.Keyboard.s_hold.Add(key);

        // marks an object (a prefab: its whole hierarchy) as an asset: out of every scene, found by
        // Resources.FindObjectsOfTypeAll and, under `resourcesPath`, by Resources.LoadAll; Instantiate
        // copies it into the active scene
        public static T Asset<T>(T obj, string resourcesPath = null) where T : Object
        {
            if (obj is GameObject go) { go.MoveToScene(null); foreach (var g in go.Subtree(true)) { g._asset = true; foreach (var c in g._comps) c._asset = true; } }
            else obj._asset = true;
            if (resourcesPath != null) Resources.s_assets.Add((resourcesPath.Trim('/'), obj));
            return obj;
        }
    }

    // the lifecycle: which behaviours are awake, on, started; the magic methods found by reflection
    internal static class Life
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly List<MonoBehaviour> s_on = new List<MonoBehaviour>();
        private static List<MonoBehaviour> s_startQueue = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float at)> s_doomed = new List<(Object, float)>();

        internal static SceneData TargetScene => SceneManager.s_loading ?? SceneManager.s_active;

        private static MethodInfo Find(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_methods[(type, name)] = m;
        }

        internal static object Call(Object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        internal static void Awaken(ScriptableObject so) { Call(so, "Awake"); Call(so, "OnEnable"); }

        // brings every behaviour in the hierarchy in line with its object's state
        internal static void Sync(GameObject go)
        {
            if (go == null || go._dead) return;
            foreach (var g in go.Subtree(true).ToArray())
                foreach (var c in g._comps.ToArray())
                    if (c is MonoBehaviour mb) SyncOne(mb);
        }

        internal static void SyncOne(MonoBehaviour b)
        {
            if (b._dead || b._dying) return;
            var go = b._go;
            // a scene still being built wakes up as a whole once it is built, as a loaded scene does
            if (go._scene != null && go._scene == SceneManager.s_loading) return;
            bool act = go.activeInHierarchy;
            if (act && !b._awoken)
            {
                b._awoken = true;
                Call(b, "Awake");
                if (b._dead) return;
                act = go.activeInHierarchy;
            }
            bool on = act && b.enabled;
            if (on && !b._on)
            {
                b._on = true;
                if (!b._listed) { b._listed = true; s_on.Add(b); }
                if (!b._started && !b._startQueued) { b._startQueued = true; s_startQueue.Add(b); }
                Call(b, "OnEnable");
            }
            else if (!on && b._on)
            {
                b._on = false;
                Call(b, "OnDisable");
            }
            // Unity stops a behaviour's coroutines when its object goes off (not when it is disabled)
            if (!go.activeInHierarchy) Coroutine.StopAll(b, null);
        }

        internal static void RunStarts()
        {
            while (s_startQueue.Count > 0)
            {
                var queue = s_startQueue;
                s_startQueue = new List<MonoBehaviour>();
                foreach (var b in queue)
                {
                    b._startQueued = false;
                    if (b._dead || !b._on || b._started) continue;
                    b._started = true;
                    if (Call(b, "Start") is IEnumerator routine && b._go.activeInHierarchy) Coroutine.Start(b, routine);
                }
            }
        }

        // switched-off behaviours stay listed until here, so switching many off costs little
        internal static void Compact()
        {
            foreach (var b in s_on) if (!b._on || b._dead) b._listed = false;
            s_on.RemoveAll(b => !b._listed);
        }

        internal static void Broadcast(string method)
        {
            foreach (var b in s_on.ToArray())
                if (b._on && b._started && !b._dead) Call(b, method);
        }

        internal static void Destroy(Object obj, float t)
        {
            if (!Object.Alive(obj)) return;
            s_doomed.Add((obj, Time.time + t));
        }

        internal static void DestroyDue()
        {
            var due = s_doomed.Where(d => d.at <= Time.time).ToList();
            s_doomed.RemoveAll(d => d.at <= Time.time);
            foreach (var d in due) DestroyNow(d.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.Alive(obj) || obj._dying) return;
            switch (obj)
            {
                case GameObject go:
                    var all = go.Subtree(true).ToList();
                    foreach (var g in all) g._dying = true;
                    foreach (var b in all.SelectMany(g => g._comps).OfType<MonoBehaviour>().ToList()) SwitchOff(b);
                    foreach (var b in all.SelectMany(g => g._comps).OfType<MonoBehaviour>().ToList()) if (b._awoken) Call(b, "OnDestroy");
                    var t = go.transform;
                    if (t._parent != null) t._parent._children.Remove(t); else go._scene?.roots.Remove(go);
                    t._parent = null;
                    foreach (var g in all) { foreach (var c in g._comps) Forget(c); g.Kill(); }
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    if (c is MonoBehaviour mb) { SwitchOff(mb); c._dying = true; if (mb._awoken) Call(mb, "OnDestroy"); }
                    c._go?._comps.Remove(c);
                    Forget(c);
                    break;
                case ScriptableObject so:
                    so._dying = true;
                    Call(so, "OnDisable");
                    Call(so, "OnDestroy");
                    so.Kill();
                    break;
                default:
                    obj.Kill();
                    break;
            }
        }

        private static void SwitchOff(MonoBehaviour b)
        {
            b.StopAllCoroutines();
            if (!b._on) return;
            b._on = false;
            Call(b, "OnDisable");
        }

        private static void Forget(Component c)
        {
            if (c is Collider col) Physics.s_colliders.Remove(col);
            c.Kill();
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // an IEnumerator the coroutine runs nested: it waits while keepWaiting
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float _until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < _until) return true;
                _until = -1f;
                return false;
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> s_running = new List<Coroutine>();
        private static readonly object NextFrame = new object();
        internal readonly MonoBehaviour _owner;
        private readonly IEnumerator _root;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _wait;
        private int _frame;
        private float _until;
        internal bool _done;

        private Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _root = routine; _stack.Push(routine); }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            s_running.Add(co);
            co.Run(false);
            return co;
        }

        internal void Stop() { _done = true; s_running.Remove(this); }

        internal static void StopAll(MonoBehaviour owner, IEnumerator routine)
        {
            for (int i = s_running.Count - 1; i >= 0; i--)
                if (ReferenceEquals(s_running[i]._owner, owner) && (routine == null || s_running[i]._root == routine)) s_running[i].Stop();
        }

        internal static void RunAll(bool endOfFrame)
        {
            foreach (var co in s_running.ToArray())
                if (!co._done && (co._wait is WaitForEndOfFrame) == endOfFrame) co.Run(endOfFrame);
        }

        private bool Ready(bool endOfFrame) => _wait switch
        {
            null => true,
            WaitForEndOfFrame _ => endOfFrame && Time.frameCount >= _frame,
            _ when Time.frameCount < _frame => false,
            WaitForSeconds _ => Time.time >= _until,
            AsyncOperation op => op.isDone,
            Coroutine c => c._done,
            _ => true,
        };

        private void Run(bool endOfFrame)
        {
            while (!_done)
            {
                if (!Object.Alive(_owner)) { Stop(); return; }
                if (!Ready(endOfFrame)) return;
                _wait = null;
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (!more)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) { Stop(); return; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { _stack.Push(nested); continue; }
                _wait = y ?? NextFrame;
                _frame = Time.frameCount + (y is WaitForEndOfFrame && !endOfFrame ? 0 : 1);
                if (y is WaitForSeconds s) _until = Time.time + s.m_Seconds;
                return;
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = realtimeSinceStartup = 0f;
            frameCount = 0;
            timeScale = 1f;
        }

        internal static void Advance(float step)
        {
            frameCount++;
            unscaledDeltaTime = step;
            unscaledTime += step;
            // Real time is simulated too: it grows by the step each frame, not by the wall clock,
            // so WaitForSecondsRealtime waits simulated unscaled seconds rather than real ones,
            // unlike Unity.
            realtimeSinceStartup += step;
            deltaTime = step * timeScale;
            time += deltaTime;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static bool s_quit;

        public static string dataPath { get; internal set; } = "";
        public static string persistentDataPath { get; internal set; } = "";
        /// <summary>
        /// This only sets the flag the host reads through Engine.QuitRequested, and nothing stops,
        /// where a Unity player build quits.
        /// </summary>
        public static void Quit() => s_quit = true;

        internal static void Log(string message, string stack, LogType type)
        {
            var handler = logMessageReceived;
            // With any handler subscribed, a message goes only to the handlers, where Unity writes
            // every message to its log file whether or not anyone listens.
            if (handler != null) handler(message, stack, type);
            else Console.Error.WriteLine($"[Unity {type}] {message}");
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString() ?? "Null", new StackTrace(1).ToString(), LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString() ?? "Null", new StackTrace(1).ToString(), LogType.Error);
        public static void LogException(Exception exception) =>
            Application.Log($"{exception.GetType().Name}: {exception.Message}", exception.StackTrace ?? "", LogType.Exception);
    }
}

namespace UnityEngine.Profiling
{
    // memory figures of this process: no graphics driver holds any
    public static class Profiler
    {
        /// <summary>
        /// This gives the whole process's private memory, where Unity reports what its own
        /// allocators have reserved.
        /// </summary>
        public static long GetTotalReservedMemoryLong() => Process.GetCurrentProcess().PrivateMemorySize64;
        /// <summary>
        /// This gives the managed heap's size, where Unity counts the memory its own native
        /// allocators hold.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetAllocatedMemoryForGraphicsDriver() => 0L;
    }
}

namespace UnityEngine.LowLevel
{
    // the namespace src imports; one node of the player loop
    public struct PlayerLoopSystem { }
}
