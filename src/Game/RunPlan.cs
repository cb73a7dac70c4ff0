using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;

namespace BiomePicker.Game;

/// <summary>
/// One selectable biome. Slot is the game segment it occupies, and several entries can share a
/// slot.
/// </summary>
internal sealed class BiomeEntry
{
    public string Id, Title, Short;
    public int Slot;
    public Biome.BiomeType? Vanilla;
    /// <summary>Guid of the mod providing this biome; null = always present.</summary>
    public string ModGuid;
    /// <summary>Pinned at the ends of the plan and never switched off.</summary>
    public bool Fixed;

    /// <summary>
    /// Null ModGuid means a built-in biome; otherwise the providing plugin must be loaded under
    /// that guid.
    /// </summary>
    public bool Installed => ModGuid == null || Chainloader.PluginInfos.ContainsKey(ModGuid);
}

/// <summary>
/// A player's round plan: the ordered rounds for a run, any off switch taking a pair as one.
/// </summary>
internal sealed class RunPlan
{
    public const string LostCityGuid = "Syrara.LostCity";
    public const string SakuraGuid = "mirts.SakuraSanctuary";

    /// <summary>Every biome known, in default play order.</summary>
    public static readonly BiomeEntry[] All =
    {
        new() { Id = "shore",    Title = "Shore",    Slot = 0, Vanilla = Biome.BiomeType.Shore,  Fixed = true },
        new() { Id = "tropics",  Title = "Tropics",  Slot = 1, Vanilla = Biome.BiomeType.Tropics },
        new() { Id = "roots",    Title = "Roots",    Slot = 1, Vanilla = Biome.BiomeType.Roots },
        new() { Id = "lostcity", Title = "Lost City",Slot = 1, ModGuid = LostCityGuid },
        new() { Id = "sakura",   Title = "Sakura Sanctuary", Short = "Sakura", Slot = 1,
                ModGuid = SakuraGuid },
        new() { Id = "alpine",   Title = "Alpine",   Slot = 2, Vanilla = Biome.BiomeType.Alpine },
        new() { Id = "mesa",     Title = "Mesa",     Slot = 2, Vanilla = Biome.BiomeType.Mesa },
        new() { Id = "caldera",  Title = "Caldera",  Slot = 3, Vanilla = Biome.BiomeType.Caldera },
        new() { Id = "kiln",     Title = "The Kiln", Short = "Kiln", Slot = 4, Vanilla = Biome.BiomeType.Caldera },
        new() { Id = "gloom",    Title = "Gloom",    Slot = 3, Vanilla = Biome.BiomeType.Jungle },
        new() { Id = "citadel",  Title = "Citadel",  Slot = 4, Vanilla = Biome.BiomeType.Jungle },
        new() { Id = "peak",     Title = "Peak",     Slot = 5, Vanilla = Biome.BiomeType.Peak, Fixed = true },
    };

    /// <summary>Pairs that share one mountain: a pair moves and switches as a unit.</summary>
    public static readonly string[][] Pairs = { new[] { "caldera", "kiln" }, new[] { "gloom", "citadel" } };

    /// <summary>The player's arrangement including switched-off rounds, from a setting string.</summary>
    public static RunPlan Parse(string text)
    {
        var p = new RunPlan();
        if (!string.IsNullOrWhiteSpace(text))
        {
            foreach (string token in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = token.Trim();
                // A leading minus marks a round switched off, for example "-mesa".
                bool off = t.StartsWith("-");
                string id = off ? t.Substring(1) : t;
                BiomeEntry e = Find(id);
                // Unknown, uninstalled or repeated ids are dropped; the first mention of an id
                // wins.
                if (e == null || !e.Installed || p.Order.Contains(id)) continue;
                p.Order.Add(id);
                // Fixed entries ignore the minus and stay on.
                if (off && !e.Fixed) p.Off.Add(id);
            }
        }
        // Installed biomes missing from the text are appended switched on, so a newly installed
        // biome shows up.
        foreach (BiomeEntry e in Available)
            if (!p.Order.Contains(e.Id)) p.Order.Add(e.Id);
        p.Normalize();
        return p;
    }

