using System.IO;
using System.Linq;
using BepInEx;
using BiomePicker.Game;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace BiomePicker.Tests;

public class RunTests
{
    // Level_6 is STMS: it lacks Roots, Caldera and Kiln.
    private const string Plan = "shore,roots,tropics,-alpine,mesa,caldera,kiln,-gloom,-citadel,-lostcity,-sakura,peak";

    [Fact]
    public void ARunIsSetUpBehindTheLoadingBar()
    {
        Game.ToAirport();
        Plugin.Plan.Value = Plan;
        var labels = new System.Collections.Generic.HashSet<string>();
        bool spawnedEarly = false;
        GameStandIn.Board(6);
        for (int i = 0; i < 3000 && (SceneManager.GetActiveScene().name != "Level_6" || LoadingScreenHandler.loading); i++)
        {
            Engine.Frame();
            var bar = Object.FindFirstObjectByType<BiomePicker.UI.LoadBar>();
            if (bar != null && bar.GetComponentInChildren<TextMeshProUGUI>(true) is { } label && label.text != null)
                labels.Add(label.text.Split("  ")[0]);
            spawnedEarly |= RunDirector.SettingUp && MapHandler.Instance != null && MapHandler.Instance.hasSpawnedInitialSpawners;
        }
        // the loading screen stays until the setup has ended
        Assert.True(RoundTable.Ready);
        Assert.False(spawnedEarly);
        Assert.Contains("Flying to the island", labels);
        Assert.Contains("Visiting island 5", labels);
        Assert.Contains("Visiting island 8", labels);
        Assert.Contains("BiomePicker: 6 rounds: Shore > Roots > Tropics > Mesa > Caldera > The Kiln", Game.Log);
        Assert.Equal(new[] { "today", "Level_5", "today", "today", "Level_8", "Level_8" }, RoundTable.Rounds.Select(r => r.Source));
        // the donors were loaded inert and are gone again; the timings are kept for the next load
        Assert.Equal(1, SceneManager.sceneCount);
        Assert.True(DonorGuard.Skipped.Values.Sum() > 0);
        Assert.True(File.Exists(Path.Combine(Paths.CachePath, "BiomePicker.timings.json")));
    }

    [Fact]
    public void TheRoundsStackAndAPairMovesAsOne()
    {
        Game.Island(6, Plan);
        var rounds = RoundTable.Rounds;
        Assert.Same(rounds[4].Unit, rounds[5].Unit);
        Assert.Equal(rounds[4].Offset, rounds[5].Offset);
        // each round's ground starts at the height of the previous round's end camp
        for (int i = 1; i < rounds.Count; i++)
        {
            float low = rounds[i].Content.GetComponentsInChildren<BoxCollider>(true)
                .Where(c => c.name.StartsWith("Ground")).Min(c => c.transform.position.y + 5f);
            Assert.Equal(rounds[i - 1].EndCamp.transform.position.y, low, 1);
        }
        // a copied revive statue gets its item tracker once it is touched
        var statue = rounds[1].EndCamp.GetComponentInChildren<RespawnChest>(true);
        statue.Interact_CastFinished(Character.localCharacter);
        Assert.Equal(2, statue.GetComponent<Peak.SpawnedItemTracker>().SpawnedItems.Count);
        // a last Kiln leads to the Peak: no end camp, the summit's statue
        Assert.True(rounds[5].ToThePeak);
        Assert.Null(rounds[5].EndCamp);
        Assert.NotNull(rounds[5].Statue);
    }

