using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace BiomePicker.Dev;

/// <summary>
/// Pictures of the island, for knowing what it looks like where the fog hides it.
/// </summary>
internal static class Shots
{
    // MAIN THREAD ONLY.

    /// <summary>
    /// Looks from a point at another and writes a picture of it, with the fog as the game shows it.
    /// </summary>
    /// <returns>The file's path.</returns>
    public static string Shot(string name, Vector3 pos, Vector3 lookAt, int width = 1600, int height = 900)
    {
        string folder = Path.Combine(Plugin.OutputFolder, "shots");
        string file = Path.Combine(folder, name + ".png");
        // With picture taking off, the path is still returned so callers can name the file in a
        // report even though nothing was written.
        if (!Plugin.DevShots.Value) return file;
        Render(name, pos, lookAt, width, height, false);
        return file;
    }

    /// <summary>
    /// The picture read back as a 16 by 9 grid of colours, the fog sphere off while it renders.
    /// </summary>
    public static string Grid(string name, Vector3 pos, Vector3 lookAt)
    {
        string grid = "-";
        // The grid stays "-" when the render throws, since the reading callback never runs then.
        Render(name, pos, lookAt, 1600, 900, true, tex => grid = GridOf(tex));
        return grid;
    }

    /// <summary>
    /// A square picture with the given field of view, the fog sphere switched off while it renders, and with
    /// clear the remaining fog as well.
    /// </summary>
    public static void Square(string name, Vector3 pos, Vector3 lookAt, int size, float fov, bool clear)
    {
        Square(name, pos, lookAt, size, fov, clear, null);
    }

    /// <summary>
    /// The same render, with keep handed a copy of the picture so a caller can read its pixels without
    /// a second render.
    /// </summary>
    public static void Square(string name, Vector3 pos, Vector3 lookAt, int size, float fov, bool clear,
        Action<Texture2D>? keep)
    {
        // Every global fog value and the scene fog setting is saved first, and the finally block
        // always puts all of them back, whether clear was set or not.
        float useFog = Shader.GetGlobalFloat("USEFOG"), maxFog = Shader.GetGlobalFloat("MAXFOG");
        bool rsFog = RenderSettings.fog;
        string folder = Path.Combine(Plugin.OutputFolder, "shots");
        Directory.CreateDirectory(folder);
        GameObject go = new("BiomePickerIconCam");
        RenderTexture? rt = null;
        Texture2D? tex = null;
        float fogOn = Shader.GetGlobalFloat("FogEnabled"), fogSize = Shader.GetGlobalFloat("_FogSphereSize");
        try
        {
            Camera cam = go.AddComponent<Camera>();
            // Copying the main camera keeps the game's render settings; the camera is then
            // disabled so it renders only on the explicit call below.
            if (Camera.main != null) cam.CopyFrom(Camera.main);
            cam.enabled = false;
            cam.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(lookAt - pos, Vector3.up));
            cam.fieldOfView = fov;
            // The near plane of 5 m and far plane of 20 km suit distant views of the whole island.
            cam.nearClipPlane = 5f;
            cam.farClipPlane = 20000f;
            rt = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32);
            cam.targetTexture = rt;
            // The fog sphere off.
            Shader.SetGlobalFloat("FogEnabled", 0f);
            // A huge sphere size puts everything inside the fog sphere, so shaders that test the
            // distance to its edge draw no fog.
            Shader.SetGlobalFloat("_FogSphereSize", 9_999_999f);
            if (clear)
            {
                Shader.SetGlobalFloat("USEFOG", 0f);
                Shader.SetGlobalFloat("MAXFOG", 100_000f);
                // The scene fog off as well.
                RenderSettings.fog = false;
            }
            cam.Render();
            // The active render texture is swapped only for the read and restored at once, so
            // other rendering that relies on it is left undisturbed.
            RenderTexture? prev = RenderTexture.active;
            RenderTexture.active = rt;
            tex = new Texture2D(size, size, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, size, size), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            File.WriteAllBytes(Path.Combine(folder, name + ".png"), tex.EncodeToPNG());
            if (keep != null)
            {
                // The picture read back is destroyed in finally, so the caller is given a separate
                // copy it owns and must destroy itself.
                Texture2D kept = new(size, size, TextureFormat.RGB24, false);
                kept.SetPixels32(tex.GetPixels32());
                kept.Apply();
                keep(kept);
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Icon shot {name} failed: {e.Message}"); }
        finally
        {
            Shader.SetGlobalFloat("FogEnabled", fogOn);
            Shader.SetGlobalFloat("_FogSphereSize", fogSize);
            Shader.SetGlobalFloat("USEFOG", useFog);
            Shader.SetGlobalFloat("MAXFOG", maxFog);
            RenderSettings.fog = rsFog;
            if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
            if (tex != null) UnityEngine.Object.Destroy(tex);
            UnityEngine.Object.Destroy(go);
        }
    }

