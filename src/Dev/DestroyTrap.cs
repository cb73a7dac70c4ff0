/*
 * Patches Unity's Destroy and DestroyImmediate with one shared prefix that logs the object's path
 * from its root, its type and the current stack trace whenever a PeakHandler sits anywhere beneath
 * the affected GameObject, inactive children included.
 */
using HarmonyLib;
using UnityEngine;

namespace BiomePicker.Dev;

/// <summary>
/// Dev: log the path and the stack trace of anything Destroy()ed that has a PeakHandler in it.
/// </summary>
internal static class DestroyTrap
{
    public static void Install(Harmony h)
    {
        h.Patch(AccessTools.Method(typeof(Object), nameof(Object.Destroy), [typeof(Object)]), prefix: new HarmonyMethod(typeof(DestroyTrap), nameof(Before)));
        h.Patch(AccessTools.Method(typeof(Object), nameof(Object.Destroy), [typeof(Object), typeof(float)]), prefix: new HarmonyMethod(typeof(DestroyTrap), nameof(Before)));
        h.Patch(AccessTools.Method(typeof(Object), nameof(Object.DestroyImmediate), [typeof(Object)]), prefix: new HarmonyMethod(typeof(DestroyTrap), nameof(Before)));
    }

    private static void Before(Object obj)
    {
        // Every exception is swallowed, so a logging failure cannot interrupt the destroy call
        // itself.
        try
        {
            // A destroyed component is traced through its GameObject, so removing one component
            // from a holder still logs.
            var go = (obj as GameObject) ?? (obj as Component)?.gameObject;
            if (go == null) return;
            if (go.GetComponentInChildren<PeakHandler>(true) == null) return;
            Plugin.Log.LogWarning($"[destroy] {BiomePicker.Game.Variants.Relative(go.transform.root, go.transform)} ({obj.GetType().Name}) destroyed:{'\n' + System.Environment.StackTrace}");
        }
        catch { }
    }
}
