/*
 * Drives two scripted flight tests as step-by-step state machines that advance one step per call;
 * each call checks the current step, sets up aircraft or controls, and waits for timers or game
 * events. ProbeBreakup spawns tagged probe aircraft, collides them, sheds damage and ditches one
 * into the sea, then checks fragment counts, remaining skin, gear visibility and sea-impact speed.
 * ProbeStall drives the player aircraft through forced stick, rudder and throttle inputs to test
 * rudder, roll, stall, recovery and inverted behaviour. Both count failed assertions in a field,
 * log PASS or FAIL lines and end by scheduling FinishProbe.
 */
using UnityEngine;

namespace AirFight
{
    public partial class Capture : MonoBehaviour
    {
        /// <summary>
        /// Builds an AI-free test aircraft: the "Probe_" name prefix is what ClearProbeAircraft
        /// matches on, the PlayerPilot component is disabled so it takes no input, and Launch gives
        /// it its starting heading and speed. It is added to gm.All only if absent, so a repeated
        /// spawn never lists it twice.
        /// </summary>
        Aircraft SpawnProbeAircraft(GameObject prefab, string tag, Vector3 pos, Quaternion rot, float speed, int team)
        {
            var go = Instantiate(prefab, pos, rot);
            go.name = "Probe_" + tag;
            var ac = go.GetComponent<Aircraft>();
            ac.team = team; ac.isPlayer = false; ac.callsign = tag; ac.pilot = null;
            var pp = go.GetComponent<PlayerPilot>();
            if (pp != null) pp.enabled = false;
            ac.Launch(rot, speed);
            var gm = GameManager.I;
            if (gm != null && !gm.All.Contains(ac)) gm.All.Add(ac);
            return ac;
        }

        /// <summary>
        /// Destroys every Debris in the scene, not only debris from probe aircraft, so each test
        /// starts with no leftover fragments. Nulling _bpA and _bpB right away matters because
        /// Destroy only takes effect later in the frame: the next step's "_bpA == null" check is
        /// what makes it spawn fresh aircraft.
        /// </summary>
        void ClearProbeAircraft()
        {
            foreach (var o in FindObjectsOfType<Aircraft>())
                if (o != null && o.name.StartsWith("Probe_")) Destroy(o.gameObject);
            foreach (var d in FindObjectsOfType<Debris>()) Destroy(d.gameObject);
            _bpA = _bpB = null;
        }

