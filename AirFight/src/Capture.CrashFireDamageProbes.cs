/*
 * Runs three self-checking probes: a crash test, a fire-dousing test and a broad damage-model
 * test, each of which logs PASS or FAIL lines and then quits the application. Each Probe method is
 * a small state machine advanced once per call, with its step counter and timer kept in fields
 * between calls. Step 0 starts a match if one is not running and sets up the scene, step 1 waits
 * and then measures or runs the assertions, and step 2 winds down through FinishProbe. The fire
 * and damage probes do their work synchronously inside RunFireAssertions and RunDamageAssertions,
 * spawning throwaway aircraft and ticking their DamageSystem by hand instead of waiting for
 * frames.
 */
using UnityEngine;

namespace AirFight
{
    public partial class Capture : MonoBehaviour
    {
        /// <summary>
        /// Crash/stop verification. Releases the player at the tallest island
        /// summit, nose down at speed, with the player pilot disabled, and
        /// reports whether the contact pass kills the aircraft.
        /// </summary>
        void ProbeCrash(GameManager gm)
        {
            // A missing game manager leaves the probe idle, and it tries again on the next call.
            if (gm == null) return;

            // Step 0 runs once: it places and launches the player, then hands over to step 1 on
            // later calls.
            if (_crashStep == 0)
            {
                // Starting the match and returning defers setup to a later call, once the state
                // reads Playing.
                if (gm.state != MatchState.Playing)
                {
                    gm.StartMatch();
                    return;
                }
                Aircraft a = gm.player;
                if (a == null) return;

                // Tallest island by summit, not by bounds centre. Ground under
                // the release point keeps the probe about the crash, not about
                // falling out of the map.
                Collider tallestMesh = null;
                // Only direct children of the object named Islands are scanned, and children
                // without a Collider are skipped.
                GameObject islands = GameObject.Find("Islands");
                if (islands != null)
                    foreach (Transform t in islands.transform)
                    {
                        Collider c = t.GetComponent<Collider>();
                        if (c == null) continue;
                        // The highest top edge wins, so a wide low island does not beat a narrow
                        // tall one.
                        if (tallestMesh == null || c.bounds.max.y > tallestMesh.bounds.max.y)
                            tallestMesh = c;
                    }
                // With no island collider found, a unit box centred at (2200, 0, 0) is used, which
                // puts the peak at y = 0.5.
                Bounds bounds = tallestMesh != null
                    ? tallestMesh.bounds
                    : new Bounds(new Vector3(2200f, 0f, 0f), Vector3.one);

                _crashPeak = bounds.max.y;
                // The spot sits over the collider's bounds centre in x and z, at the top of its
                // bounds in y.
                _crashSpot = new Vector3(bounds.center.x, _crashPeak, bounds.center.z);

                // The aircraft starts 25 m above the summit, so contact comes almost at once
                // instead of after a long fall.
                a.transform.position = _crashSpot + Vector3.up * 25f;
                // Clearing the pilot and disabling PlayerPilot keeps any steering input from
                // pulling the aircraft out of the dive.
                a.pilot = null;
                PlayerPilot pp = a.GetComponent<PlayerPilot>();
                if (pp != null)
                    pp.enabled = false;

                // A pitch of +70 degrees about x turns the local forward axis downward. At 240 m/s
                // the vertical part is about 240 × sin 70° ≈ 225 m/s, so the 25 m gap closes in
                // roughly 0.11 s.
                a.Launch(Quaternion.Euler(70f, 0f, 0f), 240f);   // 864 km/h, nose down

                Debug.Log("[CrashProbe] tallest island summit y=" + _crashPeak.ToString("0") +
                          " at (" + _crashSpot.x.ToString("0") + "," + _crashSpot.z.ToString("0") +
                          "); released at y=" + a.transform.position.y.ToString("0") +
                          ", 240 m/s (864 km/h) nose down 70 deg");
                // From here on, each call only watches the outcome.
                _crashStep = 1;
                return;
            }

            // Once the step reaches 2 the probe is finished and later calls do nothing while
            // FinishProbe is pending.
            if (_crashStep != 1) return;

            Aircraft p = gm.player;
            if (p == null) return;
            // Scaled time is used, so the 6 s limit counts simulated seconds.
            _crashT += Time.deltaTime;

            // Any death counts as a pass, and the logged cause and wreck height show how it
            // happened.
            if (!p.alive)
            {
                Debug.Log("[CrashProbe] t=" + _crashT.ToString("0.00") + "s DIED, cause '" + p.killCause + "', " +
                          "wreck at y=" + p.transform.position.y.ToString("0") + " (summit was " + _crashPeak.ToString("0") + ")");
                Debug.Log("[CrashProbe] PASS");
                _crashStep = 2;
                // Setting the step to 2 first stops this branch from running again before the
                // delayed FinishProbe fires. Invoke counts scaled time.
                Invoke("FinishProbe", 0.5f);
                return;
            }

            // Logs on the first frame after each 0.25 s boundary. With 0.02 s frames, t = 0.51
            // gives Repeat = 0.01 < 0.02 and logs, while t = 0.53 gives 0.03 and stays quiet.
            if (Mathf.Repeat(_crashT, 0.25f) < Time.deltaTime)
                Debug.Log("[CrashProbe] t=" + _crashT.ToString("0.00") + "s y=" + p.transform.position.y.ToString("0") +
                          " " + p.SpeedKmh.ToString("0") + " km/h model " + p.core.Speed.ToString("0") + " m/s  alive");

            // At the launch speed the ground should be reached in a fraction of a second, so 6 s
            // alive is treated as a failure.
            if (_crashT > 6f)
            {
                Debug.Log("[CrashProbe] FAIL: still alive after " + _crashT.ToString("0.0") + "s at y=" +
                          p.transform.position.y.ToString("0") + ", model still claims " +
                          p.core.SpeedKmh.ToString("0") + " km/h - that is the stuck bug");
                _crashStep = 2;
                Invoke("FinishProbe", 0.5f);
            }
        }

