/*
 * Drives a loading bar from a list of weighted steps. Begin opens with the island step running and
 * a setup placeholder after it. BeginSetup drops that placeholder and starts timing the whole
 * setup, and callers then Add, Start, Report and End their own steps. Complete records the setup
 * time, marks every step done, hides the bar and writes the timings. Value and Label read the list
 * each frame, and measured seconds are blended into timings loaded lazily from a JSON file.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BiomePicker.Game;


/// <summary>
/// The loading bar: a list of steps, each weighted by how long it took last time (or a default),
/// with the measured times kept in the BepInEx cache for the next load.
/// </summary>
static class LoadProgress
{
    private sealed class Step
    {
        public string Key;
        public string Label;
        public float Expected;
        public bool Done;
        public Stopwatch Clock;
        /// <summary>
        /// A negative fraction means no report yet, so Value estimates progress from the step's
        /// clock instead.
        /// </summary>
        public float Fraction = -1f;
    }

    /// <summary>
    /// JsonUtility cannot serialize a dictionary, so the timings are stored as two parallel lists.
    /// </summary>
    [System.Serializable]
    private sealed class TimingsFile
    {
        public List<string> keys = new();
        public List<float> seconds = new();
    }

    private static readonly Dictionary<string, float> Defaults = new()
    {
        ["island"] = 10f,
        ["guard"] = 1.5f,
        ["donor"] = 4.8f,
        ["copy"] = 0.3f,
        ["camps"] = 0.4f,
        ["lostcity"] = 5.5f,
        ["sakura"] = 18f,
        ["finish"] = 1.3f,
        ["setup"] = 25f,
    };

    private static readonly List<Step> Steps = new();
    private static Dictionary<string, float> _timings;
    private static Step _current;
    private static Stopwatch _setup;

    public static bool Shown { get; private set; }

    private static string FilePath => Path.Combine(BepInEx.Paths.CachePath, "BiomePicker.timings.json");

    private static float Expect(string key)
    {
        if (_timings == null)
        {
            LoadTimings();
        }

        // A positive measured time wins over the default, and a key with neither weighs one
        // second.
        if (_timings.TryGetValue(key, out var measured) && measured > 0f)
        {
            return measured;
        }

        return Defaults.TryGetValue(key, out var guess) ? guess : 1f;
    }

    public static void Begin()
    {
        Steps.Clear();
        _current = null;
        _setup = null;
        Shown = true;
        Add("island", "Flying to the island");
        Start("island");
        Add("setup", "Setting up the run");
    }

    /// <summary>The setup's own steps replace its placeholder; the whole setup is still timed.</summary>
    public static void BeginSetup()
    {
        if (!Shown)
        {
            return;
        }

        // Only a placeholder that is not yet done is removed; the setup's duration is still
        // measured through _setup.
        Steps.RemoveAll(s => s.Key == "setup" && !s.Done);
        _setup = Stopwatch.StartNew();
    }

    public static void Add(string key, string label)
    {
        if (!Shown)
        {
            return;
        }

        Steps.Add(new Step { Key = key, Label = label, Expected = Expect(key) });
    }

    /// <summary>Starts the first waiting step with this key; every step before it counts as done.</summary>
    public static void Start(string key)
    {
        if (!Shown)
        {
            return;
        }

        // Requiring no clock means a started step is never restarted, and with duplicate keys the
        // next waiting one is taken.
        var step = Steps.FirstOrDefault(x => !x.Done && x.Key == key && x.Clock == null);
        if (step == null)
        {
            return;
        }

        // Skipped steps are marked done without recording a timing, so they keep their old
        // expectation.
        foreach (var before in Steps.TakeWhile(x => x != step))
        {
            Finish(before);
        }

        step.Clock = Stopwatch.StartNew();
        _current = step;
    }

    public static void Report(float fraction)
    {
        if (_current != null)
        {
            _current.Fraction = Mathf.Clamp01(fraction);
        }
    }

    public static void End(string key)
    {
        // Only a step that was started and is still open gets ended and has its time remembered.
        var step = Steps.FirstOrDefault(x => x.Key == key && x.Clock != null && !x.Done);
        if (step == null)
        {
            return;
        }

        Finish(step);
        Remember(step.Key, (float)step.Clock.Elapsed.TotalSeconds);
    }

    private static void Finish(Step step)
    {
        step.Done = true;
        if (_current == step)
        {
            _current = null;
        }
    }

    public static void Complete()
    {
        // The setup time is recorded only when BeginSetup ran during this load.
        if (_setup != null)
        {
            Remember("setup", (float)_setup.Elapsed.TotalSeconds);
        }

        _setup = null;
        foreach (var step in Steps)
        {
            step.Done = true;
        }

        _current = null;
        Shown = false;
        SaveTimings();
    }

    /// <summary>0..1 over all steps, each by its expected time; a running step without a report creeps up to 95 %.</summary>
    public static float Value
    {
        get
        {
            float total = Steps.Sum(s => s.Expected);
            float done = 0f;
            if (total <= 0f)
            {
                return 0f;
            }

            foreach (var step in Steps)
            {
                if (step.Done)
                {
                    done += step.Expected;
                }
                else if (step.Clock != null)
                {
                    // A running step expected at 4.8 s with no report adds 2.4 after 2.4 s (0.5 of
                    // 4.8), but never more than 0.95 of 4.8 however long it runs.
                    float part = step.Fraction >= 0f
                        ? step.Fraction
                        : Mathf.Min(0.95f, (float)step.Clock.Elapsed.TotalSeconds / step.Expected);
                    done += part * step.Expected;
                }
            }

            return Mathf.Clamp01(done / total);
        }
    }

    /// <summary>
    /// The bar shows the running step, else the first waiting one, else "Almost there".
    /// </summary>
    public static string Label => (_current ?? Steps.FirstOrDefault(s => !s.Done))?.Label ?? "Almost there";

    private static void Remember(string key, float seconds)
    {
        if (_timings == null)
        {
            LoadTimings();
        }

        // Near-zero durations are dropped so a skipped or instant step does not shrink its
        // expectation.
        if (seconds <= 0.01f)
        {
            return;
        }

        // the many short copies and camps settle slowly, the rest follows the last load closely
        float weight = key == "copy" || key == "camps" ? 0.3f : 0.6f;
        // With a stored 10 s, a new 6 s and weight 0.6, the result is 10 + (6 − 10) × 0.6 = 7.6 s.
        _timings[key] = _timings.TryGetValue(key, out var before) ? Mathf.Lerp(before, seconds, weight) : seconds;
    }

    private static void LoadTimings()
    {
        _timings = new Dictionary<string, float>();
        try
        {
            if (!File.Exists(FilePath))
            {
                return;
            }

            var file = JsonUtility.FromJson<TimingsFile>(File.ReadAllText(FilePath));
            // If the lists differ in length, only pairs present in both are read.
            for (int i = 0; i < Mathf.Min(file.keys.Count, file.seconds.Count); i++)
            {
                _timings[file.keys[i]] = file.seconds[i];
            }
        }
        catch (System.Exception ex)
        {
            // On a read error the timings stay as far as they were filled, and missing keys fall
            // back to the defaults.
            Plugin.Log.LogWarning("loading-bar timings unreadable: " + ex.Message);
        }
    }

    private static void SaveTimings()
    {
        if (_timings == null)
        {
            return;
        }

        try
        {
            var file = new TimingsFile();
            foreach (var pair in _timings)
            {
                file.keys.Add(pair.Key);
                file.seconds.Add(pair.Value);
            }

            // The cache folder is created first so that writing the file does not fail on a fresh
            // install.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonUtility.ToJson(file));
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning("loading-bar timings not saved: " + ex.Message);
        }
    }
}
