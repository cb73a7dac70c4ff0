using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BiomePicker.Dev;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BiomePicker.Game;

/// <summary>
/// The run's rounds in play order, built from the plan on today's island: today's own parts where
/// they stand, copies of today's parts, parts copied from donor islands and custom biomes, each
/// stacked where the round before it ends; and the round in play, switched in on today's map.
/// </summary>
internal static class RoundTable
{
    public static readonly List<Round> Rounds = new();
    public static bool Ready { get; private set; }
    public static bool Busy { get; private set; }
    public static string Error { get; private set; }
    public static string Report { get; private set; } = "";

    /// <summary>ChainLab reads the start ground under this name.</summary>
    private const string StartGround = "BiomePicker start ground";

    /// <summary>How far from an end camp a revive statue belongs to it.</summary>
    private const float StatueReach = 30f;

    private const string Today = "today";

    public static void Clear()
    {
        Rounds.Clear();
        Ready = false;
        Error = null;
        Report = "";
        Stack.Reset();
        StackPatches.Reset();
        CopyFixups.Reset();
    }

    /// <summary>One build's working state: where parts start, what it made, what it changed.</summary>
    private sealed class Building
    {
        public readonly Dictionary<Round, Vector3> OwnStart = new();
        public readonly List<GameObject> Made = new();
        public readonly List<string> Lines = new();
        public readonly List<(GameObject Go, bool Active)> TodayState = new();
        public readonly List<(GameObject Unit, Vector3 Position)> TodayUnits = new();
        public readonly List<(MapHandler.MapSegment Segment, GameObject Parent, GameObject Camp, bool Variant)> Segments = new();
        public ViewIds Ids;
        public DonorIsland Home;
        public MapHandler Map;
    }

    public static IEnumerator Build(RunPlan plan)
    {
        Busy = true;
        Ready = false;
        Error = null;
        Rounds.Clear();
        var b = new Building();
        Exception failed = null;
        // Steps are run inline so that an exception anywhere ends the build here, not in Unity.
        yield return AutoTestDriver.Safe(Steps(plan, b), e => failed = e);
        if (failed != null)
        {
            Error = failed.Message;
            Plugin.Log.LogWarning($"BiomePicker: the run could not be set up ({failed}); a normal run.");
            Undo(b);
        }
        Report = string.Join("\n", Rounds.Select(r => r.ToString()).Concat(b.Lines));
        Busy = false;
    }

