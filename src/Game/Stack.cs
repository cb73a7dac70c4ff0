using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BiomePicker.Game;

[HarmonyPatch]
internal static class Stack
{
    private sealed class FogStart
    {
        public Vector3 Position;

        public float Height;

        public float Forward;
    }

    public sealed class GroundProbe : IDisposable
    {
        public int Count { get; private set; }

        private readonly GameObject _stand = new GameObject("BiomePicker ground probe");

        public GroundProbe(IEnumerable<Collider> colliders, Vector3 at, float reach = 15f, Vector3 shift = default(Vector3))
        {
            foreach (Collider collider in colliders)
            {
                // Clones end up moved by shift, so the source collider is tested at the unshifted
                // point at - shift.
                if (!(collider == null) && !collider.isTrigger && Near(collider, at - shift, reach))
                {
                    GameObject gameObject = new GameObject("c")
                    {
                        layer = collider.gameObject.layer
                    };
                    // lossyScale becomes localScale before parenting. _stand is a new root object,
                    // so worldPositionStays keeps this world pose and scale.
                    gameObject.transform.SetPositionAndRotation(collider.transform.position + shift, collider.transform.rotation);
                    gameObject.transform.localScale = collider.transform.lossyScale;
                    gameObject.transform.SetParent(_stand.transform, worldPositionStays: true);
                    switch (collider)
                    {
                        case MeshCollider meshCollider when meshCollider.sharedMesh != null:
                            {
                                MeshCollider meshCollider2 = gameObject.AddComponent<MeshCollider>();
                                meshCollider2.cookingOptions = meshCollider.cookingOptions;
                                meshCollider2.convex = meshCollider.convex;
                                meshCollider2.sharedMesh = meshCollider.sharedMesh;
                                break;
                            }
                        case BoxCollider boxCollider:
                            {
                                BoxCollider boxCollider2 = gameObject.AddComponent<BoxCollider>();
                                boxCollider2.center = boxCollider.center;
                                boxCollider2.size = boxCollider.size;
                                break;
                            }
                        case SphereCollider sphereCollider:
                            {
                                SphereCollider sphereCollider2 = gameObject.AddComponent<SphereCollider>();
                                sphereCollider2.center = sphereCollider.center;
                                sphereCollider2.radius = sphereCollider.radius;
                                break;
                            }
                        case CapsuleCollider capsuleCollider:
                            {
                                CapsuleCollider capsuleCollider2 = gameObject.AddComponent<CapsuleCollider>();
                                capsuleCollider2.center = capsuleCollider.center;
                                capsuleCollider2.radius = capsuleCollider.radius;
                                capsuleCollider2.height = capsuleCollider.height;
                                capsuleCollider2.direction = capsuleCollider.direction;
                                break;
                            }
                        default:
                            // Any other collider type, or a mesh collider with no sharedMesh, is
                            // dropped without being counted.
                            UnityEngine.Object.DestroyImmediate(gameObject);
                            continue;
                    }
                    Count++;
                }
            }
            // Without this sync, raycasts made in the same frame would not see the freshly created
            // clones.
            Physics.SyncTransforms();
        }

        public float? Height(float x, float z, float fromY, float depth)
        {
            float? result = null;
            RaycastHit[] array = Physics.RaycastAll(new Vector3(x, fromY, z), Vector3.down, depth, -1, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit raycastHit in array)
            {
                // Only hits on the cloned colliders under _stand count, so real scene geometry at
                // the same spot is ignored. The highest hit is kept, giving the top surface when
                // colliders overlap.
                if (raycastHit.collider.transform.IsChildOf(_stand.transform) && (!result.HasValue || raycastHit.point.y > result.Value))
                {
                    result = raycastHit.point.y;
                }
            }
            return result;
        }

