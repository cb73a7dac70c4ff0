using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BiomePicker.Game;
using Peak;
using Photon.Pun;
using UnityEngine;
using HarmonyLib;
using Zorro.Core;

namespace BiomePicker.Dev;

internal static class Parity
{
    /// <summary>One unit as the run sees it, at the height the unit actually stands at.</summary>
    internal sealed class Stage
    {
        public string Id, Island;
        public int Slot;
        /// <summary>Height the unit is displayed at: every reported point — configured
        /// positions, hazard objects, and the sampled where — is shifted by this so its
        /// text agrees with the raised geometry. 0 for the Nadir, whose objects stand at
        /// their authored heights.</summary>
        public Vector3 Lift;
        public GameObject Unit, Content;
        public Vector3 Start, End;
        public string Key => Id + "@" + Island;
    }

    private static readonly AccessTools.FieldRef<DayNightManager, bool> Blending =
        AccessTools.FieldRefAccess<DayNightManager, bool>("isBlending");
    private static readonly AccessTools.FieldRef<DayNightManager, float> ProfileBlend =
        AccessTools.FieldRefAccess<DayNightManager, float>("profileBlend");
    private static readonly AccessTools.FieldRef<AmbienceAudio, GameObject> VolcanoObj =
        AccessTools.FieldRefAccess<AmbienceAudio, GameObject>("_volcanoObj");
    private static readonly AccessTools.FieldRef<AmbienceAudio, CitadelAmbience> CitadelObj =
        AccessTools.FieldRefAccess<AmbienceAudio, CitadelAmbience>("_citadelAmbience");

    /// <summary>
    /// Holds off the game's end-of-run check while a dead scout is taken to the Nadir.
    /// </summary>
    [HarmonyPatch(typeof(Character), "CheckEndGame")]
    private static class EndGameHold
    {
        /// <summary>
        /// Harmony skips the original method when a prefix returns false, so CheckEndGame does not
        /// run at all while HoldEndGame is true.
        /// </summary>
        private static bool Prefix() => !HoldEndGame;
    }
    /// <summary>
    /// This is set only on the dead path of NadirTest and cleared after the standing check there.
    /// Until then, every CheckEndGame call is skipped.
    /// </summary>
    private static bool HoldEndGame;

    private static string V(Vector3 v) => $"({v.x:F0}, {v.y:F0}, {v.z:F0})";
    private static string C(Color c) => $"{c.r:F2},{c.g:F2},{c.b:F2},{c.a:F2}";