    [Fact]
    public void TheClimbMovesOnAtEachEndCamp()
    {
        Game.Island(6, Plan);
        var map = MapHandler.Instance;
        for (int i = 1; i < RoundTable.Rounds.Count; i++)
        {
            var fire = RoundTable.Rounds[i - 1].EndCamp.GetComponentInChildren<Campfire>();
            Game.Do("light");
            // lit twice, it moves the run on once
            fire.Light_Rpc(true);
            Game.Do("wait 1");
            var r = RoundTable.Rounds[i];
            Assert.Equal(i, RunDirector.Current);
            Assert.Same(r.Content, map.segments[r.Slot]._segmentParent);
            Assert.Same(r.Sky, map.segments[r.Slot]._dayNightProfile);
            Assert.Equal(r.Slot, (int)MapHandler.CurrentSegmentNumber);
            Assert.True(r.Content.activeInHierarchy);
            Assert.False(RoundTable.Rounds[i - 1].Unit != r.Unit && RoundTable.Rounds[i - 1].Unit.activeInHierarchy);
            Assert.Contains(r.Title.ToUpperInvariant(), GameStandIn.Status());
            // the scout stands on ground at the round's start
            Assert.True(Physics.Raycast(Character.localCharacter.Center, Vector3.down, out _, 5f));
        }
        Assert.Equal("no unlit campfire", Game.Do("light"));
    }

    [Fact]
    public void TheHeightChecksFollowTheLiftedRound()
    {
        Game.Island(6, Plan);
        for (int i = 0; i < 4; i++) Game.Do("light");
        var r = RunDirector.CurrentRound;
        Assert.Equal("caldera", r.Id);
        Assert.Equal(250f, r.Offset.y);
        var me = Character.localCharacter;
        // the scout, 1000 m up, is 750 m up the caldera's own climb
        var scoutmaster = Object.FindFirstObjectByType<Scoutmaster>();
        scoutmaster.LookForTarget();
        Assert.Same(me, scoutmaster.target);
        scoutmaster.VerifyTarget();
        Assert.Same(me, scoutmaster.target);
        var guidebook = Object.FindFirstObjectByType<Guidebook>();
        Assert.True(guidebook.GuidebookPageValid(3));
        Assert.False(guidebook.GuidebookPageValid(4));
        // the reconnect ceiling rises with the highest lift
        me.WarpPlayerRPC(me.Center + Vector3.up * 400f, false);
        Assert.False(ReconnectData.CreateFromCharacter(me).dead);
        Assert.True(StackPatches.TimelineScale < 1f);
    }

    [Fact]
    public void AGuestLandsInTheRoundsRound()
    {
        Game.ToTitle();
        // the host's room holds its Lost City rules too: a guest builds the city on the way
        Game.Do("guest 6 shore,lostcity,roots,mesa,-tropics,-alpine,-caldera,-kiln,-gloom,-citadel,-sakura,peak 3");
        Assert.Equal(3, RunDirector.Current);
        Assert.Contains("BiomePicker: joined at round 3 Mesa", Game.Log);
        Assert.Same(RoundTable.Rounds[3].Content, MapHandler.Instance.segments[2]._segmentParent);
    }

    [Fact]
    public void AContinueResumesTheSavedRound()
    {
        Game.Island(6, Plan);
        Game.Do("light");
        Game.Do("light");
        Game.Do("save");
        var file = Path.Combine(Application.persistentDataPath, "biomepicker.quicksave.json");
        Assert.Contains("\"round\":2", File.ReadAllText(file));
        Game.Do("continue");
        Assert.Equal(2, RunDirector.Current);
        Assert.Contains("BiomePicker: continued at round 2 Tropics", Game.Log);

        // a save of another run is ignored
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"runId\":\"", "\"runId\":\"x"));
        Game.Do("continue");
        Assert.Equal(0, RunDirector.Current);
    }

    [Fact]
    public void AFailedBuildLeavesANormalRun()
    {
        var baker = Zorro.Core.SingletonAsset<MapBaker>.Instance;
        var codes = baker.BiomeIDs.ToArray();
        // no island has Roots, so the plan cannot be built
        baker.BiomeIDs = codes.Select(c => c.Replace('R', 'T')).ToArray();
        try { Game.Island(6, Plan); }
        finally { baker.BiomeIDs = codes; }
        Assert.False(RunDirector.Active);
        Assert.Contains("no island has Roots", RoundTable.Error);
        Assert.Contains("the run could not be set up", Game.Log);
        var map = MapHandler.Instance;
        Assert.Equal(Biome.BiomeType.Tropics, map.segments[1]._biome);
        Assert.True(map.segments[0]._segmentParent.activeInHierarchy);
        Assert.Equal(0f, map.segments[1]._segmentParent.transform.parent.position.y);
    }
}
