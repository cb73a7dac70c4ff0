// Stand-in for BepInEx 5's Paths (BepInEx.dll): the install's folders, under a game folder the host names.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string CachePath { get; private set; }

        // The host's start-up call: <dir>/BepInEx, its config and cache; a fresh LogOutput.log, as each launch starts one.
        public static void SetGameFolder(string dir)
        {
            BepInExRootPath = Path.Combine(Path.GetFullPath(dir), "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(CachePath);
            File.Delete(Path.Combine(BepInExRootPath, "LogOutput.log"));
        }
    }
}