    /// <summary>
    /// One unit's weather set-up as the game wrote it, in the unit's own numbers:
    /// storm zones with times and height, wind by height, heat, lava, fog, the
    /// spawners of the unit's hazards, and the loot pools its spawners roll from.
    /// </summary>
    public static IEnumerable<string> Hazards(Stage s)
    {
        // Reported positions and heights have the lift subtracted so they read in the unit's own
        // numbers. Sizes are not shifted.
        var lift = s.Lift;       // report where the displayed unit stands
        var u = s.Unit;
        foreach (var wz in u.GetComponentsInChildren<WindChillZone>())
        {
            var b = wz.windZoneBounds;
            // Both the bounds and Start are in world space here, so the inside test needs no lift.
            yield return $"storm {wz.name} ({wz.statusType}) zone {V(b.center - lift)} size {V(b.size)}, on {wz.windTimeRangeOn}, off {wz.windTimeRangeOff}, start campfire inside {b.Contains(s.Start)}";
        }
        // the storms' visuals and sounds, switched-off ones too
        foreach (var sv in u.GetComponentsInChildren<StormVisual>(true))
            yield return $"storm visual {sv.name} {sv.stormType} active {sv.isActiveAndEnabled}";
        foreach (var sa in u.GetComponentsInChildren<StormAudio>(true))
            yield return $"storm audio {sa.name} active {sa.isActiveAndEnabled}";
        foreach (var wh in u.GetComponentsInChildren<WindHeightEffect>())
            yield return $"wind by height {wh.fromHeight - lift.y:F0}..{wh.toHeight - lift.y:F0}";
        foreach (var hs in u.GetComponentsInChildren<HotSun>())
            yield return $"hot sun {V(hs.bounds.center - lift)} size {V(hs.bounds.size)}";
        // lava, and anything that rises out of it
        foreach (var l in u.GetComponentsInChildren<Lava>())
        {
            // The private bounds field is read by reflection for each lava. A zero size is
            // reported as having no bounds, not as a point.
            var b = (Bounds)AccessTools.Field(typeof(Lava), "bounds").GetValue(l);
            yield return $"{l.GetType().Name} {l.name} at {V(l.transform.position - lift)}" +
                 (b.size != Vector3.zero ? $", bounds {V(b.center - lift)} size {V(b.size)}" : ", no bounds");
        }
        foreach (var lr in u.GetComponentsInChildren<LavaRising>())
            yield return $"rising {lr.risingFieldType} from {(float)AccessTools.Field(typeof(LavaRising), "startHeight").GetValue(lr) - lift.y:F0} to {lr.topTransform.position.y - lift.y:F0}";
        foreach (var fg in u.GetComponentsInChildren<Fog>())
            yield return $"fog {fg.name} height {fg.fogHeight - lift.y:F0}, moves at {fg.startMoveHeightThreshold - lift.y:F0}";
        foreach (var tn in u.GetComponentsInChildren<TornadoSpawner>())
            yield return $"tornado spawner {V(tn.transform.position - lift)}";
        foreach (var er in u.GetComponentsInChildren<EruptionSpawner>())
            yield return $"eruption spawner {V(er.transform.position - lift)}";
        foreach (var gh in u.GetComponentsInChildren<GhostBallSpawner>())
            yield return $"ghost ball spawner {V(gh.transform.position - lift)}";
        foreach (var ff in u.GetComponentsInChildren<ForceFogShaderHeight>())
            yield return $"forced fog height {ff.transform.position.y - lift.y:F0}";
        foreach (var m in u.GetComponentsInChildren<MaterialLayerSwapper>())
            yield return $"material layer swap at {m.height - lift.y:F0}";
        // the loot pools the unit's spawners roll from, grouped by pool
        var pools = new Dictionary<string, int>();
        var getPool = AccessTools.Method(typeof(Spawner), "GetSpawnPool");
        foreach (var sp in u.GetComponentsInChildren<Spawner>(true))
        {
            // Spawners without height-based pools are left out, so only spawners that roll from
            // such a pool are counted.
            if (sp.heightBasedSpawnPools == null || sp.heightBasedSpawnPools.Count == 0) continue;
            string key = getPool.Invoke(sp, null).ToString();
            // This counts spawners per pool name. For example, three spawners returning the same
            // pool give "name x3".
            pools[key] = pools.TryGetValue(key, out int m) ? m + 1 : 1;
        }
        if (pools.Count > 0)
            yield return "luggage pools " + string.Join(", ",
                pools.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key} x{kv.Value}"));
    }

