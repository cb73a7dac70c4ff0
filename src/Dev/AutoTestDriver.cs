using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BiomePicker.Game;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace BiomePicker.Dev;

/// <summary>
/// Run this copy of the game hands-off (menu -> Airport -> an island) by
/// driving the game's own methods: MainMenu.PlaySoloClicked and the Airport
/// kiosk's island-load RPC, then run the lab named in the plugin's settings.
/// </summary>
public sealed class AutoTestDriver : MonoBehaviour
{
    /// <summary>Set when the run is left open for a playtest: no report is
    /// written and the game is not quit.</summary>
    private bool _stay;

    private void Start() => StartCoroutine(Run());

    internal void Note(string s)
    {
        Plugin.Log.LogInfo("[AutoTest] " + s);
        _report.AppendLine($"{Time.realtimeSinceStartup,7:F1}s  {s}");
    }

    internal IEnumerator WaitFor(Func<bool> cond, float timeout, string what)
    {
        var t0 = Time.realtimeSinceStartup;
        while (!cond())
        {
            if (Time.realtimeSinceStartup - t0 > timeout)
            {
                Note("TIMEOUT waiting for " + what);
                // The throw travels up through Safe, so a timeout aborts the remaining steps and
                // is not just logged.
                throw new TimeoutException(what);
            }
            yield return null;
        }
        Note($"ok: {what} ({Time.realtimeSinceStartup - t0:F1}s)");
    }

    private readonly StringBuilder _report = new();
    private static string Scene => SceneManager.GetActiveScene().name;

    private IEnumerator Run()
    {
        Directory.CreateDirectory(Plugin.OutputFolder);
        // Any exception in the lab ends the run with a logged FAILED line, but Finish still runs,
        // so the report is written and the game can still quit.
        yield return Safe(Body(), e => Note("FAILED: " + e));
        Finish();
    }

    /// <summary>
    /// Run an enumerator chain depth-first (StartCoroutine would silently drop a
    /// nested enumerator the outermost iterator yields), and hand any exception
    /// to the caller instead of letting it vanish in FinishCoroutine.
    /// </summary>
    internal static IEnumerator Safe(IEnumerator root, Action<Exception> onError)
    {
        // Keeps an explicit stack so a yielded IEnumerator is stepped inline while anything else,
        // such as a wait object, passes up to Unity.
        var stack = new Stack<IEnumerator>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var e = stack.Peek();
            bool next;
            try { next = e.MoveNext(); }
            catch (Exception ex) { onError(ex); yield break; }
            if (!next) { stack.Pop(); continue; }
            // Nested runs such as CampLab.Run and WaitFor take effect only because of this push.
            if (e.Current is IEnumerator sub) stack.Push(sub);
            else yield return e.Current;
        }
    }

    private IEnumerator Body()
    {
        Note($"start, scene {Scene}");

        // 1. Title screen.
        yield return WaitFor(() => Scene == "Title" &&
               FindFirstObjectByType<MainMenu>() != null && !LoadingScreenHandler.loading,
               120f, "main menu");
        // A further short settle after the menu is up before the click.
        yield return new WaitForSecondsRealtime(2f);

        // 2. Solo start.
        FindFirstObjectByType<MainMenu>().PlaySoloClicked();
        Note("solo clicked");

        // 3. The airport: wait until we are in a room with a character.
        yield return WaitFor(() => Scene == "Airport" &&
               PhotonNetwork.InRoom && Character.localCharacter != null &&
               !LoadingScreenHandler.loading && GameUtils.instance != null,
               120f, "airport");
        yield return new WaitForSecondsRealtime(2f);

        // Hold at the airport (no island ride).
        if (Plugin.AutoTestLab.Value == "airport")
        {
            Note("left at the airport for a playtest");
            _stay = true;
            yield break;
        }

        // Harness-only checks that do not need a loaded island.
        if (Plugin.AutoTestLab.Value == "ui")
        {
            yield return UiLab.Run(this);
            yield break;
        }

        // Head into an island. The kiosk's RPC is public and needs no interaction.
        var kiosk = FindFirstObjectByType<AirportCheckInKiosk>();
        // Without a kiosk no island can be loaded; throwing makes this a FAILED run and not a hang
        // in the next wait.
        if (kiosk == null) throw new InvalidOperationException("no kiosk");
        var island = "Level_" + Plugin.AutoTestLevel.Value;
        // Sent to all clients with the island's scene name; the 0 and the serialized run settings
        // are passed as the RPC expects them.
        kiosk.photonView.RPC("BeginIslandLoadRPC", RpcTarget.All, island, 0, RunSettings.GetSerializedRunSettings());
        Note("loading " + island);

        // 4. Wait for the island scene to come up with its map.
        yield return WaitFor(() => GameHandler.IsInGameplayScene && MapHandler.ExistsAndInitialized &&
               Character.localCharacter != null && !LoadingScreenHandler.loading,
               240f, "island");
        yield return new WaitForSecondsRealtime(3f);

        // The lab names below apply only after an island has loaded; "airport" and "ui" were
        // handled earlier. An unknown name is logged and the run finishes normally.
        switch (Plugin.AutoTestLab.Value)
        {
            case "chain": yield return ChainLab.Run(this, false, false, false, false); yield break;
            case "nadir": yield return ChainLab.Run(this, true, false, false, false); yield break;
            case "nadirdead": yield return ChainLab.Run(this, true, false, false, true); yield break;
            case "nadirquick": yield return ChainLab.Run(this, true, true, false, false); yield break;
            case "icon": yield return IconLab.Run(this); yield break;
            case "nadirkit": yield return ChainLab.Run(this, true, true, true, false); yield break;
            case "peak": yield return PeakLab.Run(this); yield break;
            case "survey": yield return SurveyLab.Run(this); yield break;
            case "camps": yield return CampLab.Run(this); yield break;
            case "donor": yield return DonorLab.Run(this); yield break;
            default:
                Note($"unknown lab '{Plugin.AutoTestLab.Value}'");
                yield break;
        }
    }

    private void Finish()
    {
        // Restore normal time.
        Time.timeScale = 1f;
        if (_stay) return;
        // A failure to write the report is only logged, so it cannot stop the quit that follows.
        try { File.WriteAllText(Path.Combine(Plugin.OutputFolder, "autotest.txt"), _report.ToString()); }
        catch (Exception e) { Plugin.Log.LogWarning("autotest report failed: " + e.Message); }
        if (Plugin.AutoTestQuit.Value)
        {
            Note("quitting");
            Application.Quit();
        }
    }
}
