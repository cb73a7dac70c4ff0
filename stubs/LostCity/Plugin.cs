// Stand-in for the Lost City plug-in (Syrara.LostCity): its BepInEx entry point, which names a
// plug-in it conflicts with and wires its scene hook, warp and fog pace.
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using LostCity.Game;
using UnityEngine.SceneManagement;

namespace LostCity
{
    [BepInPlugin("Syrara.LostCity", "Lost City", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static string ConflictingPlugin;
        internal static ManualLogSource Log;
        internal static ConfigEntry<int> Floors;

        private void Awake()
        {
            Log = Logger;
            Floors = Config.Bind("City", "Floors", 3, "Floors of a new city (the host's value counts in a lobby).");
            // Lost City cannot share an island with BiomePicker's runs.
            if (Chainloader.PluginInfos.TryGetValue("Syrara.BiomePicker", out var other))
                ConflictingPlugin = other.Metadata.Name;
            SceneManager.sceneLoaded += CityRuntime.OnSceneLoaded;
            gameObject.AddComponent<HostWarp>();
            gameObject.AddComponent<FogPace>();
            Log.LogInfo("Lost City loaded" + (ConflictingPlugin != null ? $" (conflicts with {ConflictingPlugin})" : ""));
        }
    }
}
