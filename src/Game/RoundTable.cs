using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BiomePicker.Game;

/// <summary>
/// The run's rounds, built from the plan on today's island, and the one in play.
/// Declared for its callers; the building and switching are not written yet, so every build
/// ends with Error set and the island plays as a normal run.
/// </summary>
internal static class RoundTable
{
    public static readonly List<Round> Rounds = new();
    public static bool Ready { get; private set; }
    public static bool Busy { get; private set; }
    public static string Error { get; private set; }
    public static string Report => string.Join("\n", Rounds);

    public static void Clear()
    {
        Rounds.Clear();
        Ready = false;
        Error = null;
        Stack.Reset();
        StackPatches.Reset();
        CopyFixups.Reset();
    }

    public static IEnumerator Build(RunPlan plan)
    {
        Error = "the round table is not built yet";
        Plugin.Log.LogWarning("BiomePicker: " + Error + "; a normal run.");
        yield break;
    }

    public static void Install(Round r, bool live) { }

    public static void AfterSwitch(Round r) { }

    public static void GroundAtStart(Round r) { }

    public static void GroundEndStatues(Round r) { }

    public static Vector3? SummitOf(GameObject content) => null;
}
