using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// AI pilot: separate path / aim / bank / stick controllers.
    /// </summary>
    public class AIPilot : MonoBehaviour, IPilot
    {
        public float skill = 0.65f;
        public float fireRange = 1100f;
        public float fireConeDeg = 6f;

        [Header("Battle damage")]
        public float breakOffDamage = 0.55f;
        public float breakOffHydraulics = 0.55f;

        [Header("Flight path")]
        public float turnRateGain = 0.9f;
        public float maxPathRate = 22f;
        public float noseRateMax = 60f;
        public float minAltitude = 420f;
        public float ceiling = 5000f;
        public float ceilingSoft = 0.72f;

        [Header("Leash")]
        public float leashMax = 5500f;

        public Aircraft target;

        private Aircraft _ac;
        private GunSystem _gun;

        private float _retarget;
        private Vector3 _waypoint;
        private float _waypointUntil;
        private float _throttle = 0.85f;

        private bool _leashed;
        private Aircraft _leashedPlayer;
        private Aircraft _avoidBogey;
        private float _avoidClock;
        private float _avoidTime = 99f;
        const float AvoidMissMetres = 30f;
        const float AvoidReactionSeconds = 4f;

        private Role _role;
        private Airfield _home;
        private int _appDir = 1;
        private float _parkClock;
        private float _damageClock;
        private bool _extend, _reverse, _passedAim;
        private float _extendClock;

        public enum Role { Engage, ReturnHome }
        public bool ReturningHome => _role == Role.ReturnHome;
        public string BreakOffReason { get; private set; }

        public static bool TraceHome = false;
        public float TraceWantY, TraceDist, TraceVy, TraceAlign, TraceSpeed, TraceNose, TraceAlpha, TracePitchIn, TraceThrottleIn;
        public bool TraceExtend;

        void Awake()
        {
            _ac = GetComponent<Aircraft>();
            _gun = GetComponent<GunSystem>();
            // A fighter is off the deck before it is turning with enemies: keep the
            // rotation harness on until it is 400 m up or has had 30 s of climb-out.
            _ac.climbOutAgl = 400f;
            _ac.climbOutSeconds = 30f;
        }

        /// <summary>
        /// Order matters: ProtectGround runs after the core controller so it can override pitch and
        /// throttle, and weapons run last regardless of what the pilot flies.
        /// </summary>
        public PilotInput Poll(Aircraft self, float dt)
        {
            var input = PollCore(self, dt);
            ProtectGround(self, ref input, dt);
            ModernWeapons(self, dt);
            return input;
        }

        // Modern weapons: a plane with a missile rack launches at its current target, and
        // drops flares/chaff when a missile is inbound on it. Planes without a rack skip this.
        MissileSystem _rack;
        Countermeasures _cm;
        Aircraft _weaponSelf;
        float _cmCheck;

        void ModernWeapons(Aircraft self, float dt)
        {
            if (self == null || !self.alive) return;
            if (_weaponSelf != self)
            { _weaponSelf = self; _rack = self.GetComponent<MissileSystem>(); _cm = self.GetComponent<Countermeasures>(); }
            if (_rack == null) return;
            // Lock only a live enemy target; the rack is asked to launch every frame the lock
            // holds and missiles remain.
            _rack.lockedTarget = (target != null && target.alive && target.team != self.team) ? target : null;
            if (_rack.lockedTarget != null && _rack.Remaining > 0 && skill > 0.35f)
                _rack.Launch(out _);
            _cmCheck -= dt;
            if (_cmCheck <= 0f && _cm != null)
            {
                // Scan inbound missiles four times a second; each enemy missile within 900 m
                // releases one flare or chaff per scan, matched to its seeker.
                _cmCheck = 0.25f;
                for (int i = 0; i < Missile.Active.Count; i++)
                {
                    var m = Missile.Active[i];
                    if (m == null || m.detonated || m.target != self) continue;
                    if (m.owner != null && m.owner.team == self.team) continue;
                    if (Vector3.Distance(m.transform.position, self.transform.position) > 900f) continue;
                    if (m.spec.seeker == SeekerType.Infrared && _cm.FlaresLeft > 0) _cm.ReleaseFlare();
                    if (m.spec.seeker == SeekerType.SARH && _cm.ChaffLeft > 0) _cm.ReleaseChaff();
                }
            }
        }

        /// <summary>True while this pilot is established on short final with gear down.</summary>
        public bool OnShortFinal { get; private set; }

        PilotInput PollCore(Aircraft self, float dt)
        {
            var input = new PilotInput();
            // Reset every frame so they are true only on frames where FlyHome sets them again.
            OnShortFinal = false;
            self.landingClearance = false;
            if (self.grounded) return GroundOps(self, input, dt);

            _parkClock = 0f;

            if (_role == Role.Engage)
            {
                _damageClock -= dt;
                if (_damageClock <= 0f)
                {
                    _damageClock = 0.4f;
                    var why = Wrecked(self);
                    if (why != null) BreakOff(self, why);
                }
            }
            if (_role == Role.ReturnHome) return FlyHome(self, dt);

            // Just off the deck: full power while the climb-out harness is on.
            if (self.ClimbOutLeft > 0f)
            {
                input.throttle = 1f;
                return input;
            }

            FlightCore core = self.core;
            Transform tr = self.transform;

            _retarget -= dt;
            if (_retarget <= 0f)
            {
                // Randomized 1.0 to 1.8 s so pilots don't all retarget on the same frame; a live
                // enemy target is kept.
                _retarget = 1f + Random.value * 0.8f;
                if (target == null || !target.alive || target.team == self.team)
                    target = GameManager.I != null ? GameManager.I.FindTarget(self) : null;
            }

            Vector3 pos = tr.position;
            Vector3 vel = core.velocity;
            float spd = Mathf.Max(vel.magnitude, 1f);
            Vector3 vdir = vel / spd;
            Vector3 forward = tr.forward;

            Aircraft player = GameManager.I != null ? GameManager.I.player : null;
            _leashedPlayer = player;
            _leashed = player != null && player.alive && Vector3.Distance(pos, player.transform.position) > leashMax;

            float dist;
            Vector3 pathDir = DesiredPath(pos, vel, out dist);
            pathDir = MidAirAvoid(self, pos, vel, vdir, pathDir, dt);
            bool canEngage = target != null && target.alive && dist < fireRange;

            // --- Flight gates: ceiling, stall guard, ground ---
            float gateCeil = ceiling * Mathf.Clamp01(ceilingSoft);
            if (pos.y > gateCeil)
            {
                Vector3 horiz = new Vector3(pathDir.x, 0, pathDir.z);
                if (horiz.sqrMagnitude < 0.0001f) horiz = new Vector3(vdir.x, 0, vdir.z);
                if (horiz.sqrMagnitude < 0.0001f) horiz = Vector3.forward;
                // Fraction of the way from the soft ceiling to the hard one. With ceiling 5000 and
                // ceilingSoft 0.72 the band starts at 3600; at 4300, u = 0.5, the gate is -3.5
                // degrees and the path is blended halfway to it.
                float u = Mathf.Clamp01((pos.y - gateCeil) / Mathf.Max(ceiling - gateCeil, 1f));
                float gate = -14f * u * u;
                Vector3 gated = horiz.normalized * Mathf.Cos(gate * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(gate * Mathf.Deg2Rad);
                gated = Vector3.Slerp(pathDir, gated.normalized, u);
                pathDir = gated.normalized;
            }
            if (pos.y > ceiling)
            {
                Vector3 hh = new Vector3(vdir.x, 0, vdir.z);
                if (hh.sqrMagnitude < 0.0001f) hh = Vector3.forward;
                // Above the hard ceiling the path is replaced outright: 12 degrees down at the
                // ceiling, 32 degrees down 700 m above it.
                float gate = Mathf.Lerp(-12f, -32f, Mathf.Clamp01((pos.y - ceiling) / 700f));
                Vector3 g = hh.normalized * Mathf.Cos(gate * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(gate * Mathf.Deg2Rad);
                pathDir = g.normalized;
            }
            float pathErr = Vector3.Angle(vdir, forward);
            // Counted as stalled when the nose is more than 24 degrees off the flight path or
            // speed is under 1.9x stall speed, not only on the core's own flag.
            bool stalled = core.stalled || pathErr > 24f || spd < core.stallSpeed * 1.9f;
            // Recovery dive only with at least 300 m spare above minAltitude; lower down the
            // ground logic takes precedence.
            if (stalled && pos.y > minAltitude + 300f)
            {
                Vector3 toPlayer = _leashed && _leashedPlayer != null
                    ? new Vector3(_leashedPlayer.transform.position.x - pos.x, 0, _leashedPlayer.transform.position.z - pos.z)
                    : new Vector3(vdir.x, 0, vdir.z);
                if (toPlayer.sqrMagnitude < 0.001f) toPlayer = new Vector3(forward.x, 0, forward.z);
                if (toPlayer.sqrMagnitude < 0.001f) toPlayer = Vector3.forward;
                // Dip deepens as speed falls: with stallSpeed 50, at 95 m/s it is 8 degrees down,
                // at 60 m/s 16 degrees, at 25 m/s and below 24 degrees.
                float dip = Mathf.Lerp(-8f, -24f, Mathf.Clamp01((core.stallSpeed * 1.9f - spd) / (core.stallSpeed * 1.4f)));
                Vector3 d = toPlayer.normalized * Mathf.Cos(dip * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(dip * Mathf.Deg2Rad);
                pathDir = d.normalized;
            }
            // Climb limit rises with spare speed: with stallSpeed 50, at 80 m/s the path must
            // descend 18 degrees, at 125 m/s it may climb 34 degrees. Below 2.2x minAltitude at
            // least 6 degrees of climb is always allowed.
            float pitchCap = Mathf.Lerp(-18f, 34f, Mathf.Clamp01((spd - core.stallSpeed * 1.6f) / 45f));
            if (pos.y < minAltitude * 2.2f) pitchCap = Mathf.Max(pitchCap, 6f);
            if (Mathf.Asin(Mathf.Clamp(pathDir.y, -1f, 1f)) * Mathf.Rad2Deg > pitchCap)
            {
                Vector3 horiz = new Vector3(pathDir.x, 0, pathDir.z);
                if (horiz.sqrMagnitude < 0.0001f) horiz = Vector3.forward;
                Vector3 d = horiz.normalized * Mathf.Cos(pitchCap * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(pitchCap * Mathf.Deg2Rad);
                pathDir = d.normalized;
            }

            // --- Flight path controller: turn the velocity vector at max corner rate ---
            float nMax = stalled ? 3f : Mathf.Lerp(4.5f, 7.5f, skill);
            // Usable acceleration is the lower of the g limit and what the wing can lift at this
            // speed.
            float aMax = Mathf.Min(nMax * 9.81f, core.clMax * AimSolver.WingForce(core, spd) / Mathf.Max(core.mass, 1f));
            // Turn rate in deg/s is a/v in radians: 6 g (58.9 m/s^2) at 200 m/s gives about 16.9,
            // under the 22 cap.
            float cornerDeg = Mathf.Min(maxPathRate, aMax / spd * Mathf.Rad2Deg);
            float turnErr = Vector3.Angle(vdir, pathDir);
            float desRate = Mathf.Min(turnErr * turnRateGain, cornerDeg);
            float minFlyIn = Mathf.Lerp(142f, 165f, skill);
            if (spd < minFlyIn * 0.72f) desRate *= 0.45f; // pitch-limited at low speed: ask for less, recover sooner

            Vector3 desiredNoseDir = AimSolver.NoseForPath(core, vdir, pathDir, tr.up, desRate, nMax, out Vector3 wantLift, out float trackingAoa);

            // Guns: lead the target and slew the nose through the solution while the shot is
            // good (near the gun's envelope) - then the same controller flies the lead pursuit.
            Vector3 aimDir = Vector3.zero;
            bool wantGun = false;
            // Don't chase a gun solution on the very aircraft we are dodging in its last 3 s, or
            // aiming would steer back into it.
            bool avoiding = target != null && _avoidBogey == target && _avoidTime < 3f;
            if (!stalled && !avoiding && target != null && target.alive && dist < fireRange)
            {
                aimDir = SolveGunAim(self, pos, target, out _);
                wantGun = aimDir.sqrMagnitude > 1e-6f;
            }
            Vector3 wantNose = wantGun ? aimDir : desiredNoseDir;

            // Above the soft ceiling, cap how far the nose may point up.
            if (pos.y > gateCeil && wantNose.y > 0.02f)
            {
                float over = Mathf.Clamp01((pos.y - gateCeil) / Mathf.Max(ceiling - gateCeil, 1f));
                // Nose-up limit as a sine: about 33 degrees up at the soft ceiling, falling to
                // slightly nose-down at the hard ceiling.
                float pushY = Mathf.Lerp(0.55f, -0.05f, over);
                if (wantNose.y > pushY)
                {
                    Vector3 h = new Vector3(wantNose.x, 0, wantNose.z);
                    if (h.sqrMagnitude < 0.0001f) h = new Vector3(forward.x, 0, forward.z);
                    if (h.sqrMagnitude < 0.0001f) h = Vector3.forward;
                    Vector3 pitched = h.normalized * Mathf.Sqrt(Mathf.Max(0f, 1f - pushY * pushY)) + Vector3.up * pushY;
                    wantNose = pitched.normalized;
                }
            }

            // --- Attitude controller: aim at a nose point the rate model can reach this frame ---
            float cap = aMax / spd * Mathf.Rad2Deg;
            float noseRateCap = Mathf.Min(noseRateMax, cap * 1.15f + 4f);
            float excess = pathErr - trackingAoa - 6f;
            // Slows the nose when the velocity lags it by more than the tracking AoA plus 6
            // degrees: 5 degrees beyond gives half rate, 10 or more freezes it.
            float aoaGate = stalled ? 1f : (excess > 0f ? Mathf.Clamp01(1f - excess / 10f) : 1f);
            AimSolver.Solution resp = AimSolver.PointAt(core, forward, wantNose, 9f, noseRateCap * aoaGate, 3f);
            float pitch = resp.pitch;
            float yaw = AimSolver.CancelCoupling(core, resp.yaw, pitch);
            float roll = stalled ? 0f : BankTo(core, forward, wantLift);

            input.pitch = Mathf.Clamp(pitch, -1f, 1f);
            input.yaw = Mathf.Clamp(yaw, -1f, 1f);
            input.roll = Mathf.Clamp(roll, -1f, 1f);

            // --- Energy: power up when slow or climbing, ease off close in, boost when far ---
            float cruise = Mathf.Clamp01(0.62f + (minFlyIn - spd) * 0.022f);
            if (pathDir.y > 0.25f || stalled) cruise = 1f;
            if (canEngage && dist < 750f) cruise = Mathf.Min(cruise, 0.82f);
            if (_leashed) cruise = 1f;
            // Throttle slews at 0.5 per second, so idle to full takes 2 s.
            _throttle = Mathf.MoveTowards(_throttle, cruise, dt * 0.5f);
            input.throttle = _throttle;
            input.boost = (!canEngage && dist > 1500f && pos.y > 600f && pos.y < ceiling * 0.9f) || _leashed;

            // --- Guns: fire when the maneuver already lands the lead point in the pipper.
            // The miss IS measured - it is the signal that decides whether to pull the trigger.
            if (!stalled && target != null && target.alive)
            {
                Vector3 toT = target.transform.position - pos;
                if (toT.magnitude < fireRange)
                {
                    float v = BulletSpeed();
                    Vector3 bPos = pos, bVel = tr.forward * v + core.velocity;
                    // Fly the current nose forward: the round leaves along tr.forward plus our own
                    // velocity, drops under gravity, and the target keeps its present velocity.
                    // 3.2 s in 0.02 s steps is 160 samples, and miss is the closest distance over
                    // all of them.
                    float miss = 1e9f, step = 0.02f;
                    for (float tt = 0f; tt < 3.2f; tt += step)
                    {
                        Vector3 tP = target.transform.position + target.Velocity * tt;
                        toT = bPos - tP;
                        float d2 = toT.magnitude;
                        if (d2 < miss) miss = d2;
                        bVel += Vector3.down * 9.81f * step;
                        bPos += bVel * step;
                    }
                    if (Capture.CountGunStats) Capture.NoteMiss(miss);
                    float tolerance = Mathf.Lerp(9f, 6f, skill);
                    // The trigger depends on where the nose points now, not on aimDir, so the guns
                    // fire only once the attitude controller has carried the pipper onto the lead
                    // point.
                    input.fire = miss < tolerance;
                }
            }
            return input;
        }

        /// <summary>Why this wreck is done: a torn wing or tail, or too little control left to keep fighting.</summary>
        string Wrecked(Aircraft self)
        {
            var d = self.damageSystem;
            if (d == null) return null;
            // Checked in order and the first hit wins, so overall damage is reported before
            // hydraulics, engine or lost parts.
            if (d.TotalDamage01 >= breakOffDamage) return string.Format("{0:0}% of the airframe gone", d.TotalDamage01 * 100f);
            if (d.hydraulicEfficiency <= breakOffHydraulics) return string.Format("controls down to {0:0}%", d.hydraulicEfficiency * 100f);
            var eng = d.GetPart(PartType.Engine);
            if (eng != null && (eng.separated || eng.state == PartState.Destroyed)) return "engine destroyed";
            foreach (var p in d.parts)
                if (p.separated) return p.type + " torn off";
            return null;
        }

        void BreakOff(Aircraft self, string why)
        {
            _role = Role.ReturnHome;
            BreakOffReason = why;
            _home = Airfield.ForTeam(self.team);
            // Approach from the end we are already on: local z of 0 or more flies toward -z.
            if (_home != null) _appDir = _home.ToLocal(self.transform.position).z >= 0f ? -1 : +1;
            target = null;
            _parkClock = 0f;
            _extend = false; _reverse = false; _passedAim = false; _extendClock = 0f;
            Debug.Log("[AirFight] " + self.callsign + ": breaking off (" + why + ") - limping home to " +
                      (_home != null ? _home.name : "no field") + ", " + (int)(self.HealthPercent * 100f) + "% airframe left");
        }

        /// <summary>
        /// Nose home direct - no orbit. Flies a commanded operating point instead: a
        /// two-segment glide onto the runway, an overfly extension and a reciprocal turn
        /// when too high, and gear down on the approach.
        /// </summary>
        PilotInput FlyHome(Aircraft self, float dt)
        {
            var input = new PilotInput();
            if (_home == null) _home = Airfield.ForTeam(self.team);
            if (_home == null) { _role = Role.Engage; return input; }

            FlightCore core = self.core;
            Vector3 pos = self.transform.position;
            Vector3 vel = core.velocity;
            float spd = Mathf.Max(vel.magnitude, 1f);
            Vector3 vdir = vel / spd;
            Vector3 fwd = core.Forward;

            // Touchdown aim is 250 m in from the approach threshold; a 2000 m runway with _appDir
            // 1 gives z = -750.
            float tdZ = _appDir * (-_home.length * 0.5f + 250f);
            Vector3 tdPos = _home.FromLocal(0f, 0f, tdZ);
            Vector3 axis = _home.Axis * _appDir;

            float dh = new Vector2(tdPos.x - pos.x, tdPos.z - pos.z).magnitude;
            float hd = _home.deckY + self.BellyHeight; // wheels-down height above ground
            float height = pos.y - hd;
            float glide = Mathf.Tan(4.5f * Mathf.Deg2Rad), ils = Mathf.Tan(9f * Mathf.Deg2Rad); // 4.5 and 9 deg
            const float knee = 1200f;
            float gs = knee * glide;
            // Two-segment profile: 4.5 degrees inside 1200 m (94.5 m high at the knee), 9 degrees
            // beyond. At 3200 m the wanted height is about 94.5 + 2000 x 0.158 = 411 m.
            float want = dh <= knee ? dh * glide : gs + (dh - knee) * ils;
            // Used below as the glide angle in degrees of nose-down pitch.
            float glideDeg = dh <= knee ? 4.5f : 9f;
            float deltaH = height - want;

            // Ground-relative goal: a point on the runway axis ahead of us, never past the touchdown point.
            Vector3 ap = _home.ToLocal(pos);
            // Lead point at least 600 m up the axis, more when off the centerline (2.5x the
            // lateral offset), and clamped so it never passes touchdown.
            float laneOff = Mathf.Max(600f, Mathf.Abs(ap.x) * 2.5f);
            float goalAx = ap.z + _appDir * laneOff;
            goalAx = _appDir > 0 ? Mathf.Min(goalAx, tdZ) : Mathf.Max(goalAx, tdZ);
            Vector3 goal = _home.FromLocal(0f, 0f, goalAx);
            Vector3 toGoal = new Vector3(goal.x - pos.x, 0f, goal.z - pos.z);
            if (toGoal.sqrMagnitude < 1f) toGoal = new Vector3(fwd.x, 0f, fwd.z);
            if (toGoal.sqrMagnitude < 1f) toGoal = axis;
            toGoal.Normalize();
            float align = Vector3.Dot(toGoal, axis);

            // Too high on the glide path while lined up: commit to overflying the field to
            // lose height, then turn back onto the reciprocal.
            if (!_extend && !_reverse && deltaH > 100f && align > 0.85f)
            {
                _extend = true; _extendClock = 0f; _passedAim = false;
                Debug.Log(string.Format("[AirFight] {0}: {1:0} m high on the glide path ", self.callsign, deltaH) +
                          string.Format("{0:0} m out - overflying to lose it", dh));
            }
            Vector3 dvA = new Vector3(pos.x - tdPos.x, 0f, pos.z - tdPos.z);
            bool pastTD = Vector3.Dot(dvA, axis) > 0f;
            float desPitch = -4.5f;
            if (_extend)
            {
                _extendClock += dt;
                if (pastTD) _passedAim = true;
                // Once past the touchdown point and a few seconds in, turn back when on or
                // below the glide line, or when far from the field; until then hold the
                // runway course.
                if (_passedAim && _extendClock > 3f && (deltaH <= 0f || dh > 16000f))
                {
                    // Flipping _appDir moves touchdown to the other end, so the reciprocal
                    // approach is flown against the runway just overflown.
                    _appDir = -_appDir; _extend = false; _reverse = true;
                    Debug.Log(string.Format("[AirFight] {0}: {1:0} m against the profile ", self.callsign, deltaH) +
                              string.Format("{0:0} m out at {1:0} m after {2:0} s - ", dh, height, _extendClock) +
                              "turning back onto the reciprocal");
                }
                else
                {
                    toGoal = axis; // reciprocal back over the AD - no turn in, no orbit
                    desPitch = _passedAim ? -12f : -3f;
                }
            }
            // Off the extension: pitch for the glide, corrected by the height error.
            if (!_extend)
                desPitch = -glideDeg - Mathf.Clamp(deltaH * 0.04f, -6f, 10f);
            desPitch = Mathf.Clamp(desPitch, -14f, 4f);
            // Not yet lined up within 3 km: hold a shallow descent so height isn't spent before
            // the turn-in.
            if (!_extend && align < 0.45f && dh < 3000f) desPitch = Mathf.Max(desPitch, -1.5f);

            float curPitch = Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg;
            float want2 = desPitch + 0.5f; // standing descent trim
            input.pitch = Mathf.Clamp((want2 - curPitch) * 0.09f, -1f, 1f);

            // Airspeed operating point: a little faster on the extension, slowest close in.
            float wantSpd = _extend ? 112f : (dh > 800f ? 105f : 100f);
            // 0.32 at the target speed, plus 0.06 per unit too slow, so 11 slow asks for full
            // power.
            float thrWant = Mathf.Clamp01(0.32f + (wantSpd - spd) * 0.06f);
            _throttle = Mathf.MoveTowards(_throttle, thrWant, dt * 0.8f);
            input.throttle = _throttle;
            input.boost = false;

            // Turn toward the goal on the runway axis with a bounded bank.
            float headErr = Vector3.SignedAngle(new Vector3(fwd.x, 0f, fwd.z).normalized, toGoal, Vector3.up);
            // 0.55 degrees of bank per degree of heading error, capped at 18 from 33 degrees of
            // error.
            float wantBank = Mathf.Clamp(headErr * 0.55f, -18f, 18f);
            float yaw = Mathf.Clamp(headErr * 0.025f, -0.5f, 0.5f);
            if (_reverse)
            {
                // Reversing: hard turn until pointed within 25 deg of the goal.
                if (Mathf.Abs(headErr) < 25f) _reverse = false;
                else
                {
                    float rd = headErr >= 0f ? 1f : -1f;
                    wantBank = rd * 62f; yaw = rd * 0.75f;
                }
            }
            input.roll = Mathf.Clamp((wantBank - core.BankAngle) * 0.03f, -1f, 1f);
            input.yaw = yaw;

            // Gear comes down on the approach, 5 km from touchdown.
            if (dh < 5000f) self.gearDown = true;
            float aglH = pos.y - _home.deckY;
            // Short final needs no extension or reversal, heading within about 41 degrees of the
            // axis, within 220 m of centerline, under 2.6 km out, gear down and sinking under 13
            // m/s.
            OnShortFinal = !_extend && !_reverse && align > 0.75f && Mathf.Abs(ap.x) < 220f
                           && dh < 2600f && self.gearDown && core.velocity.y > -13f;
            // Cleared to touch down in the last 90 m above the deck.
            self.landingClearance = OnShortFinal && aglH < 90f;

            TraceNose = curPitch; TraceAlpha = core.aoaDeg; TracePitchIn = input.pitch; TraceThrottleIn = input.throttle; TraceWantY = want; TraceDist = dh;
            TraceVy = spd * Mathf.Sin(desPitch * Mathf.Deg2Rad); TraceAlign = align; TraceSpeed = spd; TraceExtend = _extend;
            return input;
        }

        /// <summary>Back on our own ground: park and wait for repairs, then take off for another sortie.</summary>
        PilotInput GroundOps(Aircraft self, PilotInput input, float dt)
        {
            if (_role == Role.ReturnHome)
            {
                _parkClock += dt;
                self.gearDown = true;
                bool parked = self.field != null && self.field.team == self.team;
                bool waitingOnParts = self.NeedsRepair() && parked;
                // On a friendly field and damaged: hold brakes for up to 50 s, then take off
                // whether repaired or not.
                if (waitingOnParts && _parkClock < 50f)
                {
                    input.throttle = 0f;
                    input.brake = self.groundSpeed > 0.2f;
                    return input;
                }
                Debug.Log("[AirFight] " + self.callsign + ": " + (self.NeedsRepair() ? "no repair" : "repaired") +
                          " " + string.Format("after {0:0} s on the deck - rolling for another sortie", _parkClock));
                _role = Role.Engage; _parkClock = 0f; _home = null;
                _extend = false; _reverse = false; _passedAim = false; _extendClock = 0f;
                BreakOffReason = null; _damageClock = 0f;
                // ...and falls through to the takeoff roll below
            }

            // Takeoff roll: full power, rotate at RotateSpeed with a small nose-up bias.
            input.throttle = 1f;
            // Rotate at 98% of RotateSpeed, converted from km/h to m/s.
            input.pitch = self.groundSpeed > (self.RotateSpeedKmh / 3.6f) * 0.98f ? 0.9f : 0.05f;
            return input;
        }

        /// <summary>Bank command that puts the lift vector along the wanted direction,
        /// with a small dead band around the target bank.</summary>
        static float BankTo(FlightCore core, Vector3 fwd, Vector3 liftDir)
        {
            Vector3 wl = Vector3.ProjectOnPlane(liftDir, fwd);
            Vector3 wu = Vector3.ProjectOnPlane(Vector3.up, fwd);
            if (wl.sqrMagnitude < 1e-4f || wu.sqrMagnitude < 1e-4f) return 0f;
            float want = -Vector3.SignedAngle(wu, wl.normalized, fwd);
            float err = Mathf.DeltaAngle(core.BankAngle, want);
            // 2.5 degree dead band, and the command saturates at about 18 degrees of bank error.
            return Mathf.Abs(err) < 2.5f ? 0f : Mathf.Clamp(err * 0.055f, -1f, 1f);
        }

        float BulletSpeed()
        {
            if (_gun == null) _gun = GetComponent<GunSystem>();
            // Fallback muzzle velocity when no GunSystem is present.
            return _gun != null ? _gun.muzzleVelocity : 830f;
        }

        /// <summary>Iteratively intercept a lead point for the gun; outputs the direction the gun should fire.</summary>
        Vector3 SolveGunAim(Aircraft self, Vector3 pos, Aircraft target, out float t)
        {
            t = 0f;
            float v = BulletSpeed();
            Vector3 to = target.transform.position - pos;
            float range = to.magnitude;
            if (range < 1f) return Vector3.zero;
            float closing = v + Mathf.Max(0f, Vector3.Dot(self.core.velocity, to.normalized));
            // First time-of-flight guess is range over closing speed, with closing floored at 60
            // m/s and t clamped to 0..3 s. At 600 m with v = 830 and 170 m/s of our speed along
            // the line, t starts near 0.6 s.
            t = Mathf.Clamp(range / Mathf.Max(closing, 60f), 0f, 3f);
            Vector3 dir = to.normalized;
            for (int i = 0; i < 4; i++)
            {
                Vector3 tPos = target.transform.position + target.Velocity * t;
                // Bullets inherit our velocity, so it is subtracted out, and the drop over t is
                // added back upward. The gun direction is the remaining displacement divided by
                // the bullet's own travel v*t.
                Vector3 rel = tPos - pos - self.core.velocity * t - 0.5f * 9.81f * t * t * Vector3.down;
                float mag = v * t;
                if (mag < 1e-3f) return Vector3.zero;
                dir = (rel / mag).normalized;
                float r = (tPos - pos).magnitude;
                t = Mathf.Clamp(r / Mathf.Max(v + Vector3.Dot(self.core.velocity, dir), 60f), 0f, 3f);
            }
            // A solution more than about 84 degrees off the line of sight (dot below 0.1) is
            // rejected as no shot.
            return Vector3.Dot(dir, to.normalized) < 0.1f ? Vector3.zero : dir;
        }

        /// <summary>Desired world direction of the velocity vector (not the nose): lead pursuit of the target, or a wandering waypoint.</summary>
        Vector3 DesiredPath(Vector3 pos, Vector3 vel, out float dist)
        {
            dist = 9999f;
            Vector3 dir;
            if (_leashed && _leashedPlayer != null && _leashedPlayer.alive)
            {
                Vector3 to = _leashedPlayer.transform.position - pos;
                dist = to.magnitude;
                // Lead the leashed player by dist/780 s, capped at 2.2 s.
                float t = Mathf.Clamp(dist / 780f, 0f, 2.2f);
                Vector3 aim = _leashedPlayer.transform.position + _leashedPlayer.Velocity * t;
                return GroundAvoid((aim - pos).normalized, pos, vel);
            }
            if (target != null && target.alive)
            {
                Vector3 to = target.transform.position - pos;
                dist = to.magnitude;
                float t = Mathf.Clamp(dist / 780f, 0f, 2.2f);
                Vector3 aim = target.transform.position + target.Velocity * t;
                dir = (aim - pos).normalized;
            }
            else
            {
                // New waypoint every 22 s or once within 300 m (90000 is 300 squared).
                if (Time.time > _waypointUntil || (pos - _waypoint).sqrMagnitude < 90000f)
                {
                    Vector2 c = Random.insideUnitCircle.normalized * Random.Range(900f, 2400f);
                    // 900 to 2400 m away horizontally, altitude kept between 900 m and the
                    // ceiling.
                    _waypoint = new Vector3(pos.x + c.x, Mathf.Clamp(pos.y + Random.Range(-200f, 600f), 900f, ceiling), pos.z + c.y);
                    _waypointUntil = Time.time + 22f;
                }
                dir = (_waypoint - pos).normalized;
            }
            return GroundAvoid(dir, pos, vel);
        }

        /// <summary>
        /// Reactive collision avoidance: a bogey predicted to close inside ~30 m within
        /// 4 s turns the path away along the miss vector, never downward.
        /// </summary>
        Vector3 MidAirAvoid(Aircraft self, Vector3 pos, Vector3 vel, Vector3 vdir, Vector3 pathDir, float dt)
        {
            _avoidClock -= dt;
            if (_avoidClock <= 0f)
            {
                _avoidClock = 0.25f;
                _avoidBogey = null; _avoidTime = 99f;
                float nearest = 99f;
                var all = FindObjectsOfType<Aircraft>();
                for (int i = 0; i < all.Length; i++)
                {
                    var b = all[i];
                    if (b == null || b == self || !b.alive) continue;
                    Vector3 r = b.transform.position - pos;
                    Vector3 v = b.Velocity - vel;
                    float v2 = v.sqrMagnitude;
                    if (v2 < 1f) continue;
                    if (Vector3.Dot(r, v) >= 0f) continue;
                    // tca is negative while closing, so t = -tca is the time to closest approach.
                    // The distance at that moment is |r - v*tca|, and only bogeys inside 30 m
                    // within 4 s count; the soonest one wins.
                    float tca = Vector3.Dot(r, v) / v2;
                    float t = -tca;
                    if (t < 0f || t > AvoidReactionSeconds) continue;
                    if ((r - v * tca).magnitude > AvoidMissMetres) continue;
                    if (t < nearest) { nearest = t; _avoidBogey = b; _avoidTime = t; }
                }
            }
            if (_avoidBogey == null || !_avoidBogey.alive) return pathDir;

            Vector3 rel = _avoidBogey.transform.position - pos;
            Vector3 rv = _avoidBogey.Velocity - vel;
            float tcaNow = Vector3.Dot(rel, rv) / Mathf.Max(rv.sqrMagnitude, 1f);
            // From the bogey's closest-approach point back to us: the side to escape to.
            Vector3 miss = rv * tcaNow - rel;
            if (miss.sqrMagnitude < 4f)
                miss = Vector3.Cross(vdir, Vector3.Dot(vdir, Vector3.up) > 0.95f ? vdir + Vector3.right * 0.01f : Vector3.up);
            // Clamping y only after the fallback keeps the escape from ever pointing down.
            miss.y = Mathf.Max(miss.y, 0f); // escape upward, never dive into the ground
            if (miss.sqrMagnitude < 0.0001f) return pathDir;
            miss.Normalize();

            // Turn grows from 14 degrees with 4 s to go to 44 degrees at contact; 2 s out gives 29
            // degrees.
            float urgency = Mathf.Clamp01(1f - _avoidTime / AvoidReactionSeconds);
            float turn = 14f + 30f * urgency;
            Vector3 axis = Vector3.Cross(pathDir, miss);
            if (axis.sqrMagnitude < 1e-6f) return pathDir;
            // Rotating about pathDir x miss swings the path toward the miss side.
            return Quaternion.AngleAxis(turn, axis.normalized) * pathDir;
        }

        /// <summary>Low-altitude safety backup for AI pilots: pull up under full power
        /// when too low and not climbing fast enough.</summary>
        void ProtectGround(Aircraft self, ref PilotInput input, float dt)
        {
            if (self == null || !self.alive || self.grounded) return;
            if (self.ClimbOutLeft > 0f) return;
            Vector3 p = self.transform.position;
            Airfield nearField = Airfield.Under(p, 200f);
            // Height is over a field deck within 200 m, otherwise over y = 0.
            float groundY = nearField != null ? nearField.deckY : 0f;
            float agl = p.y - groundY;

            float safeAlt = minAltitude * 0.75f;
            if (agl > safeAlt) return;

            FlightCore core = self.core;
            // Required climb rate grows with depth below safeAlt: with minAltitude 420, safeAlt is
            // 315, and at 215 m the ask is 25 + 3 = 28 m/s.
            float needVy = Mathf.Clamp(((safeAlt - agl) * 0.35f), 0f, 25f) + 3f;
            if (core.velocity.y >= needVy) return;

            float spd = Mathf.Max(new Vector2(core.velocity.x, core.velocity.z).magnitude, 35f);
            float targetPitchDeg = Mathf.Atan2(needVy, spd) * Mathf.Rad2Deg;
            float curPitchDeg = Mathf.Asin(Mathf.Clamp(core.Forward.y, -1f, 1f)) * Mathf.Rad2Deg;
            // Max keeps any stronger pull already commanded and only ever adds nose-up.
            input.pitch = Mathf.Max(input.pitch, Mathf.Clamp((targetPitchDeg - curPitchDeg) * 0.075f, 0f, 1f));
            input.throttle = 1f;
            input.boost = false;
        }

        Vector3 GroundAvoid(Vector3 dir, Vector3 pos, Vector3 vel)
        {
            // Height here is raw y, not over a field deck.
            float agl = pos.y;
            float safe = minAltitude * 1.8f;
            if (agl > safe) return dir;
            // Blend the path toward a climb that gets back above the floor.
            float needVy = (minAltitude + 120f - agl) / 4f;
            if (vel.y >= needVy) return dir;
            float spd = Mathf.Max(new Vector2(vel.x, vel.z).magnitude, 40f);
            float climbPitch = Mathf.Atan2(needVy, spd) * Mathf.Rad2Deg;
            Vector3 horiz = new Vector3(dir.x, 0, dir.z);
            if (horiz.sqrMagnitude < 0.0001f) horiz = Vector3.forward;
            horiz.Normalize();
            Vector3 up = horiz * Mathf.Cos(climbPitch * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(climbPitch * Mathf.Deg2Rad);
            float urgency = Mathf.Clamp01((safe - agl) / (safe - minAltitude));
            // The 1.3 factor reaches a full blend about 77% of the way down from the safe height
            // toward minAltitude.
            return Vector3.Slerp(dir, up.normalized, Mathf.Clamp01(urgency * 1.3f)).normalized;
        }
    }
}
