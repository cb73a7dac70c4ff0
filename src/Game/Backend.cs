using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BiomePicker.Game;


/// <summary>
/// Lost City as a round of a run: one of its part scenes is taken over on today's slot and played
/// as a part of this run. Its conflict flag is swapped for a stand-in around the scene load, so its
/// "is off" notice about this mod stays off the screen, its warp between floors stands down during
/// a run, and its fog ring only moves while the city round is being played.
/// </summary>
sealed class LostCityBiome : ICustomBiome
{
    public LostCityBiome(Harmony harmony)
    {
        // Without Lost City loaded (or with no live instance) every entry point stays null, so
        // Available is false and no patch is applied.
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("Syrara.LostCity", out var info)
            || info.Instance == null)
        {
            return;
        }

        // All of Lost City's types are looked up by name in its own assembly; any that is not
        // found leaves its member null instead of throwing.
        var plugin = info.Instance.GetType().Assembly;
        _runtime = plugin.GetType("LostCity.Game.CityRuntime");
        var rules = plugin.GetType("LostCity.Game.SessionRules");
        _takeOver = AccessTools.Method(_runtime, "TakeOver");
        _forNewCity = AccessTools.Method(rules, "ForNewCity");
        _seedFor = AccessTools.Method(plugin.GetType("LostCity.Game.Seeds"), "ForScene");
        _afterInit = AccessTools.Method(_runtime, "AfterInitializeMap");
        _setCurrent = AccessTools.PropertySetter(_runtime, "Current");
        _conflict = AccessTools.Field(plugin.GetType("LostCity.Plugin"), "ConflictingPlugin");

        var fogPace = plugin.GetType("LostCity.Game.FogPace");
        _fogHandler = AccessTools.Field(fogPace, "_handler");
        _fogBase = AccessTools.Field(fogPace, "_baseSpeed");

        var notice = AccessTools.Method(plugin.GetType("LostCity.Game.Handshake"), "Notice");
        if (_conflict != null && notice != null)
        {
            harmony.Patch(notice, prefix: new HarmonyMethod(typeof(LostCityBiome), nameof(NoNoticeAboutUs)));
        }

        if (_conflict != null)
        {
            var loaded = AccessTools.Method(_runtime, "OnSceneLoaded");
            harmony.Patch(
                loaded,
                prefix: new HarmonyMethod(typeof(LostCityBiome), nameof(BeforeSceneLoaded)),
                postfix: new HarmonyMethod(typeof(LostCityBiome), nameof(AfterSceneLoaded)));
        }

        var warp = AccessTools.Method(plugin.GetType("LostCity.Game.HostWarp"), "Update");
        if (warp != null)
        {
            harmony.Patch(warp, prefix: new HarmonyMethod(typeof(LostCityBiome), nameof(NoWarpInRuns)));
        }

