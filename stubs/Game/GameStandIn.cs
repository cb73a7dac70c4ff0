// The stand-in game's entry point for the host (no counterpart in the game): registers the title,
// the airport and the islands, and plays the player's part (menu clicks, boarding, lighting a
// campfire, saving, continuing, joining as a guest) and reports the game's state.
using System.Linq;
using System.Text;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Hashtable = ExitGames.Client.Photon.Hashtable;

public static class GameStandIn
{
    public static void Register()
    {
        Engine.RegisterScene("Title", _ => new GameObject("MainMenu").AddComponent<MainMenu>());
        Engine.RegisterScene("Airport", _ =>
        {
            var floor = new GameObject("AirportFloor");
            floor.transform.position = new Vector3(0f, -5f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(100f, 10f, 100f);
            new GameObject("GameUtils").AddComponent<GameUtils>();
            var kiosk = new GameObject("AirportCheckInKiosk");
            kiosk.transform.position = new Vector3(0f, 0f, 20f);
            kiosk.AddComponent<PhotonView>().sceneViewId = 1;
            kiosk.AddComponent<AirportCheckInKiosk>();
            IslandBuilder.Common(new Vector3(0f, 1f, 0f));
        });
        var baker = SingletonAsset<MapBaker>.Instance;
        for (int i = 0; i < baker.ScenePaths.Length; i++)
        {
            int level = i;
            Engine.RegisterScene(baker.GetLevel(level), _ => IslandBuilder.Build(level));
        }
    }

    // Host commands, each as a player does it.
    public static void ToTitle() => SceneManager.LoadScene("Title");

    public static bool PlaySolo()
    {
        var menu = Object.FindFirstObjectByType<MainMenu>();
        if (menu == null) return false;
        menu.PlaySoloClicked();
        return true;
    }

    public static bool Board(int level)
    {
        var kiosk = Object.FindFirstObjectByType<AirportCheckInKiosk>();
        if (kiosk == null) return false;
        kiosk.photonView.RPC("BeginIslandLoadRPC", RpcTarget.All, "Level_" + level, 0, RunSettings.GetSerializedRunSettings());
        return true;
    }

    // The scout goes to the nearest campfire not yet lit, spends a second of play there (frames run
    // here, so call it between frames) and lights it.
    public static Campfire LightNearest()
    {
        var me = Character.localCharacter;
        if (me == null) return null;
        var fire = Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None)
            .Where(c => c.state == Campfire.FireState.Off && c.gameObject.activeInHierarchy)
            .OrderBy(c => Vector3.Distance(c.transform.position, me.Center)).FirstOrDefault();
        if (fire == null) return null;
        me.WarpPlayerRPC(fire.transform.position - fire.transform.forward * 3f + Vector3.up * 1.5f, false);
        for (float t = 0f; t < 1f; t += Engine.Step) Engine.Frame();
        if (fire != null && me != null) fire.Interact_CastFinished(me);
        return fire;
    }

    public static void Save() => Peak.Quicksave.SaveNow();

    // Back to the title, then Continue there.
    public static void Continue()
    {
        void Loaded(Scene s, LoadSceneMode m)
        {
            if (s.name != "Title") return;
            SceneManager.sceneLoaded -= Loaded;
            Object.FindFirstObjectByType<MainMenu>()?.ContinueClicked();
        }
        SceneManager.sceneLoaded += Loaded;
        ToTitle();
    }

    // A guest in another host's room (holding `roomProperties`), following the host to Level_N.
    public static void Guest(int level, Hashtable roomProperties)
    {
        PhotonNetwork.JoinAsGuest(roomProperties);
        var h = LoadingScreenHandler.Instance;
        h.Load(LoadingScreen.LoadingScreenType.Plane, null, h.LoadSceneProcess("Level_" + level, true, true, 0f));
    }

    public static string Status()
    {
        var sb = new StringBuilder();
        sb.Append("scene ").Append(SceneManager.GetActiveScene().name).Append(LoadingScreenHandler.loading ? " (loading)" : "");
        var mh = MapHandler.Instance;
        if (mh != null)
        {
            sb.Append("; segment ").Append(MapHandler.CurrentSegmentNumber);
            var mp = Singleton<MountainProgressHandler>.Instance;
            if (mp != null)
                sb.Append("; titles ").Append(string.Join(" > ", mp.progressPoints.Select(p => p.localizedTitle + (p.Reached ? "*" : ""))))
                  .Append("; shown ").Append(string.Join(", ", mp.shownTitles));
            // the parts switched on: every unit's segment objects and whatever the map's segments hold
            var parts = mh.GetComponentsInChildren<Biome>(true).SelectMany(b => b.transform.Cast<Transform>())
                .Where(t => t.name.EndsWith("_Segment")).Select(t => t.gameObject)
                .Concat(mh.segments.Select(s => s._segmentParent)).Where(g => g != null && g.activeInHierarchy).Distinct();
            sb.Append("; active ").Append(string.Join(", ", parts.Select(g => g.name)));
        }
        var me = Character.localCharacter;
        if (me != null) sb.Append("; scout at ").Append(me.Center.ToString("F1"));
        var amb = Object.FindFirstObjectByType<AmbienceAudio>();
        if (amb != null && amb.played.Count > 0) sb.Append("; stingers ").Append(string.Join(", ", amb.played));
        return sb.ToString();
    }
}