    /// <summary>
    /// The amulet statue's shortcut to the Nadir: amulets offered, Scout's Honor made
    /// and taken in hand, the warp run (or the scout dies and is sent there), and the
    /// Nadir checked once the scout stands in it.
    /// </summary>
    public static IEnumerator NadirTest(AutoTestDriver t, ScoutStatue statue,
        string island, GameObject lastUnit, Action<bool, string> check, Action<string> note,
        int[] amulets = null, bool dead = false)
    {
        bool IsHonor(Item it) =>
            it != null && it.name.StartsWith(statue.scoutsHonorPrefab.name);
        var me = Character.localCharacter;
        // amulets are offered as a walker brings them: the statue
        // offers Scout's Honor in return, and Scout's Honor is the Nadir's shortcut
        me.photonView.RPC("WarpPlayerRPC", RpcTarget.All,
            statue.transform.position + statue.transform.forward * 3f + Vector3.up * 1.5f, false);
        yield return new WaitForSecondsRealtime(3f);
        var pv = statue.GetComponent<PhotonView>();
        // With no list given, all four amulet indices 0 to 3 go to the master client, with half a
        // second between them.
        foreach (int i in (amulets ?? new[] { 0, 1, 2, 3 }))
        {
            pv.RPC("RPC_InsertAmulet", RpcTarget.MasterClient, i);
            yield return new WaitForSecondsRealtime(0.5f);
        }
        // the gem object appears over a few frames
        Item honor = null;
        float at = Time.realtimeSinceStartup;
        var gemField = Traverse.Create(statue);
        // The gem is polled once per frame for up to 20 s of real time. It counts only if its name
        // starts with the Scout's Honor prefab's name.
        while (honor == null && Time.realtimeSinceStartup - at < 20f)
        {
            var g = gemField.Field("spawnedGem_master").GetValue<GameObject>();
            if (g != null && statue.scoutsHonorPrefab != null && g.name.StartsWith(statue.scoutsHonorPrefab.name))
                honor = g.GetComponent<Item>();
            yield return null;
        }
        check(honor != null, $"the amulet statue made Scout's Honor ({Time.realtimeSinceStartup - at:F1} s)" +
            (honor != null ? $", {Vector3.Distance(honor.transform.position, statue.transform.position):F1} m from the statue" : ""));
        // On failure this logs the statue's state and stops, and the warp part is never tried.
        if (honor == null)
        {
            // no Scout's Honor: the statue's own state explains why
            var f = Traverse.Create(statue);
            var g = f.Field("spawnedGem_master").GetValue<GameObject>();
            note($"  statue {MapDump.Path(statue.transform)}: active {statue.isActiveAndEnabled}, amulets [{string.Join(",", f.Field("hasAmulets").GetValue<int[]>())}], gem {(g != null ? g.name : "none")}, " +
                 $"gem spawned {f.Field("spawnedInitialGem").GetValue<bool>()}, view {(pv != null ? pv.ViewID.ToString() : "none")}, master {PhotonNetwork.IsMasterClient}, in room {PhotonNetwork.InRoom}");
            yield break;
        }
        Shots.Shot("nadir_scouts_honor", statue.transform.position + statue.transform.forward * 4f + Vector3.up * 2.5f, honor.transform.position, 1600, 900);
        yield return new WaitForSecondsRealtime(2f);
        // picked up, as a walker does
        honor.Interact(me);
        at = Time.realtimeSinceStartup;
        // The pickup is polled for up to 10 s. The check below then reports whatever is held, even
        // if that is a different item.
        while (!IsHonor(me.data.currentItem) && Time.realtimeSinceStartup - at < 10f)
            yield return null;
        var held = me.data.currentItem;
        check(IsHonor(held), $"Scout's Honor in hand: {(held != null ? held.name : "nothing")}");
        var warp = held != null ? held.GetComponentInChildren<Action_WarpToBiome>(true) : null;
        // The warp must lead to Segment.Peak. The test goes on if a warp exists but points
        // elsewhere, and stops only if there is none.
        check(warp != null && warp.segmentToWarpTo == Segment.Peak, $"Scout's Honor warps to {(warp != null ? warp.segmentToWarpTo.ToString() : "-")}");
        if (warp == null) yield break;
        var before = me.Center;
        if (dead)
        {
            // the dead scout is sent to the Nadir by the game's own routine, with the
            // end of the run held off meanwhile
            HoldEndGame = true;
            me.photonView.RPC("RPCA_Die", RpcTarget.All);
            yield return new WaitForSecondsRealtime(2f);
            check(me.data.dead, $"the scout lies dead before the Nadir: dead {me.data.dead}");
            // This path reaches the Nadir through the game's own void routine behind a smoke
            // loading screen, instead of the item's warp action.
            RetrievableResourceSingleton<LoadingScreenHandler>.Instance.LoadWithoutDisablingQueue(
                LoadingScreen.LoadingScreenType.Smoke, null, MapHandler.GoToVoidRoutine());
        }
        else warp.RunAction();
        // wait for the Nadir, then for the loading screen to close
        at = Time.realtimeSinceStartup;
        while (!VoidBiome.VoidBiomeActive && Time.realtimeSinceStartup - at < 20f)
            yield return null;
        check(VoidBiome.VoidBiomeActive, $"the Nadir is on ({Time.realtimeSinceStartup - at:F1} s)");
        yield return new WaitForSecondsRealtime(8f);
        // The timer is still counted from before the Nadir wait, so the 40 s cap covers the Nadir
        // wait, the 8 s pause and this loop together.
        while (LoadingScreenHandler.loading && Time.realtimeSinceStartup - at < 40f)
            yield return null;
        yield return new WaitForSecondsRealtime(2f);

        // the scout must stand near the Nadir's spawn and not fall for six seconds
        var nadir = VoidBiome.instance;
        var spawn = nadir.GetSpawnPosition(0);
        // Height is taken after arrival, and the scout passes only within 20 m of spawn slot 0 and
        // within 1.5 m of this height six seconds later. Falling through the floor fails both
        // checks.
        float y0 = me.Center.y;
        yield return new WaitForSecondsRealtime(6f);
        check(Vector3.Distance(me.Center, spawn) < 20f && Mathf.Abs(me.Center.y - y0) < 1.5f && !me.data.dead,
              $"the scout stands in the Nadir: {Vector3.Distance(me.Center, spawn):F1} m from its spawn, y {y0:F1} -> {me.Center.y:F1} in 6 s, {Vector3.Distance(me.Center, before):F0} m from the Peak, dead {me.data.dead}");
        HoldEndGame = false;
        var map = Singleton<MapHandler>.Instance;
        check(map.inNadir, $"the game says: in the Nadir {map.inNadir}, segment {map.GetCurrentSegment()}");
        // Only the first five map segments are checked, since the Nadir's own segment must stay
        // on.
        var stillOn = map.segments.Take(5)
            .Where(seg => seg.segmentParent != null && seg.segmentParent.activeInHierarchy)
            .Select(seg => seg.segmentParent.name).ToList();
        // A null lastUnit counts as switched off. Only an object still active in the hierarchy
        // fails the check.
        check(stillOn.Count == 0 && (lastUnit == null || !lastUnit.activeInHierarchy),
              "the mountain is switched off: " + (stillOn.Count == 0 ? "no segment on" : string.Join(", ", stillOn) + " on") +
              ", last biome's object " + (lastUnit == null ? "-" : lastUnit.activeInHierarchy ? "ON" : "off"));
        var lv = LightVolume.Instance();
        note(string.Format("  nadir: light grid {0} offset {1:F1}, spawn {2}",
            lv?.name, lv is null ? (Vector3?)null : lv.gridOffset, V(spawn)));
        Shots.Shot("nadir_arrived", me.Center + Vector3.up * 2f - me.data.lookDirection_Flat * 4f,
            me.Center + me.data.lookDirection_Flat * 20f, 1600, 900);
        // Falls back to world forward when the flat look direction is close to zero, so End is
        // always 40 m from spawn.
        var look = me.data.lookDirection_Flat.sqrMagnitude > 0.01f ? me.data.lookDirection_Flat.normalized : Vector3.forward;
        var stage = new Stage
        {
            Id = "nadir", Island = island, Slot = 5, Lift = Vector3.zero,
            Unit = nadir.gameObject, Content = nadir.segment.segmentParent,
            Start = spawn, End = spawn + look * 40f
        };
        if (Plugin.DevParity.Value)
            yield return Sample(t, stage, note);
    }

