// Stand-in for the Sakura Sanctuary plug-in (mirts.SakuraSanctuary): its BepInEx entry point,
// which names a plug-in it conflicts with and wires its scene hook and warp.
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using SakuraSanctuary.Game;
using UnityEngine.SceneManagement;

namespace SakuraSanctuary
{
    [BepInPlugin("mirts.SakuraSanctuary", "Sakura Sanctuary", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static string ConflictingPlugin;
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            if (Chainloader.PluginInfos.TryGetValue("Syrara.BiomePicker", out var other))
                ConflictingPlugin = other.Metadata.Name;
            SceneManager.sceneLoaded += SanctuaryRuntime.OnSceneLoaded;
            gameObject.AddComponent<HostWarp>();
            Log.LogInfo("Sakura Sanctuary loaded" + (ConflictingPlugin != null ? $" (conflicts with {ConflictingPlugin})" : ""));
        }
    }
}
