// Stand-in for UnityEngine's object model (UnityEngine.CoreModule): Object with Unity's null, Component,
// Behaviour, MonoBehaviour, GameObject, ScriptableObject, Resources and the serialization attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        /// <summary>
        /// Only this one-type constructor exists in this stub, while Unity's RequireComponent also
        /// has constructors taking two or three types.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Object
    {
        [NonSerialized] private int _id;
        [NonSerialized] internal bool _dead, _dying, _asset;
        private string _name = "";

        private static int s_next;
        // every live object, in creation order (destroyed ones are dropped now and then)
        internal static List<Object> s_all = new List<Object>();
        private static int s_deadCount;

        public Object() => Register();
        internal void Register() { _id = ++s_next; s_all.Add(this); }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value ?? "";
        public int GetInstanceID() => _id;

        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o._dead;
        internal void Kill()
        {
            if (_dead) return;
            _dead = true;
            if (++s_deadCount > 1024 && s_deadCount > s_all.Count / 2)
            {
                s_all = s_all.Where(o => !o._dead).ToList();
                s_deadCount = 0;
            }
        }

        public static implicit operator bool(Object exists) => Alive(exists);
        public static bool operator ==(Object x, Object y)
        {
            bool xn = !Alive(x), yn = !Alive(y);
            return xn || yn ? xn && yn : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => _id;
        public override string ToString() => Alive(this) ? $"{name} ({GetType().FullName})" : "null";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Destroy(Object obj) => Life.Destroy(obj, 0f);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Destroy(Object obj, float t) => Life.Destroy(obj, t);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DestroyImmediate(Object obj) => Life.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (!Alive(go)) return;
            if (go.transform.parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            go.MoveToScene(SceneData.DontDestroy);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, false, (position, rotation));

        // objects of loaded scenes (and run-time objects that are no assets), oldest first
        internal static IEnumerable<T> Found<T>(bool inactive)
        {
            foreach (var o in s_all.ToArray())
            {
                if (o._dead || o._asset || !(o is T t)) continue;
                var go = o as GameObject ?? (o as Component)?.gameObject;
                if (go != null && (go._scene == null || !(inactive ? go._scene.loaded : go.activeInHierarchy))) continue;
                yield return t;
            }
        }
        /// <summary>
        /// The sort mode is ignored in this stub, so results keep the order of s_all. Unity sorts
        /// by instance ID when FindObjectsSortMode.InstanceID is passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Found<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Found<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => Found<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            Found<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;
        public string tag { get => _go.tag; set => _go.tag = value; }
        internal override string GetName() => _go != null ? _go.name : base.GetName();
        internal override void SetName(string value) { if (_go != null) _go.name = value; else base.SetName(value); }

        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type type) => _go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _go.TryGetComponent(out component);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => _go.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; if (this is MonoBehaviour mb) Life.SyncOne(mb); }
        }
        public bool isActiveAndEnabled => m_Enabled && _go != null && _go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool _awoken, _on, _started, _startQueued, _listed;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (_go == null || !_go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine._owner == this) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine) => Coroutine.StopAll(this, routine);
        public void StopAllCoroutines() => Coroutine.StopAll(this, null);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Life.Awaken(so);
            return so;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> _comps = new List<Component>();
        [NonSerialized] internal bool _active = true;
        [NonSerialized] internal SceneData _scene;
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, whose tag setter throws for
        /// a tag that is not defined in the tag manager.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            _scene = Life.TargetScene;
            _scene?.roots.Add(this);
            foreach (var c in components)
                if (c != typeof(Transform) && c != typeof(RectTransform)) AddComponent(c);
        }
        // a bare object for Instantiate: no scene, no lifecycle yet
        internal GameObject(string name, Transform t) { this.name = name; Attach(t); }

        internal void Attach(Component c)
        {
            c._go = this;
            if (c is Transform t && _comps.Count > 0) _comps[0] = t; else _comps.Add(c);
            if (c is Collider col) Physics.s_colliders.Add(col);
        }

        public Transform transform => (Transform)_comps[0];
        public GameObject gameObject => this;
        public SceneManagement.Scene scene => new SceneManagement.Scene(_scene);
        public bool activeSelf => _active;
        // every ancestor switched on (what GetComponentsInChildren reads; assets count too)
        internal bool ActiveChain
        {
            get { for (var t = transform; t != null; t = t._parent) if (!t._go._active) return false; return true; }
        }
        public bool activeInHierarchy => !_dead && _scene != null && _scene.loaded && ActiveChain;

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            Life.Sync(this);
        }

        internal void MoveToScene(SceneData s)
        {
            if (_scene == s) return;
            _scene?.roots.Remove(this);
            foreach (var g in Subtree(true)) g._scene = s;
            s?.roots.Add(this);
            Life.Sync(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (r.m_Type0 == typeof(RectTransform)) transform.MakeRect();
                else if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            }
            if (componentType == typeof(RectTransform)) { transform.MakeRect(); return transform; }
            if (componentType == typeof(Transform)) return transform;
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb) Life.SyncOne(mb);
            return c;
        }

        // this object and its descendants, depth first; without `inactive` switched-off branches are left out
        internal IEnumerable<GameObject> Subtree(bool inactive)
        {
            if (!inactive && !ActiveChain) yield break;
            var stack = new Stack<Transform>();
            stack.Push(transform);
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                if (!inactive && !t._go._active) continue;
                yield return t._go;
                for (int i = t._children.Count - 1; i >= 0; i--) stack.Push(t._children[i]);
            }
        }

        public T GetComponent<T>()
        {
            foreach (var c in _comps) if (c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type) => _comps.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => _comps.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            Subtree(includeInactive).SelectMany(g => g._comps).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Subtree(includeInactive).SelectMany(g => g._comps).OfType<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            Subtree(includeInactive).SelectMany(g => g._comps).Where(type.IsInstanceOfType).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t._go.activeInHierarchy && !t._go._asset) continue;
                var c = t._go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public static class Resources
    {
        internal static readonly List<(string path, Object obj)> s_assets = new List<(string, Object)>();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.s_all.ToArray().Where(o => !o._dead).OfType<T>().ToArray();

        // what Engine.Asset put under this folder; a prefab answers for a component type with its component
        public static T[] LoadAll<T>(string path) where T : Object
        {
            var list = new List<T>();
            var folder = (path ?? "").Trim('/');
            foreach (var (p, o) in s_assets)
            {
                if (!Object.Alive(o) || !(folder.Length == 0 || p == folder || p.StartsWith(folder + "/"))) continue;
                if (o is T t) list.Add(t);
                else if (o is GameObject g && g.GetComponent<T>() is T c) list.Add(c);
            }
            return list.ToArray();
        }
    }
}