        public float? Nearest(Vector3 at, float max = 50f)
        {
            float? result = null;
            // This casts along the 26 grid directions only, so the result is the nearest hit along
            // those rays, not a true closest-point distance. It is null when nothing is within
            // max.
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    for (int k = -1; k <= 1; k++)
                    {
                        if (i != 0 || j != 0 || k != 0)
                        {
                            RaycastHit[] array = Physics.RaycastAll(at, new Vector3(i, j, k).normalized, max, -1, QueryTriggerInteraction.Ignore);
                            foreach (RaycastHit raycastHit in array)
                            {
                                if (raycastHit.collider.transform.IsChildOf(_stand.transform) && (!result.HasValue || raycastHit.distance < result.Value))
                                {
                                    result = raycastHit.distance;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>Hands the clones over to `holder`, so they outlive the probe.</summary>
        public void MoveInto(Transform holder)
        {
            foreach (Transform clone in _stand.transform.Cast<Transform>().ToList())
            {
                clone.SetParent(holder, worldPositionStays: true);
            }
        }

        public void Dispose()
        {
            UnityEngine.Object.DestroyImmediate(_stand);
            // The sync lets later raycasts in the same frame stop hitting the destroyed clones.
            Physics.SyncTransforms();
        }
    }

    private static readonly Dictionary<Transform, Vector3> NativeWalls = new Dictionary<Transform, Vector3>();

    private static readonly Dictionary<Transform, Vector3> LiftedUnits = new Dictionary<Transform, Vector3>();

    private static readonly Dictionary<FogSphereOrigin, FogStart> NativeFog = new Dictionary<FogSphereOrigin, FogStart>();

    private static readonly AccessTools.FieldRef<OrbFogHandler, FogSphereOrigin[]> Origins = AccessTools.FieldRefAccess<OrbFogHandler, FogSphereOrigin[]>("origins");

    public static float PeakLineBeforeStatue = 137f;

    private static readonly Dictionary<DayNightProfile, DayNightProfile> LiftedSkies = new Dictionary<DayNightProfile, DayNightProfile>();

    private static readonly Dictionary<Transform, Vector3> NativeCutouts = new Dictionary<Transform, Vector3>();

    public static void Reset()
    {
        NativeWalls.Clear();
        NativeFog.Clear();
        NativeCutouts.Clear();
        LiftedUnits.Clear();
        // Only the cloned sky profiles are destroyed. The originals they map to are left alone.
        foreach (DayNightProfile value in LiftedSkies.Keys)
        {
            if (value != null)
            {
                UnityEngine.Object.Destroy(value);
            }
        }
        LiftedSkies.Clear();
    }

    public static Vector3 Snap(Vector3 v)
    {
        // Offsets shorter than 0.1 (squared length under 0.01) collapse to zero, so Lift and
        // Lifted treat them as no move.
        if (!(v.sqrMagnitude < 0.01f))
        {
            return v;
        }
        return Vector3.zero;
    }

    public static void Lift(GameObject unit, Vector3 offset)
    {
        if (unit == null || offset == Vector3.zero)
        {
            return;
        }
        unit.transform.position += offset;
        Lifted(unit, offset);
    }

    public static void Lifted(GameObject unit, Vector3 offset)
    {
        if (unit == null || offset == Vector3.zero)
        {
            return;
        }
        // A later lift of the same unit replaces its recorded offset rather than adding to it.
        LiftedUnits[unit.transform] = offset;
        int num = 0;
        Spawner[] componentsInChildren = unit.GetComponentsInChildren<Spawner>(includeInactive: true);
        for (int i = 0; i < componentsInChildren.Length; i++)
        {
            if (componentsInChildren[i].heightBasedSpawnPools == null)
            {
                continue;
            }
            foreach (Spawner.HeightBasedSpawnListEntry heightBasedSpawnPool in componentsInChildren[i].heightBasedSpawnPools)
            {
                // Height-based spawn thresholds are stored as minimumZ and shifted by offset.z.
                // The wind bands below shift by offset.y instead.
                heightBasedSpawnPool.minimumZ += offset.z;
                num++;
            }
        }
        WindHeightEffect[] componentsInChildren2 = unit.GetComponentsInChildren<WindHeightEffect>(includeInactive: true);
        foreach (WindHeightEffect obj in componentsInChildren2)
        {
            obj.fromHeight += offset.y;
            obj.toHeight += offset.y;
        }
        if (num > 0)
        {
            Plugin.Log.LogInfo($"[Rounds] {unit.name}: {num} spawn pool lines moved up by {offset.z:F0} m");
        }
    }

    public static Vector3 LiftOf(Transform t)
    {
        Vector3 value;
        // The nearest lifted ancestor decides, and an unlifted hierarchy yields zero.
        while (t != null)
        {
            if (LiftedUnits.TryGetValue(t, out value))
            {
                return value;
            }
            t = t.parent;
        }
        return Vector3.zero;
    }

    public static DayNightProfile LiftSky(DayNightProfile p, Vector3 offset)
    {
        bool HeightFog(ShaderParameters x)
        {
            return x != null && x.parameter == DayNightManager.ShaderParams.HeightFog;
        }
        if (p == null || offset.y == 0f)
        {
            return p;
        }
        // Profiles with no height-fog parameter are returned as they are, so no copy is made.
        if (!(p.globalShaderFloats ?? Array.Empty<ShaderParameters>()).Any(HeightFog))
        {
            if (!(p.globalStaticShaderFloats ?? Array.Empty<ShaderParameters>()).Any(HeightFog))
            {
                return p;
            }
        }
        // The shared profile is cloned so its values stay untouched. The name is kept, and the
        // clone is recorded so Reset can destroy it.
        DayNightProfile dayNightProfile = UnityEngine.Object.Instantiate(p);
        dayNightProfile.name = p.name;
        foreach (ShaderParameters item in (dayNightProfile.globalShaderFloats ?? Array.Empty<ShaderParameters>()).Concat(dayNightProfile.globalStaticShaderFloats ?? Array.Empty<ShaderParameters>()))
        {
            if (HeightFog(item))
            {
                item.paramValue += offset.y;
            }
        }
        LiftedSkies[dayNightProfile] = p;
        Plugin.Log.LogInfo($"[Rounds] sky {p.name}: height fog lifted by {offset.y:F0} m");
        return dayNightProfile;
    }

    public static void RecordHomes(MapHandler mh)
    {
        FogSphereOrigin[] array = UnityEngine.Object.FindObjectsByType<FogSphereOrigin>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < array.Length; i++)
        {
            // Homes are captured only the first time an object is seen, so calling this after
            // objects have moved keeps their unmoved positions.
            if (!NativeFog.ContainsKey(array[i]))
            {
                NativeFog[array[i]] = new FogStart
                {
                    Position = array[i].transform.position,
                    Height = array[i].moveOnHeight,
                    Forward = array[i].moveOnForward
                };
            }
        }
        foreach (MapHandler.MapSegment segment in mh.segments)
        {
            GameObject[] array2 = new GameObject[2] { segment?.wallNext, segment?.wallPrevious };
            for (int j = 0; j < array2.Length; j++)
            {
                if (!(array2[j] == null) && !NativeWalls.ContainsKey(array2[j].transform))
                {
                    NativeWalls[array2[j].transform] = array2[j].transform.position;
                }
            }
        }
        FogCutoutHandler fogCutoutHandler = UnityEngine.Object.FindFirstObjectByType<FogCutoutHandler>(FindObjectsInactive.Include);
        if (!(fogCutoutHandler == null) && fogCutoutHandler.cutoutZones != null)
        {
            foreach (FogCutoutZone fogCutoutZone in fogCutoutHandler.cutoutZones)
            {
                if (!(fogCutoutZone == null) && !NativeCutouts.ContainsKey(fogCutoutZone.transform))
                {
                    NativeCutouts[fogCutoutZone.transform] = fogCutoutZone.transform.position;
                }
            }
        }
    }

    public static void Follow(Round r, bool prime = false)
    {
        OrbFogHandler instance = Zorro.Core.Singleton<OrbFogHandler>.Instance;
        FogSphereOrigin[] array = ((instance != null) ? Origins(instance) : null);
        // If the slot has no fog origin, the fog is left where it is.
        FogSphereOrigin fogSphereOrigin = ((array != null && r.Slot < array.Length) ? array[r.Slot] : null);
        if (fogSphereOrigin != null)
        {
            // An origin not captured by RecordHomes takes its current position as home.
            if (!NativeFog.TryGetValue(fogSphereOrigin, out var value))
            {
                NativeFog[fogSphereOrigin] = value = new FogStart
                {
                    Position = fogSphereOrigin.transform.position,
                    Height = fogSphereOrigin.moveOnHeight,
                    Forward = fogSphereOrigin.moveOnForward
                };
            }
            // The fog origin's home is kept apart from its current position, so repeated calls
            // never stack offsets. For example, with home z 100 and an Offset.z of 50 it lands at
            // 150 every time. Only the position gets FogShift. moveOnHeight and moveOnForward
            // follow Offset alone.
            fogSphereOrigin.transform.position = value.Position + r.Offset + r.FogShift;
            fogSphereOrigin.moveOnHeight = value.Height + r.Offset.y;
            fogSphereOrigin.moveOnForward = value.Forward + r.Offset.z;
        }
        MapHandler instance2 = Zorro.Core.Singleton<MapHandler>.Instance;
        if (instance2 != null && r.Slot < instance2.segments.Length)
        {
            // wallNext takes the same extra FogShift as the fog origin, while wallPrevious below
            // follows only the section offset.
            Place(instance2.segments[r.Slot].wallNext, r.Offset + r.FogShift);
            Place(instance2.segments[r.Slot].wallPrevious, r.Offset);
        }
        // A priming call moves fog and walls but leaves the cutout zones and their index alone.
        if (!prime)
        {
            FollowFogCutout(r);
        }
    }

    private static void FollowFogCutout(Round r)
    {
        FogCutoutHandler fogCutoutHandler = UnityEngine.Object.FindFirstObjectByType<FogCutoutHandler>();
        if (fogCutoutHandler == null || fogCutoutHandler.cutoutZones == null || fogCutoutHandler.cutoutZones.Length == 0)
        {
            return;
        }
        FogCutoutZone[] cutoutZones = fogCutoutHandler.cutoutZones;
        Vector3 value;
        foreach (FogCutoutZone fogCutoutZone in cutoutZones)
        {
            Transform zone;
            if (!(fogCutoutZone == null))
            {
                zone = fogCutoutZone.transform;
                if (!NativeCutouts.TryGetValue(zone, out value))
                {
                    NativeCutouts[zone] = value = fogCutoutZone.transform.position;
                }
                fogCutoutZone.transform.position = value + r.Offset;
            }
        }
        // The slot is clamped to the last cutout zone, so a slot past the end reuses the final
        // zone. index is written as slot + 1 even when the handler is inactive and
        // setFogCutoutZone is skipped.
        int index = Mathf.Min(r.Slot, fogCutoutHandler.cutoutZones.Length - 1);
        if (fogCutoutHandler.isActiveAndEnabled)
        {
            fogCutoutHandler.setFogCutoutZone(index);
        }
        fogCutoutHandler.index = index + 1;
    }

    public static void WallsOff(int slot)
    {
        MapHandler instance = Zorro.Core.Singleton<MapHandler>.Instance;
        if (instance == null || slot >= instance.segments.Length)
        {
            return;
        }
        if (instance.segments[slot].wallNext != null)
        {
            instance.segments[slot].wallNext.SetActive(value: false);
        }
        if (instance.segments[slot].wallPrevious != null)
        {
            instance.segments[slot].wallPrevious.SetActive(value: false);
        }
    }

    private static void Place(GameObject go, Vector3 offset)
    {
        if (go == null)
        {
            return;
        }
        Transform wall = go.transform;
        if (!NativeWalls.TryGetValue(wall, out var home))
        {
            NativeWalls[wall] = home = wall.position;
        }
        wall.position = home + offset;
    }

    public static Vector3? GroundIn(GameObject root, Vector3 at, float reach = 15f, float above = 30f)
    {
        if (root == null)
        {
            return null;
        }
        using GroundProbe groundProbe = new GroundProbe(root.GetComponentsInChildren<Collider>(includeInactive: true), at, reach);
        // Casting from 30 above down 80 covers the same band Near accepts, from 50 below to 30
        // above at.y. It returns null when no clone lies under the point.
        float? num = groundProbe.Height(at.x, at.z, at.y + above, above + 50f);
        if (!num.HasValue)
        {
            return null;
        }
        return new Vector3(at.x, num.Value, at.z);
    }

    public static bool BoxOf(Collider c, out Bounds box)
    {
        box = default(Bounds);
        Bounds bounds;
        Matrix4x4 matrix4x;
        switch (c)
        {
            case MeshCollider mc when mc.sharedMesh != null:
                bounds = mc.sharedMesh.bounds;
                break;
            case BoxCollider bc:
                bounds = new Bounds(bc.center, bc.size);
                break;
            case SphereCollider sc:
                bounds = new Bounds(sc.center, Vector3.one * sc.radius * 2f);
                break;
            case CapsuleCollider cc:
                // A capsule is bounded by a cube sized by the larger of its diameter and height,
                // so the box can be larger than the capsule but never smaller.
                bounds = new Bounds(cc.center, Vector3.one * Mathf.Max(cc.radius * 2f, cc.height));
                break;
            default:
                return false;
        }
        matrix4x = c.transform.localToWorldMatrix;
        box = new Bounds(matrix4x.MultiplyPoint3x4(bounds.center), Vector3.zero);
        // The eight corners of the local box are transformed to give a world-axis-aligned box that
        // holds a rotated or scaled collider.
        for (int i = 0; i < 8; i++)
        {
            Vector3 vector = bounds.extents;
            box.Encapsulate(matrix4x.MultiplyPoint3x4(bounds.center + new Vector3((((i & 1) == 0) ? (-vector.x) : vector.x), (((i & 2) == 0) ? (-vector.y) : vector.y), (((i & 4) == 0) ? (-vector.z) : vector.z))));
        }
        return true;
    }

    private static bool Near(Collider c, Vector3 at, float reach)
    {
        Bounds box;
        if (!BoxOf(c, out box))
        {
            return false;
        }
        // Colliders are kept only if their box reaches the band from 50 below to 30 above at.y.
        if (box.max.y < at.y - 50f || box.min.y > at.y + 30f)
        {
            return false;
        }
        // This is the horizontal gap from at to the box on each axis, and it is 0 inside the box.
        // For gaps 3 and 4 the distance is 5, which passes for reach 5.
        float a = Mathf.Max(0f, Mathf.Max(box.min.x - at.x, at.x - box.max.x));
        float a2 = Mathf.Max(0f, Mathf.Max(box.min.z - at.z, at.z - box.max.z));
        return a * a + a2 * a2 <= reach * reach;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MountainProgressHandler), "CheckReached")]
    private static bool Reached(MountainProgressHandler __instance, MountainProgressHandler.ProgressPoint point, ref bool __result)
    {
        Round currentRound = RunDirector.CurrentRound;
        if (currentRound == null)
        {
            return true;
        }
        // While a round runs, the original check is always skipped. Points other than the summit
        // and the current slot are never reached.
        __result = false;
        Character localCharacter = Character.localCharacter;
        MountainProgressHandler.ProgressPoint[] progressPoints = __instance.progressPoints;
        int num = Array.IndexOf(progressPoints, point);
        bool flag = num == progressPoints.Length - 1;
        // A missing or dead local character, or a point without a transform, counts as not
        // reached.
        if (localCharacter == null || localCharacter.data.dead || point.transform == null)
        {
            return false;
        }
        if (flag)
        {
            // The summit counts only in the last round, once the character passes the peak line.
            __result = currentRound.Last && localCharacter.Center.z > PeakLine(currentRound);
        }
        else if (num == currentRound.Slot)
        {
            // The character's z minus the section's lift is compared with the point's unlifted z.
            __result = localCharacter.Center.z - currentRound.Offset.z > point.transform.position.z;
        }
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(MountainProgressHandler), "IsAtPeak", typeof(Vector3))]
    private static bool AtPeak(Vector3 position, ref bool __result)
    {
        Round currentRound = RunDirector.CurrentRound;
        if (currentRound == null)
        {
            return true;
        }
        // Without a round the original IsAtPeak runs; otherwise only the last round can be at the
        // peak.
        __result = currentRound.Last && position.z > PeakLine(currentRound);
        return false;
    }