    private void Normalize()
    {
        // Fixed entries stay pinned at the ends.
        Order.Remove("shore"); Order.Remove("peak");
        // Shore always first and peak always last, whatever order the text gave.
        Order.Insert(0, "shore"); Order.Add("peak");

        // Pair members stay adjacent wherever they are asked to move.
        foreach (string[] pair in Pairs)
        {
            // The pair is placed where its earliest member stood. For example, with kiln at 3 and
            // caldera at 6, both end up at 3 and 4, caldera first.
            int first = pair.Select(id => Order.IndexOf(id)).Where(i => i >= 0).DefaultIfEmpty(-1).Min();
            if (first < 0) continue;
            // One member on turns both on; both off leaves both off.
            bool anyOn = pair.Any(id => Order.Contains(id) && !Off.Contains(id));
            foreach (string id in pair) Order.Remove(id);
            Order.InsertRange(first, pair);
            // A pair lives or dies together: either keep both or cut both.
            foreach (string id in pair)
            {
                if (anyOn) Off.Remove(id);
                else Off.Add(id);
            }
        }
    }

    /// <summary>Plan units in play order: pairs travel as one unit.</summary>
    public List<string[]> Units()
    {
        var units = new List<string[]>();
        for (int i = 0; i < Order.Count; i++)
        {
            string[] pair = PairOf(Order[i]);
            // Only members that are adjacent and in pair order form one unit; otherwise each
            // becomes its own unit.
            if (pair != null && Order[i] == pair[0] && i + 1 < Order.Count && Order[i + 1] == pair[1])
            {
                units.Add(pair);
                i++;
            }
            else units.Add(new[] { Order[i] });
        }
        return units;
    }

    public bool CanMove(int unit, int delta)
    {
        int n = Units().Count;
        int dest = unit + delta;
        // The first and last units (shore and peak) never move, and nothing moves into their
        // places.
        return unit > 0 && unit < n - 1 && dest > 0 && dest < n - 1;
    }

    public void Move(int unit, int delta)
    {
        if (!CanMove(unit, delta)) return;
        var units = Units();
        string[] moved = units[unit];
        units.RemoveAt(unit);
        units.Insert(unit + delta, moved);
        Order.Clear();
        // Flattening the units back into the order keeps every pair together.
        foreach (string[] u in units) Order.AddRange(u);
    }

    public void Toggle(string id)
    {
        BiomeEntry e = Find(id);
        if (e == null || e.Fixed) return;
        // The toggled id decides the direction, and the whole pair follows it.
        bool turnOn = Off.Contains(id);
        foreach (string member in PairOf(id) ?? new[] { id })
        {
            if (turnOn) Off.Remove(member); else Off.Add(member);
        }
    }

    /// <summary>
    /// A round trip through the setting string, so the copy is normalized the same way.
    /// </summary>
    public RunPlan Clone() => Parse(Serialize());

    /// <summary>The rounds switched on, in play order.</summary>
    public IEnumerable<BiomeEntry> Played
        => Order.Where(id => !Off.Contains(id)).Select(Find).Where(e => e != null);

    public static BiomeEntry Find(string id) => All.FirstOrDefault(e => e.Id == id);
    public static string[] PairOf(string id) => Pairs.FirstOrDefault(p => p.Contains(id));

    /// <summary>Installed biomes only: enabling a biome makes it appear in a fresh plan.</summary>
    public static IEnumerable<BiomeEntry> Available => All.Where(e => e.Installed);

    public static RunPlan Default()
    {
        var p = new RunPlan();
        // Not normalized: this relies on All already listing shore first, peak last and pairs
        // adjacent.
        p.Order.AddRange(Available.Select(e => e.Id));
        return p;
    }

    public readonly List<string> Order = new();
    public readonly HashSet<string> Off = new();

    public string Serialize()
        => string.Join(",", Order.Select(id => Off.Contains(id) ? "-" + id : id));
}
