// Stand-in for the game's menus and loading (Assembly-CSharp): the title's MainMenu, the airport's
// check-in kiosk and the loading screen that runs scene loads as its coroutine.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

public class LoadingScreen : MonoBehaviour
{
    public enum LoadingScreenType { Basic, Plane, Smoke }
}

public class LoadingScreenHandler : RetrievableResourceSingleton<LoadingScreenHandler>
{
    public static bool loading;

    public void Load(LoadingScreen.LoadingScreenType type, Action onLoaded, params IEnumerator[] processes)
    {
        loading = true;
        StartCoroutine(Run(onLoaded, processes));
    }

    public void LoadWithoutDisablingQueue(LoadingScreen.LoadingScreenType type, Action onLoaded, params IEnumerator[] processes)
        => Load(type, onLoaded, processes);

    private IEnumerator Run(Action onLoaded, IEnumerator[] processes)
    {
        try
        {
            foreach (var p in processes) yield return StartCoroutine(p);
        }
        finally { loading = false; }
        onLoaded?.Invoke();
    }

    // Loads a scene as the one open scene: its bundle first for an island, then the scene.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator LoadSceneProcess(string sceneName, bool networked, bool yieldForCharacterSpawn, float extraYieldTimeOnEnd)
    {
        var level = sceneName.StartsWith("Level_") && int.TryParse(sceneName.Substring(6), out var l) ? l : -1;
        if (level >= 0)
        {
            var bundles = GameHandler.GetService<MapBundleService>().LoadBundlesNearestIndex(level);
            while (bundles.Loading) yield return null;
        }
        var op = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Single);
        while (!op.isDone) yield return null;
        if (yieldForCharacterSpawn)
            while (Character.localCharacter == null) yield return null;
        if (extraYieldTimeOnEnd > 0f) yield return new WaitForSecondsRealtime(extraYieldTimeOnEnd);
    }
}

public class MainMenu : MonoBehaviour
{
    // Solo play: an offline room, then the airport.
    public void PlaySoloClicked()
    {
        PhotonNetwork.OfflineMode = true;
        PhotonNetwork.CreateRoom("solo");
        var h = LoadingScreenHandler.Instance;
        h.Load(LoadingScreen.LoadingScreenType.Basic, null, h.LoadSceneProcess("Airport", false, true, 0f));
    }

    // Continue: an offline room, and the saved island again; it jumps to the saved segment.
    public bool ContinueClicked()
    {
        if (!Peak.Quicksave.Load()) return false;
        PhotonNetwork.OfflineMode = true;
        PhotonNetwork.CreateRoom("solo");
        var h = LoadingScreenHandler.Instance;
        h.Load(LoadingScreen.LoadingScreenType.Plane, null, h.LoadSceneProcess(Peak.Quicksave.SavedScene, true, true, 0f));
        return true;
    }
}

public class AirportCheckInKiosk : MonoBehaviour
{
    public PhotonView photonView => GetComponent<PhotonView>();

    public void BeginIslandLoadRPC(string sceneName, int ascent, string serializedRunSettings)
    {
        RunSettings.Apply(serializedRunSettings);
        if (PhotonNetwork.IsMasterClient) LoadIslandMaster(sceneName, ascent);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadIslandMaster(string sceneName, int ascent)
    {
        var h = LoadingScreenHandler.Instance;
        h.Load(LoadingScreen.LoadingScreenType.Plane, null, h.LoadSceneProcess(sceneName, true, true, 0f));
    }
}
