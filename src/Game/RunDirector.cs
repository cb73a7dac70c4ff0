using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.LowLevel;
using UnityEngine.SceneManagement;

namespace BiomePicker.Game;

/// <summary>
/// The round sequencer: all rounds live in one climb, and the director swaps each round's
/// content in at the game's segment switches.
/// </summary>
[HarmonyPatch]
internal sealed class RunDirector : MonoBehaviour
{
    public static RunDirector Instance { get; private set; }

    /// <summary>Index of the round in play, counting every round including the shore.</summary>
    public static int Current { get; private set; }

    /// <summary>
    /// Both must hold: the round table can be built while no map exists yet, and a map exists in
    /// every unmodded run.
    /// </summary>
    public static bool Active => RoundTable.Ready && MapHandler.Instance != null;
    /// <summary>
    /// Null when the index is past the built rounds, for example index 5 of a four-round table.
    /// </summary>
    public static Round CurrentRound => Active && Current < RoundTable.Rounds.Count
        ? RoundTable.Rounds[Current] : null;
    public static RunPlan Plan { get; private set; }

    /// <summary>True while a run's rounds are being measured and built.</summary>
    public static bool SettingUp => _islandPending || RoundTable.Busy;

    /// <summary>
    /// Set before the setup coroutine starts and cleared only in its finally block, so SettingUp
    /// stays true for the whole build, even if the build throws.
    /// </summary>
    private static bool _islandPending;

    /// <summary>The run's campfire while the game progresses it, so the vanilla campfire patch
    /// can continue the modded route instead of opening unmodded segment 2.</summary>
    private static Campfire _lighting;

    public const string RoundKey = "BiomePicker.round";

    private void Awake()
    {
        Instance = this;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private static bool IsIsland(string scene) => scene.StartsWith("Level_") || scene.Contains("Island");

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Additive loads keep the run in place; only a full scene change resets it.
        if (mode != LoadSceneMode.Single)
            return;

        // Every single load starts from a clean slate, so no run depends on an earlier one.
        RoundTable.Clear();
        Current = 0;
        AdvancedFrom.Clear();
        UI.Fade.Clear();

        if (!IsIsland(scene.name))
            return;

        // A saved run being continued wins over the lobby's plan; when neither applies, the island
        // plays as an unmodded run.
        RunPlan plan = Resume.ForContinue(scene.name) ?? PlanSync.ForIsland();
        Plan = plan;
        if (plan == null)
        {
            Plugin.Log.LogInfo("No BiomePicker plan in this lobby: a normal run.");
            return;
        }
        _islandPending = true;
        LoadProgress.End("island");
        StartCoroutine(SetUpIsland(plan));
    }

