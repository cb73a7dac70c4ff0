// Stand-in for UnityEngine's Transform and RectTransform (UnityEngine.CoreModule): the hierarchy with
// local values, world values computed through the parents, parenting with or without keeping the world.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Transform also has members such as GetChild, eulerAngles and hasChanged, which this
    /// stub lacks.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform _parent;
        [NonSerialized] internal readonly List<Transform> _children = new List<Transform>();
        private Vector3 m_LocalPosition;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;
        // matrices kept until any transform anywhere changes (s_version moves on)
        internal static int s_version;
        [NonSerialized] private int _cached = -1;
        [NonSerialized] private bool _hasInverse;
        [NonSerialized] private Matrix4x4 _l2w, _w2l;

        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; s_version++; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value.normalized; s_version++; } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; s_version++; } }

        public Vector3 position
        {
            get => _parent == null ? m_LocalPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? m_LocalRotation : _parent.rotation * m_LocalRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        // as Unity's, exact only while no rotated parent scales unevenly
        public Vector3 lossyScale
        {
            get { var s = m_LocalScale; for (var p = _parent; p != null; p = p._parent) s = Vector3.Scale(s, p.m_LocalScale); return s; }
        }
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                if (_cached != s_version)
                {
                    var m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                    _l2w = _parent == null ? m : _parent.localToWorldMatrix * m;
                    _cached = s_version;
                    _hasInverse = false;
                }
                return _l2w;
            }
        }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var m = localToWorldMatrix;
                if (!_hasInverse) { _w2l = m.inverse; _hasInverse = true; }
                return _w2l;
            }
        }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == _parent) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot set the parent of a transform to itself or to one of its children.");
                return;
            }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            if (_parent != null) _parent._children.Remove(this); else _go._scene?.roots.Remove(_go);
            _parent = parent;
            s_version++;
            if (parent != null)
            {
                parent._children.Add(this);
                foreach (var g in _go.Subtree(true)) g._scene = parent._go._scene;
            }
            else _go._scene?.roots.Add(_go);
            if (worldPositionStays)
            {
                rotation = wr;
                position = wp;
                var ps = parent != null ? parent.lossyScale : Vector3.one;
                localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            Life.Sync(_go);
        }
        private static float Div(float a, float b) => b == 0f ? a : a / b;

        // each '/' part names a direct child, inactive ones included
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t._children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t._parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        // a UI component was added: the plain Transform gives way to a RectTransform in its place
        internal void MakeRect()
        {
            if (this is RectTransform) return;
            var r = new RectTransform { m_LocalPosition = m_LocalPosition, m_LocalRotation = m_LocalRotation, m_LocalScale = m_LocalScale };
            r._parent = _parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(this)] = r;
            foreach (var c in _children) { c._parent = r; r._children.Add(c); }
            _children.Clear();
            _parent = null;
            _go.Attach(r);
            s_version++;
            Kill();
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// These are plain fields here: setting anchoredPosition, sizeDelta or the anchors moves
        /// nothing, and position ignores them, whereas in Unity the anchored position and anchors
        /// drive the RectTransform's local position.
        /// </summary>
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }
    }
}