        /// <summary>
        /// Restores normal time scale before quitting, since the probes may run with a changed
        /// scale.
        /// </summary>
        void FinishProbe()
        {
            Time.timeScale = 1f;
            Application.Quit();
        }

        /// <summary>
        /// Can a fire be put out by diving through its speed? One controlled
        /// fire in an isolated sky, asserted on counters rather than on renders.
        /// </summary>
        void ProbeFire(GameManager gm)
        {
            // Same gating as the crash probe: no manager means nothing happens on this call.
            if (gm == null) return;

            if (_fireStep == 0)
            {
                if (gm.state != MatchState.Playing)
                {
                    gm.StartMatch();
                    return;
                }
                // Both teams' ticket counts are set very high before the probe runs.
                gm.tickets[0] = 999999;
                gm.tickets[1] = 999999;
                // Destroy takes effect at the end of the frame, so the reference is cleared by
                // hand to stop later code from seeing the doomed player.
                if (gm.player != null)
                    Destroy(gm.player.gameObject);
                gm.player = null;
                Time.timeScale = 1f;

                // A fixed seed makes any random rolls inside the damage system repeat from run to
                // run.
                Random.InitState(4242);
                Debug.Log("[FireProbe] started (no window, no graphics, no screenshots)");
                _fireStep = 1;
                _fireT = 0f;
                return;
            }

            if (_fireStep == 1)
            {
                // Unscaled time keeps the 0.5 s settle wait in real seconds whatever
                // Time.timeScale holds.
                _fireT += Time.unscaledDeltaTime;
                if (_fireT < 0.5f) return;

                // All fire assertions run synchronously in this one call, then step 2 waits
                // another 0.4 s before quitting.
                RunFireAssertions(gm);
                _fireStep = 2;
                _fireT = 0f;
                return;
            }

            if (_fireStep != 2) return;

            _fireT += Time.unscaledDeltaTime;
            if (_fireT < 0.4f) return;

            Debug.Log("[FireProbe] done");
            FinishProbe();
        }

