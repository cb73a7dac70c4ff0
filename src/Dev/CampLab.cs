/*
 * For each map variant with a campfire, logs the campfire's object tree, then samples the ground
 * around the fire with downward rays against temporary copies of the colliders of two roots: the
 * campfire object and the variant's parent. It then lists every spawner under the map's global
 * parent, with the variants whose collider boxes contain it, and every renderer whose name, path
 * or material names mention clouds, sky or mountains. Each line goes to the driver's log and
 * report and also to camps_report.txt. Run is a coroutine driven by AutoTestDriver once an island
 * is loaded.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BiomePicker.Game;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;
using Stack = BiomePicker.Game.Stack;

namespace BiomePicker.Dev;

/// Reports each variant's campfire, what is physically under it from a few
/// positions around it, the global spawners with the biome boxes they fall
/// in, and the sky objects.
internal static class CampLab
{
    public static IEnumerator Run(AutoTestDriver t)
    {
        var sb = new StringBuilder();
        // Each line goes both to the driver's shared report and to this lab's own builder, which
        // is written out as a separate file at the end.
        void Note(string s)
        {
            t.Note(s);
            sb.AppendLine(s);
        }

        yield return new WaitForSecondsRealtime(2f);
        var map = Singleton<MapHandler>.Instance;
        Note("island " + map.gameObject.scene.name);

        foreach (var v in Variants.Read(map))
        {
            // Variants with no campfire object are skipped, as are those whose campfire object
            // holds no Campfire component; inactive children are searched too.
            if (!v.Campfire) continue;
            var fire = v.Campfire.GetComponentInChildren<Campfire>(true);
            if (!fire) continue;
            var firePos = fire.transform.position;
            Note($"== {v.Id} slot {v.Slot}: {MapDump.Path(v.Campfire.transform)}, fire {MapDump.Path(fire.transform)} at {firePos:F1}, forward {fire.transform.forward:F2}");
            Walk(v.Campfire.transform, v.Campfire.transform, firePos, 0, Note);
            // every sample here is relative to this fire (cast down from three
            // metres above its own height), so one fire's findings never
            // answer for another's
            var root = Probe.Of(v.Campfire, firePos, 30f);
            var ground = Probe.Of(v.Parent, firePos, 30f);
            Note($"  ground around the fire (rel. height; root piece / biome below), {root.Count} root and {ground.Count} biome colliders near:");
            Note("  centre: root " + root.Text(firePos, firePos, true) + " / below " + ground.Text(firePos, firePos, true));
            // There are eight headings at a = k·π/4. For example, k = 0 is +x and k = 2 is +z,
            // since cos 0 = 1 and sin π/2 = 1. k = 1 at r = 4 m gives an offset of about (2.83, 0,
            // 2.83). The label array below is indexed by the same k.
            for (var k = 0; k < 8; k++)
            {
                var a = k * Mathf.PI / 4f;
                var line = new List<string>();
                foreach (var r in new[] { 2f, 4f, 6f, 8f, 10f, 14f, 18f })
                {
                    var spot = firePos + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                    // The root sample uses the default withPart, so it names the part it hit. The
                    // biome sample gives only the relative height.
                    line.Add($"{r:F0}m {root.Text(spot, firePos)} / {ground.Text(spot, firePos, false)}");
                }
                Note($"  {new[] { "+x", "+x+z", "+z", "-x+z", "-x", "-x-z", "-z", "+x-z" }[k],-5} " + string.Join(" | ", line));
            }
            // Destroying the copies here keeps each variant's probes from lingering into the next
            // variant's samples.
            root.Dispose();
            ground.Dispose();
        }

        Note("== global spawners");
        // This gives each variant with a parent a list of world boxes, one per solid collider that
        // Stack.BoxOf can box.
        var camps = Variants.Read(map)
            .Where(p => p.Parent != null)
            .Select(p => (p.Id, p.Parent.GetComponentsInChildren<Collider>(true)
                .Where(c => !c.isTrigger)
                .Select(c => Stack.BoxOf(c, out var b) ? b : (Bounds?)null)
                .Where(b => b != null).Select(b => b.Value).ToList()))
            .ToList();
        if (map.globalParent)
            foreach (var m in map.globalParent.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (m is not ISpawner) continue;
                var at = m.transform.position;
                // Bounds is a struct, so the lambda's b is a copy. Expand(4) therefore grows only
                // this one test, adding 2 m on each side, and never the stored boxes.
                var where = string.Join(", ", camps
                    .Select(x => (x.Item1, x.Item2.Count(b => { b.Expand(4f); return b.Contains(at); })))
                    .Where(x => x.Item2 > 0).Select(x => $"{x.Item1} x{x.Item2}"));
                var what = m is SingleItemSpawner sp && sp.prefab ? sp.prefab.name : m.GetType().Name;
                Note($"  {MapDump.Path(m.transform)} [{m.GetType().Name}] {what} at {at:F0}, in the boxes of: {(where.Length > 0 ? where : "none")}");
            }

        Note($"== sky objects (skybox {RenderSettings.skybox?.name} / {RenderSettings.skybox?.shader?.name})");
        // Inactive renderers are included. Because "mountain" also matches anything containing
        // "fakemountain", that check adds no extra matches.
        foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            var mats = string.Join(",", r.sharedMaterials.Where(m => m).Select(m => m.name + "[" + m.shader?.name + "]"));
            var n = (r.name + " " + MapDump.Path(r.transform) + " " + mats).ToLowerInvariant();
            if (n.Contains("cloud") || n.Contains("sky") || n.Contains("fakemountain") || n.Contains("mountain"))
                Note($"  {MapDump.Path(r.transform)} [{r.GetType().Name}] {(r.gameObject.activeInHierarchy ? "on" : "off")} at {r.transform.position:F0} bounds {r.bounds.center:F0} size {r.bounds.size:F0}, {mats}");
        }

        MapDump.Write("camps_report.txt", sb.ToString());
    }

    private static void Walk(Transform root, Transform t, Vector3 fire, int depth, System.Action<string> note)
    {
        // The colliders are gathered from the whole subtree, not just this node.
        var cols = t.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToArray();
        // Below the root, a branch with no solid collider and no mesh renderer anywhere beneath it
        // is pruned silently.
        if (depth > 0 && cols.Length == 0 && t.GetComponentsInChildren<MeshRenderer>(true).Length == 0) return;
        var kinds = string.Join(",", t.GetComponents<Component>().Where(c => c && c is not Transform).Select(c => c.GetType().Name));
        var shape = "";
        if (cols.Length > 0)
        {
            var b = default(Bounds);
            var grown = false;
            foreach (var c in cols)
                if (Stack.BoxOf(c, out var bb))
                {
                    if (!grown) { b = bb; grown = true; } else b.Encapsulate(bb);
                }
            // The merged box covers only the colliders that BoxOf accepts. Its bounds are printed
            // as offsets from the fire.
            if (grown) shape = $" solid {cols.Length}: y {b.min.y - fire.y:F1}..{b.max.y - fire.y:F1}, x {b.min.x - fire.x:F0}..{b.max.x - fire.x:F0}, z {b.min.z - fire.z:F0}..{b.max.z - fire.z:F0}";
        }
        note($"  {new string(' ', depth * 2)}{t.name} [{kinds}]{(t.gameObject.activeSelf ? "" : " (off)")}{shape}");
        // Recursion stops at depth 3, so at most the root and three levels below it are listed.
        if (depth >= 3) return;
        foreach (Transform c in t) Walk(root, c, fire, depth + 1, note);
    }

    /// Copies of one root's solid colliders near the fire, grouped under a
    /// single object, so a ray down can tell which of that root's parts it
    /// meets first.
    private sealed class Probe
    {
        public int Count => _orig.Count;
        private readonly Dictionary<GameObject, Collider> _orig = new();
        private GameObject _stand;
        private Transform _root;

        public static Probe Of(GameObject root, Vector3 at, float reach)
        {
            var p = new Probe {
                _stand = new GameObject("CampLab probe"),
                _root = root.transform,
            };
            foreach (var c in root.GetComponentsInChildren<Collider>(true))
            {
                if (!c || c.isTrigger || !Stack.BoxOf(c, out var b)) continue;
                // This is the horizontal distance from the fire to the box's x–z rectangle, and it
                // is zero when the fire lies inside it. For example, a box spanning x 10..20 with
                // the fire at x 0 gives gap.x = 10.
                var gap = new Vector3(Mathf.Max(0f, Mathf.Max(b.min.x - at.x, at.x - b.max.x)), 0f,
                    Mathf.Max(0f, Mathf.Max(b.min.z - at.z, at.z - b.max.z)));
                if (gap.x * gap.x + gap.z * gap.z > reach * reach) continue;
                // A box is kept only if it overlaps the band from 60 m below to 30 m above the
                // fire.
                if (b.max.y < at.y - 60f || b.min.y > at.y + 30f) continue;
                // Each copy takes the original's layer and world pose. Scale is set before
                // reparenting with world position kept, under a holder that sits at the world
                // origin.
                var piece = new GameObject("c") { layer = c.gameObject.layer };
                piece.transform.SetPositionAndRotation(c.transform.position, c.transform.rotation);
                piece.transform.localScale = c.transform.lossyScale;
                piece.transform.SetParent(p._stand.transform, true);
                // Only mesh colliders that have a mesh, and box, sphere and capsule colliders, are
                // copied. Other kinds are destroyed and are not counted.
                switch (c)
                {
                    case MeshCollider m when m.sharedMesh:
                        var mc = piece.AddComponent<MeshCollider>();
                        mc.convex = m.convex;
                        mc.sharedMesh = m.sharedMesh;
                        break;
                    case BoxCollider m:
                        var bc = piece.AddComponent<BoxCollider>();
                        bc.center = m.center;
                        bc.size = m.size;
                        break;
                    case SphereCollider m:
                        var sc = piece.AddComponent<SphereCollider>();
                        sc.center = m.center;
                        sc.radius = m.radius;
                        break;
                    case CapsuleCollider m:
                        var cc = piece.AddComponent<CapsuleCollider>();
                        cc.center = m.center;
                        cc.radius = m.radius;
                        cc.height = m.height;
                        cc.direction = m.direction;
                        break;
                    default:
                        Object.DestroyImmediate(piece);
                        continue;
                }
                p._orig[piece] = c;
            }
            // Syncing the transforms makes the new colliders visible to the raycasts that follow
            // straight away.
            Physics.SyncTransforms();
            return p;
        }

        /// Height (relative to the fire) where a ray straight down meets the
        /// nearest copied collider, and which colliding part that was. "-"
        /// when it caught none.
        public string Text(Vector3 spot, Vector3 fire, bool withPart = true)
        {
            var near = float.MaxValue;
            Collider hit = null;
            var point = new Vector3();
            // The ray starts 3 m above the fire's height and runs 28 m, so it reaches 25 m below
            // the fire. RaycastAll returns hits in no set order, so the loop keeps the shortest
            // distance itself.
            foreach (var h in Physics.RaycastAll(new Vector3(spot.x, fire.y + 3f, spot.z), Vector3.down, 28f, -1, QueryTriggerInteraction.Ignore))
            {
                // Hits on real scene geometry, or on another probe's copies, are ignored.
                if (!h.collider.transform.IsChildOf(_stand.transform) || h.distance >= near) continue;
                near = h.distance;
                point = h.point;
                // The hit copy is mapped back to the original collider it was made from.
                _orig.TryGetValue(h.collider.gameObject, out hit);
            }
            if (!hit) return "-";
            var rel = (point.y - fire.y).ToString("F1");
            if (!withPart) return rel;
            var part = Variants.Relative(_root, hit.transform) ?? hit.name;
            // Only the first two segments of the part's path below the root are kept. If the part
            // is not under the root, its bare name is used.
            return rel + " " + string.Join("/", part.Split('/').Take(2));
        }

        public void Dispose()
        {
            Object.DestroyImmediate(_stand);
            Physics.SyncTransforms();
        }
    }
}