    private static IEnumerator Steps(RunPlan plan, Building b)
    {
        LoadProgress.BeginSetup();
        var map = b.Map = MapHandler.Instance;
        var today = Variants.Read(map);
        Remember(b, map, today);
        Stack.RecordHomes(map);
        Stack.MeasurePeakLine(today.FirstOrDefault(p => p.Slot == 4)?.Parent);
        // Where the part on each slot starts on today's island: the campfire ending the slot before.
        var todayStart = map.segments.Select(s => s._segmentCampfire != null ? s._segmentCampfire.transform.position : Vector3.zero).ToArray();
        b.Ids = new ViewIds();
        b.Home = new DonorIsland { SceneName = map.gameObject.scene.name };

        // One round per entry; the Peak is where the run ends, not a round.
        var entries = plan.Played.Where(e => e.Id != "peak").ToList();
        var donors = new Dictionary<int, List<Round>>();
        var customs = new List<Round>();
        var usedToday = new HashSet<VariantPart>();
        foreach (var e in entries)
        {
            var r = new Round { Index = Rounds.Count, Entry = e, Last = Rounds.Count == entries.Count - 1 };
            Rounds.Add(r);
            var own = today.FirstOrDefault(p => p.Id == e.Id);
            var custom = CustomBiomes.Find(e.Id);
            if (own != null)
            {
                // Today's object where it stands (a plan names each part once, so never a copy of it).
                usedToday.Add(own);
                Take(r, own, own.Unit, Today);
                // A camp beside the unit is today's own.
                if (r.EndCamp == null) r.EndCamp = own.Campfire;
                if (r.Slot > 0) b.OwnStart[r] = todayStart[r.Slot - 1];
            }
            else if (custom != null && custom.Available)
            {
                r.Custom = custom;
                customs.Add(r);
            }
            else
            {
                int level = PickDonor(e, donors.Keys);
                if (!donors.TryGetValue(level, out var list)) donors[level] = list = new List<Round>();
                list.Add(r);
            }
        }

        // The steps the loading bar shows, each timed.
        if (donors.Count > 0 && !DonorGuard.IsPatched) LoadProgress.Add("guard", "Preparing the other islands");
        foreach (int level in donors.Keys)
        {
            LoadProgress.Add("donor", $"Visiting island {level}");
            LoadProgress.Add("copy", $"Taking parts from island {level}");
        }
        foreach (var r in customs) LoadProgress.Add(r.Id, "Building " + r.Custom.Name);
        bool camps = Rounds.Any(r => !r.Last && IsTop(r));
        if (camps) LoadProgress.Add("camps", "Setting up camps");

        if (donors.Count > 0 && !DonorGuard.IsPatched)
        {
            LoadProgress.Start("guard");
            DonorGuard.EnsurePatched(Plugin.Harmony);
            LoadProgress.End("guard");
        }
        foreach (var pair in donors)
            yield return FromDonor(b, pair.Key, pair.Value);

        // In play order: each round starts where the one before it ends.
        for (int i = 0; i < Rounds.Count; i++)
        {
            var r = Rounds[i];
            if (i > 0)
            {
                var prev = Rounds[i - 1];
                if (prev.EndCamp == null) throw new InvalidOperationException($"round {prev.Index} {prev.Id} has no end camp");
                var prevEnd = prev.EndCamp.transform.position;
                if (r.Custom != null)
                    yield return Custom(b, r, prev, today, todayStart[r.Slot - 1], plan);
                else
                {
                    r.Offset = Stack.Snap(prevEnd - b.OwnStart[r]);
                    // A pair's unit moves once, with its first round; a camp beside it with its round.
                    if (Rounds.Take(i).All(x => x.Unit != r.Unit)) Stack.Lift(r.Unit, r.Offset);
                    if (r.EndCamp != null && !r.EndCamp.transform.IsChildOf(r.Unit.transform)) r.EndCamp.transform.position += r.Offset;
                }
            }
            r.Sky = Stack.LiftSky(r.Sky, r.Offset);
            if (IsTop(r)) yield return Top(b, r, map);
        }
        if (camps) LoadProgress.End("camps");
        foreach (var r in Rounds.Where(r => r.Slot == 4))
        {
            var partner = Rounds.FirstOrDefault(x => x != r && x.Unit == r.Unit && x.Slot == 3);
            r.PartnerParent = partner?.Content;
            r.PartnerCamp = partner?.EndCamp;
            if (partner != null) { partner.PartnerParent = r.Content; partner.PartnerCamp = r.EndCamp; }
        }

        StackPatches.HighestLift = Rounds.Max(r => r.Offset.y);
        float todayTop = SummitOf(today.FirstOrDefault(p => p.Slot == 4)?.Parent)?.y ?? 0f;
        float runTop = Rounds.Select(r => SummitOf(r.Content)?.y ?? 0f).DefaultIfEmpty(0f).Max();
        StackPatches.TimelineScale = runTop > todayTop && todayTop > 0f ? todayTop / runTop : 1f;

        // Today's objects a round replaces on its slot, and no round plays, hide while it plays;
        // parts no round plays go off.
        foreach (var r in Rounds.Where(r => r.Source != Today))
            foreach (var p in today.Where(p => p.Slot == r.Slot))
                r.Hide.AddRange(new[] { p.Parent, p.Campfire }.Where(go => go != null && !Rounds.Any(o => Ours(o, go))));
        foreach (var p in today.Where(p => !usedToday.Contains(p)))
        {
            if (p.Parent != null && !Rounds.Any(r => Ours(r, p.Parent))) p.Parent.SetActive(false);
            if (p.Campfire != null && !Rounds.Any(r => Ours(r, p.Campfire))) p.Campfire.SetActive(false);
        }
        foreach (var r in Rounds.Skip(1))
        {
            if (r.Unit != null && r.Unit != Rounds[0].Unit) r.Unit.SetActive(false);
            if (r.EndCamp != null) r.EndCamp.SetActive(false);
        }

        Install(Rounds[0], false);
        Ready = true;
    }

    /// <summary>Kiln and Citadel: a slot-4 part, whose top is the summit.</summary>
    private static bool IsTop(Round r) => r.Slot == 4;

    private static bool Ours(Round r, GameObject go) =>
        go == r.Unit || go == r.Content || go == r.EndCamp || (r.Unit != null && go.transform.IsChildOf(r.Unit.transform));

