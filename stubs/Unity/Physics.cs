// Stand-in for UnityEngine's physics queries (UnityEngine.PhysicsModule's types, here in the core):
// Box, Sphere, Capsule and Mesh colliders (a mesh collider is its mesh's bounds box) of active objects,
// hit by Raycast/RaycastAll and found by CheckSphere/OverlapSphere. No simulation runs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Flags]
    public enum MeshColliderCookingOptions
    {
        None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16,
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// Here bounds is only what was last assigned, since this Mesh holds no vertex data to
        /// derive it from. Unity also recalculates it when vertices are set.
        /// </summary>
        public Bounds bounds { get; set; }
    }

    public struct RaycastHit
    {
        /// <summary>
        /// Only point, normal, distance, collider and transform exist here. Unity's RaycastHit also
        /// reports the triangle index, texture coordinates and the rigidbody.
        /// </summary>
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    public abstract class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger;

        // the shape in its own space: a box (box and mesh colliders) or a segment with a radius
        internal abstract Bounds LocalBox { get; }
        internal virtual bool Round => false;

        public Bounds bounds
        {
            get
            {
                if (Round) { Seg(out var a, out var b, out var r); var w = new Bounds(a, Vector3.one * r * 2f); w.Encapsulate(new Bounds(b, Vector3.one * r * 2f)); return w; }
                return Physics.WorldBox(transform.localToWorldMatrix, LocalBox);
            }
        }

        // a round shape in world space: the segment a..b swept by radius r (a sphere when a == b)
        internal virtual void Seg(out Vector3 a, out Vector3 b, out float r) { a = b = transform.position; r = 0f; }

        internal bool Ray(Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            float t;
            Vector3 n;
            if (Round)
            {
                Seg(out var a, out var b, out var r);
                if (Physics.SegDistance(o, a, b) <= r || !Physics.RayCapsule(o, d, a, b, r, out t)) return false;
                var p = o + d * t;
                n = (p - Physics.Closest(p, a, b)).normalized;
            }
            else
            {
                var inv = transform.worldToLocalMatrix;
                if (!Physics.RayBox(inv.MultiplyPoint3x4(o), inv.MultiplyVector(d), LocalBox, out t, out var ln)) return false;
                n = new Vector3(inv.m00 * ln.x + inv.m10 * ln.y + inv.m20 * ln.z, inv.m01 * ln.x + inv.m11 * ln.y + inv.m21 * ln.z,
                    inv.m02 * ln.x + inv.m12 * ln.y + inv.m22 * ln.z).normalized;
            }
            if (t > max) return false;
            hit = new RaycastHit { m_Point = o + d * t, m_Normal = n, m_Distance = t, m_Collider = this };
            return true;
        }

        internal bool Touches(Vector3 p, float radius)
        {
            if (Round) { Seg(out var a, out var b, out var r); return Physics.SegDistance(p, a, b) <= r + radius; }
            var lb = LocalBox;
            var q = transform.localToWorldMatrix.MultiplyPoint3x4(Vector3.Max(lb.min, Vector3.Min(lb.max, transform.worldToLocalMatrix.MultiplyPoint3x4(p))));
            return Vector3.Distance(p, q) <= radius;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        /// <summary>
        /// convex and cookingOptions are stored, but no query here reads them. Unity tests a convex
        /// mesh collider against its hull and a concave one against its triangles.
        /// </summary>
        public bool convex;
        public MeshColliderCookingOptions cookingOptions = MeshColliderCookingOptions.CookForFasterSimulation |
            MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2f);
        internal override bool Round => true;
        internal override void Seg(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            a = b = transform.TransformPoint(center);
            r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;   // 0 x, 1 y, 2 z
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * Mathf.Max(radius * 2f, height));
        internal override bool Round => true;
        internal override void Seg(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            float along = Mathf.Abs(s[direction]), across = Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            r = radius * across;
            var axis = Vector3.zero;
            axis[direction] = 1f;
            var half = Mathf.Max(0f, height * along * 0.5f - r);
            var c = transform.TransformPoint(center);
            var w = (transform.rotation * axis).normalized * half;
            a = c - w;
            b = c + w;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static bool queriesHitTriggers = true;
        internal static readonly HashSet<Collider> s_colliders = new HashSet<Collider>();

        // queries read the transforms as they are, so there is nothing to bring up to date
        public static void SyncTransforms() { }

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            return s_colliders.Where(c => !c._dead && c.enabled && (triggers || !c.isTrigger) && !(c is MeshCollider m && m.sharedMesh == null)
                && ((1 << c.gameObject.layer) & layerMask) != 0 && c.gameObject.activeInHierarchy);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var d = direction.normalized;
            if (d == Vector3.zero) return new RaycastHit[0];
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (c.Ray(origin, d, maxDistance, out var h)) hits.Add(h);
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            if (all.Length == 0) return false;
            hitInfo = all.OrderBy(h => h.distance).First();
            return true;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, queryTriggerInteraction).Any(c => c.Touches(position, radius));

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => c.Touches(position, radius)).ToArray();

        internal static Bounds WorldBox(Matrix4x4 m, Bounds local)
        {
            var e = local.extents;
            var box = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return box;
        }

        // slab test in the box's space; a ray starting inside hits nothing, as Unity's
        internal static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            Vector3 min = b.min, max = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                var n = Vector3.zero;
                n[i] = -Math.Sign(d[i]);
                if (t1 > t2) { var s = t1; t1 = t2; t2 = s; }
                if (t1 > near) { near = t1; normal = n; }
                if (t2 < far) far = t2;
                if (near > far) return false;
            }
            if (near < 0f) return false;
            t = near;
            return true;
        }

        internal static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            var l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        internal static float SegDistance(Vector3 p, Vector3 a, Vector3 b) => Vector3.Distance(p, Closest(p, a, b));

        // the nearest entry of a unit ray into the capsule a..b of radius r (the body, then the end spheres)
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = float.PositiveInfinity;
            var ba = b - a;
            var oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float k2 = baba - bard * bard;
            if (baba > 1e-12f && k2 > 1e-12f)
            {
                float k1 = baba * Vector3.Dot(oa, d) - baoa * bard, k0 = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
                float h = k1 * k1 - k2 * k0;
                if (h >= 0f)
                {
                    float tc = (-k1 - Mathf.Sqrt(h)) / k2, y = baoa + tc * bard;
                    if (tc >= 0f && y > 0f && y < baba) t = tc;
                }
            }
            foreach (var c in new[] { a, b })
            {
                var oc = o - c;
                float bq = Vector3.Dot(oc, d), cq = Vector3.Dot(oc, oc) - r * r, hq = bq * bq - cq;
                if (hq < 0f) continue;
                var ts = -bq - Mathf.Sqrt(hq);
                if (ts >= 0f && ts < t) t = ts;
            }
            return !float.IsPositiveInfinity(t);
        }
    }
}