        // The fog patch needs both the handler and its base speed; without either the ring is left
        // to Lost City.
        if (_fogHandler != null && _fogBase != null)
        {
            var fogUpdate = AccessTools.Method(fogPace, "Update");
            harmony.Patch(fogUpdate, prefix: new HarmonyMethod(typeof(LostCityBiome), nameof(FogOnlyInTheCity)));
        }
    }

    private const string StandIn = "BiomePicker";

    private static System.Type _runtime;
    private static MethodInfo _takeOver, _forNewCity, _seedFor, _afterInit;
    private static MethodInfo _setCurrent;
    private static FieldInfo _conflict, _fogHandler, _fogBase;
    /// <summary>
    /// The _saved and _swapped fields are static, so only one scene load at a time can hold a swap.
    /// </summary>
    private static string _saved;           // the real conflict, held while a city opens
    private static bool _swapped;

    public string Id => "lostcity";
    public string Name => "Lost City";
    public string Title => "LOST CITY";

    /// <summary>Real once Lost City is loaded and all of its entry points were found.</summary>
    public bool Available =>
        _takeOver != null && _forNewCity != null && _seedFor != null && _afterInit != null
        && _setCurrent != null;

    /// <summary>
    /// Copies today's slot, points the slot at the copy while Lost City takes over the scene with its
    /// own rules and seed, then puts the slot back and parks the city under the copy, switched off.
    /// </summary>
    public IEnumerator Build(CustomStage st)
    {
        VariantPart source = st.Today;
        MapHandler map = st.Map;

        // The copy is shifted by the stage offset before the relative paths are resolved, so
        // parent and campfire come out already at the stage's position.
        GameObject unit = st.CopyToday(source.Unit);
        unit.transform.position += st.Offset;
        GameObject parent = Variants.Find(unit, Variants.Relative(source.Unit.transform, source.Parent.transform));
        GameObject campfire = Variants.Find(unit, Variants.Relative(source.Unit.transform, source.Campfire.transform));
        if (parent == null || campfire == null)
        {
            throw new System.InvalidOperationException("Lost City: the copy of today's slot misses its parts");
        }

        // Lost City reads today's slot from the map, so the slot is pointed at the copy's parts
        // for the takeover and restored in the finally block.
        var today = map.segments[st.Slot];
        var savedParent = today._segmentParent;
        var savedCampfire = today._segmentCampfire;
        var savedProfile = today._dayNightProfile;
        var savedBiome = today._biome;
        var savedFlag = today.hasVariant;
        parent.SetActive(true);
        campfire.SetActive(true);
        unit.SetActive(true);
        // Transforms are synced so physics queries made during the takeover see the copy at its
        // new position.
        Physics.SyncTransforms();

        object city;
        System.IDisposable shore = st.ShoreAtStart();
        try
        {
            today._segmentParent = parent;
            today._segmentCampfire = campfire;
            today._dayNightProfile = source.Sky;
            today._biome = source.Biome;
            // The flag is cleared so the slot reads as plain while the city takes it over; the
            // real value comes back in the finally block.
            today.hasVariant = false;

            var warnings = new object[1];
            // ForNewCity reports through an out argument, which arrives in warnings[0] after the
            // call.
            var plan = _forNewCity.Invoke(null, warnings);
            if (warnings[0] is string noticed)
            {
                Plugin.Log.LogWarning("Lost City: " + noticed);
            }

            if (plan == null)
            {
                // no rules in the lobby: the host runs without Lost City
                throw new System.InvalidOperationException("Lost City has no rules in this lobby (the host has no Lost City)");
            }
            // The seed depends on both the scene name and the plan, so every player in the same
            // lobby and scene gets the same city.
            ulong seed = (ulong)_seedFor.Invoke(null, new object[] { st.Scene.name, plan });
            city = _takeOver.Invoke(null, new object[] { st.Scene, map, seed, plan });
            _setCurrent.Invoke(null, new[] { city });
            _afterInit.Invoke(null, null);
        }
        finally
        {
            // This runs even when the takeover throws, so today's slot never stays pointed at the
            // copy.
            shore.Dispose();
            today._segmentParent = savedParent;
            today._segmentCampfire = savedCampfire;
            today._dayNightProfile = savedProfile;
            today._biome = savedBiome;
            today.hasVariant = savedFlag;
        }

        GameObject cityRoot = (GameObject)AccessTools.Field(city.GetType(), "Root").GetValue(city);

        // The city is kept under the copy with its world position, then switched off with it until
        // its round is entered.
        cityRoot.transform.SetParent(unit.transform, true);
        cityRoot.SetActive(false);
        campfire.SetActive(false);
        unit.SetActive(false);
        unit.name = "BiomePicker Lost City";
        st.Unit = unit;
        st.Content = cityRoot;
        st.EndCamp = campfire;
        yield break;
    }

    public void Enter(Round r)
    {
    }

    public void Leave(Round r)
    {
    }

    /// <summary>Lost City's warp between floors stands down while a run is active.</summary>
    private static bool NoWarpInRuns() => !RunDirector.Active;

    private static void BeforeSceneLoaded(Scene scene)
    {
        if (!PlanSync.WillRun(scene.name))
        {
            return;
        }

        // The real value is held so AfterSceneLoaded can put it back once Lost City's load handler
        // has run.
        _saved = (string)_conflict.GetValue(null);
        _conflict.SetValue(null, StandIn);
        _swapped = true;
    }

    /// <summary>Anything of Lost City's naming the stand-in while it is swapped in is about our run.</summary>
    private static bool NoNoticeAboutUs(string text)
    {
        // Returning true lets Lost City show every notice that is not about this mod, and every
        // notice outside a swap.
        if (!_swapped || text == null || !text.Contains(StandIn))
        {
            return true;
        }

        Plugin.Log.LogInfo("Lost City's \"is off\" notice kept off the screen: Lost City is a round of this run.");
        return false;
    }

    private static void AfterSceneLoaded()
    {
        if (!_swapped)
        {
            return;
        }

        _conflict.SetValue(null, _saved);
        _swapped = false;
    }

    /// <summary>During a run, the city's fog pace only runs in the city round; elsewhere the ring keeps its base speed.</summary>
    private static bool FogOnlyInTheCity(object __instance)
    {
        if (!RunDirector.Active)
        {
            return true;
        }

        var current = RunDirector.CurrentRound;
        // Inside the city round, Lost City's own fog pacing runs unchanged.
        if (current?.Id == "lostcity")
        {
            return true;
        }

        // put the ring back to its base speed
        if (_fogHandler.GetValue(__instance) is OrbFogHandler ring && ring != null)
        {
            // A base speed of zero or below is treated as unset, and the ring is left alone.
            float placed = (float)_fogBase.GetValue(__instance);
            if (placed > 0f && !Mathf.Approximately(ring.speed, placed))
            {
                ring.speed = placed;
            }
        }

        // Skipping the original stops Lost City from changing the ring's speed outside its round.
        return false;
    }
}


