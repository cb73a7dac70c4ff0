using System.Collections;
using HarmonyLib;
using Photon.Pun;
using Zorro.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using BiomePicker.Game;

namespace BiomePicker.Dev;

/// <summary>
/// Solo-test conveniences, fired only with [Dev] DevHotkeys on: F6 warps to the next campfire
/// (this round's end camp, else the round's summit; outside a round, the current segment's campfire). A play kit is a BepInEx
/// config away: [Dev] DevPlayKit gives you Lost City's jetpack + lantern + food + chain launcher (that
/// plugin has to be installed); [Dev] DevNadirKit gives you a backpack with 4 copies of the first hostile
/// amulet.
/// </summary>
internal sealed class DevKeys : MonoBehaviour
{
    /// <summary>
    /// A kit is given once per scene name, so reloading a scene with the same name gives no new
    /// kit.
    /// </summary>
    private string? _keptScene;

    private void Update()
    {
        Keys();
        var scene = SceneManager.GetActiveScene().name;
        if ((Plugin.DevPlayKit.Value || Plugin.DevNadirKit.Value) && scene != _keptScene
            && RunDirector.Active && Character.localCharacter != null && !LoadingScreenHandler.loading)
        {
            // Set before the coroutine starts, so later frames in this scene don't start a second
            // one.
            _keptScene = scene;
            StartCoroutine(GiveKit());
        }
    }

    private static IEnumerator GiveKit()
    {
        // The Nadir kit comes first, and its backpack takes the back, so the jetpack is skipped
        // below.
        if (Plugin.DevNadirKit.Value) { yield return new WaitForSecondsRealtime(2f); GiveNadirKit(); }
        if (!Plugin.DevPlayKit.Value) yield break;
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("Syrara.LostCity", out var lc) || lc.Instance == null)
        {
            Plugin.Log.LogInfo("Play kit: Lost City isn't installed, no kit."); yield break;
        }
        var tools = lc.Instance.GetType().Assembly.GetType("LostCity.Dev.PlayTools");
        yield return new WaitForSecondsRealtime(2f);
        if (!Plugin.DevNadirKit.Value) Give("GiveJetpack"); // the Nadir kit's backpack already takes the back
        yield return new WaitForSecondsRealtime(1.5f);
        Give("GiveLantern");
        Give("GiveFood");
        yield return new WaitForSecondsRealtime(1.5f);
        Give("GiveChainLauncher");
        Plugin.Log.LogInfo($"Play kit given: {(Plugin.DevNadirKit.Value ? "" : "jetpack, ")}lantern, food, chain launcher.");

        // Each call is guarded alone, so one failure doesn't stop the rest; a reflected call's
        // error arrives wrapped, hence InnerException first.
        void Give(string m) { try { AccessTools.Method(tools, m)?.Invoke(null, null); } catch (System.Exception e) { Plugin.Log.LogWarning($"Play kit: {m} failed (is Lost City's developer config there?): {e.InnerException?.Message ?? e.Message}"); } }
    }

    /// <summary>Hand the local player a backpack (the shortest-named plain backpack in Items) with 4 copies of the first hostile amulet (lowest amuletIndex from 0 to 3). Returns the amulet's name, or null. Dev only.</summary>
    internal static string? GiveNadirKit()
    {
        var chr = Character.localCharacter;
        Backpack? pack = null;
        Item? amulet = null;
        var best = int.MaxValue;
        foreach (var it in Resources.LoadAll<Item>("0_Items"))
        {
            // Among plain backpacks the shortest name wins; on a tie the first one loaded stays.
            if (it is Backpack b && b.backpackType == BackpackSlot.BackpackType.Backpack && (pack == null || it.name.Length < pack.name.Length)) { pack = b; }
            // scout's honor is left out; the lowest amulet index from 0 to 3 wins
            var a = it.GetComponentInChildren<Peak.AmuletBase>(true);
            // Strict less-than keeps the first loaded on equal indexes; amulets with indexes 2 and
            // 0 give 0.
            if (a != null && a is not Peak.ScoutsHonor && a.amuletIndex >= 0 && a.amuletIndex < 4 && a.amuletIndex < best) { amulet = it; best = a.amuletIndex; }
        }
        if (chr == null || chr.player == null || pack == null || amulet == null)
        {
            // If both were found, the missing piece is the character or its player, reported as
            // "scout".
            Plugin.Log.LogWarning($"Nadir kit: no {(pack == null ? "backpack" : amulet == null ? "amulet" : "scout")} found.");
            return null;
        }
        var data = new ItemInstanceData(System.Guid.NewGuid());
        ItemInstanceDataHandler.AddInstanceData(data);
        var packData = data.RegisterNewEntry<BackpackData>(DataEntryKey.BackpackData);
        // Slots 0 to 3 each get one copy.
        for (byte i = 0; i < 4; i++) packData.AddItem(amulet, null, i);
        var ok = chr.player.AddItem(pack.itemID, data, out _);
        Plugin.Log.LogInfo($"Nadir kit: a '{pack.name}' with 4 x '{amulet.name}' (amulet {best}) {(ok ? "on the back" : "FAILED: is the backpack slot taken?")}.");
        return ok ? amulet.name : null;
    }

    private static void Keys()
    {
        if (!Plugin.DevHotkeys.Value) return;
        var k = Keyboard.current;
        // Keyboard.current is null with no keyboard attached; wasPressedThisFrame fires once per
        // press, not while the key is held.
        if (k == null || !k.f6Key.wasPressedThisFrame) return;
        WarpToNextCampfire();
    }

    internal static void WarpToNextCampfire()
    {
        var chr = Character.localCharacter;
        if (chr == null || MapHandler.Instance == null) return;
        Transform? cf = null;
        Vector3? dest = null;
        var r = RunDirector.CurrentRound;
        if (r != null)
        {
            if (r.EndCamp != null) cf = r.EndCamp.GetComponentInChildren<Campfire>(true)?.transform;
            else dest = RoundTable.SummitOf(r.Content);
        }
        else
        {
            var root = MapHandler.GetCampfireRoot((int)MapHandler.CurrentSegmentNumber);
            if (root != null) cf = root.GetComponentInChildren<Campfire>(true)?.transform;
        }
        // Lands 3 units along the campfire's right and 1.5 up from its origin.
        if (cf != null) dest = cf.position + cf.right * 3f + Vector3.up * 1.5f;
        if (dest == null) { Plugin.Log.LogInfo("F6: no next campfire here."); return; }
        // Sent to all, so every client moves this player.
        chr.photonView.RPC("WarpPlayerRPC", RpcTarget.All, dest.Value, false);
        Plugin.Log.LogInfo($"F6: warped to {(r != null ? r.Title + "'s end" : "the segment's campfire")} at {dest.Value:F1}.");
    }
}