    public static IEnumerator FlareTest(AutoTestDriver t, Vector3 summit, Action<bool, string> check, Action<string> note)
    {
        var me = Character.localCharacter;
        // The scout is warped 2 m above the summit point, and three seconds are allowed for the
        // landing before the peak test reads the position.
        me.photonView.RPC("WarpPlayerRPC", RpcTarget.All, summit + Vector3.up * 2f, false);
        yield return new WaitForSecondsRealtime(3f);
        // the game spawns the helicopter only when
        // MountainProgressHandler.IsAtPeak passes
        var ph = Singleton<PeakHandler>.Instance;
        note($"  flare: PeakHandler {(ph != null ? MapDump.Path(ph.transform) : "none")}, at the Peak {Singleton<MountainProgressHandler>.Instance.IsAtPeak(me.Center)}, " +
             $"ascent {Ascents.currentAscent}, needs the Nadir {Ascents.shouldRequireNadir}");
        // a flare in hand, lit: what a walker does at the summit when they want out
        me.refs.items.SpawnItemInHand("Flare");
        float t0 = Time.realtimeSinceStartup;
        // Spawning in hand is not immediate, so the held item is polled for a Flare component for
        // up to 10 s.
        while ((me.data.currentItem == null || me.data.currentItem.GetComponent<Flare>() == null) &&
               Time.realtimeSinceStartup - t0 < 10f) yield return null;
        var flare = me.data.currentItem != null ? me.data.currentItem.GetComponent<Flare>() : null;
        check(flare != null, $"flare in hand: {(me.data.currentItem != null ? me.data.currentItem.name : "nothing")}");
        if (flare == null) yield break;
        flare.LightFlare();
        t0 = Time.realtimeSinceStartup;
        // When there is no PeakHandler, this loop ends at once and the check below fails.
        while (ph != null && !ph.summonedHelicopter && Time.realtimeSinceStartup - t0 < 10f)
            yield return null;
        check(ph != null && ph.summonedHelicopter,
              $"lit flare called the helicopter ({Time.realtimeSinceStartup - t0:F1} s), peak sequence {(ph != null && ph.peakSequence != null ? ph.peakSequence.activeInHierarchy.ToString() : "-")}");
        var seq = ph != null && ph.peakSequence != null ? ph.peakSequence.GetComponentInChildren<PeakSequence>(true) : null;
        t0 = Time.realtimeSinceStartup;
        // A missing PeakSequence skips the wait. Otherwise the rope has up to 20 s to appear.
        while (seq != null && seq.ropeInstance == null && Time.realtimeSinceStartup - t0 < 20f)
            yield return null;
        check(seq != null && seq.ropeInstance != null,
              $"helicopter rope dropped" + (seq != null && seq.ropeInstance != null ? $" at {V(seq.ropeInstance.transform.position)}, {Vector3.Distance(seq.ropeInstance.transform.position, me.Center):F0} m from the scout" : ""));
        t0 = Time.realtimeSinceStartup;
        // the run ends at the end cutscene, unless the scout dies first
        while (!Character.localCharacter.data.dead && ph != null && !ph.isPlayingCinematic && Time.realtimeSinceStartup - t0 < 90f)
            yield return null;
        check(ph != null && ph.isPlayingCinematic && ph.endCutscene != null && ph.endCutscene.activeInHierarchy,
              $"the run ended in the end cutscene ({Time.realtimeSinceStartup - t0:F0} s after the rope), won {me.refs.stats.won}");
        // the film itself, then the game's own end screen
        Shots.Shot("flare_end_cutscene", Camera.main != null ? Camera.main.transform.position : summit + Vector3.up * 5f, summit, 1600, 900);
        t0 = Time.realtimeSinceStartup;
        while (!GUIManager.instance.endScreen.isOpen && Time.realtimeSinceStartup - t0 < 30f)
            yield return null;
        check(GUIManager.instance.endScreen.isOpen, $"end screen opened ({Time.realtimeSinceStartup - t0:F0} s after the cutscene began)");
    }

