/*
 * Self-test probes for aiming, gunnery, effects and screen modes, each run as a step machine that
 * advances a little on every call. Each probe keeps its own step counter and a timer fed with
 * Time.unscaledDeltaTime, so waits and timeouts are measured in real time even when Time.timeScale
 * is changed. A step either waits on its timer, acts on the GameManager and its aircraft, or
 * measures and logs the result, and then moves on by setting the next step. The aim probe ends by
 * calling Application.Quit; the other probes report a "RESULT: n failed assertion(s)" line and
 * then call FinishProbe, either directly or through Invoke. The FxAssert, ScAssert and RsAssert
 * helpers print one aligned PASS/FAIL line and add to their own probe's failure count.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AirFight
{
    // Self-test / screenshot driver.
    public partial class Capture : MonoBehaviour
    {
        /// <summary>
        /// Five steps, driven by _probeStep and, inside steps 3 and 4, by _probeSub. The steps are:
        /// start the match, park a debug cursor to the right, measure the turn until the aim error
        /// settles, force a recentre and measure it, then aim at a fixed offset and take shots 08
        /// and 09. _probeT is advanced once, at the bottom, on every call. A step that sets it to 0
        /// therefore sees one frame of time on its next call.
        /// </summary>
        void ProbeAim(GameManager gm)
        {
            // Fetched again on every call. It is null when there is no player, and steps 2 to 4
            // quit the application in that case instead of measuring.
            PlayerPilot pilot = gm.player != null ? gm.player.GetComponent<PlayerPilot>() : null;
            switch (_probeStep)
            {
                case 0:
                    // Waits until _t passes 1.5 s before the match starts. The pilot is then
                    // fetched again, because StartMatch may have replaced gm.player.
                    if (_t > 1.5f)
                    {
                        gm.StartMatch();
                        // No cursor offset means "aim dead ahead".
                        var p = gm.player != null ? gm.player.GetComponent<PlayerPilot>() : null;
                        // debugAim with a zero cursor holds the aim straight ahead while the
                        // aircraft settles for the 1 s that step 1 waits.
                        if (p != null) { p.debugAim = true; p.debugCursor = Vector2.zero; }
                        _probeStep = 1; _probeT = 0f;
                    }
                    break;
                case 1:
                    // Let it settle, then park the ring to the right.
                    if (pilot != null && _probeT > 1.0f)
                    {
                        pilot.debugAim = true;
                        // X +1 is screen-RIGHT. Park the ring right→bank right→
                        // nose right (coupling test).
                        pilot.debugCursor = new Vector2(1f, 0f);
                        Vector3 fd = gm.player.transform.forward;
                        // Heading in degrees from Atan2(x, z): 0 points along +Z and positive
                        // values turn toward +X. For example, forward (1, 0, 0) gives 90. The
                        // result lies between -180 and 180.
                        _probePrevAz = Mathf.Atan2(fd.x, fd.z) * Mathf.Rad2Deg;
                        Vector3 vd = gm.player.core.velocity.normalized;
                        // The same azimuth taken from the velocity, so the flight path can be
                        // tracked apart from where the nose points.
                        _probePrevAzVel = Mathf.Atan2(vd.x, vd.z) * Mathf.Rad2Deg;
                        _probeAzVelSum = 0f;
                        _probeHeadingStart = _probePrevAz;
                        _probeAzSum = 0f;
                        _probeBankStart = gm.player.core.BankAngle;
                        _probeT = 0f; _probeStep = 2;
                        // The logged offset is pilot.maxAimAngle, read at the moment the cursor is
                        // set to x = 1.
                        Debug.Log(string.Format("[AimProbe] start: bank {0:0.0}, ", _probeBankStart) +
                                  string.Format(
                                      "ring parked {0:0} deg right of the nose", pilot.maxAimAngle));
                    }
                    break;
                case 2:
                    {
                        if (pilot == null) { Application.Quit(); break; }
                        // Measure the turn: nose heading and flight path.
                        Vector3 fd = gm.player.transform.forward;
                        float az = Mathf.Atan2(fd.x, fd.z) * Mathf.Rad2Deg;
                        // DeltaAngle sums the shortest signed change per frame, so crossing ±180
                        // adds no jump. A move from 179 to -179 adds +2, not -358, which keeps
                        // _probeAzSum the total turn in degrees.
                        _probeAzSum += Mathf.DeltaAngle(_probePrevAz, az);
                        _probePrevAz = az;
                        // Track drift (velocity azimuth) for the directional check.
                        Vector3 vd2 = gm.player.core.velocity.normalized;
                        float vth = Mathf.Atan2(vd2.x, vd2.z) * Mathf.Rad2Deg;
                        _probeAzVelSum += Mathf.DeltaAngle(_probePrevAzVel, vth);
                        _probePrevAzVel = vth;
                        float err = pilot != null ? pilot.AimErrorDeg : 999f;
                        // Logs whenever the timer is in the first 20 ms of each half second. At
                        // about 60 fps that is roughly one line per 0.5 s. With longer frames a
                        // window can be skipped, and with shorter ones it can log twice.
                        if (pilot != null && _probeT > 0.2f
                            && _probeT % 0.5f < 0.02f)
                        {
                            Debug.Log(string.Format(
                                "[AimProbe]   t={0:0.00}s err {1,5:0.0} ", _probeT, err) +
                                string.Format("bank {0,6:0.0} ", gm.player.core.BankAngle) +
                                string.Format("want {0,6:0.0} bankErr {1,6:0.0} ",
                                    pilot.DbgWantBank, pilot.DbgBankErr) +
                                string.Format("az {0,6:0.0} elev {1,6:0.0} ",
                                    pilot.DbgRollErr, pilot.DbgEl) +
                                string.Format("cmd r{0,5:0.00} p{1,5:0.00} ",
                                    pilot.DbgRollCmd, pilot.DbgPitchCmd) +
                                string.Format("aoa {0,5:0.0} ", gm.player.core.aoaDeg) +
                                string.Format("hdg {0,6:0.0} vhdg {1,6:0.0} ",
                                    _probeAzSum, _probeAzVelSum) +
                                string.Format("skid {0,4:0.0} ",
                                    Vector3.Angle(gm.player.core.velocity,
                                        gm.player.transform.forward)) +
                                string.Format("{0,4:0} km/h", gm.player.SpeedKmh));
                        }
                        // Aim settling gets quantified at 08 (the aim-ring
                        // shot), so probe step lifetimes must not depend on it
                        // converging.
                        if (_probeConvT < 0f && err < 3f) _probeConvT = _probeT;
                        // Leaves the step 1 s after the error first drops below 3°, or after 8 s
                        // either way. For example, converging at t = 2.3 s ends the step once t >
                        // 3.3 s.
                        if (pilot != null
                            && ((_probeConvT >= 0f && _probeT > _probeConvT + 1.0f)
                                || _probeT > 8f))   // the bank axis settles slow
                        {
                            // Bank is sampled again here only for the summary line. Step 3 records
                            // its own baseline.
                            _probeBankStart = gm.player.core.BankAngle;
                            Debug.Log(
                                string.Format("[AimProbe] converge: err {0:0.00} deg after {1:0.00}s, ",
                                    err, _probeConvT) +
                                string.Format("heading {0:0.0} deg nose / ", _probeAzSum) +
                                string.Format("{0:0.0} deg path (right +), bank {1:0.0}, {2:0} km/h",
                                    _probeAzVelSum, _probeBankStart, gm.player.SpeedKmh));
                            // Step 3 opens with sub-step 0.
                            _probeT = 0f; _probeStep = 3;
                        }
                    }
                    break;
                case 3:
                    // Straight flight, ring still parked off to the side. The
                    // recentring behaviour is visible as the ring bending back to
                    // the nose and the bank easing off.
                    if (pilot == null) { Application.Quit(); break; }
                    // Sub-step 0 hands aiming from the debug cursor to ParkAim, with recentring
                    // turned off, and waits 0.05 s.
                    if (_probeSub == 0)
                    {
                        pilot.debugAim = false;
                        pilot.debugForceRecentre = false;
                        pilot.ParkAim(new Vector2(1f, 0f));  // ring right → bank + turn right
                        _probeT = 0f; _probeSub = 1;
                    }
                    else if (_probeSub == 1 && _probeT > 0.05f)
                    {
                        // Now ask for the recentre and watch it work.
                        pilot.debugForceRecentre = true;
                        // Baseline for the recentre: the starting error, the bank, and a zeroed
                        // heading sum. _probeRecentreT = -1 means the error has not yet gone under
                        // 1°.
                        _probeRecentreStart = pilot.AimErrorDeg;
                        _probeBankBefore = gm.player.core.BankAngle;
                        _probeAzSum = 0f; _probeRecentreT = -1f;
                        Vector3 rd = gm.player.transform.forward;
                        _probePrevAz = Mathf.Atan2(rd.x, rd.z) * Mathf.Rad2Deg;
                        Debug.Log(string.Format("[AimProbe] recentre: ring {0:0.0} deg off the nose, ",
                            _probeRecentreStart) +
                            string.Format("rate {0:0} deg/s, bank {1:0.0}",
                                pilot.recentreRate, _probeBankBefore));
                        _probeSub = 2; _probeT = 0f;
                    }
                    // Sub-step 1 sets _probeSub to 2 in the same call, so this block also runs on
                    // that frame with _probeT = 0.
                    if (_probeSub == 2)
                    {
                        Vector3 fd = gm.player.transform.forward;
                        float az = Mathf.Atan2(fd.x, fd.z) * Mathf.Rad2Deg;
                        _probeAzSum += Mathf.DeltaAngle(_probePrevAz, az);
                        _probePrevAz = az;
                        float err = pilot.AimErrorDeg;
                        // Records only the first time the error goes under 1°. If that never
                        // happens, the summary reports -1.
                        if (_probeRecentreT < 0f && err < 1f) _probeRecentreT = _probeT;
                        // After the first second, logs during the first 20 ms of each second.
                        if (_probeT > 1.0f && _probeT % 1.0f < 0.02f)
                        {
                            Debug.Log(string.Format("[AimProbe]   recentre t={0:0.00}s err {1,5:0.0} ",
                                _probeT, err) +
                                string.Format("bank {0,6:0.0} ", gm.player.core.BankAngle) +
                                string.Format("want {0,6:0.0} bankErr {1,6:0.0} ",
                                    pilot.DbgWantBank, pilot.DbgBankErr) +
                                string.Format("az {0,6:0.0} elev {1,6:0.0} cmd r{2,5:0.00}",
                                    pilot.DbgRollErr, pilot.DbgEl, pilot.DbgRollCmd));
                        }
                        // After 4 s, logs the time to recentre, the bank before and now, and the
                        // heading drift accumulated since the recentre began.
                        if (_probeT > 4f)
                        {
                            Debug.Log("[AimProbe] recentre: ring back on the nose after " +
                                string.Format("{0:0.00}s, bank {1:0.0} -> ",
                                    _probeRecentreT, _probeBankBefore) +
                                string.Format("{0:0.0} (target ~0), ", gm.player.core.BankAngle) +
                                string.Format("heading drift {0:0.0} deg (target ~0), err {1:0.0}",
                                    _probeAzSum, err));
                            // Resets the sub-step so step 4 starts at its own sub-step 0.
                            _probeT = 0f; _probeSub = 0; _probeStep = 4;
                        }
                    }
                    break;
                case 4:
                    // 08: a genuine target offset at 0.75,0.55, from level.
                    if (pilot == null) { Application.Quit(); break; }
                    // Sub-step 0 turns recentring off and puts the debug cursor at (0.75, 0.55).
                    if (_probeSub == 0)
                    {
                        pilot.debugForceRecentre = false;
                        pilot.debugAim = true;
                        pilot.debugCursor = new Vector2(0.75f, 0.55f);
                        _probeT = 0f; _probeSub = 1;
                    }
                    else
                    {
                        // Shot 08 is taken 0.12 s after the cursor moves, while the aim error is
                        // still large.
                        if (_probeSub == 1 && _probeT > 0.12f)
                        {
                            Shot("08_aimring");
                            // -1 means the aim has not yet come within 3°.
                            _probeLockT = -1f;
                            _probeSub = 2;
                            Debug.Log(string.Format("[AimProbe] shot 08: err {0:0.0} deg, ", pilot.AimErrorDeg) +
                                      "ring should be clear of the reticle");
                        }
                        // Runs in the same call as the shot, and on every later call until shot
                        // 09.
                        if (_probeSub == 2)
                        {
                            if (_probeT % 1.0f < 0.02f)
                                Debug.Log(string.Format("[AimProbe]   shotwait t={0:0.0} err {1:0.0} ",
                                        _probeT, pilot.AimErrorDeg) +
                                    string.Format("az {0:0.0} elev {1:0.0} ", pilot.DbgRollErr, pilot.DbgEl) +
                                    string.Format("bank {0:0.0} ", gm.player.core.BankAngle) +
                                    string.Format("p{0:0.00} r{1:0.00} ", pilot.DbgPitchCmd, pilot.DbgRollCmd) +
                                    string.Format("aoa {0:0.0} {1:0}", gm.player.core.aoaDeg, gm.player.SpeedKmh));
                            // Stores the first time the error drops under 3°.
                            if (_probeLockT < 0f && pilot.AimErrorDeg < 3f) _probeLockT = _probeT;
                            // Shot 09 comes 0.4 s after that lock, or at 12 s if the lock never
                            // happens. For example, a lock at t = 2.0 s fires the shot once t >
                            // 2.4 s.
                            if ((_probeLockT > 0f && _probeT > _probeLockT + 0.4f)
                                || _probeT > 12f)
                            {
                                Shot("09_aimlock");
                                _probeSub = 3; _probeT = 0f;
                                Debug.Log(string.Format("[AimProbe] shot 09: err {0:0.00} deg, ", pilot.AimErrorDeg) +
                                          "ring and reticle coincide and the ring is green");
                            }
                        }
                        // The 0.6 s pause after shot 09 comes before the quit.
                        if (_probeSub == 3 && _probeT > 0.6f)
                        {
                            Debug.Log("[AimProbe] done"); Application.Quit();
                        }
                    }
                    break;
            }
            // Unscaled time keeps these waits in real seconds whatever Time.timeScale is,
            // including the 3x that the gun probe sets.
            _probeT += Time.unscaledDeltaTime;
        }

        // ---- Gun probe ----------------------------------------------------
        // An AI shooter in a stern chase against a target held on a straight
        // course; counts the shots, hits and self-hits the Bullets system
        // reports. Each step times out after 60 s.
        void ProbeGun(GameManager gm)
        {
            // With Time.timeScale at 3 and _gpT counting unscaled time, the 22 s measuring window
            // covers about 66 s of game time.
            if (gm == null) return;
            _gpT += Time.unscaledDeltaTime;
            // The entry line for a step is written only once, on the first call after _gpStep
            // changes.
            if (_gpLogStep != _gpStep)
            {
                _gpLogStep = _gpStep;
                GpLog(string.Format("[GunProbe] enter step {0} at t={1:0.0}s", _gpStep, _gpT));
            }
            // Any step still running after 60 s reports one failed assertion and finishes at once.
            // Step 99 has no case and is excluded from this check, so it stays idle.
            if (_gpStep < 99 && _gpT > 60f)
            {
                string timeout = string.Format("[GunProbe] TIMEOUT in step {0} after {1:0.0}s", _gpStep, _gpT);
                GpLog(timeout);
                Debug.Log(timeout);
                Debug.Log("[GunProbe] RESULT: 1 failed assertion(s)");
                _gpStep = 99;
                FinishProbe();
                return;
            }
            switch (_gpStep)
            {
                case 0:
                    // The first call only starts the match. The setup below runs on a later call,
                    // once the state is Playing.
                    if (gm.state != MatchState.Playing)
                    {
                        gm.StartMatch();
                        GpLog("[GunProbe] StartMatch called");
                        break;
                    }
                    // Removes the player, sets both ticket counts to 999999 and disables the
                    // GameManager component, so Unity stops calling its update methods while the
                    // probe flies the aircraft itself.
                    if (gm.player != null) Destroy(gm.player.gameObject);
                    gm.player = null;
                    gm.tickets[0] = 999999;
                    gm.tickets[1] = 999999;
                    gm.enabled = false;
                    Time.timeScale = 3f;
                    Debug.Log("[GunProbe] started (no window, no graphics, no screenshots)");
                    GpLog("[GunProbe] case0 done, ->case1");
                    _gpStep = 1; _gpT = 0f;
                    break;

                case 1:
                    // Both aircraft face +Z at 1200 m altitude, with the shooter 600 m behind the
                    // target on the Z axis, as the log line below states.
                    _gpTarget = SpawnProbeAircraft(gm.bf109Prefab, "Target", new Vector3(0f, 1200f, 0f),
                                                   Quaternion.LookRotation(Vector3.forward), 150f, 1);
                    _gpTarget.name = "Gun_Target";
                    // With no pilot, the target's course comes only from the velocity that step 2
                    // writes.
                    _gpTarget.pilot = null;
                    _gpShooter = SpawnProbeAircraft(gm.p40Prefab, "Shooter", new Vector3(0f, 1200f, -600f),
                                                    Quaternion.LookRotation(Vector3.forward), 165f, 0);
                    _gpShooter.name = "Gun_Shooter";
                    AIPilot ai = _gpShooter.gameObject.AddComponent<AIPilot>();
                    ai.skill = 0.9f;
                    ai.fireRange = 1100f;
                    ai.target = _gpTarget;
                    _gpShooter.pilot = ai;
                    // A PlayerPilot on the shooter prefab, if one is present, is disabled, leaving
                    // the AIPilot assigned above as its pilot.
                    PlayerPilot pp = _gpShooter.GetComponent<PlayerPilot>();
                    if (pp != null) pp.enabled = false;
                    Debug.Log("[GunProbe] target 600 m ahead, AI skill 0.9, stern chase");
                    GpLog("[GunProbe] spawned target+shooter, ->case2");
                    // The counters are cleared just before the chase begins, so the result only
                    // counts shots fired in step 2.
                    CountGunStats = true;
                    DebugHits = 0;
                    DebugShots = 0;
                    DebugFriendly = 0;
                    _gpStep = 2; _gpT = 0f;
                    break;

                case 2:
                    // Only the two probe aircraft stay in the sky.
                    foreach (Aircraft other in FindObjectsOfType<Aircraft>())
                        if (other != null && !other.name.StartsWith("Gun_"))
                            Destroy(other.gameObject);
                    // The target's velocity is overwritten with 150 along +Z on every call while
                    // it is alive, which holds it on a straight, level course.
                    if (_gpTarget != null && _gpTarget.alive)
                        _gpTarget.core.velocity = new Vector3(0f, 0f, 150f);
                    // True on the first frame after each 4 s boundary. For example, with a 0.02 s
                    // frame, t = 8.01 gives Repeat = 0.01 < 0.02.
                    if (Mathf.Repeat(_gpT, 4f) < Time.unscaledDeltaTime
                        && _gpShooter != null && _gpTarget != null)
                    {
                        Debug.Log(string.Format("[GunProbe] t={0:0.0}  dist {1:0} m  ", _gpT,
                                      Vector3.Distance(_gpShooter.transform.position,
                                                       _gpTarget.transform.position)) +
                                  string.Format("shooter y {0:0} v {1:0}  ",
                                      _gpShooter.transform.position.y, _gpShooter.core.velocity.magnitude) +
                                  string.Format("target y {0:0} v {1:0}",
                                      _gpTarget.transform.position.y, _gpTarget.core.velocity.magnitude));
                    }
                    if (_gpT > 22f)
                    {
                        // A run with no shots gives a rate of 0 rather than a division by zero.
                        float rate = DebugShots > 0 ? (float)DebugHits / DebugShots : 0f;
                        float dist = _gpShooter != null && _gpTarget != null
                            ? Vector3.Distance(_gpShooter.transform.position, _gpTarget.transform.position)
                            : -1f;
                        Debug.Log(string.Format("[GunProbe] shots {0}  hits {1}  friendly {2}  ",
                                      DebugShots, DebugHits, DebugFriendly) +
                                  string.Format("hitRate {0:0.0}%  dist {1:0} m  (target alive {2})",
                                      rate * 100f, dist, _gpTarget != null && _gpTarget.alive));
                        // Every condition must hold. For example, 20 shots and 3 hits give a rate
                        // of 0.15, which passes if the target is null or dead and no self-hits
                        // were counted.
                        bool pass = DebugShots >= 12 && DebugHits >= 2 && rate > 0.1f
                                    && (_gpTarget == null || !_gpTarget.alive)
                                    && DebugFriendly == 0;
                        Debug.Log("[GunProbe] " + (pass ? "PASS" : "FAIL") +
                                  "  (needs >=12 shots, >=2 hits, >=10% rate, target destroyed, 0 self-hits)");
                        Debug.Log(string.Format("[GunProbe] RESULT: {0} failed assertion(s)", pass ? 0 : 1));
                        _gpStep = 99;
                        // _gpStep = 99 keeps the switch idle until FinishProbe is invoked 0.5 s
                        // later.
                        Invoke("FinishProbe", 0.5f);
                    }
                    break;
            }
        }

        void FxAssert(string label, bool ok, string detail)
        {
            // The label is padded to 38 characters so the PASS/FAIL column lines up. Failures add
            // to _fxFails, which the RESULT lines print.
            Debug.Log("[FxProbe] " + label.PadRight(38) + (ok ? "PASS" : "FAIL") +
                      "   " + detail);
            if (!ok) _fxFails++;
        }

        // Mean absolute difference between horizontally adjacent texels: large
        // for noise, near zero for a smooth vignette.
        static float Roughness(Texture2D t)
        {
            // GetPixels32 requires a readable texture, so a null or unreadable texture scores 0.
            if (t == null || !t.isReadable) return 0f;
            // The width serves as both the row stride and the height, so the texture is read as
            // square.
            int n = t.width;
            Color32[] px = t.GetPixels32();
            double sum = 0;
            int count = 0;
            // Skips a 1/8 border and stops one short on each axis, so x + 1 and y + 1 stay in
            // range. With n = 128, x and y run from 16 to 110: 95 × 95 texels, giving 18050
            // samples.
            for (int y = n / 8; y < n - n / 8 - 1; y++)
                for (int x = n / 8; x < n - n / 8 - 1; x++)
                {
                    // Each texel is compared with its right neighbour here and with the texel
                    // below on the next line. Both alpha gaps are scaled to 0..1, so the mean also
                    // lies in 0..1.
                    sum += Mathf.Abs(px[y * n + x].a - px[y * n + x + 1].a) / 255.0;
                    sum += Mathf.Abs(px[y * n + x].a - px[(y + 1) * n + x].a) / 255.0;
                    count += 2;
                }
            return count > 0 ? (float)(sum / count) : 0f;
        }

        /// <summary>
        /// Step 0 checks the procedural textures, the smoke material and the shaders, then sets off
        /// an explosion. Step 1 counts the objects the explosion spawned and fires test bullets, a
        /// flash and sparks. Step 2 checks the batched vertex counts. Each check goes through
        /// FxAssert.
        /// </summary>
        void ProbeFx(GameManager gm)
        {
            if (gm == null) return;
            _fxT += Time.unscaledDeltaTime;
            switch (_fxStep)
            {
                case 0:
                    // Procedural-texture assertions.
                    if (gm.state != MatchState.Playing) { gm.StartMatch(); break; }
                    if (gm.player != null) Destroy(gm.player.gameObject);
                    gm.player = null;
                    gm.enabled = false;
                    Time.timeScale = 1f;

                    Texture2D smoke = Fx.SmokePuff, soft = Fx.SoftCircle,
                              star = Fx.Star, ring = Fx.ShockRing,
                              spark = Fx.Spark;

                    // The smoke is FRACTAL NOISE, not a smooth vignette. Measured as
                    // horizontal variation: a noisy puff is rough, a radial gradient
                    // is not, whatever you look at.
                    float rn = Roughness(smoke), rs = Roughness(soft);
                    // The smoke must be more than 1.6 times as rough as the smooth circle. For
                    // example, 0.050 against 0.020 passes because 0.050 > 0.032.
                    FxAssert("smoke texture is fractal noise", rn > rs * 1.6f,
                              string.Format("roughness {0:0.0000} vs smooth gradient {1:0.0000}", rn, rs));

                    // The core is sampled at (64, 64) and a spike at (112, 64) on the same row.
                    // The corner sample at (6, 6) must be nearly transparent, so the bright area
                    // cannot simply fill the texture.
                    bool starCore = star != null && star.GetPixel(64, 64).a > 0.8f;
                    bool starSpike = star != null && star.GetPixel(112, 64).a > 0.15f
                                     && star.GetPixel(6, 6).a < 0.05f;
                    FxAssert("flash star has a hot core", starCore, "centre alpha > 0.8");
                    FxAssert("flash star has spikes", starSpike,
                             string.Format("side ray {0:0.00}, corner {1:0.00}",
                                           star.GetPixel(112, 64).a, star.GetPixel(6, 6).a));

                    // The shockwave is a RING: bright close to the rim, empty in
                    // the middle.
                    float rim = ring != null ? ring.GetPixel(230, 128).a : 0f;
                    float mid = ring != null ? ring.GetPixel(128, 128).a : 1f;
                    FxAssert("shockwave is a ring, not a disc", rim > 0.5f && mid < 0.15f,
                             string.Format("ring {0:0.00}, centre {1:0.00}", rim, mid));

                    // The spark is tapered: brightest along its axis, faint at the tips.
                    float axis = spark != null ? spark.GetPixel(32, 8).a : 0f;
                    float tips = spark != null ? spark.GetPixel(32, 0).a : 1f;
                    FxAssert("spark is a tapered streak", axis > 0.5f && tips < 0.2f,
                             string.Format("axis {0:0.00}, edge {1:0.00}", axis, tips));

                    // And the smoke material is actually textured.
                    FxAssert("smoke material uses the noise map",
                             Fx.Smoke != null && Fx.Smoke.mainTexture == smoke,
                             "Fx.Smoke -> SmokePuff");

                    // Shader.Find returns null when a shader cannot be found, so this checks that
                    // both effect shaders are available at run time.
                    FxAssert("effect shaders resolve",
                             Shader.Find("AirFight/Additive") != null &&
                             Shader.Find("AirFight/Smoke") != null,
                             "AirFight/Additive + AirFight/Smoke found");

                    // Spawn a detonation and count what actually came out:
                    // particle systems, lights and shockwaves.
                    _fxPsBefore = FindObjectsOfType<ParticleSystem>().Length;
                    _fxLightBefore = FindObjectsOfType<Light>().Length;
                    _fxShockBefore = FindObjectsOfType<Shockwave>().Length;
                    Fx.Explosion(new Vector3(0, 2000, 0), 1.5f);
                    _fxStep = 1; _fxT = 0f;
                    break;

                case 1:
                    // Waits 0.12 s of real time so the explosion has time to create its objects.
                    if (_fxT < 0.12f) break;
                    int added = FindObjectsOfType<ParticleSystem>().Length - _fxPsBefore;
                    int lights = FindObjectsOfType<Light>().Length - _fxLightBefore;
                    int shocks = FindObjectsOfType<Shockwave>().Length - _fxShockBefore;
                    FxAssert("detonation spawns all layers", added >= 4,
                             string.Format("{0} particle systems (core/fire/plume/sparks)", added));
                    FxAssert("detonation flashes a light", lights >= 1,
                             string.Format("{0} point light(s)", lights));
                    FxAssert("detonation expands a shock ring", shocks >= 1,
                             string.Format("{0} shockwave(s)", shocks));

                    // Batched flight bullets: 4 rounds, a muzzle flash and a
                    // burst of sparks.
                    if (Bullets.I == null)
                    {
                        // Without the bullet system, step 0's checks still count. This adds one
                        // failure and ends the run.
                        FxAssert("bullets system present", false, "Bullets.I is null");
                        Debug.Log("[FxProbe] RESULT: " + _fxFails + " failed assertion(s)");
                        _fxStep = 99; Invoke("FinishProbe", 0.5f);
                        break;
                    }
                    Vector3 fxOrigin = new Vector3(0, 2000, 0);
                    // Four rounds, spaced 1 unit apart along X, all moving straight up at 800.
                    for (int i = 0; i < 4; i++)
                        Bullets.I.Spawn(fxOrigin + Vector3.right * i,
                                        Vector3.up * 800f, 1f, 0, new Color(1f, 0.85f, 0.5f),
                                        AmmoConfig.Load(AmmoType.AP), null, true);
                    Bullets.I.SpawnFlash(fxOrigin + Vector3.forward * 40f, Vector3.forward, 3f,
                                         new Color(1f, 0.86f, 0.52f), 0.6f);
                    Bullets.I.AddSparks(fxOrigin + Vector3.right * 20f, Vector3.up, 10,
                                        Color.white, 30f, 1f);
                    _fxStep = 2; _fxT = 0f;
                    break;

                case 2:
                    // Waits 0.05 s so the spawned rounds, flash and sparks are counted.
                    if (_fxT < 0.05f) break;
                    int nb = Bullets.I.ActiveBulletCount;
                    int nt = Bullets.I.TracerVertexCount;
                    int ns = Bullets.I.ActiveSparkCount;
                    int nsv = Bullets.I.SparkVertexCount;
                    // 4 rounds at 8 vertices each, one core quad plus one halo quad, gives 32. The
                    // tracer vertex count also includes the muzzle flash.
                    FxAssert("tracers are two-layer ribbons", nb == 4 && nt >= 32,
                             string.Format("{0} rounds, {1} verts (4 core+halo quads = 32)", nb, nt));
                    // The flash must add at least 8 vertices, giving 40 or more in total.
                    FxAssert("muzzle flash is a cone + halo", nt >= 40,
                             string.Format("{0} verts including flash (needs +8)", nt));
                    // Exactly 10 sparks at 4 vertices each gives 40.
                    FxAssert("impact sparks are batched", ns == 10 && nsv == 40,
                             string.Format("{0} sparks, {1} verts", ns, nsv));
                    Debug.Log("[FxProbe] RESULT: " + _fxFails + " failed assertion(s)");
                    // Step 99 has no case, so the probe stays idle until FinishProbe runs.
                    _fxStep = 99;
                    Invoke("FinishProbe", 0.5f);
                    break;
            }
        }

        // ---- Screen / window probe ----------------------------------------

        void ScAssert(string label, bool ok, string detail)
        {
            // The label is padded to 40 characters for alignment. Failures add to _scFails.
            Debug.Log("[ScreenProbe] " + label.PadRight(40) + (ok ? "PASS" : "FAIL") +
                      "   " + detail);
            if (!ok) _scFails++;
        }

        void ProbeScreen(GameManager gm)
        {
            // Each step's request is checked on that call, while whether the display followed is
            // checked in the next step.
            if (gm == null) return;
            _scT += Time.unscaledDeltaTime;
            // FullScreenMode changes are dispatched asynchronously on Windows
            // (DisplayChangeDispatcher), so the probe waits for the transition
            // to land rather than asserting one frame after the request.
            if (_scT < 0.35f) return;
            // Resetting the timer after every step means each request has at least 0.35 s to take
            // effect before the next step checks it.
            _scT = 0f;
            switch (_scStep)
            {
                case 0:
                    gm.enabled = false;
                    Time.timeScale = 1f;
                    // The desktop resolution, read once here, is the reference for the size checks
                    // in later steps.
                    _scNativeW = UnityEngine.Display.main.systemWidth;
                    _scNativeH = UnityEngine.Display.main.systemHeight;
                    // Capture.cs bypasses Boot, so this run starts windowed.
                    ScAssert("launch state is windowed (capture harness)",
                             GameSettings.DetectScreenMode() == ScreenMode.Windowed,
                             string.Format("{0}, {1}x{2}, ", Screen.fullScreenMode,
                                           Screen.width, Screen.height) +
                             string.Format("desktop {0}x{1}", _scNativeW, _scNativeH));
                    // The cycle repeats with period 3, so it is checked without
                    // calling SetScreenMode (command-line runs are already
                    // windowed; the actual display calls are tested on their own
                    // below, where every request is observable back).
                    ScreenMode c0 = ScreenMode.Windowed;
                    // Each result is stored in GameSettings.screenMode before the next call, so
                    // the three calls with +1 walk the cycle one step at a time. A call with -1
                    // from Windowed is expected to give Exclusive.
                    GameSettings.screenMode = c0;
                    ScreenMode n1 = GameSettings.NextScreenMode(1);
                    GameSettings.screenMode = n1;
                    ScreenMode n2 = GameSettings.NextScreenMode(1);
                    GameSettings.screenMode = n2;
                    ScreenMode n3 = GameSettings.NextScreenMode(1);
                    bool cycleFwd = n1 == ScreenMode.Borderless && n2 == ScreenMode.Exclusive &&
                                    n3 == ScreenMode.Windowed;
                    GameSettings.screenMode = c0;
                    ScreenMode nb = GameSettings.NextScreenMode(-1);
                    bool cycleBack = nb == ScreenMode.Exclusive;
                    ScAssert("right cycles windowed>borderless>exclusive>windowed", cycleFwd,
                             string.Format("{0} -> {1} -> {2} -> {3}", c0, n1, n2, n3));
                    ScAssert("left cycles backwards", cycleBack,
                             string.Format("{0} -> {1}", c0, nb));
                    // Restores the mode from detection after the cycle test changed it.
                    GameSettings.screenMode = GameSettings.DetectScreenMode();
                    _scStep = 1;
                    break;

                case 1:
                    // lastFullScreenMode, lastWidth and lastHeight are read back from GameSettings
                    // after the call to check what it asked the display for.
                    GameSettings.SetScreenMode(ScreenMode.Borderless);
                    ScAssert("borderless: request is native + FullScreenWindow",
                             GameSettings.lastFullScreenMode == FullScreenMode.FullScreenWindow &&
                             GameSettings.lastWidth == _scNativeW,
                             string.Format("asked {0}x{1} ", GameSettings.lastWidth, GameSettings.lastHeight) +
                             string.Format("{0}", GameSettings.lastFullScreenMode));
                    _scStep = 2; break;

                case 2:
                    // Allows 10% below the native width. For example, with a 1920-wide desktop,
                    // any width from 1728 up passes.
                    bool bOk = Screen.fullScreenMode == FullScreenMode.FullScreenWindow &&
                               Screen.width >= _scNativeW * 0.9f;
                    ScAssert("borderless: display follows", bOk,
                             string.Format("now {0}, {1}x{2}", Screen.fullScreenMode,
                                           Screen.width, Screen.height));
                    // The stored preference must equal the mode's integer value. The -1 default
                    // shows up when the key is absent.
                    ScAssert("borderless: remembered",
                             UnityEngine.PlayerPrefs.GetInt("af.screen", -1) ==
                             (int)ScreenMode.Borderless,
                             string.Format("af.screen = {0}",
                                           UnityEngine.PlayerPrefs.GetInt("af.screen", -1)));
                    _scStep = 3; break;

                case 3:
                    GameSettings.SetScreenMode(ScreenMode.Exclusive);
                    ScAssert("exclusive: request is native + ExclusiveFullScreen",
                             GameSettings.lastFullScreenMode == FullScreenMode.ExclusiveFullScreen &&
                             GameSettings.lastWidth == _scNativeW,
                             string.Format("asked {0}x{1} ", GameSettings.lastWidth, GameSettings.lastHeight) +
                             string.Format("{0}", GameSettings.lastFullScreenMode));
                    _scStep = 4; break;

                case 4:
                    ScAssert("exclusive: display follows",
                             Screen.fullScreenMode == FullScreenMode.ExclusiveFullScreen,
                             string.Format("now {0}, {1}x{2}", Screen.fullScreenMode,
                                           Screen.width, Screen.height));
                    _scStep = 5; break;

                case 5:
                    GameSettings.SetScreenMode(ScreenMode.Windowed);
                    // The check only requires a width below native and at least 960. The 78% in
                    // the label is not itself checked.
                    ScAssert("windowed: request is a 78% box",
                             GameSettings.lastFullScreenMode == FullScreenMode.Windowed &&
                             GameSettings.lastWidth < _scNativeW && GameSettings.lastWidth >= 960,
                             string.Format("asked {0}x{1} ", GameSettings.lastWidth, GameSettings.lastHeight) +
                             string.Format("{0}", GameSettings.lastFullScreenMode));
                    _scStep = 6; break;

                case 6:
                    // Unlike the borderless check, the width here must exactly match the requested
                    // width.
                    bool wOk = Screen.fullScreenMode == FullScreenMode.Windowed &&
                               Screen.width == GameSettings.lastWidth;
                    ScAssert("windowed: display follows", wOk,
                             string.Format("now {0}, {1}x{2} ", Screen.fullScreenMode,
                                           Screen.width, Screen.height) +
                             string.Format("(asked {0}x{1})", GameSettings.lastWidth, GameSettings.lastHeight));
                    // Persistence across a "relaunch": the next Load must come
                    // from the preference, not a fresh detection.
                    GameSettings.screenMode = ScreenMode.Exclusive;
                    // Save stores Exclusive, the in-memory value is then changed, and Load must
                    // bring Exclusive back and set screenModeChosen.
                    GameSettings.Save();
                    GameSettings.screenMode = ScreenMode.Windowed;
                    GameSettings.Load();
                    ScAssert("mode is persisted across a reload",
                             GameSettings.screenMode == ScreenMode.Exclusive &&
                             GameSettings.screenModeChosen,
                             string.Format("reloaded as {0}", GameSettings.screenMode));
                    // Leave the window where it started.
                    GameSettings.SetScreenMode(ScreenMode.Windowed);
                    // Removes the stored preference and clears screenModeChosen, so later launches
                    // detect the mode again.
                    UnityEngine.PlayerPrefs.DeleteKey("af.screen");
                    UnityEngine.PlayerPrefs.Save();
                    GameSettings.screenModeChosen = false;
                    GameSettings.screenMode = GameSettings.DetectScreenMode();
                    // The last display request is the native size in FullScreenWindow, made
                    // directly through Screen.SetResolution.
                    Screen.SetResolution(_scNativeW, _scNativeH, FullScreenMode.FullScreenWindow);
                    Debug.Log("[ScreenProbe] RESULT: " + _scFails + " failed assertion(s)");
                    _scStep = 99;
                    // _scStep = 99 has no case, and FinishProbe is invoked 0.8 s after the RESULT
                    // line.
                    Invoke("FinishProbe", 0.8f);
                    break;
            }
        }

        void RsAssert(string label, bool ok, string detail)
        {
            // Pads the label to 52 characters for alignment and adds each failure to _rsFails.
            Debug.Log("[RespawnProbe] " + label.PadRight(52) + (ok ? "PASS" : "FAIL") +
                      "   " + detail);
            if (!ok) _rsFails++;
        }
    }
}
