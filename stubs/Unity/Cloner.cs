// Stand-in for Object.Instantiate's copy (UnityEngine.CoreModule): the whole hierarchy with its components,
// serialized fields copied as Unity serializes them (public and [SerializeField] fields of serializable
// types; plain [Serializable] classes, arrays and lists deep), references into the copy sent to the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    internal static class Cloner
    {
        private sealed class ByRef : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        private static readonly Assembly Own = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, bool stays, (Vector3 pos, Quaternion rot)? at)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(new ByRef());
            if (original is Material m) return new Material(m) { name = m.name + "(Clone)" };
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = (Object)Create(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map, 0);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject so) Life.Awaken(so);
                return copy;
            }

            var src = original as GameObject ?? ((Component)original).gameObject;
            var root = Tree(src, map);
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map, 0);
            root.name = src.name + "(Clone)";
            Transform.s_version++;

            var t = root.transform;
            var st = src.transform;
            if (at is { } p) t.SetPositionAndRotation(p.pos, p.rot);
            else if (parent == null || stays) t.SetPositionAndRotation(st.position, st.rotation);
            if (parent != null)
            {
                root._scene = parent._go._scene;
                t.SetParent(parent, stays);
            }
            else root.MoveToScene(Life.TargetScene);
            return (Object)map[original];
        }

        // the objects and components, with no values copied yet
        private static GameObject Tree(GameObject src, Dictionary<object, object> map)
        {
            var st = src.transform;
            var go = new GameObject(src.name, (Transform)Create(st.GetType())) { layer = src.layer, tag = src.tag, _active = src._active };
            map[src] = go;
            map[st] = go.transform;
            foreach (var c in src._comps)
                if (!(c is Transform) && !c._dead)
                {
                    var n = (Component)Create(c.GetType());
                    go.Attach(n);
                    map[c] = n;
                }
            foreach (var child in st._children)
            {
                var ct = Tree(child._go, map).transform;
                ct._parent = go.transform;
                go.transform._children.Add(ct);
            }
            return go;
        }

        private static object Create(Type t)
        {
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(t, true);
            var o = FormatterServices.GetUninitializedObject(t);
            (o as Object)?.Register();
            return o;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map, int depth)
        {
            for (var t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f)) f.SetValue(to, Copy(f.GetValue(from), map, depth));
        }

        // what Unity serializes; the stand-in's own components keep all their state but the hierarchy's
        private static bool Serialized(FieldInfo f)
        {
            if (f.IsNotSerialized || f.IsInitOnly || f.IsLiteral) return false;
            if (f.DeclaringType.Assembly == Own) return true;
            return (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && Kind(f.FieldType);
        }

        private static bool Kind(Type t, bool inner = false)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.Assembly == Own && t.IsValueType) return true;
            if (inner) return Plain(t);
            if (t.IsArray) return t.GetArrayRank() == 1 && Kind(t.GetElementType(), true);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Kind(t.GetGenericArguments()[0], true);
            return Plain(t);
        }

        // a [Serializable] class or struct of the game's own (the runtime's collections are no such thing)
        private static bool Plain(Type t) =>
            t.IsSerializable && !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t)
            && !(t.Namespace ?? "").StartsWith("System") && t.Assembly != typeof(object).Assembly;

        private static object Copy(object v, Dictionary<object, object> map, int depth)
        {
            // A null stays null in the copy here. Unity's serializer has no null for a plain
            // [Serializable] class, so in Unity such a field comes out of Instantiate holding a
            // new default instance.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var c) ? c : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.Assembly == Own && t.IsValueType) return v;
            if (depth > 10) return null;   // Unity's serialization depth limit
            if (v is Array a)
            {
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(Copy(a.GetValue(i), map, depth + 1), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t);
                foreach (var x in (IList)v) l.Add(Copy(x, map, depth + 1));
                return l;
            }
            if (!Plain(t)) return v;
            var copy = t.IsValueType ? Activator.CreateInstance(t) : Create(t);
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }
}