    private static void Take(Round r, VariantPart part, GameObject unit, string source)
    {
        r.Unit = unit;
        r.Content = Variants.Find(unit, Variants.Relative(part.Unit.transform, part.Parent.transform));
        r.EndCamp = part.Campfire == null ? null : Variants.Find(unit, Variants.Relative(part.Unit.transform, part.Campfire.transform));
        r.Sky = part.Sky;
        r.Biome = part.Biome;
        r.Source = source;
    }

    /// <summary>A copy of today's object where it stood before any lift, with fresh view IDs.</summary>
    private static GameObject CopyToday(Building b, GameObject original)
    {
        bool active = original.activeSelf;
        var copy = Fixed(b, original, b.Home.Copy(original, b.Ids));
        original.SetActive(active);
        copy.transform.position -= Stack.LiftOf(original.transform);
        return copy;
    }

    /// <summary>A copied camp that stood beside its unit goes with the unit's copy.</summary>
    private static GameObject Beside(GameObject camp, GameObject unit)
    {
        camp.transform.SetParent(unit.transform, true);
        camp.SetActive(true);
        return camp;
    }

    /// <summary>What every copy gets: pointed at today's map, its views and scripts set up, switched off.</summary>
    private static GameObject Fixed(Building b, GameObject original, GameObject copy, bool underMap = true)
    {
        CopyFixups.Apply(copy, b.Map);
        CopyFixups.RegisterViews(copy);
        CopyFixups.AsBeforeWaking(original, copy);
        if (underMap) copy.transform.SetParent(b.Map.transform, true);
        copy.SetActive(false);
        b.Made.Add(copy);
        return copy;
    }

    /// <summary>
    /// The level whose code has the part's letter on its slot: a donor already picked first, then
    /// today's bundle and the nearest level, as IslandCatalog.MostDifferent weighs them.
    /// </summary>
    private static int PickDonor(BiomeEntry e, IEnumerable<int> picked)
    {
        int today = IslandCatalog.LevelOf(MapHandler.Instance.gameObject.scene.name);
        char letter = Variants.CodeLetter(e.Id);
        int at = Variants.CodeIndex(e.Slot);
        bool Fits(int level) => level != today && IslandCatalog.Code(level) is { } c && c.Length > at && c[at] == letter;
        int best = picked.Where(Fits).DefaultIfEmpty(-1).First();
        if (best >= 0) return best;
        int bestScore = int.MinValue;
        for (int level = 0; level < IslandCatalog.Count; level++)
        {
            if (!Fits(level)) continue;
            int score = (IslandCatalog.BundleOf(level) == IslandCatalog.BundleOf(today) ? 500 : 0) - Mathf.Abs(level - today);
            if (score > bestScore) { bestScore = score; best = level; }
        }
        if (best < 0) throw new InvalidOperationException($"no island has {e.Title}");
        return best;
    }

    /// <summary>Loads a donor inert, copies every part its rounds take, and unloads it.</summary>
    private static IEnumerator FromDonor(Building b, int level, List<Round> rounds)
    {
        LoadProgress.Start("donor");
        DonorIsland island = null;
        yield return DonorIsland.Load(Plugin.Harmony, level, d => island = d);
        LoadProgress.End("donor");
        if (!island.Ok) throw new InvalidOperationException($"island {level}: {island.Error}");
        b.Lines.Add($"donor {island.SceneName}: bundles {island.BundleSeconds:F1} s, load {island.LoadSeconds:F1} s, {island.RootCount} roots");

        LoadProgress.Start("copy");
        var parts = Variants.Read(island.Map);
        var spawners = GlobalSpawners.ByBiome(island.Map, parts);
        GameObject Copy(GameObject go) => Fixed(b, go, island.Copy(go, b.Ids));
        var light = island.Light != null ? Copy(island.Light.gameObject).GetComponent<LightVolume>() : null;
        var units = new Dictionary<GameObject, GameObject>();
        foreach (var r in rounds)
        {
            var part = parts.FirstOrDefault(p => p.Id == r.Id)
                ?? throw new InvalidOperationException($"island {level} has no {r.Title}");
            if (!units.TryGetValue(part.Unit, out var unit)) units[part.Unit] = unit = Copy(part.Unit);
            Take(r, part, unit, island.SceneName);
            // A campfire outside the unit is copied on its own and travels with the unit.
            if (r.EndCamp == null && part.Campfire != null) r.EndCamp = Beside(Copy(part.Campfire), unit);
            r.Island = level;
            r.Light = light;
            if (r.Slot > 0 && island.Map.segments[r.Slot - 1]._segmentCampfire is { } start)
                b.OwnStart[r] = start.transform.position;
            GlobalSpawners.CopyInto(spawners, r.Id, r.Content, Vector3.zero, go => Fixed(b, go, island.Copy(go, b.Ids), false));
        }
        LoadProgress.End("copy");
        yield return island.Unload();
    }

