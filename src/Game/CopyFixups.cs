using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace BiomePicker.Game;

/// Fixes for copies of loaded things. A copy is a GameObject that `Object.Instantiate` made, to put an
/// existing piece of an island where a different stage needs it.
internal static class CopyFixups
{
    /// <summary>
    /// Counts every fake item registered since the last Reset, across all copies.
    /// </summary>
    public static int FakeItemsAdded { get; private set; }
    /// <summary>
    /// Below zero means the next index has not been worked out yet; Apply computes it on first use
    /// after Reset.
    /// </summary>
    private static int _nextFakeIndex = -1;

    /// <summary>
    /// Call between stages so the next Apply reads the highest index afresh from FakeItemManager.
    /// </summary>
    public static void Reset()
    {
        _nextFakeIndex = -1;
        FakeItemsAdded = 0;
    }

    /// Points a copy's biomes at `mh`, drops its item trackers and registers its fake items with
    /// FakeItemManager under indexes no other fake item holds.
    public static void Apply(GameObject copy, MapHandler mh)
    {
        // Includes inactive children, since copies are often made from turned-off objects.
        foreach (var biome in copy.GetComponentsInChildren<Biome>(true))
            biome.mapHandler = mh;
        foreach (var tracker in copy.GetComponentsInChildren<SpawnedItemTracker>(true))
            UnityEngine.Object.DestroyImmediate(tracker);
        var instance = FakeItemManager.Instance;
        // New indexes follow the highest one already registered.
        if (_nextFakeIndex < 0)
        {
            // For registered indexes 0, 4 and 7 the first new index is 8; with none registered,
            // DefaultIfEmpty gives -1 and so 0.
            _nextFakeIndex = instance.allFakeItems
                .Where(item => item != null).Select(item => item.index).DefaultIfEmpty(-1).Max() + 1;
        }
        foreach (var item in copy.GetComponentsInChildren<FakeItem>(true))
        {
            // Each copy's items take fresh indexes, so two copies of one part never share an
            // index.
            item.index = _nextFakeIndex++;
            item.pickedUp = false;
            instance.allFakeItems.Add(item);
            FakeItemsAdded++;
        }
    }

    /// Where an original's GenericOptimizer has its scripts turned off, turns the matching scripts and
    /// animators inside the copy back on.
    public static (int Lifted, int Total) AsBeforeWaking(GameObject original, GameObject copy)
    {
        var from = original.GetComponentsInChildren<GenericOptimizer>(true);
        var to = copy.GetComponentsInChildren<GenericOptimizer>(true);
        // Optimizers are paired by position, so a differing count means the pairs cannot be
        // trusted and nothing is lifted.
        if (from.Length != to.Length) return (0, to.Length);
        var generic = (IList)AccessTools.Field(typeof(ItemOptimizationManager), "GENERIC_LIST").GetValue(null);
        var lifted = 0;
        for (var i = 0; i < from.Length; i++)
        {
            // Only optimizers the manager tracks and that currently hold their scripts off are
            // mirrored into the copy.
            if (!generic.Contains(from[i]) || ScriptsEnabled(from[i])) continue;
            foreach (var script in to[i].scriptsToDisable ?? new List<MonoBehaviour>())
                if (script != null && script.transform.IsChildOf(copy.transform)) script.enabled = true;
            foreach (var animator in to[i].animatorsToDisable ?? new List<Animator>())
                if (animator != null && animator.transform.IsChildOf(copy.transform)) animator.enabled = true;
            lifted++;
        }
        return (lifted, to.Length);
    }

    /// Registers the scene views under `root` that have no view ID yet, each under its scene view ID.
    public static int RegisterViews(GameObject root)
    {
        var registered = 0;
        foreach (var view in root.GetComponentsInChildren<PhotonView>(true))
        {
            // Skips views without a scene ID, those already holding an ID and those made at
            // runtime.
            if (view.sceneViewId == 0 || view.ViewID != 0 || view.isRuntimeInstantiated) continue;
            // An ID already registered with Photon is left alone rather than taken over.
            if (PhotonNetwork.GetPhotonView(view.sceneViewId) != null)
            {
                Plugin.Log.LogWarning($"view ID {view.sceneViewId} of {view.name} is taken; it stays " +
                    "unregistered until it wakes");
                continue;
            }
            view.ViewID = view.sceneViewId;
            view.FindObservables(includeInactive: false);
            registered++;
        }
        return registered;
    }

    /// <summary>
    /// Names each distinct Singleton type under `root`, inactive objects included.
    /// </summary>
    public static IEnumerable<string> Singletons(GameObject root) =>
        root.GetComponentsInChildren<MonoBehaviour>(true)
            .Where(m => m != null && IsSingleton(m.GetType())).Select(m => m.GetType().Name).Distinct();

    /// Makes the PeakHandler inside `content`, if there is one, the singleton instance.
    public static void UsePeakOf(GameObject content)
    {
        if (content == null) return;
        var peaks = content.GetComponentInChildren<PeakHandler>(true);
        if (peaks == null) return;
        // Overwrites the singleton's backing field directly, replacing whatever instance it held.
        AccessTools.Field(typeof(Singleton<PeakHandler>), "_instance").SetValue(null, peaks);
    }

    private static bool IsSingleton(Type type)
    {
        // Starts at the base type, so only subclasses of Singleton<> count, at any depth.
        for (var t = type.BaseType; t is not null; t = t.BaseType)
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Singleton<>)) return true;
        return false;
    }

    private static readonly AccessTools.FieldRef<GenericOptimizer, bool> ScriptsEnabled =
        AccessTools.FieldRefAccess<GenericOptimizer, bool>("scriptsEnabled");
}
