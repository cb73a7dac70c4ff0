using System.Collections;

namespace BiomePicker.Game;

/// <summary>
/// A biome another plug-in provides, played as a round of the run (CustomBiomes registers them).
/// </summary>
internal interface ICustomBiome
{
    /// <summary>The plan id, as in RunPlan.All.</summary>
    string Id { get; }
    string Name { get; }
    /// <summary>The arrival title of its round.</summary>
    string Title { get; }
    /// <summary>The providing plug-in is loaded and its entry points were found.</summary>
    bool Available { get; }
    /// <summary>Builds the round into the stage, leaving Unit, Content, EndCamp (and Sky) set.</summary>
    IEnumerator Build(CustomStage stage);
    void Enter(Round r);
    void Leave(Round r);
}