    /// <summary>A custom biome builds its round on a stage at the end of the previous round.</summary>
    private static IEnumerator Custom(Building b, Round r, Round prev, List<VariantPart> today, Vector3 ownStart, RunPlan plan)
    {
        LoadProgress.Start(r.Id);
        var part = today.FirstOrDefault(p => p.Slot == r.Slot)
            ?? throw new InvalidOperationException($"today's island has no slot {r.Slot} for {r.Title}");
        r.Offset = Stack.Snap(prev.EndCamp.transform.position - ownStart);
        // The stage may move today's unit on this slot: a start camp in it is handed on as a copy that stays put.
        var start = prev.EndCamp.transform.IsChildOf(part.Unit.transform) ? CopyToday(b, prev.EndCamp) : prev.EndCamp;
        start.transform.position = prev.EndCamp.transform.position;
        var st = new CustomStage
        {
            Slot = r.Slot,
            Map = b.Map,
            Scene = b.Map.gameObject.scene,
            Start = start.GetComponentInChildren<Campfire>(true),
            Offset = r.Offset,
            Shore = today.FirstOrDefault(p => p.Slot == 0)?.Unit,
            Today = part,
            Home = b.Map.transform,
            Seed = Seed(b.Map.gameObject.scene.name + "|" + plan.Serialize()),
            CopyToday = go => CopyToday(b, go),
        };
        yield return r.Custom.Build(st);
        if (start != prev.EndCamp) Object.Destroy(start);
        r.Unit = st.Unit;
        r.Content = st.Content;
        r.EndCamp = st.EndCamp;
        r.Sky = st.Sky != null ? st.Sky : part.Sky;
        r.Biome = part.Biome;
        r.Source = r.Custom.Name;
        b.Made.Add(st.Unit);
        Stack.Lifted(r.Unit, r.Offset);
        LoadProgress.End(r.Id);
    }

    /// <summary>The same on every client: FNV-1a over the scene name and the plan.</summary>
    private static ulong Seed(string text)
    {
        ulong h = 14695981039346656037UL;
        foreach (char c in text) h = (h ^ c) * 1099511628211UL;
        return h;
    }

    /// <summary>A Kiln or Citadel: last, it leads to the Peak; otherwise a camp on its summit ends it.</summary>
    private static IEnumerator Top(Building b, Round r, MapHandler map)
    {
        if (r.Last)
        {
            r.ToThePeak = true;
            r.EndCamp = null;
            r.Statue = r.Content != null ? r.Content.GetComponentInChildren<Peak.ScoutStatue>(true)?.transform : null;
            yield break;
        }
        LoadProgress.Start("camps");
        var summit = SummitOf(r.Content) ?? throw new InvalidOperationException($"{r.Title} has no summit");
        var camp = CopyToday(b, map.segments[0]._segmentCampfire);
        camp.name = "BiomePicker summit camp";
        var ground = Stack.GroundIn(r.Unit, summit);
        camp.transform.position = ground ?? summit;
        camp.transform.SetParent(r.Unit.transform, true);
        camp.SetActive(true);
        r.EndCamp = camp;
        r.SummitCamp = true;
        r.SummitGrounded = ground.HasValue;
        yield return null;
    }

    /// <summary>Today's objects as they were, so a failed build leaves a normal island.</summary>
    private static void Remember(Building b, MapHandler map, List<VariantPart> today)
    {
        foreach (var go in today.SelectMany(p => new[] { p.Unit, p.Parent, p.Campfire }).Where(go => go != null).Distinct())
            b.TodayState.Add((go, go.activeSelf));
        // Units first: a camp inside one is back in place once its unit is.
        foreach (var go in today.Select(p => p.Unit).Concat(today.Select(p => p.Campfire)).Where(go => go != null).Distinct())
            b.TodayUnits.Add((go, go.transform.position));
        foreach (var s in map.segments)
            b.Segments.Add((s, s._segmentParent, s._segmentCampfire, s.hasVariant));
    }