[HarmonyPatch]
static class PlanSync
{
    public const string RoomKey = "BiomePicker.plan";

    /// <summary>The host's own plan, with the dev override applied.</summary>
    public static RunPlan Local
    {
        get
        {
            var dev = Plugin.DevPlan?.Value;
            // A dev plan that is null or only whitespace falls back to the saved config plan.
            var text = !string.IsNullOrWhiteSpace(dev) ? dev : Plugin.Plan.Value;
            return RunPlan.Parse(text);
        }
    }

    /// <summary>Stores the plan in the config and publishes it to the lobby.</summary>
    public static void Save(RunPlan plan)
    {
        Plugin.Plan.Value = plan.Serialize();
        Publish(plan);
    }

    /// <summary>What the lobby will read; only the host in a room publishes.</summary>
    public static void Publish(RunPlan plan)
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
        {
            return;
        }

        PhotonNetwork.CurrentRoom.SetCustomProperties(
            new ExitGames.Client.Photon.Hashtable { [RoomKey] = plan.Serialize() });
    }

    /// <summary>The run's plan, as the lobby has it; null away from a room or when the lobby has none.</summary>
    public static RunPlan Room
    {
        get
        {
            if (!PhotonNetwork.InRoom)
            {
                return null;
            }

            return PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out var value)
                && value is string text
                    ? RunPlan.Parse(text)
                    : null;
        }
    }

    /// <summary>A level scene the mod will play its own way.</summary>
    public static bool WillRun(string scene)
    {
        // Guests only take over a level when the lobby already holds a plan; otherwise the game
        // loads its normal island for them.
        return (scene.StartsWith("Level_") || scene.Contains("Island"))
            && !RunSettings.isMiniRun
            && Plugin.ConflictingPlugin == null
            && Plugin.DevPlan?.Value != "off"
            && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || Room != null);
    }

    /// <summary>
    /// The plan the run is built on, or null to let the game load a normal island. The host uses its
    /// own knob and publishes it, a guest the lobby's copy, so the whole crew plays the same rounds.
    /// </summary>
    public static RunPlan ForIsland()
    {
        if (RunSettings.isMiniRun || Plugin.ConflictingPlugin != null || Plugin.DevPlan?.Value == "off")
        {
            return null;
        }

        // Offline play counts as host: the local plan is used and the publish is a no-op.
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
        {
            var plan = Local;
            Publish(plan);
            return plan;
        }

        return Room;
    }

    /// <summary>Publishes the host's plan before the island loads, so guests have it in time.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(AirportCheckInKiosk), "LoadIslandMaster")]
    private static void BeforeIslandLoad()
    {
        Publish(Local);
    }
}
