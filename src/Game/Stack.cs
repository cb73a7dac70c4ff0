/*
 * Moves parts of the game world (fog sphere origins, segment walls, fog cutout zones, spawner
 * height pools, wind height bands and sky height fog) by a per-round offset. Fog origins, walls
 * and cutouts are placed from a recorded first-seen home, so repeated placement does not
 * accumulate. Reset drops those records and destroys the sky copies made by LiftSky. GroundProbe
 * copies a unit's solid colliders under one temporary parent so that ray hits can be narrowed to
 * those copies, and GroundIn uses it to find ground height. Two Harmony prefixes take over
 * MountainProgressHandler's reach and peak checks whenever RunDirector has a current round.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BiomePicker.Game;

[HarmonyPatch]
internal static class Stack
{
    /// <summary>
    /// Home state of one fog sphere origin, taken before any round offset: its world position and
    /// its moveOnHeight and moveOnForward values, which Follow rebases by the round offset.
    /// </summary>
    private sealed class FogStart
    {
        public Vector3 Position;

        public float Height;

        public float Forward;
    }

    /// <summary>
    /// Copies solid colliders near a point into children of one hidden GameObject, optionally
    /// shifted, so its ray queries can keep just the hits on those copies. Disposing destroys the
    /// copies unless MoveInto has reparented them first.
    /// </summary>
    public sealed class GroundProbe : IDisposable
    {
        public int Count { get; private set; }

        /// <summary>
        /// Parent of every copy; Height and Nearest tell copies from scene colliders by checking
        /// IsChildOf against this transform.
        /// </summary>
        private readonly GameObject _stand = new GameObject("BiomePicker ground probe");

        /// <summary>
        /// reach is a horizontal radius checked by Near. shift is added to each copy's position,
        /// and Near is given at - shift so the point is compared with the colliders where they
        /// stand now; with at (0,10,100) and shift (0,0,100), the test is made around (0,10,0).
        /// </summary>
        public GroundProbe(IEnumerable<Collider> colliders, Vector3 at, float reach = 15f, Vector3 shift = default(Vector3))
        {
            foreach (Collider collider in colliders)
            {
                if (collider != null && !collider.isTrigger && Near(collider, at - shift, reach))
                {
                    // The copy keeps the source layer so layer-based collision rules treat it like
                    // the original.
                    GameObject piece = new GameObject("c")
                    {
                        layer = collider.gameObject.layer
                    };
                    // Pose and scale are set in world space before parenting, and
                    // worldPositionStays keeps them once the copy hangs under the stand.
                    piece.transform.SetPositionAndRotation(collider.transform.position + shift, collider.transform.rotation);
                    piece.transform.localScale = collider.transform.lossyScale;
                    piece.transform.SetParent(_stand.transform, worldPositionStays: true);
                    // Only mesh colliders that have a mesh, boxes, spheres and capsules are
                    // copied; any other shape has its empty piece destroyed and is left out of
                    // Count.
                    switch (collider)
                    {
                        case MeshCollider meshCollider when meshCollider.sharedMesh != null:
                            {
                                MeshCollider copy = piece.AddComponent<MeshCollider>();
                                copy.cookingOptions = meshCollider.cookingOptions;
                                copy.convex = meshCollider.convex;
                                copy.sharedMesh = meshCollider.sharedMesh;
                                break;
                            }
                        case BoxCollider boxCollider:
                            {
                                BoxCollider copy = piece.AddComponent<BoxCollider>();
                                copy.center = boxCollider.center;
                                copy.size = boxCollider.size;
                                break;
                            }
                        case SphereCollider sphereCollider:
                            {
                                SphereCollider copy = piece.AddComponent<SphereCollider>();
                                copy.center = sphereCollider.center;
                                copy.radius = sphereCollider.radius;
                                break;
                            }
                        case CapsuleCollider capsuleCollider:
                            {
                                CapsuleCollider copy = piece.AddComponent<CapsuleCollider>();
                                copy.center = capsuleCollider.center;
                                copy.radius = capsuleCollider.radius;
                                copy.height = capsuleCollider.height;
                                copy.direction = capsuleCollider.direction;
                                break;
                            }
                        default:
                            UnityEngine.Object.DestroyImmediate(piece);
                            continue;
                    }
                    // Number of copies made; when it is zero, Height and Nearest return null.
                    Count++;
                }
            }
            // Pushes the new transforms into the physics scene so raycasts in the same frame see
            // the copies without waiting for a simulation step.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Casts one ray straight down from (x, fromY, z) for depth units on all layers, ignoring
        /// triggers, and returns the highest hit on a copy, or null. Hits on other scene colliders
        /// are dropped, so the real geometry cannot hide the copies. With fromY 40 and depth 80 the
        /// ray spans y 40 to -40.
        /// </summary>
        public float? Height(float x, float z, float fromY, float depth)
        {
            float? result = null;
            foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(x, fromY, z), Vector3.down, depth, -1, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.transform.IsChildOf(_stand.transform) && (!result.HasValue || hit.point.y > result.Value))
                {
                    result = hit.point.y;
                }
            }
            return result;
        }

        /// <summary>
        /// Casts rays in the 26 directions whose components are each -1, 0 or 1, leaving out the
        /// zero vector. Normalizing gives the diagonals the same max reach as the axes. Returns the
        /// shortest distance to a copy along those directions, or null if none lies within max.
        /// </summary>
        public float? Nearest(Vector3 at, float max = 50f)
        {
            float? result = null;
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    for (int k = -1; k <= 1; k++)
                    {
                        if (i != 0 || j != 0 || k != 0)
                        {
                            foreach (RaycastHit hit in Physics.RaycastAll(at, new Vector3(i, j, k).normalized, max, -1, QueryTriggerInteraction.Ignore))
                            {
                                if (hit.collider.transform.IsChildOf(_stand.transform) && (!result.HasValue || hit.distance < result.Value))
                                {
                                    result = hit.distance;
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
            // ToList takes a snapshot first, because reparenting during the loop would change the
            // child list being enumerated.
            foreach (Transform clone in _stand.transform.Cast<Transform>().ToList())
            {
                clone.SetParent(holder, worldPositionStays: true);
            }
        }

        public void Dispose()
        {
            // Destroys the stand and any copies still under it; copies already handed over by
            // MoveInto are kept.
            UnityEngine.Object.DestroyImmediate(_stand);
            Physics.SyncTransforms();
        }
    }

    /// <summary>
    /// First-seen world position of each segment wall; Place sets each wall to this home plus an
    /// offset.
    /// </summary>
    private static readonly Dictionary<Transform, Vector3> NativeWalls = new Dictionary<Transform, Vector3>();

    /// <summary>
    /// Offset last recorded for each lifted root, found by LiftOf as it walks up the parents.
    /// </summary>
    private static readonly Dictionary<Transform, Vector3> LiftedUnits = new Dictionary<Transform, Vector3>();

    private static readonly Dictionary<FogSphereOrigin, FogStart> NativeFog = new Dictionary<FogSphereOrigin, FogStart>();

    /// <summary>
    /// Harmony field reference to OrbFogHandler's origins array, which Follow indexes by round
    /// slot.
    /// </summary>
    private static readonly AccessTools.FieldRef<OrbFogHandler, FogSphereOrigin[]> Origins = AccessTools.FieldRefAccess<OrbFogHandler, FogSphereOrigin[]>("origins");

    /// <summary>
    /// Distance on z from the statue back to the peak line; MeasurePeakLine replaces this value
    /// when it finds both a statue and a Peak progress point.
    /// </summary>
    public static float PeakLineBeforeStatue = 137f;

    /// <summary>
    /// Maps each sky copy made by LiftSky to its source profile; Reset destroys the keys.
    /// </summary>
    private static readonly Dictionary<DayNightProfile, DayNightProfile> LiftedSkies = new Dictionary<DayNightProfile, DayNightProfile>();

    private static readonly Dictionary<Transform, Vector3> NativeCutouts = new Dictionary<Transform, Vector3>();

    /// <summary>
    /// Clears the records without moving anything back, so the next Place, Follow or RecordHomes
    /// takes the current positions as new homes.
    /// </summary>
    public static void Reset()
    {
        NativeWalls.Clear();
        NativeFog.Clear();
        NativeCutouts.Clear();
        LiftedUnits.Clear();
        foreach (DayNightProfile clone in LiftedSkies.Keys)
        {
            if (clone != null)
            {
                // Only the sky copies are destroyed; the source profiles are left alone.
                UnityEngine.Object.Destroy(clone);
            }
        }
        LiftedSkies.Clear();
    }

    /// <summary>
    /// Vectors with squared length under 0.01 (length under 0.1) become zero, so Lift and Lifted
    /// treat them as no offset; for example, (0.05,0,0.05) has squared length 0.005 and snaps to
    /// zero.
    /// </summary>
    public static Vector3 Snap(Vector3 v)
    {
        if (!(v.sqrMagnitude < 0.01f))
        {
            return v;
        }
        return Vector3.zero;
    }

    /// <summary>
    /// Moves the unit relative to where it stands now, so two calls move it twice, while
    /// LiftedUnits keeps only the last offset.
    /// </summary>
    public static void Lift(GameObject unit, Vector3 offset)
    {
        if (unit == null || offset == Vector3.zero)
        {
            return;
        }
        unit.transform.position += offset;
        Lifted(unit, offset);
    }

    /// <summary>
    /// Bookkeeping for a unit that has already been moved: records its offset, then moves spawner
    /// pool thresholds by the z part and wind height bands by the y part. Nothing guards against a
    /// second call, so calling it twice adds the offset twice.
    /// </summary>
    public static void Lifted(GameObject unit, Vector3 offset)
    {
        if (unit == null || offset == Vector3.zero)
        {
            return;
        }
        LiftedUnits[unit.transform] = offset;
        // Counts pool entries touched; it is used only for the log line.
        int moved = 0;
        foreach (Spawner spawner in unit.GetComponentsInChildren<Spawner>(includeInactive: true))
        {
            if (spawner.heightBasedSpawnPools == null)
            {
                continue;
            }
            foreach (Spawner.HeightBasedSpawnListEntry pool in spawner.heightBasedSpawnPools)
            {
                pool.minimumZ += offset.z;
                moved++;
            }
        }
        foreach (WindHeightEffect wind in unit.GetComponentsInChildren<WindHeightEffect>(includeInactive: true))
        {
            wind.fromHeight += offset.y;
            wind.toHeight += offset.y;
        }
        if (moved > 0)
        {
            Plugin.Log.LogInfo($"[Rounds] {unit.name}: {moved} spawn pool lines moved up by {offset.z:F0} m");
        }
    }

    /// <summary>
    /// Walks from t up through its ancestors and returns the offset of the nearest recorded root,
    /// or zero when none is found.
    /// </summary>
    public static Vector3 LiftOf(Transform t)
    {
        while (t != null)
        {
            if (LiftedUnits.TryGetValue(t, out Vector3 lift))
            {
                return lift;
            }
            t = t.parent;
        }
        return Vector3.zero;
    }

    /// <summary>
    /// Returns p itself when it is null, when offset.y is zero, or when neither parameter list
    /// holds a HeightFog entry. Otherwise it instantiates a copy, raises each HeightFog value in
    /// both lists by offset.y, and records the copy. Each call makes a new copy.
    /// </summary>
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
        if (!(p.globalShaderFloats ?? Array.Empty<ShaderParameters>()).Any(HeightFog))
        {
            if (!(p.globalStaticShaderFloats ?? Array.Empty<ShaderParameters>()).Any(HeightFog))
            {
                return p;
            }
        }
        DayNightProfile lifted = UnityEngine.Object.Instantiate(p);
        // Instantiate adds "(Clone)" to the name, so the source name is put back.
        lifted.name = p.name;
        foreach (ShaderParameters item in (lifted.globalShaderFloats ?? Array.Empty<ShaderParameters>()).Concat(lifted.globalStaticShaderFloats ?? Array.Empty<ShaderParameters>()))
        {
            if (HeightFog(item))
            {
                item.paramValue += offset.y;
            }
        }
        LiftedSkies[lifted] = p;
        Plugin.Log.LogInfo($"[Rounds] sky {p.name}: height fog lifted by {offset.y:F0} m");
        return lifted;
    }

    /// <summary>
    /// Records homes for every fog origin (inactive ones included), both walls of each segment, and
    /// each zone of the first cutout handler found. Entries already recorded are kept, so a later
    /// call after objects have moved does not overwrite their homes.
    /// </summary>
    public static void RecordHomes(MapHandler mh)
    {
        foreach (FogSphereOrigin origin in UnityEngine.Object.FindObjectsByType<FogSphereOrigin>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (!NativeFog.ContainsKey(origin))
            {
                NativeFog[origin] = new FogStart
                {
                    Position = origin.transform.position,
                    Height = origin.moveOnHeight,
                    Forward = origin.moveOnForward
                };
            }
        }
        foreach (MapHandler.MapSegment segment in mh.segments)
        {
            // A null segment yields two null walls, and both are skipped.
            foreach (GameObject wall in new[] { segment?.wallNext, segment?.wallPrevious })
            {
                if (wall != null && !NativeWalls.ContainsKey(wall.transform))
                {
                    NativeWalls[wall.transform] = wall.transform.position;
                }
            }
        }
        FogCutoutHandler fogCutoutHandler = UnityEngine.Object.FindFirstObjectByType<FogCutoutHandler>(FindObjectsInactive.Include);
        if (fogCutoutHandler != null && fogCutoutHandler.cutoutZones != null)
        {
            foreach (FogCutoutZone fogCutoutZone in fogCutoutHandler.cutoutZones)
            {
                if (fogCutoutZone != null && !NativeCutouts.ContainsKey(fogCutoutZone.transform))
                {
                    NativeCutouts[fogCutoutZone.transform] = fogCutoutZone.transform.position;
                }
            }
        }
    }

    /// <summary>
    /// Places the fog origin for r.Slot at home + Offset + FogShift and raises its moveOnHeight and
    /// moveOnForward by the y and z of Offset. The next wall moves with the fog shift and the
    /// previous wall without it. A slot past the end of either array skips that part, and prime
    /// skips the cutout step. Home (0,0,500), Offset (0,200,1000) and FogShift (0,0,-20) give
    /// (0,200,1480).
    /// </summary>
    public static void Follow(Round r, bool prime = false)
    {
        OrbFogHandler fog = Zorro.Core.Singleton<OrbFogHandler>.Instance;
        FogSphereOrigin[] origins = fog != null ? Origins(fog) : null;
        FogSphereOrigin origin = origins != null && r.Slot < origins.Length ? origins[r.Slot] : null;
        if (origin != null)
        {
            if (!NativeFog.TryGetValue(origin, out var home))
            {
                NativeFog[origin] = home = new FogStart
                {
                    Position = origin.transform.position,
                    Height = origin.moveOnHeight,
                    Forward = origin.moveOnForward
                };
            }
            origin.transform.position = home.Position + r.Offset + r.FogShift;
            origin.moveOnHeight = home.Height + r.Offset.y;
            origin.moveOnForward = home.Forward + r.Offset.z;
        }
        MapHandler map = Zorro.Core.Singleton<MapHandler>.Instance;
        if (map != null && r.Slot < map.segments.Length)
        {
            Place(map.segments[r.Slot].wallNext, r.Offset + r.FogShift);
            Place(map.segments[r.Slot].wallPrevious, r.Offset);
        }
        if (!prime)
        {
            FollowFogCutout(r);
        }
    }

    /// <summary>
    /// Moves every cutout zone, not just the slot's, to home + Offset, then selects zone min(Slot,
    /// last). With 3 zones and slot 5, zone 2 is selected and index becomes 3. This lookup leaves
    /// out inactive handlers, unlike RecordHomes.
    /// </summary>
    private static void FollowFogCutout(Round r)
    {
        FogCutoutHandler fogCutoutHandler = UnityEngine.Object.FindFirstObjectByType<FogCutoutHandler>();
        if (fogCutoutHandler == null || fogCutoutHandler.cutoutZones == null || fogCutoutHandler.cutoutZones.Length == 0)
        {
            return;
        }
        foreach (FogCutoutZone fogCutoutZone in fogCutoutHandler.cutoutZones)
        {
            if (fogCutoutZone != null)
            {
                Transform zone = fogCutoutZone.transform;
                if (!NativeCutouts.TryGetValue(zone, out Vector3 home))
                {
                    NativeCutouts[zone] = home = fogCutoutZone.transform.position;
                }
                fogCutoutZone.transform.position = home + r.Offset;
            }
        }
        int index = Mathf.Min(r.Slot, fogCutoutHandler.cutoutZones.Length - 1);
        // The selection call runs only on an active, enabled handler, but index is written either
        // way.
        if (fogCutoutHandler.isActiveAndEnabled)
        {
            fogCutoutHandler.setFogCutoutZone(index);
        }
        fogCutoutHandler.index = index + 1;
    }

    /// <summary>
    /// Hides both walls of the slot; their positions and records stay as they are.
    /// </summary>
    public static void WallsOff(int slot)
    {
        MapHandler map = Zorro.Core.Singleton<MapHandler>.Instance;
        if (map == null || slot >= map.segments.Length)
        {
            return;
        }
        if (map.segments[slot].wallNext != null)
        {
            map.segments[slot].wallNext.SetActive(false);
        }
        if (map.segments[slot].wallPrevious != null)
        {
            map.segments[slot].wallPrevious.SetActive(false);
        }
    }

    /// <summary>
    /// Sets the position from the recorded home, so repeated calls with the same offset leave the
    /// wall in the same place.
    /// </summary>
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

    /// <summary>
    /// Copies root's colliders within reach of at (inactive ones too, and their copies are active),
    /// then casts down from at.y + above over above + 50 units, reaching to at.y - 50. With the
    /// default above of 30, this matches Near's vertical window. Returns at's x and z with the
    /// highest hit, or null; the using block destroys the copies.
    /// </summary>
    public static Vector3? GroundIn(GameObject root, Vector3 at, float reach = 15f, float above = 30f)
    {
        if (root == null)
        {
            return null;
        }
        using GroundProbe probe = new GroundProbe(root.GetComponentsInChildren<Collider>(includeInactive: true), at, reach);
        float? height = probe.Height(at.x, at.z, at.y + above, above + 50f);
        if (!height.HasValue)
        {
            return null;
        }
        return new Vector3(at.x, height.Value, at.z);
    }

    /// <summary>
    /// Builds a world-space box around a collider from its local bounds: a mesh's bounds, the box
    /// itself, a cube of side 2r for a sphere, and for a capsule a cube of side max(2r, height),
    /// which covers any direction. Returns false for other shapes.
    /// </summary>
    public static bool BoxOf(Collider c, out Bounds box)
    {
        box = default;
        Bounds bounds;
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
                bounds = new Bounds(cc.center, Vector3.one * Mathf.Max(cc.radius * 2f, cc.height));
                break;
            default:
                return false;
        }
        Matrix4x4 toWorld = c.transform.localToWorldMatrix;
        // Starts as a zero-size box at the moved center so that Encapsulate grows from there; a
        // default Bounds would also take in the world origin.
        box = new Bounds(toWorld.MultiplyPoint3x4(bounds.center), Vector3.zero);
        for (int i = 0; i < 8; i++)
        {
            Vector3 extents = bounds.extents;
            // The bits of i pick the sign of each extent; i = 5 (binary 101) gives the corner +x,
            // -y, +z.
            box.Encapsulate(toWorld.MultiplyPoint3x4(bounds.center + new Vector3((i & 1) == 0 ? -extents.x : extents.x, (i & 2) == 0 ? -extents.y : extents.y, (i & 4) == 0 ? -extents.z : extents.z)));
        }
        return true;
    }

    /// <summary>
    /// A collider counts as near when its world box reaches from 50 below to 30 above at.y, and its
    /// xz rectangle lies within reach of at horizontally.
    /// </summary>
    private static bool Near(Collider c, Vector3 at, float reach)
    {
        if (!BoxOf(c, out Bounds box))
        {
            return false;
        }
        if (box.max.y < at.y - 50f || box.min.y > at.y + 30f)
        {
            return false;
        }
        // The gap is zero inside the box's span; for a box with x from 10 to 20, at.x 25 gives dx
        // 5 and at.x 15 gives 0.
        float dx = Mathf.Max(0f, Mathf.Max(box.min.x - at.x, at.x - box.max.x));
        float dz = Mathf.Max(0f, Mathf.Max(box.min.z - at.z, at.z - box.max.z));
        return dx * dx + dz * dz <= reach * reach;
    }

    /// <summary>
    /// When a round is running, this skips the original check. The answer is false when the local
    /// character is missing or dead or the point has no transform. The last (summit) point counts
    /// only on the last round, once the player is past the peak line. The current slot's point
    /// compares player z minus the round's z offset with the point's unshifted z. Any other point
    /// is false.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MountainProgressHandler), "CheckReached")]
    private static bool Reached(MountainProgressHandler __instance, MountainProgressHandler.ProgressPoint point, ref bool __result)
    {
        Round round = RunDirector.CurrentRound;
        if (round == null)
        {
            return true;
        }
        __result = false;
        Character me = Character.localCharacter;
        int index = Array.IndexOf(__instance.progressPoints, point);
        bool summit = index == __instance.progressPoints.Length - 1;
        if (me == null || me.data.dead || point.transform == null)
        {
            return false;
        }
        if (summit)
        {
            __result = round.Last && me.Center.z > PeakLine(round);
        }
        else if (index == round.Slot)
        {
            // With an offset z of 1000 and a point at z 400, a player at z 1450 gives 450 > 400,
            // so the point counts as reached.
            __result = me.Center.z - round.Offset.z > point.transform.position.z;
        }
        return false;
    }

    /// <summary>
    /// Same peak rule as the summit case above, applied to any position passed in.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MountainProgressHandler), "IsAtPeak", typeof(Vector3))]
    private static bool AtPeak(Vector3 position, ref bool __result)
    {
        Round round = RunDirector.CurrentRound;
        if (round == null)
        {
            return true;
        }
        __result = round.Last && position.z > PeakLine(round);
        return false;
    }

    /// <summary>
    /// With no statue it returns float.MaxValue, so no z value passes the peak line.
    /// </summary>
    public static float PeakLine(Round r)
    {
        if (r.Statue == null)
        {
            return float.MaxValue;
        }
        return r.Statue.position.z - PeakLineBeforeStatue;
    }

    /// <summary>
    /// Sets the distance between the statue in todayTop and the last progress point with the Peak
    /// biome, since the loop keeps the final match. A statue at z 900 and a point at z 760 give
    /// 140. If either one is missing, the previous value stays.
    /// </summary>
    public static void MeasurePeakLine(GameObject todayTop)
    {
        MountainProgressHandler progress = Zorro.Core.Singleton<MountainProgressHandler>.Instance;
        Peak.ScoutStatue statue = todayTop != null ? todayTop.GetComponentInChildren<Peak.ScoutStatue>(includeInactive: true) : null;
        MountainProgressHandler.ProgressPoint peakPoint = null;
        if (progress != null && progress.progressPoints != null)
        {
            foreach (MountainProgressHandler.ProgressPoint point in progress.progressPoints)
            {
                if (point != null && point.transform != null && point.biome == Biome.BiomeType.Peak)
                {
                    peakPoint = point;
                }
            }
        }
        if (statue != null && peakPoint != null)
        {
            PeakLineBeforeStatue = statue.transform.position.z - peakPoint.transform.position.z;
        }
    }
}
