using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BiomePicker.Game;

// one playable part of one round
internal sealed class VariantPart {
    public string Id;         // shore, tropics, roots, alpine, mesa, caldera, gloom, kiln, citadel
    public int Slot;
    public Biome.BiomeType Biome;
    public GameObject Parent, Campfire;
    public DayNightProfile Sky;
    public GameObject Unit;

    public override string ToString() =>
        $"{Id} (slot {Slot}, {Biome}) unit {Unit?.name} parent {Parent?.name} campfire {Campfire?.name}";
}

internal static class Variants {

    // the element id of a part, by its slot and the biome that fills it
    public static string IdOf(int slot, Biome.BiomeType type) => slot switch {
        0 => "shore",
        1 => type == Biome.BiomeType.Roots ? "roots" : "tropics",
        2 => type == Biome.BiomeType.Mesa ? "mesa" : "alpine",
        3 => type == Biome.BiomeType.Gloom ? "gloom" : "caldera",
        4 => type == Biome.BiomeType.Gloom ? "citadel" : "kiln",
        _ => null,
    };

    // caldera is volcano inside, gloom is under the swamp
    public static string GroupOf(string id) => id switch {
        "caldera" or "kiln" => "volcano",
        "gloom" or "citadel" => "swamp",
        _ => id,
    };

    public static char CodeLetter(string id) => id switch {
        "tropics" => 'T', "roots" => 'R',
        "alpine" => 'A', "mesa" => 'M',
        "caldera" or "kiln" => 'V',
        _ => 'S',
    };

    /// <summary>
    /// Slots 3 and 4 share one position in the code.
    /// </summary>
    public static int CodeIndex(int slot) => slot > 3 ? 3 : slot;

    public static List<VariantPart> Read(MapHandler map) {
        var all = new List<VariantPart>();
        // Only slots 0 to 4 are read, and fewer if the map has fewer segments.
        for (var i = 0; i <= 4 && i < map.segments.Length; i++) {
            var s = map.segments[i];
            Add(all, i, s);
            // The variant index is range-checked, and a bad one simply adds no variant part.
            if (s.hasVariant && map.variantSegments is { } vs && s.variantBiomeIndex is var v && v >= 0 && v < vs.Length)
                Add(all, i, vs[v]);
        }
        return all;
    }

    static void Add(List<VariantPart> list, int slot, MapHandler.MapSegment s) {
        // Segments without a parent produce no part.
        if (s is null || s._segmentParent == null) return;
        var p = s._segmentParent;
        list.Add(new VariantPart {
            Id = IdOf(slot, s._biome), Slot = slot, Biome = s._biome,
            Parent = p, Campfire = s._segmentCampfire, Sky = s._dayNightProfile,
            Unit = UnitOf(p),
        });
    }

    // nearest enclosing Biome is the map structure itself
    public static GameObject UnitOf(GameObject parent) {
        // Falls back to the parent itself when no ancestor carries a Biome.
        for (var t = parent.transform; t != null; t = t.parent)
            if (t.GetComponent<Biome>() != null) return t.gameObject;
        return parent;
    }

    // path that identifies an object within its unit across the two live instances
    public static string Relative(Transform root, Transform t) {
        if (root == null || t == null) return null;
        // An empty path means the root itself, and Find maps it back to the root.
        if (t == root) return "";
        if (!t.IsChildOf(root)) return null;   // not inside this part: never pick the wrong instance

        var parts = new List<string>();
        for (var x = t; x != root; x = x.parent) parts.Add(x.name);
        parts.Reverse();
        return string.Join("/", parts);
    }

    public static GameObject Find(GameObject root, string relative) {
        if (root == null || relative is null) return null;
        if (relative.Length == 0) return root;
        var t = root.transform.Find(relative);
        return t != null ? t.gameObject : null;
    }
    
}
