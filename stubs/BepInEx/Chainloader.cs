// Stand-in for BepInEx 5's Chainloader (BepInEx.Bootstrap): finds the plug-ins of the assemblies the
// host hands it and loads them in dependency order, each on its own GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The host's entry point: every plug-in is filed in PluginInfos before the first one wakes.
        public static void Start(string gameFolder, IEnumerable<Assembly> pluginAssemblies)
        {
            Paths.SetGameFolder(gameFolder);
            var log = new ManualLogSource("BepInEx");
            // Unity's own log goes to BepInEx's log too, as in the game.
            var unityLog = new ManualLogSource("Unity Log");
            Application.logMessageReceived += (text, stack, type) =>
            {
                if (type == LogType.Log) unityLog.LogInfo(text);
                else if (type == LogType.Warning) unityLog.LogWarning(text);
                else unityLog.LogError(type == LogType.Exception ? text + "\n" + stack : text);
            };
            PluginInfos.Clear();
            var types = new Dictionary<string, Type>();
            foreach (var type in pluginAssemblies.SelectMany(TypesOf))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                if (PluginInfos.ContainsKey(meta.GUID)) { log.LogWarning($"Skipping [{meta.Name}]: GUID {meta.GUID} is already taken"); continue; }
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray() };
                types[meta.GUID] = type;
            }
            log.LogInfo($"{PluginInfos.Count} plugins to load");

            // A plug-in whose hard dependency is absent (or skipped in turn) is skipped before any loads.
            bool Skip(PluginInfo info, Func<string, bool> has)
            {
                var missing = info.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                                                           && !has(d.DependencyGUID)).Select(d => d.DependencyGUID).ToList();
                if (missing.Count == 0) return false;
                log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                PluginInfos.Remove(info.Metadata.GUID);
                return true;
            }
            while (PluginInfos.Values.ToList().Count(i => Skip(i, PluginInfos.ContainsKey)) > 0) { }

            // Dependencies present (hard or soft) come first; otherwise by GUID.
            var order = new List<string>();
            var seen = new HashSet<string>();
            void Visit(string guid)
            {
                if (!seen.Add(guid)) return;
                foreach (var d in PluginInfos[guid].Dependencies)
                    if (PluginInfos.ContainsKey(d.DependencyGUID)) Visit(d.DependencyGUID);
                order.Add(guid);
            }
            foreach (var guid in PluginInfos.Keys.OrderBy(g => g, StringComparer.Ordinal).ToList()) Visit(guid);

            var loaded = new HashSet<string>();
            foreach (var guid in order)
            {
                var info = PluginInfos[guid];
                if (Skip(info, loaded.Contains)) continue; // a dependency that failed to load
                try
                {
                    log.LogInfo($"Loading [{info}]");
                    var go = new GameObject(info.Metadata.Name);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    info.Instance = (BaseUnityPlugin)go.AddComponent(types[guid]);
                    loaded.Add(guid);
                }
                catch (Exception e)
                {
                    log.LogError($"Error loading [{info}] : {e}");
                    PluginInfos.Remove(guid);
                }
            }
            log.LogInfo("Chainloader startup complete");
        }

        // An assembly whose references are partly missing still offers the types that load.
        private static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
