// Stand-in for the game's map (Assembly-CSharp): MapHandler and its segments, biomes, the island
// catalogue (MapBaker), campfires, revive statues, spawners and the summit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public enum Segment { Beach, Tropics, Alpine, Caldera, TheKiln, Peak }

public class Biome : MonoBehaviour
{
    public enum BiomeType { Shore, Tropics, Alpine, Volcano, Peak, Mesa, Roots, Caldera, Jungle, Gloom }
    public BiomeType biomeType;
    public MapHandler mapHandler;
}

// The catalogue of baked islands: scene paths and a biome code per level ("STAV": slot 0, 1, 2, 3-4).
public class MapBaker : SingletonAsset<MapBaker>
{
    public const int Levels = 64;
    public string[] ScenePaths = Enumerable.Range(0, Levels).Select(i => $"Assets/Scenes/Levels/Level_{i}.unity").ToArray();
    public string[] BiomeIDs = Enumerable.Range(0, Levels).Select(Code).ToArray();

    // Level i's three choices are bits of i: slot 1 Roots, slot 2 Mesa, slots 3-4 swamp.
    private static string Code(int i) => "S" + ((i & 1) != 0 ? "R" : "T") + ((i & 2) != 0 ? "M" : "A") + ((i & 4) != 0 ? "S" : "V");
    public string GetLevel(int level) => System.IO.Path.GetFileNameWithoutExtension(ScenePaths[level]);
    public string GetBiomeID(int level) => level >= 0 && level < BiomeIDs.Length ? BiomeIDs[level] : "";
}

public class MapHandler : Singleton<MapHandler>
{
    [Serializable]
    public class MapSegment
    {
        public Biome.BiomeType _biome;
        public GameObject _segmentParent;
        public GameObject _segmentCampfire;
        public DayNightProfile _dayNightProfile;
        public GameObject wallNext, wallPrevious;
        public bool hasVariant;
        public int variantBiomeIndex = -1;
        public bool isVariant;
        public Biome.BiomeType biome => _biome;
        public GameObject segmentParent => _segmentParent;
        public GameObject segmentCampfire => _segmentCampfire;
        public DayNightProfile dayNightProfile => _dayNightProfile;
    }

    public MapSegment[] segments = new MapSegment[0];
    public MapSegment[] variantSegments = new MapSegment[0];
    public List<Biome.BiomeType> biomes = new();
    public GameObject globalParent;
    public Transform respawnThePeak;
    public RespawnChest baseCampScoutStatue;
    public bool hasSpawnedInitialSpawners;
    public bool inNadir;
    public int _lastRevivedSegment = int.MinValue;
    private int currentSegment;
    private bool initialized;

    public static bool ExistsAndInitialized => Instance != null && Instance.initialized;
    public static Segment CurrentSegmentNumber => Instance != null ? (Segment)Instance.currentSegment : Segment.Beach;
    public static RespawnChest BaseCampScoutStatue => Instance != null ? Instance.baseCampScoutStatue : null;
    public static Campfire PreviousCampfire =>
        Instance != null && Instance.currentSegment > 0 ? GetCampfireRoot(Instance.currentSegment - 1)?.GetComponentInChildren<Campfire>(true) : null;
    public Segment GetCurrentSegment() => (Segment)currentSegment;

    protected override void Awake() => base.Awake();
    private void Start() => initialized = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (hasSpawnedInitialSpawners || !initialized) return;
        hasSpawnedInitialSpawners = true;
        foreach (var s in GetComponentsInChildren<MonoBehaviour>(false).OfType<ISpawner>()) s.TrySpawnItems();
    }

    public static GameObject GetCampfireRoot(int segment) =>
        Instance != null && segment >= 0 && segment < Instance.segments.Length ? Instance.segments[segment]._segmentCampfire : null;

    // A lit campfire moves the climb on: the segment after the current one opens.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GoToNextSegment(HashSet<int> playersHere)
    {
        var next = currentSegment + 1;
        if (next >= segments.Length) return;
        JumpToSegmentLogic((Segment)next, playersHere, false, false);
    }

    // Jumps the whole crew to a segment, the way the game's debug jump and a continue do.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void JumpToSegment(Segment segment)
    {
        var players = new HashSet<int>(PlayerHandler.GetAllPlayers().Select(p => p.photonView.Owner.ActorNumber));
        JumpToSegmentLogic(segment, players, true, true);
        PreviousCampfire?.LightWithoutReveal();
    }

    // Opens newSegment: its parts on, the parts two behind off, its walls, sky and fog; players in
    // `playersToTeleport` are warped to the campfire before it when `teleport`.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void JumpToSegmentLogic(Segment newSegment, HashSet<int> playersToTeleport, bool teleport, bool instant)
    {
        var mh = Instance;
        if (mh == null) return;
        int n = (int)newSegment;
        mh.currentSegment = n;
        mh.inNadir = newSegment == Segment.Peak;
        for (int i = 0; i < mh.segments.Length; i++)
        {
            var s = mh.segments[i];
            // the segment behind stays (the crew stands on its camp; on a jump it comes on); those
            // further back go off
            if (s._segmentParent != null && i <= n && (i != n - 1 || teleport)) s._segmentParent.SetActive(i >= n - 1);
            if (s._segmentCampfire != null && i == n) s._segmentCampfire.SetActive(true);
            if (s.wallNext != null) s.wallNext.SetActive(i == n);
            if (s.wallPrevious != null) s.wallPrevious.SetActive(i == n);
        }
        if (mh.inNadir && VoidBiome.instance != null) VoidBiome.instance.Enter();
        if (n < mh.segments.Length && DayNightManager.instance != null)
            DayNightManager.instance.BlendTo(mh.segments[n]._dayNightProfile, instant ? 0f : 5f);
        Singleton<OrbFogHandler>.Instance?.SetFogOrigin(n);
        if (teleport && n > 0 && GetCampfireRoot(n - 1)?.GetComponentInChildren<Campfire>(true) is { } fire)
            foreach (var c in Character.AllCharacters)
                if (c.photonView != null && c.photonView.Owner != null && playersToTeleport.Contains(c.photonView.Owner.ActorNumber))
                    c.WarpPlayerRPC(fire.transform.position + fire.transform.right * 3f + Vector3.up * 1.5f, false);
    }

    public static IEnumerator GoToVoidRoutine()
    {
        yield return null;
        JumpToSegmentLogic(Segment.Peak, new HashSet<int>(), false, true);
        // the scout, dead or alive, comes to in the Nadir
        var me = Character.localCharacter;
        if (VoidBiome.instance == null || me == null) yield break;
        me.data.dead = false;
        me.WarpPlayerRPC(VoidBiome.instance.GetSpawnPosition(0) + Vector3.up, false);
    }
}

