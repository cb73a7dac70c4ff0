using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BiomePicker.Game;

/// Copies a donor's global spawners under the stage content of the part whose ground lies nearest
/// below each spawner.
[HarmonyPatch]
internal static class GlobalSpawners
{
    /// The donor's global spawners, grouped by the id of the part whose ground is nearest to each one.
    public static Dictionary<string, List<GameObject>> ByBiome(MapHandler map, List<VariantPart> parts)
    {
        var dest = new Dictionary<string, List<GameObject>>();
        // No map or global parent yields an empty grouping.
        if (map == null || map.globalParent == null) return dest;
        var ground = parts.Where(p => p.Parent != null)
            .Select(p => (p.Id, p.Parent.GetComponentsInChildren<Collider>(true))).ToList();
        foreach (var mb in map.globalParent.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb is not ISpawner) continue;
            var at = mb.transform.position;
            string land = null;
            var nearest = float.MaxValue;
            foreach (var (id, find) in ground)
            {
                using var probe = new Stack.GroundProbe(find, at);
                if (probe.Count == 0) continue;
                var height = probe.Nearest(at);
                // The part with the smallest height to its ground wins; ties keep the first part.
                if (height.HasValue && height.Value < nearest) { nearest = height.Value; land = id; }
            }
            // Spawners with no ground below any part are dropped.
            if (land is null) continue;
            if (!dest.TryGetValue(land, out var list)) dest[land] = list = [];
            if (!list.Contains(mb.gameObject)) list.Add(mb.gameObject);
        }
        return dest;
    }

    public static int CopyInto(Dictionary<string, List<GameObject>> spawners, string id,
        GameObject content, Vector3 by, Func<GameObject, GameObject> copy)
    {
        if (content == null || !spawners.TryGetValue(id, out var list) || list.Count == 0) return 0;
        var holder = new GameObject("BiomePicker island spawners");
        holder.transform.SetParent(content.transform, false);
        foreach (var spawner in list)
        {
            var instance = copy(spawner);
            // Keeping world position while parenting, then setting it, places each copy at its
            // source spot moved by `by`.
            instance.transform.SetParent(holder.transform, true);
            instance.transform.position = spawner.transform.position + by;
            instance.SetActive(true);
        }
        // Returns how many spawners were copied, which is the whole list.
        return list.Count;
    }

    // The first spawn waits while a run is being set up.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MapHandler), "Update")]
    private static bool HoldFirstSpawn(MapHandler __instance) => __instance.hasSpawnedInitialSpawners || !RunDirector.SettingUp;
}
