using System.Collections.Generic;
using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// Guided missile: launched under the wing it is carried from, drops on a short rail for the first
    /// 0.22 s, then ignites with a motor plume and steers toward its target.
    ///
    /// Flight model: the nose slews toward a lead point on the target at most turnRateDeg per second;
    /// speed builds at accelMs2 up to speedMs. Without a lock the missile flies on and slowly noses down.
    /// </summary>
    public class Missile : MonoBehaviour
    {
        public static readonly List<Missile> Active = new List<Missile>();
        public const float RailTime = 0.22f;

        public MissileSpec spec;
        public Aircraft owner;
        public Aircraft target;
        public float speed;
        public float age;
        public bool detonated;
        /// <summary>
        /// Cleared when the target is gone or dead, when a flare decoys an IR seeker, or whenever the
        /// SARH lock geometry fails on a step (see MissileLogic.SarhLockHeld).
        /// </summary>
        public bool locked = true;
        Vector3 _dir;
        ParticleSystem _trail;
        float _decoyCheck;
        Vector3 _railVel;
        bool _ignited;
        Transform _plume;
        Light _motorLight;
        public bool Ignited => _ignited;

        /// <summary>Current plume length (m); 0 before ignition.</summary>
        public float PlumeLength
        {
            get
            {
                if (_plume == null || !_plume.gameObject.activeSelf) return 0f;
                // The plume cone is 1 m long, so its z scale is the plume length in metres.
                return _plume.localScale.z;
            }
        }

        public void Launch(MissileSpec s, Aircraft from, Aircraft at, Vector3 pos, Quaternion rot, Vector3 railDrop)
        {
            spec = s; owner = from; target = at;
            transform.position = pos; transform.rotation = rot;
            _dir = rot * Vector3.forward;
            // Example: an owner at 250 m/s launches at 212.5 m/s. Anything under 140 m/s is raised
            // to 140, and an ownerless launch uses 200.
            speed = Mathf.Max(140f, from != null ? from.core.Speed * 0.85f : 200f);
            // Over the 0.22 s rail this adds 0.57 m of downward drop on top of railDrop.
            _railVel = railDrop + Vector3.down * 2.6f;
            age = 0f; detonated = false;
            // A launch with no target starts unlocked and flies unguided.
            locked = at != null;
            gameObject.layer = LayerMask.NameToLayer("Aircraft");
            // OnDestroy removes the missile again, so Active holds only live launched missiles.
            Active.Add(this);
            BuildBody();
            var tl = new GameObject("Trail"); tl.transform.SetParent(transform, false);
            tl.transform.localPosition = Vector3.back * 1.4f;
            _trail = Fx.MakeSmoke(tl.transform, Vector3.zero, new Color(0.9f, 0.92f, 0.95f, 0.7f), 100f, 1.9f, 2.4f);
        }

        void BuildBody()
        {
            gameObject.AddComponent<MeshFilter>().sharedMesh = MissileShape.Get();
            var mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterials = MissileRack.Materials;        // [skin, seeker, fins] indexed by submesh
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            var go = new GameObject("Plume");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.back * 1.16f;      // cone vertices carry their own z
            go.AddComponent<MeshFilter>().sharedMesh = MissileShape.Plume();
            var pm = go.AddComponent<MeshRenderer>();
            pm.sharedMaterial = Fx.Additive;
            pm.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pm.receiveShadows = false;
            go.SetActive(false);
            _plume = go.transform;

            var ml = new GameObject("MotorLight");
            ml.transform.SetParent(transform, false);
            ml.transform.localPosition = Vector3.back * 1.4f;
            _motorLight = ml.AddComponent<Light>();
            _motorLight.type = LightType.Point;
            _motorLight.color = new Color(1f, 0.62f, 0.28f);
            _motorLight.range = 14f;
            _motorLight.intensity = 0f;
            _motorLight.shadows = LightShadows.None;
            _motorLight.renderMode = LightRenderMode.ForcePixel;
        }

        void Update()
        {
            if (detonated) return;
            // Capping the step at 0.05 s bounds how far the missile moves between fuse checks. At
            // 1050 m/s one step travels at most 52.5 m, against fuse radii of 14 to 20 m.
            Step(Mathf.Min(Time.deltaTime, 0.05f));
        }

        /// <summary>One deterministic step — headless probes use this; gameplay uses Update/Time.</summary>
        public void ProbeStep(float dt)
        {
            if (detonated) return;
            Step(dt);
        }

        void Step(float dt)
        {
            age += dt;
            if (age > spec.lifeS) { Explode(false); return; }

            // The rail phase counts toward lifeS but does no lock check, guidance or fuse test.
            // The missile simply moves with the owner's velocity plus the drop.
            if (age < RailTime)
            {
                // ride the launch rail, falling away from the wing
                Vector3 vel = owner != null ? owner.Velocity : Vector3.zero;
                transform.position += (vel + _railVel) * dt;
                return;
            }
            if (!_ignited) Ignite();

            // re-evaluate the lock each step: SARH needs the launcher's geometry, IR can be decoyed by flares
            if (target == null || !target.alive) { locked = false; }
            else if (spec.seeker == SeekerType.SARH)
            {
                // The chaff burst is consumed only when the owner still exists and is alive,
                // because the && stops evaluation before ConsumeChaffBurst otherwise.
                locked = owner != null && owner.alive && MissileLogic.SarhLockHeld(spec,
                    owner.transform.position, owner.transform.forward,
                    target.transform.position, target.Velocity,
                    Countermeasures.ConsumeChaffBurst(target), Random.value);
            }
            else
            {
                _decoyCheck -= dt;
                if (_decoyCheck <= 0f)
                {
                    _decoyCheck = 0.12f;   // IR seekers check for flares every 0.12 s
                    // The && short-circuits, so FlareDecoys runs only when a flare burst was
                    // consumed in this 0.12 s window. _decoyCheck starts at 0, so the first check
                    // happens on the first step after the rail.
                    if (Countermeasures.ConsumeFlareBurst(target) && MissileLogic.FlareDecoys(spec, transform.position, _dir,
                            target.transform.position, Countermeasures.LastFlarePosition(target), Random.value))
                        locked = false;
                }
            }
            // An IR lock, once cleared, is never set true again here. A SARH lock is recomputed
            // every step, so it can come back while the launcher keeps the target near its nose.
            if (locked && target != null)
                _dir = MissileLogic.Guide(transform.position, _dir, speed, target.transform.position, target.Velocity, dt, spec.turnRateDeg);
            else
                _dir = Vector3.RotateTowards(_dir, Vector3.down, 0.06981317f * dt, 0f).normalized;   // dumb ballistic tumble-settle
            speed = Mathf.Min(spec.speedMs, speed + spec.accelMs2 * dt);
            transform.position += _dir * speed * dt;
            transform.rotation = Quaternion.LookRotation(_dir, Vector3.up);
            UpdatePlume(dt);

            // The fuse is tested after the move, and only against a live target.
            if (target != null && target.alive && MissileLogic.Fuse(age, spec.armTimeS, transform.position, target.transform.position, spec.fuseRadiusM))
                Explode(true);
        }

        void Ignite()
        {
            _ignited = true;
            if (_plume != null) _plume.gameObject.SetActive(true);
            if (_motorLight != null) _motorLight.intensity = 3.4f;
            if (Bullets.I != null) Bullets.I.SpawnFlash(transform.position - _dir * 0.9f, _dir, 0.9f, new Color(1f, 0.72f, 0.32f, 1f), 0.09f);
            var puff = Fx.MakeSmoke(transform, Vector3.back * 1.5f, new Color(0.94f, 0.94f, 0.96f, 0.8f), 0f, 3f, 2.2f);
            if (puff != null) { puff.Emit(28); Destroy(puff.gameObject, 2.6f); }
        }

        void UpdatePlume(float dt)
        {
            if (_plume == null) return;
            float power = Mathf.InverseLerp(0.25f, 1f, speed / Mathf.Max(1f, spec.speedMs));
            float decay = Mathf.Clamp01(1f - age / Mathf.Max(1f, spec.lifeS));
            // Full speed gives 4.6 m. The plume holds full length while decay is at least 0.4,
            // i.e. up to 60% of lifeS (16.8 s of 28), then shrinks to nothing at lifeS. At launch
            // speeds below 25% of speedMs, power is 0 and the plume is 1.2 m.
            float len = (1.2f + 3.4f * power) * Mathf.Clamp01(decay * 2.5f);
            // Phase is offset by instance ID so several missiles do not pulse in step. The factor
            // swings between 0.86 and 1.0.
            float flicker = 0.86f + 0.14f * Mathf.Sin(Time.time * 46f + GetInstanceID());
            // The 0.05 floor keeps the scale from reaching zero.
            _plume.localScale = new Vector3(1f, 1f, Mathf.Max(0.05f, len * flicker));
            if (_motorLight != null)
            {
                // Eases from the 3.4 set at ignition toward 2.2, then fades out over the second
                // half of life.
                _motorLight.intensity = Mathf.Lerp(_motorLight.intensity, 2.2f * Mathf.Clamp01(decay * 2f), 12f * dt);
                _motorLight.range = 10f + len * 2.2f;
            }
            if (_trail != null)
            {
                var em = _trail.emission; em.rateOverTime = 100f * Mathf.Clamp01(decay * 2f);
            }
        }

        void Explode(bool hit)
        {
            // Guards against a second detonation dealing damage again. Update also stops stepping
            // once detonated is set.
            if (detonated) return;
            detonated = true;
            Fx.Explosion(transform.position, hit ? 1.4f : 0.8f);
            if (hit && target != null && target.alive)
            {
                var a = AmmoConfig.Make(AmmoType.HE);
                // Example: the AIM-7E's 150 gives a TNT equivalent of 1.5.
                a.tntEquivalent = spec.warheadDamage / 100f;
                a.penetrationMm = 24f;
                Vector3 impact = target.transform.position;
                Vector3 n = (target.transform.position - transform.position).normalized;
                // With the owner gone the hit carries team -1.
                target.OnBulletHit(impact, -n, _dir, a, owner != null ? owner.team : -1, owner);
                if (GameManager.I != null && owner != null && owner.isPlayer)
                    GameManager.I.ReportHit(target.alive ? GameManager.HitKind.Hit : GameManager.HitKind.Kill);
            }
            Destroy(gameObject, 0.05f);
        }

        void OnDestroy() => Active.Remove(this);
    }

    /// <summary>
    /// Pure guidance and seeker arithmetic, separated from MonoBehaviour lifetime so probes can
    /// exercise the launch gate, flare decoying, SARH lock hold, guidance and fuse directly.
    /// </summary>
    public static class MissileLogic
    {
        /// <summary>
        /// True if the launcher may fire right now; otherwise reason names the failed check.
        /// </summary>
        public static bool CanLaunch(MissileSpec spec, Vector3 shooterPos, Vector3 shooterFwd,
                                     Vector3 targetPos, float targetClosingMs, out string reason)
        {
            Vector3 to = targetPos - shooterPos;
            float d = to.magnitude;
            // The checks run in this order, so a target failing several checks reports the first
            // one.
            if (d < spec.minRangeM)        { reason = "TOO CLOSE"; return false; }
            if (d > spec.maxRangeM)        { reason = "OUT OF RANGE"; return false; }
            if (d < 1f)                    { reason = "NO TARGET"; return false; }
            if (Vector3.Angle(shooterFwd, to / d) > spec.offBoresightDeg) { reason = "OFF BORESIGHT"; return false; }
            // Negative closing speed means the range is opening. For the AIM-9B, launch is refused
            // once it opens faster than 836 m/s.
            if (targetClosingMs < -spec.speedMs * 0.95f) { reason = "NO ENERGY"; return false; }
            reason = "";
            return true;
        }

        /// <summary>
        /// An IR seeker is decoyed when the roll beats its flare susceptibility and the flare lies within
        /// 1.25x the larger of the target's off-axis angle and the seeker's boresight limit. Pure for probes.
        /// </summary>
        public static bool FlareDecoys(MissileSpec spec, Vector3 missilePos, Vector3 missileFwd,
                                       Vector3 targetPos, Vector3 flarePos, float roll)
        {
            if (spec.seeker != SeekerType.Infrared) return false;      // only IR seekers take flares
            // Roll is expected in [0,1). A susceptibility of 0 never decoys.
            if (roll >= spec.flareSusceptibility) return false;
            Vector3 toTarget = targetPos - missilePos, toFlare = flarePos - missilePos;
            if (toTarget.sqrMagnitude < 1f || toFlare.sqrMagnitude < 1f) return false;
            float targetOffAxis = Vector3.Angle(missileFwd, toTarget.normalized);
            // Example: an AIM-9B (20 deg boresight) with the target near its nose is decoyed by
            // any flare within 25 deg of the nose. A wider target offset widens the gate.
            return Vector3.Angle(missileFwd, toFlare.normalized) <= Mathf.Max(targetOffAxis, spec.offBoresightDeg) * 1.25f;
        }

        /// <summary>
        /// SARH lock hold: the target must be within 1.05x max range and within 12 deg of the launcher's
        /// nose; a chaff burst breaks the lock when the roll beats the chaff susceptibility; and a target
        /// heading toward the launcher beyond 55% of max range is lost. Pure for probes.
        /// </summary>
        public static bool SarhLockHeld(MissileSpec spec, Vector3 shooterPos, Vector3 shooterFwd,
                                        Vector3 targetPos, Vector3 targetVel, bool chaffBurst, float chaffRoll)
        {
            if (spec.seeker != SeekerType.SARH) return false;
            Vector3 toTarget = targetPos - shooterPos;
            float d = toTarget.magnitude;
            if (d < 1f || d > spec.maxRangeM * 1.05f) return false;
            // The 12 deg gate is fixed and does not read spec.offBoresightDeg, so the launcher
            // must hold the target tighter than some launch cones allow.
            if (Vector3.Angle(shooterFwd, toTarget / d) > 12f) return false;
            if (chaffBurst && chaffRoll < spec.chaffSusceptibility) return false;
            Vector3 shooterDir = (shooterPos - targetPos).normalized;
            // Positive when the target is flying toward the launcher. Above 0.5 means within 60
            // deg of head-on. A zero velocity normalizes to zero and yields 0, which passes.
            float toward = Vector3.Dot(targetVel.normalized, shooterDir);
            // For the AIM-7E this drops a closing target beyond 4400 m; the outer limit above is
            // 8400 m.
            if (toward > 0.5f && d > spec.maxRangeM * 0.55f) return false;
            return true;
        }

        /// <summary>
        /// One guidance step: predict along the target's current velocity, slew the missile nose by at
        /// most TurnRate*dt. This is the "limited turn rate" model — no instant 60 deg flips.
        /// </summary>
        public static Vector3 Guide(Vector3 pos, Vector3 dir, float speed,
                                    Vector3 targetPos, Vector3 targetVel, float dt, float turnRateDeg)
        {
            Vector3 to = targetPos - pos;
            float d = to.magnitude;
            // Inside 1 m the aim vector would have no usable direction, so the heading is kept.
            if (d < 1f) return dir;
            // Lead time is range over missile speed, capped at 8 s. At 2000 m and 500 m/s it is 4
            // s, so a target crossing at 200 m/s is led by 800 m.
            float leadT = Mathf.Clamp(d / Mathf.Max(speed, 1f), 0f, 8f);
            Vector3 aim = (targetPos + targetVel * leadT - pos).normalized;
            // At 24 deg/s and a 0.02 s step the nose turns at most 0.48 deg.
            float maxStep = turnRateDeg * Mathf.Deg2Rad * dt;
            return Vector3.RotateTowards(dir.normalized, aim, maxStep, 0f).normalized;
        }

        /// <summary>Fuse: arms past armTime, fires within fuseRadius.</summary>
        public static bool Fuse(float ageS, float armTimeS, Vector3 a, Vector3 b, float radius)
        {
            // Both limits are inclusive. Comparing squared distances avoids a square root.
            return ageS >= armTimeS && Vector3.SqrMagnitude(a - b) <= radius * radius;
        }
    }

    /// <summary>
    /// Missile catalogue in SI units (m, m/s, m/s², s, degrees).
    /// </summary>
    public static class MissileCatalog
    {
        /// <summary>
        /// Each property builds a new value on every access.
        /// </summary>
        public static MissileSpec R3S      => new MissileSpec { name = "R-3S (Atoll)",      seeker = SeekerType.Infrared, speedMs = 850f, accelMs2 = 180f, lifeS = 26f, turnRateDeg = 24f, offBoresightDeg = 15f,
                                                                minRangeM = 300f, maxRangeM = 2500f, armTimeS = 0.7f, fuseRadiusM = 14f, warheadDamage = 95f,
                                                                flareSusceptibility = 0.72f, chaffSusceptibility = 0f };
        public static MissileSpec Aim9B    => new MissileSpec { name = "AIM-9B Sidewinder", seeker = SeekerType.Infrared, speedMs = 880f, accelMs2 = 190f, lifeS = 28f, turnRateDeg = 26f, offBoresightDeg = 20f,
                                                                minRangeM = 300f, maxRangeM = 2500f, armTimeS = 0.7f, fuseRadiusM = 14f, warheadDamage = 100f,
                                                                flareSusceptibility = 0.65f, chaffSusceptibility = 0f };
        public static MissileSpec Aim9D    => new MissileSpec { name = "AIM-9D Sidewinder", seeker = SeekerType.Infrared, speedMs = 920f, accelMs2 = 210f, lifeS = 30f, turnRateDeg = 30f, offBoresightDeg = 25f,
                                                                minRangeM = 300f, maxRangeM = 3000f, armTimeS = 0.6f, fuseRadiusM = 15f, warheadDamage = 105f,
                                                                flareSusceptibility = 0.52f, chaffSusceptibility = 0f };
        public static MissileSpec R530     => new MissileSpec { name = "R530 SARH",         seeker = SeekerType.SARH,     speedMs = 1000f, accelMs2 = 200f, lifeS = 30f, turnRateDeg = 22f, offBoresightDeg = 12f,
                                                                minRangeM = 1200f, maxRangeM = 6000f, armTimeS = 1f, fuseRadiusM = 18f, warheadDamage = 130f,
                                                                flareSusceptibility = 0f, chaffSusceptibility = 0.6f };
        public static MissileSpec Aim7E    => new MissileSpec { name = "AIM-7E Sparrow",    seeker = SeekerType.SARH,     speedMs = 1050f, accelMs2 = 205f, lifeS = 32f, turnRateDeg = 24f, offBoresightDeg = 14f,
                                                                minRangeM = 1500f, maxRangeM = 8000f, armTimeS = 1f, fuseRadiusM = 20f, warheadDamage = 150f,
                                                                flareSusceptibility = 0f, chaffSusceptibility = 0.48f };

        /// <summary>Default load for an aircraft: MiG pair R-3S, Mirage pair of 9Bs + R530, Phantom 4xSparrow+2x9D, else pair of 9Bs.</summary>
        public static MissileSpec[] For(string modelName)
        {
            // Null or empty names get the default pair of 9Bs.
            if (string.IsNullOrEmpty(modelName)) return new[] { Aim9B, Aim9B };
            // Case-insensitive substring matches are tried in this order, so the first match wins.
            if (modelName.IndexOf("MiG", System.StringComparison.OrdinalIgnoreCase) >= 0) return new[] { R3S, R3S };
            if (modelName.IndexOf("Mirage", System.StringComparison.OrdinalIgnoreCase) >= 0) return new[] { Aim9B, Aim9B, R530 };
            if (modelName.IndexOf("Phantom", System.StringComparison.OrdinalIgnoreCase) >= 0) return new[] { Aim7E, Aim7E, Aim7E, Aim7E, Aim9D, Aim9D };
            return new[] { Aim9B, Aim9B };
        }
    }

    /// <summary>
    /// Multi-station AAM carriage under each aircraft, sized from the silhouette. Stations below
    /// MissileSystem.current are hidden as fired; the station at current is highlighted.
    /// Stations come in left/right pairs, each pair further aft and lower than the one before.
    /// </summary>
    public class MissileRack : MonoBehaviour
    {
        public Aircraft owner;
        public MissileSystem system;

        struct Station { public Vector3 local; public float side; }
        readonly List<Station> _stations = new List<Station>();
        readonly List<MeshRenderer> _bodies = new List<MeshRenderer>();

        static Material _skin;
        static Material _seeker;
        static Material _fin;
        static Material _hotSkin;
        int _lastSelected = -1;

        public int BodyCount => _bodies.Count;
        public int VisibleCount
        {
            get
            {
                int n = 0;
                for (int i = 0; i < _bodies.Count; i++)
                    if (_bodies[i] != null && _bodies[i].gameObject.activeSelf) n++;
                return n;
            }
        }
        /// <summary>The currently-selected station's actual renderer — probes test identity, not a sibling sentinel.</summary>
        public bool IsSelected(int index)
        {
            return system != null && index == system.current && index < _bodies.Count
                   && _bodies[index].gameObject.activeSelf;
        }
        /// <summary>
        /// Each call returns a new array, while the three materials themselves are shared statics.
        /// </summary>
        public static Material[] Materials { get { BuildMaterials(); return new[] { _skin, _seeker, _fin }; } }

        public bool TryRail(int index, out Vector3 pos, out Quaternion rot, out Vector3 side)
        {
            // On failure the outputs still hold the rack's own transform, so callers get usable
            // values.
            pos = transform.position; rot = transform.rotation; side = transform.right;
            if (index < 0 || index >= _stations.Count) return false;
            var st = _stations[index];
            pos = transform.TransformPoint(st.local);
            rot = transform.rotation;
            // Points outboard for the station: left stations get -right.
            side = transform.right * st.side;
            return true;
        }

        void Awake()
        {
            if (owner == null) owner = GetComponent<Aircraft>();
            if (system == null) system = GetComponent<MissileSystem>();
            BuildMaterials();
        }

        void Start() => Build();

        static void BuildMaterials()
        {
            // All four materials are created together, so testing one is enough.
            if (_skin != null) return;
            _skin = new Material(Shader.Find("Standard")) { name = "AAM skin" };
            _skin.color = new Color(0.86f, 0.87f, 0.89f);
            _skin.SetFloat("_Glossiness", 0.45f);
            _seeker = new Material(Shader.Find("Standard")) { name = "AAM seeker" };
            _seeker.color = new Color(0.20f, 0.09f, 0.10f);
            _seeker.SetFloat("_Glossiness", 0.62f);
            _fin = new Material(Shader.Find("Standard")) { name = "AAM fins" };
            _fin.color = new Color(0.42f, 0.44f, 0.46f);
            _fin.SetFloat("_Glossiness", 0.35f);
            _hotSkin = new Material(Shader.Find("Standard")) { name = "AAM selected" };
            _hotSkin.color = new Color(1.00f, 0.62f, 0.18f);
            _hotSkin.SetFloat("_Glossiness", 0.55f);
            // The Standard shader shows _EmissionColor only with this keyword enabled.
            _hotSkin.EnableKeyword("_EMISSION");
            _hotSkin.SetColor("_EmissionColor", new Color(0.55f, 0.26f, 0.02f));
        }

        void LayOutStations(int count)
        {
            _stations.Clear();
            // With no owner the P40 dims are used. Invalid dims fall back to a 4 m half span and a
            // 10 m length.
            var d = owner != null ? owner.dims : AirframeDims.P40;
            float spanHalf = d.valid ? Mathf.Max(1.2f, d.spanX) : 4f;
            float nz = d.valid ? Mathf.Max(2f, d.noseZ - d.tailZ) : 10f;
            for (int i = 0; i < count; i++)
            {
                int pair = i / 2;                       // 0,1 main legs; 2,3 aft/fuselage; 4,5 deeper
                // Even indices go on the left, odd on the right.
                float side = (i % 2 == 0) ? -1f : 1f;
                // each further pair sits further outboard, capped at 86% of the half span
                float xFrac = Mathf.Min(0.86f, 0.34f + 0.16f * pair);
                float x = side * spanHalf * xFrac;
                // The belly offset scales with the airframe's lowest point but stays between -1.15
                // and -0.44 m. Each further pair drops another 0.1 m.
                float belly = d.valid ? Mathf.Clamp(d.yMin * 0.32f, -1.05f, -0.34f) - 0.10f : -0.4f;
                float y = belly - 0.10f * pair;
                // each further pair sits further aft along the fuselage length
                float z = -nz * (0.06f + 0.07f * pair);
                _stations.Add(new Station { local = new Vector3(x, y, z), side = side });
            }
        }

        /// <summary>Builds one inert missile body per rack station as children of the aircraft.</summary>
        public void Build()
        {
            // Runs once. SyncNow retries it every frame until the airframe dims are valid, and the
            // station count is fixed at that first build.
            if (_bodies.Count > 0) return;
            if (owner != null && !owner.dims.valid) return;     // wait until the airframe dims are bound
            int n = system != null && system.rack != null ? system.rack.Count : 0;
            if (n <= 0) n = 2;                                 // default pair when no rack is known
            LayOutStations(n);
            Mesh m = MissileShape.Get();
            for (int i = 0; i < n; i++)
            {
                var go = new GameObject("AAM" + i);
                go.transform.SetParent(transform, false);
                go.transform.localPosition = _stations[i].local;
                go.transform.localRotation = Quaternion.identity;  // nose +Z matches airframe forward
                go.AddComponent<MeshFilter>().sharedMesh = m;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = new[] { _skin, _seeker, _fin };
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                mr.receiveShadows = true;
                _bodies.Add(mr);
            }
        }

        void Update() => SyncNow();

        /// <summary>Per-frame sync of body visibility and highlight. Station m is visible iff
        /// m >= system.current (the station at current is the next round to fire).</summary>
        public void SyncNow()
        {
            if (_bodies.Count == 0) Build();
            if (system == null) return;
            int sel = system.current;
            // _lastSelected starts at -1, which matches no selection, so the first sync counts as
            // a change.
            bool changed = sel != _lastSelected;
            _lastSelected = sel;
            for (int i = 0; i < _bodies.Count; i++)
            {
                var b = _bodies[i];
                if (b == null) continue;
                // Hidden bodies are skipped, but any change of selection revisits every visible
                // body, including ones re-shown by a lower current.
                bool vis = i >= sel;                      // shift-in: current stations are the ones carried
                if (b.gameObject.activeSelf != vis) b.gameObject.SetActive(vis);
                if (!vis) continue;
                // the selected round stands out
                if (changed)
                {
                    // sharedMaterials returns an array, so the edited array must be assigned back
                    // for the swap to take effect.
                    var mats = b.sharedMaterials;
                    mats[0] = (i == sel) ? _hotSkin : _skin;
                    b.sharedMaterials = mats;
                }
            }
        }
    }

    /// <summary>
    /// Authored missile mesh in submeshes: 0 = airframe skin (barrel and base cap),
    /// 1 = nose seeker, 2 = four flat X-tail surfaces. Missile and MissileRack share the
    /// Material[] so rail and in-flight bodies match.
    /// </summary>
    public static class MissileShape
    {
        const int Seg = 12;
        static Mesh _mesh;
        static Mesh _plumeMesh;

        /// <summary>Motor flame cone: bright at the throat, nozzle ring (identity -Z), vanishing aft.</summary>
        public static Mesh Plume()
        {
            if (_plumeMesh != null) return _plumeMesh;
            var v = new System.Collections.Generic.List<Vector3>();
            var t = new System.Collections.Generic.List<int>();
            // The cone runs from z 0 to -1 m with a radius of 0.085 to 0.012. Missile scales its z
            // to set the flame length.
            Lathe(v, t, 0f, -1.0f, 0.085f, 0.012f);
            var c = new System.Collections.Generic.List<Color>(v.Count);
            for (int i = 0; i < v.Count; i++)
                c.Add(v[i].z > -0.5f
                    ? new Color(1f, 0.86f, 0.56f, 0.95f)
                    : new Color(1f, 0.42f, 0.12f, 0f));
            _plumeMesh = new Mesh { name = "AAM plume" };
            _plumeMesh.SetVertices(v);
            _plumeMesh.SetColors(c);
            _plumeMesh.SetTriangles(t, 0);
            _plumeMesh.RecalculateNormals();
            _plumeMesh.RecalculateBounds();
            return _plumeMesh;
        }

        /// <summary>Authored missile mesh (nose +Z).</summary>
        public static Mesh Get()
        {
            if (_mesh != null) return _mesh;
            _mesh = Build();
            _mesh.name = "AAM";
            return _mesh;
        }

        static Mesh Build()
        {
            var v = new System.Collections.Generic.List<Vector3>();
            var skinTris = new System.Collections.Generic.List<int>();
            var seekerTris = new System.Collections.Generic.List<int>();
            var finTris = new System.Collections.Generic.List<int>();
            float nose = 1.26f, motorEnd = -1.16f;

            // skin barrel: motor tube + base cap — submesh 0
            Lathe(v, skinTris, motorEnd, 0.92f, 0.068f, 0.068f);
            // Centre of the fan that closes the aft end at motorEnd, where Missile mounts the
            // plume.
            int nz = v.Count; v.Add(new Vector3(0, 0, motorEnd));
            // The fan runs over the barrel's aft ring, the first Seg vertices of its Lathe.
            for (int i = 0; i < Seg; i++) { skinTris.Add(nz); skinTris.Add(nz - 2 * Seg + i); skinTris.Add(nz - 2 * Seg + (i + 1) % Seg); }
            Lathe(v, seekerTris, 0.92f, nose, 0.068f, 0.022f);   // seeker ogive — submesh 1

            // Four flat X tails, 45 deg off the vertical and horizontal axes.
            for (int i = 0; i < 4; i++)
            {
                float a = Mathf.PI * 0.25f + i * Mathf.PI * 0.5f;
                Vector3 out_ = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                Vector3 th = new Vector3(-out_.y, out_.x, 0f);
                // Per fin: b to b+3 form the 16 mm thick root (aft-, fwd-, fwd+, aft+), and b+4
                // and b+5 are the tip's aft and forward points. The tip has no thickness.
                int b = v.Count;
                // A root radius of 0.0612 is 90% of the 0.068 barrel, so the fin root sits just
                // inside the skin with no gap.
                Vector3 rootAft = out_ * 0.0612f + new Vector3(0, 0, -1.10f);
                Vector3 rootFwd = out_ * 0.0612f + new Vector3(0, 0, -1.10f + 0.40f);
                v.Add(rootAft - th * 0.008f); v.Add(rootFwd - th * 0.008f);
                v.Add(rootFwd + th * 0.008f); v.Add(rootAft + th * 0.008f);
                v.Add(out_ * 0.268f + new Vector3(0, 0, -0.86f + 0f)); v.Add(out_ * 0.268f + new Vector3(0, 0, -0.86f + 0.20f));
                // flat plate, not a wing section
                finTris.Add(b); finTris.Add(b + 1); finTris.Add(b + 5); finTris.Add(b); finTris.Add(b + 5); finTris.Add(b + 4);
                finTris.Add(b + 2); finTris.Add(b + 3); finTris.Add(b + 4); finTris.Add(b + 2); finTris.Add(b + 4); finTris.Add(b + 5);
                finTris.Add(b + 1); finTris.Add(b + 2); finTris.Add(b + 5); finTris.Add(b + 3); finTris.Add(b); finTris.Add(b + 4);
            }

            var mesh = new Mesh { name = "AAM" };
            mesh.SetVertices(v);
            // The submesh order must match Materials: skin, seeker, fins.
            mesh.subMeshCount = 3;
            mesh.SetTriangles(skinTris, 0);
            mesh.SetTriangles(seekerTris, 1);
            mesh.SetTriangles(finTris, 2);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        static void Lathe(System.Collections.Generic.List<Vector3> verts, System.Collections.Generic.List<int> tris,
                          float z0, float z1, float r0, float r1)
        {
            // Two rings of Seg vertices with Seg quads between them and no end caps. With Seg = 12
            // that is 24 vertices and 24 triangles per call.
            int b = verts.Count;
            for (int ring = 0; ring < 2; ring++)
            {
                float z = ring == 0 ? z0 : z1;
                float r = ring == 0 ? r0 : r1;
                for (int i = 0; i < Seg; i++)
                {
                    float ang = i * Mathf.PI * 2f / Seg;
                    verts.Add(new Vector3(Mathf.Cos(ang) * r, Mathf.Sin(ang) * r, z));
                }
            }
            for (int i = 0; i < Seg; i++)
            {
                // The modulo wraps the last segment back to vertex 0 of each ring, so the seam
                // shares vertices and normals smooth across it.
                int a = b + i, a2 = b + (i + 1) % Seg, c = b + Seg + i, c2 = b + Seg + (i + 1) % Seg;
                tris.Add(a); tris.Add(c); tris.Add(c2);
                tris.Add(a); tris.Add(c2); tris.Add(a2);
            }
        }
    }
}
