/*
 * Builds a text report on how the peak is laid out and takes pictures of it, as a coroutine run by
 * the auto test driver. It first notes the island, memory use, peak handlers, statues, progress
 * points, segments 3 and 4 and the map's children, and writes that part to peak_report.txt before
 * the jump. Then it jumps to the Kiln segment and waits. It photographs each peak handler and
 * statue, maps each statue's summit through Summit, notes the walls, fog and end campfires, and
 * writes the whole report again. Every line goes both to the driver and to one shared
 * StringBuilder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Profiling;
using Zorro.Core;

namespace BiomePicker.Dev;

/// <summary>
/// Reports what the peak is made of and takes pictures of it. The report covers the peak handlers, the statues,
/// the progress points, the segments' walls, the fog and the end campfires, and is written to peak_report.txt.
/// </summary>
internal static class PeakLab
{
    // MAIN THREAD ONLY.

    public static IEnumerator Run(AutoTestDriver t)
    {
        StringBuilder sb = new();
        // Each line is sent to the driver and also appended to sb, so the report file holds the
        // same lines the driver logged.
        void Note(string s) { t.Note(s); sb.AppendLine(s); }

        MapHandler map = Singleton<MapHandler>.Instance;
        Note($"island {map.gameObject.scene.name}, biomes {string.Join(",", map.biomes)}");
        // Sizes are whole megabytes by integer division: 1,572,863 bytes is 1.49 MB and prints as
        // 1.
        Note($"memory: Unity reserved {Profiler.GetTotalReservedMemoryLong() / (1024 * 1024)} MB, " +
          $"allocated {Profiler.GetTotalAllocatedMemoryLong() / (1024 * 1024)} MB, " +
          $"managed {GC.GetTotalMemory(false) / (1024 * 1024)} MB; " +
          $"{UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length} renderers in the scene");
        foreach (PeakHandler h in UnityEngine.Object.FindObjectsByType<PeakHandler>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
            Note($"PeakHandler {MapDump.Path(h.transform)} at {h.transform.position:F1} active {h.gameObject.activeInHierarchy}; " +
              $"peakSequence {MapDump.Path(h.peakSequence?.transform)} at {h.peakSequence?.transform.position:F1}");
        foreach (Peak.ScoutStatue st in UnityEngine.Object.FindObjectsByType<Peak.ScoutStatue>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
            Note($"ScoutStatue {MapDump.Path(st.transform)} at {st.transform.position:F1}");
        MountainProgressHandler progress = Singleton<MountainProgressHandler>.Instance;
        // When no handler instance is found, the progress points are skipped.
        if (progress != null)
            foreach (MountainProgressHandler.ProgressPoint p in progress.progressPoints)
                Note($"progress point {p.title} biome {p.biome} at {p.transform?.position:F1}");
        Note($"respawnThePeak {MapDump.Path(map.respawnThePeak)} at {map.respawnThePeak?.position:F1}");
        // Segments are indexed directly, so map.segments needs at least five entries here.
        for (int i = 3; i <= 4; i++)
            Note($"segment {i}: parent {MapDump.Path(map.segments[i].segmentParent?.transform)} " +
              $"campfire {MapDump.Path(map.segments[i].segmentCampfire?.transform)}");
        foreach (Transform c in map.transform)
            Note($"map child {c.name} [{(c.gameObject.activeSelf ? "on" : "off")}] at {c.position:F1}");
        // Writing the report here puts the first part on disk before the segment jump and the
        // renders that follow.
        MapDump.Write("peak_report.txt", sb.ToString());

        MapHandler.JumpToSegment(Segment.TheKiln);
        // Realtime seconds are unscaled, so a changed time scale does not stretch or shorten the
        // eight-second wait.
        yield return new WaitForSecondsRealtime(8f);

        // Handlers are numbered in the order they are found, and FindObjectsSortMode.None does not
        // fix that order.
        int pi = 0;
        foreach (PeakHandler h in UnityEngine.Object.FindObjectsByType<PeakHandler>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            Vector3 p = h.transform.position;
            // The camera sits 25 m along x, 20 m up and 25 m back from the handler and looks at
            // it: a handler at (0,100,0) gives a camera at (25,120,-25).
            Shots.Shot($"peak_handler_{pi++}", p + new Vector3(25f, 20f, -25f), p);
        }

        int si = 0;
        foreach (Peak.ScoutStatue st in UnityEngine.Object.FindObjectsByType<Peak.ScoutStatue>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            Vector3 p = st.transform.position;
            // This shows whether the statue is active after the jump, next to the state listed
            // before it.
            Note($"statue {si} active now {st.gameObject.activeInHierarchy}, forward {st.transform.forward:F2}");
            // The camera is 8 m in front of the statue and 4 m up, and looks at a point 1 m above
            // its foot.
            Shots.Shot($"peak_statue_{si}", p + st.transform.forward * 8f + Vector3.up * 4f, p + Vector3.up);
            // The 0.1 m forward offset keeps the view from pointing straight down, because
            // LookRotation cannot build a rotation from a direction parallel to its up vector.
            Shots.Shot($"peak_top_{si}", p + Vector3.up * 70f + st.transform.forward * 0.1f, p);
            Summit(st.transform, Note);
            si++;
        }

        // Each segment's walls: colliders, their bounds, renderers and components.
        for (int seg = 0; seg < map.segments.Length; seg++)
            foreach ((string which, GameObject wall) in new[]
                     { ("next", map.segments[seg].wallNext), ("previous", map.segments[seg].wallPrevious) })
            {
                if (wall == null) { Note($"segment {seg} wall {which}: none"); continue; }
                // The first collider replaces the default box instead of being encapsulated into
                // it, so the box is not stretched to the world origin. With no colliders the box
                // stays zero.
                Bounds b = default;
                int cc = 0;
                foreach (Collider cd in wall.GetComponentsInChildren<Collider>(true))
                    if (cc++ == 0) b = cd.bounds; else b.Encapsulate(cd.bounds);
                Note($"segment {seg} wall {which}: {MapDump.Path(wall.transform)} self {wall.activeSelf} " +
                  $"in hierarchy {wall.activeInHierarchy} at {wall.transform.position:F1}, {cc} colliders " +
                  $"(trigger {wall.GetComponentsInChildren<Collider>(true).Count(c => c.isTrigger)}) " +
                  $"box {b.center:F0} size {b.size:F0}, renderers {wall.GetComponentsInChildren<Renderer>(true).Length}, " +
                  $"components {string.Join(",", wall.GetComponents<Component>().Select(c => c.GetType().Name))}");
            }

        // The fog origins.
        foreach (FogSphereOrigin fog in UnityEngine.Object.FindObjectsByType<FogSphereOrigin>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
            Note($"fog origin {MapDump.Path(fog.transform)} at {fog.transform.position:F1}, size {fog.size:F0}, " +
              $"moves on height {fog.moveOnHeight:F0} / z {fog.moveOnForward:F0}, fog off {fog.disableFog}");
        // The fog cut-out zones.
        foreach (FogCutoutHandler fch in UnityEngine.Object.FindObjectsByType<FogCutoutHandler>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
            for (int k = 0; k < fch.cutoutZones.Length; k++)
                if (fch.cutoutZones[k] != null)
                    Note($"fog cut-out zone {k} {MapDump.Path(fch.cutoutZones[k].transform)} at " +
                      $"{fch.cutoutZones[k].transform.position:F1}, min {fch.cutoutZones[k].min:F0} " +
                      $"max {fch.cutoutZones[k].max:F0} amount {fch.cutoutZones[k].amount:F2} " +
                      $"transition {fch.cutoutZones[k].transitionPoint:F0}");

        // Where each segment's end campfire is.
        for (int seg = 0; seg < map.segments.Length; seg++)
        {
            // Segments without a campfire object, or whose campfire has no Campfire component, get
            // no line.
            GameObject camp = map.segments[seg].segmentCampfire;
            Campfire fire = camp != null ? camp.GetComponentInChildren<Campfire>(true) : null;
            if (fire != null)
                Note($"segment {seg} end campfire {MapDump.Path(fire.transform)} at {fire.transform.position:F1}");
        }

        // The whole report is written again, now with the lines added after the jump.
        MapDump.Write("peak_report.txt", sb.ToString());
    }

    /// <summary>
    /// The summit around a statue, without a camera: the colliders of each part of its pillar in numbers, and a
    /// top-down map of the ground around it, one letter per topmost object with its height above the statue.
    /// </summary>
    private static void Summit(Transform statue, Action<string> note)
    {
        // The statue must have a parent, because its siblings are taken as the parts of the
        // pillar.
        Transform pillar = statue.parent;
        Vector3 o = statue.position;
        note($"summit of {MapDump.Path(pillar)}: statue at {o:F1}");
        foreach (Transform part in pillar)
        {
            // Trigger colliders are dropped, so only solid geometry counts toward each part's box.
            Collider[] cs = part.GetComponentsInChildren<Collider>(true).Where(x => !x.isTrigger).ToArray();
            if (cs.Length == 0) { note($"  {part.name} [{(part.gameObject.activeSelf ? "on" : "off")}] no solid colliders, at {part.position - o:F1}"); continue; }
            Bounds b = cs[0].bounds;
            foreach (Collider c in cs) b.Encapsulate(c.bounds);
            note($"  {part.name} [{(part.gameObject.activeSelf ? "on" : "off")}] {cs.Length} colliders, " +
                 $"box {b.min - o:F1} .. {b.max - o:F1}");
        }

        // A name's position in names is its letter. Rows are collected first so that the legend
        // can be printed before them.
        List<string> names = new(), rows = new();
        // z runs from 30 down to -30 and x from -30 to 30, both in 2 m steps, which gives 31 rows
        // of 31 cells.
        for (float nz = 30f; nz >= -30f; nz -= 2f)
        {
            StringBuilder row = new();
            for (float nx = -30f; nx <= 30f; nx += 2f)
            {
                // The variable any records whether a hit has been kept, because a default hit's
                // point cannot be told apart from a real one.
                RaycastHit hit = default;
                bool any = false;
                // All hits, characters' bodies skipped.
                foreach (RaycastHit h in Physics.RaycastAll(new Vector3(o.x + nx, o.y + 60f, o.z + nz),
                             Vector3.down, 140f, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (h.collider.GetComponentInParent<Character>() != null) continue;
                    // Of all hits, the one with the highest point is kept. The ray starts 60 m
                    // above the statue and runs 140 m down, so it reaches 80 m below.
                    if (!any || h.point.y > hit.point.y) { hit = h; any = true; }
                }

                // An empty cell is six characters wide, the same as a letter followed by a
                // five-wide height, so the columns stay lined up.
                if (!any) { row.Append("   .  "); continue; }
                Transform s = hit.collider.transform;
                // A hit inside the pillar is climbed up to the pillar's direct child, so all
                // pieces of one part share a letter; a hit on the pillar itself stays as it is.
                if (s != pillar && s.IsChildOf(pillar))
                    while (s.parent != pillar) s = s.parent;
                // A part of the pillar by its own name, anything else with its parent's name.
                string nm = s.IsChildOf(pillar) ? s.name : s.parent?.name + "/" + s.name;
                int i = names.IndexOf(nm);
                // A new name takes the next index.
                if (i < 0) { names.Add(nm); i = names.Count - 1; }
                // Letters wrap after 26 names, so index 27 prints as B. A hit 2.5 m above the
                // statue on the first name prints A followed by 2.5 padded to five characters.
                row.Append($"{(char)('A' + i % 26)}{hit.point.y - o.y,5:F1}");
            }

            rows.Add($"  z{nz,4:F0} {row}");
        }

        note("  map from above (x -30..30 every 2 m, letter = top object, height from the statue's foot): " +
             string.Join("; ", names.Select((nm, i) => $"{(char)('A' + i % 26)}={nm}")));
        foreach (string row in rows) note(row);
    }
}