    /// <summary>
    /// The picture's brightness only, for probing where fog comes from.
    /// </summary>
    public static float Brightness(Vector3 pos, Vector3 lookAt)
    {
        float mean = 0f;
        Render(null, pos, lookAt, 160, 90, true, tex =>
        {
            Color32[] px = tex.GetPixels32();
            long s = 0;
            foreach (Color32 c in px) s += c.r + c.g + c.b;
            // The mean is over all three channels of every pixel, from 0 to 255; a pure white
            // picture gives 255.
            mean = s / (3f * px.Length);
        });
        return mean;
    }

    /// <summary>
    /// The picture's mean colour and its colours averaged over a 16 by 9 grid, top row first, in hex.
    /// </summary>
    private static string GridOf(Texture2D tex)
    {
        Color32[] px = tex.GetPixels32();
        int w = tex.width, h = tex.height;
        // Three running sums per cell, red, green and blue, for 16 by 9 cells.
        long[] sums = new long[16 * 9 * 3];
        int[] counts = new int[16 * 9];
        long sr = 0, sg = 0, sb = 0;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                Color32 c = px[y * w + x];
                // Texture rows start at the bottom, so y is flipped to put the top row in cells 0
                // to 15; for h = 900, y = 899 gives 8 - 8 = 0.
                int cell = (8 - y * 9 / h) * 16 + x * 16 / w;
                sums[cell * 3] += c.r; sums[cell * 3 + 1] += c.g; sums[cell * 3 + 2] += c.b;
                counts[cell]++;
                sr += c.r; sg += c.g; sb += c.b;
            }

        // Long, so that width times height cannot overflow.
        long n = (long)w * h;
        System.Text.StringBuilder row = new($"mean {sr / n:X2}{sg / n:X2}{sb / n:X2} grid ");
        for (int c = 0; c < 16 * 9; c++)
        {
            // A cell with no pixels, possible only in a picture under 16 by 9, prints black
            // instead of dividing by zero.
            int k = Mathf.Max(1, counts[c]);
            row.Append($"{sums[c * 3] / k:X2}{sums[c * 3 + 1] / k:X2}{sums[c * 3 + 2] / k:X2}");
            // Cells are joined by a dot within a row and a slash between rows, with nothing after
            // the last of the 144.
            if (c < 143) row.Append(c % 16 == 15 ? '/' : '.');
        }

