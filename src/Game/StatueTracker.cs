using HarmonyLib;
using Photon.Pun;
using Peak;
using System.Collections.Generic;

namespace BiomePicker.Game;

// revive statues are placed AFTER the map unit is unpacked, so the unit's round-one hook cannot see them
[HarmonyPatch]
internal static class StatueTracker {

    static readonly AccessTools.FieldRef<SpawnedItemTracker, List<PhotonView>> Spawned =
        AccessTools.FieldRefAccess<SpawnedItemTracker, List<PhotonView>>("_spawnedItems");

    [HarmonyPrefix]
    [HarmonyPatch(typeof(RespawnChest), nameof(RespawnChest.SpawnItems))]
    static void BeforeSpawn(RespawnChest __instance) {
        var existed = __instance.TryGetComponent<SpawnedItemTracker>(out var tracker);
        // A tracker that already has a list was set up normally, so nothing is done.
        if (existed && Spawned(tracker) is not null) return;   // round one's, base behaviour

        // A tracker that exists but has no list is reused and given one through Init.
        if (!existed) tracker = __instance.gameObject.AddComponent<SpawnedItemTracker>();
        tracker.Init();
        Plugin.Log.LogInfo($"BiomePicker: revive statue {__instance.name} had {(existed ? "a half-made" : "no")} item tracker, set one up");
    }
}