    /// <summary>
    /// What the sky and the storms are at this second: the shader globals the sky, the
    /// fog, the distance clouds and the wind trails read (sampled relative to the lift
    /// the unit's geometry stands at), the lighting, the sun/moon and storm wind
    /// factors, the light grid's shelter samples, the ambience and music, the sounds
    /// within hearing, the scout's own sounds, the unit's hazards and traps, the
    /// island's items, pictures, and the scout's status change at the base camp.
    /// </summary>
    public static IEnumerator Sample(AutoTestDriver t, Stage s, Action<string> note)
    {
        void Report(string what) => note("parity " + s.Key + " " + what);
        string Where(GameObject go) =>
            go == null ? "none"
            : V(go.transform.position - s.Lift) + (s.Unit != null && go.transform.IsChildOf(s.Unit.transform) ? " in this biome" : "");

        var me = Character.localCharacter;
        var dn = DayNightManager.instance;
        // The walking direction is kept flat. If Start and End are less than 0.1 m apart
        // horizontally, it falls back to world forward.
        Vector3 along = s.End - s.Start; along.y = 0f; along = along.sqrMagnitude > 0.01f ? along.normalized : Vector3.forward;
        // This is perpendicular to along on the ground plane. The warp uses it to place the scout
        // 3 m to the side of the start.
        Vector3 beside = Vector3.Cross(Vector3.up, along);

        // wait until the scout is conscious
        float t0 = Time.realtimeSinceStartup;
        while (!me.data.fullyConscious && Time.realtimeSinceStartup - t0 < 60f) yield return null;
        // The extra 3 s is added only when the scout was not already conscious.
        if (Time.realtimeSinceStartup - t0 > .1f) yield return new WaitForSecondsRealtime(3f);

        // brought beside the base camp at noon, once the sky has finished blending
        me.photonView.RPC("WarpPlayerRPC", RpcTarget.All, s.Start + beside * 3f + Vector3.up * 1.5f, false);
        // The first set makes the sky start blending to the noon profile. The loop then waits up
        // to 40 s for the blend to finish.
        if (dn != null) dn.setTimeOfDay(12f);
        t0 = Time.realtimeSinceStartup;
        while (dn != null && (Blending(dn) || dn.currentProfile != dn.newProfile && ProfileBlend(dn) < 1f) && Time.realtimeSinceStartup - t0 < 40f) yield return null;
        yield return new WaitForSecondsRealtime(2f);

        // Noon is set again because real time passed during the blend wait, so the samples are
        // taken at 12:00.
        if (dn != null) dn.setTimeOfDay(12f);
        yield return null;
        Report($"where scout {V(me.Center - s.Lift)}, start {V(s.Start - s.Lift)}, end {V(s.End - s.Lift)}, lift {V(s.Lift)}, " +
             $"sky blend waited {Time.realtimeSinceStartup - t0:F0} s");
        if (dn != null)
        {
            Report($"sky profile {dn.currentProfile?.name} -> {dn.newProfile?.name}, time {dn.timeOfDay:F2}, day {dn.dayCount}, " +
                 $"sun {C(dn.sun.color)} x{dn.sun.intensity:F2} on {dn.sun.enabled}, moon x{dn.moon.intensity:F2} on {dn.moon.enabled}, " +
                 $"storm wind snow {dn.snowstormWindFactor:F2} rain {dn.rainstormWindFactor:F2}");
            Report($"sky colours top {C(Shader.GetGlobalColor("SkyTopColor"))} mid {C(Shader.GetGlobalColor("SkyMidColor"))} bottom {C(Shader.GetGlobalColor("SkyBottomColor"))} " +
                 $"extrafog {Shader.GetGlobalFloat("EXTRAFOG"):F3} ambient {C(RenderSettings.ambientLight)} fog colour {C(RenderSettings.fogColor)}");
        }
        // the shader globals the sky, the fog and the wind read
        var shaderg = new List<string>();
        foreach (string n in new[] { "AirDistortion","RimFresnel","LavaAlpha","BandFog","SunSize","HeightFogAmount","HeightFogSoften","HeightFogSpirit","InSpace","FakeMountainEnabled","CloseDistanceMod","_WeatherBlend","GlobalWind","GloomSafeZoneAmount","FogSafeZone","GloomVisibiltyOffset","SpecialDayBlend","FogCutoutAmount","USEFOG","MAXFOG","WindSkyBrightnessValue","WindFogDensity" })
            shaderg.Add($"{n}={Shader.GetGlobalFloat(n):F3}");
        // Prints each height twice, as raw and minus the lift. For example, with a lift of 500 and
        // a value of 620, it prints "620.0/120.0".
        static string Level(string n, float lift) { float v = Shader.GetGlobalFloat(n); return $"{n}={v:F1}/{v - lift:F1}"; }
        shaderg.Add(Level("HeightFogHeight", s.Lift.y));
        shaderg.Add(Level("FogHeight", s.Lift.y));
        shaderg.Add(Level("LavaHeight", s.Lift.y));
        // LavaStart is shifted by the lift's z, not its y, so a height-only lift leaves it
        // unchanged.
        shaderg.Add(Level("LavaStart", s.Lift.z));
        // Same as Level but for world points: the raw vector, then the vector minus the full lift.
        string Spot(string n) { var v = (Vector3)Shader.GetGlobalVector(n); return $"{n}={V(v)}/{V(v - s.Lift)}"; }
        shaderg.Add($"HeightFogColor={C(Shader.GetGlobalColor("HeightFogColor"))}");
        shaderg.Add($"WindTint={C(Shader.GetGlobalColor("WindTint"))}");
        shaderg.Add(Spot("TerrainCenter"));
        shaderg.Add(Spot("FogCutoutPosition"));
        shaderg.Add(Spot("SafeZonePosition"));
        Report("shader " + string.Join(" ", shaderg));
        // how the light grid shades the way from the start to the end
        var lv = LightVolume.Instance();
        if (lv != null)
        {
            var samples = new List<string>();
            foreach (float along2 in new[] { 0f, 0.25f, 0.5f, 0.75f, 1f })
            {
                var p = Vector3.Lerp(s.Start, s.End, along2) + Vector3.up * 2f;
                // Each sample is caught on its own, so one throwing point is logged by exception
                // name and the other four are still reported.
                try { samples.Add($"{along2:F2}:{lv.SamplePositionAlpha(p, false):F3}"); }
                catch (Exception e) { samples.Add($"{along2:F2}:{e.GetType().Name}"); }
            }
            Report($"light grid {lv.name} shelter samples {string.Join(" ", samples)}");
        }

        // the ambience and music the scout hears
        var amb = me.GetComponentInChildren<AmbienceAudio>();
        if (amb != null && amb.ambienceVolumes != null)
        {
            var av = amb.ambienceVolumes;
            var vol = VolcanoObj(amb); var cit = CitadelObj(amb);
            Report($"ambience height {av.GetFloat("Height"):F0} time {av.GetFloat("Time"):F1} volcano {av.GetBool("Volcano")} citadel {av.GetBool("Citadel")} desert {av.GetBool("Desert")} natureless {av.GetBool("Natureless")} tomb {av.GetBool("Tomb")} reverb room {amb.reverb?.room}; " +
                 $"volcano model {Where(vol)}, citadel ambience {Where(cit != null ? cit.gameObject : null)}");
            Report($"music main {(amb.mainMusic != null && amb.mainMusic.isPlaying ? amb.mainMusic.clip?.name : "-")}, " +
                 $"stinger {(amb.stingerSource != null && amb.stingerSource.isPlaying ? amb.stingerSource.clip?.name : "-")}");
        }

        // every sounding source within hearing of the scout, 3D ones with their distance
        var heard = new SortedDictionary<string, int>();
        foreach (var a in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            if (a.isPlaying && a.clip != null && !a.transform.IsChildOf(me.transform))
            {
                float d = Vector3.Distance(a.transform.position, me.Center);
                // 3D sources beyond their max distance (at least 1 m) are skipped. 2D sources are
                // counted wherever they are.
                if (a.spatialBlend > .5f && d > Mathf.Max(a.maxDistance, 1f)) continue;
                // 3D clips are keyed by distance rounded to 10 m, for example 34 m becomes @30m
                // and 47 m becomes @50m. Equal keys are counted as repeats.
                string k = a.clip.name + (a.spatialBlend > .5f ? $"@{Mathf.Round(d / 10f) * 10f:F0}m" : "");
                heard[k] = heard.TryGetValue(k, out int n) ? n + 1 : 1;
            }
        Report("sounds " + string.Join(", ", heard.Select(kv => kv.Value > 1 ? $"{kv.Key} x{kv.Value}" : kv.Key)));

        // what the scout's own sources play
        var own = new SortedDictionary<string, int>();
        foreach (var a in me.GetComponentsInChildren<AudioSource>())
            if (a.isPlaying && a.clip != null) own[a.clip.name] = own.TryGetValue(a.clip.name, out int b) ? b + 1 : 1;
        Report("sounds on the scout " + string.Join(", ", own.Select(kv => kv.Key)));

        // what an island actually is: the hazards and their activity over it
        if (s.Unit != null)
        {
            foreach (var h in Hazards(s)) Report("hazard " + h);
            // every running script on the island's content
            var cc = new SortedDictionary<string, int>();
            foreach (var mb in s.Unit.GetComponentsInChildren<MonoBehaviour>())
                if (mb != null && mb.isActiveAndEnabled) { string k = mb.GetType().Name; cc[k] = cc.TryGetValue(k, out int n) ? n + 1 : 1; }
            Report("census " + string.Join(" ", cc.Select(kv => $"{kv.Key}:{kv.Value}")));
            // traps in detail: how many run and which are switched off
            foreach (var type in new[] { typeof(ArrowShooter), typeof(SwingingAxe) })
            {
                var comps = s.Unit.GetComponentsInChildren(type, true);
                if (comps.Length == 0) continue;
                var off = new SortedDictionary<string, int>();
                foreach (var c in comps)
                    if (!((Behaviour)c).isActiveAndEnabled)
                    {
                        var at = c.transform;
                        while (at != null && at.gameObject.activeSelf) at = at.parent;
                        string why = at == null ? (((Behaviour)c).enabled ? "?" : "component off") : Variants.Relative(s.Unit.transform, at);
                        off[why] = off.TryGetValue(why, out int n) ? n + 1 : 1;
                    }
                // Running is the total minus those off, for example 12 found with 3 off gives
                // 9/12.
                Report($"traps {type.Name} {comps.Length - off.Values.Sum()}/{comps.Length} running; off by: {string.Join(", ", off.Select(kv => $"{kv.Key} x{kv.Value}"))}");
            }
            // the optimizers near the scout that switch arrow shooters off by distance
            var ops = new List<string>();
            foreach (var go in s.Unit.GetComponentsInChildren<GenericOptimizer>())
                if (go.scriptsToDisable != null && go.scriptsToDisable.Any(m => m is ArrowShooter))
                {
                    float near = Vector3.Distance(go.transform.position, me.Center);
                    // Only optimizers that hold an ArrowShooter and stand within 150 m of the
                    // scout are listed.
                    if (near > 150f) continue;
                    int on = go.scriptsToDisable.Count(m => m != null && m.enabled);
                    ops.Add($"{near:F0}m/r{go.rangeToDisableScripts:F0}:{on}/{go.scriptsToDisable.Count}{(go.isActiveAndEnabled ? "" : " off")}");
                }
            Report("trap optimizers within 150 m (distance/range:on/scripts) " + string.Join(" ", ops.OrderBy(x => x)));
            // whether the item optimization manager knows the optimizer of each
            // running shooter
            var ol = (IList)AccessTools.Field(typeof(ItemOptimizationManager), "GENERIC_LIST").GetValue(null);
            var shoots = new List<string>();
            var shooters = s.Unit.GetComponentsInChildren<ArrowShooter>();
            for (int si = 0; si < shooters.Length; si++)
            {
                var sh = shooters[si];
                if (!sh.isActiveAndEnabled) continue;
                // Inactive optimizers are searched too, so a shooter whose optimizer is switched
                // off still shows it, marked "off".
                var oo = s.Unit.GetComponentsInChildren<GenericOptimizer>(true).FirstOrDefault(o => o.scriptsToDisable != null && o.scriptsToDisable.Contains(sh));
                shoots.Add($"{V(sh.transform.position - s.Lift)} {Vector3.Distance(sh.transform.position, me.Center):F0}m " +
                    (oo == null ? "no optimizer" : $"optimizer {(ol.Contains(oo) ? "registered" : "NOT registered")}{(oo.isActiveAndEnabled ? "" : " off")}"));
            }
            Report("trap shooters running: " + (shoots.Count == 0 ? "none" : string.Join("; ", shoots)));
        }

        // the island's own content: the pickups lying on it and where they came from
        if (s.Content != null)
        {
            // first stays false when the content has no solid collider. Then the box is never set,
            // and no item is counted below.
            var box = new Bounds(Vector3.zero, Vector3.zero); bool first = false;
            foreach (var c in s.Content.GetComponentsInChildren<Collider>())
                if (!c.isTrigger) { if (!first) { box = c.bounds; first = true; } else box.Encapsulate(c.bounds); }
            // Bounds.Expand grows the size by 5, which is 2.5 m on each side.
            box.Expand(5f);
            var ground = new SortedDictionary<string, int>();
            var sources = new SortedDictionary<string, int>();
            foreach (var it in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
            {
                string nm = it.name.Replace("(Clone)", "").Trim();
                // Only these four pickup kinds are counted, and any name containing one of them
                // matches.
                if (!(nm.Contains("ShelfShroom") || nm.Contains("MagicBean") || nm.Contains("WarpFungus") || nm.Contains("HealingPuffShroom"))) continue;
                // An item counts only if its position lies inside the content box, whatever object
                // it is parented to.
                if (!first || !box.Contains(it.transform.position)) continue;
                ground[nm] = ground.TryGetValue(nm, out int a) ? a + 1 : 1;
                string src = SpawnSources.Of(it);
                sources[$"{nm} from {src}"] = sources.TryGetValue($"{nm} from {src}", out int b) ? b + 1 : 1;
            }
            Report("island items " + (ground.Count == 0 ? "none" : string.Join(", ", ground.Select(kv => $"{kv.Key} x{kv.Value}"))));
            Report("island item sources " + (sources.Count == 0 ? "none" : string.Join("; ", sources.Select(kv => $"{kv.Key} x{kv.Value}"))));
            Report($"spawned again so far in the run: {SpawnSources.Again.Count}{(SpawnSources.Again.Count > 0 ? " (" + string.Join("; ", SpawnSources.Again.Take(5)) + ")" : "")}");
        }

        t0 = Time.realtimeSinceStartup;

        // pictures wait for the sky to light the screen, up to a minute
        while (Shots.Brightness(s.Start + Vector3.up * 25f - along * 30f,
                                Vector3.Lerp(s.Start, s.End, .5f)) < 4f
               && Time.realtimeSinceStartup - t0 < 60f)
            yield return new WaitForSecondsRealtime(2f);
        if (Time.realtimeSinceStartup - t0 > 1f) Report($"pictures waited {Time.realtimeSinceStartup - t0:F0} s for a lit screen");
        foreach (var (name, from, to) in new[] {
            ("start", s.Start + Vector3.up * 2.5f - along * 4f, s.Start + along * 30f + Vector3.up * 5f),
            ("overview", s.Start + Vector3.up * 25f - along * 30f, Vector3.Lerp(s.Start, s.End, .5f)),
            ("end", s.End + Vector3.up * 3f + along * 3f, s.End - along * 30f - Vector3.up * 5f) })
        { string p = Shots.Grid($"p_{s.Id}_{s.Island}_{name}", from, to); Report($"shot {name} {p}"); }

        // the scout's status change over six seconds at the base camp
        var afflictions = me.refs.afflictions;
        // A copy is taken because the live array read after the wait could be the same object.
        var before = afflictions.currentStatuses.ToArray();
        yield return new WaitForSecondsRealtime(6f);

        var after = afflictions.currentStatuses;
        var diff = new List<string>();
        // Lists a status that changed by more than 0.001, or that is nonzero afterwards. Only
        // indices present in both arrays are compared.
        for (int i = 0; i < after.Length && i < before.Length; i++)
            if (Mathf.Abs(after[i] - before[i]) > .001f || after[i] > .001f)
                diff.Add($"{(CharacterAfflictions.STATUSTYPE)i} {before[i]:F3}->{after[i]:F3}");
        Report("status at the base camp (6 s): " + (diff.Count == 0 ? "none" : string.Join(", ", diff)));
    }
}
