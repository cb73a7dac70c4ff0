#if DEV
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace BiomePicker.Dev;

/// Reads back what the loaded island holds: ground stealers, campfire roots,
/// effects, height-based spawners, height lines and sky profiles, and writes it to a report.
internal static class SurveyLab
{
    public static IEnumerator Run(AutoTestDriver t)
    {
        var sb = new StringBuilder();
        void Note(string s)
        {
            t.Note(s);
            sb.AppendLine(s);
        }
        yield return new WaitForSecondsRealtime(2f);
        var map = Singleton<MapHandler>.Instance;
        Note($"island {map.gameObject.scene.name}");
        Note("== ground stealers");
        foreach (var s in All<CampfireSectionGroundStealer>())
        {
            var gp = s.groundParent != null ? s.groundParent.transform : null;
            Note($"{Path(s)} y {s.transform.position.y:F1} offset {s.offset:F1}; ground parent {MapDump.Path(gp)} ({gp?.childCount} left); holds {s.transform.childCount}: " +
                 string.Join(", ", s.transform.Cast<Transform>().Take(10).Select(c => c.name +
                     "[" + (c.GetComponent<Collider>() != null ? "col" : "") + (c.GetComponent<MeshRenderer>() != null ? " mesh" : "") + "]")));
        }
        Note("== campfire roots");
        for (var i = 0; i < map.segments.Length; i++)
        {
            var f = map.segments[i]._segmentCampfire;
            if (f == null) continue;
            Note($"slot {i} {MapDump.Path(f.transform)}: " + string.Join(", ", f.transform.Cast<Transform>()
                .Select(c => $"{c.name}({c.GetComponentsInChildren<Collider>(true).Length} col)")));
        }
        foreach (var seg in map.variantSegments)
        {
            var f = seg?._segmentCampfire;
            if (f != null) Note("variant " + MapDump.Path(f.transform) + ": " + string.Join(", ",
                f.transform.Cast<Transform>().Select(c => $"{c.name}({c.GetComponentsInChildren<Collider>(true).Length} col)")));
        }
        Note("== effects");
        foreach (var c in All<WindChillZone>())
            Note($"WindChillZone {Path(c)} at {c.transform.position:F0}, zone centre {c.windZoneBounds.center:F0} size {c.windZoneBounds.size:F0}, status {c.statusType}");
        foreach (var w in All<WindHeightEffect>()) Note($"WindHeightEffect {Path(w)} heights {w.fromHeight:F0}..{w.toHeight:F0}");
        foreach (var s in All<HotSun>())
            Note($"HotSun {Path(s)} at {s.transform.position:F0} scale {s.transform.localScale:F0}");
        foreach (var f in All<Fog>()) Note($"Fog {Path(f)} height {f.fogHeight:F0}, moves at {f.startMoveHeightThreshold:F0}");
        foreach (var l in All<Lava>()) Note($"{l.GetType().Name} {Path(l)} at {l.transform.position:F0} height {l.height:F1}");
        foreach (var l in All<LavaRising>())
            Note($"LavaRising {Path(l)} type {l.risingFieldType} lava at {l.lava?.transform.position.ToString("F0")}, top {l.topTransform?.position.ToString("F0")}");
        foreach (var e in All<EruptionSpawner>()) Note("EruptionSpawner " + Path(e));
        foreach (var t2 in All<TornadoSpawner>()) Note("TornadoSpawner " + Path(t2));
        foreach (var g in All<GhostBallSpawner>()) Note("GhostBallSpawner " + Path(g));
        foreach (var f in All<ForceFogShaderHeight>()) Note($"ForceFogShaderHeight {Path(f)} y {f.transform.position.y:F0}");
        foreach (var s in All<StormVisual>()) Note($"StormVisual {Path(s)} type {s.stormType}");
        foreach (var m in All<MaterialLayerSwapper>()) Note($"MaterialLayerSwapper {Path(m)} height {m.height:F0}");
        foreach (var z in All<FogSafeZoneManager>()) Note("FogSafeZoneManager " + Path(z));
        Note("== height-based spawners");
        var heightPools = All<Spawner>().Where(s => s.heightBasedSpawnPools != null && s.heightBasedSpawnPools.Count > 0).ToList();
        Note($"{heightPools.Count} spawners pick their pool by z; lines: " +
             string.Join(" | ", heightPools.SelectMany(s => s.heightBasedSpawnPools.Select(e => $"z>{e.minimumZ:F0}{(e.hasBiomeRequirement ? " " + e.biomeRequirement : "")}: {e.spawnPool}"))
                 .GroupBy(x => x).Select(g => $"{g.Key} x{g.Count()}")));
        // where the height pools sit
        foreach (var g in heightPools.GroupBy(s => MapDump.Path(s.transform).Split('/').Take(3).Aggregate((a, b) => a + "/" + b))) Note($"  {g.Key}: {g.Count()}");
        Note("== lines and limits");
        foreach (var a in All<AmbienceAudio>())
            Note($"AmbienceAudio {Path(a)}: beach z {a.beachStingerZ:F0}, tropics z {a.tropicsStingerZ:F0}, alpine z {a.alpineStingerZ:F0}, caldera z {a.calderaStingerZ:F0}, kiln y {a.kilnStingerY:F0}, peak z {a.peaksTingerZ:F0}, nadir y {a.nadirStingerY:F0}");
        foreach (var s in All<Scoutmaster>()) Note($"Scoutmaster {Path(s)}: aggro below {s.maxAggroHeight:F0}, height delta {s.attackHeightDelta:F0}");
        Note("== sky");
        var d = DayNightManager.instance;
        Note("DayNightManager current " + d?.currentProfile?.name);
        // every profile in game, with the shader values each one sets
        foreach (var p in Resources.FindObjectsOfTypeAll<DayNightProfile>())
            Note("profile " + p.name + ": floats " + Floats(p.globalShaderFloats) + "; static " + Floats(p.globalStaticShaderFloats) +
                 "; animated " + AnimatedFloats(p.animatedGlobalShaderFloats));
        MapDump.Write("survey_report.txt", sb.ToString());
    }

    internal static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);
    internal static string Path(Component c) => MapDump.Path(c.transform);
    internal static string Floats(ShaderParameters[] a) =>
        a == null ? "" : string.Join(", ", a.Select(x => $"{x.parameter}={x.paramValue:F2}"));
    internal static string AnimatedFloats(AnimatedShaderParameters[] a) =>
        a == null ? "" : string.Join(", ", a.Select(x => $"{x.parameter}~[{x.paramValue.keys.Min(k => k.value):F2}..{x.paramValue.keys.Max(k => k.value):F2}]"));
}
#endif