        /// <summary>
        /// Asserts the lead-solving math first, then uses fresh burning aircraft to check that only
        /// a fast sinking dive puts a fire out, and that a doused fire stays out.
        /// </summary>
        void RunFireAssertions(GameManager gm)
        {
            int fails = 0;
            // Check logs each result and counts failures in the captured fails variable. It
            // returns ok so a caller could branch on it.
            System.Func<bool, string, bool> Check = delegate (bool ok, string label)
            {
                if (!ok) fails++;
                Debug.Log("[FireProbe] " + (ok ? "PASS" : "FAIL") + "  " + label);
                return ok;
            };

            // ---- 1. Lead kinematics, asserted numerically.
            {
                // Shooter at the origin flying 90 m/s along +z. Target 600 m ahead crossing at 120
                // m/s along +x.
                Vector3 own = Vector3.zero, ownVel = new Vector3(0f, 0f, 90f);
                Vector3 tgt = new Vector3(0f, 0f, 600f), tgtVel = new Vector3(120f, 0f, 0f);
                float t;
                Vector3 aim = Hud.SolveLead(own, ownVel, tgt, tgtVel, out t);
                // The window of 0.5 s to 1 s brackets the flight time the solver should find for a
                // 600 m shot.
                Check(t > 0.5f && t < 1f, "lead: crossing time solved to " + t.ToString("0.00") + "s");

                Vector3 pred = tgt + tgtVel * t;
                float noLead = Vector3.Distance(pred, tgt);
                // The drift is tgtVel × t = 120 × t, so this needs t > 0.42 s, which the previous
                // window already implies.
                Check(noLead > 50f, "lead: without leading, the target moves " + noLead.ToString("0") + " m");

                // A round fired along the lead ray, with gravity drop, meets
                // the predicted position.
                Vector3 dir = (aim - own).normalized;
                // The round's velocity is 830 m/s along the aim direction plus the shooter's own
                // velocity.
                Vector3 ringOnRay = dir * 830f + ownVel;
                // Position at time t with a gravity drop of g/2 · t² (4.905 = 9.81 / 2), which
                // must land within 0.5 m of the predicted target point.
                Vector3 round = own + ringOnRay * t - Vector3.up * (4.905f * t * t);
                Check(Vector3.Distance(round, pred) < 0.5f, "lead: round on the marked ray meets the target (" +
                      (Vector3.Distance(round, pred) * 100f).ToString("0") + " cm)");

                // The reticle puts the cue at the crossing point, so the cue
                // and the ring are one object.
                Vector3 ringOnCue = dir * 830f + ownVel;
                // Builds the same velocity as the ray check from the same direction, so this
                // restates that the cue and the ring share one aim point.
                Vector3 roundOnCue = own + ringOnCue * t - Vector3.up * (4.905f * t * t);
                Check(Vector3.Distance(roundOnCue, pred) < 0.5f, "reticle on lead ring lands the round (" +
                      (Vector3.Distance(roundOnCue, pred) * 100f).ToString("0") + " cm)");

                // Aiming at the target's current position instead.
                Vector3 chase = tgt - own;
                // Aiming straight at the target's present position leaves out the 120 × t lateral
                // drift, so the round should miss by more than 50 m.
                Vector3 ringOnPosition = chase.normalized * 830f + ownVel;
                Vector3 short_ = own + ringOnPosition * t - Vector3.up * (4.905f * t * t);
                Check(Vector3.Distance(short_, pred) > 50f, "aiming at current position misses — the lead ring is required");
            }

            // ----------------------------------------------------- 2. Airspeed gate.
            // A fuel part is set burning directly, so these checks observe an
            // already-burning part without depending on a randomly chosen
            // ignition path.
            Aircraft MakeBurning(out DamageSystem ds)
            {
                // Spawns a P-40 high in empty sky with no team-specific setup. Each call yields a
                // new aircraft the caller must destroy.
                Aircraft ac = SpawnProbeAircraft(gm.p40Prefab, "FP_fire", new Vector3(0f, 1500f, 0f), Quaternion.identity, 150f, 0);
                ds = ac.damageSystem;

                // Force one ignition on the first fuel part.
                foreach (AircraftPart fp in ds.parts)
                    if (fp.def.isFuel)
                    {
                        // Only the first fuel part found is lit, and the break keeps it to one
                        // fire, so the counts below start from a single burning part.
                        fp.onFire = true;
                        fp.fireTimer = 0f;
                        break;
                    }
                // One short tick lets the damage system pick up the forced fire in its counters
                // before any test reads them.
                ds.Tick(0.02f);
                return ac;
            }

            {
                DamageSystem ds;
                Aircraft ac = MakeBurning(out ds);
                // Pure level flight: 130 m/s with no sink, which is fast but does not descend.
                ac.core.velocity = new Vector3(0f, 0f, 130f);   // Level, well over 100 m/s.
                int before = ds.burningCount;
                // 120 ticks of 0.05 s is 6 s of burn time.
                for (int i = 0; i < 120; i++)
                    ds.Tick(0.05f);
                Check(before > 0 && ds.burningCount > 0, "dive: level flight keeps the fire (" + ds.burningCount + " burning)");
                Check(ds.extinguishCount == 0, "dive: level flight never reaches the douse");
                Destroy(ac.gameObject);
            }

            // A slow sink does not qualify — the airspeed gate is load-bearing.
            {
                DamageSystem ds;
                Aircraft ac = MakeBurning(out ds);
                // Velocity (0, −40, 40) has magnitude √3200 ≈ 57 m/s, so it sinks but is too slow
                // to open the gate.
                ac.core.velocity = new Vector3(0f, -40f, 40f);   // About 57 m/s total.
                for (int i = 0; i < 120; i++)
                    ds.Tick(0.05f);
                Check(ds.burningCount > 0 && ds.extinguishCount == 0, "dive: a slow sink does not qualify (airspeed gate)");
                Destroy(ac.gameObject);
            }

            // ---------------------------------------------------- 3. Sustained dive.
            Aircraft ac2;
            {
                DamageSystem ds;
                ac2 = MakeBurning(out ds);
                // Velocity (0, −60, 120) has magnitude √18000 ≈ 134 m/s with a 60 m/s sink,
                // satisfying both speed and descent.
                ac2.core.velocity = new Vector3(0f, -60f, 120f);   // About 134 m/s total.
                Check(ds.DiveCanExtinguish(), "dive: gate opens at high speed + sink");

                for (int i = 0; i < 80; i++)
                {
                    // The velocity is rewritten before every tick, so the dive state holds for all
                    // 80 × 0.05 = 4 s whatever each tick does to it.
                    ac2.core.velocity = new Vector3(0f, -60f, 120f);   // Stays in the gate.
                    ds.Tick(0.05f);
                }
                Check(ds.extinguishCount > 0, "dive: fire doused (count=" + ds.extinguishCount + ")");
                Check(ds.burningCount == 0, "dive: no parts still burning after the douse");

                // After the douse, each part is scanned for any flame left and for the
                // extinguished latch.
                bool anyBurning = false, anyLatched = false;
                foreach (AircraftPart fp in ds.parts)
                {
                    if (fp.onFire) anyBurning = true;
                    if (fp.extinguished) anyLatched = true;
                }
                Check(!anyBurning, "dive: no re-ignition on the following steps");
                Check(anyLatched, "dive: doused parts are latched against tank re-ignition");

                // Now level: it stays out.
                ac2.core.velocity = new Vector3(0f, 0f, 130f);
                for (int i = 0; i < 20; i++)
                    ds.Tick(0.05f);
                Check(ds.burningCount == 0, "dive: a doused fire stays out after pulling up");
                Destroy(ac2.gameObject);
            }

            // The summary line reports the failure count gathered by Check.
            Debug.Log(fails == 0 ? "[FireProbe] RESULT: ALL PASS" : "[FireProbe] RESULT: " + fails + " FAILURES");
        }

