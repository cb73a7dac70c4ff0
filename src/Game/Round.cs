using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace BiomePicker.Game;


/// <summary>
/// One round of the run: which part sits on this slot, where the slot puts it, what the day looks
/// like there.
/// </summary>
sealed class Round
{
    public int Index;
    public int Slot => Entry.Slot;
    public string Id => Entry.Id;
    public BiomeEntry Entry;
    public string Title => Entry.Title;

    public Vector3 Offset;
    public Vector3 FogShift;
    public bool ToThePeak;

    public GameObject Unit;
    public GameObject Content;
    public GameObject EndCamp;
    public GameObject PartnerParent;
    public GameObject PartnerCamp;
    public Transform Statue;
    public DayNightProfile Sky;
    public Biome.BiomeType Biome;
    public LightVolume Light;                                // its own light grid, if it has one

    public GameObject StartStatue;
    public bool SummitCamp;

    /// <summary>Where this round's map sits.</summary>
    public List<Vector3> Platform;

    /// <summary>How far the map was sunk to meet the ground.</summary>
    public float Sink;

    public bool BringsFloor;

    /// <summary>Which cells the round's own end camp stands on.</summary>
    public List<Vector3> CampCells;

    public bool SummitGrounded;

    public bool Last;
    public readonly List<GameObject> Hide = new();
    public string Source = "today";                              // whose copy and whose settings this round is, for the dev log
    /// <summary>
    /// Island holds the i of the Level_i scene, as read by IslandCatalog.LevelOf.
    /// </summary>
    public int Island = -1;                                       // Level_i the settings came from; -1 for today's scene

    public ICustomBiome Custom;                                   // set for a special round
    public bool FakeMountainOff;

    public override string ToString()
    {
        return $"#{Index} {Id} slot {Slot}{(ToThePeak ? " (up to the Peak)" : "")} from {Source}: lift {Offset:F1}, " +
            $"unit {Unit?.name}, content {Content?.name}, " +
            $"end {EndCamp?.name ?? "-"}, sky {Sky?.name ?? "-"}, light {(Light != null ? "own" : "today's")}";
    }
}