    /// <summary>
    /// Measures and builds the whole run, then joins a client that arrived after its host.
    /// The loading screen is held over all of this by the coroutine patch below.
    /// </summary>
    private IEnumerator SetUpIsland(RunPlan plan)
    {
        try
        {
            // Real time is used so a paused or scaled game clock cannot stretch or cut the wait.
            float t0 = Time.realtimeSinceStartup;
            // Wait a bounded time for the map; without one there is nothing to build.
            while (MapHandler.Instance == null && Time.realtimeSinceStartup - t0 < 30f)
                yield return null;
            if (MapHandler.Instance == null)
                yield break;

            LightGrids.Reset();
            yield return RoundTable.Build(plan);

            // The donor guard is only needed while the rounds are built.
            LoadProgress.Start("finish");
            // One frame passes before unpatching so the last build step finishes while the guard
            // is still in place.
            yield return null;
            DonorGuard.Unpatch(Plugin.Harmony);
            LoadProgress.End("finish");

            // Joining clients land on the round where the run already is.
            if (RoundTable.Ready && PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoundKey, out object u)
                && u is int joinAt && joinAt > 0 && joinAt < RoundTable.Rounds.Count)
            {
                // The room value must be a whole round index above zero and inside the table; zero
                // is the shore, where a joiner already starts.
                JoinAt(joinAt);
            }

            if (RoundTable.Ready)
            {
                Plugin.Log.LogInfo($"BiomePicker: {RoundTable.Rounds.Count} rounds: "
                    + string.Join(" > ", RoundTable.Rounds.Select(r => r.Title)));
            }
        }
        finally
        {
            // Cleared here so a failed or aborted build never leaves the loading screen waiting.
            _islandPending = false;
            LoadProgress.Complete();
        }
    }

    /// <summary>
    /// Keeps an island load on its loading screen until the run's setup has finished; the
    /// progress bar shows only when a modded run is about to be set up.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(LoadingScreenHandler), "LoadSceneProcess")]
    private static void HoldLoadingScreen(string sceneName, ref IEnumerator __result)
    {
        if (!IsIsland(sceneName))
            return;
        // Only a run that will be set up shows the bar, but every island load is wrapped, so an
        // unmodded load also waits out a pending setup.
        if (PlanSync.WillRun(sceneName))
        {
            LoadProgress.Begin();
            UI.LoadBar.Show();
        }
        __result = WaitAfter(__result);
    }

    /// <summary>Runs as the game's own coroutine so the screen cannot leak to the next scene.</summary>
    private static IEnumerator WaitAfter(IEnumerator inner)
    {
        // The game's own loading runs in full first; the extra wait comes after it.
        yield return inner;
        float t0 = Time.realtimeSinceStartup;
        // Capped at 120 seconds, so a stuck setup cannot hold the screen forever.
        while ((_islandPending || RoundTable.Busy) && Time.realtimeSinceStartup - t0 < 120f)
            yield return null;
    }

    /// <summary>Remembers the campfire being lit while it advances the segment.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Campfire), "Light_Rpc")]
    private static void BeforeLight(Campfire __instance, bool updateSegment)
        => _lighting = updateSegment ? __instance : null;

    /// <summary>
    /// Cleared after every light, so a later light that does not advance the segment never sees a
    /// stale campfire.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Campfire), "Light_Rpc")]
    private static void AfterLight() => _lighting = null;

    /// <summary>
    /// The vanilla campfire patch: the segment advance a lit campfire makes continues the run's
    /// route, once per campfire; past the last round the game's own handling runs.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MapHandler), nameof(MapHandler.GoToNextSegment))]
    private static bool CampfireAdvance(MapHandler __instance)
    {
        if (!Active || _lighting == null)
            return true;
        // A campfire lit twice moves the run on once.
        if (AdvancedFrom.Contains(_lighting))
            return false;
        if (Current + 1 >= RoundTable.Rounds.Count)
            return true;
        AdvancedFrom.Add(_lighting);
        Round left = RoundTable.Rounds[Current];
        Round r = RoundTable.Rounds[++Current];
        left.Custom?.Leave(left);
        RoundTable.Install(r, true);
        Titles.Assign(r);
        // The game's own step opens currentSegment + 1: the round's slot, the same slot again too.
        SegmentIndex(__instance) = r.Slot - 1;
        Instance.StartCoroutine(Instance.Dissolve(r));
        return true;
    }

    private const float FadeSeconds = 0.5f;

    /// <summary>The switch dissolves through black instead of a hard cut.</summary>
    private IEnumerator Dissolve(Round r)
    {
        yield return UI.Fade.To(1f, FadeSeconds);
        yield return AfterAdvance(r);
        yield return UI.Fade.To(0f, FadeSeconds);
    }

    private IEnumerator AfterAdvance(Round r)
    {
        // The new round's geometry is live once its content object activates - wait for it.
        float t0 = Time.realtimeSinceStartup;
        // Content can be null; then no wait happens. The 60 second cap keeps a round that never
        // activates from blocking the switch.
        while (r.Content != null && !r.Content.activeInHierarchy && Time.realtimeSinceStartup - t0 < 60f)
            yield return null;
        // Grounding and lighting depend on the switched geometry being active, hence this order.
        RoundTable.AfterSwitch(r);

        LightGrids.Use(r.Light, r.Offset);
        BeginRound(r);

        // Likewise the end camp, before its statues are grounded.
        t0 = Time.realtimeSinceStartup;
        while (r.EndCamp != null && !r.EndCamp.activeInHierarchy && Time.realtimeSinceStartup - t0 < 60f)
            yield return null;
        // The statues are grounded only after the end camp is active, or the wait has run out.
        RoundTable.GroundEndStatues(r);
    }

    /// <summary>
    /// A client that joins mid-run never gets the host's switch RPCs, so it lands directly into
    /// the round the run is on.
    /// </summary>
    private static void JoinAt(int index)
    {
        Round r = RoundTable.Rounds[index];
        Current = index;
        RoundTable.Install(r, false);
        Titles.Assign(r);
        // An empty player set: the joiner lights no campfire for anyone on the way in.
        MapHandler.JumpToSegmentLogic((Segment)r.Slot, new HashSet<int>(), false, true);
        RoundTable.AfterSwitch(r);
        LightGrids.Use(r.Light, r.Offset);
        BeginRound(r);
        RoundTable.GroundEndStatues(r);
        Plugin.Log.LogInfo($"BiomePicker: joined at round {index} {r.Title}");
    }

    /// <summary>Peak diagnostics; no-op outside dev builds.</summary>
    internal static void LogPeaks(string when)
    {
        if (!Plugin.DevMode) return;
        var found = new List<string>();
        foreach (Round r in RoundTable.Rounds.Where(x => x.Slot == 4 && x.Content != null))
        {
            PeakHandler p = r.Content.GetComponentInChildren<PeakHandler>(true);
            found.Add($"{r.Id}#{r.Index}:{(p == null ? "GONE" : p.gameObject.activeInHierarchy ? "on" : "off")}");
        }
        PeakHandler inst = (PeakHandler)AccessTools.Field(typeof(Zorro.Core.Singleton<PeakHandler>),
            "_instance").GetValue(null);
        Plugin.Log.LogInfo($"[peaks] {when}: " + string.Join(" ", found)
            + $"; instance {(inst == null ? "none" : inst.transform.parent?.parent?.name + "/" + inst.name)}");
    }

    /// <summary>Fires once a round is to be played: shares the round with the room and resets
    /// the sky blends, the revive segment and the scout statue for it.</summary>
    private static void BeginRound(Round r)
    {
        LogPeaks("begin " + r.Id);
        // Only the master writes the round, so joiners read a single authoritative index.
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
            PhotonNetwork.CurrentRoom.SetCustomProperties(
                new ExitGames.Client.Photon.Hashtable { [RoundKey] = r.Index }, null, null);

        RoundTable.GroundAtStart(r);

        // The fake mountain backdrop shows unless the round turns it off.
        Shader.SetGlobalFloat("FakeMountainEnabled", r.FakeMountainOff ? 0f : 1f);

        DayNightManager dn = DayNightManager.instance;
        if (dn != null)
        {
            dn.specialDaySunBlend = 0f;
            dn.specialDaySkyBlend = 0f;
        }

        MapHandler mh = MapHandler.Instance;
        // Reset to the lowest int so the first revive in this round counts as a new segment.
        mh._lastRevivedSegment = int.MinValue;

        RespawnChest scout = MapHandler.BaseCampScoutStatue;
        if (scout != null)
            // A scout returns to the camp that reveals this round's biome: one segment back.
            scout.SegmentNumber = (Segment)Mathf.Max(0, r.Slot - 1);

        StackPatches.EnterRound(r);

        r.Custom?.Enter(r);
    }

    /// <summary>
    /// Lands a client directly in a round the run has already reached. Its own MapHandler never
    /// sees any of the earlier segment-logic switches, so the round is swapped and grounded the
    /// same way a live switch would have done.
    /// </summary>
    public static void ContinueAt(int index)
    {
        Round r = RoundTable.Rounds[index];
        Current = index;
        RoundTable.Install(r, false);
        Titles.Assign(r);
        // Every present player's actor number is passed, so all of them count as having reached
        // this segment.
        var lit = new HashSet<int>(PlayerHandler.GetAllPlayers()
            .Select(p => p.photonView.Owner.ActorNumber));
        MapHandler.JumpToSegmentLogic((Segment)r.Slot, lit, false, true);
        RoundTable.AfterSwitch(r);
        // The previous campfire is shown lit without replaying its reveal.
        MapHandler.PreviousCampfire?.LightWithoutReveal();
        LightGrids.Use(r.Light, r.Offset);
        BeginRound(r);
        RoundTable.GroundEndStatues(r);
        Plugin.Log.LogInfo($"BiomePicker: continued at round {index} {r.Title}");
    }

    private static readonly AccessTools.FieldRef<MapHandler, int> SegmentIndex =
        AccessTools.FieldRefAccess<MapHandler, int>("currentSegment");

    private static readonly HashSet<Campfire> AdvancedFrom = new();
}
