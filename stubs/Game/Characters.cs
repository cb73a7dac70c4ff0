// Stand-in for the game's scouts and their kit (Assembly-CSharp): Character, Player, CharacterStats,
// items, backpacks, amulets and the item bookkeeping the plug-in touches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class CharacterData
{
    public bool dead;
    public bool isInFog;
    public bool fullyConscious = true;
    public Item currentItem;
    public Vector3 lookDirection_Flat = Vector3.forward;
}

public class CharacterAfflictions
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight, Hot }
    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];
}

public class CharacterItems
{
    public Character character;
    public void SpawnItemInHand(string itemName)
    {
        var prefab = ItemDatabase.Find(itemName);
        var view = Item.Spawn(prefab != null ? prefab.gameObject : null, character.Center + character.data.lookDirection_Flat);
        if (view != null) character.data.currentItem = view.GetComponent<Item>();
    }
}

public class CharacterRefs
{
    public CharacterAfflictions afflictions = new();
    public CharacterItems items = new();
    public CharacterStats stats;
}

// A scout: the local one is the player's own.
public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static Character observedCharacter => localCharacter;
    public static readonly List<Character> AllCharacters = new();
    public bool isLocal = true;
    public CharacterData data = new();
    public CharacterRefs refs = new();
    public Player player;
    public ReconnectData reconnect;

    public PhotonView photonView => GetComponent<PhotonView>();
    public Vector3 Center => transform.position + Vector3.up;

    private void Awake()
    {
        refs.items.character = this;
        refs.stats = GetComponent<CharacterStats>();
        player = GetComponent<Player>();
        if (isLocal) localCharacter = this;
        AllCharacters.Add(this);
    }
    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    private void Update()
    {
        if (refs.stats != null) refs.stats.Record(false, 0f);
        if (isLocal) reconnect = ReconnectData.CreateFromCharacter(this);
        CheckEndGame();
    }

    public void WarpPlayerRPC(Vector3 position, bool poof)
    {
        transform.position = position - Vector3.up;
        Physics.SyncTransforms();
    }

    public void RPCA_Die() => data.dead = true;

    // With every scout dead, or one at the peak, the run ends.
    private void CheckEndGame()
    {
        if (!isLocal || GUIManager.instance == null || GUIManager.instance.endScreen == null) return;
        var mp = Singleton<MountainProgressHandler>.Instance;
        bool won = mp != null && mp.IsAtPeak(Center);
        if (won || AllCharacters.All(c => c.data.dead))
        {
            if (refs.stats != null) refs.stats.won = won;
            GUIManager.instance.endScreen.isOpen = true;
        }
    }
}

// The height timeline of a scout's run.
public class CharacterStats : MonoBehaviour
{
    public bool won;
    public float heightInUnits => transform.position.y;
    public readonly List<float> timeline = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Record(bool useOverridePosition, float overrideHeight)
        => timeline.Add(useOverridePosition ? overrideHeight : heightInUnits);
}

public class Player : MonoBehaviour
{
    public BackpackSlot backpackSlot = new();
    public PhotonView photonView => GetComponent<PhotonView>();

    // A backpack goes on the back; anything else into the hand.
    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out ItemSlot slot)
    {
        slot = null;
        var prefab = ItemDatabase.Get(itemID);
        if (prefab == null) return false;
        if (prefab is Backpack)
        {
            if (!backpackSlot.IsEmpty()) return false;
            backpackSlot.prefab = prefab;
            backpackSlot.data = instanceData;
            slot = backpackSlot;
            return true;
        }
        var view = Item.Spawn(prefab.gameObject, transform.position + Vector3.up);
        GetComponent<Character>().data.currentItem = view != null ? view.GetComponent<Item>() : null;
        return view != null;
    }
}

public static class PlayerHandler
{
    public static IEnumerable<Player> GetAllPlayers() =>
        Character.AllCharacters.Select(c => c.player).Where(p => p != null && p.photonView != null && p.photonView.Owner != null);
}

public class ItemSlot
{
    public Item prefab;
    public ItemInstanceData data;
    public bool IsEmpty() => prefab == null;
}

public class BackpackSlot : ItemSlot
{
    public enum BackpackType { Backpack, Satchel }
}

public enum DataEntryKey { ItemUses, Backpack, BackpackData = Backpack }

public abstract class DataEntryValue { }

public class BackpackData : DataEntryValue
{
    public ItemSlot[] itemSlots = Enumerable.Range(0, 4).Select(_ => new ItemSlot()).ToArray();
    public void AddItem(Item prefab, ItemInstanceData data, byte slot)
    {
        itemSlots[slot].prefab = prefab;
        itemSlots[slot].data = data;
    }
}

public class ItemInstanceData
{
    public Guid guid;
    private readonly Dictionary<DataEntryKey, DataEntryValue> _entries = new();
    public ItemInstanceData(Guid guid) => this.guid = guid;
    public T RegisterNewEntry<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        var v = new T();
        _entries[key] = v;
        return v;
    }
    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        value = _entries.TryGetValue(key, out var v) ? v as T : null;
        return value != null;
    }
}

public static class ItemInstanceDataHandler
{
    private static readonly Dictionary<Guid, ItemInstanceData> All = new();
    public static void AddInstanceData(ItemInstanceData data) => All[data.guid] = data;
}

