// Stand-in for the game's core plumbing (Assembly-CSharp, Zorro.Core): singletons, services, run
// settings and ids, the few UI and camera hooks the plug-in reads.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zorro.Core
{
    // A scene singleton: the live instance is whichever one woke last.
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T _instance;
        public static T Instance => _instance;
        protected virtual void Awake() => _instance = (T)this;
        protected virtual void OnDestroy() { if (_instance == this) _instance = null; }
    }

    // An asset singleton: made on first use.
    public class SingletonAsset<T> : ScriptableObject where T : SingletonAsset<T>
    {
        private static T _instance;
        public static T Instance => _instance != null ? _instance : (_instance = ScriptableObject.CreateInstance<T>());
    }

    // A singleton kept across scenes, made on first use.
    public class RetrievableResourceSingleton<T> : MonoBehaviour where T : RetrievableResourceSingleton<T>
    {
        private static T _instance;
        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject(typeof(T).Name);
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<T>();
                }
                return _instance;
            }
        }
    }
}

public static class GameHandler
{
    private static readonly Dictionary<Type, object> Services = new();
    public static T GetService<T>() where T : class, new()
    {
        if (!Services.TryGetValue(typeof(T), out var s)) Services[typeof(T)] = s = new T();
        return (T)s;
    }
    public static bool IsInGameplayScene => SceneManager.GetActiveScene().name.StartsWith("Level_");
}

// Islands come in bundles of 32; a level's bundle must be loaded before its scene.
public class MapBundleService
{
    public class BundleLoad { public bool Loading; }
    public readonly HashSet<int> Loaded = new();
    public BundleLoad LoadBundlesNearestIndex(int level)
    {
        var b = level / 32;
        Loaded.Add(b);
        return new BundleLoad { Loading = false };
    }
}

public static class RunSettings
{
    public static bool isMiniRun;
    public static string GetSerializedRunSettings() => isMiniRun ? "mini" : "full";
    public static void Apply(string serialized) => isMiniRun = serialized == "mini";
}

public class RunManager : MonoBehaviour
{
    public static RunManager Instance { get; private set; }
    public Guid RunId = Guid.NewGuid();

    private void Awake()
    {
        Instance = this;
        if (Peak.Quicksave.ShouldUseSaveData && Guid.TryParse(Peak.Quicksave.SavedRunId, out var id)) RunId = id;
    }

    // A continued run jumps to its saved segment once the loading screen is gone.
    private System.Collections.IEnumerator Start()
    {
        while (LoadingScreenHandler.loading || !MapHandler.ExistsAndInitialized) yield return null;
        if (!Peak.Quicksave.ShouldUseSaveData) yield break;
        Peak.Quicksave.ShouldUseSaveData = false;
        if (Peak.Quicksave.SavedSegment > 0) MapHandler.JumpToSegment((Segment)Peak.Quicksave.SavedSegment);
    }
}

public static class LocalizedText
{
    public static string GetText(string key) => key?.ToUpperInvariant();
}

public class GameUtils : MonoBehaviour
{
    public static GameUtils instance;
    private void Awake() => instance = this;
}

// The camera follows the local scout.
public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    private void Awake() => instance = this;
    private void LateUpdate()
    {
        if (Character.localCharacter != null) transform.position = Character.localCharacter.Center + new Vector3(0f, 2f, -5f);
    }
}

public class EndScreen : MonoBehaviour { public bool isOpen; }

public class BoardingPass : MonoBehaviour { public TMPro.TextMeshProUGUI ascentTitle; }

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public BoardingPass boardingPass;
    public TMPro.TextMeshProUGUI heroText;
    public EndScreen endScreen;
    private void Awake() => instance = this;
}
