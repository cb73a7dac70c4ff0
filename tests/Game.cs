using System;
using System.IO;
using BepInEx;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BiomePicker.Tests;

/// <summary>
/// The one game of this test process, booted by the host example as a player starts it: the
/// plug-ins patch once per process, as in the game.
/// </summary>
internal static class Game
{
    private static Session _session;

    public static Session Session => _session ??= new Session(
        Path.Combine(Path.GetTempPath(), "biomepicker-tests-" + Environment.ProcessId), Array.Empty<string>());

    public static string Do(string command) => Session.Do(command);

    public static void ToTitle()
    {
        _ = Session;
        GameStandIn.ToTitle();
        Do("wait 1");
    }

    public static void ToAirport()
    {
        ToTitle();
        Do("solo");
    }

    /// <summary>Boards for Level_N with the host's General.Plan set to `plan`.</summary>
    public static void Island(int level, string plan)
    {
        ToAirport();
        Plugin.Plan.Value = plan;
        Do("island " + level);
    }

    public static string Log => File.ReadAllText(Path.Combine(Session.Folder, "BepInEx", "LogOutput.log"));
}
