/*
 * Probes for the aircraft game that log to the Unity console, with a tag per probe and one
 * PASS/FAIL line per check. ProbeRtb is a step machine driven by repeated calls. It clears the
 * match, spawns one bot near the blue airfield and damages it, then follows it through breaking
 * off, landing, repair and takeoff, keeping its progress in the _rb fields between calls.
 * ProbePerf flies detached copies of two prefab flight models, off the scene, until their level
 * top speed settles, and compares the results with AirframeSpecs records. ProbeLang runs the L
 * translation layer over HUD labels and formatted lines. Each of these three probes counts its own
 * failures, prints a RESULT line and then calls FinishProbe.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AirFight
{
    public partial class Capture : MonoBehaviour
    {
        void RbAssert(string label, bool ok, string detail)
        {
            // The label is padded to 52 characters so the PASS/FAIL column lines up across log
            // lines. Failures are counted in _rbFails, which step 6 of ProbeRtb reports.
            Debug.Log($"[RtbProbe] {label.PadRight(52)}{(ok ? "PASS" : "FAIL")}   {detail}");
            if (!ok) _rbFails++;
        }

        /// <summary>Damages every part up to the given share of its integrity; the engine and
        /// the tail surfaces take the soft share.</summary>
        static void DamageShare(Aircraft ac, float share, float softShare)
        {
            // An aircraft without a damage system is left untouched.
            if (ac.damageSystem == null) return;
            foreach (var p in ac.damageSystem.parts)
            {
                // Engine, horizontal tail and vertical tail parts take softShare. Every other part
                // takes share.
                bool soft = p.type == PartType.Engine || p.type == PartType.TailH || p.type == PartType.TailV;
                // The target is a fraction of the part's own integrity. For example, integrity 100
                // with share 0.72 gives a target of 72.
                float targetDamage = (soft ? softShare : share) * p.def.integrity;
                // Damage only rises to the target and is never taken away. A part already at 80 of
                // a target of 72 is skipped, and a part at 30 gets 42 more.
                if (p.damage < targetDamage) p.ApplyDamage(targetDamage - p.damage);
            }
        }

        static float AirframeLoss(Aircraft ac)
        {
            // Returns 0 for a missing aircraft or damage system, so the log lines can call it
            // before checking for null.
            return ac == null || ac.damageSystem == null ? 0f : ac.damageSystem.TotalDamage01;
        }

        /// <summary>
        /// Each call advances one step of the return-to-base sequence by the unscaled frame time.
        /// Step 6 prints the result and moves to 7, which no case handles, so later calls do
        /// nothing.
        /// </summary>
        void ProbeRtb(GameManager gm)
        {
            if (gm == null) return;

            switch (_rbStep)
            {
                case 0:
                    // While the match is not yet playing, step 0 only starts it and returns, so
                    // the setup below runs on a later call.
                    if (gm.state != MatchState.Playing) { gm.StartMatch(); return; }
                    // Enormous tickets so the match never ends for either side.
                    gm.tickets[0] = gm.tickets[1] = 999999;
                    // A copy of gm.All is iterated, so aircraft dropping out of gm.All as they are
                    // destroyed cannot disturb the loop.
                    var existing = new List<Aircraft>(gm.All);
                    foreach (var k in existing) if (k != null) Destroy(k.gameObject);
                    gm.player = null;
                    // Disabling the GameManager stops its Unity per-frame update while the probe
                    // steers the match.
                    gm.enabled = false;
                    Time.timeScale = 1f;
                    // Fixed seed so every run flies the same.
                    UnityEngine.Random.InitState(4711);
                    // Turns on the AIPilot trace fields that step 3 reads into its approach log.
                    AIPilot.TraceHome = true;

                    // A high run at the blue airfield, vector set home.
                    _rbHome = Airfield.ForTeam(0);
                    // Spawns on local x 1500 and local z half a runway length plus 4000 m back
                    // from the local origin. Later checks read local x as the distance off the
                    // centreline and local z as the distance along it.
                    Vector3 pos = _rbHome.FromLocal(1500f, 1200f, -_rbHome.length * 0.5f - 4000f);
                    // Points the aircraft along the runway axis, so it starts lined up with its
                    // home strip.
                    Quaternion rot = Quaternion.LookRotation(_rbHome.Axis, Vector3.up);
                    _rbBot = gm.SpawnForProbe(0, pos, rot, 88f);
                    // The AI pilot is looked up once here. Later steps rely on it for
                    // ReturningHome and the trace values.
                    _rbAi = _rbBot != null ? _rbBot.GetComponent<AIPilot>() : null;
                    _rbT = 0f;
                    _rbStep = 1;
                    break;

                case 1:
                    _rbT += Time.unscaledDeltaTime;
                    // Waits 0.4 s of unscaled time before the first check, so the bot has run at
                    // least a few frames of AI.
                    if (_rbT < 0.4f) return;
                    RbAssert("a healthy bot stays in the fight",
                        _rbBot != null && _rbBot.alive && _rbAi != null && !_rbAi.ReturningHome,
                        _rbBot != null
                            ? $"{_rbBot.callsign}, {AirframeLoss(_rbBot) * 100f:0}% damage, "
                              + $"returning {_rbAi != null && _rbAi.ReturningHome}"
                            : "no aircraft");

                    // 72% damage to the structure, 15% to the engine and the tail surfaces.
                    DamageShare(_rbBot, 0.72f, 0.15f);
                    // Resets the timer because step 2 uses _rbT as its wait for the break-off
                    // decision.
                    _rbT = 0f;
                    _rbStep = 2;
                    break;

                case 2:
                {
                    // A bot that dies from the damage ends the run: step 6 reports the failure.
                    if (_rbBot == null || !_rbBot.alive)
                    {
                        RbAssert("the damaged aircraft is still flying", false,
                            _rbBot == null ? "aircraft gone" : "killed: " + _rbBot.killCause);
                        _rbStep = 6;
                        break;
                    }
                    // Waits until the pilot turns for home, or for at most 8 s. _rbT grows only
                    // while waiting, so the reported time is how long the decision took.
                    if (!_rbAi.ReturningHome && _rbT < 8f) { _rbT += Time.unscaledDeltaTime; return; }

                    float loss = AirframeLoss(_rbBot);
                    // Checks that the damage share is above the pilot's own breakOffDamage
                    // threshold, so the break-off can be traced to damage.
                    RbAssert("heavy damage is what sends it home",
                        loss > _rbAi.breakOffDamage,
                        $"{loss * 100f:0}% of the airframe gone "
                        + $"(threshold {_rbAi.breakOffDamage * 100f:0}%)");
                    RbAssert("a badly damaged aircraft breaks off and heads home",
                        _rbAi.ReturningHome,
                        $"{_rbBot.callsign}: returning {_rbAi.ReturningHome}, "
                        + $"reason \"{_rbAi.BreakOffReason}\" after {_rbT:0.0} s");
                    _rbT = 0f;
                    // A negative trace time makes step 3 write its first approach log on its first
                    // call.
                    _rbTraceT = -1f;
                    _rbStep = 3;
                    break;
                }

                case 3:
                    _rbT += Time.unscaledDeltaTime;
                    // A crash or removal on the way home fails the run and jumps to the report.
                    if (_rbBot == null || !_rbBot.alive)
                    {
                        RbAssert("it flies home instead of crashing", false,
                            _rbBot == null ? "aircraft gone"
                                : "crashed at " + _rbBot.killCause + ", "
                                  + $"last {_rbBot.transform.position.y:0} m");
                        _rbStep = 6;
                        break;
                    }
                    // Track how low it gets while it is inbound, then log its own account of the
                    // approach every couple of seconds.
                    if (_rbHome.OnIsland(_rbBot.transform.position))
                        _rbMinAgl = Mathf.Min(_rbMinAgl,
                            _rbBot.transform.position.y - _rbHome.deckY);
                    // Logs when more than 1.5 s have passed since the last log. With a start at 0
                    // and 60 frames a second, that gives lines near 0, 1.5, 3.0 s and so on.
                    if (_rbTraceT < 0f || _rbT - _rbTraceT > 1.5f)
                    {
                        _rbTraceT = _rbT;
                        Debug.Log($"[RtbProbe] {_rbT:0.0} s: {_rbBot.transform.position.y - _rbHome.deckY:0} m over the deck, "
                            + $"{_rbBot.core.SpeedKmh:0} km/h, vy {_rbBot.core.velocity.y:0.0}, "
                            + $"d {_rbAi.TraceDist:0} m, want {_rbAi.TraceWantY:0} m, "
                            + $"cmd vy {_rbAi.TraceVy:0.0}, align {_rbAi.TraceAlign:0.00}, "
                            + $"clearance {_rbBot.landingClearance}, "
                            + "ext " + (_rbAi.TraceExtend ? "Y" : "n") + " "
                            + $"nose {_rbAi.TraceNose:0.0} "
                            + $"alpha {_rbAi.TraceAlpha:0.0} pitchIn {_rbAi.TracePitchIn:0.00} "
                            + $"thr {_rbAi.TraceThrottleIn:0.00}");
                    }
                    // Keeps flying until the wheels touch or 300 s have passed. The checks below
                    // then judge whichever of the two happened.
                    if (!_rbBot.grounded && _rbT < 300f) return;

                    // Passes only on a touchdown at the aircraft's own field. Being grounded at
                    // another field counts as a failure.
                    RbAssert("it gets itself onto a runway",
                        _rbBot.grounded && _rbBot.field == _rbHome,
                        _rbBot.grounded
                            ? $"{_rbBot.field?.name ?? "no field"} after {_rbT:0} s, "
                              + $"{_rbBot.core.SpeedKmh:0} km/h"
                            : $"still airborne after {_rbT:0} s at "
                              + $"{_rbBot.transform.position.y:0} m, "
                              + $"{Vector3.Distance(_rbBot.transform.position, _rbHome.centre):0} m out");
                    // Needs the gear both selected down and more than 90% extended, so a leg still
                    // travelling does not count.
                    RbAssert("the wheels were down for the arrival",
                        _rbBot.gearDown && _rbBot.GearTravel01 > 0.9f,
                        $"gearDown {_rbBot.gearDown}, travel {_rbBot.GearTravel01:0.00}");
                    // The detail converts the position to runway-local coordinates and shows |x|
                    // as the distance off the centreline and z as the distance along the runway.
                    RbAssert("it lands on the strip, not in the sea",
                        _rbBot.field == _rbHome
                        && _rbHome.OverRunway(_rbBot.transform.position, 200f),
                        _rbBot.field == _rbHome
                            ? $"{Mathf.Abs(_rbHome.ToLocal(_rbBot.transform.position).x):0} m "
                              + $"off the centreline, "
                              + $"{_rbHome.ToLocal(_rbBot.transform.position).z:0} m along it"
                            : "not on its own field");
                    // The lowest height over the deck, tracked only over the island, must lie
                    // between -0.5 m and 40 m. A value under -0.5 means it went below deck height,
                    // and one of 40 m or more means it never got near the deck.
                    RbAssert("the lowest it got over the island is a landing height",
                        _rbMinAgl > -0.5f && _rbMinAgl < 40f,
                        $"{_rbMinAgl:0.0} m above the deck");
                    _rbRollKmh = _rbBot.core.SpeedKmh;
                    _rbT = 0f;
                    _rbStep = 4;
                    break;

                case 4:
                    _rbT += Time.unscaledDeltaTime;
                    // The step ends as soon as the aircraft no longer needs repair. The time it
                    // spent parked is reported with the pass.
                    if (!_rbBot.NeedsRepair())
                    {
                        RbAssert("the crew mended the airframe", true,
                            $"{AirframeLoss(_rbBot) * 100f:0}% damage left "
                            + $"after {_rbParkT:0} s parked");
                        _rbT = 0f;
                        _rbStep = 5;
                        break;
                    }
                    // Time the sit on the deck, not the rollout.
                    if (!_rbStopped && _rbBot.groundSpeed < 0.1f)
                    {
                        _rbStopped = true;
                        _rbStopPos = _rbBot.transform.position;
                    }
                    if (_rbStopped) _rbParkT += Time.unscaledDeltaTime;
                    // Gives the repair 120 s of unscaled time on the deck before failing.
                    if (_rbT < 120f) return;

                    RbAssert("the crew mended the airframe", false,
                        $"still {AirframeLoss(_rbBot) * 100f:0}% damaged after {_rbT:0} s "
                        + $"on the deck, parked {_rbParkT:0} s, "
                        + $"speed {_rbBot.groundSpeed:0.00} m/s, "
                        + $"throttle {_rbBot.core.throttle:0.00}");
                    _rbStep = 6;
                    break;

                case 5:
                {
                    // Back in the air after the sit on the deck.
                    _rbT += Time.unscaledDeltaTime;
                    // While still on the ground, for up to 90 s, it keeps checking the parked
                    // position. The check runs only once, after 20 s parked.
                    if (_rbBot.grounded && _rbT < 90f)
                    {
                        // It must stand still while they work, not roll off.
                        if (_rbStopped) RbAssertOnce(_rbBot.transform.position, _rbStopPos);
                        return;
                    }
                    // A negative _rbLiftT means the lift-off result has not been written yet.
                    // Setting it to the current time makes the check run once and starts the 6 s
                    // settling wait.
                    if (_rbLiftT < 0f)
                    {
                        RbAssert("the mended aircraft rolls again", !_rbBot.grounded,
                            !_rbBot.grounded
                                ? $"airborne {_rbT:0.0} s after the repair, "
                                  + $"{_rbBot.core.SpeedKmh:0} km/h"
                                : $"still grounded after {_rbT:0} s at "
                                  + $"{_rbBot.groundSpeed * 3.6f:0} km/h");
                        _rbLiftT = _rbT;
                    }

                    // "Flying" judged at once would also pass a tumbling wreck for a second or
                    // two, so let it settle in the air for 6 s from the lift-off and check where
                    // it got to.
                  if (_rbT - _rbLiftT < 6f) break;
                    // Height above the deck, not world height, is what must exceed 25 m.
                    float over = _rbBot.transform.position.y - _rbHome.deckY;
                    RbAssert("and it is flying, not falling",
                        _rbBot.alive && over > 25f,
                        $"{over:0} m over the deck, vy {_rbBot.core.velocity.y:0.0} m/s, "
                        + $"alive {_rbBot.alive}");
                    // The repaired bot must have dropped its return-home state.
                    RbAssert("it goes back to the fight", !_rbAi.ReturningHome,
                        $"returning {_rbAi.ReturningHome}");
                    _rbStep = 6;
                    break;
                }

                case 6:
                    Debug.Log($"[RtbProbe] RESULT: {_rbFails} failed assertion(s)");
                    _rbStep = 7;
                    // Restores normal time before FinishProbe runs. Invoke delays FinishProbe by
                    // 0.5 s of game time, so the RESULT line is logged first.
                    Time.timeScale = 1f;
                    Invoke(nameof(FinishProbe), 0.5f);
                    break;
            }
        }

        /// <summary>Checks once, after 20 s parked, that the aircraft has not moved more than
        /// 5 m across the deck.</summary>
        void RbAssertOnce(Vector3 now, Vector3 was)
        {
            // The check runs once per probe run. Later calls return at once.
            if (_rbParkChecked) return;
            // Holds off until the aircraft has been parked for at least 20 s, so it has time to
            // drift if it is going to.
            if (_rbParkT < 20f) return;
            _rbParkChecked = true;
            // Only horizontal movement counts, since y is dropped. A drift of 3 m in x and 4 m in
            // z gives exactly 5.0 m and fails, because the limit is strict.
            RbAssert("it stands still for the crew",
                (new Vector3(now.x - was.x, 0f, now.z - was.z)).magnitude < 5f,
                $"moved {new Vector3(now.x - was.x, 0f, now.z - was.z).magnitude:0.0} m "
                + $"in {_rbParkT:0} s");
        }

        void PfAssert(string label, bool ok, string detail)
        {
            // Same column layout as RbAssert. Failures go to _pfFails.
            Debug.Log($"[PerfProbe] {label.PadRight(52)}{(ok ? "PASS" : "FAIL")}   {detail}");
            if (!ok) _pfFails++;
        }


        void ProbePerf(GameManager gm)
        {
            // _pfDone makes the whole measurement run on the first call only.
            if (gm == null || _pfDone) return;
            _pfDone = true;
            // The measurement steps the flight model directly with a fixed dt, so timeScale only
            // matters for the delayed FinishProbe call.
            Time.timeScale = 1f;

            MeasureTopSpeed(gm.p40Prefab, AirframeSpecs.P40E);
            MeasureTopSpeed(gm.bf109Prefab, AirframeSpecs.Bf109E4);

            Debug.Log($"[PerfProbe] RESULT: {_pfFails} failed assertion(s)");
            Invoke(nameof(FinishProbe), 0.3f);
        }

        /// <summary>Flies a copy of the prefab's flight model level at the record altitude on
        /// full throttle until the speed settles, and compares it with the record.</summary>
        void MeasureTopSpeed(GameObject prefab, AirframeSpecs.Spec spec)
        {
            // A missing prefab or a prefab without an Aircraft component is logged as a failure,
            // and that type is skipped.
            Aircraft ac = prefab != null ? prefab.GetComponent<Aircraft>() : null;
            if (ac == null)
            {
                PfAssert(spec.name + ": the airframe exists", false, "prefab missing");
                return;
            }

            // A detached copy, so the prefab itself is never touched.
            FlightCore core = JsonUtility.FromJson<FlightCore>(JsonUtility.ToJson(ac.core));
            // Mass must match the record within 1 kg, wing area within 0.05 m2 and Vne within 5
            // km/h.
            PfAssert(spec.name + ": mass is the loaded weight",
                Mathf.Abs(core.mass - spec.loadedKg) < 1f,
                $"{core.mass:0} kg (record {spec.loadedKg:0})");
            PfAssert(spec.name + ": wing area is the real wing",
                Mathf.Abs(core.wingArea - spec.wingAreaM2) < 0.05f,
                $"{core.wingArea:0.00} m2 (record {spec.wingAreaM2:0.00})");
            PfAssert(spec.name + ": Vne is the placarded dive limit",
                Mathf.Abs(core.vneKmh - spec.vneKmh) < 5f,
                $"{core.vneKmh:0} km/h (record {spec.vneKmh:0})");

            // Starts at the origin with no rotation at 140, then clears gear, stall and throttle
            // state so every run begins the same way.
            core.Reset(Vector3.zero, Quaternion.identity, 140f);
            core.gearDown = false;
            core.throttle = 1f;
            core.stalled = false;
            var input = new PilotInput { throttle = 1f };
            core.bookAltitudeM = spec.vmaxAltM;

            const float dt = 1f / 60f;
            float holdAlt = spec.vmaxAltM;
            // Position is integrated here from core.velocity, because the detached copy has no
            // transform. It is fed back as altitudeM on each step.
            Vector3 pos = Vector3.up * holdAlt;
            float lastKmh = core.SpeedKmh;
            float kmh = lastKmh;
            int steady = 0;
            int frames = 0;
            int lastCheck = 0;
            // At most 14400 steps of 1/60 s, which is 240 s of simulated flight.
            for (int f = 0; f < 14400; f++)
            {
                frames = f;
                float vy = core.velocity.y;
                // An altitude-hold loop. For example, 10 m below the target with vy 0 gives wantVy
                // 2 m/s (limited to ±6) and pitch 0.2 (limited to ±0.5).
                float wantVy = Mathf.Clamp((holdAlt - pos.y) * 0.2f, -6f, 6f);
                input.pitch = Mathf.Clamp((wantVy - vy) * 0.1f, -0.5f, 0.5f);
                // Levels the wings against the bank angle. A 20 degree bank gives -0.8, which is
                // clamped to -0.4.
                input.roll = Mathf.Clamp(-core.BankAngle * 0.04f, -0.4f, 0.4f);
                core.altitudeM = pos.y;
                core.Step(input, dt);
                pos += core.velocity * dt;
                kmh = core.SpeedKmh;

                // Once a second: five seconds in a row without change means it has settled.
                if (f - lastCheck >= 60)
                {
                    // Compares speeds one second (60 steps) apart. A change under 0.15 km/h counts
                    // toward the five in a row, and any larger change resets the count.
                    if (Mathf.Abs(kmh - lastKmh) < 0.15f) steady++;
                    else steady = 0;
                    lastKmh = kmh;
                    lastCheck = f;
                    // So the earliest possible stop is about 5 s after the first check, at step
                    // 300.
                    if (steady >= 5) break;
                }
            }

            float err = kmh - spec.vmaxKmh;
            // The tolerance is 4% of the record. A 580 km/h record allows 23.2 km/h either way.
            // The "+0;-0" format always shows a sign.
            PfAssert(spec.name + ": level top speed is the book figure",
                Mathf.Abs(err) <= spec.vmaxKmh * 0.04f,
                $"{kmh:0} km/h measured, {spec.vmaxKmh:0} in the record "
                + $"({err:+0;-0} km/h, {100f * err / spec.vmaxKmh:+0.0;-0.0}%)");
            // The altitude hold must keep the final height within 250 m of the record altitude.
            // Otherwise a climb or dive would skew the speed.
            PfAssert(spec.name + ": the run stayed level",
                Mathf.Abs(pos.y - holdAlt) < 250f,
                $"{pos.y - holdAlt:+0;-0} m over {frames / 60f:0} s at {kmh:0} km/h");
            Debug.Log($"[PerfProbe] {spec.name}: {kmh:0} km/h flat out, "
                + $"{core.mass:0} kg, {core.wingArea:0.00} m2, cd0 {core.cd0:0.0000}, "
                + $"thrust {core.lastThrust:0} N vs drag {core.lastDrag:0} N, "
                + $"alpha {core.aoaDeg:0.0} deg, {core.gLoad:0.00} g");
        }

        static bool HasSeparated(Aircraft ac)
        {
            // Returns true as soon as any part has separated. A missing aircraft or damage system
            // counts as nothing separated.
            if (ac == null || ac.damageSystem == null) return false;
            foreach (var p in ac.damageSystem.parts)
                if (p.separated) return true;
            return false;
        }

        void ProbeLang(GameManager gm)
        {
            int fails = 0;
            // The local check counts failures into fails and hands back ok, so results can be used
            // inline.
            System.Func<bool, string, bool> check = (ok, label) =>
            {
                if (!ok) fails++;
                Debug.Log($"[LangProbe] {(ok ? "PASS" : "FAIL")}  {label}");
                return ok;
            };

            string[] fonts = L.InstalledFonts();
            Debug.Log($"[LangProbe] system fonts {fonts.Length}, ui font '{L.FontName}', "
                + $"table {L.TableSize} entries + {L.PrefixCount} prefixes");
            // A machine that reports no font families fails here. The later checks still run.
            check(fonts.Length != 0, $"the OS reports installed font families ({fonts.Length})");
            check(L.UiFont != null, "a CJK-capable font was loaded (" + L.FontName + ")");
            check(L.Chinese, "Chinese output is switched on and usable");
            // The glyph checks need a loaded font, so they are skipped when none loaded. In that
            // case the check above has already failed.
            if (L.UiFont != null)
            {
                check(L.UiFont.HasCharacter('飞') && L.UiFont.HasCharacter('机'),
                    "the loaded face really carries CJK glyphs");
                check(L.UiFont.HasCharacter('°'), "the loaded face carries the degree sign");
            }

            // Every string here must come back changed and containing CJK. The two entries built
            // from Aircraft.RotateKmh use its current value, formatted with no decimals.
            string[] labels =
            {
                "AIR FIGHT",
                "WWII ARCADE DOGFIGHT",
                "P-40 WARHAWK",
                "[ P-40 WARHAWK ]",
                "ARCADE",
                "[ ARCADE ]",
                "HISTORICAL",
                "[ HISTORICAL ]",
                "FULL REAL",
                "[ FULL REAL ]",
                "CLICK TO CHOOSE AIRCRAFT",
                "CLICK TO CHOOSE BATTLE MODE  -  arcade: lead ring / historical: no lead ring / full real: cockpit, no markers",
                "[ AIRFIELD START ]",
                "[ AIR START ]",
                "[ AIRFIELD START - FULL REAL LOCKED ]",
                "AIR START (FULL REAL DISABLED)",
                "CLICK TO CHOOSE SPAWN  -  runway roll-out or 2 km up",
                "Full real always rolls from the runway",
                "TAKE OFF",
                "callsign  TYPE  distance",
                "MOUSE  aim ring      WHEEL  throttle      LMB / SPACE  fire",
                "MOUSE  head look (C recentre)      WHEEL  throttle      LMB / SPACE  fire",
                "RED = enemy, BLUE = ally (tag above each plane). MIDDLE-CLICK a bandit to mark it - a lead circle shows its predicted aim point.",
                "HISTORICAL: NO LEAD RING - aim by hand. Enemy tags appear only inside your forward view; empty guns reload only on your friendly airfield.",
                "FULL REAL: FIRST-PERSON COCKPIT - no lead ring, no markers, no instructor. Fly by the seat of your pants; land on your own field to rearm.",
                "W / S  throttle + brakes (ground)    WEP = hold W at full throttle    F  flaps    G  gear    V  camera (full real locked)    HOLD C  look around",
                "UP / DOWN or I / K  elevator      A / D  aileron      Q / E  rudder      RMB  zoom      ESC  pause",
                "Q / E  turn (bank + yaw)      A / D  aileron (roll)      RMB  zoom (toggle)      ESC  pause + settings",
                "PAUSED",
                "DISPLAY",
                "WINDOW MODE",
                "FLIGHT CONTROLS",
                "SENSITIVITY (aim + follow)",
                "AUTO-CENTRE",
                "ON",
                "OFF",
                "CENTRE RATE",
                "CENTRE DELAY",
                "UP / DOWN  select      LEFT / RIGHT or WHEEL  change",
                "ESC or click to resume",
                "WINDOWED",
                "BORDERLESS FULL",
                "EXCLUSIVE FULL",
                "CLICK THE WINDOW TO TAKE CONTROL",
                "QUIT",
                "QUIT TO DESKTOP",
                "ENTER",
                "ALT m",
                "THR",
                "RPM",
                "WEP",
                "OIL",
                "WTR",
                "AMMO",
                "RELOAD",
                "RDS",
                "LEAD",
                "LOCK",
                "ZOOM",
                "DAMAGE",
                "OVERSPEED",
                "STALL",
                "PULL UP",
                "HIT",
                "SEVERE DAMAGE",
                "FATAL DAMAGE",
                "AIRCRAFT DESTROYED",
                "CORAL BASE",
                "IRON CAPE",
                "REPAIRING",
                "AIRFRAME REPAIRED",
                "THROTTLE UP  -  PULL UP AT " + Aircraft.RotateKmh.ToString("0") + " KM/H",
                "THROTTLE UP TO ROLL   -   PULL UP AT " + Aircraft.RotateKmh.ToString("0") + " KM/H",
                "RELEASE TO CANCEL",
                "SHOT DOWN",
                "AIRFRAME LOST",
                "PREPARING RESPAWN",
                "VICTORY",
                "DEFEAT",
                "PRESS R TO FLY AGAIN",
                "Bailed out",
                "Cockpit hit",
                "Structural",
                "Overstress",
                "Mid-air",
                "Terrain",
                "Water",
                "Allies",
                "Axis",
                "nobody",
                "AIRFRAME",
                "PILOT OK",
                "PILOT DOWN",
                "FUEL LEAK",
                "HITS",
                "LOST",
                "n/a",
                "AMMUNITION BELT",
                "SELECTED SPAWN",
                "DEPLOY",
                "N",
                "1-6  spawn      TAB / ARROWS  belt      ENTER  deploy",
                "NORTH RIDGE",
                "NORTHEAST",
                "EAST CAPE",
                "SOUTH BAY",
                "SOUTHWEST",
                "WEST RIDGE",
                "TRACER",
                "UNIVERSAL",
                "STEALTH",
                "visible stream, -8% damage",
                "no stream, +10% damage",
                "faint stream, full damage",
                "FREE LOOK   -   hold C, release to recentre",
            };

            int translated = 0;
            foreach (string label in labels)
            {
                string text = L.T(label);
                // A label counts as translated only if the result differs from the input and holds
                // at least one CJK character. Anything else is logged with its output.
                if (text != label && HasCjk(text)) translated++;
                else Debug.Log($"[LangProbe]   not translated: \"{label}\" -> \"{text}\"");
            }
            check(translated == labels.Length,
                $"every HUD label is translated ({translated}/{labels.Length})");

            // The Bf 109 designation, bare or in brackets, must pass through unchanged.
            check(L.T("Bf 109 E-4") == "Bf 109 E-4" && L.T("[ Bf 109 E-4 ]") == "[ Bf 109 E-4 ]",
                "the Bf 109 keeps its type designation");
            check(L.T("PAUSED") == "已暂停", "PAUSED -> 已暂停");
            check(L.T("VICTORY") == "胜利" && L.T("DEFEAT") == "战败", "result screen reads 胜利 / 战败");
            check(L.T("Cockpit hit") == "座舱中弹", "the cockpit kill cause is translated");
            check(L.T("CORAL BASE") == "珊瑚基地" && L.T("IRON CAPE") == "铁角机场",
                "both airfields have Chinese names");
            check(L.T("EAST CAPE") == "东角", "spawn points have Chinese names");
            check(L.T("TRACER") == "曳光" && L.T("STEALTH") == "匿踪" && L.T("UNIVERSAL") == "通用",
                "all three belts are translated");
            // These lines check that leading markers, surrounding spaces, trailing counts,
            // percentages and numbers survive. They also check that text already in Chinese is
            // returned as it is.
            check(L.T("> WINDOW MODE") == "> 窗口模式", "the selected-row marker survives translation");
            check(L.T("  ARCADE  ") == "  街机模式  ", "menu padding survives translation");
            check(L.T("FIRE x3") == "起火 ×3", "the prefix rule keeps the trailing number");
            check(L.T("HYD 72%") == "液压 72%", "the hydraulics readout keeps its percentage");
            check(L.T("123") == "123", "bare numbers are left alone");
            check(L.T("空中决战") == "空中决战", "already-Chinese text is not translated twice");

            // The formatting helpers must show CJK text and keep every number passed in.
            string score = L.ScoreRow(120, 3, 1);
            check(HasCjk(score) && score.Contains("120") && score.Contains("3") && score.Contains("1"),
                "the score row keeps every number: " + score);
            string bail = L.BailPrompt(50);
            check(HasCjk(bail) && bail.Contains("50"), "the bail-out prompt keeps the penalty: " + bail);
            string repair = L.RepairLine("CORAL BASE", 27);
            check(repair.Contains("珊瑚基地") && repair.Contains("27"), "the repair countdown: " + repair);
            string spawn = L.SpawnAlt(2400f, 3600f);
            check(HasCjk(spawn) && spawn.Contains("2400") && spawn.Contains("3600"),
                "the spawn readout keeps altitude and distance: " + spawn);
            check(L.BailedOutFeed(50).Contains("50"), "the bail-out feed line keeps -50");

            // English mode is switched on for two checks and then switched back, so the rest of
            // the run and the game after it stay in Chinese.
            L.Set(false);
            check(L.T("PAUSED") == "PAUSED", "english mode returns the literal");
            check(!HasCjk(L.ScoreRow(120, 3, 1)), "english mode keeps the score row English");
            L.Set(true);
            check(L.T("PAUSED") == "已暂停", "switching back restores Chinese");

            // Lists each entry in L.Missing, the labels logged as falling back to English.
            if (L.Missing.Count > 0)
            {
                Debug.Log($"[LangProbe] {L.Missing.Count} label(s) fell back to English:");
                foreach (string missing in L.Missing)
                    Debug.Log("[LangProbe]   " + missing);
            }
            else
            {
                Debug.Log("[LangProbe] no label fell back to English");
            }
            Debug.Log($"[LangProbe] RESULT: {fails} failed assertion(s)");
            // Calls FinishProbe directly, without the delay used by the other probes.
            FinishProbe();
        }

        static bool HasCjk(string s)
        {
            // Null or empty text counts as having no CJK.
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
                if (s[i] >= '\u2E80') return true;
            return false;
        }

        void InstAssert(string label, bool ok, string detail)
        {
            // Failures go to _instFails.
            Debug.Log($"[InstProbe] {label.PadRight(52)}{(ok ? "PASS" : "FAIL")}   {detail}");
            if (!ok) _instFails++;
        }

        void AaAssert(string label, bool ok, string detail)
        {
            // Pads the label to 50 characters rather than 52. Failures go to _aaFails.
            Debug.Log($"[AaProbe] {label.PadRight(50)}{(ok ? "PASS" : "FAIL")}   {detail}");
            if (!ok) _aaFails++;
        }

        static int RoundsOf(int team)
        {
            int rounds = 0;
            // Adds up RoundsFired over every anti-air gun of the given team, skipping destroyed or
            // null entries. No guns gives 0.
            foreach (var gun in AntiAir.All)
                if (gun != null && gun.team == team) rounds += gun.RoundsFired;
            return rounds;
        }
    }
}
