using System.Linq;
using BepInEx.Bootstrap;
using BiomePicker.Game;
using Xunit;

namespace BiomePicker.Tests;

public class PlanTests
{
    [Fact]
    public void ThePlansRulesHold()
    {
        _ = Game.Session;
        var plan = RunPlan.Parse("peak,mesa,-tropics,bogus,mesa,kiln,-alpine,-shore");
        // order kept, "-id" off, unknown and repeated ids dropped, new biomes appended, shore first
        // and peak last, a pair adjacent where its earliest member stood and on as one
        Assert.Equal("shore,mesa,-tropics,caldera,kiln,-alpine,roots,lostcity,sakura,gloom,citadel,peak", plan.Serialize());
        Assert.Equal(10, plan.Units().Count);
        Assert.Equal(new[] { "shore", "mesa", "caldera", "kiln", "roots", "lostcity", "sakura", "gloom", "citadel", "peak" },
            plan.Played.Select(e => e.Id));

        plan.Move(3, -2);
        Assert.StartsWith("shore,caldera,kiln,mesa,", plan.Serialize());
        plan.Move(0, 1);
        plan.Move(1, -1);
        Assert.StartsWith("shore,caldera,kiln,mesa,", plan.Serialize());

        plan.Toggle("kiln");
        plan.Toggle("shore");
        Assert.StartsWith("shore,-caldera,-kiln,mesa,", plan.Serialize());
        Assert.Equal(plan.Serialize(), plan.Clone().Serialize());

        // an id whose plug-in is not installed is dropped, and not appended either
        var sakura = Chainloader.PluginInfos[RunPlan.SakuraGuid];
        Chainloader.PluginInfos.Remove(RunPlan.SakuraGuid);
        try { Assert.DoesNotContain("sakura", RunPlan.Parse("sakura,mesa").Order); }
        finally { Chainloader.PluginInfos[RunPlan.SakuraGuid] = sakura; }
    }
}