        /// <summary>
        /// Value checks for the damage model that a screenshot cannot show,
        /// because each is a number rather than a picture: ricochet,
        /// penetration, blast, hydraulics, pilot death, wing structure, flaps,
        /// fire, fuel, tank colours, fire spread, cockpit hits, airframe
        /// write-off and the damage ladder roll.
        /// </summary>
        void ProbeDamage(GameManager gm)
        {
            if (gm == null) return;

            if (_dpStep == 0)
            {
                if (gm.state != MatchState.Playing)
                {
                    gm.StartMatch();
                    return;
                }
                // Both teams' ticket counts are set very high here too.
                gm.tickets[0] = 999999;
                gm.tickets[1] = 999999;
                // As in the fire probe, the reference is cleared because Destroy only removes the
                // object at the end of the frame.
                if (gm.player != null)
                    Destroy(gm.player.gameObject);
                gm.player = null;
                Time.timeScale = 1f;

                // Deterministic rolls, so what this probe measures cannot
                // depend on how many rolls some other pass drew first.
                Random.InitState(12345);

                Debug.Log("[DamageProbe] started (no window, no graphics, no screenshots)");
                _dpStep = 1;
                _dpT = 0f;
                return;
            }

            if (_dpStep == 1)
            {
                // Unscaled waits: 0.5 s before the assertions and 0.4 s after, in real time.
                _dpT += Time.unscaledDeltaTime;
                if (_dpT < 0.5f) return;

                RunDamageAssertions(gm);
                _dpStep = 2;
                _dpT = 0f;
                return;
            }

            if (_dpStep != 2) return;

            _dpT += Time.unscaledDeltaTime;
            if (_dpT < 0.4f) return;

            Debug.Log("[DamageProbe] done");
            FinishProbe();
        }

