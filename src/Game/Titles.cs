/*
 * Replaces the mountain progress point for the current round's slot with one named after that
 * round's biome or custom title. Capture snapshots the handler's original points before
 * initialisation. Assign builds the replacement from that snapshot and marks later points
 * unreached, and the localizedTitle postfix reads custom titles from a shared dictionary.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zorro.Core;

namespace BiomePicker.Game;

[HarmonyPatch]
internal static class Titles {

    /// <summary>
    /// Keyed by the points Assign creates for custom rounds; nothing here removes entries.
    /// </summary>
    static readonly Dictionary<MountainProgressHandler.ProgressPoint, string> Custom = [];
    static MountainProgressHandler _owner;
    static MountainProgressHandler.ProgressPoint[] _all;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MountainProgressHandler), nameof(MountainProgressHandler.InitProgressPoints))]
    static void Capture(MountainProgressHandler __instance) {
        // Snapshots once per handler, before it initialises, so later replacements never enter
        // _all.
        if (__instance._isInitialized || _owner == __instance) return;
        _owner = __instance;
        _all = __instance.progressPoints.ToArray();
    }

    // last, so a point overridden OUTSIDE a round (the round-one summit when both chains
    // share the Peak biome) still picks up its round's line instead of being pinned by it
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(MountainProgressHandler.ProgressPoint), nameof(MountainProgressHandler.ProgressPoint.localizedTitle), MethodType.Getter)]
    static void Title(MountainProgressHandler.ProgressPoint __instance, ref string __result) {
        // During a run, other points get their title text looked up directly.
        if (Custom.TryGetValue(__instance, out var custom)) __result = custom;
        else if (RunDirector.Active) __result = LocalizedText.GetText(__instance.title);
    }

    public static void Assign(Round r) {
        var h = Singleton<MountainProgressHandler>.Instance;
        if (h == null) return;
        if (_owner != h) { _owner = h; _all = h.progressPoints.ToArray(); }

        h.InitProgressPoints();
        // Clamped to the second-to-last point, e.g. slot 4 with five points uses index 3.
        var i = Mathf.Min(r.Slot, h.progressPoints.Length - 2);
        var p = PointFor(r, h, i);
        if (p != null) h.progressPoints[i] = p;

        // every point from here on reads as unreached
        for (var n = i; n < h.progressPoints.Length; n++) h.progressPoints[n].Reached = false;
        // Marks the point before the slot as the last one reached.
        h.maxProgressPointReached = i - 1;
    }

    static MountainProgressHandler.ProgressPoint PointFor(Round r, MountainProgressHandler h, int slot) {
        var o = h.progressPoints[slot];
        if (r.Custom is { } c) {
            var p = new MountainProgressHandler.ProgressPoint { transform = o.transform, title = c.Title, clip = o.clip, biome = r.Biome };
            Custom[p] = c.Title;
            return p;
        }
        // With no snapshot the live points are used; if no point has this biome, null leaves the
        // slot's point in place.
        var all = (_all ?? h.progressPoints).Where(x => x.biome == r.Biome).ToList();
        if (all.Count == 0) return null;

        // Slot 4 takes the second matching point when there are two or more.
        var pick = r.Slot == 4 && all.Count > 1 ? all[1] : all[0];
        return new MountainProgressHandler.ProgressPoint {
            transform = o.transform, title = pick.title, clip = pick.clip, biome = pick.biome, achievement = pick.achievement,
        };
    }
}
