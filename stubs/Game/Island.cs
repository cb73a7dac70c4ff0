// Stand-in for the game's baked island scenes (Level_N): each island is built by code from its
// MapBaker code, slot by slot, with everything the plug-in reads on a real island.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public static class IslandBuilder
{
    // Slot k climbs from (z, y) = (350k, 250k) to (350(k+1), 250(k+1)).
    public const float Depth = 350f, Rise = 250f;
    public static float Z(int slot) => slot * Depth;
    public static float Y(int slot) => slot * Rise;

    private static int _view;
    private static readonly Dictionary<Biome.BiomeType, SpawnPool> Pools = new()
    {
        [Biome.BiomeType.Shore] = SpawnPool.BeachLuggage, [Biome.BiomeType.Tropics] = SpawnPool.JungleLuggage,
        [Biome.BiomeType.Roots] = SpawnPool.RootsLuggage, [Biome.BiomeType.Alpine] = SpawnPool.AlpineLuggage,
        [Biome.BiomeType.Mesa] = SpawnPool.MesaLuggage, [Biome.BiomeType.Caldera] = SpawnPool.CalderaLuggage,
        [Biome.BiomeType.Gloom] = SpawnPool.SwampLuggage,
    };

    private static GameObject Go(string name, Transform parent, Vector3 at)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = at;
        return go;
    }

    private static PhotonView View(GameObject go)
    {
        var v = go.AddComponent<PhotonView>();
        v.sceneViewId = ++_view;
        return v;
    }

    private static DayNightProfile Sky(string name, int slot)
    {
        var p = ScriptableObject.CreateInstance<DayNightProfile>();
        p.name = name;
        p.globalShaderFloats = new[]
        {
            new ShaderParameters { parameter = DayNightManager.ShaderParams.HeightFog, paramValue = Y(slot) + 40f },
            new ShaderParameters { parameter = DayNightManager.ShaderParams.HeightFogAmount, paramValue = 0.2f + 0.1f * slot },
        };
        return p;
    }

    // Ground: five boxes rising from the slot's start to its end camp.
    private static void Ground(Transform content, int slot)
    {
        for (int j = 0; j < 5; j++)
        {
            float top = Y(slot) + Rise * j / 4f;
            var g = Go("Ground_" + j, content, new Vector3(0f, top - 5f, Z(slot) + Depth * (j + 0.5f) / 5f));
            g.AddComponent<BoxCollider>().size = new Vector3(80f, 10f, Depth / 5f);
        }
    }

    private static MapHandler.MapSegment Part(Transform unit, string name, Biome.BiomeType type, int slot, bool camp)
    {
        var content = Go(name + "_Segment", unit, Vector3.zero);
        Ground(content.transform, slot);
        var sp = Go("LuggageSpawner", content.transform, new Vector3(-20f, Y(slot) + Rise * 0.5f, Z(slot) + Depth * 0.5f)).AddComponent<Spawner>();
        sp.prefab = ItemDatabase.Find("Marshmallow").gameObject;
        sp.spawnPool = SpawnPool.BeachLuggage;
        sp.heightBasedSpawnPools.Add(new Spawner.HeightBasedSpawnListEntry { minimumZ = Z(slot), spawnPool = Pools[type] });
        View(sp.gameObject);
        var fake = Go("FakeItem", content.transform, new Vector3(15f, Y(slot) + Rise * 0.25f, Z(slot) + Depth * 0.25f)).AddComponent<FakeItem>();
        var seg = new MapHandler.MapSegment { _biome = type, _segmentParent = content, _dayNightProfile = Sky(name + " Sky", slot) };
        if (camp)
        {
            var root = Go("Campfire_" + name, unit, new Vector3(0f, Y(slot + 1), Z(slot + 1) - 10f));
            var fire = Go("Campfire", root.transform, root.transform.position);
            View(fire);
            fire.AddComponent<Campfire>().advanceToSegment = (Segment)(slot + 1);
            var statue = Go("ReviveStatue", root.transform, root.transform.position + new Vector3(6f, 0f, -4f));
            statue.AddComponent<MeshRenderer>();
            View(statue);
            var chest = statue.AddComponent<RespawnChest>();
            chest.SegmentNumber = (Segment)(slot + 1);
            chest.itemPrefab = ItemDatabase.Find("Lantern").gameObject;
            // the unpacking of the island sets up the trackers of the statues it holds
            (statue.GetComponent<Peak.SpawnedItemTracker>() ?? statue.AddComponent<Peak.SpawnedItemTracker>()).Init();
            seg._segmentCampfire = root;
        }
        content.SetActive(slot == 0);
        return seg;
    }

    private static GameObject Unit(Transform map, string name, Biome.BiomeType type, MapHandler mh)
    {
        var unit = Go(name, map, Vector3.zero);
        var b = unit.AddComponent<Biome>();
        b.biomeType = type;
        b.mapHandler = mh;
        return unit;
    }

    // The summit at the top of slot 4: the peak's handler and the amulet statue.
    private static Transform Summit(Transform content)
    {
        var top = Go("Peak", content, new Vector3(0f, Y(5), Z(5) - 10f));
        var ph = top.AddComponent<PeakHandler>();
        ph.peakSequence = Go("PeakSequence", top.transform, top.transform.position + Vector3.up * 30f);
        ph.peakSequence.AddComponent<PeakSequence>();
        ph.peakSequence.SetActive(false);
        ph.endCutscene = Go("EndCutscene", top.transform, top.transform.position);
        ph.endCutscene.SetActive(false);
        var statue = Go("ScoutStatue", top.transform, top.transform.position + Vector3.forward * 5f);
        View(statue);
        statue.AddComponent<Peak.ScoutStatue>().scoutsHonorPrefab = ItemDatabase.Find("ScoutsHonor").gameObject;
        var g = Go("Ground_Summit", top.transform, top.transform.position + new Vector3(0f, -5f, 5f));
        g.AddComponent<BoxCollider>().size = new Vector3(40f, 10f, 30f);
        return statue.transform;
    }

    public static void Build(int level)
    {
        _view = 0;
        if (!GameHandler.GetService<MapBundleService>().Loaded.Contains(level / 32))
            Debug.LogError($"Level_{level}: its map bundle {level / 32} is not loaded");
        var code = SingletonAsset<MapBaker>.Instance.GetBiomeID(level);
        var mapGo = new GameObject("Map");
        var mh = mapGo.AddComponent<MapHandler>();
        var map = mapGo.transform;
        var segs = new List<MapHandler.MapSegment>();

        var beach = Unit(map, "Beach", Biome.BiomeType.Shore, mh);
        segs.Add(Part(beach.transform, "Beach", Biome.BiomeType.Shore, 0, true));
        var baseStatue = Go("BaseCampStatue", segs[0]._segmentParent.transform, new Vector3(8f, 0f, 20f));
        baseStatue.AddComponent<MeshRenderer>();
        mh.baseCampScoutStatue = baseStatue.AddComponent<RespawnChest>();

        var roots = code[1] == 'R';
        var t1 = roots ? Biome.BiomeType.Roots : Biome.BiomeType.Tropics;
        segs.Add(Part(Unit(map, t1.ToString(), t1, mh).transform, t1.ToString(), t1, 1, true));
        var t2 = code[2] == 'M' ? Biome.BiomeType.Mesa : Biome.BiomeType.Alpine;
        var u2 = Unit(map, t2.ToString(), t2, mh);
        segs.Add(Part(u2.transform, t2.ToString(), t2, 2, true));
        if (t2 == Biome.BiomeType.Mesa)
        {
            var shooter = Go("ArrowShooter", segs[2]._segmentParent.transform, new Vector3(25f, Y(2) + 100f, Z(2) + 150f));
            var opt = shooter.AddComponent<GenericOptimizer>();
            opt.scriptsToDisable.Add(shooter.AddComponent<ArrowShooter>());
            Go("HotSun", segs[2]._segmentParent.transform, new Vector3(0f, Y(2) + 150f, Z(2) + 200f)).AddComponent<HotSun>().bounds = new Bounds(new Vector3(0f, Y(2) + 150f, Z(2) + 200f), new Vector3(80f, 100f, 150f));
        }
        else
        {
            var wind = Go("Storm", segs[2]._segmentParent.transform, new Vector3(0f, Y(2) + 125f, Z(2) + 175f));
            wind.AddComponent<WindChillZone>().windZoneBounds = new Bounds(wind.transform.position, new Vector3(100f, 300f, 350f));
            wind.AddComponent<StormVisual>().stormType = StormVisual.StormType.Snow;
            var wh = wind.AddComponent<WindHeightEffect>();
            wh.fromHeight = Y(2) + 50f;
            wh.toHeight = Y(3);
        }

        // Caldera and Kiln share the volcano, Gloom and Citadel the swamp.
        bool swamp = code[3] == 'S';
        var pairType = swamp ? Biome.BiomeType.Gloom : Biome.BiomeType.Caldera;
        var pair = Unit(map, swamp ? "Swamp" : "Volcano", pairType, mh);
        segs.Add(Part(pair.transform, swamp ? "Gloom" : "Caldera", pairType, 3, true));
        segs.Add(Part(pair.transform, swamp ? "Citadel" : "Kiln", pairType, 4, false));
        var statueT = Summit(segs[4]._segmentParent.transform);
        if (swamp)
        {
            Go("CitadelAmbience", segs[4]._segmentParent.transform, new Vector3(0f, Y(4), Z(4))).AddComponent<CitadelAmbience>();
            var fog = Go("Fog", segs[3]._segmentParent.transform, new Vector3(0f, Y(3) + 30f, Z(3) + 100f)).AddComponent<Fog>();
            fog.fogHeight = Y(3) + 30f;
            fog.startMoveHeightThreshold = Y(3) + 80f;
        }
        else
        {
            Go("VolcanoModel", pair.transform, new Vector3(0f, Y(4), Z(4)));
            var content = segs[3]._segmentParent.transform;
            Go("LavaRiverSFX", content, new Vector3(0f, Y(3), 1050f)).AddComponent<LavaRiverSFXPos>();
            var lava = Go("Lava", content, new Vector3(30f, Y(3) - 20f, Z(3) + 175f)).AddComponent<Lava>();
            lava.height = Y(3) - 20f;
            var rising = Go("LavaRising", segs[4]._segmentParent.transform, new Vector3(0f, Y(4) - 30f, Z(4) + 100f)).AddComponent<LavaRising>();
            rising.lava = lava;
            rising.topTransform = statueT;
        }
        segs.Add(new MapHandler.MapSegment { _biome = Biome.BiomeType.Peak, _segmentParent = statueT.parent.gameObject, _dayNightProfile = Sky("Peak Sky", 5) });

        // Fog walls at each slot's ends, and the island's global spawners.
        var walls = Go("Walls", map, Vector3.zero);
        for (int k = 0; k < segs.Count; k++)
        {
            segs[k].wallNext = Go("WallNext_" + k, walls.transform, new Vector3(0f, Y(k + 1), Z(k + 1) + 5f));
            segs[k].wallPrevious = Go("WallPrevious_" + k, walls.transform, new Vector3(0f, Y(k), Z(k) - 40f));
            segs[k].wallNext.SetActive(k == 0);
            segs[k].wallPrevious.SetActive(k == 0);
        }
        mh.globalParent = Go("GlobalSpawners", map, Vector3.zero);
        for (int k = 0; k < 5; k++)
        {
            var s = Go("GlobalSpawner_" + k, mh.globalParent.transform, new Vector3(20f, Y(k) + Rise * 0.6f + 1f, Z(k) + Depth * 0.6f)).AddComponent<SingleItemSpawner>();
            s.prefab = ItemDatabase.Find("Flare").gameObject;
            View(s.gameObject);
        }
        mh.segments = segs.ToArray();
        mh.biomes = segs.Select(s => s._biome).ToList();
        mh.respawnThePeak = statueT;

        // The Nadir under the island.
        var nadir = Go("Nadir", null, new Vector3(0f, -600f, 0f)).AddComponent<VoidBiome>();
        var floor = Go("Nadir_Segment", nadir.transform, nadir.transform.position);
        Go("Ground", floor.transform, nadir.transform.position + Vector3.down * 5f).AddComponent<BoxCollider>().size = new Vector3(100f, 10f, 100f);
        floor.SetActive(false);
        nadir.segment = new MapHandler.MapSegment { _biome = Biome.BiomeType.Peak, _segmentParent = floor };
        nadir.spawns = new[] { Go("Spawn", nadir.transform, nadir.transform.position + Vector3.up).transform };

        // Fog, cut-outs, light grid, sky, progress and the managers.
        var fogGo = new GameObject("OrbFogHandler");
        var orb = fogGo.AddComponent<OrbFogHandler>();
        orb.sphere = Go("FogSphere", fogGo.transform, Vector3.zero).AddComponent<FogSphere>();
        var cut = new GameObject("FogCutoutHandler").AddComponent<FogCutoutHandler>();
        var origins = new FogSphereOrigin[segs.Count];
        cut.cutoutZones = new FogCutoutZone[segs.Count];
        for (int k = 0; k < segs.Count; k++)
        {
            origins[k] = Go("FogOrigin_" + k, fogGo.transform, new Vector3(0f, Y(k), Z(k) - 50f)).AddComponent<FogSphereOrigin>();
            origins[k].moveOnHeight = Y(k) + 100f;
            origins[k].moveOnForward = Z(k) + 150f;
            cut.cutoutZones[k] = Go("CutoutZone_" + k, cut.transform, new Vector3(0f, Y(k), Z(k))).AddComponent<FogCutoutZone>();
        }
        orb.SetOrigins(origins);
        orb.SetFogOrigin(0);
        new GameObject("LightVolume").AddComponent<LightVolume>();
        var dn = new GameObject("DayNightManager").AddComponent<DayNightManager>();
        dn.sun = Go("Sun", dn.transform, Vector3.up * 3000f).AddComponent<Light>();
        dn.moon = Go("Moon", dn.transform, Vector3.up * 3000f).AddComponent<Light>();
        dn.currentProfile = dn.newProfile = segs[0]._dayNightProfile;

        var mp = new GameObject("MountainProgressHandler").AddComponent<MountainProgressHandler>();
        var points = new List<MountainProgressHandler.ProgressPoint>();
        void Point(string title, Biome.BiomeType b, int slot, ACHIEVEMENTTYPE a)
        {
            var t = Go("Progress_" + title, mp.transform, new Vector3(0f, Y(slot), Z(slot) + 5f)).transform;
            points.Add(new MountainProgressHandler.ProgressPoint { transform = t, title = title, biome = b, achievement = a });
        }
        Point("Shore", Biome.BiomeType.Shore, 0, ACHIEVEMENTTYPE.BeachBadge);
        Point("Tropics", Biome.BiomeType.Tropics, 1, ACHIEVEMENTTYPE.TropicsBadge);
        Point("Roots", Biome.BiomeType.Roots, 1, ACHIEVEMENTTYPE.RootsBadge);
        Point("Alpine", Biome.BiomeType.Alpine, 2, ACHIEVEMENTTYPE.AlpineBadge);
        Point("Mesa", Biome.BiomeType.Mesa, 2, ACHIEVEMENTTYPE.MesaBadge);
        Point("Caldera", Biome.BiomeType.Caldera, 3, ACHIEVEMENTTYPE.CalderaBadge);
        Point("The Kiln", Biome.BiomeType.Caldera, 4, ACHIEVEMENTTYPE.KilnBadge);
        Point("Gloom", Biome.BiomeType.Gloom, 3, ACHIEVEMENTTYPE.GloomBadge);
        Point("Citadel", Biome.BiomeType.Gloom, 4, ACHIEVEMENTTYPE.CitadelBadge);
        Point("Peak", Biome.BiomeType.Peak, 5, ACHIEVEMENTTYPE.PeakBadge);
        points[points.Count - 1].transform.position = statueT.position - Vector3.forward * 137f;
        mp.progressPoints = points.ToArray();

        var fakes = new GameObject("FakeItemManager").AddComponent<FakeItemManager>();
        foreach (var f in mapGo.GetComponentsInChildren<FakeItem>(true)) { f.index = fakes.allFakeItems.Count; fakes.allFakeItems.Add(f); }
        new GameObject("ItemOptimizationManager").AddComponent<ItemOptimizationManager>();
        new GameObject("RunManager").AddComponent<RunManager>();
        var amb = new GameObject("Ambience").AddComponent<AmbienceAudio>();
        amb.SetSources(pair.transform.Find("VolcanoModel")?.gameObject, pair.GetComponentInChildren<CitadelAmbience>(true));
        amb.dayNight = dn;
        amb.ambienceVolumes = amb.gameObject.AddComponent<Animator>();
        new GameObject("Scoutmaster").AddComponent<Scoutmaster>();
        new GameObject("Guidebook").AddComponent<Guidebook>();
        Common(new Vector3(0f, 1f, 10f));
    }

    // What every playable scene has: the UI, the camera and the spawn of the local scout.
    public static void Common(Vector3 spawn)
    {
        Go("PlayerSpawner", null, spawn).AddComponent<PlayerSpawner>();
        var gui = new GameObject("GUIManager").AddComponent<GUIManager>();
        gui.endScreen = Go("EndScreen", gui.transform, Vector3.zero).AddComponent<EndScreen>();
        gui.boardingPass = Go("BoardingPass", gui.transform, Vector3.zero).AddComponent<BoardingPass>();
        gui.boardingPass.ascentTitle = Go("AscentTitle", gui.boardingPass.transform, Vector3.zero).AddComponent<TMPro.TextMeshProUGUI>();
        gui.heroText = Go("HeroText", gui.transform, Vector3.zero).AddComponent<TMPro.TextMeshProUGUI>();
        var cam = new GameObject("MainCamera") { tag = "MainCamera" };
        cam.AddComponent<Camera>();
        cam.AddComponent<MainCamera>();
    }
}

// Spawns the local scout when the scene starts, as the network does.
public class PlayerSpawner : MonoBehaviour
{
    private void Start()
    {
        var scout = new GameObject("Scout");
        scout.transform.position = transform.position;
        var view = scout.AddComponent<PhotonView>();
        view.isRuntimeInstantiated = true;
        view.ViewID = (PhotonNetwork.IsMasterClient ? 1 : 2) * PhotonNetwork.MAX_VIEW_IDS / 10 + 1;
        scout.AddComponent<CharacterStats>();
        scout.AddComponent<Player>();
        scout.AddComponent<Character>();
    }
}
