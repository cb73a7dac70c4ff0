/*
 * Tests of the developer settings. Two of them start the host in a process of its own, with a
 * fresh game folder holding a developer file, and then check what it printed and the files it
 * wrote. The third runs the peak lab inside the shared test game on Level_3. Before it runs, it
 * switches on every parent of the pillar and gives the pillar a box collider. It then steps the
 * lab's coroutine with one game frame between steps.
 */
using System;
using System.IO;
using System.Linq;
using BiomePicker.Dev;
using UnityEngine;
using Xunit;

namespace BiomePicker.Tests;

public class DevTests
{
    /// <summary>A fresh game folder holding the developer file with these [Dev] lines.</summary>
    private static string WithDevFile(string lines)
    {
        // A new temporary folder on each call, so one test's developer file never reaches another
        // test's host process.
        var folder = Directory.CreateTempSubdirectory("biomepicker-dev-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        // The lines are written under a "[Dev]" header, so every key given here belongs to that
        // section.
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "Syrara.BiomePicker.Dev.cfg"), "[Dev]\n" + lines);
        return folder;
    }

    [Fact]
    public void F6AndTheKitsInARun()
    {
        var folder = WithDevFile("Hotkeys = true\nPlayKit = true\nNadirKit = true\n");
        // The commands go to the host's standard input one per line. The final quit lets
        // RunHostIn's five-minute wait for the exit succeed.
        var log = Game.RunHostIn(folder, "solo\nisland 3\nwait 8\nf6\nstatus\nquit\n");
        // The F6 warp point and the scout's reported position are the same, which shows the scout
        // really stands where F6 said.
        Assert.Contains("F6: warped to Shore's end at (3.0, 251.5, 340.0).", log);
        Assert.Contains("scout at (3.0, 251.5, 340.0)", log);
        Assert.Contains("Nadir kit: a 'Backpack' with 4 x 'Amulet0' (amulet 0) on the back.", log);
        Assert.Contains("Lost City play tools: gave 'ChainLauncher'", log);
        Assert.Contains("Play kit given: lantern, food, chain launcher.", log);
    }

    [Fact]
    public void TheAutoTestRunsTheDonorLabAndQuits()
    {
        var folder = WithDevFile("AutoTest = true\nAutoTestLevel = 3\nAutoTestLab = donor\nAutoTestQuit = true\n");
        // No input at all: the AutoTest keys run the donor lab, and AutoTestQuit makes the host
        // exit on its own.
        var log = Game.RunHostIn(folder, "");
        // The auto test writes its reports and screenshots under BepInEx/BiomePicker inside the
        // game folder.
        var output = Path.Combine(folder, "BepInEx", "BiomePicker");
        Assert.Contains("[AutoTest] quitting", log);
        Assert.Contains("ok: island", File.ReadAllText(Path.Combine(output, "autotest.txt")));
        Assert.Contains("after swap: slot 2 is Tropics", File.ReadAllText(Path.Combine(output, "donor_report.txt")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(output, "shots"), "*.png"));
    }

    [Fact]
    public void ThePeakLabMapsAPillarWithAColliderOfItsOwn()
    {
        Game.Island(3, "");
        var pillar = UnityEngine.Object.FindObjectsByType<Peak.ScoutStatue>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .First().transform.parent;
        // the summit's round switched on, as when the scout stands there, and the pillar solid itself
        for (var up = pillar; up != null; up = up.parent) up.gameObject.SetActive(true);
        pillar.gameObject.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 4f);
        var driver = new GameObject("AutoTestDriver");
        driver.SetActive(false);                 // off: it runs this lab alone, not its own way from the title
        Exception failed = null;
        // Any exception from the lab reaches the callback and is kept in failed, which is checked
        // once the loop ends.
        var lab = AutoTestDriver.Safe(PeakLab.Run(driver.AddComponent<AutoTestDriver>()), e => failed = e);
        while (lab.MoveNext()) Game.Do("wait 1");
        Assert.Null(failed);
        Assert.Contains("=" + pillar.name, File.ReadAllText(Path.Combine(Plugin.OutputFolder, "peak_report.txt")));
    }
}