public class Item : MonoBehaviour
{
    public static readonly List<Item> ALL_ITEMS = new();
    public ushort itemID;
    private static int _nextView = 20000;

    private void OnEnable() => ALL_ITEMS.Add(this);
    private void OnDisable() => ALL_ITEMS.Remove(this);

    public void Interact(Character interactor) => interactor.data.currentItem = this;

    // A live copy of an item prefab with a fresh runtime view.
    public static PhotonView Spawn(GameObject prefab, Vector3 at)
    {
        if (prefab == null) return null;
        var go = Instantiate(prefab, at, Quaternion.identity);
        go.name = prefab.name;
        var view = go.GetComponent<PhotonView>() ?? go.AddComponent<PhotonView>();
        view.isRuntimeInstantiated = true;
        view.ViewID = _nextView++;
        go.SetActive(true);
        return view;
    }
}

public class Backpack : Item { public BackpackSlot.BackpackType backpackType; }

public class Flare : MonoBehaviour
{
    public bool lit;

    // At the peak, a lit flare calls the helicopter.
    public void LightFlare()
    {
        lit = true;
        var ph = Singleton<PeakHandler>.Instance;
        var mp = Singleton<MountainProgressHandler>.Instance;
        if (ph != null && mp != null && mp.IsAtPeak(transform.position)) ph.SummonHelicopter();
    }
}

public class Luggage : MonoBehaviour
{
    public static readonly List<Luggage> ALL_LUGGAGE = new();
    private void OnEnable() => ALL_LUGGAGE.Add(this);
    private void OnDisable() => ALL_LUGGAGE.Remove(this);
}

// Scout's Honor warps its holder into the Nadir.
public class Action_WarpToBiome : MonoBehaviour
{
    public Segment segmentToWarpTo = Segment.Peak;
    public void RunAction() => Character.localCharacter?.StartCoroutine(MapHandler.GoToVoidRoutine());
}

namespace Peak
{
    public class AmuletBase : MonoBehaviour { public int amuletIndex; }
    public class ScoutsHonor : AmuletBase { }
}

// The item prefabs: assets under Resources' "0_Items".
public static class ItemDatabase
{
    private static List<Item> _items;
    public static IReadOnlyList<Item> Items => _items ??= Make();
    public static Item Get(ushort id) => Items.FirstOrDefault(i => i.itemID == id);
    public static Item Find(string name) => Items.FirstOrDefault(i => i.name == name);

    private static List<Item> Make()
    {
        var list = new List<Item>();
        T Add<T>(string name) where T : Item
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.AddComponent<PhotonView>();
            var item = go.AddComponent<T>();
            item.itemID = (ushort)list.Count;
            list.Add(item);
            return item;
        }
        Add<Backpack>("Backpack").backpackType = BackpackSlot.BackpackType.Backpack;
        for (int i = 0; i < 4; i++) Add<Item>("Amulet" + i).gameObject.AddComponent<Peak.AmuletBase>().amuletIndex = i;
        var honor = Add<Item>("ScoutsHonor");
        honor.gameObject.AddComponent<Peak.ScoutsHonor>().amuletIndex = 4;
        honor.gameObject.AddComponent<Action_WarpToBiome>();
        Add<Item>("Flare").gameObject.AddComponent<Flare>();
        Add<Item>("Lantern");
        Add<Item>("Marshmallow");
        // what Lost City's play kit hands out: the jetpack takes the back
        Add<Backpack>("Jetpack").backpackType = BackpackSlot.BackpackType.Satchel;
        Add<Item>("ChainLauncher");
        foreach (var item in list) Engine.Asset(item.gameObject, "0_Items");
        return list;
    }
}

public class FakeItem : MonoBehaviour
{
    public int index;
    public bool pickedUp;
}

public class FakeItemManager : Singleton<FakeItemManager>
{
    public List<FakeItem> allFakeItems = new();
    protected override void Awake() => base.Awake();
}

// Turns the scripts of far-away objects off and back on.
public class GenericOptimizer : MonoBehaviour
{
    public List<MonoBehaviour> scriptsToDisable = new();
    public List<Animator> animatorsToDisable = new();
    public float rangeToDisableScripts = 150f;
    private bool scriptsEnabled = true;

    public void SetScripts(bool on)
    {
        scriptsEnabled = on;
        foreach (var s in scriptsToDisable) if (s != null) s.enabled = on;
        foreach (var a in animatorsToDisable) if (a != null) a.enabled = on;
    }
    private void OnEnable() => ItemOptimizationManager.Register(this);
    private void OnDisable() => ItemOptimizationManager.Unregister(this);
}

public class ItemOptimizationManager : MonoBehaviour
{
    private static readonly List<GenericOptimizer> GENERIC_LIST = new();
    public static void Register(GenericOptimizer o) { if (!GENERIC_LIST.Contains(o)) GENERIC_LIST.Add(o); }
    public static void Unregister(GenericOptimizer o) => GENERIC_LIST.Remove(o);

    private void Update()
    {
        var me = Character.localCharacter;
        if (me == null) return;
        foreach (var o in GENERIC_LIST.ToArray())
            if (o != null) o.SetScripts(Vector3.Distance(o.transform.position, me.Center) < o.rangeToDisableScripts);
    }
}
