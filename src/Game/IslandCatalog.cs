using System.Collections.Generic;
using UnityEngine;

namespace BiomePicker.Game;


/// <summary>The game's baked islands: their levels, biome codes and the bundles they are grouped in.</summary>
static class IslandCatalog
{
    public const int BundleSize = 32;

    public static MapBaker Baker => Zorro.Core.SingletonAsset<MapBaker>.Instance;

    public static int Count
    {
        get
        {
            if (Baker == null || Baker.ScenePaths == null)
            {
                return 0;
            }

            return Baker.ScenePaths.Length;
        }
    }

    public static string Code(int level)
    {
        if (Baker == null)
        {
            return "";
        }

        return Baker.GetBiomeID(level);
    }

    /// <summary>The number after "Level_" in a scene name, or -1.</summary>
    public static int LevelOf(string sceneName)
    {
        // For example "Level_12" gives 12; anything after the digits makes the parse fail and
        // gives -1.
        int at = sceneName.IndexOf("Level_");
        if (at < 0)
        {
            return -1;
        }

        return int.TryParse(sceneName.Substring(at + "Level_".Length), out var level) ? level : -1;
    }

    public static int BundleOf(int level)
    {
        // With a bundle size of 32, levels 0 to 31 are bundle 0 and level 40 is bundle 1.
        return level / BundleSize;
    }

    /// <summary>
    /// The island whose biome code differs most from this one's; among equals one from the same
    /// bundle, then the nearest level.
    /// </summary>
    public static int MostDifferent(int level)
    {
        string own = Code(level);
        int best = -1;
        int bestScore = int.MinValue;
        for (int other = 0; other < Count; other++)
        {
            if (other == level)
            {
                continue;
            }

            string code = Code(other);
            int differences = 0;
            // Length differences count as mismatches too, so "AB" against "ABCD" scores 2.
            for (int i = 0; i < Mathf.Max(code.Length, own.Length); i++)
            {
                if (i >= code.Length || i >= own.Length || code[i] != own[i])
                {
                    differences++;
                }
            }

            // One extra differing character (1000) always outweighs the same-bundle bonus (500)
            // and the distance, as long as levels lie fewer than 500 apart. Example: 2
            // differences, same bundle, 3 levels away gives 2497.
            int score = differences * 1000
                + (BundleOf(other) == BundleOf(level) ? 500 : 0)
                - Mathf.Abs(other - level);
            if (score > bestScore)
            {
                bestScore = score;
                best = other;
            }
        }

        // With no other island, -1 is returned.
        return best;
    }

    /// <summary>One line per island, for the dev log.</summary>
    public static IEnumerable<string> Describe()
    {
        for (int i = 0; i < Count; i++)
        {
            yield return string.Format("{0,3} {1,-10} {2}", i, Baker.GetLevel(i), Code(i));
        }
    }
}
