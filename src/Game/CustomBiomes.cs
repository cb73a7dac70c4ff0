/*
 * Registered custom biomes are kept in a list in registration order; Find returns the first one
 * with a matching id, or null when none matches.
 */
using System.Collections.Generic;

namespace BiomePicker.Game;

/// Biomes that other mods register.
internal static class CustomBiomes
{
    private static readonly List<ICustomBiome> All = [];

    public static void Register(ICustomBiome biome)
    {
        All.Add(biome);
        Plugin.Log.LogInfo($"Custom biome {biome.Name}: {(biome.Available ? "available" : "not installed")}");
    }

    public static ICustomBiome Find(string id) => All.Find(b => b.Id == id);
}
