/*
 * Runs an unattended test of the airfields, landing, repair, take-off and ground handling as a
 * state machine. Each call of ProbeAirfield does at most one step, chosen by _afStep, then returns
 * so the scene can simulate. _afT accumulates unscaled frame time and times every wait, so
 * timeouts are in real seconds whatever Time.timeScale is. Steps set PlayerPilot and Aircraft
 * debug overrides, wait on scene values, and pass a name, a condition and a detail string to
 * AfAssert. Steps run 0 to 10, then from 90 upward, and end at 11, which reports _afFails; several
 * timeout branches jump straight to 11.
 */
using UnityEngine;

namespace AirFight
{
    public partial class Capture : MonoBehaviour
    {
        // Runway and ground-handling assertions, run unattended.
        //
        // The game is started on its own (no click) and flown through a fixed script of
        // PlayerPilot control overrides. Every assertion is a number read off the running scene.
        private void ProbeAirfield(GameManager gm)
        {
            // Without a GameManager nothing advances, not even _afT, so a pending wait picks up
            // where it stopped once one exists.
            if (gm == null)
            {
                return;
            }
            // Unscaled time keeps each timeout in wall-clock seconds. With Time.timeScale at 4, a
            // 25 s wait covers about 100 s of scaled game time. At 10, an 8 s wait covers about 80
            // s.
            _afT += Time.unscaledDeltaTime;
            // There is no case for step 12 and no default, so after the final report each call
            // only advances _afT.
            switch (_afStep)
            {
                case 0:
                {
                    // StartMatch is called on every frame until the state reads Playing, and only
                    // then does setup go on.
                    if (gm.state != MatchState.Playing)
                    {
                        gm.StartMatch();
                        return;
                    }
                    // Both tickets entries are set to 999999 on every pass through this branch,
                    // including the frames spent waiting for gm.player to exist.
                    gm.tickets[0] = 999999;
                    gm.tickets[1] = 999999;
                    if (gm.player == null)
                    {
                        return;
                    }
                    _afT = 0f;
                    _afEnemy = null;
                    // The first opposing aircraft found is kept as _afEnemy and its pilot is set
                    // to null. Every other non-player aircraft, friend or foe, is passed to
                    // Destroy, which in Unity removes the object at the end of the frame, not at
                    // once.
                    foreach (Aircraft a in gm.All)
                    {
                        if (a == null || a == gm.player)
                        {
                            continue;
                        }
                        if (_afEnemy == null && a.team != gm.player.team)
                        {
                            _afEnemy = a;
                            a.pilot = null;
                        }
                        else
                        {
                            Destroy(a.gameObject);
                        }
                    }
                    // Disabling the GameManager stops Unity from calling its per-frame methods, so
                    // the probe drives the match alone. Its methods, such as SpawnPlayer and
                    // TickAbandon, are still called directly by later steps.
                    gm.enabled = false;
                    Time.timeScale = 1f;
                    gm.player.GetComponent<PlayerPilot>().debugThrottle = 0f;
                    Debug.Log("[AirfieldProbe] started (no window, no graphics, no screenshots)");
                    _afStep = 1;
                    return;
                }

                case 1:
                {
                    // The checks treat fields[0] and fields[1] as the two home fields and expect
                    // ForTeam to return them for teams 0 and 1 in that order.
                    Airfield[] fields = Airfield.All;
                    Airfield home0 = fields[0];
                    Airfield home1 = fields[1];
                    AfAssert("two airfields exist", fields.Length == 2, string.Format("{0} defined", fields.Length));
                    AfAssert("they belong to opposite sides", home0.team != home1.team, string.Format("{0} vs {1}", home0.team, home1.team));
                    AfAssert("home field resolves by team", Airfield.ForTeam(0) == home0 && Airfield.ForTeam(1) == home1, "ForTeam(0/1)");
                    // All geometry checks below use home0's axis. A dot product above 0.99 between
                    // the two axes means less than about 8.1 degrees between them, since acos 0.99
                    // is about 8.1°.
                    Vector3 axis = home0.Axis;
                    float gap = Vector3.Distance(home0.centre, home1.centre);
                    AfAssert("the fields are far apart", gap > 6000f, string.Format("{0:0} m apart", gap));
                    AfAssert("they share one runway bearing", Vector3.Dot(axis, home1.Axis) > 0.99f, string.Format("dot {0:0.000}", Vector3.Dot(axis, home1.Axis)));
                    // The two lengths are compared exactly with ==, so both fields must carry the
                    // identical length value.
                    AfAssert("runways are long enough to land on", home0.length >= 1200f && home0.length == home1.length, string.Format("{0:0} m x {1:0} m", home0.length, home0.width));
                    AfAssert("the deck clears the sea-crash plane", home0.deckY > 4f, string.Format("{0:0} m", home0.deckY));
                    // The island must exceed the runway by more than 400 m in length and 300 m in
                    // width. For example, a 1400 × 40 m strip needs a plateau longer than 1800 m
                    // and wider than 340 m.
                    AfAssert("land extends past the tarmac", home0.plateauLength > home0.length + 400f && home0.plateauWidth > home0.width + 300f,
                             string.Format("{0:0} x {1:0} m island", home0.plateauLength, home0.plateauWidth));
                    // ToLocal maps world positions into runway-local space, where the later checks
                    // read x as across the strip and z as along the axis. The centre must land at
                    // the origin within 1 cm.
                    Vector3 centreLocal = home0.ToLocal(home0.centre);
                    AfAssert("the centre maps to runway-local zero", Mathf.Abs(centreLocal.x) < 0.01f && Mathf.Abs(centreLocal.z) < 0.01f, centreLocal.ToString());
                    // A point 900 m along the axis must be off the tarmac, which the detail ties
                    // to a 700 m half-length. The next check needs that same point on the plateau,
                    // and a point 100 m past the plateau's half-length off it.
                    AfAssert("the tarmac is over the runway", home0.OverRunway(home0.centre, 0f) && !home0.OverRunway(home0.centre + axis * 900f, 0f), "700 m half-length");
                    AfAssert("the island is over the whole strip", home0.OverPlateau(home0.centre + axis * 900f, 0f) && !home0.OverPlateau(home0.centre + axis * (home0.plateauLength * 0.5f + 100f), 0f),
                             string.Format("{0:0} m half-length", home0.plateauLength * 0.5f));
                    AfAssert("Under() finds the field under it", Airfield.Under(home0.centre, 0f) == home0 && Airfield.Under(Vector3.zero, 0f) == null, "centre hit / map centre miss");
                    // Threshold(-1) and Threshold(1) give the two runway ends, and their distance
                    // apart must equal the runway length within 1 m.
                    AfAssert("thresholds sit at the runway ends", Mathf.Abs(Vector3.Distance(home0.Threshold(-1), home0.Threshold(1)) - home0.length) < 1f,
                             string.Format("{0:0} m", Vector3.Distance(home0.Threshold(-1), home0.Threshold(1))));

                    // The built geometry itself: visibly a strip, everywhere above the waterline.
                    GameObject go = GameObject.Find("Airfield_" + home0.name);
                    // Both objects are looked up by name, so these checks depend on the scene
                    // objects being named Airfield_ and Runway_ followed by the field's name.
                    GameObject tarmac = GameObject.Find("Runway_" + home0.name);
                    MeshRenderer mr = go != null ? go.GetComponent<MeshRenderer>() : null;
                    MeshRenderer tr = tarmac != null ? tarmac.GetComponent<MeshRenderer>() : null;
                    AfAssert("the airfield island was built", mr != null && tr != null, go != null && tarmac != null ? "both meshes present" : "missing mesh");
                    // Renderer bounds are in world space, so the island mesh must span from below
                    // y = 0 up to at least deckY.
                    AfAssert("the island rises from below the sea to the deck", mr != null && mr.bounds.min.y < 0f && mr.bounds.max.y >= home0.deckY,
                             mr != null ? string.Format("{0:0} .. {1:0} m", mr.bounds.min.y, mr.bounds.max.y) : "-");

                    // The shoreline and winding checks run only when the island mesh was found.
                    // Otherwise their three assertions are skipped, not failed.
                    Mesh land = go != null ? go.GetComponent<MeshFilter>().sharedMesh : null;
                    if (land != null)
                    {
                        // Walking outwards along each bearing, the plateau must stay outside the
                        // airfield box and reach at least as far as the build's own half size.
                        float halfLength = home0.plateauLength * 0.5f;
                        float halfWidth = home0.plateauWidth * 0.5f;
                        // Mesh.vertices and Mesh.triangles return copies, so each is read once
                        // into a local rather than on every loop step.
                        Vector3[] ver = land.vertices;
                        int[] tri = land.triangles;
                        // There are 72 bearing bins of 5 degrees each. Per bin the code keeps the
                        // farthest deck vertex's radius, its index, and its margin inside the
                        // plateau rectangle. A vertexAt of -1 marks a bin that no vertex reached.
                        const int bins = 72;
                        float[] best = new float[bins];
                        float[] inside = new float[bins];
                        int[] vertexAt = new int[bins];
                        for (int i = 0; i < bins; i++) { best[i] = -1f; vertexAt[i] = -1; }
                        for (int i = 0; i < ver.Length; i++)
                        {
                            // Only vertices within 0.4 m of deck height count as deck, so side
                            // walls and underwater vertices are skipped.
                            if (Mathf.Abs(ver[i].y - home0.deckY) > 0.4f)
                            {
                                continue;
                            }
                            Vector3 c = home0.ToLocal(ver[i]);
                            // Vertices inside a fixed 600 × 800 m box around the centre (|x| ≤
                            // 300, |z| ≤ 400) are ignored, so only the outer deck near the shore
                            // can win a bin.
                            if (Mathf.Abs(c.x) <= 300f && Mathf.Abs(c.z) <= 400f)
                            {
                                continue;
                            }
                            float rr = new Vector2(c.x, c.z).magnitude;
                            // Atan2 returns −π..π. Adding π and dividing by 2π maps that to 0..1,
                            // and times 72 gives the bin. For local x 0, z 500 the angle is π/2,
                            // giving 0.75 × 72 = bin 54. The clamp keeps an angle of exactly π,
                            // which would give 72, in bin 71.
                            int b = Mathf.Clamp(Mathf.FloorToInt((Mathf.Atan2(c.z, c.x) + Mathf.PI) / (Mathf.PI * 2f) * bins), 0, bins - 1);
                            if (rr > best[b])
                            {
                                best[b] = rr;
                                vertexAt[b] = i;
                                // inside is the vertex's distance to the nearer edge of the
                                // plateau rectangle. With halves of 950 m and 200 m, a vertex at x
                                // 150, z 700 gives min(50, 250) = 50 m. A positive value means the
                                // shore lies inside the rectangle on that bearing.
                                inside[b] = Mathf.Min(halfWidth - Mathf.Abs(c.x), halfLength - Mathf.Abs(c.z));
                            }
                        }
                        float insideSum = 0f;
                        float closestShore = float.MaxValue;
                        int countedBins = 0;
                        bool overTarmac = false;
                        // Empty bins are left out of the count, the mean and the closest shore.
                        // Only each bin's farthest vertex is tested against the runway, with 40
                        // passed as OverRunway's second argument.
                        for (int b = 0; b < bins; b++)
                        {
                            if (vertexAt[b] < 0)
                            {
                                continue;
                            }
                            countedBins++;
                            insideSum += inside[b];
                            closestShore = Mathf.Min(closestShore, best[b]);
                            if (home0.OverRunway(ver[vertexAt[b]], 40f))
                            {
                                overTarmac = true;
                            }
                        }
                        // Taking the max with 1 avoids a division by zero when no bin was filled.
                        // In that case countedBins is 0 and the curve assertion fails on its count
                        // anyway.
                        float meanInside = insideSum / Mathf.Max(countedBins, 1);

                        // Every deck triangle must be wound facing up.
                        int upsideDown = 0;
                        // Triangles are read three indices at a time, and only those with all
                        // three corners at deck height are checked.
                        for (int i = 0; i < tri.Length; i += 3)
                        {
                            Vector3 a0 = ver[tri[i]];
                            Vector3 a1 = ver[tri[i + 1]];
                            Vector3 a2 = ver[tri[i + 2]];
                            if (Mathf.Abs(a0.y - home0.deckY) > 0.4f || Mathf.Abs(a1.y - home0.deckY) > 0.4f || Mathf.Abs(a2.y - home0.deckY) > 0.4f)
                            {
                                continue;
                            }
                            // The cross product of two edges is perpendicular to the triangle, and
                            // the winding order sets its direction. A non-positive y counts as
                            // wound downward. Its length is twice the triangle's area, so the 1e-3
                            // cut on the squared length skips near-degenerate slivers.
                            Vector3 n = Vector3.Cross(a1 - a0, a2 - a0);
                            if (n.sqrMagnitude < 1e-3f)
                            {
                                continue;
                            }
                            if (n.y <= 0f)
                            {
                                upsideDown++;
                            }
                        }
                        AfAssert("the deck faces up", upsideDown == 0, string.Format("{0} deck triangles wound the wrong way", upsideDown));
                        // Both conditions must hold: at least 64 of the 72 bins filled, and a mean
                        // margin above 12 m. A shore running along the rectangle's own edges would
                        // put each bin's farthest vertex on an edge, giving margins near zero.
                        AfAssert("the shoreline is a curve, not a rectangle", countedBins >= 64 && meanInside > 12f,
                                 string.Format("{0}/{1} bearings, {2:0.0} m inside the old rectangle, closest shore {3:0} m", countedBins, bins, meanInside, closestShore));
                        AfAssert("the shore never reaches the runway", !overTarmac, overTarmac ? "a shore vertex is on the tarmac" : string.Format("clear by {0:0} m at the closest bearing", closestShore));
                    }

                    Mesh mesh = tarmac != null ? tarmac.GetComponent<MeshFilter>().sharedMesh : null;
                    float spread = 0f;
                    if (mesh != null)
                    {
                        // Every pair of tarmac vertices is compared, and for a flat rectangle the
                        // largest distance is its diagonal. A 1400 × 40 m strip gives √(1400² +
                        // 40²) ≈ 1400.6 m, which must match the computed diagonal within 4 m.
                        Vector3[] v = mesh.vertices;
                        for (int i = 0; i < v.Length; i++)
                        {
                            for (int j = i + 1; j < v.Length; j++)
                            {
                                spread = Mathf.Max(spread, Vector3.Distance(v[i], v[j]));
                            }
                        }
                    }
                    float diag = Mathf.Sqrt(home0.length * home0.length + home0.width * home0.width);
                    // The strip must also have exactly four vertices. Its world-space top must sit
                    // 0.08 m above deckY, within 0.05 m.
                    AfAssert("the tarmac is one strip of the right size, on the deck",
                             mesh != null && mesh.vertexCount == 4 && Mathf.Abs(spread - diag) < 4f && Mathf.Abs(tr.bounds.max.y - (home0.deckY + 0.08f)) < 0.05f,
                             mesh != null ? string.Format("{0} verts, diagonal {1:0} m (want {2:0}), top {3:0.00}", mesh.vertexCount, spread, diag, tr.bounds.max.y) : "-");

                    // No procedural island may grow into a runway.
                    bool grew = false;
                    // Each procedural island mark is tested against both plateaus, with its radius
                    // as OverPlateau's second argument. A single overlap fails the whole check.
                    foreach (WorldBuilder.IslandMark island in WorldBuilder.Islands)
                    {
                        if (home0.OverPlateau(island.pos, island.radius) || home1.OverPlateau(island.pos, island.radius)) { grew = true; }
                    }
                    AfAssert("no procedural island grows through a runway", !grew, string.Format("{0} islands placed", WorldBuilder.Islands.Count));

                    // Step 1 finishes in a single frame, and everything from step 2 on flies the
                    // player.
                    _afStep = 2;
                    return;
                }

                // --- approach: drop a full-health G2 onto the home threshold, level, on profile ---
                case 2:
                {
                    // AfPlace's last argument is a speed in m/s, as the 720 km/h note on the 200
                    // m/s call in step 9 shows. Here 70 m/s is 252 km/h.
                    Airfield field = Airfield.ForTeam(gm.player.team);
                    AfPlace(gm.player, field, 4.2f, 120f, 70f);
                    _afT = 0f;
                    _afStep = 3;
                    return;
                }

                case 3:
                {
                    Airfield field = Airfield.ForTeam(gm.player.team);
                    // The step waits until the aircraft touches down or 4 real seconds pass, then
                    // judges whatever state it is in.
                    if (!gm.player.grounded && _afT <= 4f)
                    {
                        return;
                    }
                    Aircraft p = gm.player;
                    float deckY0 = field.deckY;
                    AfAssert("a soft arrival lands instead of crashing", p.grounded && p.alive, string.Format("grounded {0} alive {1} at y {2:0.0}", p.grounded, p.alive, p.transform.position.y));
                    AfAssert("it lands on the friendly field", p.field == field, p.field != null ? p.field.name : "no field");
                    // The root's height above deckY must fall strictly between 0.6 and 4 m.
                    AfAssert("it sits on the tarmac, not in it", p.transform.position.y - deckY0 > 0.6f && p.transform.position.y - deckY0 < 4f,
                             string.Format("{0:0.00} m above deck", p.transform.position.y - deckY0));
                    AfAssert("the aircraft is held by the ground model", p.groundSpeed >= 0f && p.grounded, string.Format("roll {0:0.0} m/s", p.groundSpeed));

                    // --- damage every module and tear a wing panel off the mesh ---
                    _afTriWhole = TrianglesUnder(p);
                    // The triangle count under the aircraft was taken into _afTriWhole before any
                    // damage, so step 4 can require the repair to restore exactly this count.
                    foreach (AircraftPart part in p.damageSystem.parts)
                    {
                        // Taking 45% of each part's integrity damages every module, which
                        // DamagedParts must then count. The left wing tip then takes twice its
                        // integrity on top of that.
                        part.ApplyDamage(part.def.integrity * 0.45f);
                    }
                    AircraftPart wing = p.damageSystem.GetPart(PartType.WingTipL);
                    wing.ApplyDamage(wing.def.integrity * 2f);
                    p.damageSystem.Tick(0.02f);
                    // Tick(0.02) gives the damage system one update before the second count, so
                    // the torn panel can already be missing from _afTriCut.
                    _afTriCut = TrianglesUnder(p);
                    AfAssert("the torn wing panel is gone from the mesh", _afTriCut < _afTriWhole, string.Format("{0} -> {1} triangles", _afTriWhole, _afTriCut));
                    AfAssert("every module is damaged", DamagedParts(p) == p.damageSystem.parts.Count, string.Format("{0} / {1} hurt", DamagedParts(p), p.damageSystem.parts.Count));

                    // --- standing on the pad: the repair clock and its abort rule ---
                    _afT = 0f;
                    // A repairTimeLeft below zero is treated throughout as no repair running, so
                    // this first mark may be negative until phase 0 overwrites it.
                    _afRepairMark = p.repairTimeLeft;
                    _afRepairPhase = 0;
                    _afCrewSeen = false;
                    // The repair wait runs at ten times speed, and _afT keeps counting real
                    // seconds.
                    Time.timeScale = 10f;
                    _afStep = 4;
                    return;
                }

                case 4: // the clock runs out and the aircraft is restored
                {
                    Aircraft p = gm.player;
                    // If the landing destroyed the aircraft, the repair and take-off steps are
                    // skipped and the run resumes at the bail-out in step 8.
                    if (!p.alive)
                    {
                        AfAssert("the landing left the airframe repairable", false, "airframe was destroyed on the deck");
                        _afStep = 8;
                        _afT = 0f;
                        return;
                    }
                    PlayerPilot pilot = p.GetComponent<PlayerPilot>();
                    // _afRepairPhase splits step 4 into four phases: 0 waits for the crew and part
                    // of the clock, 1 checks the throttle abort, 2 stops and waits for a fresh
                    // dispatch, and 3 lets the repair finish.
                    if (_afRepairPhase == 0)
                    {
                        // Wait for the crew; they walk out to the aircraft before the clock starts.
                        if (p.repairTimeLeft < 0f && _afT < 8f)
                        {
                            return;
                        }
                        if (!_afCrewSeen)
                        {
                            _afCrewSeen = true;
                            AfAssert("the repair crew is dispatched", p.repairTimeLeft > 0f, string.Format("{0:0.0} s left of {1:0}", p.repairTimeLeft, Aircraft.RepairSeconds));
                        }
                        // Both waits in phase 0 share one 8 s real-time budget counted from the
                        // start of step 4. At ten times speed that is about 80 s of game time. The
                        // second wait ends once at most 22 s remain.
                        if (p.repairTimeLeft > 22f && _afT < 8f)
                        {
                            return;   // waiting for the clock to be about 8 s in
                        }
                        // The remaining time is saved before the throttle opens. Phase 1 asserts
                        // it is under 24 s, so some work was done before the abort.
                        _afRepairMark = p.repairTimeLeft;
                        pilot.debugThrottle = 1f;
                        _afT = 0f;
                        _afRepairPhase = 1;
                    }
                    else if (_afRepairPhase == 1)
                    {
                        // Open the throttle: the repair must be aborted outright, not stalled.
                        if (_afT < 0.15f)
                        {
                            return;
                        }
                        // At ten times speed, 0.15 real seconds is about 1.5 s of game time for
                        // the abort to show.
                        AfAssert("ten seconds of work is on the clock", _afRepairMark < 24f, string.Format("{0:0.0} s left of {1:0}", _afRepairMark, Aircraft.RepairSeconds));
                        AfAssert("opening the throttle aborts the repair", p.repairTimeLeft <= 0f && p.repairCancelFlash > 0f, string.Format("timer {0:0.0} s, flash {1:0.0}", p.repairTimeLeft, p.repairCancelFlash));
                        // groundSpeed is in m/s, and the detail multiplies it by 3.6, so 1 m/s
                        // reads as 3.6 km/h.
                        AfAssert("the aircraft is free to move again", p.groundSpeed > 1f, string.Format("{0:0} km/h", p.groundSpeed * 3.6f));
                        pilot.debugThrottle = 0f;
                        pilot.debugBrake = true;    // stop again
                        _afT = 0f;
                        _afRepairPhase = 2;
                    }
                    else if (_afRepairPhase == 2)
                    {
                        // The order matters: first the aircraft brakes to 0.2 m/s, then it waits
                        // for the next dispatch. Both waits share one 10 s real-time budget, since
                        // _afT is not reset between them.
                        if (p.groundSpeed > 0.2f && _afT < 10f && p.alive)
                        {
                            return;   // braking to a stop
                        }
                        if (p.repairTimeLeft < 0f && _afT < 10f)
                        {
                            return;   // waiting for the next dispatch
                        }
                        // More than 28 s left means the new clock started near its full length
                        // instead of carrying on from the aborted value saved in _afRepairMark.
                        AfAssert("a fresh stop restarts the crew from zero", p.repairTimeLeft > 28f,
                                 string.Format("{0:0.0} s of {1:0} (aborted with {2:0.0} s left, nothing kept)", p.repairTimeLeft, Aircraft.RepairSeconds, _afRepairMark));
                        pilot.debugBrake = false;
                        // _afRepairMark now holds the second dispatch's starting value, which
                        // phase 3 checks against 28 s.
                        _afRepairMark = p.repairTimeLeft;
                        _afT = 0f;
                        _afRepairPhase = 3;
                    }
                    else
                    {
                        // cleared needs both the timer at or below zero and no damaged part. The
                        // wait gives up after 8 real seconds and asserts either way.
                        bool cleared = p.repairTimeLeft <= 0f && DamagedParts(p) == 0;
                        if (!cleared && _afT < 8f)
                        {
                            return;
                        }
                        AfAssert("thirty seconds repairs the airframe", cleared, string.Format("left {0:0.0} s, {1} modules still hurt", p.repairTimeLeft, DamagedParts(p)));
                        AfAssert("the timer started near 30 s", _afRepairMark > 28f, string.Format("{0:0.0} s at the first look", _afRepairMark));
                        // The check repeats _afTriCut < _afTriWhole so that a matching count is
                        // not credited as a restoration when the wing was never cut.
                        AfAssert("the repair restores the missing geometry", _afTriCut < _afTriWhole && TrianglesUnder(p) == _afTriWhole, string.Format("{0} -> {1} (whole {2})", _afTriCut, TrianglesUnder(p), _afTriWhole));
                        AfAssert("fuel is topped up", p.damageSystem.totalFuel01 > 0.99f, string.Format("{0:0.000}", p.damageSystem.totalFuel01));
                        AfAssert("no module is separated", !HasSeparated(p), "separated flags cleared");
                        AfAssert("the banner is up", p.repairFlash > 0f, string.Format("{0:0.0} s", p.repairFlash));

                        // --- take-off rotates on its own, and survives an attempt to drive it down ---
                        Time.timeScale = 4f;
                        pilot = p.GetComponent<PlayerPilot>();
                        pilot.debugThrottle = 1f;
                        pilot.debugPitch = 0f;
                        _afNoseUp = 0f;
                        _afPushed = false;
                        _afPushedDone = false;
                        _afMarkY = p.transform.position.y;
                        _afT = 0f;
                        // The four-times speed set above stays in force through steps 5, 51, 52,
                        // 6, 7, 8, 9 and 10, until step 90 sets it back to 1.
                        _afStep = 5;
                    }
                    return;
                }

                case 5: // roll at full power, no elevator: wait for rotate speed
                {
                    Aircraft p = gm.player;
                    // _afNoseUp keeps the largest ground pitch seen across steps 5 and 51, and
                    // step 51 requires it to exceed 5 degrees.
                    _afNoseUp = Mathf.Max(_afNoseUp, p.GroundPitchDeg);
                    // The roll goes on until 15% past the solved rotate speed. A Vr of 180 km/h is
                    // 50 m/s, so the wait lasts until 57.5 m/s, lift-off or 25 real seconds.
                    float rotateMs = p.RotateSpeedKmh / 3.6f * 1.15f;
                    if (p.grounded && p.groundSpeed < rotateMs && _afT < 25f)
                    {
                        return;   // still rolling and still accelerating
                    }
                    // With no elevator input, the nose must stay under 1.5 degrees and the wheels
                    // on the deck, even past Vr.
                    AfAssert("the aircraft does not rotate itself", p.grounded && p.GroundPitchDeg < 1.5f,
                             string.Format("grounded {0}, nose {1:0.0} deg at {2:0} km/h (solved Vr {3:0})", p.grounded, p.GroundPitchDeg, p.groundSpeed * 3.6f, p.RotateSpeedKmh));
                    p.GetComponent<PlayerPilot>().debugPitch = 1f;    // whole airframe back
                    _afT = 0f;
                    _afStep = 51;
                    return;
                }

                case 51: // stick back: the roll must still rotate, and lift-off must be a climb
                {
                    Aircraft p = gm.player;
                    if (p.grounded)
                    {
                        _afNoseUp = Mathf.Max(_afNoseUp, p.GroundPitchDeg);
                        // _afMarkY is refreshed on every grounded frame, so after lift-off it
                        // holds the last grounded height, which the climb check compares against.
                        _afMarkY = p.transform.position.y;
                        // Once ground pitch passes 5 degrees, debugGroundPitch = -1 forces forward
                        // stick on the ground. It is held for 0.6 real seconds while the lowest
                        // pitch is tracked, then released by writing NaN, as debugPitch and
                        // debugGroundSteer are released elsewhere.
                        if (!_afPushed && p.GroundPitchDeg > 5f)
                        {
                            // Rotation under way: shove the stick fully forward and HOLD it there.
                            _afPushed = true;
                            _afPushNose = p.GroundPitchDeg;
                            _afPushT = 0f;
                            _afPushMin = p.GroundPitchDeg;
                            p.debugGroundPitch = -1f;
                        }
                        if (_afPushed)
                        {
                            _afPushMin = Mathf.Min(_afPushMin, p.GroundPitchDeg);
                            _afPushT += Time.unscaledDeltaTime;
                            if (!_afPushedDone && _afPushT > 0.6f)
                            {
                                _afPushedDone = true;
                                p.debugGroundPitch = float.NaN;
                                // The nose may drop no more than 0.3 degrees below where the push
                                // started. From 7.0 degrees, the minimum must stay at or above
                                // 6.7.
                                AfAssert("full forward stick cannot drop the nose in the rotation", _afPushMin >= _afPushNose - 0.3f,
                                         string.Format("{0:0.0} deg -> min {1:0.0} deg after {2:0.0} s of stick-forward", _afPushNose, _afPushMin, _afPushT));
                            }
                        }
                        // Only a grounded frame can wait. The first airborne frame, or 15 real
                        // seconds on the ground, falls through to the assertions.
                        if (_afT < 15f) { return; }
                    }
                    else if (!float.IsNaN(p.debugGroundPitch))
                    {
                        // An override still active at lift-off is cleared so it cannot act in the
                        // air.
                        p.debugGroundPitch = float.NaN;
                    }
                    AfAssert("the repaired aircraft can take off again", !p.grounded, string.Format("grounded {0} after {1:0.0} s", p.grounded, _afT));
                    // If the aircraft left the deck before 0.6 s of push, the same rule is
                    // asserted once over the part of the roll that was seen.
                    if (_afPushed && !_afPushedDone)
                    {
                        AfAssert("full forward stick cannot drop the nose in the rotation", _afPushMin >= _afPushNose - 0.3f,
                                 string.Format("{0:0.0} deg -> min {1:0.0} deg over the whole roll", _afPushNose, _afPushMin));
                    }
                    AfAssert("it flies even with the stick held forward", _afPushed && p.core.SpeedKmh > 0f,
                             _afPushed ? string.Format("stick forward from {0:0.0} deg of rotation", _afPushNose) : "the push was never injected");
                    AfAssert("the take-off roll rotated on the elevator", _afNoseUp > 5f, string.Format("{0:0.0} deg nose-up before it left the deck", _afNoseUp));
                    AfAssert("it leaves the deck at rotate speed", p.core.SpeedKmh >= p.RotateSpeedKmh - 5f && p.core.SpeedKmh < 260f, string.Format("{0:0} km/h (solved Vr {1:0})", p.core.SpeedKmh, p.RotateSpeedKmh));
                    // Lift-off must start within 0.6 m of the last grounded height, with vertical
                    // speed under 3 m/s. A jump in position or a vertical kick fails it.
                    AfAssert("lift-off is a climb, not a teleport", Mathf.Abs(p.transform.position.y - _afMarkY) < 0.6f && Mathf.Abs(p.core.velocity.y) < 3f,
                             string.Format("y {0:0.00} -> {1:0.00}, climb {2:0.0} m/s", _afMarkY, p.transform.position.y, p.core.velocity.y));
                    AfAssert("take-off cancels the repair timer", p.repairTimeLeft < 0f, p.repairTimeLeft.ToString("0.0"));
                    AfAssert("no autopilot flies the departure", p.ClimbOutLeft <= 0f, string.Format("climb-out assist {0:0.0} s left", p.ClimbOutLeft));
                    // Then the pilot holds a little back stick, exactly as in the cockpit.
                    p.GetComponent<PlayerPilot>().debugPitch = 0.06f;
                    // _afClimbY records the height at this point so the detail can report the
                    // metres gained over the next wait.
                    _afClimbY = p.transform.position.y;
                    _afT = 0f;
                    _afStep = 52;
                    return;
                }

                case 52: // back stick held: it must climb until something real stops it
                {
                    Aircraft p = gm.player;
                    // over is the height above the own field's deck. The wait ends at 25 m, at
                    // death, or after 1.5 real seconds, about 6 s of game time at four times
                    // speed.
                    float over = p.transform.position.y - Airfield.ForTeam(p.team).deckY;
                    if (p.alive && over < 25f && _afT < 1.5f)
                    {
                        return;
                    }
                    AfAssert("the pilot's back pressure climbs the aircraft",
                             p.alive && p.core.velocity.y > 2f && over > 25f,
                             string.Format("{0:0} m gained in {1:0.00} s, {2:0} m over the deck at {3:0} km/h, climb {4:0.0} m/s, aoa {5:0.0} deg",
                                           p.transform.position.y - _afClimbY, _afT, over, p.core.SpeedKmh, p.core.velocity.y, p.core.aoaDeg));
                    _afT = 0f;
                    _afStep = 6;
                    return;
                }

                // --- climb-out: stays up, then the player flies it to the enemy field ---
                case 6:
                {
                    Aircraft p = gm.player;
                    // Two real seconds of free flight, about eight in game time, pass before the
                    // aircraft is judged still airborne.
                    if (_afT < 2f) { return; }
                    AfAssert("it stays airborne after rotating", !p.grounded && p.alive && p.transform.position.y > Airfield.ForTeam(p.team).deckY + 25f,
                             string.Format("y {0:0.0} grounded {1}, aoa {2:0.0} deg, climb {3:0.0} m/s, assist {4:0.0} s",
                                           p.transform.position.y, p.grounded, p.core.aoaDeg, p.core.velocity.y, p.ClimbOutLeft));

                    // --- a damaged engine, placed on approach to the enemy field ---
                    Airfield enemy = Airfield.ForTeam(1 - p.team);
                    PlayerPilot pilot = p.GetComponent<PlayerPilot>();
                    pilot.debugPitch = float.NaN;     // joystick released: pitch falls to neutral
                    pilot.debugThrottle = 0f;
                    // 68 m/s is 244.8 km/h. The engine then takes 60% of its integrity, and step 7
                    // expects its Ratio to stay above 0.5 after landing.
                    AfPlace(p, enemy, 4.2f, 120f, 68f);
                    AircraftPart engine = p.damageSystem.GetPart(PartType.Engine);
                    engine.ApplyDamage(engine.def.integrity * 0.6f);
                    _afT = 0f;
                    _afStep = 7;
                    return;
                }

                case 7: // glide onto the enemy runway
                {
                    Aircraft p = gm.player;
                    Airfield enemy = Airfield.ForTeam(1 - p.team);
                    if (!p.grounded && _afT < 4f)
                    {
                        return;
                    }
                    AfAssert("the enemy runway is landable too", p.grounded && p.field == enemy, p.field != null ? p.field.name : "no field");
                    // Landing on the opposing field must leave repairTimeLeft negative and
                    // Repairing false, and nearEnemyField must name that field.
                    AfAssert("the enemy field does NOT repair", p.repairTimeLeft < 0f && !p.Repairing, string.Format("repairTimeLeft {0:0.0}", p.repairTimeLeft));
                    AircraftPart engine = p.damageSystem.GetPart(PartType.Engine);
                    AfAssert("the damage is still there", engine != null && engine.Ratio > 0.5f, engine != null ? engine.Ratio.ToString("0.00") : "no engine");
                    AfAssert("the surrender prompt has a field to name", p.nearEnemyField == enemy, p.nearEnemyField != null ? p.nearEnemyField.name : "none");

                    // --- a landed aircraft can still be killed ---
                    _afScore0 = gm.playerScore;
                    // Score and deaths are sampled just before Kill, so the comparison isolates
                    // this one kill. killCause is set first so the death carries the probe's
                    // label.
                    _afDeaths0 = gm.playerDeaths;
                    p.killCause = "PROBE STRAFING RUN";
                    p.Kill(1, false);
                    AfAssert("a landed aircraft can still be shot", !p.alive, "dead on the deck");
                    AfAssert("being killed on the ground costs no score", gm.playerScore == _afScore0, string.Format("{0} -> {1}", _afScore0, gm.playerScore));
                    AfAssert("it counts as a death", gm.playerDeaths == _afDeaths0 + 1, string.Format("{0} -> {1}", _afDeaths0, gm.playerDeaths));

                    _afStep = 8;
                    return;
                }

                case 8: // bail-out: holding J for three seconds
                {
                    // SpawnPlayer supplies a new aircraft. Score and deaths are reset to 200 and 0
                    // so the penalty can be read as an exact difference.
                    gm.player = gm.SpawnPlayer();
                    Aircraft fresh = gm.player;
                    gm.playerScore = 200;
                    gm.playerDeaths = 0;
                    _afScore0 = gm.playerScore;
                    _afDeaths0 = gm.playerDeaths;
                    gm.abandonCount = 0;
                    // A hostile, visible target 400 m off the wing, so the bail-out has someone to credit.
                    if (_afEnemy == null)
                    {
                        // When step 0 found no opposing aircraft, one is spawned from bf109Prefab
                        // on the opposing team, and its pilot is cleared.
                        Vector3 bandit = fresh.transform.position + fresh.transform.right * 400f + Vector3.up * 60f;
                        _afEnemy = SpawnProbeAircraft(gm.bf109Prefab, "AfEnemy", bandit,
                                                      Quaternion.LookRotation(Vector3.right, Vector3.up), 120f, 1 - fresh.team);
                        if (_afEnemy != null)
                        {
                            _afEnemy.pilot = null;     // stays where it is; nothing fires at us
                        }
                    }
                    // Whether reused or new, the enemy is marked alive if it was dead, placed 400
                    // m to the right of and 60 m above the new player, and launched facing along
                    // that offset at 120.
                    if (_afEnemy != null)
                    {
                        if (!_afEnemy.alive)
                        {
                            _afEnemy.alive = true;     // revive the same body for the next probe
                        }
                        Vector3 offset = fresh.transform.right * 400f + Vector3.up * 60f;
                        _afEnemy.transform.position = fresh.transform.position + offset;
                        _afEnemy.Launch(Quaternion.LookRotation(offset.normalized, Vector3.up), 120f);
                    }
                    foreach (Aircraft a in gm.All)       // spawn never despawns the old body
                    {
                        // Every other living opposing aircraft is removed, which leaves _afEnemy
                        // as the only candidate the bail-out can credit.
                        if (a != null && a != _afEnemy && a.team != fresh.team && a.alive)
                        {
                            a.alive = false;
                            Destroy(a.gameObject);
                        }
                    }
                    // TickAbandon(held, seconds) is given hold time directly. First 1 s, then 1.05
                    // s more for 2.05 s, both short of a bail-out. A release must zero the hold.
                    // Then 1.2 + 2 = 3.2 s passes the three seconds and fires.
                    gm.TickAbandon(true, 1f);            // hold reaches 1 s
                    AfAssert("one second of J does nothing", fresh.alive && gm.abandonHold > 0.9f, string.Format("hold {0:0.00} s, alive {1}", gm.abandonHold, fresh.alive));
                    gm.TickAbandon(true, 1.05f);
                    AfAssert("two seconds is still not a bail-out", fresh.alive && gm.abandonCount == 0, string.Format("hold {0:0.00} s", gm.abandonHold));
                    gm.TickAbandon(false, 0f);
                    AfAssert("releasing J cancels the hold", gm.abandonHold == 0f, gm.abandonHold.ToString("0.00"));
                    gm.TickAbandon(true, 1.2f);
                    gm.TickAbandon(true, 2f);
                    AfAssert("three seconds of J is a bail-out", !fresh.alive, "player out");
                    // The score drop is compared with GameManager.AbandonScorePenalty. From 200, a
                    // penalty of 50 would leave 150.
                    AfAssert("the bail-out costs 50 score", gm.playerScore == _afScore0 - GameManager.AbandonScorePenalty, string.Format("{0} -> {1} (penalty {2})", _afScore0, gm.playerScore, gm.lastAbandonPenalty));
                    AfAssert("it is recorded as a loss", gm.playerDeaths == _afDeaths0 + 1 && gm.abandonCount == 1, string.Format("deaths {0}, bail-outs {1}", gm.playerDeaths, gm.abandonCount));
                    string enemyName = _afEnemy != null ? _afEnemy.callsign : null;
                    AfAssert("the kill is credited to the nearest enemy", enemyName != null && fresh.killCause != null && fresh.killCause.Contains(enemyName), string.Concat(fresh.killCause, " / nearest ", enemyName));
                    // The first kill-feed entry must contain "50" and either the English BAILED
                    // OUT label or the other-language one.
                    AfAssert("the feed says what happened", gm.killFeed.Count > 0 && gm.killFeed[0].text.Contains("50") && (gm.killFeed[0].text.Contains("BAILED OUT") || gm.killFeed[0].text.Contains("弃机")),
                             gm.killFeed.Count > 0 ? gm.killFeed[0].text : "empty feed");
                    AfAssert("the hold resets after firing", gm.abandonHold == 0f, gm.abandonHold.ToString("0.00"));
                    _afStep = 9;
                    return;
                }

                // --- a fast arrival is a crash: no ground gate, normal damage ---
                case 9:
                {
                    gm.player = gm.SpawnPlayer();
                    Aircraft p = gm.player;
                    Airfield field = Airfield.ForTeam(p.team);
                    p.GetComponent<PlayerPilot>().debugThrottle = 0f;
                    // The throttle was closed before placement, so the 200 m/s arrival comes from
                    // AfPlace alone.
                    AfPlace(p, field, 1f, 60f, 200f);   // 720 km/h
                    _afT = 0f;
                    _afStep = 10;
                    return;
                }

                case 10:
                {
                    Aircraft p = gm.player;
                    // The step waits until the aircraft dies or 4 real seconds pass, about 16 s of
                    // game time at four times speed.
                    if (p.alive && _afT < 4f)
                    {
                        return;
                    }
                    AfAssert("a 720 km/h arrival is a crash, not a landing", !p.alive, string.Format("alive {0}, grounded {1}", p.alive, p.grounded));
                    AfAssert("a crash never starts a repair", p.repairTimeLeft < 0f, string.Format("{0:0.0}", p.repairTimeLeft));
                    // Step 10 continues at 90, not 11, so the ground-steering and run-off steps
                    // run before the final report.
                    _afStep = 90;
                    return;
                }

                // --- done: report and hand over ---
                case 11:
                {
                    // _afFails is reported here as the count of failed assertions. Timeout
                    // branches from later steps also come straight to this case.
                    Debug.Log(string.Format("[AirfieldProbe] RESULT: {0} failed assertion(s)", _afFails));
                    _afStep = 12;
                    Time.timeScale = 1f;
                    // The time scale returns to 1 first because Invoke delays are measured in
                    // scaled time, so FinishProbe runs 0.5 s later. Step 12 has no case, so
                    // nothing else runs meanwhile.
                    Invoke("FinishProbe", 0.5f);
                    return;
                }

                // --- ground steering: Q/E turn the aircraft on the deck ---
                case 90:
                {
                    gm.player = gm.SpawnPlayer();
                    Aircraft p = gm.player;
                    Airfield field = Airfield.ForTeam(p.team);
                    PlayerPilot pilot = p.GetComponent<PlayerPilot>();
                    // SlotZ(0, 6) supplies the start position passed to LaunchFromRunway. The roll
                    // starts at 18 m/s, which is 64.8 km/h.
                    p.LaunchFromRunway(field, field.SlotZ(0, 6));
                    p.groundSpeed = 18f;
                    pilot.debugThrottle = 0.4f;
                    pilot.debugPitch = 0f;
                    p.debugGroundSteer = 1f;    // HOLD the nose wheel right, exactly like Q/E does
                    _afT = 0f;
                    Time.timeScale = 1f;
                    _afStep = 91;
                    return;
                }

                case 91: // steering held right for two seconds
                {
                    Aircraft p = gm.player;
                    Airfield field = Airfield.ForTeam(p.team);
                    // The time scale is 1 here, so 2 real seconds equal 2 s of game time.
                    if (_afT < 2f)
                    {
                        return;
                    }
                    Vector3 local = field.ToLocal(p.transform.position);
                    // offAxis is the unsigned angle between the nose and the runway axis. It is
                    // compared with |GroundYawDeg| through DeltaAngle, so a turn either way can
                    // pass.
                    float offAxis = Vector3.Angle(p.core.Forward, field.Axis);
                    AfAssert("Q/E turns the aircraft on the ground", Mathf.Abs(p.GroundYawDeg) > 20f,
                             string.Format("nose wheel held right for {0:0.0} s: yaw {1:0.0} deg at {2:0} km/h", _afT, p.GroundYawDeg, p.groundSpeed * 3.6f));
                    AfAssert("the airframe points where the nose wheel turned it", Mathf.Abs(Mathf.DeltaAngle(offAxis, Mathf.Abs(p.GroundYawDeg))) < 3f,
                             string.Format("forward is {0:0.0} deg off the runway axis, yaw says {1:0.0}", offAxis, p.GroundYawDeg));
                    // More than 6 m off the centreline shows the turn moved the aircraft across
                    // the strip, not only rotated it.
                    AfAssert("a turned taxi actually moves sideways", Mathf.Abs(local.x) > 6f,
                             string.Format("{0:0.0} m off the centreline after the turn", local.x));
                    // The 70-degree cap bounds the turn rate: 40 deg/s held for 2 s would give 80
                    // degrees, so the full rate must not last the whole turn.
                    AfAssert("the nose wheel loses authority as the wing takes over", Mathf.Abs(p.GroundYawDeg) < 70f,
                             string.Format("{0:0.0} deg of turn in {1:0.0} s at {2:0} km/h (40 deg/s only at taxi speed)", p.GroundYawDeg, _afT, p.groundSpeed * 3.6f));
                    // A start at this slot must leave more deck ahead than TakeoffRunMetres.
                    AfAssert("a runway start reports a full take-off run", p.DeckLeftAhead > Aircraft.TakeoffRunMetres,
                             string.Format("{0:0} m of deck ahead (a take-off needs {1:0})", p.DeckLeftAhead, Aircraft.TakeoffRunMetres));
                    // Steering is released with NaN before the next step spawns a new aircraft.
                    p.debugGroundSteer = float.NaN;
                    _afStep = 100;
                    return;
                }

                // --- run-off at take-off speed: the deck ends at the waterline ---
                case 100:
                {
                    gm.player = gm.SpawnPlayer();
                    Aircraft p = gm.player;
                    Airfield field = Airfield.ForTeam(p.team);
                    PlayerPilot pilot = p.GetComponent<PlayerPilot>();
                    p.LaunchFromRunway(field, field.SlotZ(0, 6));
                    // This is full throttle with neutral pitch and no ground-pitch override.
                    // Nothing rotates the aircraft, so it must roll off the end of the island.
                    pilot.debugThrottle = 1f;
                    pilot.debugPitch = 0f;
                    p.debugGroundPitch = float.NaN;
                    _afRunOutZ = 0f;
                    _afRunOutKmh = 0f;
                    _afRunOutPos = p.transform.position;
                    Debug.Log(string.Format("[AirfieldProbe] run-off: shore at {0:0} m down the axis, tarmac ends at {1:0} m",
                                            field.ShoreZ(1f), field.length * 0.5f));
                    _afT = 0f;
                    // Fast-forward the full-power roll; time scale only changes how fast
                    // simulated seconds pass.
                    Time.timeScale = 4f;
                    _afStep = 101;
                    return;
                }

                case 101:
                {
                    Aircraft p = gm.player;
                    Airfield field = Airfield.ForTeam(p.team);
                    if (p.grounded)
                    {
                        // Speed and distance along the axis are overwritten on every grounded
                        // frame. The first airborne frame therefore sees the values from the last
                        // frame on the deck.
                        _afRunOutKmh = p.core.SpeedKmh;
                        _afRunOutZ = Mathf.Abs(field.ToLocal(p.transform.position).z);
                        // 40 real seconds at four times speed is about 160 s of game time.
                        if (_afT < 40f)
                        {
                            return;   // not at the edge yet
                        }
                        // Flat out with the nose flat nobody rotates, so the deck must run out.
                        AfAssert("a roll nobody rotates does not stop on the deck", false, string.Format("still grounded at z {0:0} m, {1:0} km/h", _afRunOutZ, _afRunOutKmh));
                        _afStep = 11;
                        return;
                    }
                    // _afRunOutPos is the first airborne position, the start point of the travel
                    // measured in step 102.
                    _afRunOutPos = p.transform.position;
                    float shoreZ = field.ShoreZ(1f);
                    // The edge is the waterline, not the plateau box's corner.
                    AfAssert("the run-off happens past the end of the tarmac", _afRunOutZ > field.length * 0.5f,
                             string.Format("left the deck at z {0:0} m (tarmac ends {1:0})", _afRunOutZ, field.length * 0.5f));
                    // ShoreZ(1f) is compared as a distance along the axis. Leaving within 15 m of
                    // it shows the deck ends where the island ends.
                    AfAssert("the deck ends at the waterline, not at the plateau box", Mathf.Abs(_afRunOutZ - shoreZ) <= 15f,
                             string.Format("z {0:0} m vs shore {1:0} m", _afRunOutZ, shoreZ));
                    AfAssert("it is still rolling when the island runs out", _afRunOutKmh > 120f, string.Format("{0:0} km/h at the edge", _afRunOutKmh));
                    _afT = 0f;
                    _afStep = 102;
                    return;
                }

                case 102: // two seconds past the edge at full power: no gate may recapture it
                {
                    Aircraft p = gm.player;
                    if (_afT < 2f)
                    {
                        return;
                    }
                    // _afT counts real time, so it is scaled back to game seconds: at four times
                    // speed, 2 s becomes 8. At a 150 km/h run-off, 41.7 m/s over 8 s is about 333
                    // m expected, and anything over 40% of that, 133 m, passes.
                    float seconds = _afT * Mathf.Max(Time.timeScale, 1f);
                    float v = _afRunOutKmh / 3.6f;
                    // Only horizontal distance is measured here. The drop toward the sea is judged
                    // separately, against the run-off height.
                    float travelled = new Vector2(p.transform.position.x - _afRunOutPos.x, p.transform.position.z - _afRunOutPos.z).magnitude;
                    // Past the shore the aircraft must be free: no clamp back onto the island.
                    AfAssert("nothing clamps the aircraft when it runs out of island", travelled > v * seconds * 0.4f,
                             string.Format("{0:0} m travelled in the {1:0.0} s after the edge (expected ~{2:0} m at {3:0} km/h)", travelled, seconds, v * seconds, _afRunOutKmh));
                    // A dead aircraft passes, while a live one must be more than 1.5 m below where
                    // it left the deck.
                    AfAssert("it does not hover at deck height over the sea", !p.alive || p.transform.position.y < _afRunOutPos.y - 1.5f,
                             string.Format("y {0:0.0} -> {1:0.0} after {2:0.0} s, alive {3}, cause {4}", _afRunOutPos.y, p.transform.position.y, seconds, p.alive, p.killCause));
                    AfAssert("no landing gate recaptures it on the way down", !p.grounded,
                             string.Format("grounded {0} at y {1:0.0}", p.grounded, p.transform.position.y));
                    _afStep = 110;
                    return;
                }

                // --- a slow roll off the end of the island ---
                case 110:
                {
                    gm.player = gm.SpawnPlayer();
                    Aircraft p0 = gm.player;
                    Airfield field0 = Airfield.ForTeam(p0.team);
                    PlayerPilot pilot0 = p0.GetComponent<PlayerPilot>();
                    // The roll starts 40 m short of the shore at 25 m/s, or 90 km/h, with full
                    // power at real-time speed. TouchDownCount is saved so that any later landing
                    // shows up as a change.
                    p0.LaunchFromRunway(field0, field0.ShoreZ(1f) - 40f);
                    p0.groundSpeed = 25f;
                    pilot0.debugThrottle = 1f;
                    pilot0.debugPitch = 0f;
                    p0.debugGroundPitch = float.NaN;
                    _afLowRunOff = false;
                    _afTouch0 = p0.TouchDownCount;
                    _afRunOutKmh = 0f;
                    _afRunOutPos = p0.transform.position;
                    _afT = 0f;
                    Time.timeScale = 1f;
                    _afStep = 111;
                    return;
                }

                case 111:
                {
                    Aircraft p = gm.player;
                    Airfield field = Airfield.ForTeam(p.team);

                    // --- leg 1: 104 km/h at the waterline -- a real roll-off, no landing recapture ---
                    if (!_afLowRunOff)
                    {
                        if (p.grounded)
                        {
                            // The HUD must report the deck still ahead of the roll.
                            if (!_afDeckChecked && p.DeckLeftAhead >= 0f)
                            {
                                // DeckLeftAhead is checked only once, on the first grounded frame
                                // where it is non-negative, and must then be under
                                // TakeoffRunMetres.
                                _afDeckChecked = true;
                                AfAssert("the HUD is told how much runway is left", p.DeckLeftAhead >= 0f && p.DeckLeftAhead < Aircraft.TakeoffRunMetres,
                                         string.Format("{0:0} m of deck ahead of a roll started 40 m short of the shore", p.DeckLeftAhead));
                            }
                            const float rollLimit = 20f;
                            if (_afT < rollLimit) { return; }
                            AfAssert("a 104 km/h roll reaches the waterline", false, string.Format("still grounded after {0:0.0} s at {1:0} km/h", _afT, p.core.SpeedKmh));
                            _afStep = 11;
                            return;
                        }
                        // The roll-off: it leaves the island at the speed it had there.
                        _afLowRunOff = true;
                        // _afRunOutKmh was reset to zero in step 110, so this takes the speed on
                        // the first airborne frame.
                        _afRunOutKmh = _afRunOutKmh > 0f ? _afRunOutKmh : p.core.SpeedKmh;
                        _afRunOutPos = p.transform.position;
                        Debug.Log(string.Format("[AirfieldProbe] low-speed run-off at {0:0} km/h, z {1:0} m of a {2:0} m shore",
                                                p.core.SpeedKmh, Mathf.Abs(field.ToLocal(_afRunOutPos).z), field.ShoreZ(1f)));
                        _afT = 0f;
                        return;
                    }

                    // --- leg 2: past the edge it is over the sea and MUST stay off ---
                    Vector3 off = field.ToLocal(p.transform.position);
                    float distance = new Vector2(off.x, off.z).magnitude;
                    // The bearing from the runway centre selects the shore radius in that
                    // direction. The aircraft counts as over water when its horizontal radius
                    // exceeds it.
                    float shoreHere = field.ShoreRadius(Mathf.Atan2(off.z, off.x));
                    // Either the grounded flag or a changed touchdown count fails at once, so a
                    // brief touch that bounces off again is caught as well.
                    if (p.grounded || p.TouchDownCount != _afTouch0)
                    {
                        AfAssert("a roll-off at 104 km/h is never put back on the deck", false,
                                 string.Format("landing accepted {0:0.0} s after the edge at r {1:0} m (shore {2:0} m), y {3:0.0}, {4:0} km/h, grounded {5}, touch-downs {6}",
                                               _afT, distance, shoreHere, p.transform.position.y, p.core.SpeedKmh, p.grounded, p.TouchDownCount - _afTouch0));
                        _afStep = 11;
                        return;
                    }
                    // The pass is recorded only after 15 real seconds alive with no touchdown, or
                    // earlier if the aircraft dies.
                    if (p.alive && _afT < 15f) { return; }
                    AfAssert("a roll-off at 104 km/h is never put back on the deck", true, string.Format("no touchdown in {0:0.0} s after the edge", _afT));
                    AfAssert("fifteen seconds on it is still out over the water", !p.grounded && distance > shoreHere,
                             string.Format("r {0:0} m vs shore {1:0} m, y {2:0.0}, {3:0} km/h, alive {4}, cause {5}", distance, shoreHere, p.transform.position.y, p.core.SpeedKmh, p.alive, p.killCause));
                    _afStep = 120;
                    return;
                }

                // --- nose-down straight after lift-off: it must never sink through the runway ---
                case 120:
                {
                    gm.player = gm.SpawnPlayer();
                    Aircraft p = gm.player;
                    Airfield field = Airfield.ForTeam(p.team);
                    PlayerPilot pilot = p.GetComponent<PlayerPilot>();
                    // -field.length * 0.4 places the start 40% of the runway length from the
                    // centre, toward the axis's negative end.
                    p.LaunchFromRunway(field, -field.length * 0.4f);
                    pilot.debugThrottle = 1f;
                    // Full back stick is held on the ground until lift-off. Step 121 then flips it
                    // to full forward to try to push the aircraft into the runway.
                    pilot.debugPitch = 1f;
                    p.debugGroundPitch = float.NaN;
                    _afAir = false;
                    _afDeepest = float.MaxValue;
                    _afLiftKmh = 0f;
                    _afTouchAfterLift = p.TouchDownCount;
                    _afT = 0f;
                    Time.timeScale = 1f;
                    _afStep = 121;
                    return;
                }

                case 121:
                {
                    Aircraft p = gm.player;
                    Airfield field = Airfield.ForTeam(p.team);
                    if (!_afAir)
                    {
                        if (p.grounded)
                        {
                            if (_afT < 30f) { return; }
                            AfAssert("a full-back-stick roll leaves the deck", false, string.Format("still grounded after {0:0.0} s at {1:0} km/h", _afT, p.core.SpeedKmh));
                            _afStep = 11;
                            return;
                        }
                        _afAir = true;
                        _afLiftKmh = p.core.SpeedKmh;
                        _afTouchAfterLift = p.TouchDownCount;
                        _afT = 0f;
                        p.GetComponent<PlayerPilot>().debugPitch = -1f;   // stick forward the moment it leaves
                        Debug.Log(string.Format("[AirfieldProbe] nose-down straight after lift-off at {0:0} km/h", _afLiftKmh));
                        return;
                    }
                    // Only airborne frames above the island count toward _afDeepest, so a fall
                    // into the sea beyond the shore does not register as sinking through the deck.
                    if (field.OnIsland(p.transform.position, 0f) && !p.grounded && p.alive)
                    {
                        _afDeepest = Mathf.Min(_afDeepest, p.transform.position.y - field.deckY);
                    }
                    if (p.alive && _afT < 12f) { return; }
                    // The airframe may dip at most 0.65 m under deckY: a lowest value of -0.5
                    // passes and -0.7 fails. _afDeepest stays at float.MaxValue if no qualifying
                    // frame was seen, and that passes.
                    AfAssert("a nose-down take-off never passes through the runway", _afDeepest > -0.65f,
                             string.Format("lowest point {0:0.00} m over the deck (lift-off {1:0} km/h, grounded {2}, alive {3}, cause {4})",
                                           _afDeepest, _afLiftKmh, p.grounded, p.alive, p.killCause));
                    AfAssert("a sinking take-off lands again instead of falling through", p.grounded || (p.alive && _afDeepest > -0.65f),
                             string.Format("grounded {0}, alive {1}, cause {2}, touch-downs {3}, y {4:0.00} m over the deck, lowest {5:0.00} m",
                                           p.grounded, p.alive, p.killCause, p.TouchDownCount - _afTouchAfterLift, p.transform.position.y - field.deckY, _afDeepest));
                    _afStep = 130;
                    return;
                }

                // --- a gear-up approach lands on its belly ---
                case 130:
                {
                    gm.player = gm.SpawnPlayer();
                    Aircraft p = gm.player;
                    Airfield home = Airfield.ForTeam(p.team);
                    PlayerPilot pilot = p.GetComponent<PlayerPilot>();
                    // debugGear is set to -1 for this approach. Step 131 requires gearDown to be
                    // false on the deck, and step 133 sets the override back to 0.
                    pilot.debugGear = -1;
                    pilot.debugThrottle = 0.6f;
                    pilot.debugPitch = -0.3f;
                    // The approach is at 40 m/s, or 144 km/h, with 60% throttle and a little
                    // forward stick.
                    AfPlace(p, home, 6f, 30f, 40f);
                    _afTouch0 = p.TouchDownCount;
                    _afBellySeen = false;
                    _afBellyLogged = false;
                    _afT = 0f;
                    Time.timeScale = 1f;
                    _afStep = 131;
                    return;
                }

                case 131:
                {
                    Aircraft p = gm.player;
                    PlayerPilot pilot = p.GetComponent<PlayerPilot>();
                    if (!p.grounded)
                    {
                        if (_afT < 20f) { return; }
                        AfAssert("a gear-up approach still lands", false, string.Format("not on the deck after {0:0.0} s, y {1:0}, alive {2}", _afT, p.transform.position.y, p.alive));
                        _afStep = 11;
                        return;
                    }
                    // Read the belly on the second grounded frame, not the first. From touchdown on,
                    // _afT counts the time on the deck.
                    if (!_afBellySeen) { _afBellySeen = true; _afT = 0f; return; }
                    if (!_afBellyLogged)
                    {
                        // Thrust must reach zero on the belly while the lever stays at 0.6. The
                        // check waits up to 2 s on the deck for core.throttle to fall to 0.001.
                        if (p.core.throttle > 0.001f && _afT < 2f) { return; }
                        _afBellyLogged = true;
                        AfAssert("the belly touchdown is recorded", p.TouchDownCount > _afTouch0, string.Format("touch-downs {0}", p.TouchDownCount - _afTouch0));
                        AfAssert("the gear is still up", !p.gearDown, string.Format("gearDown {0}", p.gearDown));
                        AfAssert("thrust is pinned at zero on the belly", p.core.throttle <= 0.001f,
                                 string.Format("throttle {0:0.00} with the lever at {1:0.00}", p.core.throttle, pilot.debugThrottle));
                    }
                    // The grind must bring groundSpeed to 0.5 m/s within 40 s of touchdown. Pitch
                    // is then released and the lever closed before the 6 s neutral check.
                    if (p.groundSpeed > 0.5f && _afT < 40f) { return; }
                    AfAssert("the belly grinds the airframe to a stop", p.groundSpeed <= 0.5f, string.Format("{0:0} km/h after {1:0.0} s on the deck", p.groundSpeed * 3.6f, _afT));
                    pilot.debugPitch = float.NaN;
                    pilot.debugThrottle = 0f;
                    _afT = 0f;
                    _afStep = 132;
                    return;
                }

                case 132: // neutral controls for 6 s: the airframe must still be down
                {
                    Aircraft p = gm.player;
                    if (_afT < 6f)
                    {
                        return;
                    }
                    // Exactly one touchdown since the approach is allowed. A second would mean the
                    // airframe left the deck and came down again.
                    AfAssert("a gearless airframe cannot leave the deck", p.grounded && p.groundSpeed <= 0.5f && p.TouchDownCount == _afTouch0 + 1,
                             string.Format("grounded {0}, {1:0} km/h, touch-downs {2} after {3:0.0} s", p.grounded, p.groundSpeed * 3.6f, p.TouchDownCount - _afTouch0, _afT));
                    _afStep = 133;
                    return;
                }

                case 133: // lowering the gear on the deck works, and the airframe lifts again
                {
                    Aircraft p = gm.player;
                    PlayerPilot pilot = p.GetComponent<PlayerPilot>();
                    // debugGear is cleared before ToggleGear so that the toggle itself lowers the
                    // gear. gearDown is read right after the call.
                    pilot.debugGear = 0;
                    pilot.ToggleGear();
                    AfAssert("the lever lowers the gear on the deck", p.gearDown, string.Format("gearDown {0} after one G on the belly", p.gearDown));
                    pilot.debugThrottle = 1f;
                    Time.timeScale = 1f;
                    _afT = 0f;
                    _afStep = 134;
                    return;
                }

                case 134:
                {
                    Aircraft p = gm.player;
                    if (p.grounded)
                    {
                        // The lowered gear has 45 real seconds, at time scale 1, to get the
                        // airframe off the deck.
                        if (_afT < 45f) { return; }
                        AfAssert("gear down restores the take-off", false, string.Format("still on the deck after {0:0.0} s at {1:0} km/h", _afT, p.groundSpeed * 3.6f));
                        _afStep = 11;
                        return;
                    }
                    AfAssert("gear down restores the take-off", !p.grounded, string.Format("airborne after {0:0.0} s at {1:0} km/h", _afT, p.core.SpeedKmh));
                    _afStep = 135;
                    return;
                }

                // --- ground brakes: S stops the airframe, hold then releases, nothing toggles ---
                case 135:
                {
                    gm.player = gm.SpawnPlayer();
                    Aircraft p = gm.player;
                    Airfield field = Airfield.ForTeam(p.team);
                    // The roll starts at -0.3 of the length along the axis, at 40 m/s, with the
                    // lever closed and the brake held.
                    p.LaunchFromRunway(field, -field.length * 0.3f);   // past the middle of the strip
                    p.groundSpeed = 40f;
                    PlayerPilot pilot = p.GetComponent<PlayerPilot>();
                    pilot.debugThrottle = 0f;
                    pilot.debugBrake = true;
                    _afBrake0 = p.groundSpeed;
                    _afT = 0f;
                    Time.timeScale = 1f;
                    _afStep = 136;
                    return;
                }

                case 136: // held 3.5 s at zero throttle
                {
                    Aircraft p = gm.player;
                    PlayerPilot pilot = p.GetComponent<PlayerPilot>();
                    if (_afT < 3.5f)
                    {
                        return;
                    }
                    // _afT is at least 3.5 here, so the divisor is always 2.9 s. A stop from 40
                    // m/s gives 40 / 2.9 ≈ 13.8 m/s², above the 11 bar. Coasting at the 2.5 named
                    // in the detail would lose only 7.25 m/s in 2.9 s.
                    float decel = (_afBrake0 - p.groundSpeed) / Mathf.Min(_afT, 2.9f);
                    AfAssert("holding S brakes far harder than coasting", decel >= 11f, string.Format("{0:0} -> {1:0} m/s, {2:0} m/s² (lever-closed drag is 2.5)", _afBrake0, p.groundSpeed, decel));
                    AfAssert("the brakes stop the airframe", p.groundSpeed <= 0.5f, string.Format("{0:0} km/h after {1:0.0} s", p.groundSpeed * 3.6f, _afT));

                    // --- flaps: F is a toggle, and a second press takes them up ---
                    bool flapsBefore = pilot.FlapsDown;
                    // FlapsDown must start false, and the two toggles must leave the flaps up
                    // again.
                    pilot.ToggleFlaps();
                    AfAssert("F toggles the flaps down", !flapsBefore && pilot.FlapsDown, string.Format("{0} -> {1}", flapsBefore, pilot.FlapsDown));
                    pilot.ToggleFlaps();
                    AfAssert("a second F takes the flaps up", !pilot.FlapsDown, string.Format("flaps down {0}", pilot.FlapsDown));

                    // --- retracting the gear on the ground is refused ---
                    bool gearBefore = p.gearDown;
                    // The gear must read down both before and after the lever pull, with
                    // gearPromptBlocked set to mark the refusal.
                    pilot.ToggleGear();
                    AfAssert("the lever cannot retract the gear on the deck", gearBefore && p.gearDown && p.gearPromptBlocked,
                             string.Format("gearDown {0} -> {1}, refused {2}, prompt {3:0.0} s", gearBefore, p.gearDown, p.gearPromptBlocked, p.gearPrompt));

                    pilot.debugBrake = false;
                    pilot.debugGear = 0;
                    pilot.debugThrottle = -1f;
                    _afStep = 140;
                    return;
                }

                // --- a cross-runway arrival keeps its heading and its speed ---
                case 140:
                {
                    gm.player = gm.SpawnPlayer();
                    Aircraft p = gm.player;
                    Airfield field = Airfield.ForTeam(p.team);
                    PlayerPilot pilot = p.GetComponent<PlayerPilot>();
                    pilot.debugThrottle = 0f;
                    pilot.debugBrake = false;
                    pilot.debugGear = 0;
                    AfPlace(p, field, 4.2f, 120f, 55f);
                    // AfPlace aims the nose along the runway axis; yaw it 25 degrees across.
                    Quaternion cross = Quaternion.AngleAxis(25f, Vector3.up) * Quaternion.LookRotation(field.Axis, Vector3.up);
                    // Turning 25 degrees about world up, after facing along the axis, yaws the
                    // heading off the strip. Transform, rigidbody and core all get the same
                    // rotation. The 55 m/s velocity is reset along the new nose, so the aircraft
                    // crosses the strip at an angle.
                    p.transform.rotation = cross;
                    p.rb.rotation = cross;
                    p.core.rotation = cross;
                    p.core.velocity = cross * Vector3.forward * 55f;
                    p.rb.velocity = p.core.velocity;
                    _afTouch0 = p.TouchDownCount;
                    // A NaN _afCrabYaw marks the first phase of step 141, and it is set to the
                    // ground yaw once the touchdown has been judged.
                    _afCrabYaw = float.NaN;
                    _afCrabSpeed = 0f;
                    _afCrabX = 0f;
                    _afT = 0f;
                    Time.timeScale = 1f;
                    _afStep = 141;
                    return;
                }

                case 141:
                {
                    Aircraft p = gm.player;
                    Airfield field = Airfield.ForTeam(p.team);
                    if (float.IsNaN(_afCrabYaw))
                    {
                        if (!p.grounded && _afT < 3f)
                        {
                            return;
                        }
                        AfAssert("a cross-runway arrival still lands", p.grounded && p.TouchDownCount > _afTouch0,
                                 string.Format("grounded {0}, touch-downs {1} after {2:0.0} s, {3:0} km/h", p.grounded, p.TouchDownCount - _afTouch0, _afT, p.core.SpeedKmh));
                        float offHeading = Vector3.Angle(p.core.Forward, field.Axis);
                        // The nose must still be between 22 and 28 degrees off the axis after
                        // touchdown.
                        AfAssert("the deck does not straighten the nose on touchdown", Mathf.Abs(offHeading - 25f) < 3f, string.Format("nose {0:0.0} deg off the runway (flown 25), ground yaw {1:0.0} deg", offHeading, p.GroundYawDeg));
                        _afCrabYaw = p.GroundYawDeg;
                        _afCrabSpeed = p.groundSpeed;
                        _afCrabX = field.ToLocal(p.transform.position).x;
                        // At 45 m/s and 25 degrees, the cross-track part is 45 × sin 25° ≈ 19 m/s.
                        // Above 40 m/s means the touchdown kept most of the 55 m/s flown.
                        AfAssert("the arrival speed survives the touchdown", _afCrabSpeed > 40f, string.Format("{0:0.0} m/s of the 55 m/s flown (the cross-track component is not deleted)", _afCrabSpeed));
                        _afT = 0f;
                        return;
                    }
                    if (_afT < 2.5f)
                    {
                        return;   // long enough to see it grab and hold
                    }
                    // DeltaAngle handles wrap-around, so a change from 359 to 1 degree counts as 2
                    // degrees.
                    AfAssert("the heading holds while it rolls", Mathf.Abs(Mathf.DeltaAngle(_afCrabYaw, p.GroundYawDeg)) < 1.5f,
                             string.Format("{0:0.0} -> {1:0.0} deg in {2:0.0} s", _afCrabYaw, p.GroundYawDeg, _afT));
                    float crossed = field.ToLocal(p.transform.position).x - _afCrabX;
                    // Over 2.5 s at that 19 m/s cross-track speed, the aircraft moves about 47.5 m
                    // sideways, more than the 40 m required.
                    AfAssert("it rolls off the centreline, not down it", Mathf.Abs(crossed) > 40f, string.Format("{0:0} m across the strip in {1:0.0} s ({2:0} km/h)", crossed, _afT, _afCrabSpeed * 3.6f));
                    // This is the average deceleration over the wait: from 50 to 45 m/s in 2.5 s
                    // is 2 m/s², inside the band. Above 0.2 shows drag acts, and below 5 shows no
                    // braking.
                    float decel = (_afCrabSpeed - p.groundSpeed) / _afT;
                    AfAssert("nothing brakes for the pilot with the lever closed", decel > 0.2f && decel < 5f,
                             string.Format("{0:0.0} m/s² with the throttle at zero and no S (drag is 2.5, the old auto-brake was 8)", decel));
                    AfAssert("it is still rolling on drag alone", p.groundSpeed > 5f, string.Format("{0:0} km/h after {1:0.0} s", p.groundSpeed * 3.6f, _afT));
                    _afStep = 145;
                    return;
                }

                // --- the landing gear is built, stands on the deck and folds ---
                case 145:
                {
                    gm.player = gm.SpawnPlayer();
                    Aircraft p = gm.player;
                    Airfield field = Airfield.ForTeam(p.team);
                    // Gear must be a direct child of the aircraft with exactly three legs, and
                    // there must be no Gear under Visual.
                    Transform gear = p.transform.Find("Gear");
                    AfAssert("the landing gear was built", gear != null && gear.childCount == 3, gear != null ? string.Format("{0} legs", gear.childCount) : "no Gear node");
                    AfAssert("the gear is outside the model, not part of it", gear != null && gear.parent == p.transform && p.transform.Find("Visual/Gear") == null, "Gear is a sibling of Visual");
                    float deckAgl = p.transform.position.y - field.deckY;
                    // LowestVertex is taken relative to the aircraft transform and compared with
                    // the root's height over the deck, negated. A root 1.8 m above the deck needs
                    // its lowest gear vertex near -1.8 m, within 0.1 m.
                    float lowest = LowestVertex(gear, p.transform);
                    AfAssert("the wheels stand on the line the ground model uses", Mathf.Abs(lowest + deckAgl) < 0.1f, string.Format("wheel bottom {0:0.00} m vs belly {1:0.00} m", lowest, -deckAgl));
                    int tris = 0;
                    if (gear != null)
                    {
                        foreach (MeshFilter mf in gear.GetComponentsInChildren<MeshFilter>())
                        {
                            if (mf.sharedMesh != null)
                            {
                                // triangles.Length counts indices, three per triangle, so it is
                                // divided by 3. The legs together need more than 150 triangles.
                                tris += mf.sharedMesh.triangles.Length / 3;
                            }
                        }
                    }
                    AfAssert("the legs have geometry", tris > 150, string.Format("{0} triangles", tris));
                    // Travel is recorded with the gear down, before gearDown is cleared, so step
                    // 146 can require a start above 0.9. break and return both end the call here,
                    // since nothing follows the switch.
                    _afGearLow = p.GearTravel01;
                    Time.timeScale = 1f;
                    p.gearDown = false;
                    _afT = 0f;
                    _afStep = 146;
                    break;
                }

                case 146: // gear up: it travels instead of popping
                {
                    Aircraft p = gm.player;
                    Transform gear = p.transform.Find("Gear");
                    if (p.GearTravel01 > 0.02f && _afT < 6f)
                    {
                        return;
                    }
                    // With the 1.7 s of travel named in the detail, the gear must finish after
                    // 1.02 s (0.6 of that time) and before 3.4 s (twice it). An instant pop fails
                    // the lower bound, and a stall fails the upper one.
                    AfAssert("the gear travels instead of popping", _afGearLow > 0.9f && p.GearTravel01 < 0.02f && _afT > 1.02f && _afT < 3.4f,
                             string.Format("{0:0.00} -> {1:0.00} in {2:0.0} s ({3:0.0} s of travel)", _afGearLow, p.GearTravel01, _afT, 1.7f));
                    // And the stowed legs are folded away, not merely hidden.
                    float folded = 0f;
                    if (gear != null)
                    {
                        foreach (Transform leg in gear)
                        {
                            // Fold is the largest angle between any leg's local rotation and
                            // identity, and at least one leg must be turned by more than 60
                            // degrees.
                            folded = Mathf.Max(folded, Quaternion.Angle(leg.localRotation, Quaternion.identity));
                        }
                    }
                    AfAssert("a stowed leg is folded into the wing", folded > 60f, string.Format("{0:0} deg of fold", folded));
                    p.gearDown = true;
                    _afT = 0f;
                    _afStep = 147;
                    break;
                }

                case 147:
                {
                    Aircraft p = gm.player;
                    // Lowering must reach 0.985 of travel within 6 real seconds.
                    if (p.GearTravel01 < 0.985f && _afT < 6f)
                    {
                        return;
                    }
                    AfAssert("the gear comes back down", p.GearTravel01 > 0.985f, string.Format("{0:0.000} travel after {1:0.0} s", p.GearTravel01, _afT));
                    _afStep = 148;
                    break;
                }

                // --- full-back-stick take-off: climb away, raise the gear, no autopilot ---
                case 148:
                {
                    gm.player = gm.SpawnPlayer();
                    Aircraft p = gm.player;
                    Airfield field = Airfield.ForTeam(p.team);
                    PlayerPilot pilot = p.GetComponent<PlayerPilot>();
                    p.LaunchFromRunway(field, -field.length * 0.4f);
                    pilot.debugThrottle = 1f;
                    pilot.debugPitch = 1f;    // full back stick
                    p.debugGroundPitch = float.NaN;
                    _afAir = false;
                    _afT = 0f;
                    _afTraceT = 0f;
                    Time.timeScale = 1f;
                    _afStep = 149;
                    return;
                }

                case 149:
                {
                    Aircraft p = gm.player;
                    Airfield field = Airfield.ForTeam(p.team);
                    float deckAgl = p.transform.position.y - field.deckY;
                    if (!_afAir)
                    {
                        if (p.grounded)
                        {
                            // The aircraft has 30 real seconds to lift off; otherwise the report
                            // runs at once.
                            if (_afT < 30f) { return; }
                            AfAssert("a full-back-stick roll leaves the deck", false, string.Format("still grounded after {0:0.0} s at {1:0} km/h", _afT, p.core.SpeedKmh));
                            _afStep = 11;
                            break;
                        }
                        _afAir = true;
                        _afLiftKmh = p.core.SpeedKmh;
                        _afTouchAfterLift = p.TouchDownCount;
                        _afT = 0f;
                        _afTraceT = 0f;
                        _afClimbMax = 0f;
                        _afSinkMin = 99f;
                        Debug.Log(string.Format("[AirfieldProbe] the pilot rotates at {0:0} km/h and holds the stick back", _afLiftKmh));
                    }
                    else
                    {
                        if (!p.grounded)
                        {
                            _afClimbMax = Mathf.Max(_afClimbMax, deckAgl);
                            // _afSinkMin starts 0.05 s after lift-off, so the lift-off frame
                            // itself is excluded. Both extremes are measured against deckY.
                            if (_afT > 0.05f) { _afSinkMin = Mathf.Min(_afSinkMin, deckAgl); }
                        }
                        // A trace line is logged every 0.25 s for the first 4 s after lift-off.
                        // Lift is divided by weight, mass × 9.81, to print it in g.
                        if (_afT - _afTraceT > 0.25f && _afT < 4f)
                        {
                            _afTraceT = _afT;
                            Debug.Log(string.Format("[AirfieldProbe] take-off {0:0.00} s: {1:0.00} m over the deck, vy {2:0.00} m/s, {3:0} km/h, alpha {4:0.0} deg, lift {5:0.000} g, grounded {6}",
                                                    _afT, deckAgl, p.core.velocity.y, p.core.SpeedKmh, p.core.aoaDeg,
                                                    p.core.lastLift / (p.core.mass * 9.81f), p.grounded));
                        }
                        // The climb is judged after 12 real seconds, or earlier if the aircraft
                        // dies.
                        if (p.alive && _afT < 12f)
                        {
                            return;
                        }
                        int touches = p.TouchDownCount - _afTouchAfterLift;
                        // Any touchdown after lift-off fails, so a bounce counts even if the
                        // aircraft ends airborne.
                        AfAssert("the rotation is not undone by a snap back onto the runway", touches == 0 && p.alive,
                                 string.Format("{0} touch-down(s) after lifting off at {1:0} km/h, alive {2}, cause {3}", touches, _afLiftKmh, p.alive, p.killCause));
                        AfAssert("holding the stick back climbs away", !p.grounded && p.alive && _afClimbMax > 15f,
                                 string.Format("{0:0.0} m of climb, lowest {1:0.00} m over the deck, now {2:0.0} m, {3:0} km/h",
                                               _afClimbMax, _afSinkMin, deckAgl, p.core.SpeedKmh));
                        AfAssert("the airframe never dips into the tarmac on the way out", _afSinkMin > -0.3f,
                                 string.Format("lowest {0:0.00} m over the deck", _afSinkMin));
                        // Level off, raise the gear, and make sure nothing flies the airframe.
                        PlayerPilot pilot = p.GetComponent<PlayerPilot>();
                        pilot.debugPitch = 0f;
                        // Gear and prompt are forced into a known state: down, no prompt, not
                        // blocked. The single ToggleGear call must then retract the gear in the
                        // air and raise a prompt longer than 4 s.
                        p.gearDown = true;
                        p.gearPrompt = 0f;
                        p.gearPromptBlocked = false;
                        pilot.ToggleGear();
                        AfAssert("the lever retracts the gear in the air", !p.gearDown && !p.gearPromptBlocked, string.Format("gearDown {0}, refused {1}", p.gearDown, p.gearPromptBlocked));
                        AfAssert("retracting in the air raises a prompt", p.gearPrompt > 4f, string.Format("{0:0.0} s of prompt", p.gearPrompt));
                        // gearDown is set back to true after the checks, and the run goes on to
                        // the report.
                        p.gearDown = true;
                        _afStep = 11;
                    }
                    break;
                }
            }
        }
    }
}
