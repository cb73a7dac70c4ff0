/*
 * Lets whole island scenes be loaded as inert donors by holding back both their components'
 * lifecycle code and the game's scene handling. A Harmony prefix goes on each parameterless Awake,
 * OnEnable, OnDisable, Start and OnDestroy with a body on every MonoBehaviour type in the game's
 * own assemblies. Calls on components whose scene name is in the donor set are skipped, and
 * coroutine versions return an empty enumerator. Prefixes on the scene manager's internal loaded
 * and unloaded hooks also keep donor scenes away from the game's handlers; a donor load is passed
 * to the `Loaded` callback after any freed content singletons are put back. Callers patch first,
 * add the scene name and free singletons before loading, and unpatching is refused while any donor
 * name is still registered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace BiomePicker.Game;

/// Keeps the lifecycle methods of objects in donor scenes from running, and keeps donor scenes away
/// from the game's scene loaded and unloaded handling.
internal static class DonorGuard
{
    /// <summary>
    /// Donor scenes are matched by name only, so any loaded scene with a registered name is treated
    /// as a donor.
    /// </summary>
    private static readonly HashSet<string> Donors = [];
    /// <summary>
    /// Every method that got a lifecycle prefix, so that Unpatch removes exactly these.
    /// </summary>
    private static readonly List<MethodBase> Patched = new();
    private static bool _patched;
    private static readonly Type[] ContentSingletons = [typeof(PeakHandler)];
    /// <summary>
    /// The instance each content singleton held before FreeSingletons cleared it, keyed by its
    /// type.
    /// </summary>
    private static readonly Dictionary<Type, object> Saved = new();

    /// <summary>
    /// Saved is emptied first, so it holds only the instances read by this call; each singleton's
    /// `_instance` is then set to null.
    /// </summary>
    internal static void FreeSingletons()
    {
        Saved.Clear();
        foreach (var type in ContentSingletons)
        {
            var field = AccessTools.Field(typeof(Singleton<>).MakeGenericType(type), "_instance");
            Saved[type] = field.GetValue(null);
            field.SetValue(null, null);
        }
    }

    /// <summary>
    /// Writes each saved instance back and empties Saved, so a second call in a row changes
    /// nothing.
    /// </summary>
    internal static void RestoreSingletons()
    {
        foreach (var pair in Saved)
            AccessTools.Field(typeof(Singleton<>).MakeGenericType(pair.Key), "_instance").SetValue(null, pair.Value);
        Saved.Clear();
    }

    private static readonly string[] Lifecycle = ["Awake", "OnEnable", "OnDisable", "Start", "OnDestroy"];
    /// <summary>
    /// Skipped calls counted by method name alone, so Awake skips on every type share one counter;
    /// DonorIsland.Load clears it for each load.
    /// </summary>
    internal static readonly Dictionary<string, int> Skipped = new();
    internal static int PatchedMethods { get; private set; }
    internal static bool IsPatched => _patched;
    internal static int FailedMethods { get; private set; }
    internal static long PatchMs { get; private set; }

    internal static void Add(string scene)
    {
        Donors.Add(scene);
    }

    internal static void Remove(string scene)
    {
        Donors.Remove(scene);
    }

    internal static bool IsDonorScene(string scene) => Donors.Contains(scene);

    private static bool IsDonor(object o)
    {
        // The count check returns early before any Unity object is touched when no donor is
        // registered. `c == null` uses Unity's equality, so a destroyed component is not a donor.
        if (Donors.Count == 0) return false;
        if (o is not Component c || c == null) return false;
        var scene = c.gameObject.scene;
        return scene.IsValid() && Donors.Contains(scene.name);
    }

    // Counted per method name.
    private static void Count(MethodBase m)
    {
        var key = m.Name;
        Skipped.TryGetValue(key, out var n);
        Skipped[key] = n + 1;
    }

    /// <summary>
    /// Harmony fills `__instance` and `__originalMethod` by parameter name; returning false skips
    /// the original method.
    /// </summary>
    private static bool SkipVoid(object __instance, MethodBase __originalMethod)
    {
        if (!IsDonor(__instance)) return true;
        Count(__originalMethod);
        return false;
    }

    /// <summary>
    /// An empty enumerator stands in for the skipped coroutine, so a caller that starts it gets a
    /// coroutine that ends at once instead of a null.
    /// </summary>
    private static bool SkipEnumerator(object __instance, MethodBase __originalMethod, ref IEnumerator __result)
    {
        if (!IsDonor(__instance)) return true;
        Count(__originalMethod);
        __result = Empty();
        return false;
    }

    private static IEnumerator Empty() { yield break; }

    /// Hands a donor scene's load to `Loaded` instead of the game's own handling.
    private static bool SceneLoadedPrefix(Scene scene)
    {
        // Returning false keeps the game's own loaded handling from running for this scene. A
        // failure in `Loaded` is logged, and the game's handling still stays skipped.
        if (!IsDonorScene(scene.name)) return true;
        // The singletons freed for the load go back before the scene is set up.
        RestoreSingletons();
        try { Loaded?.Invoke(scene); }
        catch (Exception e) { Plugin.Log.LogError("Donor scene setup failed: " + e); }
        return false;
    }

    /// <summary>
    /// Unloads of donor scenes are likewise kept from the game's handling.
    /// </summary>
    private static bool SceneUnloadedPrefix(Scene scene) => !IsDonorScene(scene.name);

    internal static Action<Scene> Loaded;

    /// <summary>
    /// `_patched` is set before any patching, so even a run with failures is not tried again until
    /// Unpatch. A method can come out of LifecycleMethods more than once, which `seen` filters.
    /// Failed patches are counted, but only the first five are logged.
    /// </summary>
    internal static void EnsurePatched(Harmony harmony)
    {
        if (_patched) return;
        _patched = true;
        var watch = Stopwatch.StartNew();
        harmony.Patch(
            AccessTools.Method(typeof(SceneManager), "Internal_SceneLoaded"),
            prefix: new HarmonyMethod(typeof(DonorGuard), nameof(SceneLoadedPrefix)));
        harmony.Patch(
            AccessTools.Method(typeof(SceneManager), "Internal_SceneUnloaded"),
            prefix: new HarmonyMethod(typeof(DonorGuard), nameof(SceneUnloadedPrefix)));
        var pre = new HarmonyMethod(typeof(DonorGuard), nameof(SkipVoid));
        var preEnum = new HarmonyMethod(typeof(DonorGuard), nameof(SkipEnumerator));
        var seen = new HashSet<MethodBase>();
        foreach (var method in LifecycleMethods())
        {
            if (!seen.Add(method)) continue;
            try
            {
                // Void methods get SkipVoid and IEnumerator-compatible ones get SkipEnumerator;
                // any other return type is neither patched nor counted.
                if (method.ReturnType == typeof(void))
                    harmony.Patch(method, prefix: pre);
                else if (typeof(IEnumerator).IsAssignableFrom(method.ReturnType))
                    harmony.Patch(method, prefix: preEnum);
                else continue; // other return types are left alone
                Patched.Add(method);
                PatchedMethods++;
            }
            catch (Exception e)
            {
                FailedMethods++;
                if (FailedMethods <= 5)
                    Plugin.Log.LogWarning($"Donor guard: could not patch {method.DeclaringType}.{method.Name}: {e.Message}");
            }
        }
        PatchMs = watch.ElapsedMilliseconds;
        Plugin.Log.LogInfo($"Donor guard: {PatchedMethods} lifecycle methods patched in {PatchMs} ms ({FailedMethods} failed).");
    }

    internal static void Unpatch(Harmony harmony)
    {
        // While a donor scene is registered its objects still need the prefixes, so nothing is
        // removed. Only prefixes added under this Harmony instance's id are taken off.
        if (!_patched || Donors.Count > 0) return;
        var watch = Stopwatch.StartNew();
        foreach (var method in Patched)
        {
            try { harmony.Unpatch(method, HarmonyPatchType.Prefix, harmony.Id); }
            catch (Exception e)
            { Plugin.Log.LogWarning($"Donor guard: could not unpatch {method.DeclaringType}.{method.Name}: {e.Message}"); }
        }
        harmony.Unpatch(AccessTools.Method(typeof(SceneManager), "Internal_SceneLoaded"), HarmonyPatchType.Prefix, harmony.Id);
        harmony.Unpatch(AccessTools.Method(typeof(SceneManager), "Internal_SceneUnloaded"), HarmonyPatchType.Prefix, harmony.Id);
        Plugin.Log.LogInfo($"Donor guard: {Patched.Count} lifecycle methods unpatched in {watch.ElapsedMilliseconds} ms.");
        Patched.Clear();
        PatchedMethods = 0;
        _patched = false;
    }

    /// <summary>
    /// DeclaredOnly means each method is found on the type that declares it, so a base class
    /// reached through several subclasses yields its methods once per subclass.
    /// </summary>
    private static IEnumerable<MethodInfo> LifecycleMethods()
    {
        // Parameterless lifecycle methods with a body on every MonoBehaviour type of the game's own assemblies.
        var managed = Path.GetFullPath(Path.Combine(Application.dataPath, "Managed"));
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (assembly.IsDynamic || !IsGameAssembly(assembly, managed)) continue;
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = [.. e.Types.Where(t => t is not null)]; }
            foreach (var type in types)
            {
                if (type.ContainsGenericParameters || !typeof(MonoBehaviour).IsAssignableFrom(type)) continue;
                for (var t = type; t is not null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    // On a generic base the inherited method carries the base's type parameters.
                    if (t.IsGenericType) continue;
                    foreach (var name in Lifecycle)
                    {
                        var m = t.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly,
                            null, Type.EmptyTypes, null);
                        if (m is null || m.IsAbstract || m.IsGenericMethod) continue;
                        // Methods without a body are skipped.
                        MethodBody body;
                        // A method whose body cannot be read counts as having none.
                        try { body = m.GetMethodBody(); }
                        catch { body = null; }
                        if (body is not null) yield return m;
                    }
                }
            }
        }
    }

    /// <summary>
    /// An assembly counts only if its file sits directly in the game's Managed folder (paths
    /// compared ignoring case) and it is not a core, System, Mono or UnityEngine module assembly.
    /// So `UnityEngine.PhysicsModule` is left out, while `UnityEngine.UI` and `Assembly-CSharp` are
    /// kept. An assembly with no readable location is left out.
    /// </summary>
    private static bool IsGameAssembly(Assembly asm, string managed)
    {
        string location;
        try { location = asm.Location; }
        catch { return false; }
        if (string.IsNullOrEmpty(location)) return false;
        if (!string.Equals(Path.GetFullPath(Path.GetDirectoryName(location)), managed, StringComparison.OrdinalIgnoreCase))
            return false;
        var name = asm.GetName().Name;
        return name != "mscorlib" && name != "netstandard" && !name.StartsWith("System") && !name.StartsWith("Mono.")
            && !(name.StartsWith("UnityEngine.") && name.EndsWith("Module"));
    }
}