    public static float PeakLine(Round r)
    {
        // With no statue the line is float.MaxValue, so the peak can never be reached.
        if (!(r.Statue != null))
        {
            return float.MaxValue;
        }
        return r.Statue.position.z - PeakLineBeforeStatue;
    }

    public static void MeasurePeakLine(GameObject todayTop)
    {
        MountainProgressHandler instance = Zorro.Core.Singleton<MountainProgressHandler>.Instance;
        Peak.ScoutStatue scoutStatue = (todayTop != null) ? todayTop.GetComponentInChildren<Peak.ScoutStatue>(includeInactive: true) : null;
        MountainProgressHandler.ProgressPoint progressPoint = null;
        if (instance != null && instance.progressPoints != null)
        {
            MountainProgressHandler.ProgressPoint[] progressPoints = instance.progressPoints;
            foreach (MountainProgressHandler.ProgressPoint progressPoint2 in progressPoints)
            {
                // The last Peak-biome progress point in the array is the one used.
                if (progressPoint2 != null && progressPoint2.transform != null && progressPoint2.biome == Biome.BiomeType.Peak)
                {
                    progressPoint = progressPoint2;
                }
            }
        }
        // If either the statue or a Peak point is missing, the previous distance is kept, starting
        // at 137.
        if (!(scoutStatue == null) && progressPoint != null)
        {
            // This is the z distance from the Peak progress point to the statue. PeakLine later
            // subtracts it from the statue's z.
            PeakLineBeforeStatue = scoutStatue.transform.position.z - progressPoint.transform.position.z;
        }
    }
}
