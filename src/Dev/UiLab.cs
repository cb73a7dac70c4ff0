using System.Collections;
using System.Text;
using BiomePicker.Game;
using BiomePicker.UI;
using TMPro;
using UnityEngine;

namespace BiomePicker.Dev;

/// <summary>
/// The "ui" lab, at the airport: the plug-in's own loading bar (its steps, percent and fade-out)
/// and the fade curtain of the campfire switch, each driven as a load and a switch drive them.
/// </summary>
internal static class UiLab
{
    public static IEnumerator Run(AutoTestDriver t)
    {
        var sb = new StringBuilder();
        int problems = 0;
        void Note(string s)
        {
            t.Note(s);
            sb.AppendLine(s);
        }
        void Check(bool ok, string what)
        {
            Note((ok ? "  ok   " : "  FAIL ") + what);
            if (!ok) problems++;
        }

        // The bar as an island load shows it: the flight first, then a setup step with its share.
        LoadProgress.Begin();
        LoadBar.Show();
        var bar = Object.FindFirstObjectByType<LoadBar>();
        var label = bar != null ? bar.GetComponentInChildren<TextMeshProUGUI>(true) : null;
        var group = bar != null ? bar.GetComponent<CanvasGroup>() : null;
        Check(bar != null && label != null && group != null, "the loading bar is built");
        if (bar == null || label == null || group == null) { Finish(); yield break; }
        yield return new WaitForSecondsRealtime(0.5f);
        Check(label.text.StartsWith("Flying to the island") && label.text.EndsWith("%") && group.alpha == 1f,
              $"the bar shows the flight: \"{label.text}\", alpha {group.alpha:F2}");

        LoadProgress.Add("ui", "Checking the bar");
        LoadProgress.Start("ui");
        LoadProgress.Report(0.5f);
        float before = LoadProgress.Value;
        yield return new WaitForSecondsRealtime(1f);
        Check(label.text.StartsWith("Checking the bar") && before > 0f && before < 1f,
              $"a setup step takes over: \"{label.text}\", progress {before:P0}");

        // Done: the bar fills and fades out.
        LoadProgress.Complete();
        yield return new WaitForSecondsRealtime(2f);
        Check(group.alpha == 0f && !bar.enabled, $"the bar fades out when the load is done: alpha {group.alpha:F2}, updating {bar.enabled}");

        // The curtain: black, then back, and cleared at once.
        yield return Fade.To(1f, 0.5f);
        var curtain = Object.FindFirstObjectByType<Fade>()?.GetComponent<CanvasGroup>();
        Check(curtain != null && curtain.alpha == 1f && !curtain.blocksRaycasts, $"the curtain goes black: alpha {curtain?.alpha:F2}");
        yield return Fade.To(0f, 0.5f);
        Check(curtain != null && curtain.alpha == 0f, $"the curtain lifts: alpha {curtain?.alpha:F2}");
        yield return Fade.To(0.6f, 0.2f);
        Fade.Clear();
        Check(curtain != null && curtain.alpha == 0f, $"the curtain clears at once: alpha {curtain?.alpha:F2}");
        Finish();

        void Finish()
        {
            Note($"== {problems} problem(s)");
            MapDump.Write("ui_report.txt", sb.ToString());
        }
    }
}