        /// <summary>
        /// The test timer runs on unscaled time, so the 4 s and 2.5 s limits stay in real seconds
        /// whatever Time.timeScale is. Steps run in the order 0, 1, 12, 13, 2, 3; a timeout in step
        /// 1 or 2 skips all later steps and goes straight to the result line.
        /// </summary>
        void ProbeBreakup(GameManager gm)
        {
            if (gm == null) return;
            _bpT += Time.unscaledDeltaTime;

            switch (_bpStep)
            {
                case 0: // boot: no player, no human controller
                    // Until the match is playing, this step only calls StartMatch and returns,
                    // retrying on the next call.
                    if (gm.state != MatchState.Playing) { gm.StartMatch(); return; }
                    gm.tickets[0] = 99999; gm.tickets[1] = 99999;
                    // gm.player is cleared at once because Destroy is deferred to the end of the
                    // frame.
                    if (gm.player != null) Destroy(gm.player.gameObject);
                    gm.player = null;
                    Time.timeScale = 1f;
                    Debug.Log("[BreakupProbe] started (no window, no graphics, no screenshots)");
                    _bpStep = 1; _bpT = 0f;
                    break;

                // Closing speed is 60 + 20 = 80 m/s with B starting 55 m ahead, so contact comes
                // after about 0.7 s. The 3.4 m sideways and 0.2 m vertical offset makes the hit
                // glancing rather than head-on.
                case 1: { // a glancing mid-air: neither airframe is shot down
                    if (_bpA == null)
                    {
                        var mid = new Vector3(-3000f, 1500f, 0f);
                        _bpA = SpawnProbeAircraft(gm.p40Prefab, "A_glance", mid, Quaternion.LookRotation(Vector3.forward), 60f, 0);
                        _bpB = SpawnProbeAircraft(gm.bf109Prefab, "B_glance", mid + new Vector3(3.4f, 0.2f, 55f), Quaternion.LookRotation(Vector3.back), 20f, 1);
                        gm.player = _bpA;
                        // Triangle and shell counts are taken before impact and serve as the
                        // baselines for step 1b.
                        _bpTri0A = TrianglesUnder(_bpA);
                        _bpShells0 = ShellsUnder(_bpA);
                        _bpOuter0 = OuterTriangles(_bpA);
                        _bpSkin0 = OuterShells(_bpA);
                        _bpT = 0f;
                        Debug.Log("[BreakupProbe] STEP 1: glancing mid-air, closing ~80 m/s " +
                                  $"({_bpTri0A} triangles on {_bpShells0} shells)");
                    }
                    else if (_bpA.LastImpactZone != null)
                    {
                        // Both airframes must survive, each must have shed at least one fragment,
                        // and at least two fragments must be live.
                        var stepOk = _bpA.alive && _bpB.alive
                                     && _bpA.DebrisCount > 0 && _bpB.DebrisCount > 0
                                     && Breakup.ActiveShards >= 2;
                        Debug.Log($"[BreakupProbe] STEP 1: A zone '{_bpA.LastImpactZone}' structural " +
                                  $"{_bpA.StructuralDamage:0.00} shards {_bpA.DebrisCount} alive {_bpA.alive}; " +
                                  $"B zone '{_bpB.LastImpactZone}' structural {_bpB.StructuralDamage:0.00} " +
                                  $"shards {_bpB.DebrisCount} alive {_bpB.alive}; live fragments {Breakup.ActiveShards}");
                        Debug.Log($"[BreakupProbe] STEP 1 {(stepOk ? "PASS" : "FAIL")} " +
                                  "(parts shed, neither airframe completely destroyed)");
                        if (!stepOk) _bpFails++;

                        // A collision takes a bite, not the airframe.
                        int outerAfter = OuterTriangles(_bpA);
                        int skinAfter = OuterShells(_bpA);
                        // One panel may be lost, and at least 60% of the outer triangles must
                        // remain: with 1000 before the hit, 600 or more must be left.
                        bool step1bOk = skinAfter >= _bpSkin0 - 1 && outerAfter >= _bpOuter0 * 0.6f;
                        Debug.Log($"[BreakupProbe] STEP 1b: airframe still drawn after the hit " +
                                  $"{skinAfter}/{_bpSkin0} skin panels, {outerAfter}/{_bpOuter0} skin triangles");
                        Debug.Log($"[BreakupProbe] STEP 1b " + (step1bOk ? "PASS" : "FAIL") +
                                  " (a collision takes a bite, not the airframe)");
                        if (!step1bOk) _bpFails++;

                        // Both aircraft are removed here, so step 12 sees a null _bpA and spawns a
                        // fresh one.
                        ClearProbeAircraft();
                        _bpStep = 12; _bpT = 0f;
                    }
                    else if (_bpT > 4f)
                    {
                        Debug.Log("[BreakupProbe] STEP 1 FAIL: no collision registered in 4 s");
                        _bpFails++;
                        Debug.Log($"[BreakupProbe] RESULT: {_bpFails} failed assertion(s)");
                        _bpStep = 99; Invoke("FinishProbe", 0.5f);
                    }
                    break;
                }

                // This step and step 13 do all their work within a single call, because
                // Breakup.Shed is called directly instead of waiting for a collision.
                case 12: // the airframe keeps its overall shape: hits punch holes, they do not strip the skin
                    if (_bpA == null)
                    {
                        _bpA = SpawnProbeAircraft(gm.p40Prefab, "A_skin", new Vector3(-3000f, 1500f, 0f),
                                                  Quaternion.LookRotation(Vector3.forward), 60f, 0);
                        gm.player = _bpA;
                        _bpTri0A = TrianglesUnder(_bpA);
                        _bpShells0 = ShellsUnder(_bpA);
                        _bpOuter0 = OuterTriangles(_bpA);
                        _bpSkin0 = OuterShells(_bpA);
                        DumpShells(_bpA);
                        // reference: the other airframe's panels
                        var refAc = SpawnProbeAircraft(gm.bf109Prefab, "A_bf", new Vector3(-3000f, 2100f, 0f),
                                                       Quaternion.LookRotation(Vector3.forward), 60f, 1);
                        DumpShells(refAc);
                        Destroy(refAc.gameObject);
                        int outerBefore = _bpOuter0;
                        // The hit point is given in the aircraft's local space, just above and
                        // ahead of its origin, and TransformPoint turns it into world space.
                        Breakup.Shed(_bpA, _bpA.transform.TransformPoint(new Vector3(0f, 0.2f, 1f)),
                                     _bpA.transform.forward, 1f, "body");
                        int outerAfter = OuterTriangles(_bpA);
                        // At most 10% of the outer triangles may go (1000 before means at least
                        // 900 after), and the panel count must not change at all.
                        bool step1cOk = outerAfter >= outerBefore * 0.9f && OuterShells(_bpA) == _bpSkin0;
                        Debug.Log($"[BreakupProbe] STEP 1c: one severe hit cut {outerBefore - outerAfter} of " +
                                  $"{outerBefore} skin triangles ({100f * (outerBefore - outerAfter) / Mathf.Max(1, outerBefore):0.0}%), " +
                                  $"{OuterShells(_bpA)}/{_bpSkin0} skin panels, " +
                                  $"{ShellsUnder(_bpA)}/{_bpShells0} shells left");
                        Debug.Log($"[BreakupProbe] STEP 1c " + (step1cOk ? "PASS" : "FAIL") +
                                  " (a hit punches a hole, it does not strip the skin)");
                        if (!step1cOk) _bpFails++;
                        // The baselines are reset to the post-hit counts, so step 13 measures its
                        // eight hits against this damaged airframe and not the fresh one.
                        _bpOuter0 = outerAfter;
                        _bpShells0 = ShellsUnder(_bpA);
                        _bpStep = 13; _bpT = 0f;
                    }
                    break;

                case 13: {
                    Vector3[] hits = new[] {
                        new Vector3(0f, 0.2f, 2.4f), new Vector3(0.4f, 0.3f, 1.2f),
                        new Vector3(-0.4f, 0.1f, 0.2f), new Vector3(0f, 0.4f, -1f),
                        new Vector3(0.3f, 0f, -2.6f), new Vector3(-1.2f, 0f, 0.8f),
                        new Vector3(1.2f, 0f, 0.8f), new Vector3(0f, 0.8f, -0.2f)
                    };
                    // The eight local-space hit points spread along the fuselage from nose to
                    // tail, plus two off to the sides and one higher up, all against the same
                    // aircraft still held in _bpA.
                    for (int i = 0; i < hits.Length; i++)
                        Breakup.Shed(_bpA, _bpA.transform.TransformPoint(hits[i]), _bpA.transform.forward, 1f, "body");
                    int outerAfter = OuterTriangles(_bpA);
                    int skinAfter = OuterShells(_bpA);
                    // Looser than step 1c: after eight hits the aircraft must still be alive, keep
                    // all but one panel, and keep 30% of the outer triangles, e.g. 270 of 900.
                    bool step1dOk = _bpA.alive && skinAfter >= _bpSkin0 - 1 && outerAfter >= _bpOuter0 * 0.3f;
                    Debug.Log($"[BreakupProbe] STEP 1d: after {hits.Length} severe hits {outerAfter}/{_bpOuter0} " +
                              $"skin triangles ({100f * outerAfter / Mathf.Max(1, _bpOuter0):0}%), " +
                              $"{skinAfter}/{_bpSkin0} skin panels, alive {_bpA.alive}");
                    Debug.Log($"[BreakupProbe] STEP 1d " + (step1dOk ? "PASS" : "FAIL") +
                              " (an airframe that is still flying still has an airframe)");
                    if (!step1dOk) _bpFails++;
                    ClearProbeAircraft();
                    _bpStep = 2; _bpT = 0f;
                    break;
                }

                // Both aircraft fly at 150 m/s toward each other from 60 m apart, closing at 300
                // m/s, so contact comes after about 0.2 s.
                case 2: { // head-on collision at fatal speed: expect an in-flight breakup
                    if (_bpA == null)
                    {
                        var pos = new Vector3(-3000f, 1500f, 0f);
                        // The live-fragment count is recorded before spawning, so only fragments
                        // created by this collision are counted later.
                        _bpShardsAtStart = Breakup.ActiveShards;
                        _bpA = SpawnProbeAircraft(gm.p40Prefab, "A_headon", pos, Quaternion.LookRotation(Vector3.forward), 150f, 0);
                        _bpB = SpawnProbeAircraft(gm.bf109Prefab, "B_headon", pos + new Vector3(0f, 0f, 60f), Quaternion.LookRotation(Vector3.back), 150f, 1);
                        gm.player = _bpA;
                        _bpT = 0f;
                        Debug.Log("[BreakupProbe] STEP 2: head-on, closing ~300 m/s");
                    }
                    else if (!_bpA.alive)
                    {
                        var visual = _bpA.transform.Find("Visual");
                        // The hull counts as visible only if a "Visual" child exists and is still
                        // active.
                        bool hullVisible = visual != null && visual.gameObject.activeSelf;
                        int frags = Breakup.ActiveShards - _bpShardsAtStart;
                        // Passing needs a "Mid-air" kill cause, at least 8 fragments from this
                        // hull, at least 8 new live fragments and a hidden intact model.
                        bool stepOk = _bpA.killCause == "Mid-air" && _bpA.DebrisCount >= 8 && frags >= 8 && !hullVisible;
                        Debug.Log($"[BreakupProbe] STEP 2: cause '{_bpA.killCause}', " +
                                  $"fragments from this hull {_bpA.DebrisCount}, new live fragments {frags}, " +
                                  $"intact hull still visible {hullVisible}");
                        Debug.Log($"[BreakupProbe] STEP 2 {(stepOk ? "PASS" : "FAIL")} " +
                                  "(shattered into many pieces, not one tumbling model)");
                        if (!stepOk) _bpFails++;

                        float maxExtent = 0f;
                        // Scans every Debris renderer, and the size taken is the diagonal of its
                        // world bounds; the largest diagonal must be under 25 m.
                        foreach (var d in FindObjectsOfType<Debris>())
                        {
                            var dmr = d.GetComponent<MeshRenderer>();
                            if (dmr != null) maxExtent = Mathf.Max(maxExtent, dmr.bounds.size.magnitude);
                        }
                        bool step2bOk = maxExtent < 25f;
                        Debug.Log($"[BreakupProbe] STEP 2b: largest fragment {maxExtent:0.0} m across");
                        Debug.Log($"[BreakupProbe] STEP 2b {(step2bOk ? "PASS" : "FAIL")} (fragments are the size of aircraft parts)");
                        if (!step2bOk) _bpFails++;

                        // the landing gear is not part of anything: it hides with the wreck
                        Transform g = _bpA.transform.Find("Gear");
                        // The gear's renderer count, including inactive children, is taken before
                        // RestoreVisual so it can be compared with the count after.
                        int gMeshes = g != null ? g.GetComponentsInChildren<MeshRenderer>(true).Length : 0;
                        bool gearHidden = g != null && !g.gameObject.activeSelf;
                        Breakup.RestoreVisual(_bpA);
                        bool gearBack = g != null && g.gameObject.activeSelf;
                        // The count after restoring is read only when the gear came back, which
                        // also keeps g from being dereferenced when it is null.
                        int gAfter = gearBack ? g.GetComponentsInChildren<MeshRenderer>(true).Length : 0;
                        bool step2cOk = gMeshes > 0 && gearHidden && gearBack && gAfter == gMeshes;
                        Debug.Log($"[BreakupProbe] STEP 2c: gear legs {gMeshes}, hidden with the " +
                                  $"wreck {gearHidden}, back after a repair {gearBack}, legs now {gAfter}");
                        Debug.Log($"[BreakupProbe] STEP 2c {(step2cOk ? "PASS" : "FAIL")} (the gear is not debris, and a repair brings it back)");
                        if (!step2cOk) _bpFails++;
                        ClearProbeAircraft();
                        _bpStep = 3; _bpT = 0f;
                        // Sentinels for step 3: a negative speed means "no water impact yet" and
                        // 99999 means "no altitude seen yet".
                        _bpWaterSpeed = -1f;
                        _bpMinAlt = 99999f;
                    }
                    else if (_bpT > 4f)
                    {
                        Debug.Log("[BreakupProbe] STEP 2 FAIL: no fatal collision in 4 s");
                        _bpFails++;
                        Debug.Log($"[BreakupProbe] RESULT: {_bpFails} failed assertion(s)");
                        _bpStep = 99; Invoke("FinishProbe", 0.5f);
                    }
                    break;
                }

                // The aircraft starts 1 m up at 200 m/s, so it meets the water almost at once.
                case 3: { // ditching at high speed: the sea stops the wreck at once
                    if (_bpA == null)
                    {
                        _bpA = SpawnProbeAircraft(gm.p40Prefab, "A_water", new Vector3(-3000f, 1f, 0f),
                                                  Quaternion.LookRotation(Vector3.forward), 200f, 0);
                        gm.player = _bpA;
                        _bpT = 0f;
                        Debug.Log("[BreakupProbe] STEP 3: ditching at 200 m/s (720 km/h)");
                        // The break on the spawn call means the aircraft state is first checked on
                        // the next call.
                        break;
                    }
                    if (!_bpA.alive)
                    {
                        // The speed is captured only on the first call after death, so it shows
                        // the speed right at the water impact and not a later value.
                        if (_bpWaterSpeed < 0f)
                        {
                            _bpWaterSpeed = _bpA.core.Speed;
                            Debug.Log($"[BreakupProbe] STEP 3: water impact -> speed " +
                                      $"{_bpWaterSpeed:0.00} m/s, alt {_bpA.transform.position.y:0.0} m");
                        }
                        _bpMinAlt = Mathf.Min(_bpMinAlt, _bpA.transform.position.y);
                        // The lowest point of the wreck and of every fragment is tracked, to check
                        // that nothing sinks below -100 m.
                        foreach (var d in FindObjectsOfType<Debris>())
                            if (d != null) _bpMinAlt = Mathf.Min(_bpMinAlt, d.transform.position.y);
                    }
                    // After 2.5 s the impact speed and the current speed must both be under 10
                    // m/s; a still-negative _bpWaterSpeed means no impact was seen, which fails.
                    if (_bpT > 2.5f)
                    {
                        bool stepOk = _bpWaterSpeed >= 0f && _bpWaterSpeed < 10f
                                      && _bpA.core.Speed < 10f && _bpMinAlt >= -100f;
                        Debug.Log($"[BreakupProbe] STEP 3: impact speed {_bpWaterSpeed:0.00} m/s, " +
                                  $"current {_bpA.core.Speed:0.00} m/s, lowest wreck/fragment " +
                                  $"altitude {_bpMinAlt:0.0} m (floor {-100f:0})");
                        Debug.Log($"[BreakupProbe] STEP 3 " + (stepOk ? "PASS" : "FAIL") +
                                  " (speed < 10 immediately, altitude >= -100)");
                        if (!stepOk) _bpFails++;
                        Debug.Log($"[BreakupProbe] RESULT: {_bpFails} failed assertion(s)");
                        _bpStep = 99; Invoke("FinishProbe", 0.5f);
                    }
                    else if (_bpA.alive && _bpT > 1.5f)
                    {
                        Debug.Log("[BreakupProbe] STEP 3 FAIL: still alive after hitting the sea");
                        _bpFails++;
                        Debug.Log($"[BreakupProbe] RESULT: {_bpFails} failed assertion(s)");
                        _bpStep = 99; Invoke("FinishProbe", 0.5f);
                    }
                    break;
                }
            }
        }