    private static void Undo(Building b)
    {
        foreach (var go in b.Made.Where(go => go != null)) Object.Destroy(go);
        foreach (var (unit, position) in b.TodayUnits.Where(x => x.Unit != null)) unit.transform.position = position;
        foreach (var (go, active) in b.TodayState.Where(x => x.Go != null)) go.SetActive(active);
        foreach (var (s, parent, camp, variant) in b.Segments)
        {
            s._segmentParent = parent;
            s._segmentCampfire = camp;
            s.hasVariant = variant;
        }
        Rounds.Clear();
        Ready = false;
        Stack.Reset();
        StackPatches.Reset();
        CopyFixups.Reset();
    }

    /// <summary>Makes `r` the round in play on today's map; `live` in a campfire switch.</summary>
    public static void Install(Round r, bool live)
    {
        var map = MapHandler.Instance;
        var seg = map.segments[r.Slot];
        int bi = map.biomes.IndexOf(seg._biome);
        if (bi >= 0) map.biomes[bi] = r.Biome;
        seg._segmentParent = r.Content;
        seg._segmentCampfire = r.EndCamp;
        seg._biome = r.Biome;
        seg._dayNightProfile = r.Sky;
        seg.hasVariant = false;
        // The game's Nadir jump hides slot 3's object: it must be this unit's.
        if (r.Slot == 4 && r.PartnerParent != null) map.segments[3]._segmentParent = r.PartnerParent;
        foreach (var go in r.Hide.Where(go => go != null)) go.SetActive(false);
        if (!live)
            foreach (var other in Rounds.Where(o => o != r && o.Unit != null && o.Unit != r.Unit))
                other.Unit.SetActive(false);
        foreach (var go in new[] { r.Unit, r.Content, r.EndCamp }.Where(go => go != null)) go.SetActive(true);
        if (r.ToThePeak) CopyFixups.UsePeakOf(r.Content);
        Stack.Follow(r, prime: true);
    }

    /// <summary>Once the round's content is on: fog and walls follow it, earlier rounds go off but the start camp.</summary>
    public static void AfterSwitch(Round r)
    {
        Stack.Follow(r);
        for (int slot = 0; slot < MapHandler.Instance.segments.Length; slot++)
            if (slot != r.Slot) Stack.WallsOff(slot);
        // The camp the scout stands at, lit, stays where it is when its unit goes.
        var start = r.Index > 0 ? Rounds[r.Index - 1] : null;
        if (start?.EndCamp != null && start.Unit != null && start.Unit != r.Unit && start.EndCamp.transform.IsChildOf(start.Unit.transform))
            start.EndCamp.transform.SetParent(MapHandler.Instance.transform, true);
        foreach (var earlier in Rounds.Where(o => o.Index < r.Index && o.Unit != null && o.Unit != r.Unit))
            earlier.Unit.SetActive(false);
    }

    /// <summary>The previous round's ground around its end camp stays under the scout, once per round.</summary>
    public static void GroundAtStart(Round r)
    {
        if (r.Index == 0 || r.Content == null || r.Content.transform.Find(StartGround) != null) return;
        var prev = Rounds[r.Index - 1];
        if (prev.Unit == null || prev.EndCamp == null) return;
        var holder = new GameObject(StartGround);
        holder.transform.SetParent(r.Content.transform, false);
        using var probe = new Stack.GroundProbe(prev.Unit.GetComponentsInChildren<Collider>(true), prev.EndCamp.transform.position);
        probe.MoveInto(holder.transform);
        Physics.SyncTransforms();
    }

    /// <summary>The revive statues at the round's end camp stand on its ground.</summary>
    public static void GroundEndStatues(Round r)
    {
        if (r.EndCamp == null || r.Unit == null) return;
        var camp = r.EndCamp.transform.position;
        foreach (var chest in Object.FindObjectsByType<RespawnChest>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (Vector3.Distance(chest.transform.position, camp) > StatueReach) continue;
            if (Stack.GroundIn(r.Unit, chest.transform.position) is { } ground) chest.transform.position = ground;
        }
    }

    /// <summary>The top of a content's ground; null for no content or no ground.</summary>
    public static Vector3? SummitOf(GameObject content)
    {
        if (content == null) return null;
        Bounds? top = null;
        foreach (var c in content.GetComponentsInChildren<Collider>(true))
            if (!c.isTrigger && Stack.BoxOf(c, out var box) && (top == null || box.max.y > top.Value.max.y)) top = box;
        return top is { } t ? new Vector3(t.center.x, t.max.y, t.center.z) : null;
    }
}
