/*
 * Keeps one light grid active at a time. Reset takes today's grid from LightVolume.Instance() and
 * forgets the stored offsets. Each Use loads the target's light map when it differs from the
 * current grid, sets its offset to its stored home plus the lift, refreshes its shader values and
 * writes it into LightVolume's static instance field. Reset has to run before Use in each scene so
 * that today's grid and the homes belong to that scene.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BiomePicker.Game;


/// <summary>
/// Switches the scene's light grid between today's and a round's own, and lifts it along with the
/// round; each grid's own offset is remembered so lifts never add up.
/// </summary>
static class LightGrids
{
    private static LightVolume _today;
    private static LightVolume _current;

    public static void Reset()
    {
        Home.Clear();
        _today = LightVolume.Instance();
        _current = _today;
    }

    public static void Use(LightVolume grid, Vector3 lift)
    {
        var target = grid != null ? grid : _today;
        if (target == null)
        {
            return;
        }

        var clock = Stopwatch.StartNew();
        bool switching = target != _current;
        if (switching)
        {
            Load.Invoke(target, null);
        }

        // The first offset seen becomes the home, so a home of (0,0,0) lifted by (0,5,0) twice
        // ends at (0,5,0), not (0,10,0).
        if (!Home.TryGetValue(target, out var home))
        {
            Home[target] = home = target.gridOffset;
        }

        var offset = home + lift;
        if (!switching && target.gridOffset == offset)
        {
            return;
        }

        target.gridOffset = offset;
        Vars.Invoke(target, null);
        Instance.SetValue(null, target);
        _current = target;

        var which = target == _today ? "today's" : target.name;
        var lifted = lift != Vector3.zero ? string.Format(" lifted by {0:F1}", lift) : "";
        Plugin.Log.LogInfo($"Light grid: {which}{lifted} in {clock.ElapsedMilliseconds} ms");
    }

    private static readonly MethodInfo Load = AccessTools.Method(typeof(LightVolume), "LoadLightMapData");
    private static readonly MethodInfo Vars = AccessTools.Method(typeof(LightVolume), "SetShaderVars");
    private static readonly FieldInfo Instance = AccessTools.Field(typeof(LightVolume), "instance");
    private static readonly Dictionary<LightVolume, Vector3> Home = new();
}
