/*
 * Xunit tests that drive a game session and check plug-in loading, the host's plan reaching the
 * room properties, a guest's island, and when PlanSync.WillRun holds. Shared static settings
 * changed here are restored in finally blocks so later tests start from defaults.
 */
using System.IO;
using BepInEx;
using BiomePicker.Game;
using Photon.Pun;
using UnityEngine.SceneManagement;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace BiomePicker.Tests;

public class LobbyTests
{
    [Fact]
    public void LoadsAsAPlugin()
    {
        // Game.Session is read only for its side effect, before the config file and log are
        // checked.
        _ = Game.Session;
        var cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "Syrara.BiomePicker.cfg"));
        Assert.Contains("[General]", cfg);
        Assert.Contains("Plan = ", cfg);
        Assert.False(File.Exists(Path.Combine(Paths.ConfigPath, "Syrara.BiomePicker.Dev.cfg")));
        Assert.Contains("Custom biome Lost City: available", Game.Log);
        Assert.Contains("Custom biome Sakura Sanctuary: available", Game.Log);
        Assert.Null(Plugin.ConflictingPlugin);
    }

    [Fact]
    public void TheHostsRoomHoldsThePlanBeforeTheIslandLoads()
    {
        Game.ToAirport();
        Plugin.Plan.Value = "shore,-roots,mesa,peak";
        object seen = null;
        void Loaded(Scene s, LoadSceneMode m)
        {
            // The room property is read as Level_2 loads, so the test sees what the room held at
            // that moment.
            if (s.name == "Level_2") PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(PlanSync.RoomKey, out seen);
        }
        SceneManager.sceneLoaded += Loaded;
        try { Game.Do("island 2"); }
        finally { SceneManager.sceneLoaded -= Loaded; Plugin.Plan.Value = ""; }
        // Only the prefix is checked, and the off entry -roots keeps its place in the serialized
        // plan.
        Assert.StartsWith("shore,-roots,mesa,", seen as string);
    }

    [Fact]
    public void AGuestBuildsTheRoomsPlanOrANormalIsland()
    {
        Game.ToTitle();
        Game.Do("guest 4 shore,alpine,peak 0");
        Assert.Equal("Level_4", SceneManager.GetActiveScene().name);
        Assert.StartsWith("shore,alpine,", RunDirector.Plan.Serialize());

        Game.ToTitle();
        // An empty property table gives the guest a room with no plan.
        GameStandIn.Guest(4, new Hashtable());
        Game.Do("wait 1");
        Assert.Equal("Level_4", SceneManager.GetActiveScene().name);
        Assert.Null(RunDirector.Plan);
        Assert.False(PlanSync.WillRun("Level_4"));
    }

    [Fact]
    public void WillRunOnlyOnAnIslandWithoutAConflictOrOff()
    {
        Game.ToAirport();
        Assert.True(PlanSync.WillRun("Level_4"));
        Assert.False(PlanSync.WillRun("Airport"));
        // A conflicting plug-in or a dev plan of "off" each disables the run on an island.
        Plugin.ConflictingPlugin = "AllBiomes";
        try { Assert.False(PlanSync.WillRun("Level_4")); Assert.Null(PlanSync.ForIsland()); }
        finally { Plugin.ConflictingPlugin = null; }
        Plugin.DevPlan.Value = "off";
        try { Assert.False(PlanSync.WillRun("Level_4")); Assert.Null(PlanSync.ForIsland()); }
        finally { Plugin.DevPlan.Value = ""; }
    }
}
