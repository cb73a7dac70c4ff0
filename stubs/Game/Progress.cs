// Stand-in for the game's run progress (Assembly-CSharp): MountainProgressHandler's titles, the
// quicksave, reconnect data, the guidebook and the scoutmaster's height checks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

public enum ACHIEVEMENTTYPE { None, BeachBadge, TropicsBadge, RootsBadge, AlpineBadge, MesaBadge, CalderaBadge, KilnBadge, GloomBadge, CitadelBadge, PeakBadge }

// The titles shown as a scout reaches each biome: one point per biome in the table; on waking,
// only those of this island's slots are kept, in slot order, the Peak last.
public class MountainProgressHandler : Singleton<MountainProgressHandler>
{
    [Serializable]
    public class ProgressPoint
    {
        public Transform transform;
        public string title;
        public AudioClip clip;
        public Biome.BiomeType biome;
        public ACHIEVEMENTTYPE achievement;
        public bool Reached;
        public string localizedTitle
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => LocalizedText.GetText(title);
        }
    }

    public ProgressPoint[] progressPoints = new ProgressPoint[0];
    public bool _isInitialized;
    public int maxProgressPointReached = -1;
    public readonly List<string> shownTitles = new();

    protected override void Awake() => base.Awake();
    private void Start() => InitProgressPoints();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitProgressPoints()
    {
        if (_isInitialized) return;
        var map = MapHandler.Instance;
        if (map == null) return;
        _isInitialized = true;
        var kept = new List<ProgressPoint>();
        for (int slot = 0; slot < 5 && slot < map.segments.Length; slot++)
        {
            var all = progressPoints.Where(p => p.biome == map.segments[slot]._biome).ToList();
            if (all.Count > 0) kept.Add(slot == 4 && all.Count > 1 ? all[1] : all[0]);
        }
        kept.AddRange(progressPoints.Where(p => p.biome == Biome.BiomeType.Peak).Take(1));
        progressPoints = kept.ToArray();
    }

    private void Update()
    {
        if (!_isInitialized) return;
        for (int i = maxProgressPointReached + 1; i < progressPoints.Length; i++)
        {
            var p = progressPoints[i];
            if (p.Reached || !CheckReached(p)) continue;
            p.Reached = true;
            maxProgressPointReached = i;
            shownTitles.Add(p.localizedTitle);
            Debug.Log("Progress: " + p.localizedTitle);
            break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckReached(ProgressPoint point)
    {
        var c = Character.localCharacter;
        if (c == null || c.data.dead || point.transform == null) return false;
        if (point == progressPoints[progressPoints.Length - 1]) return IsAtPeak(c.Center);
        return c.Center.z > point.transform.position.z;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAtPeak(Vector3 position)
    {
        var top = progressPoints.LastOrDefault(p => p.biome == Biome.BiomeType.Peak);
        return top?.transform != null && position.z > top.transform.position.z;
    }
}

// What a scout rejoins with; spawns high above the mountain's ceiling count as bad.
public class ReconnectData
{
    public Vector3 position;
    public bool dead;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ReconnectData CreateFromCharacter(Character character)
    {
        var d = new ReconnectData { position = character.Center, dead = character.data.dead };
        if (d.position.y > 1300f) d.dead = true;
        return d;
    }
}

public class Guidebook : MonoBehaviour
{
    public int validPages;
    private void Update()
    {
        validPages = 0;
        while (validPages < 8 && GuidebookPageValid(validPages)) validPages++;
    }

    // A page opens once a scout has climbed to its height (250 m a page).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GuidebookPageValid(int page)
    {
        var c = Character.localCharacter;
        return c != null && c.Center.y >= page * 250f;
    }
}

public class Scoutmaster : MonoBehaviour
{
    public float maxAggroHeight = 825f;
    public float attackHeightDelta = 100f;
    public Character target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LookForTarget()
    {
        var c = Character.localCharacter;
        target = c != null && c.Center.y < maxAggroHeight ? c : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VerifyTarget()
    {
        if (target != null && target.Center.y > maxAggroHeight) target = null;
    }

    private void Update() { LookForTarget(); VerifyTarget(); }
}

namespace Peak
{
    // The game's own quicksave: the run, its island and its segment.
    public static class Quicksave
    {
        [Serializable]
        private class Data { public string runId; public string scene; public int segment; }

        public static bool ShouldUseSaveData { get; set; }
        public static string SavedRunId { get; private set; }
        public static int SavedSegment { get; private set; }
        public static string SavedScene { get; private set; }
        private static string FilePath => Path.Combine(Application.persistentDataPath, "quicksave.json");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveNow()
        {
            if (RunManager.Instance == null || MapHandler.Instance == null) return;
            var d = new Data { runId = RunManager.Instance.RunId.ToString(), scene = SceneManager.GetActiveScene().name, segment = (int)MapHandler.CurrentSegmentNumber };
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonUtility.ToJson(d));
        }

        // Reads the save so the next island load continues it; false without one.
        public static bool Load()
        {
            if (!File.Exists(FilePath)) return false;
            var d = JsonUtility.FromJson<Data>(File.ReadAllText(FilePath));
            if (d == null || string.IsNullOrEmpty(d.scene)) return false;
            SavedRunId = d.runId;
            SavedScene = d.scene;
            SavedSegment = d.segment;
            ShouldUseSaveData = true;
            return true;
        }
    }
}
