using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BiomePicker.Game;

/// <summary>
/// Sakura Sanctuary as a BiomePicker round: its own builder, driven by reflection, builds the
/// sanctuary into the round's own unit, which is switched within the climb.
///
/// While a run is active, Sakura's host warp is stopped, and during a modded island load
/// BiomePicker stands in as Sakura's conflicting plugin.
/// </summary>
internal sealed class SakuraBiome : ICustomBiome
{
    /// <summary>
    /// All null when the Sakura plugin is absent; Available then reports false.
    /// </summary>
    private static Type _stage;
    private static MethodInfo _measure, _build, _here;
    private static FieldInfo _conflict;
    private static string _saved;
    private static bool _swapped;

    public string Id => "sakura";
    public string Name => "Sakura Sanctuary";
    public string Title => "SAKURA";
    public bool Available => _stage != null && _measure != null && _build != null && _here != null;

    public SakuraBiome(Harmony harmony)
    {
        // A missing plugin, or one with no instance, leaves every hook unset and nothing patched.
        if (!Chainloader.PluginInfos.TryGetValue(RunPlan.SakuraGuid, out PluginInfo info) || info.Instance == null)
            return;
        Assembly a = info.Instance.GetType().Assembly;
        Type tfa = a.GetType("SakuraSanctuary.Game.SanctuaryTfa");
        Type runtime = a.GetType("SakuraSanctuary.Game.SanctuaryRuntime");
        _stage = a.GetType("SakuraSanctuary.Game.TfaStage");
        _measure = AccessTools.Method(tfa, "Measure");
        _build = AccessTools.Method(tfa, "Build");
        _here = AccessTools.Method(runtime, "TfaPlayersHere");
        _conflict = AccessTools.Field(a.GetType("SakuraSanctuary.Plugin"), "ConflictingPlugin");

        // Its own host jump would warp a player out of a climb that is still being played.
        MethodInfo warp = AccessTools.Method(a.GetType("SakuraSanctuary.Game.HostWarp"), "Update");
        if (warp != null)
            harmony.Patch(warp, prefix: new HarmonyMethod(typeof(SakuraBiome), nameof(NoWarpInRuns)));

        // Sakura's scene setup sees BiomePicker as a conflicting plugin during a modded load.
        if (_conflict != null)
            harmony.Patch(AccessTools.Method(runtime, "OnSceneLoaded"),
                prefix: new HarmonyMethod(typeof(SakuraBiome), nameof(BeforeSceneLoaded)),
                postfix: new HarmonyMethod(typeof(SakuraBiome), nameof(AfterSceneLoaded)));
    }

    /// <summary>
    /// Returning false skips Sakura's warp update for as long as a run is active.
    /// </summary>
    private static bool NoWarpInRuns() => !RunDirector.Active;

    // Only a load that sets up a modded run swaps the flag.
    private static void BeforeSceneLoaded(Scene scene)
    {
        if (!PlanSync.WillRun(scene.name)) return;
        // The previous value is kept so it can be restored after Sakura's scene setup.
        _saved = (string)_conflict.GetValue(null);
        _conflict.SetValue(null, "BiomePicker");
        _swapped = true;
    }

    private static void AfterSceneLoaded()
    {
        // Restores only a value this class swapped, so an unmodded load is left as it is.
        if (!_swapped) return;
        _conflict.SetValue(null, _saved);
        _swapped = false;
    }

    public IEnumerator Build(CustomStage st)
    {
        VariantPart track = st.Today;
        var holder = new GameObject("BiomePicker Sakura Sanctuary");
        // Parented while inactive, so nothing under the holder starts before it is assembled.
        holder.SetActive(false);
        holder.transform.SetParent(st.Home, false);

        GameObject end = st.CopyToday(track.Campfire);
        end.transform.SetParent(holder.transform, true);
        // The end camp is shifted by the stage offset to the round's place in the climb.
        end.transform.position += st.Offset;
        end.SetActive(true);

        holder.SetActive(true);
        // The transform changes are pushed to physics so the measuring step's physics queries see
        // the new positions.
        Physics.SyncTransforms();

        // The sky Sakura chooses while building is kept for the round.
        var chosen = new ChosenSky();
        object stage = Activator.CreateInstance(_stage);
        Set("Root", holder);
        Set("EndGroup", end);
        Set("VanillaTerrain", track.Parent);
        Set("Start", st.Start);
        Set("End", end.GetComponentInChildren<Campfire>(true));
        Set("Seed", st.Seed);
        Set("Sky", track.Sky);
        Set("SetSky", new Action<DayNightProfile>(p => chosen.Sky = p));
        Set("OwnWeather", true);
        // The measuring runs with the shore and this slot set as the current state; both scopes
        // end before the build.
        using (st.ShoreAtStart())
        using (st.SlotHere())
        {
            Set("Measured", (string)_measure.Invoke(null, new[] { stage }));
        }
        yield return (IEnumerator)_build.Invoke(null, new[] { stage });

        var world = holder.transform.Find("SakuraSanctuary");
        // Sakura's builder must leave its world under the holder with this exact name.
        if (world == null) throw new InvalidOperationException("Sakura Sanctuary built nothing");
        world.gameObject.SetActive(false);
        end.SetActive(false);
        // Everything is left inactive; the round is switched in later.
        holder.SetActive(false);

        st.Unit = holder;
        st.Content = world.gameObject;
        st.EndCamp = end;
        // Falls back to the track's sky when Sakura picked none.
        st.Sky = chosen.Sky != null ? chosen.Sky : track.Sky;

        void Set(string name, object value)
            => AccessTools.Field(_stage, name).SetValue(stage, value);
    }

    /// <summary>Sakura counts its players as present only while its round is played.</summary>
    public void Enter(Round r) => _here.Invoke(null, new object[] { true, true });
    /// <summary>
    /// The same arguments with false, used when the round is left.
    /// </summary>
    public void Leave(Round r) => _here.Invoke(null, new object[] { false, true });

    private sealed class ChosenSky
    {
        public DayNightProfile Sky;
    }
}
