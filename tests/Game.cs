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

    /// <summary>
    /// The host example in a process of its own, in a fresh game folder, fed `input`; returns
    /// what it printed. For what the plug-in decides once per process (its developer file).
    /// </summary>
    public static string RunHost(string input, params string[] args)
    {
        var folder = Directory.CreateTempSubdirectory("biomepicker-host-").FullName;
        return RunHostIn(folder, input, args);
    }

    public static string RunHostIn(string folder, string input, params string[] args)
    {
        var start = new System.Diagnostics.ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        start.ArgumentList.Add("--game");
        start.ArgumentList.Add(folder);
        foreach (var a in args) start.ArgumentList.Add(a);
        using var host = System.Diagnostics.Process.Start(start);
        var err = host.StandardError.ReadToEndAsync();
        host.StandardInput.Write(input);
        host.StandardInput.Close();
        var output = host.StandardOutput.ReadToEnd();
        Assert.True(host.WaitForExit(300_000), "the host did not quit");
        return output + err.Result;
    }

    public static string Log => File.ReadAllText(Path.Combine(Session.Folder, "BepInEx", "LogOutput.log"));
}
