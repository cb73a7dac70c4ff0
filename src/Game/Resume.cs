using System.IO;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace BiomePicker.Game;


[HarmonyPatch]
static class Resume
{
    [System.Serializable]
    private sealed class Save
    {
        public string runId;
        public string scene;
        public string plan;
        public int round;
    }

    private static string FilePath => Path.Combine(Application.persistentDataPath, "biomepicker.quicksave.json");

    /// <summary>The round a continue resumes at; 0 for none.</summary>
    public static int PendingRound { get; private set; }

    /// <summary>
    /// The saved plan when quicksave continues the same run in the same scene this file belongs to;
    /// otherwise null, and the run gets a fresh plan.
    /// </summary>
    public static RunPlan ForContinue(string scene)
    {
        PendingRound = 0;

        if (!Peak.Quicksave.ShouldUseSaveData || !File.Exists(FilePath))
        {
            return null;
        }

        try
        {
            var save = JsonUtility.FromJson<Save>(File.ReadAllText(FilePath));
            // A save from another scene or another run id is ignored, so an old file cannot replay
            // a plan on a fresh run.
            if (save == null || save.scene != scene || save.runId != Peak.Quicksave.SavedRunId)
            {
                return null;
            }

            PendingRound = save.round;
            Plugin.Log.LogInfo($"BiomePicker: continuing run {save.runId} at round {save.round} ({save.plan})");
            return RunPlan.Parse(save.plan);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning("BiomePicker save unreadable: " + ex.Message);
            return null;
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Peak.Quicksave), nameof(Peak.Quicksave.SaveNow))]
    private static void AfterSave()
    {
        if (!RunDirector.Active || RunManager.Instance == null)
        {
            return;
        }

        try
        {
            var save = new Save
            {
                runId = RunManager.Instance.RunId.ToString(),
                scene = MapHandler.Instance.gameObject.scene.name,
                plan = RunDirector.Plan?.Serialize(),
                round = RunDirector.Current,
            };
            File.WriteAllText(FilePath, JsonUtility.ToJson(save));
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning("BiomePicker save failed: " + ex.Message);
        }
    }

    /// <summary>
    /// On a continue, the host goes straight to the saved round instead of the game's own segment jump.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MapHandler), nameof(MapHandler.JumpToSegment))]
    private static bool BeforeJump(Segment segment)
    {
        if (PendingRound <= 0 || !RunDirector.Active || !PhotonNetwork.IsMasterClient)
        {
            return true;
        }

        // The saved round is clamped to the last round in the table, in case there are fewer
        // rounds now.
        var round = Mathf.Min(PendingRound, RoundTable.Rounds.Count - 1);
        // It is cleared first so a second jump goes through the game's normal path.
        PendingRound = 0;
        RunDirector.ContinueAt(round);
        return false;
    }
}
