/*
 * Runs a dev test as a coroutine that follows a chained run round by round and writes its findings
 * to chain_report.txt. When no plan exists, it walks the stock map segment by segment instead. For
 * each round, Run waits for the run director to reach it. It then checks the scout's landing, fog
 * walls, a way onward, light, fog origin and revive statues, warps the scout to the end campfire
 * and lights it to move the run on. Values kept from one iteration to the next let each round
 * judge the switch that led into it: the height before lighting, the camp ground spots, the
 * landing trace, the fog log and the switch views. The static helpers below probe the ground with
 * downward raycasts that skip characters, and they place screenshots.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using BiomePicker.Game;
using Zorro.Core;

namespace BiomePicker.Dev;

/// <summary>
/// Walks a chained run round by round: waits for each join, checks the segment, light, fog,
/// camps and revive statues, lights the end campfire and writes everything to a report.
/// </summary>
internal static class ChainLab
{
    /// <summary>
    /// nadir chooses the Nadir test over the flare test at the summit, and dead is passed through
    /// to that Nadir test. quick and kit are used only on the path without a plan.
    /// </summary>
    public static IEnumerator Run(AutoTestDriver t, bool nadir = false, bool quick = false, bool kit = false, bool dead = false)
    {
        // The report collects every line that is noted, so the file written at the end matches
        // what the driver shows.
        var report = new StringBuilder();
        int problems = 0;
        void note(string s) { t.Note(s); report.AppendLine(s); }
        // Each failed check adds one to problems, and the line gets an "ok" or "FAIL" prefix of
        // equal width so the results line up.
        void check(bool ok, string what) { if (!ok) problems++; note((ok ? "  ok   " : "  FAIL ") + what); }

        // && binds tighter than ||, so the error clause is met only when the round table has
        // finished and also holds an error. The wait also ends once the director is active or
        // there is no plan at all.
        yield return t.WaitFor(() => RunDirector.Active || RunDirector.Plan == null
                                     || !RoundTable.Busy && RoundTable.Error != null, 120f, "rounds set up");
        // With no plan there are no rounds to walk, so the stock map is checked instead, and the
        // report is still written before leaving.
        if (RunDirector.Plan == null)
        {
            yield return Vanilla(t, note, check, nadir, quick, kit);
            note($"== {problems} problem(s)");
            MapDump.Write("chain_report.txt", report.ToString());
            yield break;
        }

        // The round table's own summary starts the report whether or not the director started.
        note(RoundTable.Report);
        if (!RunDirector.Active)
        {
            note("BiomePicker not active: " + RoundTable.Error);
            MapDump.Write("chain_report.txt", report.ToString());
            yield break;
        }
        // The check passes when there is no notice or when the notice does not contain
        // "BiomePicker".
        var notice = LostCityNotice();
        check(notice == null || !notice.Contains("BiomePicker"), "Lost City's notice: " + (notice ?? "none"));
        note($"fake items added to the pickup list: {CopyFixups.FakeItemsAdded}");
        // Byte counts are divided by 1048576 (2^20) in integer division, so for example 3221225472
        // bytes prints as 3072 MB and any remainder is dropped.
        note($"memory: Unity reserved {UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong() / 1048576} MB, allocated {UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() / 1048576} MB, "
             + $"graphics {UnityEngine.Profiling.Profiler.GetAllocatedMemoryForGraphicsDriver() / 1048576} MB, managed {System.GC.GetTotalMemory(false) / 1048576} MB; "
             + $"{UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length} renderers in the scene");
        // Only rounds that have a unit and whose source is not "today" are listed, since only
        // these come from copies.
        foreach (var r in RoundTable.Rounds.Where(x => x.Unit != null && x.Source != "today"))
            note($"  singletons in {r.Id} copy: " + string.Join(", ", CopyFixups.Singletons(r.Unit)));

        var map = Singleton<MapHandler>.Instance;

        // Checks the current slot's two fog walls against the campfires, measuring distance along
        // world z only. The wall ahead must be active, 10 to 80 m past the end campfire and within
        // 350 m of its height. The wall behind must be 10 to 250 m before the start campfire. For
        // example, a wall at z 540 with the end fire at z 500 is 40 m past and passes.
        // prev.EndCamp must hold a campfire.
        void Walls(Round round, Round prev)
        {
            var seg = map.segments[round.Slot];
            var startFire = prev.EndCamp.GetComponentInChildren<Campfire>(true).transform.position;
            var endFire = round.EndCamp != null ? round.EndCamp.GetComponentInChildren<Campfire>(true) : null;
            if (seg.wallNext != null && endFire != null)
            {
                var w = seg.wallNext.transform.position;
                var f = endFire.transform.position;
                check(seg.wallNext.activeInHierarchy && w.z - f.z > 10f && w.z - f.z < 80f && Mathf.Abs(w.y - f.y) < 350f,
                      $"fog wall ahead: on {seg.wallNext.activeInHierarchy}, {w.z - f.z:F0} m past the end campfire, its middle {w.y - f.y:F0} m above it");
            }
            if (seg.wallPrevious != null)
            {
                var w = seg.wallPrevious.transform.position;
                check(seg.wallPrevious.activeInHierarchy && startFire.z - w.z > 10f && startFire.z - w.z < 250f && Mathf.Abs(w.y - startFire.y) < 350f,
                      $"fog wall behind: on {seg.wallPrevious.activeInHierarchy}, {startFire.z - w.z:F0} m before the start campfire, its middle {w.y - startFire.y:F0} m above it");
            }
            // Both walls of every segment are scanned, and any active wall other than this slot's
            // two is listed as a failure.
            var others = new List<string>();
            for (int k = 0; k < map.segments.Length; k++)
                foreach (var wall in new[] { map.segments[k].wallNext, map.segments[k].wallPrevious })
                    if (wall != null && wall != seg.wallNext && wall != seg.wallPrevious && wall.activeInHierarchy)
                        others.Add($"{MapDump.Path(wall.transform)} at {wall.transform.position:F0}");
            check(others.Count == 0, "no other fog wall on" + (others.Count > 0 ? ": " + string.Join("; ", others) : ""));
        }

        // Fans out seven directions, from 90 degrees left to 90 degrees right in 30-degree steps
        // around the round's forward direction. Each is sampled every metre from 2 to 40 m. A
        // direction stops on a sample with no ground, or where the ground falls more than 6 m from
        // the previous sample. Rises never stop it. The check passes when at least one direction
        // reaches 40 m.
        void WayOn(Round round, Vector3 fire)
        {
            var ahead = Forward(round);
            var ways = new List<string>();
            bool any = false;
            for (int d = -3; d <= 3; d++)
            {
                var dir = Quaternion.Euler(0f, d * 30f, 0f) * ahead;
                float? last = null;
                string stop = null;
                for (int m = 2; m <= 40 && stop == null; m++)
                {
                    var spot = fire + dir * m;
                    float? top = null;
                    // The cast starts 25 m above the sample and runs 55 m, so ground is found from
                    // 25 m above down to 30 m below it. The highest hit that isn't a character
                    // counts.
                    foreach (var h in Physics.RaycastAll(spot + Vector3.up * 25f, Vector3.down, 55f, ~0, QueryTriggerInteraction.Ignore))
                        if (h.collider.GetComponentInParent<Character>() == null && (!top.HasValue || h.point.y > top.Value))
                            top = h.point.y;
                    if (!top.HasValue) stop = $"no ground at {m} m";
                    else if (last.HasValue && last.Value - top.Value > 6f) stop = $"drop {last.Value - top.Value:F0} m at {m} m";
                    last = top;
                }
                if (stop == null) any = true;
                ways.Add($"{d * 30}deg {stop ?? "ground for 40 m"}");
            }
            check(any, "a way on from the base camp: " + string.Join(", ", ways));
        }

        void OnGround(Component statue, string what)
        {
            var (ok, how) = StatueOnGround(statue);
            check(ok, what + " stands on the ground: " + how);
        }

        // Takes the nearest active revive statue within 45 m of the fire. The check fails when
        // there is none or it is already used. The ground check runs even on a used statue, but a
        // used statue is returned as null so the caller only touches one that can still open.
        RespawnChest ReviveStatue(Vector3 fire, string place)
        {
            var chest = Object.FindObjectsByType<RespawnChest>(FindObjectsSortMode.None)
                .Where(c => c.gameObject.activeInHierarchy && Vector3.Distance(c.transform.position, fire) < 45f)
                .OrderBy(c => Vector3.Distance(c.transform.position, fire)).FirstOrDefault();
            check(chest != null && !chest.IsSpent, "revive statue " + place + ": " + (chest != null
                ? MapDump.Path(chest.transform) + (chest.IsSpent ? " (used)" : " (unused)") + $" {Vector3.Distance(chest.transform.position, fire):F0} m from the fire"
                : "none"));
            if (chest != null) OnGround(chest, "revive statue " + place);
            return chest == null || chest.IsSpent ? null : chest;
        }

        // The light grid is captured before any round switches, so rounds without their own light
        // are compared against this one.
        var todayLight = LightVolume.Instance();
        // NaN until the first end campfire is lit. The fall test below is written so that NaN
        // counts as a fall.
        float yBeforeLighting = float.NaN;
        // Ground spots around the last end campfire, measured before lighting and compared after
        // the switch.
        Vector3[] campGround = null;
        // The scout's position at the start serves as round 0's start point.
        var spawn = Character.localCharacter.Center;
        var trace = new List<string>();
        FogLog fogLog = null;
        (string, Vector3, Vector3)[] views = null;

        for (int i = 0; i < RoundTable.Rounds.Count; i++)
        {
            // The loop variable is read by the lambda while the wait runs, before i changes, so
            // each wait is for this round.
            yield return t.WaitFor(() => RunDirector.Current == i, 120f, $"round {i}");
            var r = RoundTable.Rounds[i];
            var me = Character.localCharacter;
            if (i == 0) note($"== round 0: {r}");
            else
            {
                float tw = Time.realtimeSinceStartup;
                // Waits in real time, up to 60 s, for the round's content to turn on. Real time is
                // used because fast mode may have left timeScale at 3.
                while (r.Content != null && !r.Content.activeInHierarchy && Time.realtimeSinceStartup - tw < 60f)
                    yield return null;
                // Height right after the switch, one of the two baselines for the fall check.
                float joined = me.Center.y;
                Shots.Shot($"r{i:00}_{r.Id}_join", Camera.main.transform.position,
                           Camera.main.transform.position + Camera.main.transform.forward * 10f);
                tw = Time.realtimeSinceStartup;
                while (r.EndCamp != null && !r.EndCamp.activeInHierarchy && Time.realtimeSinceStartup - tw < 60f)
                    yield return null;
                // Undoes the 3x speed-up that fast mode set after lighting the previous campfire.
                Time.timeScale = 1f;
                yield return new WaitForSecondsRealtime(Plugin.DevFast.Value ? 2f : 5f);
                note($"== round {i}: {r}");
                var prevFire = RoundTable.Rounds[i - 1].EndCamp?.GetComponentInChildren<Campfire>(true);
                // -1 stands for no previous campfire; the check then fails through the null test.
                float fromFire = prevFire != null ? Vector3.Distance(me.Center, prevFire.transform.position) : -1f;
                check(prevFire != null && fromFire < 25f, $"scout still at the start campfire ({fromFire:F1} m)");
                // A fall is a drop of more than 8 m below either the height at the switch or the
                // height before lighting. The tests are negated greater-than comparisons so NaN
                // fails them. For example, 812.0 before lighting and 801.5 now gives 801.5 > 804.0
                // false, so the scout fell.
                bool fell = !(me.Center.y > joined - 8f) || !(me.Center.y > yBeforeLighting - 8f);
                check(!fell, $"scout didn't fall at the join (y {yBeforeLighting:F1} before lighting, {joined:F1} at the switch, {me.Center.y:F1} now)");
                var startFire = prevFire != null ? prevFire.transform.position : me.Center;
                // The landing trace and the start-ground pieces are printed only after a fall or
                // after a summit camp, where the start ground is built rather than taken from the
                // map.
                if (fell || RoundTable.Rounds[i - 1].SummitCamp)
                {
                    foreach (var l in trace) note("    " + l);
                    foreach (var l in StartGroundReport(r, startFire)) note("    " + l);
                }
                // Any hit that isn't a character within 4 m below the scout's centre counts as
                // ground.
                bool grounded = Physics.RaycastAll(me.Center, Vector3.down, 4f, ~0, QueryTriggerInteraction.Ignore)
                    .Any(h => h.collider.GetComponentInParent<Character>() == null);
                check(grounded, "scout stands on ground");
                // Margin is the fog sphere's size minus the scout's distance from its centre, so
                // it turns negative past the radius. The check passes when the scout spent under
                // 0.05 s in fog or never went more than 2 m past the radius. For example, size 300
                // and distance 301 gives -1 and passes.
                if (fogLog != null)
                    check(fogLog.InFog < 0.05f || fogLog.Margin > -2f,
                          $"no fog cold at the campfire: in the fog {fogLog.InFog:F1} s, cold {fogLog.ColdBefore:F3} -> {fogLog.ColdMax:F3}, "
                          + $"closest {fogLog.Margin:F0} m inside the fog's edge (fog on {fogLog.EnableMax:F2}, {fogLog.Distance:F0} m from its centre then)");
                // The previous round is passed because the wall behind is measured from its end
                // campfire.
                Walls(r, RoundTable.Rounds[i - 1]);
                WayOn(r, startFire);
                foreach (var l in Edges(startFire)) note("  " + l);
                // The views were built before lighting the previous round's campfire, so the after
                // shots carry that round's index and pair with its before shots.
                if (views != null)
                    foreach (var (view, eye, look) in views)
                        Shots.Shot($"r{i - 1:00}_switch_{view}_after", eye, look);
                // The campfire that started this round must still be active and either lit or
                // spent.
                if (prevFire != null)
                    check(prevFire.gameObject.activeInHierarchy
                          && (prevFire.state == Campfire.FireState.Lit || prevFire.state == Campfire.FireState.Spent),
                          $"start campfire {prevFire.state}");
                // Each spot kept before the switch must still have ground no more than 0.6 m below
                // it, or 2.5 m at a summit camp. Lost spots farther than 4.5 m across the ground
                // from the fire are listed but do not fail. For example, a normal camp spot 6 m
                // out with ground 1 m lower is lost, yet the check passes and shows "6m".
                if (campGround != null)
                {
                    bool summit = RoundTable.Rounds[i - 1].SummitCamp;
                    float allowed = summit ? 2.5f : 0.6f;
                    var lost = campGround.Where(g => !GroundAt(g, allowed)).ToList();
                    string lostAt = string.Join(" ", lost.Select(g => $"{Flat(g - startFire):F0}m").Distinct());
                    // A spot with no ground now counts as a 99 m drop. Drop and rise are only
                    // printed for summit camps.
                    float drop = campGround.Select(g => Ground(g) is { } below ? g.y - below.y : 99f).DefaultIfEmpty(0f).Max();
                    float rise = campGround.Select(g => Ground(g) is { } below ? below.y - g.y : 0f).DefaultIfEmpty(0f).Max();
                    check(lost.All(g => Flat(g - startFire) > 4.5f),
                          $"camp ground kept: {campGround.Length - lost.Count}/{campGround.Length} spots{(lost.Count > 0 ? ", lost at " + lostAt : "")}"
                          + (summit ? $" (largest drop {Mathf.Max(0f, drop):F1} m, largest rise {Mathf.Max(0f, rise):F1} m)" : ""));
                }
                // No base-camp statue is expected when this round is in slot 4 and shares its unit
                // with the previous round. That case is covered by the in-content statue branch at
                // the previous round's end campfire, which uses the same two conditions.
                bool statueHere = r.Slot != 4 || r.Unit != RoundTable.Rounds[i - 1].Unit;
                var baseStatue = statueHere ? ReviveStatue(startFire, "at the base camp") : null;
                // Only an unused statue is returned, so the touch always has something that can
                // open.
                if (baseStatue != null)
                    yield return Touch(baseStatue, "revive statue at " + r.Id + "'s base camp", check);
                Shots.Shot($"r{i:00}_{r.Id}_back", me.Center + Vector3.up * 2f,
                           me.Center + Vector3.up * 0.5f - Forward(r) * 20f - Vector3.up * 8f);
            }
            // The game's current segment number must equal the slot this round was placed in.
            check((int)MapHandler.CurrentSegmentNumber == r.Slot, $"segment {MapHandler.CurrentSegmentNumber} (want slot {r.Slot})");
            check(r.Content == null || r.Content.activeInHierarchy, $"content {r.Content?.name} active");
            check(map.segments[r.Slot].segmentParent == r.Content
                  || (i == RoundTable.Rounds.Count - 1 && r.Slot == 4 && map.segments[4].segmentParent == r.Content),
                  "segment table points at the round's content");
            check(map.segments[r.Slot].biome == r.Biome, $"segment biome {map.segments[r.Slot].biome}");
            // A round with no light of its own should be running under today's grid.
            var endLight = r.Light != null ? r.Light : todayLight;
            var curLight = LightVolume.Instance();
            check(curLight == endLight, $"light grid {(curLight == todayLight ? "today's" : curLight?.name)}, offset {curLight?.gridOffset:F1}");
            // Wait for the fog to move to this slot's origin.
            if (i > 0 && r.Slot < 4)
            {
                // Slot 4 is skipped above, so this wait only covers slots with a fog origin of
                // their own.
                var orb = Singleton<OrbFogHandler>.Instance;
                // The origins array is read through the field accessor. The origin stays null when
                // the slot is past its end.
                var origin = orb != null && Origins(orb) is { } os && r.Slot < os.Length ? os[r.Slot] : null;
                float waited = Time.realtimeSinceStartup;
                // Waits up to 90 s until the fog handler is on this slot and its point is within 1
                // m of the slot's origin.
                while (orb != null && origin != null
                       && (orb.currentID != r.Slot
                           || Vector3.Distance(orb.sphere.fogPoint, origin.transform.position) > 1f)
                       && Time.realtimeSinceStartup - waited < 90f)
                    yield return null;
                note($"  fog moved {Time.realtimeSinceStartup - waited:F0} s after the checks began");
                check(orb != null && orb.currentID == r.Slot && origin != null
                      && Vector3.Distance(orb.sphere.fogPoint, origin.transform.position) < 1f,
                      $"fog origin {orb?.currentID} at {orb?.sphere?.fogPoint:F0}, {(r.EndCamp != null && orb != null ? Vector3.Distance(orb.sphere.fogPoint, r.EndCamp.transform.position).ToString("F0") : "?")} m from the end camp; starts at height {origin?.moveOnHeight:F0} / z {origin?.moveOnForward:F0}");
            }
            Shots.Shot($"r{i:00}_{r.Id}_player", Camera.main.transform.position,
                       Camera.main.transform.position + Camera.main.transform.forward * 10f);
            Overview(i, r, map);
            foreach (var e in Effects(r, me)) note("  effects " + e);
            // The start is the previous round's end campfire, or the spawn point for round 0.
            var start = i > 0 ? RoundTable.Rounds[i - 1].EndCamp.GetComponentInChildren<Campfire>(true).transform.position
                              : spawn;
            // The end is the end campfire, except for a summit camp or a missing camp. In those
            // cases it is the summit of the content, falling back to the start when there is no
            // summit.
            var end = r.EndCamp != null && !r.SummitCamp
                      ? r.EndCamp.GetComponentInChildren<Campfire>(true).transform.position
                      : RoundTable.SummitOf(r.Content) ?? start;
            // The island label is "custom", the loaded scene's name for rounds from today's map,
            // or the round's source.
            var who = r.Custom != null ? "custom"
                      : r.Source.StartsWith("today") ? map.gameObject.scene.name
                      : r.Source;
            if (Plugin.DevParity.Value)
                yield return Parity.Sample(t, new Parity.Stage {
                    Id = r.Id, Island = who, Slot = r.Slot, Lift = r.Offset, Unit = r.Unit, Content = r.Content, Start = start, End = end }, note);
            if (i > 0)
            {
                var front = RoundTable.Rounds[i - 1].EndCamp.transform.position + Vector3.up * 4f;
                Shots.Shot($"r{i:00}_{r.Id}_sky", front,
                           front + Forward(r) * 30f + Vector3.up * 12f);
            }
            // The last round ends the loop through the break below, so the rounds after it are not
            // visited and the report is written after the loop.
            if (r.Last)
            {
                // Inactive statues are included in the search, so the active test in the check can
                // tell a hidden statue from a missing one.
                var statue = r.Content != null ? r.Content.GetComponentInChildren<Peak.ScoutStatue>(true) : null;
                check(statue != null && statue.gameObject.activeInHierarchy, $"amulet statue at the last Peak: {(statue != null ? MapDump.Path(statue.transform) : "none")}");
                if (statue != null)
                    note($"  amulet statue at the last Peak: {StatueOnGround(statue).Item2} (a normal run: 3.04 m)");
                var peak = Singleton<PeakHandler>.Instance;
                check(peak != null && r.Content != null && peak.transform.IsChildOf(r.Content.transform),
                      $"PeakHandler is the last biome's: {(peak != null ? MapDump.Path(peak.transform) : "none")}");
                // Slot 3's parent must lie inside the last round's unit.
                check(map.segments[3].segmentParent != null
                      && map.segments[3].segmentParent.transform.parent != null
                      && r.Unit != null
                      && map.segments[3].segmentParent.transform.IsChildOf(r.Unit.transform),
                      "slot 3 points into the last biome's object (the Nadir jump hides it)");
                var progress = Singleton<MountainProgressHandler>.Instance;
                if (statue != null && progress != null)
                {
                    var beside = statue.transform.position;
                    // The statue's spot must be past the peak line while the scout's current spot
                    // must not be, so the line falls between them.
                    check(progress.IsAtPeak(beside) && !progress.IsAtPeak(me.Center),
                          $"the Peak line: at the statue {progress.IsAtPeak(beside)}, at the start {progress.IsAtPeak(me.Center)}");
                    Shots.Shot($"r{i:00}_amulet_statue", beside + statue.transform.forward * 6f + Vector3.up * 3f,
                               beside + Vector3.up * 1.5f);
                    var summit = RoundTable.SummitOf(r.Content);
                    if (summit.HasValue)
                    {
                        // Sent to all clients. The scout lands 2 m above the summit and the test
                        // waits 3 s before the shot.
                        me.photonView.RPC("WarpPlayerRPC", RpcTarget.All, summit.Value + Vector3.up * 2f, false);
                        yield return new WaitForSecondsRealtime(3f);
                        Shots.Shot($"r{i:00}_summit_view", me.Center + Vector3.up * 2f,
                                   me.Center - Forward(r) * 40f - Vector3.up * 25f);
                        note($"  the summit at {summit.Value.y:F0} m");
                        yield return nadir
                            ? Parity.NadirTest(t, statue, map.gameObject.scene.name, r.Unit, check, note, null, dead)
                            : Parity.FlareTest(t, summit.Value, check, note);
                    }
                }
                break;
            }

            // Inactive children are searched so the check can report a campfire that exists but is
            // off.
            var endFire = r.EndCamp != null ? r.EndCamp.GetComponentInChildren<Campfire>(true) : null;
            check(endFire != null && endFire.gameObject.activeInHierarchy,
                  "end campfire " + (endFire != null ? MapDump.Path(endFire.transform) : "none") + " active");
            // With no end campfire there is nothing to light, so the run's remaining rounds are
            // skipped.
            if (endFire == null) break;
            if (r.SummitCamp)
            {
                var chest = r.EndCamp.GetComponentInChildren<RespawnChest>(true);
                check(chest != null && chest.gameObject.activeInHierarchy, "summit camp has a revive statue");
                if (chest != null) OnGround(chest, "summit camp's revive statue");
                check(r.SummitGrounded, "summit camp measured onto the summit while building");
                var campAt = endFire.transform.position;
                var fireRoot = endFire.transform;
                // Climbs from the fire to the child of the end camp that holds it, so the standing
                // test ignores the fire's own colliders.
                while (fireRoot.parent != null && fireRoot.parent != r.EndCamp.transform)
                    fireRoot = fireRoot.parent;
                // Casts from 2 m above the fire over 3 m, which reaches 1 m below it. Any hit
                // outside the fire's branch counts as standing.
                bool standing = Physics.RaycastAll(campAt + Vector3.up * 2f, Vector3.down, 3f, ~0, QueryTriggerInteraction.Ignore)
                    .Any(h => !h.collider.transform.IsChildOf(fireRoot));
                check(standing, "summit campfire stands on the summit");
                // Anything within 40 m above the fire that is not part of the camp counts as a
                // roof, and the nearest one is named.
                var roof = Physics.RaycastAll(campAt + Vector3.up * 1f, Vector3.up, 40f, ~0, QueryTriggerInteraction.Ignore)
                    .Where(h => !h.collider.transform.IsChildOf(r.EndCamp.transform)).ToArray();
                check(roof.Length == 0, "summit camp under open sky" + (roof.Length == 0 ? ""
                      : ": " + MapDump.Path(roof.OrderBy(h => h.distance).First().collider.transform)
                        + $" {roof.Min(h => h.distance):F0} m above the fire"));
                // Samples eight points 4 m from the fire, 45 degrees apart. Each is cast from 3 m
                // above over 8 m, so it reaches 5 m below. Each records the highest non-camp hit
                // relative to the fire's height, or -99 when nothing is hit. Every step must be
                // under 0.8 m either way; for example, 0.5 passes and 0.9 fails.
                var steps = new List<float>();
                for (int k = 0; k < 8; k++)
                {
                    var spot = campAt + Quaternion.Euler(0f, k * 45f, 0f) * Vector3.forward * 4f;
                    var hits = Physics.RaycastAll(spot + Vector3.up * 3f, Vector3.down, 8f, ~0, QueryTriggerInteraction.Ignore)
                        .Where(h => !h.collider.transform.IsChildOf(r.EndCamp.transform)).ToArray();
                    steps.Add(hits.Length != 0 ? hits.Max(h => h.point.y) - campAt.y : -99f);
                }
                check(steps.All(x => Mathf.Abs(x) < 0.8f),
                      "level ground 4 m around the summit campfire (height steps " + string.Join(" ", steps.Select(x => x.ToString("F1"))) + ")");
                Shots.Shot($"r{i:00}_summit_camp", campAt + new Vector3(6f, 4f, -6f), campAt);
                // The tiny forward offset keeps the eye from sitting exactly above the target, so
                // the view direction is not straight down.
                Shots.Shot($"r{i:00}_summit_camp_above", campAt + Vector3.up * 45f + Vector3.forward * 0.1f, campAt);
            }
            // The scout is placed 3 m to the fire's right and 1.5 m up, so it stands beside the
            // fire rather than in it.
            me.photonView.RPC("WarpPlayerRPC", RpcTarget.All,
                              endFire.transform.position + endFire.transform.right * 3f + Vector3.up * 1.5f, false);
            yield return new WaitForSecondsRealtime(Plugin.DevFast.Value ? 1.5f : 3f);
            // Recorded after the scout settles, as the second baseline for the next round's fall
            // check.
            yBeforeLighting = me.Center.y;
            var next = i + 1 < RoundTable.Rounds.Count ? RoundTable.Rounds[i + 1] : null;
            // The nearest statue of another biome is farther away than 45 m.
            bool near = Object.FindObjectsByType<RespawnChest>(FindObjectsSortMode.None)
                .Any(c => c.gameObject.activeInHierarchy
                          && Vector3.Distance(c.transform.position, endFire.transform.position) < 45f);
            // A nearby statue is checked in place, as is the case where the next round is not slot
            // 4 in the same unit. It is only touched when the next round is slot 4 in the same
            // unit, because then no base-camp statue will be tested there.
            if (near || next == null || next.Slot != 4 || next.Unit != r.Unit)
            {
                var chest = ReviveStatue(endFire.transform.position, "at the end campfire");
                if (chest != null && next != null && next.Slot == 4 && next.Unit == r.Unit)
                    yield return Touch(chest, "revive statue at " + r.Id + "'s end campfire", check);
            }
            else
            {
                // Only active statues are searched here, and the first unused one is taken.
                var inside = r.Content.GetComponentsInChildren<RespawnChest>().FirstOrDefault(c => !c.IsSpent);
                check(inside != null, "revive statue in the " + r.Id + ": " + (inside != null
                      ? MapDump.Path(inside.transform) + $" {Vector3.Distance(inside.transform.position, endFire.transform.position):F0} m from its end campfire"
                      : "none"));
                if (inside != null)
                {
                    OnGround(inside, "revive statue in the " + r.Id);
                    yield return Touch(inside, "revive statue in the " + r.Id, check);
                }
            }
            // Measured before lighting, so the next round can see which spots lost their ground.
            campGround = CampGround(endFire.transform.position);
            note($"  camp ground: {campGround.Length} spots within 10 m of the fire");
            Shots.Shot($"r{i:00}_{r.Id}_end", Camera.main.transform.position,
                       Camera.main.transform.position + Camera.main.transform.forward * 10f);
            // Waits until the fog is fully on, so the fog trace after the switch sees its working
            // state.
            yield return FogOn(note);
            // The views face along the next round's direction, so the before and after shots show
            // where the scout is headed.
            views = SwitchViews(endFire.transform.position, next != null ? Forward(next) : Forward(r));
            foreach (var (view, eye, look) in views)
                Shots.Shot($"r{i:00}_switch_{view}_before", eye, look);
            // Lit a second time 0.1 s later. The check then requires the run to have moved on
            // exactly one round, so a second lighting must not skip a round.
            endFire.DebugLight();
            note("  lit " + endFire.name);
            yield return new WaitForSecondsRealtime(0.1f);
            endFire.DebugLight();
            check(RunDirector.Current == i + 1,
                  $"lit twice: the run is at round {RunDirector.Current} {RunDirector.CurrentRound?.Id} (should be {i + 1} {next?.Id})");
            // Fast mode speeds the switch up three times. The next round resets it to 1 after the
            // join.
            if (Plugin.DevFast.Value) Time.timeScale = 3f;
            // Both traces run as separate coroutines on the driver while this one goes on to wait
            // for the next round, which reads their results. A new FogLog is made each time, so
            // any older trace still running writes into the old object.
            trace.Clear();
            t.StartCoroutine(Trace(trace, 25f));
            fogLog = new FogLog();
            t.StartCoroutine(FogTrace(fogLog, 30f));
        }

        note($"== {problems} problem(s)");
        MapDump.Write("chain_report.txt", report.ToString());
    }

    /// <summary>
    /// Distance across the ground, ignoring height; for example (3, 10, 4) gives 5.
    /// </summary>
    private static float Flat(Vector3 v)
    {
        return new Vector2(v.x, v.z).magnitude;
    }

    // ---------------------------------------------------------------------
    // Without a plan: the game's own map, segment by segment.
    // ---------------------------------------------------------------------

    private static IEnumerator Vanilla(AutoTestDriver t, System.Action<string> note, System.Action<bool, string> check,
        bool nadir, bool quick, bool kit)
    {
        // Uses the game's own segment table, so the start, end and Parity stages come from the
        // stock map with zero lift.
        var mh = Singleton<MapHandler>.Instance;
        var island = mh.gameObject.scene.name;
        note($"vanilla run of {island} (code '{IslandCatalog.Code(IslandCatalog.LevelOf(island))}')");
        var spawn = Character.localCharacter.Center;
        // Quick mode jumps straight to the last segment and starts the loop at slot 4.
        if (quick) MapHandler.JumpToSegment(Segment.TheKiln);
        for (int slot = quick ? 4 : 0; slot <= 4; slot++)
        {
            // The slot is copied so the wait's lambda keeps the value for this pass.
            int want = slot;
            yield return t.WaitFor(() => (int)MapHandler.CurrentSegmentNumber == want
                                         && mh.segments[want].segmentParent != null
                                         && mh.segments[want].segmentParent.activeInHierarchy,
                                   120f, $"segment {slot}");
            var seg = mh.segments[slot];
            if (slot > 0)
            {
                float tw = Time.realtimeSinceStartup;
                // After segment 0, waits up to 60 s for the segment's campfire to turn on, then
                // lets things settle for 5 s.
                while (seg.segmentCampfire != null && !seg.segmentCampfire.activeInHierarchy
                       && Time.realtimeSinceStartup - tw < 60f)
                    yield return null;
                yield return new WaitForSecondsRealtime(5f);
            }

            var id = Variants.IdOf(slot, seg.biome);
            var content = seg.segmentParent;
            // Slot 0 has no campfire to stand at; it starts where the scout was when the check began.
            var start = slot == 0 ? spawn : CampfireAt(mh.segments[slot - 1].segmentCampfire);
            // The last slot has no campfire and ends at the summit, falling back to the start when
            // there is no summit.
            var end = slot < 4 ? CampfireAt(seg.segmentCampfire)
                              : RoundTable.SummitOf(content) ?? start;
            note($"== vanilla {slot}: {id}, content {MapDump.Path(content.transform)}, sky {seg.dayNightProfile?.name}");
            var stage = new Parity.Stage { Id = id, Island = island, Slot = slot, Lift = Vector3.zero,
                Unit = Variants.UnitOf(content), Content = content, Start = start, End = end };
            if (Plugin.DevParity.Value) yield return Parity.Sample(t, stage, note);

            // Where the scout can go, and how big a drop is waiting around it.
            if (slot > 0)
                foreach (var l in Edges(start)) note("  " + l);
            // The last slot ends the walk with a yield break. The Nadir test runs only when an
            // amulet statue was found, and the flare test otherwise.
            if (slot == 4)
            {
                var statue = content.GetComponentInChildren<Peak.ScoutStatue>(true);
                if (statue != null)
                    note($"  amulet statue {MapDump.Path(statue.transform)}: " + StatueOnGround(statue).Item2);
                int[] amulets = null;
                // The kit check hands back the four amulet kinds, or null, through the callback
                // for the Nadir test.
                if (kit) yield return KitCheck(check, note, a => amulets = a);
                yield return nadir && statue != null
                    ? Parity.NadirTest(t, statue, island, Variants.UnitOf(content), check, note, amulets, false)
                    : Parity.FlareTest(t, end, check, note);
                yield break;
            }
            else
            {
                // Lighting the campfire moves the game on to the next segment, which the next pass
                // waits for.
                var fire = seg.segmentCampfire.GetComponentInChildren<Campfire>(true);
                Character.localCharacter.photonView.RPC("WarpPlayerRPC", RpcTarget.All,
                    fire.transform.position + fire.transform.right * 3f + Vector3.up * 1.5f, false);
                yield return new WaitForSecondsRealtime(3f);
                var statue = Object.FindObjectsByType<RespawnChest>(FindObjectsSortMode.None)
                    .Where(c => c.gameObject.activeInHierarchy
                                && Vector3.Distance(c.transform.position, fire.transform.position) < 45f)
                    .OrderBy(c => Vector3.Distance(c.transform.position, fire.transform.position)).FirstOrDefault();
                if (statue != null) note($"  revive statue at the end campfire {MapDump.Path(statue.transform)}: {StatueOnGround(statue).Item2}");
                fire.DebugLight();
                note($"  lit {fire.name}");
            }
        }
    }

    // ---------------------------------------------------------------------
    // A statue counts as standing on the ground when its foot is neither sunk
    // deep into the ground nor floating above it, and it is not inside rock.
    // ---------------------------------------------------------------------

    private static (bool, string) StatueOnGround(Component statue)
    {
        // Only enabled mesh renderers count, so the bounds cover what is drawn.
        var parts = statue.GetComponentsInChildren<Renderer>().Where(x => x.enabled && x is MeshRenderer).ToArray();
        if (parts.Length == 0) return (false, "no visible parts");
        // The bounds start from the first part so the union isn't stretched toward the world
        // origin.
        var b = parts[0].bounds;
        foreach (var p in parts) b.Encapsulate(p.bounds);
        var root = statue.transform;
        var ground = new List<float>();
        // Five probe columns: the centre, and 35 percent of the bounds' width to each side along x
        // and along z.
        foreach (var o in new[] { Vector3.zero, new Vector3(0.35f, 0f, 0f), new Vector3(-0.35f, 0f, 0f), new Vector3(0f, 0f, 0.35f), new Vector3(0f, 0f, -0.35f) })
        {
            // Each cast starts 3 m above the top and runs the height plus 8 m, reaching 5 m below
            // the foot. It keeps the highest hit that is neither the statue nor a character.
            var from = new Vector3(b.center.x + o.x * b.size.x, b.max.y + 3f, b.center.z + o.z * b.size.z);
            float? top = null;
            foreach (var h in Physics.RaycastAll(from, Vector3.down, b.size.y + 8f, ~0, QueryTriggerInteraction.Ignore))
                if (!h.collider.transform.IsChildOf(root) && h.collider.GetComponentInParent<Character>() == null
                    && (!top.HasValue || h.point.y > top.Value))
                    top = h.point.y;
            if (top.HasValue) ground.Add(top.Value);
        }
        if (ground.Count == 0) return (false, $"no ground under it (foot at {b.min.y:F1})");

        bool Other(RaycastHit h) => !h.collider.transform.IsChildOf(root) && h.collider.GetComponentInParent<Character>() == null;
        // The inside tests start 1.5 m above the foot.
        var middle = new Vector3(b.center.x, b.min.y + 1.5f, b.center.z);
        bool roof = Physics.RaycastAll(new Vector3(b.center.x, b.max.y + 0.2f, b.center.z), Vector3.up, 60f, ~0, QueryTriggerInteraction.Ignore)
            .Any(Other);
        int sides = 0;
        // Each horizontal ray reaches half the larger width plus 2.5 m. A hit on 3 or 4 sides
        // together with a roof counts as being inside rock.
        foreach (var d in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
            if (Physics.RaycastAll(middle, d, Mathf.Max(b.extents.x, b.extents.z) + 2.5f, ~0, QueryTriggerInteraction.Ignore).Any(Other))
                sides++;
        // Any solid within 0.3 m of the middle means the statue is set inside the ground.
        bool solid = Physics.OverlapSphere(middle, 0.3f, ~0, QueryTriggerInteraction.Ignore)
            .Any(c => !c.transform.IsChildOf(root) && c.GetComponentInParent<Character>() == null);
        if (solid || roof && sides >= 3)
            return (false, "inside the mountain (" + (solid ? "solid at its middle" : $"rock above it and on {sides} of 4 sides") + ")");
        // Both values are taken against the highest ground sample. The statue passes when sunk by
        // at most 0.8 m and floating by at most 0.5 m. For example, a foot at 100.0 with ground at
        // 100.6 is sunk 0.6 and passes.
        float sunk = ground.Max() - b.min.y;
        float floating = b.min.y - ground.Max();
        bool ok = sunk <= 0.8f && floating <= 0.5f;
        return (ok, sunk > 0f
            ? $"foot {sunk:F2} m in the ground (ground {string.Join(" ", ground.Select(g => (g - b.min.y).ToString("F2")))} around, {b.size.y:F1} m tall)"
            : $"foot {floating:F2} m above the ground ({b.size.y:F1} m tall)");
    }

    /// <summary>How far the ground goes from the fire in twelve directions, and how deep the drop is where it ends.</summary>
    private static IEnumerable<string> Edges(Vector3 fire)
    {
        var lines = new List<string>();
        for (int k = 0; k < 12; k++)
        {
            var dir = Quaternion.Euler(0f, k * 30f, 0f) * Vector3.forward;
            float level = fire.y;
            string line = $"{k * 30}deg: ground to 60 m";
            for (int m = 1; m <= 60; m++)
            {
                // Each metre is cast from 6 m above over 9 m, reaching 3 m below. A hit higher
                // than 3 m under the current level is accepted and becomes the new level, so
                // steady slopes are followed. For example, at level 500 a hit at 490 fails 490 >
                // 497, and the ground ends there.
                var top = GroundTop(fire + dir * m, 6f, 9f, out _);
                if (top.HasValue && top.Value > level - 3f)
                    level = top.Value;
                else
                {
                    // One metre further on, the cast reaches 120 m below, and the drop is measured
                    // from the last accepted level to whatever lies there.
                    var below = GroundTop(fire + dir * (m + 1), 6f, 126f, out var what);
                    line = $"{k * 30}deg: ends at {m} m, then "
                           + (below.HasValue
                               ? $"{level - below.Value:F0} m down onto {MapDump.Path(what.transform).Split('/').Last()}"
                               : "nothing within 120 m");
                    break;
                }
            }
            lines.Add(line);
        }
        yield return "edges around the base camp: " + string.Join("; ", lines);
    }

    /// <summary>Ground spots within 10 m of a campfire, at about its height.</summary>
    private static Vector3[] CampGround(Vector3 fire)
    {
        var spots = new List<Vector3>();
        for (float r = 2; r <= 10; r += 2)
            for (int d = 0; d < 8; d++)
            {
                float a = d * Mathf.PI / 4;
                var p = fire + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r;
                if (Ground(p) is { } g && Mathf.Abs(g.y - fire.y) < 2.5f) spots.Add(g);
            }
        return spots.ToArray();
    }

    /// <summary>
    /// Casts from 3 m above over 12 m, so ground is found down to 9 m below. The nearest
    /// non-character hit is returned, or null when there is none.
    /// </summary>
    private static Vector3? Ground(Vector3 p)
    {
        float nearest = float.MaxValue;
        Vector3? hit = null;
        foreach (var h in Physics.RaycastAll(p + Vector3.up * 3f, Vector3.down, 12f, ~0, QueryTriggerInteraction.Ignore))
            if (h.collider.GetComponentInParent<Character>() == null && h.distance < nearest)
            {
                nearest = h.distance;
                hit = h.point;
            }
        return hit;
    }

    /// <summary>
    /// For example, with a spot at y 200 and drop 0.6, ground at 199.5 passes and ground at 199.3
    /// fails.
    /// </summary>
    private static bool GroundAt(Vector3 spot, float drop)
    {
        return Ground(spot) is { } g && g.y > spot.y - drop;
    }

    /// <summary>
    /// Filled by FogTrace and read at the next round's join.
    /// </summary>
    private sealed class FogLog
    {
        /// <summary>
        /// ColdBefore starts at -1 to mark that no sample has been taken yet.
        /// </summary>
        public float ColdBefore = -1, ColdMax;
        public float InFog;
        /// <summary>
        /// Starts at the largest float so the first sample with the fog on replaces it.
        /// </summary>
        public float Margin = float.MaxValue;
        public float Distance;
        public float EnableMax;
    }

    private static IEnumerator FogOn(System.Action<string> note)
    {
        var fog = Singleton<OrbFogHandler>.Instance;
        // Returns without waiting when there is no fog, no origin for the current slot, the origin
        // turns fog off, or fog is off for the run.
        if (fog == null || fog.sphere == null) yield break;
        var origins = Origins(fog);
        if (origins == null || fog.currentID >= origins.Length) yield break;
        if (origins[fog.currentID].disableFog || !Ascents.fogEnabled) yield break;
        float t0 = Time.realtimeSinceStartup;
        // Fast mode waits up to 5 s for the fog to start moving, then sets it fully on at once.
        if (Plugin.DevFast.Value)
        {
            while (!fog.isMoving && Time.realtimeSinceStartup - t0 < 5f) yield return null;
            if (fog.isMoving) fog.sphere.ENABLE = 1;
            yield return null;
        }
        // The 20 s limit counts from the same start as the fast-mode wait, so the whole wait never
        // runs past 20 s.
        while (!Mathf.Approximately(fog.sphere.ENABLE, 1f) && Time.realtimeSinceStartup - t0 < 20f)
            yield return null;
        var me = Character.localCharacter;
        note($"  fog before lighting: on {fog.sphere.ENABLE:F2} after {Time.realtimeSinceStartup - t0:F0} s, "
             + $"moving {fog.isMoving}, size {fog.currentSize:F0}, the scout {Vector3.Distance(fog.sphere.fogPoint, me.Center):F0} m from its centre");
    }

    /// <summary>Records the scout's cold, time in the fog and closest approach to the fog's edge.</summary>
    private static IEnumerator FogTrace(FogLog log, float seconds)
    {
        float t0 = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup - t0 < seconds)
        {
            var me = Character.localCharacter;
            var fog = Singleton<OrbFogHandler>.Instance;
            if (me == null || fog == null || fog.sphere == null) yield break;
            // The cold value is read by indexing the status array with the Cold enum value.
            float cold = me.refs.afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Cold];
            if (log.ColdBefore < 0) log.ColdBefore = cold;
            log.ColdMax = Mathf.Max(log.ColdMax, cold);
            // Time.deltaTime is scaled, so with fast mode's 3x speed the fog time is game time,
            // while the loop's limit is real time.
            if (me.data.isInFog) log.InFog += Time.deltaTime;
            float d = Vector3.Distance(fog.sphere.fogPoint, me.Center);
            // The closest approach is only recorded while the fog is more than half on.
            if (fog.sphere.ENABLE > 0.5f && fog.sphere.currentSize - d < log.Margin)
            {
                log.Margin = fog.sphere.currentSize - d;
                log.Distance = d;
            }
            log.EnableMax = Mathf.Max(log.EnableMax, fog.sphere.ENABLE);
            yield return null;
        }
    }

    /// <summary>The notice Lost City shows, with the seconds it has left when known.</summary>
    private static string LostCityNotice()
    {
        // Both static fields are read by reflection, and null is returned when the notice field
        // yields no string.
        const string Handshake = "LostCity.Game.Handshake";
        var text = AccessTools.Field(AccessTools.TypeByName(Handshake), "_notice")?.GetValue(null) as string;
        if (text == null) return null;
        var count = AccessTools.Field(AccessTools.TypeByName(Handshake), "_noticeUntil")?.GetValue(null);
        // The seconds left are the stored end time minus unscaled time, floored at zero and
        // printed without decimals.
        return count is float until
            ? $"\"{text}\" ({Mathf.Max(0f, until - Time.unscaledTime):0} s left)"
            : $"\"{text}\"";
    }

    /// <summary>The round's start ground pieces: where they are from the fire, whether they
    /// collide, and what lies under and above the fire.</summary>
    private static IEnumerable<string> StartGroundReport(Round r, Vector3 fire)
    {
        // Looks for the holder by its exact child name under the round's content.
        var holder = r.Content == null ? null : r.Content.transform.Find("BiomePicker start ground");
        if (holder == null) { yield return "start ground: none"; yield break; }
        yield return $"start ground: {holder.childCount} pieces, holder active {holder.gameObject.activeInHierarchy}";
        foreach (Transform piece in holder)
        {
            var cols = piece.GetComponentsInChildren<Collider>(true);
            // Pieces without colliders are skipped. The others report how many colliders are
            // enabled and active, and their combined box relative to the fire.
            if (cols.Length == 0) continue;
            bool union = false;
            Bounds b = default;
            foreach (var c in cols)
                if (BiomePicker.Game.Stack.BoxOf(c, out var b2)) { if (!union) { b = b2; union = true; } else b.Encapsulate(b2); }
            yield return $"  {piece.name}: active {piece.gameObject.activeInHierarchy}, colliders {cols.Count(c => c.enabled && c.gameObject.activeInHierarchy)}/{cols.Length} on"
                + (union ? $", y {b.min.y - fire.y:F1}..{b.max.y - fire.y:F1}, x {b.min.x - fire.x:F0}..{b.max.x - fire.x:F0}, z {b.min.z - fire.z:F0}..{b.max.z - fire.z:F0} (from the fire)" : "");
        }
        // Probes at 2 and 4 m from the fire at 0, 90, 180 and 270 degrees. Each casts 40 m down
        // from 3 m above and lists the three nearest hits.
        foreach (var radius in new[] { 2f, 4f })
            for (int d = 0; d < 8; d += 2)
            {
                float a = d * Mathf.PI / 4;
                var p = fire + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius;
                var hits = Physics.RaycastAll(p + Vector3.up * 3, Vector3.down, 40f, ~0, QueryTriggerInteraction.Ignore);
                string what = string.Join("; ", hits.OrderBy(h => h.distance).Take(3)
                    .Select(h => $"{MapDump.Path(h.collider.transform)} at {h.point.y - fire.y:F1}"));
                yield return $"  ground at {radius:F0} m dir {d}: {(what.Length > 0 ? what : "nothing within 37 m")}";
            }
        // Lists up to four things within 200 m above the fire, nearest first.
        var above = Physics.RaycastAll(fire + Vector3.up, Vector3.up, 200f, ~0, QueryTriggerInteraction.Ignore);
        yield return "  above the fire: " + (above.Length == 0 ? "nothing" : string.Join("; ",
            above.OrderBy(h => h.distance).Take(4).Select(h => $"{MapDump.Path(h.collider.transform)} {h.distance:F0} m up")));
    }

    /// <summary>
    /// Every 0.25 s of real time, records the time, the scout's height and what it stands on. A
    /// line is added only when the surface changes or the height moved more than 0.5 m since the
    /// last line, which keeps the trace short.
    /// </summary>
    private static IEnumerator Trace(List<string> lines, float seconds)
    {
        float t0 = Time.realtimeSinceStartup;
        string last = null;
        float lastY = float.NaN;
        while (Time.realtimeSinceStartup - t0 < seconds)
        {
            var me = Character.localCharacter;
            if (me == null) yield break;
            var p = me.Center;
            // The scout's own colliders are skipped; the nearest other hit is what it stands on.
            var hits = Physics.RaycastAll(p, Vector3.down, 100f, ~0, QueryTriggerInteraction.Ignore);
            string under = "nothing";
            float dUnder = float.MaxValue;
            foreach (var h in hits)
                if (h.collider.GetComponentInParent<Character>() == null && h.distance < dUnder)
                {
                    dUnder = h.distance;
                    under = $"{MapDump.Path(h.collider.transform)} {h.distance:F1} m below";
                }
            if (under != last || Mathf.Abs(p.y - lastY) > 0.5f)
            {
                lines.Add($"{Time.realtimeSinceStartup - t0,5:F2}s y {p.y:F1} on {under}");
                last = under;
                lastY = p.y;
            }
            yield return new WaitForSecondsRealtime(0.25f);
        }
    }

    /// <summary>Gives the Nadir kit and checks that the backpack holds four of the same amulet.</summary>
    private static IEnumerator KitCheck(System.Action<bool, string> check, System.Action<string> note, System.Action<int[]> kinds)
    {
        // The kit's item name comes back from the give call and is waited on for 1.5 s before the
        // backpack is read.
        var name = DevKeys.GiveNadirKit();
        yield return new WaitForSecondsRealtime(1.5f);
        var scout = Character.localCharacter;
        var slot = scout.player.backpackSlot;
        BackpackData data = null;
        bool has = !slot.IsEmpty() && slot.data != null
            && slot.data.TryGetDataEntry<BackpackData>(DataEntryKey.Backpack, out data);
        var items = has ? data.itemSlots.Where(s => !s.IsEmpty()).Select(s => s.prefab).ToList() : new List<Item>();
        // An item without an amulet gets -1, which fails the check.
        var index = items.Select(p => p.GetComponentInChildren<Peak.AmuletBase>(true)?.amuletIndex ?? -1).ToArray();
        // Passes with exactly four items, all named like the kit, all of one amulet kind of 0 or
        // above.
        check(has && items.Count == 4 && items.All(p => p.name == name) && index.All(k => k >= 0 && k == index[0]),
            $"Nadir kit: {(has ? slot.prefab.name : "nothing")} on the back with {string.Join(", ", items.Select(p => p.name))} (amulet kinds {string.Join(",", index)})");
        Shots.Shot("nadir_kit", scout.Center + scout.data.lookDirection_Flat * -3f + Vector3.up * 1.5f,
                   scout.Center);
        // The kinds go back only when there are exactly four, and null otherwise.
        kinds(index.Length == 4 ? index : null);
    }

    private static void Overview(int i, Round r, MapHandler mh)
    {
        // The shot starts 25 m up and 30 m behind the previous end camp, or the scout for round 0,
        // and looks at the midpoint toward this round's end.
        var prev = i > 0 ? RoundTable.Rounds[i - 1].EndCamp : null;
        Vector3 from = prev != null ? prev.transform.position : Character.localCharacter.Center;
        Vector3 to = r.EndCamp != null
            ? r.EndCamp.transform.position
            : RoundTable.SummitOf(r.Content) ?? from;
        var fwd = Forward(r);
        Shots.Shot($"r{i:00}_{r.Id}_overview", from + Vector3.up * 25f - fwd * 30f,
                   Vector3.Lerp(from, to, 0.5f), 1600, 900);
    }

    /// <summary>
    /// The ground-level unit direction from the previous end camp, or the content's position, to
    /// this end camp or summit. When the two points lie within 0.1 m of each other across the
    /// ground it falls back to +z. For example, (0,0,0) to (30,50,40) gives (0.6,0,0.8).
    /// </summary>
    private static Vector3 Forward(Round r)
    {
        var from = r.Index > 0 && RoundTable.Rounds[r.Index - 1].EndCamp != null
            ? RoundTable.Rounds[r.Index - 1].EndCamp.transform.position
            : r.Content.transform.position;
        var to = r.EndCamp != null
            ? r.EndCamp.transform.position
            : (RoundTable.SummitOf(r.Content) ?? from + Vector3.forward);
        var d = to - from;
        d.y = 0;
        return d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
    }

    private static IEnumerable<string> Effects(Round r, Character me)
    {
        // Heights and positions have the round's offset taken off, so they read in the biome's own
        // frame.
        var h = r.Offset;
        var day = DayNightManager.instance;
        yield return $"sky {day?.currentProfile?.name} -> {day?.newProfile?.name}, height fog at {Shader.GetGlobalFloat("HeightFogHeight") - h.y:F0} (amount {Shader.GetGlobalFloat("HeightFogAmount"):F2}), band fog {Shader.GetGlobalFloat("BandFogAmount"):F2}";
        if (r.Unit == null) yield break;
        foreach (var z in r.Unit.GetComponentsInChildren<WindChillZone>())
            yield return $"storm {z.name} ({z.statusType}) zone {Pos(z.windZoneBounds.center - h)} size {Pos(z.windZoneBounds.size)}, start campfire inside {z.windZoneBounds.Contains(r.Index > 0 ? RoundTable.Rounds[r.Index - 1].EndCamp.transform.position : me.Center)}";
        foreach (var w in r.Unit.GetComponentsInChildren<WindHeightEffect>())
            yield return $"wind by height {w.fromHeight - h.y:F0}..{w.toHeight - h.y:F0}";
        foreach (var s in r.Unit.GetComponentsInChildren<HotSun>())
            yield return $"hot sun {Pos(s.bounds.center - h)} size {Pos(s.bounds.size)}";
        // The bounds of each lava are read from a private field by reflection.
        foreach (var l in r.Unit.GetComponentsInChildren<Lava>())
            yield return $"{l.GetType().Name} {l.name} at {Pos(l.transform.position - h)}, bounds {Pos(((Bounds)AccessTools.Field(typeof(Lava), "bounds").GetValue(l)).center - h)} size {Pos(((Bounds)AccessTools.Field(typeof(Lava), "bounds").GetValue(l)).size)}";
        foreach (var l in r.Unit.GetComponentsInChildren<LavaRising>())
            yield return $"rising {l.risingFieldType} from {(float)AccessTools.Field(typeof(LavaRising), "startHeight").GetValue(l) - h.y:F0} to {l.topTransform.position.y - h.y:F0}";
        // The live pool names say what the game is actually rolling on.
        var pools = new Dictionary<string, int>();
        // The private pool method is called on each spawner that has height pools, and the pool
        // names are counted; for example, two spawners on one pool print "x2".
        var getPool = AccessTools.Method(typeof(Spawner), "GetSpawnPool");
        foreach (var s in r.Unit.GetComponentsInChildren<Spawner>(true))
        {
            if (s.heightBasedSpawnPools == null || s.heightBasedSpawnPools.Count == 0) continue;
            string pool = getPool.Invoke(s, null).ToString();
            pools[pool] = pools.TryGetValue(pool, out var n) ? n + 1 : 1;
        }
        if (pools.Count > 0)
            yield return "luggage pools " + string.Join(", ",
                pools.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key} x{kv.Value}"));
        var amb = me.GetComponentInChildren<AmbienceAudio>();
        if (amb != null && amb.ambienceVolumes != null)
            yield return $"ambience height {amb.ambienceVolumes.GetFloat(amb.ANIM_HEIGHT):F0} (scout at {me.Center.y - h.y:F0} in the biome)";
    }

    /// <summary>Three views of a campfire: from behind, from the side and ahead.</summary>
    private static (string, Vector3, Vector3)[] SwitchViews(Vector3 fire, Vector3 fwd)
    {
        // The side direction is up crossed with forward, at right angles to the way ahead.
        var side = Vector3.Cross(Vector3.up, fwd).normalized;
        return new[]
        {
            ("behind", fire - fwd * 35 + Vector3.up * 20, fire - Vector3.up * 10),
            ("side", fire + side * 120 + Vector3.up * 15, fire - Vector3.up * 40),
            ("ahead", fire + Vector3.up * 3 + fwd * 2, fire + fwd * 40 - Vector3.up * 30),
        };
    }

    /// <summary>
    /// A field reference to the fog handler's private origins array, used by both the fog-origin
    /// wait and FogOn.
    /// </summary>
    private static readonly AccessTools.FieldRef<OrbFogHandler, FogSphereOrigin[]> Origins =
        AccessTools.FieldRefAccess<OrbFogHandler, FogSphereOrigin[]>("origins");

    /// <summary>The highest ground below a point that is not a character.</summary>
    internal static float? GroundTop(Vector3 p, float above, float depth, out Collider what)
    {
        what = null;
        float? top = null;
        foreach (var h in Physics.RaycastAll(p + Vector3.up * above, Vector3.down, depth, ~0, QueryTriggerInteraction.Ignore))
            if (h.collider.GetComponentInParent<Character>() == null && (!top.HasValue || h.point.y > top.Value))
            {
                top = h.point.y;
                what = h.collider;
            }
        return top;
    }

    internal static Vector3 CampfireAt(GameObject root)
    {
        return root.GetComponentInChildren<Campfire>(true).transform.position;
    }

    /// <summary>
    /// Rounds each part to whole metres.
    /// </summary>
    internal static string Pos(Vector3 v)
    {
        return $"({v.x:F0}, {v.y:F0}, {v.z:F0})";
    }

    /// <summary>
    /// Counts the live items in the statue tracker's private list, ignoring entries that have gone
    /// null. It also records whether the tracker existed and whether its list was set before the
    /// touch.
    /// </summary>
    private static IEnumerator Touch(RespawnChest statue, string what, System.Action<bool, string> check)
    {
        var spawner = statue.GetComponent<Peak.SpawnedItemTracker>();
        int Items() => spawner == null ? 0
            : Traverse.Create(spawner).Field("_spawnedItems").GetValue<List<PhotonView>>()?.Count(v => v != null) ?? 0;
        string trackerWas = spawner == null ? "no" : Traverse.Create(spawner).Field("_spawnedItems").GetValue() == null ? "a half-made" : "the game's";
        int errors = 0;
        // Counts errors and exceptions whose text or stack mentions RespawnChest. It is hooked up
        // before the interaction so errors raised during the call are counted.
        void Log(string text, string stack, LogType type) { if (type == LogType.Exception || type == LogType.Error) if ((text + stack).Contains("RespawnChest")) errors++; }
        Application.logMessageReceived += Log;
        // Calls the end of the interaction directly, as if the scout had finished its cast.
        statue.Interact_CastFinished(Character.localCharacter);
        float waited = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup - waited < 5f && Items() == 0 && errors == 0) yield return null;
        yield return new WaitForSecondsRealtime(0.5f);
        // The log handler is removed before the check, so later errors are not added to this
        // statue.
        Application.logMessageReceived -= Log;
        string got = Items() > 0 ? string.Join(", ", spawner.SpawnedItems.Select(x => x.name)) : "";
        check(statue.IsSpent && Items() > 0 && errors == 0,
              $"{what} touched: {(statue.IsSpent ? "opened" : "NOT opened")}, {Items()} item(s) out ({got}), {errors} error(s); it had {trackerWas} item tracker");
    }
}
