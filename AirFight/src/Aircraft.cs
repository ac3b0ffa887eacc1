using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// Awake reads this Rigidbody without a null check.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class Aircraft : MonoBehaviour
    {
        [Header("Flight")]
        public FlightCore core = new FlightCore();
        public int team;
        public bool isPlayer;
        public string callsign = "Pilot";
        public string modelName = "Aircraft";
        public int engineCount = 1;
        public AirframeDims dims = AirframeDims.P40;

        [Header("Damage")]
        public DamageSystem damageSystem;
        public DamageMode damageMode;

        [Header("Temperatures")]
        public EngineHeat heat = new EngineHeat();
        /// <summary>Jet exhaust gas temperature in °C, on a thermal lag.</summary>
        public float EgtC { get; private set; } = 320f;

        [Header("Visual")]
        public Transform prop;
        public float propRpm = 1f;
        float _engineRpm = 0.35f;
        /// <summary>0..1 engine drive on a spool lag; falls to 0 once the engines are out.</summary>
        public float EngineRpm01 => _engineRpm;
        /// <summary>Oil temperature in °C.</summary>
        public float OilTempC => heat.oilC;
        /// <summary>Engine coolant temperature in °C.</summary>
        public float EngineTempC => heat.engC;
        /// <summary>True while fuel is leaking.</summary>
        public bool LeakAlarm => damageSystem != null && damageSystem.FuelLeaking;

        public Vector3 Velocity => core.velocity;
        public float SpeedKmh => core.SpeedKmh;
        public float Altitude => transform.position.y;
        public bool Stalled => core.stalled;
        public float Stall01 => core.Stall01;
        public bool OverStressed => core.OverSpeed01 > 0.5f;
        public string LastImpactZone { get; private set; }
        public float HealthPercent => damageSystem == null ? 1f : 1f - damageSystem.TotalDamage01;
        public float RotateSpeedKmh => core.RotateSpeed(RotatePitchDeg) * 3.6f;
        public bool FlapsDown => pilot is PlayerPilot playerPilot && playerPilot.FlapsDown;
        public float GearTravel01 => _gearRig == null ? (gearDown ? 1f : 0f) : _gearRig.travel;
        public bool GearInTransit => gearDown ? GearTravel01 < 0.985f : GearTravel01 > 0.015f;

        public IPilot pilot;
        public GunSystem guns;

        public float repairTimeLeft = -1f;
        public Rigidbody rb;
        ParticleSystem _smoke, _fire, _bellyFx;
        bool _dying, _ghost;
        float _deadTimer;
        float _overstress;
        float _pinTimer;
        Vector3 _pinProbe;
        public string killCause;
        public bool alive = true;

        public const float RepairSeconds = 30f;
        public const float StoppedSpeed = 0.05f;
        public const float TakeoffRunMetres = 380f;
        public const float RotateKmh = 165f;
        const float RotatePitchDeg = 9f;
        const float RotatePitchRate = 9f;
        const float TakeoffLockSeconds = 5f;
        const float ClimbOutAoaDeg = 7f;
        const float ClimbOutPitchCapDeg = 14f;

        [System.NonSerialized] public float debugGroundPitch = float.NaN;
        [System.NonSerialized] public float debugGroundSteer = float.NaN;

        public System.Action<Aircraft, Aircraft> OnKilled;

        void Awake()
        {
            rb = GetComponent<Rigidbody>();
            // The flight model moves the body itself, so PhysX adds no gravity or drag.
            rb.useGravity = false;
            rb.drag = 0; rb.angularDrag = 0;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous dynamic detection keeps fast airframes from passing through thin
            // colliders between steps.
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        }

        public void Launch(Quaternion rot, float speed)
        {
            core.Reset(transform.position, rot, speed);
            transform.rotation = rot;
            rb.isKinematic = false;
            rb.position = transform.position;
            rb.rotation = rot;
            rb.velocity = core.velocity;
            rb.angularVelocity = Vector3.zero;
            _overstress = 0f;
            killCause = null;
            _pinTimer = 0f;
            // The probe starts at the spawn position so the first pin check does not measure from
            // where the aircraft was before.
            _pinProbe = rb.position;
            _engineRpm = 0.35f;
            _overheated = false;
            _boostRun = 0f; _coolTimer = 0f; afterburner = false;
            heat.Reset();
            if (damageSystem == null) damageSystem = new DamageSystem();
            MeasureDims();
            ApplyShadowBudget();
            damageSystem.Init(this, PartCatalog.ForAirframe(core.isJet, engineCount),
                              GameManager.I != null ? GameManager.I.damageMode : DamageMode.Arcade);
            // Mirrors the mode the damage system actually took.
            damageMode = damageSystem.mode;
            grounded = false;
            field = null;
            nearEnemyField = null;
            repairTimeLeft = -1f;
            repairFlash = 0f;
            groundSpeed = 0f;
            _repairDone = false;
            _takeoffLock = 0f;
            _climbOut = 0f;
            // Clearing the flag here makes BellyOffset re-measure the current visual before the
            // gear rig is built from it.
            _bellyKnown = false;
            BellyOffset();
            EnsureGearRig();
            _groundPitch = 0f; _groundYaw = 0f; _deckLeft = -1f; _rotateLatched = false;
            CacheBodyPoints();
            if (core.isJet) JetExhaust.Attach(this);
        }

        bool _shadowBudgetDone;

        /// <summary>Airframes whose meshes exceed the triangle budget stop casting and receiving
        /// real-time shadows. Runs once per aircraft.</summary>
        public void ApplyShadowBudget()
        {
            if (_shadowBudgetDone) return;
            _shadowBudgetDone = true;

            int tris = 0;
            foreach (var mf in GetComponentsInChildren<MeshFilter>(true))
            {
                var m = mf.sharedMesh;
                if (m == null) continue;
                // Index count over three is the triangle count: 300,000 indices give 100,000
                // triangles.
                for (int s = 0; s < m.subMeshCount; s++) tris += (int)(m.GetIndexCount(s) / 3);
            }
            // A mesh set exactly at the budget already loses its shadows.
            if (tris < ShadowBudgetTris) return;

            foreach (var mr in GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null) continue;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
        }

        /// <summary>Shadow budget in triangles, applied per airframe.</summary>
        public const int ShadowBudgetTris = 100_000;

        /// <summary>Visual landing gear, posed by its travel.</summary>
        Gear.Rig _gearRig;

        void EnsureGearRig()
        {
            if (_gearRig != null) return;
            // The gear hangs at the measured belly depth below the pivot.
            _gearRig = Gear.Build(transform, prop, -BellyOffset());
            if (_gearRig != null) _gearRig.Pose(gearDown ? 1f : 0f);
        }

        /// <summary>Parks the aircraft on the runway at the given local position, ready to roll.</summary>
        public void LaunchFromRunway(Airfield f, float localZ)
        {
            Vector3 pos = f.FromLocal(0f, 2f, localZ);
            Quaternion rot = Quaternion.LookRotation(f.Axis, Vector3.up);
            transform.position = pos;
            transform.rotation = rot;
            Launch(rot, 0f);
            // Belly height is read only after Launch, because Launch clears the measured flag and
            // re-measures; computed before it, the park height would use the old airframe's value.
            pos = f.FromLocal(0f, BellyOffset() + 0.02f, localZ);
            grounded = true;
            field = f;
            groundDir = 1f;
            groundSpeed = 0f;
            gearDown = true;
            _groundPitch = 0f; _groundYaw = 0f; _deckLeft = -1f; _rotateLatched = false;
            repairTimeLeft = -1f;
            // Marked as already repaired so a fresh spawn never starts a repair timer.
            _repairDone = true;
            core.velocity = Vector3.zero;
            core.rotation = rot;
            // Kinematic while taxiing: GroundStep places the body directly each step.
            rb.isKinematic = true;
            rb.position = pos;
            rb.rotation = rot;
            transform.position = pos;
            transform.rotation = rot;
            _takeoffLock = 0f;
            _climbOut = 0f;
            Debug.Log($"[AirFight] {callsign}: parked on {f.name} runway at z {localZ:0}");
        }

        void FixedUpdate()
        {
            // A bailed-out airframe keeps flying here even though it is no longer alive.
            if (_ghost) { GhostStep(Time.fixedDeltaTime); return; }
            if (!alive) return;
            core.altitudeM = Mathf.Max(0f, transform.position.y);

            if (!grounded)
            {
                // A fast airframe that barely moves is pinned against geometry: treat it as an impact.
                float moved = (rb.position - _pinProbe).magnitude;
                _pinProbe = rb.position;
                float expected = Mathf.Max(core.Speed, 1f) * Time.fixedDeltaTime;
                if (core.Speed > 55f && moved < expected * 0.35f)
                {
                    _pinTimer += Time.fixedDeltaTime;
                    if (_pinTimer > 0.3f)
                    {
                        Crash(rb.position.y < 6f ? "Water" : "Terrain");
                        return;
                    }
                }
                else _pinTimer = 0f;
            }

            // With no pilot the aircraft flies at 0.75 throttle and centred controls.
            var input = pilot != null ? pilot.Poll(this, Time.fixedDeltaTime) : new PilotInput { throttle = 0.75f };
            if (grounded)
            {
                GroundStep(input, Time.fixedDeltaTime);
                if (guns != null) guns.Tick(input, Time.fixedDeltaTime);
                return;
            }

            float dt = Time.fixedDeltaTime;
            if (_climbOut > 0f)
            {
                // Takeoff climb assist: hold some nose-up until high enough or out of time.
                _climbOut -= dt;
                // Height is taken above the runway that was left, not above the ground underneath.
                float agl = transform.position.y - _takeoffDeckY;
                if (_climbOut <= 0f || agl > climbOutAgl) _climbOut = 0f;
                else
                {
                    float pitchDeg = Mathf.Asin(Mathf.Clamp(core.Forward.y, -1f, 1f)) * Mathf.Rad2Deg;
                    // Worked numbers: at 2° AoA the floor is 0.55 + 5 × 0.12 = 1.15, clamped to
                    // 0.9; at 7° it is 0.55; at 12° it is clamped to 0. Above 14° of pitch there
                    // is no floor. The floor only raises the stick, never lowers it.
                    float minPitch = pitchDeg > ClimbOutPitchCapDeg ? 0f
                        : Mathf.Clamp(0.55f + (ClimbOutAoaDeg - core.aoaDeg) * 0.12f, 0f, 0.9f);
                    if (input.pitch < minPitch) input.pitch = minPitch;
                }
            }

            bool wantsBoost = input.boost && core.boostFuel > 0.02f;
            afterburner = wantsBoost && !_overheated;
            if (_overheated)
            {
                _coolTimer -= dt;
                // Boost is forced off for the whole cooldown even while the pilot holds it.
                input.boost = false;
                if (_coolTimer <= 0f) { _overheated = false; _boostRun = 0f; }
            }
            else if (wantsBoost)
            {
                _boostRun += dt;
                // Ten seconds of continuous boost trips a ten-second lockout. Outside boost the
                // run heat bleeds at half rate, so 10 s of heat takes 20 s to clear.
                if (_boostRun >= BoostLimit) { _overheated = true; _coolTimer = CoolTime; }
            }
            else _boostRun = Mathf.Max(0f, _boostRun - dt * 0.5f);

            if (damageSystem != null)
            {
                damageSystem.Tick(dt);
                core.dmg = damageSystem.GetFlightModifiers();
                // Only the stick and rudder are zeroed; throttle still applies.
                if (core.dmg.pilotLocked) { input.pitch = 0f; input.roll = 0f; input.yaw = 0f; }
            }

            // Four substeps per fixed step: at 0.02 s each substep is 5 ms.
            const int substeps = 4;
            float sub = Time.fixedDeltaTime / substeps;
            for (int i = 0; i < substeps; i++) core.Step(input, sub);

            rb.velocity = core.velocity;
            // Angular velocity is zeroed so collision impulses never spin the body; attitude comes
            // only from the flight model.
            rb.angularVelocity = Vector3.zero;
            rb.MoveRotation(core.rotation);
            // Gear state is handed over after the step, so a change reaches the flight model from
            // the next step.
            core.gearDown = gearDown;
            CheckOverSpeed();
            if (guns != null) guns.Tick(input, Time.fixedDeltaTime);
            // Only the player or an aircraft cleared to land tries to touch down.
            if (isPlayer || landingClearance) TryLand();
        }

        /// <summary>Overspeed strains the fuselage and wings and finally breaks the airframe.</summary>
        void CheckOverSpeed()
        {
            float over = core.OverSpeed01;
            float dt = Time.fixedDeltaTime;
            if (over <= 0f)
            {
                _overstress = Mathf.Max(0f, _overstress - dt * 0.3f);
                return;
            }
            // Worked numbers: at half overspeed stress builds 0.275 per second; with none it
            // bleeds 0.3 per second.
            _overstress = Mathf.Min(1f, _overstress + over * dt * 0.55f);
            // Per second of full overspeed the fuselage takes 22, wing sections 30 and flaps 10.
            damageSystem?.GetPart(PartType.Fuselage)?.ApplyDamage(over * dt * 22f);
            if (damageSystem != null)
            {
                foreach (var part in damageSystem.parts)
                    if (part.def.isWingSection) part.ApplyDamage(over * dt * (part.def.isFlap ? 10f : 30f));
            }
            // Full overspeed breaks the airframe at once.
            if (over >= 1f) KillStructural("Overstress");
        }

        // ---------------------------------------------------------------- takeoff
        public bool grounded;
        public bool landingClearance;

        /// <summary>The takeoff climb assist holds the nose up until the airframe is this far
        /// above the runway it left.</summary>
        public float climbOutAgl;
        /// <summary>Longest the climb assist runs, in seconds.</summary>
        public float climbOutSeconds;

        /// <summary>Seconds of takeoff climb assist left, 0 when none.</summary>
        public float ClimbOutLeft => _climbOut;
        /// <summary>True while boost is locked out to cool down.</summary>
        public bool Overheated => _overheated;
        /// <summary>0..1 boost-run heat. 0 when cool.</summary>
        public float BoostHeat => Mathf.Clamp01(_boostRun / BoostLimit);
        /// <summary>Seconds until boost is allowed again, or 0.</summary>
        public float CoolRemaining => Mathf.Max(0f, _coolTimer);
        /// <summary>Always 0.</summary>
        public float StructuralDamage => 0f;

        /// <summary>+1 or -1: which way along the runway axis the airframe rolls.</summary>
        float groundDir = 1f;
        public bool gearDown = true;
        bool _gearWasDown = true;
        /// <summary>Distance ahead, in metres, before the rollout reaches the shore. -1 when not
        /// on the ground.</summary>
        float _deckLeft = -1f;

        public float groundSpeed;
        public float gearPrompt;
        public bool gearPromptBlocked;

        const float BellyFriction = 5.5f;
        const float BellyDrag = 0.1f;
        const float BrakeDecel = 14f;
        const float RollDrag = 2.5f;
        const float RollSpeed = 95f;
        const float GroundSteerRate = 40f;
        const float GroundSteerFade = 50f;
        const float GroundSteerMin = 0.45f;
        const float ShoreMargin = 12f;

        float _groundYaw;
        float _takeoffLock;
        float _groundPitch;
        bool _rotateLatched;

        public float GroundPitchDeg => _groundPitch;
        public float GroundYawDeg => _groundYaw;

        /// <summary>Lowest point of the cached body points in the given attitude, relative to the
        /// pivot. Falls back to the belly offset when no points are cached.</summary>
        float ContactY(Quaternion rot)
        {
            if (_bodyPts == null || _bodyPts.Length == 0) return -BellyOffset();
            // Starting at zero means the contact point is never above the pivot.
            float lowest = 0f;
            for (int i = 0; i < _bodyPts.Length; i++)
            {
                float y = (rot * _bodyPts[i]).y;
                if (y < lowest) lowest = y;
            }
            return lowest;
        }

        void CacheBodyPoints()
        {
            _bodyPts = null;
            var visual = transform.Find("Visual");
            if (visual == null) return;

            var filters = visual.GetComponentsInChildren<MeshFilter>();
            var pts = new Vector3[filters.Length * 8];
            var toLocal = Quaternion.Inverse(transform.rotation);
            int count = 0;
            foreach (var mf in filters)
            {
                if (mf.sharedMesh == null) continue;
                var b = mf.sharedMesh.bounds;
                var toWorld = mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z);
                    // Corners are kept in the root's local space so ContactY can rotate them by
                    // any attitude.
                    pts[count++] = toLocal * (toWorld.MultiplyPoint3x4(corner) - transform.position);
                }
            }
            if (count == 0) return;
            // Meshless filters leave unused slots; the array is trimmed to the filled corners.
            if (count < pts.Length) System.Array.Resize(ref pts, count);
            _bodyPts = pts;
        }

        Vector3[] _bodyPts;          // visual mesh bounds corners in the root's local space
        float _climbOut;             // takeoff nose lock remaining, seconds

        /// <summary>Deck height of the runway the airframe last left.</summary>
        float _takeoffDeckY;
        bool _repairDone;
        /// <summary>Last throttle the taxi model read, so a repair can tell an opened throttle
        /// from a stopped aircraft.</summary>
        float _throttleIn;
        /// <summary>True once the belly offset has been measured from the visual mesh.</summary>
        bool _bellyKnown;
        float _belly = 1.2f;

        /// <summary>How far the lowest point of the visual mesh sits below the transform origin.
        /// Measured once from the mesh bounds; keeps 1.2 m when there is no visual child.</summary>
        float BellyOffset()
        {
            // Measured once; Launch clears the flag so a new visual is re-measured.
            if (_bellyKnown) return _belly;
            _bellyKnown = true;

            var visual = transform.Find("Visual");
            if (visual == null) return _belly;

            float lowest = 0f;
            foreach (var mf in visual.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null) continue;
                var toRoot = transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                var b = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z);
                    float y = toRoot.MultiplyPoint3x4(corner).y;
                    if (y < lowest) lowest = y;
                }
            }

            // Clamp examples: a lowest point at -0.2 m gives 0.4 m; one at -5 m gives 3 m.
            _belly = Mathf.Clamp(-lowest, 0.4f, 3f);
            return _belly;
        }

        public float BellyHeight => BellyOffset();

        void MeasureDims()
        {
            var visual = transform.Find("Visual");
            if (visual == null) { dims = AirframeDims.P40; return; }

            bool any = false;
            Bounds bounds = default;
            foreach (var mf in visual.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null) continue;
                var toRoot = transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                var b = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                                             (i & 2) == 0 ? b.min.y : b.max.y,
                                             (i & 4) == 0 ? b.min.z : b.max.z);
                    var p = toRoot.MultiplyPoint3x4(corner);
                    // The first corner seeds the bounds, so the pivot is not pulled into them as a
                    // default Bounds would be.
                    if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                    else bounds.Encapsulate(p);
                }
            }
            dims = any ? AirframeDims.Measure(bounds, core.isJet) : AirframeDims.P40;
        }

        /// <summary>Where engine smoke comes from: the measured engine centre on a jet, a fixed
        /// spot on the nose otherwise.</summary>
        public Vector3 EngineAnchor
        {
            get
            {
                if (core.isJet && dims.valid)
                {
                    float mid = (dims.yMin + dims.yMax) * 0.5f;
                    float zc = (dims.engineZ0 + dims.engineZ1) * 0.5f;
                    return new Vector3(0f, mid, zc);
                }
                return new Vector3(0f, 0.1f, 3.4f);
            }
        }

        /// <summary>Where an engine fire plays from.</summary>
        public Vector3 FireAnchor
        {
            get
            {
                if (core.isJet && dims.valid)
                {
                    float mid = (dims.yMin + dims.yMax) * 0.5f;
                    float zc = (dims.engineZ0 + dims.engineZ1) * 0.5f;
                    return new Vector3(0f, mid, zc);
                }
                return new Vector3(0f, 0.2f, 3.2f);
            }
        }

        /// <summary>The enemy field the airframe is over, or null.</summary>
        public Airfield nearEnemyField;
        public float repairFlash;
        public float repairCancelFlash;
        public int TouchDownCount;

        /// <summary>Distance to the shore ahead of the rollout, -1 when not on the ground.</summary>
        public float DeckLeftAhead => _deckLeft;

        public Airfield field;

        public bool Repairing => grounded && @field != null && @field.team == team
                                 && repairTimeLeft > 0f && groundSpeed <= StoppedSpeed;
        public bool RepairWaiting => grounded && @field != null && @field.team == team
                                     && repairTimeLeft <= 0f && groundSpeed > StoppedSpeed && NeedsRepair();

        void UpdateFieldState(float dt)
        {
            if (_takeoffLock > 0f) _takeoffLock -= dt;
            var enemy = Airfield.ForTeam(1 - team);
            // The enemy is team 1 - team. Nearby means over its plateau with a 1400 m margin and
            // within 900 m of its deck height.
            nearEnemyField = enemy != null && enemy.OverPlateau(transform.position, 1400f)
                             && Mathf.Abs(transform.position.y - enemy.deckY) < 900f
                             ? enemy : null;
            if (repairFlash > 0f) repairFlash -= dt;
            if (repairCancelFlash > 0f) repairCancelFlash -= dt;

            if (grounded) TickGround(dt);
        }

        /// <summary>Touch down on the field under the airframe when close and slow enough; crash
        /// when the contact is not survivable.</summary>
        void TryLand()
        {
            var target = Airfield.OverLand(transform.position, ShoreMargin);
            if (target == null) return;

            float rest = target.deckY + BellyOffset();
            float h = transform.position.y - rest;
            // ContactY is negative, so this is true once the lowest body point in the current
            // attitude has sunk more than 0.2 m below the deck.
            bool nearContact = transform.position.y - (target.deckY - ContactY(core.rotation)) < -0.2f;
            bool goingDown = core.velocity.y < -0.6f;
            // During the post-takeoff lock only a real deck contact while sinking faster than 0.6
            // m/s can land, so a fresh lift-off is not caught straight back onto the runway.
            if (_takeoffLock > 0f && !(nearContact && goingDown)) return;
            if (!nearContact && h > 1.2f) return;
            bool gearDownward = gearDown && core.velocity.y < -0.3f;
            // With the gear down the airframe lands within 1.2 m of resting height while sinking;
            // with it up nothing happens until the body actually touches.
            if (!nearContact && !gearDownward) return;       // gear up: let the belly reach the deck

            float pitch = Mathf.Asin(Mathf.Clamp(core.Forward.y, -1f, 1f)) * Mathf.Rad2Deg;
            float bank = Mathf.Abs(core.BankAngle);
            // Survivable contact: under 112 m/s (about 403 km/h), sinking under 13 m/s, bank under
            // 28°, pitch between -16° and 22°.
            bool survivable = core.Speed < 112f && core.velocity.y > -13f &&
                              bank < 28f && pitch > -16f && pitch < 22f;
            if (!survivable)
            {
                // An unsurvivable approach crashes only when touching or within 0.9 m; higher up
                // it keeps flying and can still go around.
                if (nearContact || h < 0.9f) Crash("Terrain");
                return;
            }
            TouchDown(target);
        }

        void TouchDown(Airfield f)
        {
            TouchDownCount++;
            grounded = true;
            field = f;
            repairTimeLeft = -1f;
            repairFlash = 0f;
            _repairDone = false;

            // A gear-up landing damages the fuselage in proportion to speed.
            if (!gearDown)
            {
                // Worked numbers: gear up at 30 m/s takes 0.5 × 0.25 = 0.125 fuselage damage; 60
                // m/s or more caps it at 0.25.
                float belly = Mathf.Clamp01(core.velocity.magnitude / 60f);
                damageSystem?.GetPart(PartType.Fuselage)?.ApplyDamage(belly * 0.25f);
                Debug.Log("[AirFight] " + callsign + ": BELLY touchdown at " +
                          string.Format("{0:0} km/h - gear up, thrust pinned at zero", core.SpeedKmh));
            }

            Vector3 v = core.velocity;
            var horiz = new Vector3(v.x, 0f, v.z);
            var fwd = new Vector3(core.Forward.x, 0f, core.Forward.z);
            // If the nose points straight up or down, the horizontal velocity gives the heading,
            // and the runway axis when that is also near zero.
            if (fwd.sqrMagnitude < 1e-4f) fwd = horiz.sqrMagnitude > 1e-4f ? horiz : f.Axis;
            fwd.Normalize();

            // Roll direction along the runway, decided once at touchdown.
            var axis = f.Axis;
            // The runway can be used in either direction; the sign picks the end the airframe is
            // heading towards and stays fixed until it leaves the ground.
            groundDir = Vector3.Dot(fwd, axis) >= 0f ? 1f : -1f;
            float offAxis = Vector3.SignedAngle(axis * groundDir, fwd, Vector3.up);
            // Ground speed carried onto the runway is capped at 140 m/s.
            groundSpeed = Mathf.Clamp(horiz.magnitude, 0f, 140f);

            // Settle level, facing the way it was travelling, and hand over to the taxi model.
            var rot = Quaternion.LookRotation(fwd, Vector3.up);
            core.rotation = rot;
            core.velocity = fwd * groundSpeed;
            core.stalled = false;
            _groundPitch = 0f;
            _groundYaw = Mathf.Repeat(offAxis + 180f, 360f) - 180f;     // carry the run line forward if they arrive crabbing
            _deckLeft = -1f;
            _rotateLatched = false;
            _climbOut = 0f;

            transform.rotation = rot;
            rb.rotation = rot;
            rb.velocity = core.velocity;
            rb.isKinematic = true;
            // The pivot is set at deck height plus the belly offset plus 2 cm so the body rests on
            // the deck.
            rb.position = new Vector3(transform.position.x, f.deckY + BellyOffset() + 0.02f, transform.position.z);
            transform.position = rb.position;

            Debug.Log($"[AirFight] {callsign}: touched down at {f.name} ({groundSpeed * 3.6f:0} km/h) "
                      + (f.team == team ? "- own field" : "- ENEMY FIELD")
                      + (Mathf.Abs(_groundYaw) > 1f ? $", {_groundYaw:0} deg off the runway axis" : ""));
        }

        void GroundStep(PilotInput input, float dt)
        {
            // Without a field the aircraft drops back to flight.
            if (field == null) { grounded = false; return; }

            core.gearDown = gearDown;

            if (damageSystem != null)
                core.dmg = damageSystem.GetFlightModifiers();

            // Dust while sliding on the belly.
            if (!gearDown && groundSpeed > 4f)
            {
                if (_bellyFx == null)
                {
                    _bellyFx = Fx.MakeSmoke(transform, new Vector3(0, -1.4f, 0.5f),
                        new Color(0.92f, 0.78f, 0.55f, 1f), 34f, 0.7f, 1f);
                    _bellyFx.Play();
                }
                else if (!_bellyFx.isPlaying) _bellyFx.Play();
                var em = _bellyFx.emission;
                em.rateOverTime = Mathf.Lerp(12f, 60f, Mathf.Clamp01(groundSpeed / 60f));
            }
            else if (_bellyFx != null && _bellyFx.isPlaying)
                _bellyFx.Stop(true, ParticleSystemStopBehavior.StopEmitting);

            float throttle = Mathf.Clamp01(input.throttle);
            _throttleIn = throttle;
            // Gear up pins thrust at zero, but _throttleIn keeps the raw value so a repair in
            // progress still sees an opened throttle.
            if (!gearDown) throttle = 0f;
            core.throttle = throttle;

            // Belly slides on friction, brakes bite hard, otherwise the engine pulls up to its roll speed.
            float rollTarget = throttle * RollSpeed;
            // Worked numbers: sliding on the belly at 40 m/s gives -(5.5 + 0.1 × 40) = -9.5 m/s².
            // Gear down at full throttle accelerates at 4.2 m/s² up to 95 m/s, then coasts down at
            // 2.5 m/s².
            float accel = !gearDown ? -(BellyFriction + BellyDrag * groundSpeed)
                        : input.brake ? -BrakeDecel
                        : groundSpeed < rollTarget ? 4.2f * throttle : -RollDrag;
            groundSpeed = Mathf.Max(0f, groundSpeed + accel * dt);
            // Below 0.2 m/s a slowing aircraft snaps to a full stop.
            if (accel <= 0f && groundSpeed < 0.2f) groundSpeed = 0f;

            float rotate = core.RotateSpeed(RotatePitchDeg);
            // The nose comes up only with the throttle open and past rotate speed.
            bool throttleOpen = throttle > 0.55f;
            float longAuth = !float.IsNaN(debugGroundPitch) ? debugGroundPitch : input.pitch;
            // Stick demand is scaled by 1.8, so about 0.56 of back stick already asks for the full
            // 9°.
            float wantedPitch = throttleOpen ? Mathf.Clamp01(longAuth * 1.8f) : 0f;
            if (!throttleOpen || groundSpeed < rotate) wantedPitch = 0f;
            // Once the nose is up it stays up while the speed holds near rotate speed.
            float climbTarget = RotatePitchDeg * wantedPitch;
            if (_rotateLatched)
            {
                // The latch drops when the throttle closes or speed falls below 92% of rotate
                // speed; until then the current pitch is kept as a floor.
                if (!throttleOpen || groundSpeed < rotate * 0.92f) _rotateLatched = false;
                else climbTarget = Mathf.Max(climbTarget, _groundPitch);
            }
            // The pitch moves at 9°/s, so a full rotation takes one second.
            _groundPitch = Mathf.MoveTowards(_groundPitch, climbTarget, RotatePitchRate * dt);
            // The latch sets at half a degree, so a barely lifted nose is held.
            if (_groundPitch > 0.5f) _rotateLatched = true;

            float rud = !float.IsNaN(debugGroundSteer) ? debugGroundSteer : input.steer;
            // Steering authority fades with ground speed.
            float steerGain = Mathf.Lerp(1f, GroundSteerMin, Mathf.Clamp01(groundSpeed / GroundSteerFade));
            // Yaw is wrapped into -180..180 so it never grows without bound.
            _groundYaw = Mathf.Repeat(_groundYaw + rud * GroundSteerRate * steerGain * dt + 180f, 360f) - 180f;

            var axis = field.Axis * groundDir;
            var heading = Quaternion.AngleAxis(_groundYaw, Vector3.up) * axis;

            // Advance in the field's local frame.
            var lDir = field.InverseRotation * heading;
            var l = field.ToLocal(transform.position);
            l.x += lDir.x * groundSpeed * dt;
            l.z += lDir.z * groundSpeed * dt;

            // Past the shore the body is held at the shore edge and leaves the ground below.
            bool offDeck = false;
            float r = new Vector2(l.x, l.z).magnitude;
            // The shore edge is taken by bearing from the field centre, less a 12 m margin.
            float shore = field.ShoreRadius(Mathf.Atan2(l.z, l.x)) - ShoreMargin;
            if (r > shore)
            {
                offDeck = true;
                // The local point is scaled back onto the shore circle along its own bearing.
                if (r > 0.001f) { l.x *= shore / r; l.z *= shore / r; }   // push the body to the shore edge
            }

            _deckLeft = DeckRunOut(l, new Vector2(lDir.x, lDir.z));

            var rot = Quaternion.LookRotation(heading, Vector3.up) * Quaternion.Euler(-_groundPitch, 0f, 0f);

            var pos = field.FromLocal(l.x, 0f, l.z);
            // Stand the lowest body point on the deck in the current attitude.
            pos.y = field.deckY - ContactY(rot) + 0.02f;

            transform.position = pos;
            rb.position = pos;
            core.rotation = rot;
            transform.rotation = rot;
            core.velocity = heading * groundSpeed;

            // The body is normally kinematic on the ground; its velocity is written only when it
            // is not.
            if (!rb.isKinematic) rb.velocity = core.velocity;

            // Enough speed and pitch for the wings to carry the weight: off the deck.
            if (gearDown && _groundPitch > 1f
                && core.LiftAt(groundSpeed, _groundPitch) >= core.mass * 9.81f)
            {
                LiftOff(rot, pos, heading);
                return;
            }

            // Rolled past the shore: leave the ground without lift.
            if (offDeck) RunOffIsland(rot, pos, heading);
        }

        /// <summary>How far the rollout can run from a local point along a direction before it
        /// crosses the shore, probed in 48 m steps. Returns the probe length when the shore is
        /// never reached.</summary>
        float DeckRunOut(Vector3 l, Vector2 dir)
        {
            // A missing field or zero direction reports no run left.
            if (field == null || dir.sqrMagnitude < 1e-6f) return 0f;
            dir.Normalize();
            const float step = 48f;

            var origin = new Vector2(l.x, l.z);
            // At most 34 probes of 48 m, so the result never exceeds 1632 m.
            for (int i = 1; i <= 34; i++)
            {
                float d = i * step;
                var p = origin + dir * d;
                float pr = p.magnitude;
                // Points within a millimetre of the field centre are never treated as past the
                // shore.
                if (pr > 1e-3f && pr > field.ShoreRadius(Mathf.Atan2(p.y, p.x)) - ShoreMargin) return d;
            }
            return step * 34f;
        }

        void RunOffIsland(Quaternion rot, Vector3 pos, Vector3 heading)
        {
            // The field is copied before it is cleared so the log can still name it.
            var field = this.field;
            float speed = groundSpeed;
            float pitch = _groundPitch;
            _takeoffDeckY = field != null ? field.deckY : transform.position.y;

            grounded = false;
            this.field = null;
            repairTimeLeft = -1f;
            // Five seconds in which TryLand can catch only a real descending contact.
            _takeoffLock = TakeoffLockSeconds;
            // Running off the deck never gets the climb assist.
            _climbOut = 0f;
            _groundPitch = 0f; _groundYaw = 0f; _deckLeft = -1f; _rotateLatched = false;

            core.rotation = rot;
            core.velocity = heading * speed;
            core.stalled = false;
            core.PrimeAlpha(pitch);
            transform.position = pos;
            transform.rotation = rot;
            rb.isKinematic = false;
            rb.position = pos;
            rb.rotation = rot;
            rb.velocity = core.velocity;
            rb.angularVelocity = Vector3.zero;
            _pinTimer = 0f;
            _pinProbe = pos;

            Debug.Log($"[AirFight] {callsign}: ran off {(field != null ? field.name : "the deck")} at " +
                      string.Format("{0:0} km/h, nose {1:0} deg — nothing under the wheels", speed * 3.6f, pitch));
        }

        void LiftOff(Quaternion rot, Vector3 pos, Vector3 heading)
        {
            var field = this.field;
            string fieldName = field != null ? field.name : "runway";
            float speed = groundSpeed;
            float pitch = _groundPitch;
            _takeoffDeckY = this.field != null ? this.field.deckY : transform.position.y;
            // Only AI pilots get the takeoff climb assist.
            _climbOut = pilot is AIPilot ? climbOutSeconds : 0f;
            grounded = false;
            this.field = null;
            repairTimeLeft = -1f;
            _takeoffLock = TakeoffLockSeconds;
            _groundPitch = 0f; _groundYaw = 0f; _deckLeft = -1f; _rotateLatched = false;

            core.rotation = rot;
            core.velocity = heading * speed;
            core.stalled = false;
            // The flight model restarts at 1 g, level flight loading.
            core.gLoad = 1f;
            core.gearDown = gearDown;
            core.PrimeAlpha(pitch);
            transform.position = pos;
            transform.rotation = rot;
            rb.isKinematic = false;
            rb.position = pos;
            rb.rotation = rot;
            rb.velocity = core.velocity;
            rb.angularVelocity = Vector3.zero;
            _pinTimer = 0f;
            _pinProbe = pos;

            Debug.Log($"[AirFight] {callsign}: lifted off {fieldName} at " +
                      $"{speed * 3.6f:0} km/h, {pitch:0} deg nose up");
        }

        // ---------------------------------------------------------------- repair

        public bool NeedsRepair()
        {
            if (damageSystem == null) return false;
            // Damage above 0.2% is enough to call for a repair.
            if (damageSystem.TotalDamage01 > 0.002f) return true;
            if (damageSystem.FuelLeaking || damageSystem.burningCount > 0) return true;
            foreach (var part in damageSystem.parts)
                if (part.separated || part.state != default) return true;
            return false;
        }

        /// <summary>Standing still with the throttle closed on an own field repairs the aircraft
        /// after a while; moving or opening the throttle cancels it.</summary>
        void TickGround(float dt)
        {
            if (field == null) { grounded = false; return; }
            // Repairs happen only on an own-team field, and once per landing; TouchDown clears
            // _repairDone.
            if (field.team != team || _repairDone) return;

            bool throttleOpen = _throttleIn > 0.1f;
            bool rolling = groundSpeed > StoppedSpeed;
            // Any throttle above 0.1 or any rolling cancels a running repair and loses its
            // progress.
            if (throttleOpen || rolling)
            {
                if (repairTimeLeft > 0f)
                {
                    repairTimeLeft = -1f;
                    repairCancelFlash = 3f;
                    Debug.Log("[AirFight] " + callsign + ": repair aborted on " + field.name + " (" +
                              (throttleOpen ? "throttle opened" : "rolling") + ") - progress lost");
                }
                return;
            }

            if (!NeedsRepair()) return;
            // The 30 s timer starts on the first still frame with damage left.
            if (repairTimeLeft < 0f) repairTimeLeft = RepairSeconds;
            if (repairTimeLeft <= 0f) return;
            repairTimeLeft -= dt;
            if (repairTimeLeft > 0f) return;

            // Zero, not -1, so Repairing turns false while _repairDone stops a second repair on
            // this landing.
            repairTimeLeft = 0f;
            RepairAll();
            _repairDone = true;
            repairFlash = 4f;
            Debug.Log("[AirFight] " + callsign + ": repaired at " + field.name + " " +
                      string.Format("({0:0} s, every module back to Intact)", RepairSeconds));
        }

        public void RepairAll()
        {
            if (damageSystem != null) damageSystem.RepairAll();
            // The visual must be restored before the body points are cached again, since they are
            // read from the visual mesh bounds.
            Breakup.RestoreVisual(this);
            CacheBodyPoints();
            if (_smoke != null) _smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (_fire != null) _fire.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (prop != null) prop.gameObject.SetActive(true);
            // After a repair the engine restarts at 0.2 drive.
            _engineRpm = 0.2f;
            _overheated = false;
            _boostRun = 0f; _coolTimer = 0f; afterburner = false;
            heat.Reset();
            core.boostFuel = 1f;
            killCause = null;
        }

        // ---------------------------------------------------------------- damage effects

        void Update()
        {
            UpdateGearVisual(Time.deltaTime);
            // Moving the gear lever clears the gear prompt; raising it in flight shows it again.
            if (gearDown != _gearWasDown)
            {
                gearPrompt = 0f;
                gearPromptBlocked = false;
                // Raising the gear in flight shows the prompt for 5 seconds.
                if (!gearDown && !grounded && alive) gearPrompt = 5f;
                _gearWasDown = gearDown;
            }
            if (gearPrompt > 0f) gearPrompt -= Time.deltaTime;
            if (!alive)
            {
                if (_dying)
                {
                    float ddt = Time.deltaTime;
                    _deadTimer += ddt;
                    _engineRpm = Mathf.MoveTowards(_engineRpm, 0f, ddt * 1.6f);
                    if (prop != null && _engineRpm > 0.01f) prop.Rotate(0, 0, 2300f * _engineRpm * ddt, Space.Self);

                    if (_waterDeath)
                    {
                        // On water horizontal speed decays about 3 per second and the wreck sinks,
                        // accelerating at 1.5 m/s² to at most 4 m/s, under 9 m/s in total.
                        core.velocity.x *= 1f - 3f * ddt; core.velocity.z *= 1f - 3f * ddt;
                        core.velocity.y = Mathf.Max(core.velocity.y - 1.5f * ddt, -4f);
                        if (core.velocity.magnitude > 9f) core.velocity = core.velocity.normalized * 9f;
                    }
                    else
                    {
                        // Over land the wreck falls at 22 m/s² with 25% drag per second, capped at
                        // 90 m/s.
                        core.velocity += Vector3.down * (22f * ddt);
                        core.velocity *= 1f - 0.25f * ddt;
                        if (core.velocity.magnitude > 90f) core.velocity = core.velocity.normalized * 90f;
                    }
                    transform.position += core.velocity * ddt;
                    // The wreck never sinks below -100 m.
                    if (transform.position.y < -100f)
                    {
                        var p = transform.position; p.y = -100f; transform.position = p;
                        if (core.velocity.y < 0f) core.velocity.y = 0f;
                    }
                    if (!_shattered) transform.Rotate(new Vector3(70f, 45f, 130f) * ddt);

                    // The wreck is removed 7 seconds after death.
                    if (_deadTimer > 7f) Destroy(gameObject);
                }
                return;
            }

            UpdateEngine(Time.deltaTime);
            UpdateHeat(Time.deltaTime);
            UpdateDamageEffects();

            UpdateFieldState(Time.deltaTime);

            // Any height under 1.2 m ends the flight as a water crash.
            if (transform.position.y < 1.2f) Crash("Water");
        }

        void UpdateGearVisual(float dt)
        {
            if (_gearRig == null) return;
            float target = gearDown ? 1f : 0f;
            // Full gear travel takes 1.7 seconds.
            _gearRig.Pose(Mathf.MoveTowards(_gearRig.travel, target, dt / 1.7f));
        }

        // ---------------------------------------------------------------- engine

        /// <summary>Engine drive from throttle, speed, altitude and damage, followed with a spool
        /// lag: quicker up than down, quickest when the engines die.</summary>
        void UpdateEngine(float dt)
        {
            float engineDamage = damageSystem != null ? damageSystem.EngineDamage01 : 0f;
            bool enginesOut = damageSystem != null && damageSystem.EnginesOut;
            // Worked numbers: full throttle at 180 m/s gives 0.30 + 0.62 + 0.16 = 1.08, plus 0.08
            // with boost fuel; altitude and damage then scale it and the result is clamped to 1.
            // Engine damage of 0.5 halves it.
            float drive = 0.30f + 0.62f * Mathf.Clamp01(core.throttle)
                               + 0.16f * Mathf.Clamp01(core.Speed / 180f);
            if (core.boostFuel > 0.05f && core.throttle > 0.9f) drive += 0.08f;
            drive *= 0.30f + 0.70f * core.ThrustAltitudeMul;
            drive *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(engineDamage));
            drive = enginesOut ? 0f : Mathf.Clamp01(drive);

            // Spool time constants: 0.45 s up, 1.1 s down, 0.3 s when the engines are out. The
            // exponential blend keeps the rate independent of frame time.
            float lag = enginesOut ? 0.3f : drive > _engineRpm ? 0.45f : 1.1f;
            _engineRpm = Mathf.Lerp(_engineRpm, drive, 1f - Mathf.Exp(-dt / lag));
            // Snapped to zero once dead engines have spun down.
            if (enginesOut && _engineRpm < 0.004f) _engineRpm = 0f;

            propRpm = _engineRpm;
            if (prop == null) return;
            if (_engineRpm <= 0.01f) return;
            prop.Rotate(0, 0, 2300f * _engineRpm * dt, Space.Self);
        }

        const float BoostLimit = 10f;   // sustained boost, seconds
        const float CoolTime = 10f;     // how long it stays pinned once tripped

        float _boostRun;
        public bool afterburner;
        bool _overheated;
        float _coolTimer;

        void UpdateHeat(float dt)
        {
            // Without a damage system the heat model is stepped at idle.
            if (damageSystem == null) { heat.Step(0f, 0f, false, false, 0f, dt); return; }
            // Heat counts as boosting on throttle above 0.9 with fuel left, whether or not boost
            // is pressed.
            bool boosting = !_overheated && core.throttle > 0.9f && core.boostFuel > 0.02f;

            float ias = Mathf.Clamp01(core.Speed / 120f);
            if (core.isJet)
            {
                float rpm = Mathf.Clamp01(_engineRpm);
                // Worked numbers: full drive at 120 m/s or more, undamaged and not boosting, aims
                // at 300 + 480 - 70 = 710 °C; boosting raises it to 880 °C. The target is clamped
                // to 90..1050 °C and followed with a 1.6 s lag.
                float target = 300f + 480f * rpm + (boosting ? 170f : 0f) - 70f * ias
                             + 120f * damageSystem.EngineDamage01;
                if (damageSystem.EnginesOut) target = 120f;
                EgtC = Mathf.Lerp(EgtC, Mathf.Clamp(target, 90f, 1050f), 1f - Mathf.Exp(-dt / 1.6f));
            }
            else
            {
                heat.Step(_engineRpm, ias, boosting, damageSystem.FuelLeaking, damageSystem.EngineDamage01, dt);
            }
        }

        void UpdateDamageEffects()
        {
            if (damageSystem == null) return;
            float extDmg = 0f;
            bool burning = damageSystem.burningCount > 0;
            bool leaking = false;
            float engineDmg = 0f;
            foreach (var part in damageSystem.parts)
            {
                if (part.def.isFuel && part.leaking) leaking = true;
                if (part.type == PartType.Engine) engineDmg = Mathf.Max(engineDmg, part.Ratio);
                if (part.def.isExternal) extDmg = Mathf.Max(extDmg, part.Ratio);
            }

            // ----- smoke from the engine: damaged engines, damaged external parts, fuel leaks
            float engineSev = Mathf.Clamp01(Mathf.Max(engineDmg, extDmg, leaking ? 0.55f : 0f));
            // Smoke starts at 15% engine damage, 40% external damage or any fuel leak; a leak
            // alone reads as 0.55 severity.
            bool smoking = engineDmg > 0.15f || extDmg > 0.4f || leaking;
            if (smoking)
            {
                if (_smoke == null)
                {
                    _smoke = Fx.MakeSmoke(transform, EngineAnchor, new Color(0.42f, 0.42f, 0.40f, 1f), 28f, 1.35f, 3.2f);
                    _smoke.Play();
                }
                else if (!_smoke.isPlaying) _smoke.Play();
                var main = _smoke.main;
                main.startColor = Color.Lerp(new Color(0.68f, 0.67f, 0.64f, 1f),
                                             new Color(0.06f, 0.055f, 0.05f, 1f),
                                             Mathf.SmoothStep(0.12f, 1f, engineSev));
                // puffs grow with severity
                main.startSize = new ParticleSystem.MinMaxCurve(0.95f + 1.05f * engineSev, 1.45f + 1.25f * engineSev);
                main.maxParticles = 180;
                var em = _smoke.emission; em.rateOverTime = Mathf.Lerp(6f, 40f, Mathf.SmoothStep(0.08f, 1f, engineSev));
            }
            else if (_smoke != null && _smoke.isPlaying) _smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);

            // ----- flame for burning parts and badly damaged engines
            bool firing = (engineDmg > 0.75f || extDmg > 0.72f) || burning;
            if (firing)
            {
                if (_fire == null)
                {
                    _fire = Fx.MakeFire(transform, FireAnchor, 26f, 0.9f);
                    _fire.Play();
                }
                else if (!_fire.isPlaying) _fire.Play();
                float flicker = 0.8f + 0.2f * Mathf.PerlinNoise(Time.time * 11.5f, 0.5f);
                // Worked numbers: a burning part with no external damage gives (0 - 0.6) / 0.4 +
                // 0.4 = -1.1, clamped to 0, so 4 puffs per second; external damage of 1 gives the
                // full 40.
                var em = _fire.emission; em.rateOverTime = Mathf.Lerp(4f, 40f, Mathf.Clamp01((extDmg - 0.6f) / 0.4f + (burning ? 0.4f : 0f))) * flicker;
                var main = _fire.main; main.startSize = new ParticleSystem.MinMaxCurve(0.5f + 0.3f * flicker, 0.9f + 0.55f * flicker);
            }
            else if (_fire != null && _fire.isPlaying) _fire.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        /// <summary>Ends the flight on impact with the ground or the sea.</summary>
        public void Crash(string cause)
        {
            if (!alive) return;
            // The first recorded cause is kept.
            if (!string.IsNullOrEmpty(cause) && string.IsNullOrEmpty(killCause)) killCause = cause;
            // Impact zone
            Vector3 nLocal = transform.InverseTransformDirection(core.velocity.normalized);
            // A velocity more than 0.4 forward in local space means a nose-first impact; more than
            // 0.4 sideways strikes a wing.
            string zone = nLocal.z > 0.4f ? "engine" :
                          Mathf.Abs(nLocal.x) > 0.4f ? (nLocal.x > 0 ? "wingR" : "wingL") : "body";
            LastImpactZone = zone;

            if (cause == "Water")
            {
                _waterDeath = true;
                // Water kills almost all horizontal speed and sets a 2 m/s sink.
                core.velocity = new Vector3(core.velocity.x * 0.02f, -2f, core.velocity.z * 0.02f);
                if (core.velocity.magnitude > 9f) core.velocity = core.velocity.normalized * 9f;
                rb.velocity = core.velocity;
                if (transform.position.y < -100f)
                {
                    var p = transform.position; p.y = -100f; transform.position = p;
                    rb.position = p;
                }
            }

            // Hard impact damages the struck zone
            damageSystem?.ApplyCollision(zone, 1f);
            if (alive)
            {
                Fx.Explosion(transform.position, 1.5f);
                // A crash credits nobody and always explodes.
                Kill(-1, false);
            }
        }

        // ================================================================
        //  MID-AIR: collisions between two aircraft are handled once per pair and frame, and
        //  damage both sides.

        int _midAirFrame = -1;

        static Vector3 LocalContactFor(string zone) =>
            zone switch
            {
                "engine" => new Vector3(0f, 0f, 3.4f),
                "tail" => new Vector3(0f, 0.4f, -3.4f),
                "wingR" => new Vector3(3.2f, 0f, 0f),
                "wingL" => new Vector3(-3.2f, 0f, 0f),
                _ => new Vector3(0f, -0.5f, 0f),
            };

        /// Average of Unity's contact points, already in world space. Falls back to the collider's
        /// centre when no contacts were recorded.
        static Vector3 ContactPoint(Collision c)
        {
            var cs = c.contacts;
            if (cs == null || cs.Length == 0) return c.collider.bounds.center;
            var sum = Vector3.zero;
            foreach (var t in cs) sum += t.point;
            return sum / cs.Length;
        }

        void OnCollisionEnter(Collision c)
        {
            if (_ghost) { GhostCrash(); return; }
            if (!alive || c.collider == null) return;

            // Another aircraft?
            var other = c.collider.GetComponentInParent<Aircraft>();
            if (other != null)
            {
                if (other == this || !other.alive) return;
                float closing = c.relativeVelocity.magnitude;
                // Contacts closing under 25 m/s are ignored.
                if (closing < 25f) return;

                // Handle each pair once, whichever body reports first, and damage both sides.
                if (_midAirFrame == Time.frameCount) return;
                _midAirFrame = Time.frameCount;
                other._midAirFrame = Time.frameCount;

                var point = ContactPoint(c);
                var away = (transform.position - other.transform.position);
                // If both centres coincide the push goes straight back along this aircraft's tail.
                if (away.sqrMagnitude < 0.01f) away = -transform.forward;
                away.Normalize();

                HandleMidAir(point, away, closing);
                if (other.alive) other.HandleMidAir(point, -away, closing);
                return;
            }

            int terrainLayer = LayerMask.NameToLayer("Terrain");
            bool terrain = c.collider.gameObject.layer == terrainLayer;
            if (!terrain)
            {
                // Anything other than terrain counts only above 30 m/s closing.
                if (c.relativeVelocity.magnitude < 30f) return;   // gentle bumps aren't impacts
            }
            // Water is below y≈6 (coast edge); land piece or terrain above that
            bool water = terrain && c.collider.bounds.max.y < 6f;
            Crash(water ? "Water" : "Terrain");
        }

        /// <summary>Called on both sides of a mid-air. Sheds parts near the contact, damages the
        /// struck zone and pushes the airframe away, scaled by the closing speed.</summary>
        void HandleMidAir(Vector3 point, Vector3 away, float closing)
        {
            string zone = ZoneOf(transform.InverseTransformPoint(point));
            LastImpactZone = zone;

            // Worked numbers: 25 m/s closing gives 0, 105 m/s gives 0.5, 185 m/s or more gives 1;
            // collision damage then runs from 0.4 to 1.3.
            float sev = Mathf.Clamp01((closing - 25f) / 160f);
            int n = Breakup.Shed(this, point, away, sev, zone);
            DebrisCount += n;

            float pct = Mathf.Lerp(0.4f, 1.3f, sev);
            if (killCause == null) killCause = "Mid-air";
            damageSystem?.ApplyCollision(zone, pct);

            if (alive)
            {
                // The push is up to 14 m/s away from the other aircraft plus up to 4 m/s at
                // random, with up to 9° of random twist.
                core.velocity += away * (sev * 14f) + UnityEngine.Random.insideUnitSphere * (sev * 4f);
                core.rotation *= UnityEngine.Quaternion.Euler(UnityEngine.Random.insideUnitSphere * sev * 9f);
                rb.velocity = core.velocity;
                Fx.Explosion(point, 0.5f + sev);
            }
        }

        /// <summary>The pilot bails out: the aircraft counts as lost, and the empty airframe flies on
        /// until it hits something.</summary>
        public void GhostOut(int killerTeam)
        {
            if (!alive) return;
            // No longer alive, but _ghost keeps FixedUpdate flying it.
            alive = false;
            _ghost = true;
            // Not dying yet, so Update leaves the death fall alone until the airframe comes down.
            _dying = false;
            grounded = false;
            field = null;
            repairTimeLeft = -1f;
            if (_fire != null) _fire.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (guns != null) guns.enabled = false;

            rb.isKinematic = false;
            rb.velocity = core.velocity;

            // The loss is reported at bailout, not when the empty airframe hits.
            OnKilled?.Invoke(this, null);
            if (GameManager.I != null) GameManager.I.OnAircraftKilled(this, killerTeam);
            Debug.Log($"[AirFight] {callsign}: bailed out — airframe glides on at " +
                      $"{core.Speed:0} m/s");
        }

        /// <summary>With nobody at the controls the airframe flies on at zero throttle.</summary>
        void GhostStep(float dt)
        {
            core.altitudeM = Mathf.Max(0f, transform.position.y);
            var stick = new PilotInput { throttle = 0f };
            const int substeps = 4;
            float sub = dt / substeps;
            for (int i = 0; i < substeps; i++) core.Step(stick, sub);

            rb.velocity = core.velocity;
            rb.angularVelocity = Vector3.zero;
            rb.MoveRotation(core.rotation);

            if (transform.position.y < 1.2f) GhostCrash();
        }

        void GhostCrash()
        {
            // Runs only once per bailout.
            if (!_ghost) return;
            _ghost = false;
            killCause = string.IsNullOrEmpty(killCause) ? "Terrain" : killCause;
            Fx.Explosion(transform.position, 2f);
            if (_fire == null) _fire = Fx.MakeFire(transform, Vector3.zero, 60f, 1.6f);
            _fire.Play();

            int n = Breakup.ShatterAll(this, transform.position, -transform.forward, 0.9f, false);
            DebrisCount += n;
            _shattered = true;
            if (prop != null) prop.gameObject.SetActive(false);
            // Colliders off and kinematic so the wreck no longer collides; Update moves it from
            // here on.
            foreach (var col in GetComponentsInChildren<Collider>()) col.enabled = false;
            rb.isKinematic = true;
            core.velocity = Vector3.zero;

            _dying = true;
            _deadTimer = 0f;
            _waterDeath = false;
            Debug.Log($"[AirFight] {callsign}: bailed-out airframe came down, {n} fragments");
        }

        /// <summary>Structural death: credited to a recent attacker if there is one, otherwise
        /// to nobody.</summary>
        public void KillStructural(string cause)
        {
            if (!alive) return;
            if (string.IsNullOrEmpty(killCause)) killCause = cause;
            // The last attacker is credited only inside the 20 s window.
            Kill(FreshAttacker ? lastAttackerTeam : -1);
        }

        /// <summary>
        /// Kill the aircraft. <paramref name="killerTeam"/> names who scores the kill; -1 when
        /// nobody is known.
        /// </summary>
        public void Kill(int killerTeam, bool quiet = false)
        {
            if (!alive) return;
            alive = false;
            _dying = true;
            grounded = false;
            field = null;
            repairTimeLeft = -1f;

            if (!quiet)
            {
                Fx.Explosion(transform.position, 2.2f);
                Fx.Explosion(transform.position + UnityEngine.Random.insideUnitSphere * 3f, 1.2f);
                if (_fire == null) _fire = Fx.MakeFire(transform, Vector3.zero, 60f, 1.6f);
                _fire.Play();
            }
            else if (_fire != null) _fire.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            if (guns != null) guns.enabled = false;

            // The airframe comes apart; water deaths and quiet kills break up less.
            float severity = quiet ? 0.3f : (_waterDeath ? 0.35f : 0.9f);
            int n = Breakup.ShatterAll(this, transform.position, -transform.forward, severity, _waterDeath || quiet);
            DebrisCount += n;
            _shattered = true;
            if (prop != null) prop.gameObject.SetActive(false);
            Debug.Log($"[AirFight] {callsign}: shattered into {n} fragments " +
                      $"({killCause ?? "combat"}), total debris {DebrisCount}");
            foreach (var col in GetComponentsInChildren<Collider>()) col.enabled = false;
            rb.isKinematic = true;

            OnKilled?.Invoke(this, null);

            if (GameManager.I != null) GameManager.I.OnAircraftKilled(this, killerTeam);
        }

        /// <summary>Which zone of the airframe a local point falls in.</summary>
        public static string ZoneOf(Vector3 lp)
        {
            // Tested in order: the nose box wins over the tail, both over the wings.
            if (lp.z > 2.6f && Mathf.Abs(lp.x) < 1.1f) return "engine";
            if (lp.z < -3.2f) return "tail";
            if (Mathf.Abs(lp.x) > 2.2f) return lp.x > 0f ? "wingR" : "wingL";
            return "body";
        }

        public int DebrisCount { get; private set; }

        // ---------------------------------------------------------------- credit window

        /// <summary>Seconds after a hit during which a death is still credited to the attacker.</summary>
        public const float CreditWindow = 20f;
        bool _waterDeath, _shattered;

        public Aircraft lastAttacker;
        public bool suppressKillFeed;

        /// <summary>Record that a bullet from an enemy team just reached us.</summary>
        public void NoteAttack(int fromTeam, Aircraft from)
        {
            // Hits with no team or from the own team are never recorded.
            if (fromTeam < 0 || fromTeam == team) return;
            lastAttackerTeam = fromTeam;
            lastAttacker = from;
            lastHitTime = Time.time;
        }

        /// <summary>
        /// Called for every bullet that strikes this airframe: counts it for the statistics,
        /// remembers the attacker, then hands the hit to the damage system.
        /// </summary>
        public void OnBulletHit(Vector3 worldPoint, Vector3 worldNormal, Vector3 bulletDir,
            AmmoConfig ammo, int fromTeam, Aircraft from = null)
        {
            if (!alive) return;
            // Only hits from another team are counted.
            if (Capture.CountGunStats && fromTeam != team) Capture.DebugHits++;
            NoteAttack(fromTeam, from);
            damageSystem?.ResolveHit(worldPoint, worldNormal, bulletDir, ammo, fromTeam, from);
        }

        /// <summary>
        /// True while a recent attacker can be credited.
        /// </summary>
        public bool FreshAttacker => lastAttackerTeam >= 0 && Time.time - lastHitTime < CreditWindow;

        /// <summary>
        /// Team of the most recent attacker, set by <see cref="NoteAttack"/>. -1 when nobody has
        /// hit us.
        /// </summary>
        public int lastAttackerTeam = -1;
        public float lastHitTime = -999f;
    }
}
