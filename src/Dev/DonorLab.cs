/*
 * Run is a coroutine that AutoTestDriver steps through. It logs today's map, takes a snapshot of
 * some global state and loads a donor island. It then checks that snapshot again and copies the
 * donor's slot-2 biome object, campfire and light volume into today's scene before it unloads the
 * donor. Next it photographs the slot with today's biome (A), with the copy under today's light
 * (B), with the copy under the donor's light (C), and from the player's view (D). Every line
 * passes through the local note, which also collects the report. The copy has to happen before the
 * unload, and the child paths are recorded before the copy is reparented.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BiomePicker.Game;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace BiomePicker.Dev;

/// Copies a slot's biome from another island into today's run and takes the same screenshots before
/// and after the swap, so the two can be compared side by side. Writes a text report of what it saw.
internal static class DonorLab
{
    /// <summary>
    /// Wraps LightVolume's private static instance field. Statics reads it for the before/after
    /// comparison, and UseLight writes it.
    /// </summary>
    private static readonly StaticField LightInstance = new(typeof(LightVolume), "instance");
    /// <summary>
    /// Looks the field up once by reflection. If no such field is found, _f is null, so Get returns
    /// null and Set does nothing.
    /// </summary>
    private sealed class StaticField
    {
        private readonly FieldInfo _f;
        public StaticField(Type t, string name) { _f = AccessTools.Field(t, name); }
        public object Get() => _f?.GetValue(null);
        public void Set(object v) => _f?.SetValue(null, v);
    }

    /// Samples both light volumes side by side at points along the slot.
    private static void ShelterSamples(LightVolume a, LightVolume b, Vector3 start, Vector3 end, Action<string> note)
    {
        // Returns without noting anything when either volume or its unpacked data is missing.
        if (a == null || b == null || a.lightMapData.Uncompressed == null || b.lightMapData.Uncompressed == null) return;
        var sb = new StringBuilder("  sky openness today/donor grid along the slot:");
        // Nine points at tenths 0.1 to 0.9 of the way along, so the two ends themselves are not
        // sampled.
        for (int i = 1; i <= 9; i++)
        {
            var p = Vector3.Lerp(start, end, i / 10f);
            // Casts down from 300 units above over up to 800 units and lifts a hit 1.5 above the
            // ground. Without a hit, the straight-line point is used as it is.
            if (Physics.Raycast(p + Vector3.up * 300f, Vector3.down, out var hit, 800f)) p = hit.point + Vector3.up * 1.5f;
            float todayAlpha, donorAlpha;
            // A sampling exception becomes NaN, so one bad point still leaves the other eight in
            // the line.
            try { todayAlpha = a.SamplePositionAlpha(p, false); } catch { todayAlpha = float.NaN; }
            try { donorAlpha = b.SamplePositionAlpha(p, false); } catch { donorAlpha = float.NaN; }
            sb.AppendFormat(" {0:F2}/{1:F2}", todayAlpha, donorAlpha);
        }
        note(sb.ToString());
    }

    public static IEnumerator Run(AutoTestDriver t)
    {
        var sb = new StringBuilder();
        // The report file is written only at the very end, so a run that stops early at either
        // yield break leaves only the driver's notes.
        void note(string s) { t.Note(s); sb.AppendLine(s); }

        var map = Singleton<MapHandler>.Instance;
        var today = map.gameObject.scene;
        int todayLevel = IslandCatalog.LevelOf(today.name);
        note($"today: {today.name} (level {todayLevel}), code '{IslandCatalog.Code(todayLevel)}', {IslandCatalog.Count} islands in the catalog");
        MapDump.Write("catalog.txt", string.Join("\n", IslandCatalog.Describe()));
        MapDump.Write("map_main.txt", MapDump.Describe(map, "today") + "\n" + MapDump.Roots(today));
        note($"lightmaps (baked): {LightmapSettings.lightmaps.Length}; light grid {Describe(LightVolume.Instance())}");
        ViewStats("today", note);
        var before = Statics();

        // A configured level of 0 or more is used as given. A negative value lets the catalog
        // choose the level most different from today's.
        int donorLevel = Plugin.DonorLevel.Value >= 0 ? Plugin.DonorLevel.Value : IslandCatalog.MostDifferent(todayLevel);
        note($"donor: level {donorLevel} code '{IslandCatalog.Code(donorLevel)}' (bundle {IslandCatalog.BundleOf(donorLevel)}, today's bundle {IslandCatalog.BundleOf(todayLevel)})");
        DonorIsland donor = null;
        // The callback sets donor, and the next note reads its fields, so Load must invoke the
        // callback before it finishes.
        yield return DonorIsland.Load(Plugin.Harmony, donorLevel, d => donor = d);
        note($"donor load: {(donor.Ok ? "ok" : "FAILED " + donor.Error)}; bundle {donor.BundleSeconds:F1}s, scene {donor.LoadSeconds:F1}s, " +
             $"working set {donor.WorkingSetBefore / 1048576}{" -> "}{donor.WorkingSetAfter / 1048576} MB, {donor.RootCount} roots; " +
             $"guard {DonorGuard.PatchedMethods} methods in {DonorGuard.PatchMs} ms " +
             $"({DonorGuard.FailedMethods} failed)");
        note("skipped lifecycle calls: " + string.Join(", ", DonorGuard.Skipped.Select(kv => $"{kv.Key} {kv.Value}")));
        if (!donor.Ok) yield break;

        // Two frames pass before the second snapshot, so changes made during the donor's first
        // frames are included.
        yield return null;
        yield return null;

        var after = Statics();
        // Both dictionaries come from Statics with the same keys. Instances compare by reference
        // and collections by their counts.
        foreach (var kv in before) note("  static " + kv.Key + ": " + (Equals(kv.Value, after[kv.Key]) ? "unchanged" : $"CHANGED {kv.Value} -> {after[kv.Key]}"));
        note("active scene still " + SceneManager.GetActiveScene().name + "; MapHandler.Instance in " + Singleton<MapHandler>.Instance.gameObject.scene.name);
        MapDump.Write("map_donor.txt", MapDump.Describe(donor.Map, "donor") + "\n" + MapDump.Roots(donor.Scene));
        note("donor light grid " + Describe(donor.Light));
        // Walks only the slots both maps have. The distance is appended only when both campfire
        // positions are known.
        for (int i = 0; i < Math.Min(map.segments.Length, donor.Map.segments.Length); i++)
        {
            var a = map.segments[i]._segmentCampfire;
            var d = donor.Map.segments[i]._segmentCampfire;
            note($"  slot {i}: today {map.segments[i]._biome} fire {MapDump.CampfirePos(a)?.ToString("F1") ?? "-"}, donor {donor.Map.segments[i]._biome} fire {MapDump.CampfirePos(d)?.ToString("F1") ?? "-"}" +
                 (MapDump.CampfirePos(a) is Vector3 pa && MapDump.CampfirePos(d) is Vector3 pd ? $", {Vector3.Distance(pa, pd):F2} apart" : ""));
        }

        // Copy the first slot-2 variant that is not today's biome, so the swap shows something different.
        var todaysBiome = map.segments[1].biome;
        // Index 1 is what the notes call slot 2.
        var donorSeg = Candidates(donor.Map, 1).FirstOrDefault(s => s._biome != todaysBiome && s._segmentParent != null);
        // The donor is unloaded even on this early exit.
        if (donorSeg == null) { note($"donor has no slot-2 variant other than {todaysBiome}; stopping"); yield return donor.Unload(); yield break; }
        // src may be an ancestor of the segment parent, namely the nearest object carrying a
        // Biome.
        var src = BiomeObject(donorSeg._segmentParent);
        note($"copying donor {donorSeg._biome}: biome object {MapDump.Path(src.transform)}, parent {MapDump.Path(donorSeg._segmentParent.transform)}, campfire {MapDump.Path(donorSeg._segmentCampfire != null ? donorSeg._segmentCampfire.transform : null)}");

        var ids = new ViewIds();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The copy is made while the donor is still loaded. ids is shared by every copy, and its
        // Lowest value is reported below.
        var copy = donor.Copy(src, ids);
        // Recorded now, relative to src, so that the matching child can be found inside the copy
        // with Find after it is reparented.
        string parentPath = Relative(src.transform, donorSeg._segmentParent.transform);
        var donorFire = donorSeg._segmentCampfire;
        // The campfire may sit inside the biome object or outside it; outside, it is copied on its own.
        bool inside = donorFire != null && donorFire.transform.IsChildOf(src.transform);
        string campfirePath = inside ? Relative(src.transform, donorFire.transform) : null;
        // A campfire outside src gets its own copy. Inside src, it travels with the copy and is
        // found later by path.
        GameObject extraFire = campfirePath == null && donorFire != null ? donor.Copy(donorFire, ids) : null;
        // The donor's light volume is copied so that it survives the unload and can be applied for
        // the C images.
        GameObject copyLight = donor.Light != null ? donor.Copy(donor.Light.gameObject, ids) : null;
        // The range runs from ids.Lowest up to the highest allowed ID. For example, Lowest 990
        // with a maximum of 1000 reports 10 views.
        note($"copied in {sw.ElapsedMilliseconds} ms; view IDs {ids.Lowest}..{PhotonNetwork.MAX_VIEW_IDS - 1} ({PhotonNetwork.MAX_VIEW_IDS - ids.Lowest} views)");

        // Everything the copy still points at in the donor.
        var refs = MapDump.DanglingRefs(copy, donor.SceneName);
        // A separately copied campfire is checked too.
        if (extraFire != null) refs.AddRange(MapDump.DanglingRefs(extraFire, donor.SceneName));
        note($"references from the copy into the rest of the donor: {refs.Count} kinds");
        // Only the first 40 kinds are listed.
        foreach (var r in refs.Take(40)) note("   " + r);

        // The copy goes under the same parent as today's biome object. worldPositionStays true
        // keeps its donor world position.
        var parent = BiomeObject(map.segments[1].segmentParent).transform.parent;
        copy.transform.SetParent(parent, true);
        var copySeg = copy.transform.Find(parentPath).gameObject;
        var copyFire = campfirePath != null ? copy.transform.Find(campfirePath).gameObject : extraFire;
        // Both are inactive from here. The note after the swap records whether they end up active
        // once the segment points at them.
        copySeg.SetActive(false);
        if (copyFire != null) copyFire.SetActive(false);

        sw = System.Diagnostics.Stopwatch.StartNew();
        yield return donor.Unload();
        // copy != null uses Unity's destroyed-object check, so it shows whether the copy outlived
        // the donor scene.
        note($"donor unloaded in {sw.ElapsedMilliseconds} ms; working set now {System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 / 1048576} MB; copy alive: {copy != null}");

        // Stand at the slot, then flip it.
        MapHandler.JumpToSegment(Segment.Tropics);
        // Waits up to 30 s for the slot change, then 5 more real seconds before the shots.
        yield return t.WaitFor(() => MapHandler.CurrentSegmentNumber == Segment.Tropics, 30f, "slot 2 (today's variant)");
        yield return new WaitForSecondsRealtime(5f);

        // A-images: today everywhere, the slot being today's biome.
        Vector3 start = MapDump.CampfirePos(map.segments[0].segmentCampfire) ?? Vector3.zero;
        // Without campfires, start falls back to the origin and end to 400 units forward of start.
        Vector3 end = MapDump.CampfirePos(map.segments[1].segmentCampfire) ?? start + Vector3.forward * 400f;
        Stations("A_today", start, end);

        // The swap: put today's biome away and switch the copy's in.
        var todaySeg = BiomeObject(map.segments[1].segmentParent);
        var seg = map.segments[1];
        // The old biome is kept so that its entry in map.biomes can be replaced. If it is not in
        // the list, the list stays as it is.
        var biome = seg.biome;
        // Today's object is turned off and the copy turned on. Then segment 1's fields are pointed
        // at the copy's biome, parent, campfire and, if any, day-night profile.
        todaySeg.SetActive(false);
        copy.SetActive(true);
        seg._biome = donorSeg._biome;
        seg._segmentParent = copySeg;
        if (copyFire != null) seg._segmentCampfire = copyFire;
        if (donorSeg._dayNightProfile != null) seg._dayNightProfile = donorSeg._dayNightProfile;
        seg.hasVariant = false;
        int bi = map.biomes.IndexOf(biome);
        if (bi >= 0) map.biomes[bi] = donorSeg._biome;
        // Jumps to the slot again with the rewritten segment, then waits 6 real seconds.
        MapHandler.JumpToSegment(Segment.Tropics);
        yield return new WaitForSecondsRealtime(6f);
        note($"after swap: slot 2 is {map.segments[1].biome}, parent active {copySeg.activeInHierarchy}, campfire active {copyFire != null && copyFire.activeInHierarchy}");
        // Falls back to today's end point when the copied segment has no campfire position.
        Vector3 copyEnd = MapDump.CampfirePos(seg.segmentCampfire) ?? end;
        note($"  end campfire today {end:F1}, copy {copyEnd:F1}");
        ViewStats("after swap", note);
        // A view counts as registered when its nonzero ID resolves back to that same view.
        note($"  copy: views registered {copy.GetComponentsInChildren<PhotonView>(true).Count(v => v.ViewID != 0 && PhotonNetwork.GetPhotonView(v.ViewID) == v)}/{copy.GetComponentsInChildren<PhotonView>(true).Length}, " +
             $"luggage {copy.GetComponentsInChildren<Luggage>(true).Length}, campfires {copy.GetComponentsInChildren<Campfire>(true).Length}, items now {Item.ALL_ITEMS.Count}");

        // B-images: the copy's biome under today's light; C-images: the same under the donor's light.
        Stations("B_copy_todays_light", start, copyEnd);
        // Read before UseLight replaces the instance, so it still holds today's volume for the
        // sampling comparison.
        var lvToday = LightVolume.Instance();
        var lvCopy = copyLight != null ? copyLight.GetComponent<LightVolume>() : null;
        if (lvCopy != null)
        {
            var lsw = System.Diagnostics.Stopwatch.StartNew();
            UseLight(lvCopy);
            note($"donor light grid applied in {lsw.ElapsedMilliseconds} ms: {Describe(lvCopy)}");
            yield return null;
            Stations("C_copy_donor_light", start, copyEnd);
            ShelterSamples(lvToday, lvCopy, start, copyEnd, note);
        }

        // The player, put at the start of the slot.
        Character.localCharacter.photonView.RPC("WarpPlayerRPC", RpcTarget.All, start + Vector3.up * 2f, false);
        yield return new WaitForSecondsRealtime(3f);
        // Aims from the main camera at a point 10 units ahead along its view.
        Shots.Shot("D_player_view", Camera.main.transform.position, Camera.main.transform.position + Camera.main.transform.forward * 10f, 1600, 900);

        MapDump.Write("donor_report.txt", sb.ToString());
    }

    /// Four views of the slot: from the start, from the side, from the end and from inside, each
    /// aimed at the middle of the slot or further along it.
    private static void Stations(string tag, Vector3 start, Vector3 end)
    {
        // Height is dropped so the views follow the ground direction. For start (0,0,0) and end
        // (0,50,100), dir is (0,0,1) and side is (1,0,0). When start and end coincide
        // horizontally, dir and side are zero and the offsets collapse.
        var flat = end - start;
        var dir = new Vector3(flat.x, 0f, flat.z).normalized;
        var side = Vector3.Cross(Vector3.up, dir);
        var mid = Vector3.Lerp(start, end, 0.5f);
        Shots.Shot(tag + "_1_from_start", start + Vector3.up * 12f - dir * 6f, mid, 1600, 900);
        Shots.Shot(tag + "_2_side", mid + side * 90f + Vector3.up * 25f, mid, 1600, 900);
        Shots.Shot(tag + "_3_from_end", end + Vector3.up * 10f + dir * 6f, mid, 1600, 900);
        Shots.Shot(tag + "_4_inside", Vector3.Lerp(start, end, 0.35f) + Vector3.up * 6f, Vector3.Lerp(start, end, 0.6f), 1600, 900);
    }

    /// Loads the volume's light data, publishes it to the shaders and makes it the current instance.
    private static void UseLight(LightVolume lv)
    {
        // Private methods called by reflection: the data is loaded first, then the shader
        // variables are set from it.
        AccessTools.Method(typeof(LightVolume), "LoadLightMapData").Invoke(lv, null);
        AccessTools.Method(typeof(LightVolume), "SetShaderVars").Invoke(lv, null);
        LightInstance.Set(lv);
    }

    // The nearest ancestor carrying a Biome, or the segment parent itself when there is none.
    private static GameObject BiomeObject(GameObject segmentParent)
    {
        // Starts at the segment parent itself, so a parent that carries a Biome is returned as it
        // is.
        for (var t = segmentParent.transform; t != null; t = t.parent)
            if (t.GetComponent<Biome>() != null) return t.gameObject;
        return segmentParent;
    }

    /// <summary>
    /// Joins the names from t up to, but not including, root. With root A and t A/B/C the result is
    /// "B/C". If root is not an ancestor, the path runs up to the scene root.
    /// </summary>
    private static string Relative(Transform root, Transform t)
    {
        var parts = new List<string>();
        while (t != null && t != root) { parts.Add(t.name); t = t.parent; }
        parts.Reverse();
        return string.Join("/", parts);
    }

    private static string Describe(LightVolume lv)
    {
        // A missing volume prints "(none)" instead of failing.
        if (lv == null) return "(none)";
        return $"{lv.gameObject.scene.name}:{MapDump.Path(lv.transform)} res {lv.gridRes} offset {lv.gridOffset} spacing {lv.raySpacing} " +
               $"data {(lv.lightMapData.HasCompressedData ? "compressed" : "none")}, unpacked {(lv.lightMapData.Uncompressed != null ? $"{lv.lightMapData.Uncompressed.width}x{lv.lightMapData.Uncompressed.height}x{lv.lightMapData.Uncompressed.depth}" : "no")}";
    }

    /// Counts the photon views: all of them, the scene views and their ids, the registered ones and
    /// the highest registered id below 10000.
    private static void ViewStats(string label, Action<string> note)
    {
        // Inactive objects are included, so the copy's disabled parts are counted.
        var views = UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        var scene = views.Where(v => v.sceneViewId != 0).ToList();
        note($"views {label}: {views.Length} total, {scene.Count} scene views (ids {(scene.Count > 0 ? scene.Min(v => v.sceneViewId) + ".." + scene.Max(v => v.sceneViewId) : "-")}), " +
             $"{views.Count(v => v.ViewID != 0)} registered, highest registered below 10000: " +
             $"{(views.Where(v => v.ViewID != 0 && v.ViewID < 10000).Select(v => v.ViewID).DefaultIfEmpty(0).Max())}");
    }

    /// Global state that loading the donor should leave unchanged.
    private static Dictionary<string, object> Statics()
    {
        // Collections are stored as counts and singletons as references, so any replacement or
        // growth shows as CHANGED.
        return new Dictionary<string, object>
        {
            ["MapHandler.Instance"] = Singleton<MapHandler>.Instance,
            ["OrbFogHandler.Instance"] = Singleton<OrbFogHandler>.Instance,
            ["DayNightManager.instance"] = DayNightManager.instance,
            ["LightVolume.instance"] = LightInstance.Get(),
            ["Campfire.ALL_CAMPFIRES"] = Campfire.ALL_CAMPFIRES.Count,
            ["Item.ALL_ITEMS"] = Item.ALL_ITEMS.Count,
            ["Luggage.ALL_LUGGAGE"] = Luggage.ALL_LUGGAGE.Count,
            ["LavaRising.ALL_LAVA"] = LavaRising.ALL_LAVA.Count,
            ["PhotonNetwork views"] = PhotonNetwork.ViewCount,
            ["RenderSettings.skybox"] = RenderSettings.skybox,
            ["RenderSettings.sun"] = RenderSettings.sun,
            ["scenes loaded"] = SceneManager.sceneCount,
        };
    }

    /// The slot's own segment, then every variant whose campfire lies within 80 units of the slot's.
    private static IEnumerable<MapHandler.MapSegment> Candidates(MapHandler map, int slot)
    {
        // The slot's own segment is yielded first without checks, and Run filters it. If the slot
        // has no campfire position, no variants follow.
        var seg = map.segments[slot];
        yield return seg;
        if (map.variantSegments == null) yield break;
        foreach (var v in map.variantSegments)
            if (v != null && v._segmentParent != null && v._segmentCampfire != null &&
                MapDump.CampfirePos(v._segmentCampfire) is Vector3 vp && MapDump.CampfirePos(map.segments[slot]._segmentCampfire) is Vector3 sp &&
                Vector3.Distance(vp, sp) < 80f)
                yield return v;
    }
}
