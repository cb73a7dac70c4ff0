/*
 * Shifts the game's height and distance checks by the current round's offset (Lift). EnterRound
 * runs once per round: it caches that round's volcano and citadel objects and resets ambience
 * flags. The AmbienceAudio.Update prefix then swaps those objects in, hides the stingers of other
 * slots and moves the trigger planes, and its finalizer undoes each change. The other patches add
 * the lift to constants or fields around single calls: tomb lines, lava river sound, guidebook
 * pages, campfire segment lookup, scoutmaster reach, reconnect ceiling and stats timeline.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace BiomePicker.Game;

[HarmonyPatch]
internal static class StackPatches {

    static readonly AccessTools.FieldRef<AmbienceAudio, GameObject> VolcanoObj =
        AccessTools.FieldRefAccess<AmbienceAudio, GameObject>("_volcanoObj");
    static readonly AccessTools.FieldRef<AmbienceAudio, CitadelAmbience> CitadelObj =
        AccessTools.FieldRefAccess<AmbienceAudio, CitadelAmbience>("_citadelAmbience");

    /// <summary>
    /// Zero in the nadir or when no round is current, so every patch that adds it leaves the game's
    /// values unchanged then.
    /// </summary>
    static Vector3 Lift => InNadir ? Vector3.zero : RunDirector.CurrentRound?.Offset ?? Vector3.zero;
    /// <summary>
    /// Below 1 it scales recorded stat heights in TimelineHeight; 1 or above leaves them alone.
    /// </summary>
    public static float TimelineScale = 1f;
    /// <summary>
    /// Only its positive part raises the reconnect ceiling in Ceiling.
    /// </summary>
    public static float HighestLift;

    /// <summary>
    /// Clears the cached objects, so until EnterRound runs again the Update prefix assigns null to
    /// the ambience fields.
    /// </summary>
    public static void Reset() { TimelineScale = 1f; HighestLift = 0f; _roundVolcano = null; _roundCitadel = null; }
    static bool InNadir => Singleton<MapHandler>.Instance && Singleton<MapHandler>.Instance.inNadir;
    static GameObject _roundVolcano;
    static CitadelAmbience _roundCitadel;

    /// <summary>
    /// Snapshot taken by the prefix so the finalizer can undo the shift and restore the played
    /// flags.
    /// </summary>
    sealed class AmbienceState {
        public Vector3 By;
        public bool Beach, Tropics, Alpine, Caldera, Kiln, Peak;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(AmbienceAudio), nameof(AmbienceAudio.Update))]
    static void AmbienceBefore(AmbienceAudio __instance, out AmbienceState __state) {
        __state = null;
        // Without a round, __state stays null and the finalizer does nothing.
        if (RunDirector.CurrentRound is not { } r) return;

        var a = __instance;
        // Overwrites the private fields every frame with the objects cached by EnterRound, which
        // are null if the round's unit lacks them.
        VolcanoObj(a) = _roundVolcano;
        CitadelObj(a) = _roundCitadel;

        __state = new AmbienceState {
            By = Lift,
            Beach = a.playedBeach,
            Tropics = a.playedTropicsOrRoots,
            Alpine = a.playedAlpineOrMesa,
            Caldera = a.playedCalderaOrGloom,
            Kiln = a.playedKiln,
            Peak = a.playedPeak,
        };
        // Every slot except the round's own is forced to played, so Update can only play the
        // current slot's stinger. The peak flag stays open only on the last round.
        a.playedBeach |= r.Slot != 0;
        a.playedTropicsOrRoots |= r.Slot != 1;
        a.playedAlpineOrMesa |= r.Slot != 2;
        a.playedCalderaOrGloom |= r.Slot != 3;
        a.playedKiln |= r.Slot != 4;
        a.playedPeak |= !r.Last;

        // static trigger planes
        Shift(a, __state.By);
    }

    /// <summary>
    /// A finalizer rather than a postfix, so the shift and flags are restored even if Update
    /// throws.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(AmbienceAudio), nameof(AmbienceAudio.Update))]
    static void AmbienceAfter(AmbienceAudio __instance, AmbienceState __state) {
        if (__state is null) return;

        var a = __instance;
        // Moves the planes back by the saved amount rather than the current Lift, so they return
        // exactly to where they were.
        Shift(a, -__state.By);

        var r = RunDirector.CurrentRound;
        var slot = r?.Slot ?? -1;
        // The current slot's flag keeps whatever Update set, so a stinger played this frame stays
        // played; every other flag gets its saved value back.
        if (slot != 0) a.playedBeach = __state.Beach;
        if (slot != 1) a.playedTropicsOrRoots = __state.Tropics;
        if (slot != 2) a.playedAlpineOrMesa = __state.Alpine;
        if (slot != 3) a.playedCalderaOrGloom = __state.Caldera;
        if (slot != 4) a.playedKiln = __state.Kiln;
        if (r == null || !r.Last) a.playedPeak = __state.Peak;

        var c = Character.observedCharacter;
        // With a vertical lift, the height parameter is rewritten as the observed character's
        // height above the round's base, e.g. a center y of 1500 with a lift of 1200 gives 300.
        if (__state.By.y != 0f && c && a.ambienceVolumes && a.dayNight)
            a.ambienceVolumes.SetFloat(a.ANIM_HEIGHT, c.Center.y - __state.By.y);
    }

    /// <summary>
    /// Only z thresholds move for the horizontal stingers, and only y for kiln; the finalizer calls
    /// this with the negated vector.
    /// </summary>
    static void Shift(AmbienceAudio a, Vector3 by) {
        a.beachStingerZ += by.z;
        a.tropicsStingerZ += by.z;
        a.alpineStingerZ += by.z;
        a.calderaStingerZ += by.z;
        a.peaksTingerZ += by.z;
        a.kilnStingerY += by.y;
    }

    public static void EnterRound(Round r) {
        // Searches inactive children too and matches the object name exactly.
        _roundVolcano = r.Unit != null ? r.Unit.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == "VolcanoModel")?.gameObject : null;
        _roundCitadel = r.Unit != null ? r.Unit.GetComponentInChildren<CitadelAmbience>(true) : null;

        foreach (var a in Object.FindObjectsByType<AmbienceAudio>(FindObjectsSortMode.None)) {
            // Clears sun-time, tomb and desert state on every AmbienceAudio, and re-arms the round
            // slot's played flag so its stinger can play again; slot 0 clears no slot flag.
            a.tropicsSunTime1 = a.tropicsSunTime2 = a.alpineSunTime1 = a.alpineSunTime2 = false;
            a.playedTomb = false;
            if (a.ambienceVolumes) a.ambienceVolumes.SetBool("Desert", false);
            if (r.Slot == 1) a.playedTropicsOrRoots = false;
            else if (r.Slot == 2) a.playedAlpineOrMesa = false;
            else if (r.Slot == 3) a.playedCalderaOrGloom = false;
            else if (r.Slot == 4) a.playedKiln = false;
        }
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(AmbienceAudio), nameof(AmbienceAudio.Update))]
    static IEnumerable<CodeInstruction> TombLines(IEnumerable<CodeInstruction> code) {
        foreach (var c in code) {
            // Every 700 or 450 float constant in Update becomes a call returning that value plus
            // the lift. The call pushes one float just as the load did, so the stack stays
            // balanced; e.g. a lift z of 900 turns 700 into 1600.
            if (c.opcode == OpCodes.Ldc_R4 && c.operand is float f && (f == 700f || f == 450f)) {
                c.opcode = OpCodes.Call;
                c.operand = AccessTools.Method(typeof(StackPatches), f == 700f ? nameof(TombZ) : nameof(TombY));
            }
            yield return c;
        }
    }
    static float TombZ() => 700f + Lift.z;
    static float TombY() => 450f + Lift.y;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(LavaRiverSFXPos), nameof(LavaRiverSFXPos.Update))]
    static bool LavaRiverSound(LavaRiverSFXPos __instance) {
        if (!RunDirector.Active || !MainCamera.instance) return true;

        // Uses the emitter's own stack lift rather than the current round's; a zero lift lets the
        // original Update run.
        var lift = Stack.LiftOf(__instance.transform).z;
        if (lift == 0f) return true;

        var t = __instance.transform;
        var camera = MainCamera.instance.transform.position;
        // Follows the camera in x but never drops below the shifted river line in z, e.g. camera z
        // 2500 with lift 2000 gives 3050. Returning false skips the original.
        t.position = new Vector3(camera.x, t.position.y, Mathf.Max(camera.z, 1050f + lift));
        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(MapHandler), nameof(MapHandler.JumpToSegmentLogic))]
    static void IntoTheNadir(Segment newSegment) {
        if (RunDirector.Active && newSegment == Segment.Peak) LightGrids.Use(null, Vector3.zero);
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(Guidebook), nameof(Guidebook.GuidebookPageValid))]
    static IEnumerable<CodeInstruction> PageHeight(IEnumerable<CodeInstruction> code) {
        var y = AccessTools.Field(typeof(Vector3), nameof(Vector3.y));
        foreach (var c in code) {
            yield return c;
            // After each load of a Vector3's y, the lift is subtracted, so page heights are
            // measured from the round's base: y 1500 with lift 1200 reads as 300.
            if (c.LoadsField(y)) {
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(StackPatches), nameof(LiftY)));
                yield return new CodeInstruction(OpCodes.Sub);
            }
        }
    }
    static float LiftY() => Lift.y;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Campfire), nameof(Campfire.GetClosestCampfireNextSegment))]
    static void NextSegmentNearStart(Vector3 position, ref int __result) {
        // Round zero has no previous round, so the original result stands.
        if (RunDirector.CurrentRound is not { Index: > 0 } r) return;

        var prev = RoundTable.Rounds[r.Index - 1].EndCamp?.GetComponentInChildren<Campfire>(true);
        if (prev == null) return;

        Campfire nearest = null;
        var best = float.MaxValue;
        // Linear scan for the campfire nearest the position. On a tie the first one found wins,
        // and with no campfires nothing changes.
        foreach (var c in Campfire.ALL_CAMPFIRES) {
            var d = Vector3.Distance(position, c.transform.position);
            if (d < best) { best = d; nearest = c; }
        }
        // Being nearest the previous round's end camp reports this round's slot as the next
        // segment.
        if (nearest == prev)
            __result = r.Slot;
    }

    // can't keep track of lost adventurers high on a stack
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Scoutmaster), nameof(Scoutmaster.VerifyTarget))]
    static void ScoutmasterBefore(Scoutmaster __instance, out float __state) {
        // The added lift is saved in __state so the finalizer subtracts exactly that amount, even
        // if Lift changes during the call.
        __state = Lift.y;
        __instance.maxAggroHeight += __state;
    }
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Scoutmaster), nameof(Scoutmaster.VerifyTarget))]
    static void ScoutmasterAfter(Scoutmaster __instance, float __state) {
        __instance.maxAggroHeight -= __state;
    }
    // Harmony merges the attributes of one method into one target, so each method has its own pair.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Scoutmaster), nameof(Scoutmaster.LookForTarget))]
    static void LookBefore(Scoutmaster __instance, out float __state) => ScoutmasterBefore(__instance, out __state);
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Scoutmaster), nameof(Scoutmaster.LookForTarget))]
    static void LookAfter(Scoutmaster __instance, float __state) => ScoutmasterAfter(__instance, __state);

    // bad spawns get killed if too high above the spawn point
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(ReconnectData), nameof(ReconnectData.CreateFromCharacter))]
    static IEnumerable<CodeInstruction> ReconnectCeiling(IEnumerable<CodeInstruction> code) {
        foreach (var c in code) {
            // Matched approximately, so a constant stored with rounding is still caught.
            if (c.opcode == OpCodes.Ldc_R4 && c.operand is float f && Mathf.Approximately(f, 1300f)) {
                c.opcode = OpCodes.Call;
                c.operand = AccessTools.Method(typeof(StackPatches), nameof(Ceiling));
            }
            yield return c;
        }
    }
    /// <summary>
    /// E.g. HighestLift 2400 gives 3700; a negative HighestLift or an inactive run keeps 1300.
    /// </summary>
    static float Ceiling() => 1300f + (RunDirector.Active ? Mathf.Max(0f, HighestLift) : 0f);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(CharacterStats), nameof(CharacterStats.Record))]
    static void TimelineHeight(CharacterStats __instance, ref bool useOverridePosition, ref float overrideHeight) {
        if (!RunDirector.Active || TimelineScale >= 1f) return;

        // An existing override height is scaled too; e.g. heightInUnits 800 with scale 0.5 records
        // 400.
        overrideHeight = (useOverridePosition ? overrideHeight : __instance.heightInUnits) * TimelineScale;
        useOverridePosition = true;
    }
}
