using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// Default pilot: aim-reticle control. The mouse aims a reticle on screen; each physics
    /// step the pilot solves pitch and yaw toward that direction and rolls to a bank that
    /// follows the horizontal aim error.
    ///
    /// Q/E rudder and A/D aileron stay as the manual path. Holding an aileron key hands roll
    /// to the commanded stick; letting go fades the roll assist back in over keyFade seconds.
    ///
    /// Slew: mouse delta along the CAMERA's screen axes, angle = gain * fov / screen size,
    /// a fixed rate for a given hand motion at ANY fov.
    ///
    /// Recentring: with no input the aim drifts back to the nose after
    /// recentreDelay seconds.
    /// </summary>
    public class PlayerPilot : MonoBehaviour, IPilot
    {
        /// <summary>
        /// Cursor components run -1..1 and scale by maxAimAngle in CursorToDir and ClampAim, so
        /// this is also the furthest the aim may sit from the nose.
        /// </summary>
        [Header("Aim ring")]
        public float mouseSensitivity = 1.8f;
        public float maxAimAngle = 25f;     // off-boresight cap
        public bool useMouseAim = true;

        [Header("Recentre")]
        public float recentreDelay = 2.5f;
        public float recentreRate = 3.5f;

        [Header("Pursuit")]
        public float pursueGain = 14f;
        public float turnRateMax = 48f;     // clamp
        public float turnRateMin = 14f;     // floor
        public float capLoadG = 11.5f;
        public float taperDeg = 2.5f;
        public float levelDeg = 0.8f;

        [Header("Bank (cosmetic)")]
        public float bankPerAz = 14f;       // deg of wanted bank per deg of HORIZONTAL aim error
        public float maxBankDeg = 60f;
        public float rollGain = 0.06f;      // roll cmd per deg of bank error
        public float rollDamp = 0.03f;      // roll cmd per deg/s of bank rate
        public float rollDeadband = 1f;     // deg; settle

        [Header("Instructor")]
        public float aoaSoftLimit = 15f;   // hand nose authority back past this
        public float throttleRate = 0.55f; // fraction/sec via W/S

        [Header("Manual keys (Q/E rudder, A/D aileron)")]
        public float keyFade = 0.55f;
        public float stallHold = 0.8f;
        public float Throttle => _throttle;
        /// <summary>
        /// Clamped so a value from outside can never leave the throttle outside 0..1.
        /// </summary>
        public void SetInitialThrottle(float v) { _throttle = Mathf.Clamp01(v); }
        float _throttle = 0.8f;
        float _instrScale = 1f;

        public float debugThrottle = -1f;
        [System.NonSerialized] public float debugPitch = float.NaN;

        [Header("Debug (used by the -aimprobe / -stallprobe harness)")]
        public bool debugAim;
        public Vector2 debugCursor;
        public bool debugForceRecentre;
        public bool debugManual;
        public Vector2 debugManualKeys;
        [System.NonSerialized] public bool debugBrake = false;
        [System.NonSerialized] public sbyte debugGear = 0;       // 0 leave, +1 down, -1 up

        // Probe instrumentation
        public float DbgRollCmd;
        public float DbgPitchCmd;
        public float DbgYawCmd;
        public float DbgBankErr;
        public float DbgWantBank;
        public float DbgEl;
        public float DbgRollErr;
        public float DbgRate;

        bool _flapsDown;

        // Aim state
        Vector3 _aimDir;
        bool _aimReady;
        float _idle;
        float _sensFlash;
        bool _sensDirty;
        public float SensFlash => _sensFlash;

        Vector3 Nose => _ac != null ? _ac.core.Forward : transform.forward;
        public Vector3 AimDir => _aimReady ? _aimDir : Nose;
        public float AimErrorDeg => Vector3.Angle(Nose, AimDir);
        /// <summary>
        /// Same gate as RecentreIfIdle, so this reports exactly when the recentre slew runs.
        /// </summary>
        public bool Recentring => GameSettings.autoRecentre && _idle > recentreDelay;

        Aircraft _ac;
        float _wantBankSm, _lastBank, _bankRate;
        bool _bankSeeded;      // first frame seeds the last bank to the live bank
        float _stallHold;
        // The manual stick position. Q/E and A/D set rudder and aileron directly while
        // held, and relax rather than snap on release -- the stick spring.
        Vector2 _manual;
        float _manualFade;
        float _wheelBoostTimer;

        void Awake() { _ac = GetComponent<Aircraft>(); }

        DamageMode CurrentMode()
        {
            var gm = GameManager.I;
            return gm != null ? gm.damageMode : DamageMode.Arcade;
        }

        void ReadDiscreteKeys()
        {
            var gm = GameManager.I;
            if (gm != null && (gm.InputLocked || gm.state != MatchState.Playing)) return;
            if (Input.GetKeyDown(KeyCode.G)) ToggleGear();
            if (Input.GetKeyDown(KeyCode.F)) ToggleFlaps();
            if (Input.GetKeyDown(KeyCode.V) && gm != null && !gm.modernMode && ChaseCamera.I != null) ChaseCamera.I.CycleMode();
            if (gm != null && gm.modernMode && gm.player != null)
            {
                var ms = gm.player.GetComponent<MissileSystem>();
                var cm = gm.player.GetComponent<Countermeasures>();
                if (Input.GetMouseButtonDown(2) && ms != null) ms.lockedTarget = ms.FindLockCandidate();
                if (Input.GetKeyDown(KeyCode.V) && ms != null) ms.Cycle();
                if (Input.GetKeyDown(KeyCode.R) && ms != null) ms.Launch(out _);
                if (Input.GetKeyDown(KeyCode.Z) && cm != null) cm.ReleaseFlare();
                if (Input.GetKeyDown(KeyCode.X) && cm != null) cm.ReleaseChaff();
                if (Input.GetKeyDown(KeyCode.B))
                {
                    var pod = gm.player.GetComponent<GunPod>();
                    if (pod != null) pod.Toggle();
                }
            }
        }

        Vector3 CursorToDir(Vector2 c)
        {
            var nose = Nose;
            // Yaws about world up and pitches about the aircraft's right axis. Example: c = (1, 0)
            // with maxAimAngle 25 gives the nose turned 25° about world up.
            return (Quaternion.AngleAxis(c.x * maxAimAngle, Vector3.up)
                  * Quaternion.AngleAxis(-c.y * maxAimAngle, _ac != null ? _ac.core.Right : transform.right) * nose).normalized;
        }

        /// <summary>Clear the held manual inputs and the stall timer.</summary>
        public void ResetManualState()
        {
            _manual = Vector2.zero;
            _manualFade = 0f;
            _stallHold = 0f;
        }

        /// <summary>
        /// Put the aim direction hard where the cursor points, and mark it as the last
        /// debug cursor so the probe path does not re-apply it.
        /// </summary>
        public void ParkAim(Vector2 c)
        {
            // Clamped to the unit disc so the parked aim never sits past maxAimAngle.
            c = Vector2.ClampMagnitude(c, 1f);
            _aimDir = CursorToDir(c);
            _aimReady = true;
            // Recording the cursor here stops the debugAim path in Update from re-applying the
            // same cursor over this aim.
            _lastDebugCursor = c;
            _haveDebug = true;
        }

        Vector2 _lastDebugCursor;
        bool _haveDebug;

        void Update()
        {
            // Key-down edges are read here rather than in Poll() (FixedUpdate), so a tap
            // shorter than one fixed step is not missed.
            ReadDiscreteKeys();
            // Seed BEFORE anything reads AimDir / AimErrorDeg.
            if (!_aimReady) { _aimDir = Nose; _aimReady = true; }
            if (_sensFlash > 0f)
            {
                _sensFlash -= Time.unscaledDeltaTime;
                if (_sensFlash <= 0f && _sensDirty) { _sensDirty = false; GameSettings.Save(); }
            }

            // Debug probe: feed the cursor directly, no mouse involved.
            if (debugAim)
            {
                // Re-applied only when the cursor changes, so aim moved by other code between
                // changes is not overwritten every frame.
                if (!_haveDebug || debugCursor != _lastDebugCursor)
                {
                    _haveDebug = true;
                    _lastDebugCursor = debugCursor;
                    _aimDir = CursorToDir(Vector2.ClampMagnitude(debugCursor, 1f));
                }
                return;
            }

            // Mouse wheel trims throttle in every mode; wheel-up is +.
            float wheel = Input.mouseScrollDelta.y;
            // Deadband of 0.05; each unit of scroll moves throttle by 0.08, so twelve or thirteen
            // notches go from empty to full.
            if (Mathf.Abs(wheel) > 0.05f) _throttle = Mathf.Clamp01(_throttle + wheel * 0.08f);

            if (!useMouseAim || !BattleRules.MouseAimAllowed(CurrentMode())) return;

            if (debugForceRecentre)
            {
                // Slew the aim back to the nose without reading the mouse.
                _aimDir = Vector3.RotateTowards(_aimDir, Nose, recentreRate * Mathf.Deg2Rad * Time.deltaTime, 0f);
                ClampAim();
                return;
            }

            // Touch: the cursor is the stick, not a mouse. When a touch has it, take it and
            // skip the mouse slew.
            var gmT = GameManager.I;
            if (TouchDevice.IsTouch)
            {
                // With no drag the cursor holds still and the idle timer runs.
                if (TouchPilot.Active && gmT != null && gmT.state == MatchState.Playing && !gmT.InputLocked)
                {
                    _idle = 0f;
                    _aimDir = CursorToDir(TouchPilot.Cursor);
                }
                else _idle += Time.deltaTime;
                RecentreIfIdle();
                ClampAim();
                return;
            }

            var gm = GameManager.I;
            // Idle is reset while unfocused or uncaptured, so the recentre does not fire the
            // moment control returns.
            if (!(Application.isFocused && gm != null && gm.cursorCaptured && !gm.InputLocked)) { _idle = 0f; return; }
            // Free look: the mouse drives the camera, and the aim slides back to the nose.
            if (ChaseCamera.I != null && ChaseCamera.I.freeLook)
            {
                // PI rad/s is a 180°/s slew, so even a 25° offset returns to the nose in about
                // 0.14 s.
                _aimDir = Vector3.RotateTowards(_aimDir, Nose, Mathf.PI * Time.deltaTime, 0f);
                _idle = 0f;
                ClampAim();
                return;
            }

            // Mouse delta projected on the CAMERA's right/up in its FOV frame -- the same
            // frame the reticle is drawn in.
            var cam = Camera.main;
            if (cam == null) return;
            // Read from settings every frame, so the inspector value is overwritten while the
            // mouse path runs.
            mouseSensitivity = GameSettings.mouseSensitivity;
            float dx = Input.GetAxisRaw("Mouse X") * 10f;
            float dy = Input.GetAxisRaw("Mouse Y") * 10f;
            // The 0.5 threshold applies to the summed absolute deltas after the ×10 scale; below
            // it the frame counts as idle.
            if (Mathf.Abs(dx) + Mathf.Abs(dy) < 0.5f) _idle += Time.deltaTime;
            else
            {
                _idle = 0f;
                float vFov = cam.fieldOfView;
                // The Max(…, 1) guards keep a zero-size screen from dividing by zero.
                float aspect = Screen.width / (float)Mathf.Max(Screen.height, 1);
                float degPerPixelV = vFov / Mathf.Max(Screen.height, 1);
                // Horizontal FOV from vertical FOV and aspect. Example: 60° vertical at 1920x1080
                // gives aspect 1.778, half-angle atan(0.577 × 1.778) = 45.7°, so 91.5° wide and
                // 0.048°/px against 60/1080 = 0.056°/px vertically.
                float horizHalfFov = Mathf.Atan(Mathf.Tan(vFov * 0.5f * Mathf.Deg2Rad) * aspect) * Mathf.Rad2Deg;
                float degPerPixelH = (2f * horizHalfFov) / Mathf.Max(Screen.width, 1);

                // Rotate about the chase camera's stable basis when there is one, else
                // about the camera's own rotation.
                float yawDeg = dx * mouseSensitivity * degPerPixelH;
                float pitchDeg = dy * mouseSensitivity * degPerPixelV;
                var chaseCam = cam.GetComponent<ChaseCamera>();
                Quaternion camRot = chaseCam != null ? chaseCam.StableRotation : cam.transform.rotation;
                Vector3 camUp = camRot * Vector3.up;
                Vector3 camRight = camRot * Vector3.right;
                _aimDir = (Quaternion.AngleAxis(yawDeg, camUp)
                        * Quaternion.AngleAxis(-pitchDeg, camRight)
                        * _aimDir).normalized;
            }
            RecentreIfIdle();
            ClampAim();
        }

        /// <summary>Recentre slew once the aim has been idle longer than recentreDelay.</summary>
        void RecentreIfIdle()
        {
            if (!GameSettings.autoRecentre || _idle <= recentreDelay) return;
            var nose = Nose;
            float dist = Vector3.Angle(nose, _aimDir);
            // Ramp runs from 1 at the nose to 0.25 at the cap. Example: recentreRate 3.5 gives
            // 3.5°/s near the nose but 0.875°/s at 25° off. Max(maxAimAngle, 1) avoids a divide by
            // zero.
            float ramp = 0.25f + 0.75f * Mathf.Clamp01(1f - dist / Mathf.Max(maxAimAngle, 1f));
            _aimDir = Vector3.RotateTowards(_aimDir, nose, recentreRate * ramp * Mathf.Deg2Rad * Time.deltaTime, 0f);
        }

        void ClampAim()
        {
            var nose = Nose;
            float ang = Vector3.Angle(nose, _aimDir);
            // Slerp is linear in angle, so t = maxAimAngle / ang lands exactly on the cap and
            // keeps the offset's direction around the nose.
            if (ang > maxAimAngle) _aimDir = Vector3.Slerp(nose, _aimDir, maxAimAngle / ang).normalized;
        }

        /// <summary>
        /// Manual keys, raw and held only. Q/E rudder, A/D aileron.
        /// </summary>
        Vector2 ReadManualKeys()
        {
            if (debugManual) return Vector2.ClampMagnitude(debugManualKeys, 1f);
            var gm = GameManager.I;
            if (gm == null || gm.state != MatchState.Playing || !gm.cursorCaptured || gm.InputLocked)
                return Vector2.zero;
            bool cockpitEarned = BattleRules.CockpitRequired(CurrentMode())
                || (ChaseCamera.I != null && ChaseCamera.I.mode == ChaseCamera.CockpitMode);
            // During free look the keys are read as zero unless the rules require a cockpit or the
            // camera is in mode 3.
            if (ChaseCamera.I != null && ChaseCamera.I.freeLook && !cockpitEarned) return Vector2.zero;
            // E is +1 and Q is -1; holding both cancels to 0. The same holds for D and A.
            float ke = (Input.GetKey(KeyCode.E) ? 1f : 0f) - (Input.GetKey(KeyCode.Q) ? 1f : 0f);
            float ka = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            return new Vector2(ke, ka);
        }

        PilotInput ManualStick(Aircraft self, PilotInput input, float dt)
        {
            var gm = GameManager.I;
            // When locked, the returned input carries only the throttle already set by Poll.
            if (gm != null && (gm.state != MatchState.Playing || !gm.cursorCaptured || gm.InputLocked)) return input;

            // Held keys set the stick position directly, and relax rather than snap back on
            // release -- the stick spring.
            var m = ReadManualKeys();
            // Spring rate 12/s.
            _manual = Vector2.MoveTowards(_manual, m, dt * 12f);
            input.roll = _manual.y;
            input.yaw = _manual.x;
            input.steer = _manual.x;
            input.pitch = float.IsNaN(debugPitch)
                ? Mathf.Clamp(
                    (Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.I) ? 1f : 0f)
                    - (Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.K) ? 1f : 0f), -1f, 1f)
                : Mathf.Clamp(debugPitch, -1f, 1f);

            // LEFT mouse button is the trigger; Space and touch FIRE join it.
            bool captured = gm == null || (gm.cursorCaptured && !gm.FireLocked && !gm.InputLocked);
            bool cockpitFire = BattleRules.CockpitRequired(CurrentMode())
                || (ChaseCamera.I != null && ChaseCamera.I.mode == ChaseCamera.CockpitMode);
            bool cockpitReticle = ChaseCamera.I != null && ChaseCamera.I.freeLook && !cockpitFire;
            bool mouseFire = !TouchDevice.IsTouch && Input.GetMouseButton(0);
            input.fire = captured && !cockpitReticle && (mouseFire || Input.GetKey(KeyCode.Space) || TouchPilot.Fire);
            // Wheel-up opens a short boost window; boost needs full throttle.
            if (Input.mouseScrollDelta.y > 0.05f) _wheelBoostTimer = 0.45f;  // seconds the wheel's boost window stays open
            _wheelBoostTimer = Mathf.Max(0f, _wheelBoostTimer - dt);
            bool throttleFull = _throttle >= 0.995f;
            input.boost = throttleFull && (Input.GetKey(KeyCode.W) || _wheelBoostTimer > 0f || TouchPilot.Wep);
            input.flaps = _flapsDown;
            if (debugGear != 0 && self != null) self.gearDown = debugGear > 0;
            input.brake = self != null && self.grounded && (Input.GetKey(KeyCode.S) || debugBrake);
            DbgRollCmd = input.roll; DbgPitchCmd = input.pitch; DbgYawCmd = input.yaw;
            DbgBankErr = 0f; DbgWantBank = 0f; DbgEl = 0f; DbgRollErr = 0f; DbgRate = 0f;
            return input;
        }

        public PilotInput Poll(Aircraft self, float dt)
        {
            var input = new PilotInput();

            // Throttle -- W/S. The probe harness sets debugThrottle
            // to override it (negative = leave free).
            if (debugThrottle >= 0f) _throttle = debugThrottle;
            if (Input.GetKey(KeyCode.W)) _throttle += throttleRate * dt;
            if (Input.GetKey(KeyCode.S)) _throttle -= throttleRate * dt;
            // Touch: 'set' is ABSOLUTE; otherwise the touch input raises or lowers it.
            if (TouchPilot.ThrottleSet >= 0f) _throttle = TouchPilot.ThrottleSet;
            else
            {
                if (TouchPilot.ThrottleIn > 0f) _throttle += throttleRate * dt;
                if (TouchPilot.ThrottleIn < 0f) _throttle -= throttleRate * dt;
            }
            _throttle = Mathf.Clamp01(_throttle);
            input.throttle = _throttle;

            // Without the instructor the aircraft is flown on the manual stick alone, and the aim
            // solver is skipped.
            if (!BattleRules.InstructorAllowed(CurrentMode()))
                return ManualStick(self, input, dt);

            if (!_aimReady) { _aimDir = Nose; _aimReady = true; }
            ClampAim();

            // ---------------- solve ----------------
            var core = self.core;
            var nose = core.Forward;
            var keys = ReadManualKeys();

            // Spring rate 5/s, so a full key press takes 0.2 s to reach or leave full deflection.
            _manual = Vector2.MoveTowards(_manual, keys, dt * 5f); // spring rate

            // Any meaningful aileron command HOLDS the arm full for keyFade after it is lifted.
            bool explicitInput = Mathf.Abs(keys.y) > 0.01f || Mathf.Abs(_manual.y) > 0.04f;
            if (explicitInput) _manualFade = keyFade;
            else _manualFade = Mathf.Max(0f, _manualFade - dt);

            // Roll assist fades back in as the manual hold decays.
            float assistBlend = 1f - Mathf.Clamp01(_manualFade / Mathf.Max(keyFade, 0.01f));

            // Held rudder slews the aim point about the aircraft's own up axis.
            if (Mathf.Abs(_manual.x) > 0.01f)
            {
                // Turning the aim point with the rudder keeps the solver from steering back
                // against the rudder input.
                float yawDeg = _manual.x * core.yawRateDeg * core.ControlAuthority * dt;
                _aimDir = (Quaternion.AngleAxis(yawDeg, core.Up) * _aimDir).normalized;
            }

            float angErr = Vector3.Angle(nose, _aimDir);
            // The 45 floor bounds the turn rate at low speed.
            float speed = Mathf.Max(core.Speed, 45f);
            float se = GameSettings.ResponseScale;
            // Turn rate for the load cap. Example: 11.5 g × 9.81 / 200 m/s = 0.564 rad/s =
            // 32.3°/s. At the 45 floor it comes to 143.6°/s, which clamps to 48 × se.
            float turnRate = Mathf.Clamp(
                capLoadG * 9.81f / speed * Mathf.Rad2Deg * se, turnRateMin, turnRateMax * se);

            var sol = AimSolver.PointAt(core, nose, _aimDir, pursueGain * se, turnRate, taperDeg);
            float n = sol.pitch;

            // Past the soft AoA limit, hand nose authority back gradually.
            float aoa = Mathf.Abs(core.aoaDeg);
            // Example: aoaSoftLimit 15 at 21° AoA gives 0.5; from 27° on the nose authority is 0.
            // Scale moves at 2.5/s.
            float instrTarget = aoa > aoaSoftLimit ? Mathf.Clamp01(1f - (aoa - aoaSoftLimit) / 12f) : 1f;
            _instrScale = Mathf.MoveTowards(_instrScale, instrTarget, dt * 2.5f);
            n *= _instrScale;

            _stallHold = self.Stalled ? _stallHold + dt : 0f;
            // After being stalled for longer than stallHold with AoA above 8°, pitch is forced to
            // at most -0.22 (nose down).
            if (self.Stalled && _stallHold > stallHold && core.aoaDeg > 8f) n = Mathf.Min(n, -0.22f);

            // Computed after the instructor and stall changes, so it cancels coupling for the
            // pitch actually sent.
            float yawCmd = AimSolver.CancelCoupling(core, sol.yaw, n);

            // --- Bank: follow the horizontal aim error ---
            Vector3 velNow = core.velocity.sqrMagnitude > 1f ? core.velocity : nose;
            Vector3 velFwd = Vector3.ProjectOnPlane(velNow, Vector3.up);
            Vector3 aimFwd = Vector3.ProjectOnPlane(_aimDir, Vector3.up);
            float wantAz = 0f;
            // A near-vertical velocity or aim has no horizontal component; azimuth then stays 0
            // and the wanted bank is level.
            if (velFwd.sqrMagnitude > 1e-4f && aimFwd.sqrMagnitude > 1e-4f)
                wantAz = Vector3.SignedAngle(velFwd, aimFwd, Vector3.up);
            // Example: bankPerAz 14 turns 2° of azimuth error into 28° of bank; from about 4.3° on
            // it saturates at 60°.
            float wantBank = Mathf.Clamp(wantAz * bankPerAz, -maxBankDeg, maxBankDeg);
            // Inside levelDeg of total aim error the wings are held level.
            if (angErr < levelDeg) wantBank = 0f;

            float bank = core.BankAngle;
            // While a key is held the setpoint follows the live bank.
            _wantBankSm = explicitInput
                ? Mathf.Lerp(_wantBankSm, bank, Mathf.Clamp01(dt * 10f))
                : Mathf.Lerp(_wantBankSm, wantBank, Mathf.Clamp01(dt * 6f));
            float wantB = _wantBankSm;

            // Seeding stops the first step from reading the bank change since zero as a huge rate.
            if (!_bankSeeded) { _lastBank = bank; _bankSeeded = true; }
            // DeltaAngle handles the wrap at ±180°; the dt floor avoids a divide by zero.
            _bankRate = Mathf.Lerp(_bankRate, Mathf.DeltaAngle(_lastBank, bank) / Mathf.Max(dt, 1e-4f), Mathf.Clamp01(dt * 10f));
            _lastBank = bank;
            float bankErr = Mathf.DeltaAngle(bank, wantB);
            // Roll stops only when both the error is inside the deadband and the bank rate is
            // under 12°/s, so a fast swing through the setpoint is still damped.
            float rollCmd = (Mathf.Abs(bankErr) < rollDeadband && Mathf.Abs(_bankRate) < 12f) ? 0f
                : Mathf.Clamp(bankErr * rollGain - _bankRate * rollDamp, -1f, 1f);

            input.pitch = Mathf.Clamp(n, -1f, 1f);
            if (!float.IsNaN(debugPitch)) input.pitch = Mathf.Clamp(debugPitch, -1f, 1f);

            // A held aileron key sets the stick directly; otherwise the assisted roll,
            // faded back in after release.
            input.roll = explicitInput ? Mathf.Clamp(_manual.y, -1f, 1f) : Mathf.Clamp(rollCmd * assistBlend, -1f, 1f);
            // Rudder keys blend on top of the solved yaw.
            input.yaw = Mathf.Clamp(yawCmd + _manual.x, -1f, 1f);
            input.steer = _manual.x;
            // Rudder adds 0.85 of its deflection to the roll, on top of either the manual or the
            // assisted roll.
            if (Mathf.Abs(_manual.x) > 0.01f)
                input.roll = Mathf.Clamp(input.roll + _manual.x * 0.85f, -1f, 1f);

            // Probe instrumentation
            DbgRollCmd = input.roll;
            DbgPitchCmd = input.pitch;
            DbgYawCmd = input.yaw;
            DbgBankErr = bankErr;
            DbgWantBank = wantB;
            DbgEl = angErr;
            DbgRollErr = wantAz;
            DbgRate = sol.rateDeg;

            // Fire: same rules in every mode -- left mouse button, Space, or TouchPilot.
            var gm = GameManager.I;
            bool captured = gm == null || (gm.cursorCaptured && !gm.FireLocked && !gm.InputLocked);
            // Here any free look blocks firing; ManualStick allows it when a cockpit is required
            // or the camera is in mode 3.
            bool freeLook = ChaseCamera.I != null && ChaseCamera.I.freeLook;
            bool mouseFire = !TouchDevice.IsTouch && Input.GetMouseButton(0);
            input.fire = captured && !freeLook
                && (mouseFire || Input.GetKey(KeyCode.Space) || TouchPilot.Fire);
            if (Input.mouseScrollDelta.y > 0.05f) _wheelBoostTimer = 0.45f;
            _wheelBoostTimer = Mathf.Max(0f, _wheelBoostTimer - dt);
            bool throttleFull = _throttle >= 0.995f;  // full throttle + W = afterburner, in every mode
            input.boost = throttleFull && (Input.GetKey(KeyCode.W) || _wheelBoostTimer > 0f || TouchPilot.Wep);
            input.flaps = _flapsDown;
            if (debugGear != 0 && self != null) self.gearDown = debugGear > 0;
            input.brake = self != null && self.grounded && (Input.GetKey(KeyCode.S) || debugBrake);

            return input;
        }

        public void ToggleFlaps() { _flapsDown = !_flapsDown; }
        public bool FlapsDown => _flapsDown;

        public void ToggleGear()
        {
            if (_ac == null) return;
            // Retracting on the ground is refused and flagged as blocked for 2.5 s.
            if (_ac.gearDown && _ac.grounded)
            {
                // Retract refused on the ground: give them a reason instead of silence
                _ac.gearPrompt = 2.5f;
                _ac.gearPromptBlocked = true;
                return;
            }
            _ac.gearDown = !_ac.gearDown;
            // Raising the gear in the air shows the prompt for 5 s; lowering it clears the prompt.
            _ac.gearPrompt = (!_ac.gearDown && !_ac.grounded) ? 5f : 0f;
            _ac.gearPromptBlocked = false;
        }
    }
}