        // --- Stall probe ----------------------------------------------------

        float SpHeading()
        {
            // Heading in degrees about the vertical axis: forward (0,0,1) gives 0 and (1,0,0)
            // gives 90, so a turn toward +x raises it.
            var f = _spAc.core.Forward;
            return Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
        }

        void SpReset(float speed)
        {
            // Each test starts at 3000 m at the origin, flying along +z with the identity
            // rotation, so the heading baseline is 0.
            _spAc.transform.position = new Vector3(0f, 3000f, 0f);
            _spAc.Launch(Quaternion.identity, speed);
            // Puts the pilot in debug mode with full throttle, centred keys and cursor, and the
            // aim parked at centre; later steps change only what they test.
            _spPp.ResetManualState();
            _spPp.debugManual = true;
            _spPp.debugManualKeys = Vector2.zero;
            _spPp.debugAim = true;
            _spPp.debugThrottle = 1f;
            _spPp.debugCursor = Vector2.zero;
            _spPp.ParkAim(Vector2.zero);
            _spT = 0f;
            // The baseline is read after Launch so it reflects the new rotation.
            _spHeading0 = SpHeading();
        }

        void SpAssert(string label, bool ok, string detail)
        {
            // The label is padded to 34 characters so the PASS/FAIL column lines up across log
            // lines.
            Debug.Log("[StallProbe] " + label.PadRight(34) + " " + (ok ? "PASS" : "FAIL") + "   " + detail);
            if (!ok) _spFails++;
        }