public class Campfire : MonoBehaviour
{
    public enum FireState { Off, Lit, Spent }
    public static readonly List<Campfire> ALL_CAMPFIRES = new();
    public FireState state;
    public Segment advanceToSegment;

    private void OnEnable() { if (!ALL_CAMPFIRES.Contains(this)) ALL_CAMPFIRES.Add(this); }
    private void OnDisable() => ALL_CAMPFIRES.Remove(this);

    public PhotonView photonView => GetComponent<PhotonView>();

    // The scout lights it: the lighting goes to everyone.
    public void Interact_CastFinished(Character interactor)
    {
        if (photonView != null) photonView.RPC("Light_Rpc", RpcTarget.All, true);
        else Light_Rpc(true);
    }

    public void DebugLight() => Light_Rpc(true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Light_Rpc(bool updateSegment)
    {
        state = FireState.Lit;
        if (!updateSegment || !PhotonNetwork.IsMasterClient || MapHandler.Instance == null) return;
        var here = new HashSet<int>();
        foreach (var c in Character.AllCharacters)
            if (c.photonView?.Owner != null && Vector3.Distance(c.Center, transform.position) < 30f) here.Add(c.photonView.Owner.ActorNumber);
        MapHandler.Instance.GoToNextSegment(here);
    }

    public void LightWithoutReveal() => state = FireState.Lit;

    // The segment a scout at `position` reaches next: the one after its nearest campfire's.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetClosestCampfireNextSegment(Vector3 position)
    {
        Campfire best = null;
        foreach (var c in ALL_CAMPFIRES)
            if (best == null || Vector3.Distance(position, c.transform.position) < Vector3.Distance(position, best.transform.position)) best = c;
        return best != null ? (int)best.advanceToSegment : 0;
    }
}

// A revive statue: touched, it opens once and puts out items that its tracker keeps.
public class RespawnChest : MonoBehaviour
{
    public Segment SegmentNumber;
    public bool IsSpent;
    public GameObject itemPrefab;

    // The statue brings its item tracker; the island's unpacking sets it up (Init), so one placed
    // later keeps a half-made tracker.
    private void Awake()
    {
        if (GetComponent<Peak.SpawnedItemTracker>() == null) gameObject.AddComponent<Peak.SpawnedItemTracker>();
    }

    public void Interact_CastFinished(Character interactor)
    {
        if (IsSpent) return;
        IsSpent = true;
        SpawnItems();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnItems()
    {
        var tracker = GetComponent<Peak.SpawnedItemTracker>();
        for (int i = 0; i < 2; i++)
        {
            var view = Item.Spawn(itemPrefab, transform.position + transform.forward * 2f + Vector3.up * (1f + i));
            tracker.Track(view);
        }
    }
}

namespace Peak
{
    public class SpawnedItemTracker : MonoBehaviour
    {
        private List<PhotonView> _spawnedItems;
        public void Init() => _spawnedItems = new List<PhotonView>();
        public List<PhotonView> SpawnedItems => _spawnedItems;
        public void Track(PhotonView view) => _spawnedItems.Add(view);
    }
}

public interface ISpawner { List<PhotonView> TrySpawnItems(); }

public enum SpawnPool { None, BeachLuggage, JungleLuggage, AlpineLuggage, MesaLuggage, CalderaLuggage, KilnLuggage, RootsLuggage, SwampLuggage }

// Spawns luggage from the pool of the highest line its z has passed.
public class Spawner : MonoBehaviour, ISpawner
{
    [Serializable]
    public class HeightBasedSpawnListEntry
    {
        public float minimumZ;
        public bool hasBiomeRequirement;
        public Biome.BiomeType biomeRequirement;
        public SpawnPool spawnPool;
    }
    public List<HeightBasedSpawnListEntry> heightBasedSpawnPools = new();
    public SpawnPool spawnPool;
    public GameObject prefab;

