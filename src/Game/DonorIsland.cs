/*
 * Loads one island level additively as a donor under DonorGuard and can copy objects out of it.
 * Load waits for the game's bundles, registers the scene name, hands the guard a callback and
 * clears the content singletons before loading. The guard's scene-loaded prefix restores them and
 * calls OnLoaded, which finds the map and light and turns every root off. Copy instantiates an
 * object with fresh scene view IDs, and Unload removes the scene and then its donor name.
 */
using System.Collections;
using System.Diagnostics;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace BiomePicker.Game;

/// An island scene loaded additively as a source of parts to copy. None of its objects run.
internal sealed class DonorIsland
{
    public int Level;
    public string SceneName;
    public Scene Scene;
    public MapHandler Map;
    public LightVolume Light;
    public double BundleSeconds;
    public double LoadSeconds;
    public long WorkingSetBefore;
    public long WorkingSetAfter;
    public int RootCount;
    public string Error;

    public bool Ok => Error is null && Map != null;

    /// <summary>
    /// `done` is called exactly once, either right after a failed load start or after the load
    /// finishes.
    /// </summary>
    public static IEnumerator Load(Harmony harmony, int level, System.Action<DonorIsland> done)
    {
        var island = new DonorIsland
        {
            Level = level,
            SceneName = SingletonAsset<MapBaker>.Instance.GetLevel(level),
        };
        DonorGuard.EnsurePatched(harmony);
        DonorGuard.Skipped.Clear();
        island.WorkingSetBefore = Process.GetCurrentProcess().WorkingSet64;
        var watch = Stopwatch.StartNew();
        // The game's own bundle loading first.
        var bundles = GameHandler.GetService<MapBundleService>()?.LoadBundlesNearestIndex(level);
        while (bundles is { Loading: true }) yield return null;
        island.BundleSeconds = watch.Elapsed.TotalSeconds;
        watch.Restart();
        DonorGuard.Add(island.SceneName);
        DonorGuard.Loaded = scene => island.OnLoaded(scene);
        // The content singletons stay empty while the donor loads; the scene loaded hook restores them.
        DonorGuard.FreeSingletons();
        AsyncOperation load;
        try { load = SceneManager.LoadSceneAsync(island.SceneName, LoadSceneMode.Additive); }
        catch (System.Exception e) { load = null; island.Error = e.Message; }
        // On a failed start the singletons are put back and the donor name removed, since the
        // guard's loaded hook will not run.
        if (load is null)
        {
            island.Error ??= "LoadSceneAsync returned null";
            DonorGuard.RestoreSingletons();
            DonorGuard.Remove(island.SceneName);
            done(island);
            yield break;
        }
        // Unity reports load progress up to 0.9 until activation, so dividing by 0.9 maps it to
        // 0–1; for example, 0.45 is reported as 0.5.
        while (!load.isDone) { LoadProgress.Report(load.progress / 0.9f); yield return null; }
        DonorGuard.Loaded = null;
        island.LoadSeconds = watch.Elapsed.TotalSeconds;
        island.WorkingSetAfter = Process.GetCurrentProcess().WorkingSet64;
        // Map is still null here when OnLoaded did not run or found no MapHandler.
        if (island.Map == null && island.Error is null) island.Error = "no MapHandler in " + island.SceneName;
        done(island);
    }

    /// <summary>
    /// Each of Map and Light is taken from the first root, in scene order, that contains one.
    /// </summary>
    private void OnLoaded(Scene scene)
    {
        Scene = scene;
        var roots = scene.GetRootGameObjects();
        RootCount = roots.Length;
        foreach (var root in roots)
        {
            if (Map == null) Map = root.GetComponentInChildren<MapHandler>(true);
            if (Light == null) Light = root.GetComponentInChildren<LightVolume>(true);
            // Roots are turned off so nothing in the donor runs.
            root.SetActive(false);
        }
    }

    /// A copy of `source` at its place, named like it, with every scene view given a fresh ID from `ids`.
    public GameObject Copy(GameObject source, ViewIds ids)
    {
        var t = source.transform;
        var position = t.position;
        var rotation = t.rotation;
        var scale = t.lossyScale;
        // With the source inactive, Instantiate makes an inactive copy, so the copy's Awake and
        // OnEnable do not run now; the source is left inactive. The copy has no parent, so its
        // local scale is set to the source's world scale.
        source.SetActive(false);
        var copy = UnityEngine.Object.Instantiate(source);
        copy.name = source.name;
        copy.transform.SetPositionAndRotation(position, rotation);
        copy.transform.localScale = scale;
        foreach (var view in copy.GetComponentsInChildren<PhotonView>(true))
        {
            // Views without a scene view ID, or created at runtime, keep their IDs.
            if (view.sceneViewId == 0 || view.isRuntimeInstantiated) continue;
            var id = ids.Next();
            view.sceneViewId = id;
            view.ViewID = id;
            view.FindObservables(includeInactive: false);
        }
        return copy;
    }

    public IEnumerator Unload()
    {
        if (!Scene.IsValid()) yield break;
        var op = SceneManager.UnloadSceneAsync(Scene);
        while (op is not null && !op.isDone) yield return null;
        // The name stays registered until the unload finishes, so the guard still blocks the
        // game's unload handling for it.
        DonorGuard.Remove(SceneName);
    }
}
