// Stand-in for the Lost City plug-in (Syrara.LostCity): its BepInEx entry point, which wires its scene hook, warp and fog pace.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using LostCity.Game;
using UnityEngine.SceneManagement;

namespace LostCity
{
    [BepInPlugin("Syrara.LostCity", "Lost City", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        // Set by a plug-in that takes the island over (BiomePicker sets it around its runs' loads).
        public static string ConflictingPlugin;
        internal static ManualLogSource Log;
        internal static ConfigEntry<int> Floors;

        private void Awake()
        {
            Log = Logger;
            Floors = Config.Bind("City", "Floors", 3, "Floors of a new city (the host's value counts in a lobby).");
            SceneManager.sceneLoaded += CityRuntime.OnSceneLoaded;
            gameObject.AddComponent<HostWarp>();
            gameObject.AddComponent<FogPace>();
            Log.LogInfo("Lost City loaded");
        }
    }
}