        // THR 0% coast-down from cruise with the stick centred.
        void SpBeginPowerOff()
        {
            // 168 m/s is about 605 km/h; step 10 requires the speed to fall below 380 km/h.
            SpReset(168f);
            _spPp.debugThrottle = 0f;
            _spPp.debugManualKeys = Vector2.zero;
            _spPp.debugCursor = Vector2.zero;
            _spPp.ParkAim(Vector2.zero);
            // Sentinels: a negative first-stall time means none seen yet, and 999 km/h and 99999 m
            // are above any value expected in this test.
            _tpFirst = -1f;
            _tpMinSpeed = 999f;
            _tpMinAlt = 99999f;
            _tpAlt0 = _spAc.transform.position.y;
            _tpStallT = 0f;
            _tpVAtStall = -1f;
            _tpRecovered = false;
            _spT = 0f;
        }

        /// <summary>
        /// Runs on scaled delta time with timeScale 3, so the 75 s coast-down takes about 25 s of
        /// real time. Steps run 1 through 8, then 10, 11, 12, 13 and finally 9, which prints the
        /// result.
        /// </summary>
        void ProbeStall(GameManager gm)
        {
            if (gm == null) return;
            if (_spStep == 0)
            {
                if (gm.state != MatchState.Playing) { gm.StartMatch(); return; }
                // Waits on later calls until the match has produced a player aircraft.
                if (gm.player == null) return;
                _spAc = gm.player;
                _spPp = _spAc.GetComponent<PlayerPilot>();
                if (_spPp == null) { Debug.Log("[StallProbe] FAIL: player has no PlayerPilot"); Invoke("FinishProbe", 0.5f); _spStep = 99; return; }
                foreach (var a in FindObjectsOfType<Aircraft>())
                    if (a != null && a != _spAc) a.gameObject.SetActive(false);
                gm.enabled = false;
                Time.timeScale = 3f;
                Debug.Log("[StallProbe] started (no window, no graphics, no screenshots); timeScale 3; includes THR 0% coast-down stage");
                _spStep = 1;
                return;
            }
            // Steps of 99 or more mean the probe has finished or is shutting down.
            if (_spStep >= 99) return;
            // If the aircraft is lost or dies mid-test, the probe ends without printing a RESULT
            // line.
            if (_spAc == null || !_spAc.alive) { _spStep = 99; Invoke("FinishProbe", 0.5f); return; }
            _spT += Time.deltaTime;

            if (_spStep == 1)
            {
                SpReset(168f);
                // The x component of the manual keys is rudder and y is roll, as the assertion
                // labels that follow show.
                _spPp.debugManualKeys = new Vector2(1f, 0f);
                _spStep = 2;
            }
            else if (_spStep == 2)
            {
                if (_spT > 1.2f)
                {
                    // DeltaAngle wraps across ±180: from 179 to -178 it gives +3, not -357; more
                    // than 3 degrees to the right passes.
                    float d = Mathf.DeltaAngle(_spHeading0, SpHeading());
                    SpAssert("E = rudder right", d > 3f,
                        $"heading {_spHeading0:0.0} -> {SpHeading():0.0} deg ({d:0.0})");
                    SpReset(168f);
                    _spPp.debugManualKeys = new Vector2(-1f, 0f);
                    _spStep = 3;
                }
            }
            else if (_spStep == 3)
            {
                if (_spT > 1.2f)
                {
                    float d = Mathf.DeltaAngle(_spHeading0, SpHeading());
                    SpAssert("Q = rudder left", d < -3f,
                        $"heading {_spHeading0:0.0} -> {SpHeading():0.0} deg ({d:0.0})");
                    SpReset(168f);
                    _spPp.debugManualKeys = new Vector2(0f, 1f);
                    _spStep = 4;
                }
            }
            else if (_spStep == 4)
            {
                if (_spT > 1f)
                {
                    float bank = _spAc.core.BankAngle;
                    SpAssert("D = roll right", bank > 12f,
                        $"bank {bank:0.0} deg (+ = right wing down)");
                    SpReset(168f);
                    _spPp.debugManualKeys = new Vector2(0f, -1f);
                    _spStep = 5;
                }
            }
            else if (_spStep == 5)
            {
                if (_spT > 1f)
                {
                    float bank = _spAc.core.BankAngle;
                    SpAssert("A = roll left", bank < -12f, $"bank {bank:0.0} deg");
                    SpReset(168f);
                    _spCruiseStall = false;
                    _spStep = 6;
                }
            }
            else if (_spStep == 6)
            {
                // Latched: a single stalled frame in the 3 s window fails the cruise check.
                if (_spAc.Stalled) _spCruiseStall = true;
                if (_spT > 3f)
                {
                    SpAssert("cruise does NOT stall", !_spCruiseStall,
                        $"3 s at {_spAc.SpeedKmh:0} km/h, aoa {_spAc.core.aoaDeg:0.0} deg");
                    float g = _spAc.core.gLoad;
                    // Level flight must read between 0.75 and 1.3 G.
                    SpAssert("the G meter reads level flight as 1 G", g > 0.75f && g < 1.3f,
                        $"{g:0.00} G at {_spAc.SpeedKmh:0} km/h, aoa {_spAc.core.aoaDeg:0.0} deg");

                    // low-speed stall: throttle off, full back stick
                    SpReset(50f);
                    _spPp.debugThrottle = 0f;
                    _spPp.debugCursor = new Vector2(0f, 1f);
                    _spStallT = 0f;
                    _spStallFirst = -1f;
                    _spStalledSeen = false;
                    _spNoseYMin = 1f;
                    _spNoseYMax = -1f;
                    _spMinSpeed = 999f;
                    _spStep = 7;
                }
            }
            else if (_spStep == 7)
            {
                // The aim is parked at full back stick every frame, so nothing recentres it during
                // the 16 s window.
                _spPp.ParkAim(new Vector2(0f, 1f));
                if (_spAc.Stalled) { _spStallT += Time.deltaTime; if (!_spStalledSeen) { _spStalledSeen = true; _spStallFirst = _spT; } }
                _spNoseYMin = Mathf.Min(_spNoseYMin, _spAc.core.Forward.y);
                _spNoseYMax = Mathf.Max(_spNoseYMax, _spAc.core.Forward.y);
                _spMinSpeed = Mathf.Min(_spMinSpeed, _spAc.core.Speed);
                if (_spT > 16f)
                {
                    SpAssert("low-speed stall triggers", _spStalledSeen,
                        $"first at {_spStallFirst:0.00}s, held {_spStallT:0.00}s");
                    // The stall must last over 0.4 s of game time, and the nose's forward y must
                    // sweep more than 0.25, e.g. from 0.20 down to -0.10.
                    SpAssert("stall is visible", _spStallT > 0.4f && _spNoseYMax - _spNoseYMin > 0.25f,
                        $"noseY {_spNoseYMax:0.00} -> {_spNoseYMin:0.00}, " +
                        $"held {_spStallT:0.00}s, min speed {_spMinSpeed:0.0} m/s");
                    // recovery: full throttle, stick forward
                    _spPp.debugThrottle = 1f;
                    _spPp.debugCursor = new Vector2(0f, -1f);
                    _spStep = 8; _spT = 0f;
                }
            }
            else if (_spStep == 8)
            {
                _spPp.ParkAim(new Vector2(0f, -1f));
                // Passes only if a stall was seen in step 7 and the aircraft has stayed out of it
                // past 0.8 s; otherwise it fails at the 6 s timeout. Both paths go on to the
                // coast-down.
                if (_spStalledSeen && !_spAc.Stalled && _spT > 0.8f)
                {
                    SpAssert("recovery clears the stall", true, $"after {_spT:0.00}s at {_spAc.SpeedKmh:0} km/h");
                    SpBeginPowerOff();
                    _spStep = 10;
                }
                else if (_spT > 6f)
                {
                    SpAssert("recovery clears the stall", false, $"still stalled after {_spT:0.0}s at {_spAc.SpeedKmh:0} km/h");
                    SpBeginPowerOff();
                    _spStep = 10;
                }
            }
            else if (_spStep == 10)
            {
                _spPp.ParkAim(Vector2.zero);
                if (_spAc.Stalled)
                {
                    _tpStallT += Time.deltaTime;
                    // The first stall time is recorded once; the total stalled time keeps adding
                    // up on every stalled frame.
                    if (_tpFirst < 0f) _tpFirst = _spT;
                }
                _tpMinSpeed = Mathf.Min(_tpMinSpeed, _spAc.SpeedKmh);
                _tpMinAlt = Mathf.Min(_tpMinAlt, _spAc.transform.position.y);
                if (_spT > 75f)
                {
                    // A stall on the first frame still counts, because the timer was already
                    // advanced on that frame before the check.
                    SpAssert("THR 0% stalls with no back stick",
                        _tpFirst > 0f && _tpFirst < 75f && _tpStallT > 1f,
                        $"first {_tpFirst:0.00}s, held {_tpStallT:0.00}s");
                    // Speed is compared in km/h, and the aircraft must also have lost more than 25
                    // m of height from its start.
                    SpAssert("THR 0% has no minimum-speed floor",
                        _tpMinSpeed < 380f && _tpMinAlt < _tpAlt0 - 25f,
                        $"minV {_tpMinSpeed:0} km/h, alt {_tpAlt0:0} -> {_tpMinAlt:0} m");

                    // power-on recovery
                    _tpVAtStall = _spAc.core.Speed;
                    _spPp.debugThrottle = 1f;
                    _spStep = 11; _spT = 0f;
                }
            }
            else if (_spStep == 11)
            {
                _spPp.ParkAim(Vector2.zero);
                // Latched: recovery is counted once the aircraft is out of the stall at any point
                // after 0.5 s.
                if (!_spAc.Stalled && _spT > 0.5f) _tpRecovered = true;
                if (_spT > 3f)
                {
                    SpAssert("power-on recovery keeps airspeed",
                        _tpRecovered && _spAc.core.Speed > _tpVAtStall * 0.8f,
                        $"{_tpVAtStall:0.0} -> {_spAc.core.Speed:0.0} m/s ({_spAc.SpeedKmh:0} km/h)");
                    _spStep = 12; _spT = 0f;
                }
            }
            else if (_spStep == 12)
            {
                // inverted, slow and power-off
                SpReset(22f);
                _spPp.debugThrottle = 0f;
                _spPp.debugCursor = Vector2.zero;
                _spPp.ParkAim(Vector2.zero);
                // Rotates the aircraft 180 degrees about its own forward axis, rolling it inverted
                // with no change in heading. The transform rotation is set to match so both agree.
                _spAc.core.rotation = Quaternion.AngleAxis(180f, _spAc.core.rotation * Vector3.forward) * _spAc.core.rotation;
                _spAc.transform.rotation = _spAc.core.rotation;
                _invAlt0 = _spAc.transform.position.y;
                _invMinAlt = 99999f;
                // Sentinels below and above any real nose y and altitude, so the first frame
                // replaces them.
                _invMaxNoseY = -9f;
                _invStalled = false;
                _spStep = 13; _spT = 0f;
            }
            else if (_spStep == 13)
            {
                _spPp.ParkAim(Vector2.zero);
                if (_spAc.Stalled) _invStalled = true;
                _invMaxNoseY = Mathf.Max(_invMaxNoseY, _spAc.core.Forward.y);
                _invMinAlt = Mathf.Min(_invMinAlt, _spAc.transform.position.y);
                if (_spT > 8f)
                {
                    float noseY = _spAc.core.Forward.y;
                    // After 8 s the nose must point below the horizon, must never have risen above
                    // 0.35, and a stall must have been seen.
                    SpAssert("inverted stall drops the nose",
                        _invStalled && noseY < -0.05f && _invMaxNoseY < 0.35f,
                        $"stalled {_invStalled}, noseY now {noseY:0.00} " +
                        $"(max {_invMaxNoseY:0.00}; + = pointed at the sky)");
                    SpAssert("inverted stall loses altitude", _invMinAlt < _invAlt0 - 20f,
                        $"alt {_invAlt0:0} -> {_invMinAlt:0} m");
                    _spStep = 9;
                }
            }
            else if (_spStep == 9)
            {
                // Step 9 runs only after step 13, so the failure count here covers every
                // stall-probe assertion.
                Debug.Log($"[StallProbe] RESULT: {_spFails} failed assertion(s)");
                _spStep = 99;
                Invoke("FinishProbe", 0.5f);
            }
        }
    }
}
