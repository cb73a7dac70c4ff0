using System.Linq;
using BiomePicker.Game;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BiomePicker.Tests;

public class CustomBiomeTests
{
    /// <summary>
    /// Reads the public static ConflictingPlugin field, by reflection, from the named plug-in type.
    /// </summary>
    private static object Conflict(string type) => AccessTools.Field(AccessTools.TypeByName(type), "ConflictingPlugin").GetValue(null);

    [Fact]
    public void LostCityIsARound()
    {
        Game.Island(2, "shore,lostcity,-tropics,-roots,-sakura,-alpine,mesa,-caldera,-kiln,-gloom,-citadel,peak");
        // Index 1 is the round right after shore, the first id in the list.
        var city = RoundTable.Rounds[1];
        Assert.Equal("lostcity", city.Id);
        Assert.Equal("BiomePicker Lost City", city.Unit.name);
        Assert.True(city.Content.transform.IsChildOf(city.Unit.transform));
        // its notice about this plug-in kept off the screen, and its own value back after the load
        Assert.Contains("Lost City's \"is off\" notice kept off the screen", Game.Log);
        // A null value here means the plug-in's scene hook raises no notice on later loads.
        Assert.Null(Conflict("LostCity.Plugin"));

        var fog = Zorro.Core.Singleton<OrbFogHandler>.Instance;
        // Saved so the test can check that the city round changes the fog speed and that the next
        // round restores it.
        float before = fog.speed;
        Game.Do("light");
        Assert.True(city.Content.activeInHierarchy);
        Assert.NotEqual(before, fog.speed);
        // its warp stands down in a run: a scout fallen below the city stays where it is
        var below = city.Content.transform.position + Vector3.down * 100f;
        // A point 100 m below the root is past FallBelow (30 m) and inside the 400 m footprint, so
        // HostWarp would act if it were running.
        Character.localCharacter.WarpPlayerRPC(below, false);
        var fallen = Character.localCharacter.Center;
        Game.Do("wait 1");
        Assert.Equal(fallen, Character.localCharacter.Center);
        // Puts the scout back at the city's end camp before the next round is lit.
        Character.localCharacter.WarpPlayerRPC(city.EndCamp.transform.position, false);
        // its fog ring keeps its base speed outside the city round
        Game.Do("light");
        Assert.Equal(2, RunDirector.Current);
        Assert.Equal(before, fog.speed);
    }

    [Fact]
    public void SakuraSanctuaryIsARound()
    {
        Game.Island(2, "shore,sakura,-tropics,-roots,-lostcity,-alpine,mesa,-caldera,-kiln,-gloom,-citadel,peak");
        var sanctuary = RoundTable.Rounds[1];
        Assert.Equal("SakuraSanctuary", sanctuary.Content.name);
        Assert.NotNull(sanctuary.Sky);
        Game.Do("light");
        Assert.Contains("the local player came in; 1 in the sanctuary", Game.Log);
        Game.Do("light");
        Assert.Contains("the local player left; 0 in the sanctuary", Game.Log);
    }

    [Fact]
    public void SakuraMeasuresFromTheEndOfTodaysPartOnItsSlot()
    {
        // Level_2 has Tropics on slot 1: the stage moves that unit while Sakura measures
        Game.Island(2, "shore,tropics,sakura,-roots,-lostcity,-alpine,mesa,-caldera,-kiln,-gloom,-citadel,peak");
        // Takes the last match, since the log may hold earlier measurements.
        var measured = Game.Log.Split('\n').Last(l => l.Contains("Sakura Sanctuary: measured"));
        // Measure gives the horizontal distance between the two campfires, and the rise as End's
        // height minus Start's.
        Assert.Contains("measured 350 m long, rises 250 m", measured);
    }

    [Fact]
    public void WithoutThePlugInsTheirBiomesDropOut()
    {
        var log = Game.RunHost("solo\nisland 2\nquit\n", "--without", "lostcity", "--without", "sakura");
        Assert.Contains("Custom biome Lost City: not installed", log);
        Assert.Contains("Custom biome Sakura Sanctuary: not installed", log);
        Assert.Contains("BiomePicker: 9 rounds: Shore > Tropics > Roots > Alpine > Mesa > Caldera > The Kiln > Gloom > Citadel", log);
    }
}
