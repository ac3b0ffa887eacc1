using System.Collections.Generic;
using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// Internal-module model: the airframe is split into a hit-able internal layout
    /// (engine, cockpit, fuselage, tails, wing roots/flaps/tips, pilot, hydraulics, fuel
    /// tanks, radar). Each module has its own HP, crits, fire/leak states and consequences.
    ///
    /// A hit is resolved against an AmmoConfig (penetration, HE, fragments, incendiary),
    /// and the module that takes it is picked from the local-space impact point.
    /// </summary>
    public class DamageSystem
    {
        private Aircraft _ac;
        public DamageMode mode;

        // typed lookups for fast system queries
        private AircraftPart _fuselage, _tailV, _tailH, _engine, _cockpit, _pilot, _hydraulics, _radar;
        private readonly List<AircraftPart> _engines = new List<AircraftPart>();

        // ---- planform the current aircraft reports (set in Init, AirframeDims.P40 before)
        private AirframeDims _dims = AirframeDims.P40;
        public AirframeDims dims { get { return _dims; } }
        // ---- fuel tanks, and wing sections grouped by side
        private readonly List<AircraftPart> _fuels = new List<AircraftPart>();
        private readonly List<AircraftPart>[] _wing =
            { new List<AircraftPart>(), new List<AircraftPart>() };
        private bool _jet, _delta;
        /// <summary>True for a jet variant.</summary>
        public bool isJet { get { return _jet; } }
        /// <summary>True for a delta-wing variant.</summary>
        public bool deltaWing { get { return _delta; } }

        public float hydraulicEfficiency = 1f;
        public bool pilotAlive = true;
        public float totalFuel01 = 1f;
        public float TotalDamage01 { get; private set; }
        public int burningCount;

        // ---- dive-recovery extinguishing ---------------------------------------------
        public float extinguishProgress;
        public int extinguishCount;
        public const float DiveExtinguishMinKmh   = 320f; // airstream must beat the flames this hard
        public const float DiveExtinguishSinkMs   = 22f;  // steep dive required (sink rate, m/s)
        public const float DiveExtinguishSeconds  = 2.5f; // sustained dive time → all flames out

        public const float TornOffWeight = 2f;
        public const float AirframeDeadRatio = 0.9f;
        public const float WingFireCharRate = 0.09f;

        private float _fuelCapacity;

        public const float WingTipX = 3.34f;
        public const float FlapZ = 1.45f;

        public readonly List<AircraftPart> parts = new List<AircraftPart>();
        private readonly Dictionary<PartType, List<AircraftPart>> _byType =
            new Dictionary<PartType, List<AircraftPart>>();

        public void Init(Aircraft ac, PartCatalog catalog, DamageMode m)
        {
            _ac = ac; mode = m;
            parts.Clear();
            _byType.Clear(); _fuels.Clear(); _engines.Clear();
            _wing[0].Clear(); _wing[1].Clear();
            _fuelCapacity = 0f;
            _jet = ac != null && ac.core.isJet;
            _delta = ac != null && ac.core.deltaWing;
            _dims = ac != null && ac.dims.valid ? ac.dims : AirframeDims.P40;
            // PlaceInternal must run before the part is added to _byType. The Fuel case counts
            // tanks already added, so the first tank sits at 0.56 of the length and every later
            // tank at 0.44.
            foreach (var d in catalog.parts)
            {
                // On a jet, internal modules the catalog leaves unsized are placed
                // against the live airframe's dimensions.
                if (_jet && d.localSize.sqrMagnitude < 0.0001f) PlaceInternal(d);
                var p = new AircraftPart { def = d };
                if (d.isFuel) { p.fuelRemaining = 1f; _fuelCapacity += d.fuelUnits; }
                parts.Add(p);
                if (!_byType.ContainsKey(d.type)) _byType[d.type] = new List<AircraftPart>();
                _byType[d.type].Add(p);
                if (d.type == PartType.Engine) _engines.Add(p);
                // Index 0 is the left wing. Every wing section that is not a left type goes into
                // the right list.
                if (d.isWingSection)
                    _wing[d.type == PartType.WingRootL || d.type == PartType.FlapL ||
                          d.type == PartType.WingTipL ? 0 : 1].Add(p);
            }
            totalFuel01 = 1f; hydraulicEfficiency = 1f; pilotAlive = true;
            burningCount = 0; TotalDamage01 = 0f;
            _fuselage = First(PartType.Fuselage);
            _tailV = First(PartType.TailV);
            _tailH = First(PartType.TailH);
            _engine = First(PartType.Engine);
            _cockpit = First(PartType.Cockpit);
            _pilot = First(PartType.Pilot);
            _hydraulics = First(PartType.Hydraulics);
            _radar = First(PartType.Radar);
            foreach (var p in parts) if (p.def.isFuel) _fuels.Add(p);
        }

        private AircraftPart First(PartType t)
        {
            List<AircraftPart> l;
            return _byType.TryGetValue(t, out l) && l.Count > 0 ? l[0] : null;
        }

        private AircraftPart PartByType(PartType t)
        {
            return First(t);
        }

        // ---- live positioning of the internal modules ----------------------------

        private void PlaceInternal(PartDef def)
        {
            var d = _dims;
            // These floors keep the module boxes positive-sized when the reported dimensions are
            // degenerate.
            float airZ = Mathf.Max(1f, d.noseZ - d.tailZ);
            float airH = Mathf.Max(0.5f, d.yMax - d.yMin);
            switch (def.type)
            {
                case PartType.Pilot:
                    def.localCenter = new Vector3(0f, (d.pilotY0 + d.pilotY1) * 0.5f, (d.pilotZ0 + d.pilotZ1) * 0.5f);
                    def.localSize   = new Vector3(d.pilotHalfX * 2f, d.pilotY1 - d.pilotY0, d.pilotZ1 - d.pilotZ0);
                    break;
                case PartType.Hydraulics:
                    def.localCenter = new Vector3(0f, d.yMin + airH * 0.45f, d.tailZ + airZ * 0.42f);
                    def.localSize   = new Vector3(0.7f, 0.5f, airZ * 0.22f);
                    break;
                case PartType.Radar:
                    def.localCenter = new Vector3(0f, d.yMin + airH * 0.55f, d.noseZ - airZ * 0.13f);
                    def.localSize   = new Vector3(0.8f, 0.6f, airZ * 0.10f);
                    break;
                case PartType.Fuel:  // both split tanks share one type; stagger by index
                    // fuelSeen counts the fuel tanks already registered in this Init, not the one
                    // being placed.
                    int fuelSeen = _byType.TryGetValue(PartType.Fuel, out var fl) ? fl.Count : 0;
                    def.localCenter = fuelSeen == 0
                        ? new Vector3(0f, d.yMin + airH * 0.45f, d.tailZ + airZ * 0.56f)
                        : new Vector3(0f, d.yMin + airH * 0.45f, d.tailZ + airZ * 0.44f);
                    def.localSize = new Vector3(0.9f, 0.6f, airZ * 0.14f);
                    break;
            }
        }

        // ---- public queries used by the rest of the sim ---------------------------

        public AircraftPart GetPart(PartType t) { return First(t); }

        public bool FuelLeaking
        {
            get
            {
                for (int i = 0; i < _fuels.Count; i++)
                {
                    var part = _fuels[i];
                    if (part.leaking && !part.separated) return true;
                }
                return false;
            }
        }

        /// <summary>Mean engine damage across all engines; falls back to the lone engine
        /// part when no engine list was built.</summary>
        public float EngineDamage01
        {
            get
            {
                if (_engines.Count == 0)
                    return _engine == null ? 0f : _engine.Ratio;
                float sum = 0f;
                for (int i = 0; i < _engines.Count; i++) sum += _engines[i].Ratio;
                return sum / _engines.Count;
            }
        }

        /// <summary>True only when every engine is destroyed or separated.</summary>
        public bool EnginesOut
        {
            get
            {
                if (_engines.Count == 0)
                    return _engine != null && (_engine.state == PartState.Destroyed || _engine.separated);
                for (int i = 0; i < _engines.Count; i++)
                    if (!_engines[i].separated && _engines[i].state != PartState.Destroyed) return false;
                return true;
            }
        }

        /// <summary>Number of engines on the model.</summary>
        public int EngineCount => _engines.Count > 0 ? _engines.Count : (_engine == null ? 0 : 1);
        public bool RadarAlive { get { return _radar != null && !_radar.separated && _radar.state != PartState.Destroyed; } }
        public float RadarDamage01 { get { return _radar == null ? 0f : _radar.Ratio; } }

        /// <summary>
        /// extinguishProgress and extinguishCount are left as they are.
        /// </summary>
        public void RepairAll()
        {
            foreach (var p in parts)
            {
                p.damage = 0f; p.state = PartState.Intact; p.hits = 0;
                p.onFire = false; p.fireTimer = 0f; p.extinguished = false;
                p.leaking = false; p.separated = false; p.visualGone = false;
                if (p.def.isFuel) p.fuelRemaining = 1f;
            }
            hydraulicEfficiency = 1f; pilotAlive = true; burningCount = 0; totalFuel01 = 1f; TotalDamage01 = 0f;
        }

        /// <summary>
        /// Resolve one bullet against the airframe. worldPoint/worldNormal come from the
        /// bullet's physics ray; the module is picked from the impact point in the
        /// aircraft's local space.
        /// </summary>
        public void ResolveHit(Vector3 worldPoint, Vector3 worldNormal, Vector3 bulletDir,
                               AmmoConfig ammo, int fromTeam, Aircraft from = null)
        {
            if (_ac == null || !_ac.alive) return;

            var lp = _ac.transform.InverseTransformPoint(worldPoint);
            var hitType = HitPartOf(lp, _dims, _jet);
            // Only the first part of each type is returned, so with several engines only the first
            // takes direct hits.
            var part = PartByType(hitType);
            if (part == null || part.separated) return;   // a panel already shot clean off

            // Feedback goes only to the player's own hits on aircraft outside the player's team.
            bool reportPlayer = from != null && from == GameManager.I.player &&
                                !(_ac.team == GameManager.I.playerTeam);
            // Snapshot the lost modules before any damage is applied. Comparing it with the mask
            // after ReactToDestruction lets moduleLost count only modules this one round took out,
            // including fragment, blast and chained separations.
            ulong wasBroken = DestroyedMask();

            // a clean shot into the pilot seat kills outright
            if (IsPilotSeat(lp, _dims))
            {
                // The seat test bypasses armour and kills outright. It is only reached when a
                // live, attached part was found at the point, because the early return above comes
                // first.
                if (_pilot != null) { _pilot.ApplyDamage(_pilot.def.integrity); _pilot.hits = 3; }
                pilotAlive = false;
                Fx.Impact(worldPoint, worldNormal, 1f, ammo);
                // An earlier kill cause is kept.
                if (string.IsNullOrEmpty(_ac.killCause)) _ac.killCause = "Cockpit hit";
                _ac.Kill(fromTeam, false);
                if (reportPlayer) GameManager.I.ReportHit(GameManager.HitKind.Kill);
                return;
            }

            float cosAngle = Mathf.Clamp01(Mathf.Abs(Vector3.Dot(bulletDir.normalized, worldNormal.normalized)));
            // cosAngle is |cos| between the round and the surface normal. A head-on hit gives 1, and
            // grazing hits are capped at 5× the armour: 10 mm at cos 0.5 reads as 20 mm, and at
            // cos 0.1 it reads as 50 mm.
            float effArmor = part.def.armorMm / Mathf.Max(cosAngle, 0.2f);
            // penetration of this round
            float pen = ammo.penetrationMm;
            bool penetrated = pen >= effArmor;

            if (!penetrated)
            {
                // bounced: denting, not penetrating
                part.ApplyDamage(ammo.tntEquivalent * 1.5f);
                part.RegisterHit();
                Fx.Impact(worldPoint, worldNormal, 0.7f, ammo);
            }
            else
            {
                // Damage grows with penetration up to 30 mm. For example, tntEquivalent 0.5 with
                // pen 15 gives (2.5 + 6) × 0.5 = 4.25.
                float penDamage = (2.5f + ammo.tntEquivalent * 12f)
                                  * Mathf.Clamp01(pen / 30f);
                part.ApplyDamage(penDamage);
                part.RegisterHit();
                Fx.Impact(worldPoint, worldNormal, 1f, ammo);

                // behind-armor damage / secondary fragment pass
                float fragPen = pen * 0.5f;
                // Fragments carry half the round's penetration. HitInternal then treats every
                // module at a fixed 0.7 obliquity, so 7 mm of armour needs 10 mm of fragment
                // penetration.
                int frags = ammo.fragmentCount;
                for (int i = 0; i < frags; i++)
                {
                    // Each fragment leaves along the round's path with up to 0.35 of random
                    // sideways spread. It starts 0.2 m ahead of the impact point.
                    Vector3 fd = (bulletDir.normalized + Random.insideUnitSphere * 0.35f).normalized;
                    Vector3 from2 = worldPoint + fd * 0.2f;
                    HitInternal(from2, fd, fragPen, ammo);
                }

                // Blast radius is 0.6 + 1.2 × tnt and damage falls off linearly to the edge. With
                // tnt 1 the radius is 1.8 m, a module centred 0.9 m away takes 4, and one at the
                // centre takes 8.
                if (ammo.tntEquivalent > 0.4f) Blast(worldPoint, ammo.tntEquivalent);

                // fuel tanks: mark leaking
                if (part.def.isFuel) part.leaking = true;
                // Incendiary rounds may set the module alight
                if (ammo.incendiary) TryIgnite(part, worldPoint);
            }

            if (reportPlayer)
            {
                GameManager.I.hitMarkerTime = 0.12f;
                // The score rises only for penetrating hits. Ricochets still show the hit marker.
                if (penetrated) GameManager.I.playerScore += 10;  // small score drip per-hit
            }
            // This runs after the hit marker and score, and before grading, so separations it
            // causes count toward moduleLost.
            ReactToDestruction(part, worldPoint);
            if (reportPlayer)
            {
                bool moduleLost = (DestroyedMask() & ~wasBroken) != 0UL;
                bool targetDead = !_ac.alive;
                GameManager.I.ReportHit(GradeHit(targetDead, moduleLost,
                                                 BrokenCoreCount()));
            }
        }

        /// <summary>Bitmask of modules, bit set per destroyed or separated module.</summary>
        private ulong DestroyedMask()
        {
            ulong m = 0UL;
            // Bit i stands for parts[i], so only the first 64 modules can ever register as lost.
            // The mask reads state, not the separated flag.
            for (int i = 0; i < parts.Count && i < 64; i++)
            {
                var st = parts[i].state;
                // bit = list index
                if (st == PartState.Destroyed || st == PartState.Separated) m |= 1UL << i;
            }
            return m;
        }

        /// <summary>Number of damaged modules, flaps excluded.</summary>
        public int BrokenCoreCount()
        {
            int n = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                // Counting states at or above LightDamage depends on the PartState enum order.
                if (!p.def.isFlap && p.state >= PartState.LightDamage) n++;
            }
            return n;
        }

        /// <summary>
        /// Strength of a confirmed hit (player -> victim), for the damage popup. Any new
        /// lost module counts as fatal; two or more damaged modules count as heavy.
        /// </summary>
        public static GameManager.HitKind GradeHit(bool targetDead, bool moduleLost,
                                                   int brokenCores)
        {
            if (targetDead) return GameManager.HitKind.Kill;
            if (moduleLost) return GameManager.HitKind.Fatal;
            // Checks run from strongest to weakest, so a kill never reports as Fatal.
            if (brokenCores >= 2) return GameManager.HitKind.Heavy;
            return GameManager.HitKind.Hit;
        }

        /// <summary>
        /// Find the nearest internal module along a fragment's path and damage it if the
        /// fragment penetrates its armour.
        /// </summary>
        private void HitInternal(Vector3 worldFrom, Vector3 dir, float pen, AmmoConfig ammo)
        {
            // The fragment ray is tested in local space against each module's catalog box. Only
            // the nearest box in front wins.
            var lp = _ac.transform.InverseTransformPoint(worldFrom);
            var ld = _ac.transform.InverseTransformDirection(dir);
            AircraftPart target = null;
            float bestT = float.MaxValue;
            foreach (var p in parts)
            {
                if (p.def.isExternal || p.separated) continue;
                float t;
                // RayAabb returns t = 0 both when the fragment starts inside a box and when the
                // box lies wholly behind it. Requiring t > 0 drops both cases, so a fragment never
                // hits the module it starts in.
                if (RayAabb(lp, ld, p.def.localCenter, p.def.localSize, out t) && t > 0f && t < bestT)
                { bestT = t; target = p; }
            }
            if (target == null) return;
            float effArmor = target.def.armorMm / 0.7f;
            if (pen < effArmor) return;
            // A penetrating fragment deals 1.5 + 6 × tnt, so tnt 0.5 deals 4.5.
            target.ApplyDamage(1.5f + ammo.tntEquivalent * 6f);
            target.RegisterHit();
            // entry is where the fragment first meets the box, converted back to world space for
            // the fire effect.
            var entry = _ac.transform.TransformPoint(lp + ld * bestT);
            if (ammo.incendiary) TryIgnite(target, entry);
            ReactToDestruction(target, entry);
        }

        private void Blast(Vector3 worldFrom, float tnt)
        {
            var lp = _ac.transform.InverseTransformPoint(worldFrom);
            float radius = 0.6f + tnt * 1.2f;
            foreach (var p in parts)
            {
                if (p.def.isExternal || p.separated) continue;
                float d = Vector3.Distance(lp, p.def.localCenter);
                if (d < radius) p.ApplyDamage(tnt * 8f * (1f - d / radius));
            }
        }

        /// <summary>Destroyed / separated module consequences: tank loss and the rest.</summary>
        private void ReactToDestruction(AircraftPart part, Vector3 worldPoint)
        {
            // Tick calls this again every frame for each lost or burning part, so every step must
            // tolerate repeats. Separation is guarded by separated, and panel shedding by
            // visualGone.
            if (part.state != PartState.Destroyed && !part.separated) return;
            if (part.def.isFuel)
            {
                part.leaking = true;
                TryIgnite(part, worldPoint);
            }
            switch (part.type)
            {
                case PartType.Fuselage:
                    _ac.KillStructural("Fuselage");
                    break;
                case PartType.Pilot:
                    pilotAlive = false;
                    break;
                case PartType.Hydraulics:
                    break;  // efficiency curve already handles it in Tick
                default:
                    break;
            }
            // A burning tank that is still attached stays on the wing and keeps its panels, so the
            // fire keeps charring that wing. Once the tank separates it sheds like any other part.
            // A separated wing root then pulls the other sections of its side with it.
            bool fuelBurn = part.def.isFuel && part.onFire;
            // a destroyed wing section breaks off, unless it is a burning tank
            if (part.def.isWingSection && !part.separated && !fuelBurn) part.Separate();
            // a severed wing root takes the whole wing with it
            if (part.separated && IsWingRoot(part.type)) SeparateWing(SideOf(part.type));
            // shed the visible panels, except for a burning tank still attached
            if (!fuelBurn || part.separated) ShedPanels(part, worldPoint);
        }

        private static bool IsWingRoot(PartType t)
        {
            return t == PartType.WingRootL || t == PartType.WingRootR;
        }

        /// <summary>
        /// Side index (0 = left, 1 = right) for a wing-section module, or -1 if the type
        /// is not a wing section.
        /// </summary>
        public static int SideOf(PartType t)
        {
            switch (t)
            {
                case PartType.WingRootL:
                case PartType.FlapL:
                case PartType.WingTipL:
                    return 0;
                case PartType.WingRootR:
                case PartType.FlapR:
                case PartType.WingTipR:
                    return 1;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Detach every section of one wing.
        /// </summary>
        private void SeparateWing(int side)
        {
            if (side < 0 || side > 1) return;
            foreach (var w in _wing[side])
            {
                if (!w.separated) w.Separate();
            }
        }

        /// <summary>
        /// Shed the visible mesh panel(s) that correspond to a lost module, once, near
        /// where the round landed. Modules without a mesh box are left untouched.
        /// </summary>
        private void ShedPanels(AircraftPart part, Vector3 worldPoint)
        {
            // visualGone is set only when Breakup actually shed something. A lost module with
            // nothing shed is retried on the next call.
            if (part.visualGone) return;
            Bounds box;
            if (!ModuleBox(part.type, out box)) return;
            var shed = Breakup.ShedModule(_ac, box, worldPoint);
            if (shed > 0) part.visualGone = true;
        }

        /// <summary>
        /// Local-space mesh box of a module that has a visible panel (wings, flaps, tips,
        /// tail assemblies, engine, cockpit).
        /// </summary>
        internal static bool ModuleBox(PartType t, out Bounds b)
        {
            // These boxes are fixed local coordinates that do not follow _dims. PartWorld also
            // uses them, so fire spread and effects start from these centres.
            switch (t)
            {
                case PartType.WingRootR: b = new Bounds(new Vector3(2.75f, -0.38f, 2.15f), new Vector3(1.17f, 0.95f, 1.41f)); return true;
                case PartType.FlapR:     b = new Bounds(new Vector3(2.75f, -0.38f, 0.9f), new Vector3(1.17f, 0.95f, 1.10f)); return true;
                case PartType.WingTipR:  b = new Bounds(new Vector3(4.53f, -0.38f, 1.72f), new Vector3(2.39f, 0.95f, 2.26f)); return true;
                case PartType.WingRootL: b = new Bounds(new Vector3(-2.75f, -0.38f, 2.15f), new Vector3(1.17f, 0.95f, 1.41f)); return true;
                case PartType.FlapL:     b = new Bounds(new Vector3(-2.75f, -0.38f, 0.9f), new Vector3(1.17f, 0.95f, 1.10f)); return true;
                case PartType.WingTipL:  b = new Bounds(new Vector3(-4.53f, -0.38f, 1.72f), new Vector3(2.39f, 0.95f, 2.26f)); return true;
                case PartType.TailV:     b = new Bounds(new Vector3(0f, 0.72f, -3.65f), new Vector3(0.95f, 0.85f, 1.05f)); return true;
                case PartType.TailH:     b = new Bounds(new Vector3(0f, -0.05f, -3.62f), new Vector3(3.95f, 0.78f, 1.05f)); return true;
                case PartType.Engine:
                    b = new Bounds(new Vector3(0f, -0.50f, 3.32f), new Vector3(2.25f, 1.70f, 1.50f)); return true;
                case PartType.Cockpit:
                    b = new Bounds(new Vector3(0f, 0.68f, 1.95f), new Vector3(1.25f, 0.65f, 1.30f)); return true;
                default:
                    b = default(Bounds); return false;
            }
        }

        // ---- incendiary fire rules -----------------------------------------------------

        /// <summary>
        /// Fast, steep dive while burning: airflow can strip flames. Gated behind high
        /// speed and a genuinely steep descent rate.
        /// </summary>
        public bool DiveCanExtinguish()
        {
            // Velocity.y is negative going down. At the 320 km/h floor, about 88.9 m/s, a 22 m/s
            // sink means a dive of at least about 14° below the horizon.
            return burningCount > 0
                && _ac.SpeedKmh >= DiveExtinguishMinKmh
                && _ac.Velocity.y <= -DiveExtinguishSinkMs;
        }

        private void UpdateDiveExtinguish(float dt)
        {
            // Progress fills at 1/2.5 per second and drains at 0.4 per second otherwise. A dive
            // broken at 1.5 s leaves 0.6, which drains away in 1.5 s.
            if (DiveCanExtinguish()) extinguishProgress = Mathf.Clamp01(extinguishProgress + dt / DiveExtinguishSeconds);
            else if (extinguishProgress > 0f) extinguishProgress = Mathf.Max(0f, extinguishProgress - dt * 0.4f);
            if (extinguishProgress < 1f) return;
            // all at once — a sustained dive clears every flame in one moment
            int put = 0;
            foreach (var q in parts)
            {
                if (!q.onFire || q.separated) continue;
                // extinguished stops TryIgnite from relighting these parts until RepairAll clears
                // it.
                q.onFire = false; q.fireTimer = 0f; q.extinguished = true; put++;
            }
            if (put > 0) { extinguishCount += put; burningCount = 0; }
            // Progress is reset even when no fire was found, so every put-out needs a fresh
            // sustained dive.
            extinguishProgress = 0f;
        }

        // ---- per-frame system effects ---------------------------------------------

        public void Tick(float dt)
        {
            // hydraulics: smooth efficiency toward state target
            float hydTarget = 1f;
            // Hydraulic efficiency moves toward 1 at no damage and 0.16 at full damage, at 0.6 per
            // second. Falling from 1 to 0.16 takes 1.4 s, and a Ratio of 0.5 targets 0.58.
            if (_hydraulics != null) hydTarget = Mathf.Lerp(1f, 0.16f, _hydraulics.Ratio);
            hydraulicEfficiency = Mathf.MoveTowards(hydraulicEfficiency, hydTarget, dt * 0.6f);

            // total fuel counts only tanks still attached and not destroyed
            float capacity = 0f, remaining = 0f;
            // Capacity still counts lost or destroyed tanks, so losing one tank lowers the total.
            // With two 100-unit tanks, one lost and the other full, totalFuel01 is 0.5.
            foreach (var p in _fuels)
            {
                capacity += p.def.fuelUnits;
                float left = (p.separated || p.state == PartState.Destroyed) ? 0f : p.fuelRemaining;
                remaining += p.def.fuelUnits * left;
            }
            totalFuel01 = capacity > 0f ? Mathf.Clamp01(remaining / capacity) : 0f;

            // leaking damaged tank bleeds gradually
            foreach (var p in _fuels)
            {
                // A leak drains a full tank in about 16.7 s. Burning tanks are skipped here
                // because the fire loop drains them at 0.5 per second, about 2 s for a full tank.
                if (p.leaking && !p.onFire && !p.separated && p.state != PartState.Destroyed)
                    p.fuelRemaining = Mathf.Max(0f, p.fuelRemaining - dt * 0.06f);
            }

            // burning parts: keep damaging; fire can spread to neighbouring modules
            burningCount = 0;
            // Fire deals 8.4 damage per second in realistic mode and 4.8 otherwise. After 1.2 s of
            // burning it spreads with a chance of about chain per second.
            bool realistic = BattleRules.RealisticDamage(mode);
            float chain = realistic ? 0.55f : 0.22f;
            foreach (var p in parts)
            {
                if (p.onFire && !p.separated)
                {
                    burningCount++;
                    p.fireTimer += dt;
                    if (p.state != PartState.Destroyed && p.state != PartState.Separated)
                        p.ApplyDamage(dt * 6f * (realistic ? 1.4f : 0.8f));
                    // burning tanks lose their contents faster
                    if (p.def.isFuel) p.fuelRemaining = Mathf.Max(0f, p.fuelRemaining - dt * 0.5f);
                    if (p.fireTimer > 1.2f && Random.value < chain * dt)
                        IgniteNeighbour(PartWorld(p));
                    ReactToDestruction(p, PartWorld(p));
                }
            }
            // This runs after burningCount is rebuilt by the loop above, since DiveCanExtinguish
            // needs that count.
            UpdateDiveExtinguish(dt);

            // a live fire chars the rest of its own wing
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                // Each burning wing section removes 9% of the integrity of every other attached
                // section on its side per second (WingFireCharRate).
                if (p.onFire && !p.separated) CharWing(p, dt);
            }

            // spar failures on the wings
            foreach (var wing in _wing)
                foreach (var p in wing) CheckSpar(p);

            // Spars are checked before the sweep below, so a wing that fails this frame gets its
            // consequences in the same Tick.
            RecomputeAirframeDamage();
            foreach (var p in parts)
                if (p.state == PartState.Destroyed || p.separated) ReactToDestruction(p, PartWorld(p));

            // a burning wing tank falls off once the rest of its wing has burned out
            foreach (var p in parts)
            {
                // A burning tank that is a wing section drops once every other non-root section on
                // its side is destroyed or separated.
                if (p.def.isFuel && p.def.isWingSection && p.onFire && !p.separated
                    && WingBurntOut(SideOf(p.type)))
                {
                    p.Separate();
                    ReactToDestruction(p, PartWorld(p));
                }
            }

            // A dead pilot takes priority as the kill cause.
            if (!pilotAlive) _ac.KillStructural("Pilot");
            else if (TotalDamage01 > AirframeDeadRatio) _ac.KillStructural("Airframe destroyed");
            else
            {
                bool bothWingRootsLost = true;
                for (int side = 0; side < 2; side++)
                {
                    var root = _wing[side].Find((AircraftPart p) => IsWingRoot(p.type));
                    // A side with no root module counts as not lost, so this kill needs an actual
                    // separated root on both sides.
                    if (root == null || !root.separated) { bothWingRootsLost = false; break; }
                }
                if ((_fuselage != null && _fuselage.state == PartState.Destroyed) || bothWingRootsLost)
                    _ac.KillStructural("Structural");
            }
        }

        private void RecomputeAirframeDamage()
        {
            float total = 0f, broken = 0f;
            foreach (var p in parts)
            {
                total += p.def.integrity;
                broken += Mathf.Min(p.damage, p.def.integrity);
                // A lost module counts its capped damage plus twice its integrity. With ten equal
                // modules, one lost with full damage gives 3/10 = 0.3.
                if (p.separated || p.state == PartState.Destroyed) broken += p.def.integrity * 2f;
            }
            TotalDamage01 = total > 0f ? Mathf.Clamp01(broken / total) : 0f;
        }

        /// <summary>
        /// A fire in one wing section damages every other attached section of the same
        /// wing.
        /// </summary>
        private void CharWing(AircraftPart src, float dt)
        {
            int side = SideOf(src.type);
            if (side < 0) return;
            var wing = _wing[side];
            for (int i = 0; i < wing.Count; i++)
            {
                var p = wing[i];
                if (p == src || p.separated || p.state == PartState.Destroyed) continue;
                p.ApplyDamage(dt * p.def.integrity * WingFireCharRate);
            }
        }

        /// <summary>
        /// True once every non-root module on one wing is destroyed or separated.
        /// </summary>
        private bool WingBurntOut(int side)
        {
            if (side < 0 || side > 1) return false;
            var wing = _wing[side];
            for (int i = 0; i < wing.Count; i++)
            {
                var p = wing[i];
                // Only the other sections of the wing decide burn-out. The root is skipped.
                if (IsWingRoot(p.type)) continue;   // the root is the wing itself, not fuel in it
                if (p.state != PartState.Destroyed && !p.separated) return false;
            }
            return true;
        }

        private void CheckSpar(AircraftPart wing)
        {
            if (wing == null || wing.separated) return;
            // A wing section separates once its Ratio reaches its own sparThreshold, but only if
            // it is marked as a structural spar.
            if (wing.def.isStructuralSpar && wing.Ratio >= wing.def.sparThreshold) wing.Separate();
        }

        /// <summary>
        /// World position of a part: the centre of its mesh box if it has one, else its
        /// catalog centre.
        /// </summary>
        public Vector3 PartWorld(AircraftPart p)
        {
            Bounds b;
            if (ModuleBox(p.type, out b))
                return _ac.transform.TransformPoint(b.center);
            return _ac.transform.TransformPoint(p.def.localCenter);
        }

        private void IgniteNeighbour(Vector3 worldFrom)
        {
            AircraftPart best = null;
            // Only modules within 2.2 m of the source are candidates, and the nearest one that is
            // not burning is tried.
            float bestD = 2.2f;
            foreach (var p in parts)
            {
                if (p.onFire || p.separated || p.def.isExternal) continue;
                float d = Vector3.Distance(worldFrom, _ac.transform.TransformPoint(p.def.localCenter));
                if (d < bestD) { bestD = d; best = p; }
            }
            if (best != null) TryIgnite(best, _ac.transform.TransformPoint(best.def.localCenter));
        }

        private void TryIgnite(AircraftPart part, Vector3 worldPoint)
        {
            if (part.onFire || part.extinguished) return;
            // chance to catch: higher in realistic mode, certain for fuel tanks
            float r = BattleRules.RealisticDamage(mode) ? 0.9f : 0.45f;
            // Fuel tanks always ignite unless they have been put out before.
            if (part.def.isFuel) r = 1f;
            if (Random.value < r)
            {
                part.onFire = true; part.fireTimer = 0f;
                Fx.Explosion(worldPoint, 0.3f);
            }
        }

        public float SideLift(int side)
        {
            if (side < 0 || side > 1) return 1f;
            // A side with no wing sections reports full lift. Damage scales each section's
            // liftShare from 1 down to 0.4, and separated sections add nothing.
            if (_wing[side].Count == 0) return 1f;
            float lift = 0f;
            foreach (var p in _wing[side])
            {
                if (p.separated) continue;
                lift += p.def.liftShare * Mathf.Lerp(1f, 0.4f, p.Ratio);
            }
            return Mathf.Clamp01(lift);
        }

        public DamageModifiers GetFlightModifiers()
        {
            float hyd = hydraulicEfficiency;
            // Thrust reads only the first engine.
            float engEff = (_engine != null && (_engine.state == PartState.Destroyed || _engine.separated)) ? 0f :
                           _engine != null ? Mathf.Lerp(1f, 0.12f, _engine.Ratio) : 1f;
            // Full thrust holds down to 25% fuel. At 10% fuel it is 0.4, and at 0 it is 0.
            float fuelEff = Mathf.Lerp(0f, 1f, Mathf.Clamp01(totalFuel01 * 4f));
            float thrust = engEff * fuelEff;

            float hStab = _tailH != null ? Mathf.Lerp(1f, 0.2f, _tailH.Ratio) : 1f;
            float vStab = _tailV != null ? Mathf.Lerp(1f, 0.2f, _tailV.Ratio) : 1f;
            float leftLift = SideLift(0);
            float rightLift = SideLift(1);
            // With both wings intact the factor is 1. One wing at zero lift gives 0.35, and both
            // at zero give about 0.12.
            float rollMul = (0.35f + 0.65f * leftLift) * (0.35f + 0.65f * rightLift);

            return new DamageModifiers
            {
                controlAuthorityMul = hyd,
                thrustMul = thrust,
                pitchAuthorityMul = hStab * hyd,
                yawAuthorityMul = vStab * hyd,
                rollAuthorityMul = rollMul * hyd,
                leftWingLiftMul = leftLift,
                rightWingLiftMul = rightLift,
                pilotLocked = BattleRules.RealisticDamage(mode) && !pilotAlive,
            };
        }

        /// <summary>Applies collision damage to the module in the struck zone.</summary>
        public void ApplyCollision(string zone, float severity)
        {
            // Any zone not listed falls back to Hydraulics. A wing zone hits the attached root,
            // else the attached tip.
            PartType hit =
                zone == "engine" ? PartType.Engine :
                zone == "tail"   ? PartType.TailV :
                zone == "wingR"  ? ImpactWingSection(1) :
                zone == "wingL"  ? ImpactWingSection(0) :
                PartType.Hydraulics;
            var impact = PartByType(hit);
            if (impact != null && !impact.separated)
            {
                // Mathf.Lerp clamps severity to [0, 1]. Severity 0.8 deals 1.12 × integrity.
                float dmg = Mathf.Lerp(0.4f, 1.3f, severity);
                impact.ApplyDamage(dmg * impact.def.integrity);
                if (severity > 0.6f)
                {
                    ReactToDestruction(impact, _ac.transform.position);
                }
            }
            // a hard enough crunch breaks the airframe centre, not only dents the nose part
            if (severity > 0.6f)
            {
                // Above severity 0.6 the fuselage takes up to 1.2 × integrity at severity 1.
                // Severity 0.8 deals 0.6 × integrity.
                var fus = PartByType(PartType.Fuselage);
                if (fus != null && !fus.separated && fus.state != PartState.Destroyed)
                {
                    fus.ApplyDamage(Mathf.Lerp(0f, fus.def.integrity * 1.2f,
                        Mathf.Clamp01((severity - 0.6f) / 0.4f)));
                    ReactToDestruction(fus, _ac.transform.position);
                }
            }
        }

        // ---- module layout / hit region detection ----
        public static PartType HitPartOf(Vector3 lp) { return HitPartOf(lp, AirframeDims.P40, false); }

        /// <summary>
        /// Which module took a hit, from the local-space point, against the given
        /// airframe dimensions.
        /// </summary>
        public static PartType HitPartOf(Vector3 lp, AirframeDims d, bool jet)
        {
            // Tests run in priority order: the engine box wins over everything, then the outer
            // wing, then the tail, then the cockpit, and anything left is fuselage.
            if (lp.z >= d.engineZ0 && lp.z <= d.engineZ1 && Mathf.Abs(lp.x) < d.engineHalfX && lp.y < d.engineYMax) return PartType.Engine;
            // on a jet, points aft of the tail break go to the tails, not the wings
            if (Mathf.Abs(lp.x) > d.wingStartX && (!jet || lp.z > d.tailZBreak)) return WingSectionAt(lp, d);
            if (lp.z < d.tailZBreak)
            {
                if (Mathf.Abs(lp.x) < d.finHalfX) return PartType.TailV;
                return PartType.TailH;
            }
            if (lp.z > d.cockpitZ0 && lp.z < d.cockpitZ1 && lp.y > d.cockpitYMin) return PartType.Cockpit;
            return PartType.Fuselage;
        }

        /// <summary>Box the pilot sits in (simplified AABB test).</summary>
        public static bool IsPilotSeat(Vector3 lp) { return IsPilotSeat(lp, AirframeDims.P40); }
        public static bool IsPilotSeat(Vector3 lp, AirframeDims d)
        {
            return Mathf.Abs(lp.x) < d.pilotHalfX && lp.y > d.pilotY0 && lp.y < d.pilotY1
                   && lp.z > d.pilotZ0 && lp.z < d.pilotZ1;
        }

        /// <summary>
        /// Wing section under a hit's position. Only valid when a hit is already known
        /// to be on the wing.
        /// </summary>
        public static PartType WingSectionAt(Vector3 lp) { return WingSectionAt(lp, AirframeDims.P40); }
        public static PartType WingSectionAt(Vector3 lp, AirframeDims d)
        {
            bool right = lp.x > 0f;
            // Tips lie outboard of wingBreakX and flaps lie aft of flapZ. Everything else on the
            // wing is the root.
            if (Mathf.Abs(lp.x) > d.wingBreakX)
                return right ? PartType.WingTipR : PartType.WingTipL;
            if (lp.z < d.flapZ)
                return right ? PartType.FlapR : PartType.FlapL;
            return right ? PartType.WingRootR : PartType.WingRootL;
        }

        /// <summary>The wing section an impact lands on — the attached root, else the
        /// attached tip, else the side's root type.</summary>
        private PartType ImpactWingSection(int side)
        {
            var l = _wing[side];
            var root = l.Find((AircraftPart p) => IsWingRoot(p.type));
            if (root != null && !root.separated) return root.type;
            var tip = l.Find((AircraftPart p) => p.type == PartType.WingTipL
                                                || p.type == PartType.WingTipR);
            if (tip != null && !tip.separated) return tip.type;
            // The fallback may be a separated root. ApplyCollision then skips the damage because
            // the part is separated.
            return side == 0 ? PartType.WingRootL : PartType.WingRootR;
        }

        // ---- ray vs AABB (axis-aligned box) helper for internal-module point tests ---

        private static bool RayAabb(Vector3 origin, Vector3 dir, Vector3 center, Vector3 size, out float t)
        {
            t = 0f;
            var min = center - size * 0.5f;
            var max = center + size * 0.5f;
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float o = i == 0 ? origin.x : i == 1 ? origin.y : origin.z;
                float d = i == 0 ? dir.x : i == 1 ? dir.y : dir.z;
                float mn = i == 0 ? min.x : i == 1 ? min.y : min.z;
                float mx = i == 0 ? max.x : i == 1 ? max.y : max.z;
                // A ray parallel to this axis misses unless its origin lies within the slab.
                if (Mathf.Abs(d) < 1e-6f)
                {
                    if (o < mn || o > mx) return false;
                    continue;
                }
                float t1 = (mn - o) / d, t2 = (mx - o) / d;
                if (t1 > t2) { var tmp = t1; t1 = t2; t2 = tmp; }
                tNear = Mathf.Max(tNear, t1);
                tFar = Mathf.Min(tFar, t2);
                if (tNear > tFar) return false;
            }
            // Hits that start inside the box or behind the ray report t = 0.
            t = tNear > 0f ? tNear : 0f;
            return true;
        }
    }
}