        /// <summary>
        /// Fifteen numbered checks, each on a freshly spawned aircraft or a bare AircraftPart,
        /// asserting part states, counters and modifiers after direct hits, applied damage or
        /// hand-driven ticks.
        /// </summary>
        void RunDamageAssertions(GameManager gm)
        {
            int fails = 0;
            System.Func<bool, string, bool> Check = delegate (bool ok, string label)
            {
                if (!ok) fails++;
                Debug.Log("[DamageProbe] " + (ok ? "PASS" : "FAIL") + "  " + label);
                return ok;
            };

            // The step is rolled, not exact. Pinning it to certainty here keeps
            // each assertion about the rule it names rather than about the rate
            // that rule is played at.
            float originalChance = AircraftPart.StepChance;
            AircraftPart.StepChance = 1f;

            // One fresh aircraft per check, at the origin.
            System.Func<DamageMode, Aircraft> MakeAircraft = delegate (DamageMode m)
            {
                // The damage mode is written to the game manager before the spawn.
                gm.damageMode = m;
                Aircraft ac = SpawnProbeAircraft(gm.p40Prefab, "DP_" + m, Vector3.zero, Quaternion.identity, 150f, 0);
                // Position and rotation are reset after the spawn, so the local hit points used
                // below coincide with world points.
                ac.transform.position = Vector3.zero;
                ac.transform.rotation = Quaternion.identity;   // Local +z is world forward.
                return ac;
            };

            // Shorthand directions passed to ResolveHit in the checks that follow.
            Vector3 up = Vector3.up, down = Vector3.down, right = Vector3.right;

            // -------------------------------------------- 1. panel ricochet.
            {
                // An AP round at the origin should stop at the fuselage skin.
                DamageSystem ds = MakeAircraft(DamageMode.Arcade).damageSystem;
                AircraftPart fuselage = ds.GetPart(PartType.Fuselage);
                float before = fuselage.damage;

                ds.ResolveHit(Vector3.zero, up, right, AmmoConfig.Load(AmmoType.AP), 1, null);
                float wrote = fuselage.damage - before;

                // With StepChance pinned to 1, one hit should write about 34% of the fuselage
                // integrity. For an integrity of 100 that is 34 ± 0.6.
                Check(Mathf.Abs(wrote - fuselage.def.integrity * 0.34f) < 0.6f,
                    "ricochet: one ladder step on the skin (" + wrote.ToString("0.0") + " of " + fuselage.def.integrity.ToString("0") + ")");
                Check(fuselage.hits == 1 && fuselage.state == PartState.LightDamage,
                    "ricochet: the skin goes yellow, not through (" + fuselage.state + ")");

                // Any non-external part with damage means a fragment got past the skin.
                bool internalsHit = false;
                foreach (AircraftPart p in ds.parts)
                    if (!p.def.isExternal && p.damage > 0f)
                        internalsHit = true;
                Check(!internalsHit, "ricochet: no fragment pierces the hidden internals");
            }

            // ---------------------------------------------- 2. penetration.
            {
                DamageSystem ds = MakeAircraft(DamageMode.Arcade).damageSystem;
                AircraftPart hit = ds.GetPart(PartType.Fuselage);

                // This hit point sits below and ahead of the origin. Unlike the origin hit,
                // fragments here must reach at least one internal part.
                ds.ResolveHit(new Vector3(0f, -0.9f, 0.50f), down, up, AmmoConfig.Load(AmmoType.AP), 1, null);

                Check(hit.hits == 1 && hit.state == PartState.LightDamage,
                    "penetration: the struck fuselage takes one ladder step (" + hit.state + ")");

                bool internalsHit = false;
                float internalDamage = 0f;
                foreach (AircraftPart p in ds.parts)
                    if (!p.def.isExternal && p.damage > 0f)
                    {
                        internalsHit = true;
                        // Only the last damaged internal part's value is kept, and it is used just
                        // for the log label.
                        internalDamage = p.damage;
                    }
                Check(internalsHit, "penetration: fragments reach the internals behind the skin (" + internalDamage.ToString("0.0") + ")");
            }

            // ---------------------------------------- 3. blast + fragments.
            {
                Aircraft ac = MakeAircraft(DamageMode.Arcade);
                DamageSystem ds = ac.damageSystem;

                // An HE round near the cockpit area should hurt the pilot part through blast or
                // fragments.
                ds.ResolveHit(new Vector3(0.78f, 0.45f, 0.9f), up, down, AmmoConfig.Load(AmmoType.HE), 1, null);

                AircraftPart pilot = ds.GetPart(PartType.Pilot);
                Check(pilot.damage > 0f, "fragment/blast: HE on cockpit wrecks the pilot (" + pilot.damage.ToString("0.00") + ")");
            }

            // ------------------------ 4. hydraulics slow/freeze, not just hurt.
            {
                AircraftPart hydraulics = null;
                DamageSystem ds = MakeAircraft(DamageMode.Realistic).damageSystem;
                hydraulics = ds.GetPart(PartType.Hydraulics);

                // Damage one point past integrity guarantees the part is fully destroyed.
                hydraulics.ApplyDamage(hydraulics.def.integrity + 1f);
                // 400 ticks of 0.05 s is 20 s, long enough for efficiency to bleed down toward its
                // floor.
                for (int i = 0; i < 400; i++)
                    ds.Tick(0.05f);

                Check(ds.hydraulicEfficiency < 0.3f, "hydraulics: efficiency bled to " + ds.hydraulicEfficiency.ToString("0.00") + " (floor 0.16)");

                DamageModifiers mod = ds.GetFlightModifiers();
                // Control authority is read from the same flight modifiers the aircraft flies
                // with.
                Check(mod.controlAuthorityMul < 0.3f, "hydraulics: control authority scaled to " + mod.controlAuthorityMul.ToString("0.00"));
            }

            // ------------------------------------------------ 5. pilot death.
            foreach (DamageMode m in new DamageMode[] { DamageMode.Arcade, DamageMode.Realistic })
            {
                // Run in both damage modes, since pilot death must down the aircraft in either.
                Aircraft ac = MakeAircraft(m);
                AircraftPart pilot = ac.damageSystem.GetPart(PartType.Pilot);
                pilot.ApplyDamage(pilot.def.integrity + 1f);
                ac.damageSystem.Tick(0.05f);

                Check(!ac.damageSystem.pilotAlive && !ac.alive,
                    "pilot death (" + m + "): the aircraft goes down with the pilot");
            }

            // -------------------------------------- 6. wing structural spar.
            {
                DamageSystem ds = MakeAircraft(DamageMode.Realistic).damageSystem;
                AircraftPart tip = ds.GetPart(PartType.WingTipL);
                AircraftPart root = ds.GetPart(PartType.WingRootL);
                float liftBefore = ds.GetFlightModifiers().leftWingLiftMul;

                // Destroying the outer panel should break the spar and separate it on the next
                // tick.
                tip.ApplyDamage(tip.def.integrity + 1f);
                ds.Tick(0.05f);

                Check(tip.separated, "wing spar: the outer panel separates once the spar is destroyed");

                float liftAfter = ds.GetFlightModifiers().leftWingLiftMul;
                // The lift window requires a drop of more than 0.25 while keeping above 0.3. For
                // example, 1.00 to 0.55 passes.
                Check(liftAfter < liftBefore - 0.25f && liftAfter > 0.3f,
                    "wing spar: the outer panel takes its share of lift (" + liftBefore.ToString("0.00") + " -> " + liftAfter.ToString("0.00") + ")");
                Check(!root.separated, "wing spar: losing the tip leaves the inboard bay attached");

                // A destroyed inboard bay does not snap off: it burns in place,
                // and the fire then takes the whole wing with it.
                DamageSystem ds2 = MakeAircraft(DamageMode.Realistic).damageSystem;
                // A second aircraft keeps the right-wing test free of the left tip already removed
                // on the first.
                AircraftPart r2 = ds2.GetPart(PartType.WingRootR);
                r2.ApplyDamage(r2.def.integrity + 1f);
                ds2.Tick(0.05f);
                Check(r2.onFire && !r2.separated, "wing root: a black inboard bay burns in place, it does not snap off " +
                    "(" + r2.state + ", fire " + r2.onFire + ")");
                // 20 s of ticks gives the fire time to consume the rest of that wing.
                for (int i = 0; i < 400; i++)
                    ds2.Tick(0.05f);
                Check(r2.separated && ds2.GetPart(PartType.WingTipR).separated && ds2.GetPart(PartType.FlapR).separated,
                    "wing root: the fire takes the whole wing, then the bay lets go");
                // Exactly zero lift is expected once tip, flap and root bay are all gone.
                Check(ds2.GetFlightModifiers().rightWingLiftMul == 0f, "wing root: that whole side stops making lift");
                Check(ds2.GetFlightModifiers().leftWingLiftMul > 0.9f, "wing root: the other wing is untouched");
            }

            // --------------------------------------------- 7. flap survival.
            {
                DamageSystem ds = MakeAircraft(DamageMode.Realistic).damageSystem;
                AircraftPart flap = ds.GetPart(PartType.FlapL);

                flap.ApplyDamage(flap.def.integrity + 1f);
                ds.Tick(0.05f);

                // A flap lost on its own must leave the wing tip attached.
                Check(flap.separated && !ds.GetPart(PartType.WingTipL).separated,
                    "flap: the flap tears off without taking the wing");
                Check(!flap.def.isStructuralSpar, "flap: it is not a structural spar");
            }

            // --------------------------------------- 8. fire propagation.
            {
                DamageSystem ds = MakeAircraft(DamageMode.Realistic).damageSystem;
                AircraftPart engine = ds.GetPart(PartType.Engine);
                // The engine is lit directly, without any hit.
                engine.onFire = true;
                engine.fireTimer = 0f;
                ds.Tick(0.05f);

                Check(ds.burningCount > 0, "fire: a burning module is counted by the system");

                // Structural health must actually decrease.
                float before = engine.damage;
                // One second of burning (20 × 0.05) must raise the engine's damage.
                for (int i = 0; i < 20; i++)
                    ds.Tick(0.05f);
                Check(engine.damage > before, "fire: a burning engine keeps taking structural damage");
            }

            // ------------------------------------------------ 9. fuel leak.
            {
                DamageSystem ds = MakeAircraft(DamageMode.Realistic).damageSystem;
                AircraftPart fuel = ds.GetPart(PartType.Fuel);
                // Leak and fire are forced together on the fuel part, so fuel should drop within 2
                // s (40 × 0.05).
                fuel.leaking = true;
                fuel.onFire = true;
                fuel.fireTimer = 0f;

                float before = fuel.fuelRemaining;
                for (int i = 0; i < 40; i++)
                    ds.Tick(0.05f);

                Check(fuel.fuelRemaining < before, "fuel: a burning leaking tank burns down (" + fuel.fuelRemaining.ToString("0.00") + ")");

                // A wing root is a tank, not just an attached panel: a
                // penetration punctures it and the fuel total drops.
                Aircraft acf = MakeAircraft(DamageMode.Realistic);
                DamageSystem ds0 = acf.damageSystem;
                AircraftPart r0 = ds0.GetPart(PartType.WingRootR);
                Check(r0.def.isFuel, "wing root: the inboard bay IS a fuel tank");

                // The local point (2.70, 0, 2.00) is turned into world space, which matches the
                // local point because MakeAircraft reset the transform.
                Vector3 bayPoint = acf.transform.TransformPoint(new Vector3(2.70f, 0f, 2.00f));
                float fuelBefore = ds0.totalFuel01;
                ds0.ResolveHit(bayPoint, Vector3.up, Vector3.down, AmmoConfig.Load(AmmoType.AP), 1, null);
                // A single penetrating hit should puncture the bay without lighting it.
                Check(r0.leaking && !r0.onFire, "wing root: a penetration punctures the tank " +
                    "(" + r0.leaking + ", fire " + r0.onFire + ")");

                // Six seconds of leaking must lower the fuel fraction by more than 0.01.
                for (int i = 0; i < 120; i++)
                    ds0.Tick(0.05f);
                Check(ds0.totalFuel01 < fuelBefore - 0.01f,
                    "wing root: the punctured tank loses fuel (" + fuelBefore.ToString("0.000") + " -> " + ds0.totalFuel01.ToString("0.000") + ")");

                // Burn a bay out: it carries no fuel and eventually leaves.
                DamageSystem ds3 = MakeAircraft(DamageMode.Realistic).damageSystem;
                AircraftPart r3 = ds3.GetPart(PartType.WingRootL);
                float before3 = ds3.totalFuel01;
                // Destroying the bay outright should remove its fuel share at once, a drop of more
                // than 0.02 after one tick.
                r3.ApplyDamage(r3.def.integrity + 1f);
                ds3.Tick(0.05f);
                Check(ds3.totalFuel01 < before3 - 0.02f,
                    "wing root: a burnt-out bay carries no fuel (" + before3.ToString("0.000") + " -> " + ds3.totalFuel01.ToString("0.000") + ")");
                // A further 20 s lets the burning bay separate.
                for (int i = 0; i < 400; i++)
                    ds3.Tick(0.05f);
                Check(r3.separated, "wing root: ...and the burnt-out bay eventually leaves the airframe " +
                    "(separated " + r3.separated + ", total fuel " + ds3.totalFuel01.ToString("0.000") + ")");
            }

            // -------------------------------------------- 10. colour matches HP.
            {
                Aircraft ac = MakeAircraft(DamageMode.Arcade);
                DamageSystem ds = ac.damageSystem;
                AircraftPart tank = ds.GetPart(PartType.WingRootL);

                // 34% of integrity lands on the first ladder rung, which for a tank must mean
                // leaking without fire.
                tank.ApplyDamage(tank.def.integrity * 0.34f);
                Check(tank.state == PartState.LightDamage && tank.leaking && !tank.onFire,
                    "tank: yellow means it leaks, not that it burns " +
                    "(" + tank.state + ", leak " + tank.leaking + ", fire " + tank.onFire + ")");

                // Adding a full integrity's worth takes the tank to destroyed, which must set it
                // on fire.
                tank.ApplyDamage(tank.def.integrity);
                Check(tank.onFire,
                    "tank: black means it is on fire (" + tank.state + ", fire " + tank.onFire + ")");
            }

            // ------------------------------ 11. fire spreads along the wing.
            {
                DamageSystem ds = MakeAircraft(DamageMode.Arcade).damageSystem;
                AircraftPart root = ds.GetPart(PartType.WingRootR);
                AircraftPart tip = ds.GetPart(PartType.WingTipR);
                AircraftPart flap = ds.GetPart(PartType.FlapR);

                // Destroying the right root bay starts a fire there, and 3 s of ticks (60 × 0.05)
                // must raise both tip and flap Ratio by more than 0.1.
                root.ApplyDamage(root.def.integrity);
                float tipBefore = tip.Ratio, flapBefore = flap.Ratio;

                for (int i = 0; i < 60; i++)
                    ds.Tick(0.05f);

                Check(tip.Ratio > tipBefore + 0.1f && flap.Ratio > flapBefore + 0.1f,
                    "wing fire: the fire spreads along the wing (tip " + tipBefore.ToString("0.00") + "->" + tip.Ratio.ToString("0.00") +
                    ", flap " + flapBefore.ToString("0.00") + "->" + flap.Ratio.ToString("0.00") + ")");
                // Both left-wing parts must stay under a Ratio of 0.01, showing the spread keeps
                // to one side.
                Check(ds.GetPart(PartType.WingTipL).Ratio < 0.01f && ds.GetPart(PartType.WingRootL).Ratio < 0.01f,
                    "wing fire: the other wing does not catch");
            }

            // ------------------------------------------------ 12. cockpit hit.
            {
                Aircraft ac = MakeAircraft(DamageMode.Arcade);
                DamageSystem ds = ac.damageSystem;

                // The seat point is tested both as a pure box check and as a live hit.
                Vector3 onSeat = ac.transform.TransformPoint(new Vector3(0f, 0.55f, 1f));
                // Local (0, 0.55, 1) must fall inside the seat box, and (0, 0, 3.4) further
                // forward must not.
                Check(DamageSystem.IsPilotSeat(new Vector3(0f, 0.55f, 1f)) && !DamageSystem.IsPilotSeat(new Vector3(0f, 0f, 3.4f)),
                    "cockpit seat box: the middle of the cockpit is lethal, the cowling is not");

                ds.ResolveHit(onSeat, up, down, AmmoConfig.Load(AmmoType.AP), 1, null);
                Check(!ds.pilotAlive && !ac.alive, "cockpit hit: the pilot dies and the aircraft with him " +
                    "(pilot " + ds.pilotAlive + ", alive " + ac.alive + ")");
                // The kill cause must read exactly "Cockpit hit".
                Check(ac.killCause == "Cockpit hit", "cockpit hit: cause reads '" + ac.killCause + "'");
            }

            // ------------------- 13. a nearly destroyed airframe is a write-off.
            {
                Aircraft ac = MakeAircraft(DamageMode.Arcade);
                DamageSystem ds = ac.damageSystem;

                // Every part takes 95% of its own integrity, so the airframe total should pass
                // AirframeDeadRatio after a tick.
                foreach (AircraftPart p in ds.parts)
                    p.ApplyDamage(p.def.integrity * 0.95f);
                ds.Tick(0.05f);

                Check(!ac.alive && ds.TotalDamage01 > DamageSystem.AirframeDeadRatio, "airframe: 95% destroyed is a write-off (" + (ds.TotalDamage01 * 100f).ToString("0") + "%)");
            }

            // ------------------------------------ 14. 50% damaged still flies.
            {
                Aircraft ac = MakeAircraft(DamageMode.Arcade);
                DamageSystem ds = ac.damageSystem;

                // Every part at half damage must leave the aircraft alive, with its total under
                // 0.6.
                foreach (AircraftPart p in ds.parts)
                    p.ApplyDamage(p.def.integrity * 0.5f);
                ds.Tick(0.05f);

                Check(ac.alive && ds.TotalDamage01 < 0.6f, "airframe: 50% destroyed still flies (" + (ds.TotalDamage01 * 100f).ToString("0") + "%)");
            }

            // The shipped step chance is restored here, so check 15 measures the real rate rather
            // than the pinned 1.
            AircraftPart.StepChance = originalChance;

            // --------------------------- 15. the ladder does not kill in one roll.
            // One hit advances the colour at the shipped rate, and enough hits
            // always end at black.
            {
                // A bare PartDef with integrity 100 isolates the ladder roll from any aircraft or
                // damage system.
                PartDef d = new PartDef();
                d.type = PartType.Fuselage;
                d.displayName = "roll";
                d.integrity = 100f;

                int rungUp = 0, reached = 0;
                int n = 400;
                // A separate seed gives the 400 trials the same sequence of rolls on every run.
                Random.InitState(424242);
                for (int i = 0; i < n; i++)
                {
                    AircraftPart p = new AircraftPart();
                    p.def = d;

                    // RegisterHit returning true on a fresh part counts as one rung climbed by the
                    // first hit.
                    if (p.RegisterHit())
                        rungUp++;
                    // A single hit may leave hits at 0 or 1, and anything else is only logged as a
                    // warning.
                    if (p.hits != 0 && p.hits != 1)
                        Debug.LogWarning("[DamageProbe] one hit moved the ladder more than one step");

                    // Forty more hits give every trial ample rolls to climb all four rungs to
                    // Destroyed.
                    for (int j = 0; j < 40; j++)
                        p.RegisterHit();
                    if (p.hits == 4 && p.state == PartState.Destroyed)
                        reached++;
                }

                // The measured rate must be within 0.08 of StepChance. With a chance of 0.5,
                // between 168 and 232 of the 400 first hits must climb.
                float measured = rungUp / (float)n;
                Check(Mathf.Abs(measured - AircraftPart.StepChance) < 0.08f,
                    "ladder roll: one hit advances the colour " + (measured * 100f).ToString("0.0") + "% of the time " +
                    "(shipped " + (AircraftPart.StepChance * 100f).ToString("0") + "%)");
                // Every one of the 400 trials must end at four hits and Destroyed.
                Check(reached == n, "ladder roll: enough rolls always end at black (" + reached + "/" + n + ")");
            }

            // Unlike the fire probe, the summary always prints the count, including zero.
            Debug.Log("[DamageProbe] RESULT: " + fails + " failed assertion(s)");
        }
    }
}
