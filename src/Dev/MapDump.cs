/*
 * Builds text reports about a loaded map for development inspection and saves them to the plugin's
 * output folder. Describe walks a MapHandler's segments and variant segments through Seg, then
 * prints the map transform three levels deep, with Comps listing each object's non-Transform
 * components. Path renders objects as slash-joined hierarchy paths throughout. Roots summarizes a
 * scene's root objects by their most frequent behaviour types. DanglingRefs reflects over the
 * serialized fields of a copied tree, using Objects to flatten single references and collections,
 * and counts targets that live in the named donor scene.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BiomePicker.Dev
{
    /// <summary>
    /// Development inspection: a Hierarchy-style dump of a map (segments with their parents,
    /// campfires, weather/lighting siblings and walls, plus the map tree), a root-object census
    /// of a scene, and a pass that finds serialized references still pointing into a donor scene.
    /// </summary>
    internal static class MapDump
    {
        public static string Path(Transform t)
        {
            // Null yields "(null)", so callers can pass a missing reference straight in.
            if (t == null) return "(null)";
            var parts = new List<string>();
            // Names are collected leaf to root and then reversed: a "Fire" under "Seg1" under
            // "Map" becomes "Map/Seg1/Fire".
            for (var cur = t; cur != null; cur = cur.parent)
                parts.Add(cur.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        public static Vector3? CampfirePos(GameObject root)
        {
            if (root == null) return null;
            // Passing true also searches inactive children. The result is null when the root is
            // null or holds no Campfire.
            var campfire = root.GetComponentInChildren<Campfire>(true);
            return campfire != null ? (Vector3?)campfire.transform.position : null;
        }

        /// <summary>
        /// Produces a label line followed by indented lines for the parent, campfire, siblings and
        /// walls. A null segment collapses to a single line.
        /// </summary>
        private static string Seg(string label, MapHandler.MapSegment s)
        {
            if (s == null) return label + ": (null)";
            var parent = s._segmentParent;
            var campfire = s._segmentCampfire;
            var sb = new StringBuilder();
            sb.Append($"{label}: biome {s._biome}, hasVariant {s.hasVariant} (variant #{s.variantBiomeIndex}), isVariant {s.isVariant}, sky {(s._dayNightProfile != null ? s._dayNightProfile.name : "-")}");
            sb.Append($"\n    parent   {Path(parent != null ? parent.transform : null)} self {(parent != null ? parent.activeSelf.ToString() : "-")}");
            // Counts include inactive descendants, so a disabled parent still reports its full
            // contents.
            if (parent != null)
                sb.Append($" renderers {parent.GetComponentsInChildren<Renderer>(true).Length} colliders {parent.GetComponentsInChildren<Collider>(true).Length} views {parent.GetComponentsInChildren<Photon.Pun.PhotonView>(true).Length} spawners {parent.GetComponentsInChildren<ISpawner>(true).Length}");
            sb.Append($"\n    campfire {Path(campfire != null ? campfire.transform : null)} self {(campfire != null ? campfire.activeSelf.ToString() : "-")} fire at {(CampfirePos(campfire)?.ToString("F1")) ?? "-"}");
            // Siblings are only listed when the segment parent has a parent of its own.
            if (parent != null && parent.transform.parent != null)
            {
                var sibs = new List<string>();
                foreach (Transform sib in parent.transform.parent)
                {
                    if (sib == parent.transform) continue;
                    // Type names are matched by substring and de-duplicated, so a sibling prints
                    // as "name[on]" or "name[off: A,B]".
                    var behaviours = sib.GetComponentsInChildren<MonoBehaviour>(true)
                        .Where(m => m != null).Select(m => m.GetType().Name)
                        .Where(n => n.Contains("Wind") || n.Contains("Storm") || n.Contains("Rain") || n.Contains("Snow")
                                    || n.Contains("Lava") || n.Contains("Weather") || n.Contains("Fog") || n.Contains("Sun"))
                        .Distinct().ToList();
                    sibs.Add(sib.name + "[" + (sib.gameObject.activeSelf ? "on" : "off") + (behaviours.Count > 0 ? ": " + string.Join(",", behaviours) : "") + "]");
                }
                sb.Append("\n    siblings " + string.Join("  ", sibs));
            }
            sb.Append($"\n    walls next {Path(s.wallNext != null ? s.wallNext.transform : null)} prev {Path(s.wallPrevious != null ? s.wallPrevious.transform : null)}");
            return sb.ToString();
        }

        /// <summary>
        /// Assumes map.segments is non-null, while variantSegments may be null.
        /// </summary>
        public static string Describe(MapHandler map, string title)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"== {title}: {map.gameObject.scene.name}, map root {Path(map.transform)}");
            sb.AppendLine("biomes present: " + string.Join(", ", map.biomes));
            for (int i = 0; i < map.segments.Length; i++)
                sb.AppendLine(Seg($"segment {i}", map.segments[i]));
            if (map.variantSegments != null)
                for (int i = 0; i < map.variantSegments.Length; i++)
                    sb.AppendLine(Seg($"variant {i}", map.variantSegments[i]));
            sb.AppendLine("map tree:");
            // The tree stops three levels below the map root. Second-level objects carrying a
            // Biome component are tagged with their biome type.
            foreach (Transform child in map.transform)
            {
                sb.AppendLine($"  {child.name} [{(child.gameObject.activeSelf ? "on" : "off")}] {Comps(child.gameObject)}");
                foreach (Transform grand in child)
                {
                    var biome = grand.GetComponent<Biome>();
                    sb.AppendLine($"    {grand.name} [{(grand.gameObject.activeSelf ? "on" : "off")}]{(biome != null ? " BIOME " + biome.biomeType : "")} children {grand.childCount} renderers {grand.GetComponentsInChildren<Renderer>(true).Length} {Comps(grand.gameObject)}");
                    foreach (Transform g3 in grand)
                        sb.AppendLine($"      {g3.name} [{(g3.gameObject.activeSelf ? "on" : "off")}] children {g3.childCount} {Comps(g3.gameObject)}");
                }
            }
            return sb.ToString();
        }

        public static string Roots(Scene scene)
        {
            var sb = new StringBuilder();
            sb.AppendLine("== roots of " + scene.name);
            foreach (var root in scene.GetRootGameObjects())
            {
                // Keeps the twelve most frequent type names, each formatted as "Namex3". Null
                // entries, such as missing scripts, are dropped before grouping.
                var kinds = root.GetComponentsInChildren<MonoBehaviour>(true)
                    .Where(m => m != null).Select(m => m.GetType().Name)
                    .GroupBy(n => n).OrderByDescending(g => g.Count()).Take(12)
                    .Select(g => $"{g.Key}x{g.Count()}");
                sb.AppendLine($"  {root.name} [{(root.activeSelf ? "on" : "off")}] children {root.transform.childCount}: {string.Join(" ", kinds)}");
            }
            return sb.ToString();
        }

        private static string Comps(GameObject go)
        {
            // Null components are skipped. An object with only a Transform gives an empty string,
            // so nothing trails the line.
            var names = go.GetComponents<Component>()
                .Where(c => c != null && !(c is Transform)).Select(c => c.GetType().Name).ToList();
            return names.Count > 0 ? "{" + string.Join(",", names) + "}" : "";
        }

        /// <summary>
        /// Every serialized field of <paramref name="copy"/>'s behaviours that still points into
        /// <paramref name="donorScene"/> — reference counts by field name, most common first.
        /// </summary>
        public static List<string> DanglingRefs(GameObject copy, string donorScene)
        {
            var counts = new Dictionary<string, int>();
            var example = new Dictionary<string, string>();
            // Scans every Component, inactive ones included, not just MonoBehaviours.
            foreach (var behaviour in copy.GetComponentsInChildren<Component>(true))
            {
                if (behaviour == null || behaviour is Transform) continue;
                // Walks up the class chain and stops at MonoBehaviour or Component, so Unity's own
                // base fields are skipped. DeclaredOnly reads each field once, from the type that
                // declares it.
                for (var type = behaviour.GetType();
                     type != null && type != typeof(MonoBehaviour) && type != typeof(Component);
                     type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic
                                 | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        // Follows Unity's serialization rule: the field must be public or marked
                        // SerializeField.
                        if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                        object boxed;
                        // A field whose value cannot be read is skipped rather than aborting the
                        // scan.
                        try { boxed = field.GetValue(behaviour); } catch { continue; }
                        foreach (var target in Objects(boxed))
                        {
                            var go = target as GameObject ?? (target as Component)?.gameObject;
                            // The match is by scene name alone, so any loaded scene with that name
                            // counts.
                            if (go == null || go.scene.name != donorScene) continue;
                            // Counts are per reference, so a list holding three donor objects adds
                            // 3 to its field's key.
                            var key = type.Name + "." + field.Name;
                            counts.TryGetValue(key, out var n);
                            counts[key] = n + 1;
                            // Only the first offending reference is kept as the example for each
                            // key.
                            if (!example.ContainsKey(key))
                                example[key] = Path(behaviour.transform) + " -> " + Path(go.transform);
                        }
                    }
                }
            }
            // Counts are right-aligned in five characters, highest first.
            return counts.OrderByDescending(kv => kv.Value)
                .Select(kv => $"{kv.Value,5}  {kv.Key}   e.g. {example[kv.Key]}").ToList();
        }

        private static IEnumerable<UnityEngine.Object> Objects(object v)
        {
            // Unity's overloaded null check also drops destroyed objects.
            if (v is UnityEngine.Object o) { if (o != null) yield return o; yield break; }
            // Strings are excluded because they enumerate as chars. Only one level is flattened,
            // so elements that are not themselves Unity objects yield nothing.
            if (v is IEnumerable e && v is not string)
                foreach (var item in e)
                    if (item is UnityEngine.Object u && u != null) yield return u;
        }

        public static void Write(string file, string text)
        {
            // Creates the folder if it is missing. WriteAllText replaces any existing file of the
            // same name.
            System.IO.Directory.CreateDirectory(Plugin.OutputFolder);
            System.IO.File.WriteAllText(System.IO.Path.Combine(Plugin.OutputFolder, file), text);
        }
    }
}
