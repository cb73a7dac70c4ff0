// Stand-in for the Sakura Sanctuary plug-in (mirts.SakuraSanctuary): its BepInEx entry point,
// which wires its scene hook and warp.
using BepInEx;
using BepInEx.Logging;
using SakuraSanctuary.Game;
using UnityEngine.SceneManagement;

namespace SakuraSanctuary
{
    [BepInPlugin("mirts.SakuraSanctuary", "Sakura Sanctuary", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        // Set by a plug-in that takes the island over (BiomePicker sets it around its runs' loads).
        public static string ConflictingPlugin;
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            SceneManager.sceneLoaded += SanctuaryRuntime.OnSceneLoaded;
            gameObject.AddComponent<HostWarp>();
            Log.LogInfo("Sakura Sanctuary loaded");
        }
    }
}