    private SpawnPool GetSpawnPool()
    {
        var pool = spawnPool;
        float best = float.MinValue;
        foreach (var e in heightBasedSpawnPools)
            if (transform.position.z >= e.minimumZ && e.minimumZ > best) { best = e.minimumZ; pool = e.spawnPool; }
        return pool;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<PhotonView> TrySpawnItems()
    {
        var view = Item.Spawn(prefab, transform.position + Vector3.up);
        if (view != null) view.name = GetSpawnPool() + " " + view.name;
        return view != null ? new List<PhotonView> { view } : new List<PhotonView>();
    }
}

public class SingleItemSpawner : MonoBehaviour, ISpawner
{
    public GameObject prefab;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<PhotonView> TrySpawnItems()
    {
        var view = Item.Spawn(prefab, transform.position + Vector3.up);
        return view != null ? new List<PhotonView> { view } : new List<PhotonView>();
    }
}

// The summit's handler: reaching it ends the climb.
public class PeakHandler : Singleton<PeakHandler>
{
    public bool summonedHelicopter;
    public bool isPlayingCinematic;
    public GameObject peakSequence;
    public GameObject endCutscene;
    protected override void Awake() => base.Awake();

    // A flare lit at the peak calls the helicopter: its sequence drops the rope.
    public void SummonHelicopter()
    {
        if (summonedHelicopter) return;
        summonedHelicopter = true;
        if (peakSequence != null) peakSequence.SetActive(true);
    }

    public void EndCutscene()
    {
        if (isPlayingCinematic) return;
        isPlayingCinematic = true;
        if (endCutscene != null) endCutscene.SetActive(true);
        var me = Character.localCharacter;
        if (me != null && me.refs.stats != null) me.refs.stats.won = true;
        if (GUIManager.instance != null && GUIManager.instance.endScreen != null) GUIManager.instance.endScreen.isOpen = true;
    }
}

// The helicopter's visit: the rope drops after a few seconds; a scout near it is lifted out.
public class PeakSequence : MonoBehaviour
{
    public GameObject ropeInstance;
    private float _since;

    private void Update()
    {
        _since += Time.deltaTime;
        if (ropeInstance == null && _since > 3f)
        {
            ropeInstance = new GameObject("HelicopterRope");
            ropeInstance.transform.SetParent(transform, false);
            ropeInstance.transform.position = transform.position + Vector3.down * 25f;
        }
        var me = Character.localCharacter;
        if (ropeInstance != null && _since > 6f && me != null && !me.data.dead
            && Vector3.Distance(me.Center, ropeInstance.transform.position) < 30f)
            GetComponentInParent<PeakHandler>(true)?.EndCutscene();
    }
}

namespace Peak
{
    // The amulet statue at the summit: four amulets offered make Scout's Honor.
    public class ScoutStatue : MonoBehaviour
    {
        public GameObject scoutsHonorPrefab;
        private int[] hasAmulets = new int[4];
        private GameObject spawnedGem_master;
        private bool spawnedInitialGem;

        public void RPC_InsertAmulet(int index)
        {
            if (!PhotonNetwork.IsMasterClient || index < 0 || index >= hasAmulets.Length) return;
            hasAmulets[index] = 1;
            if (spawnedInitialGem || hasAmulets.Any(a => a == 0)) return;
            spawnedInitialGem = true;
            var prefab = scoutsHonorPrefab != null ? scoutsHonorPrefab : ItemDatabase.Find("ScoutsHonor")?.gameObject;
            spawnedGem_master = Item.Spawn(prefab, transform.position + transform.forward * 2f + Vector3.up)?.gameObject;
        }
    }
}

// The Nadir: the void under the mountain the Peak segment leads to.
public class VoidBiome : MonoBehaviour
{
    public static VoidBiome instance;
    public static bool VoidBiomeActive;
    public MapHandler.MapSegment segment = new();
    public Transform[] spawns = new Transform[0];
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) { instance = null; VoidBiomeActive = false; } }
    public Vector3 GetSpawnPosition(int i) => spawns.Length > 0 ? spawns[i % spawns.Length].position : transform.position + Vector3.up;

    // The mountain goes off (each segment and the biome object holding it), the void on.
    public void Enter()
    {
        var mh = MapHandler.Instance;
        if (mh != null)
            foreach (var s in mh.segments.Take(5).Where(s => s._segmentParent != null))
            {
                s._segmentParent.SetActive(false);
                var unit = s._segmentParent.GetComponentInParent<Biome>(true);
                if (unit != null) unit.gameObject.SetActive(false);
            }
        if (segment._segmentParent != null) segment._segmentParent.SetActive(true);
        VoidBiomeActive = true;
    }
}