        return row.ToString();
    }

    private static void Render(string? name, Vector3 pos, Vector3 lookAt,
        int width, int height, bool hideFog, Action<Texture2D>? read = null)
    {
        string folder = Path.Combine(Plugin.OutputFolder, "shots");
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, (name ?? "probe") + ".png");
        GameObject go = new("BiomePickerShotCam");
        RenderTexture? rt = null;
        Texture2D? tex = null;
        // The fog sphere's values, put back after the render.
        float fogOn = Shader.GetGlobalFloat("FogEnabled"), fogSize = Shader.GetGlobalFloat("_FogSphereSize");
        try
        {
            Camera cam = go.AddComponent<Camera>();
            Camera? main = Camera.main;
            if (main != null) cam.CopyFrom(main);
            cam.enabled = false;
            cam.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(lookAt - pos, Vector3.up));
            cam.fieldOfView = 70f;
            cam.nearClipPlane = 0.3f;
            cam.farClipPlane = 6000f;
            rt = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            cam.targetTexture = rt;
            if (hideFog)
            {
                // The fog sphere off.
                Shader.SetGlobalFloat("FogEnabled", 0f);
                Shader.SetGlobalFloat("_FogSphereSize", 9_999_999f);
            }
            cam.Render();
            RenderTexture? prev = RenderTexture.active;
            RenderTexture.active = rt;
            // Read straight from the target rather than re-encoded from PNG bytes.
            tex = new Texture2D(width, height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            // Without a name nothing is written, though the shots folder is still created and the
            // path falls back to "probe".
            if (name != null) File.WriteAllBytes(file, tex.EncodeToPNG());
            if (read != null) read(tex);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Shot {name} failed: {e.Message}"); }
        finally
        {
            // The fog values are put back only when they were changed, so a failed render never
            // leaves the fog sphere off.
            if (hideFog) { Shader.SetGlobalFloat("FogEnabled", fogOn); Shader.SetGlobalFloat("_FogSphereSize", fogSize); }
            if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
            if (tex != null) UnityEngine.Object.Destroy(tex);
            UnityEngine.Object.Destroy(go);
        }
    }

}

/// <summary>
/// Remembers, after the spawners' TrySpawnItems, which spawner placed each item, while the auto test is on.
/// </summary>
[HarmonyPatch]
internal static class SpawnSources
{
    /// <summary>
    /// Keyed by Photon view ID, so an item is traced back across the copies each client holds of
    /// it.
    /// </summary>
    private static readonly Dictionary<int, string> ByView = new();
    private static readonly HashSet<int> Spawned = new();
    public static readonly List<string> Again = new();

    /// <summary>
    /// What placed this item: the spawner's type and the first four names of its path, or unknown.
    /// </summary>
    public static string Of(Item item)
    {
        PhotonView? view = item != null ? item.GetComponent<PhotonView>() : null;
        return view != null && ByView.TryGetValue(view.ViewID, out string? at) ? at : "unknown";
    }

    /// <summary>
    /// This spawner's site, tagged for every item it placed.
    /// </summary>
    private static void Remember(MonoBehaviour spawner, List<PhotonView>? made)
    {
        if (!Plugin.AutoTest.Value || made == null || spawner == null) return;
        List<string> chain = new();
        for (Transform t = spawner.transform; t != null; t = t.parent) chain.Add(t.name);
        chain.Reverse();
        string at = $"{spawner.GetType().Name}@{string.Join("/", chain.Take(4))}";
        // A spawner that places items a second time is noted with its full path.
        if (made.Count > 0 && !Spawned.Add(spawner.GetInstanceID()))
        {
            Again.Add($"{spawner.GetType().Name}@{string.Join("/", chain)}");
            Plugin.Log.LogWarning($"[SpawnSources] spawned again: {Again[^1]} ({made.Count} items)");
        }
        foreach (PhotonView view in made)
            if (view != null) ByView[view.ViewID] = at;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Spawner), nameof(Spawner.TrySpawnItems))]
    private static void FromSpawner(Spawner __instance, List<PhotonView> __result) => Remember(__instance, __result);

    [HarmonyPostfix, HarmonyPatch(typeof(SingleItemSpawner), nameof(SingleItemSpawner.TrySpawnItems))]
    private static void FromSingle(SingleItemSpawner __instance, List<PhotonView> __result) => Remember(__instance, __result);
}
