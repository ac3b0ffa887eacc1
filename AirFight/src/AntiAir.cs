/*
 * Builds and runs the ground guns for both airfields. BuildFor places four guns per field from
 * field-local fractions, and Create assembles each one from box meshes into a live branch and a
 * hidden wreck branch, then adds the component and registers it in the shared static All list.
 * While the match is Playing, Update counts down a fire cooldown and a scan timer, re-picks the
 * nearest eligible enemy on each scan, aims at a predicted lead point, slews the turret and fires
 * once it is aligned and cooled. Shots reach a gun through SegmentHit and OnBulletHit; once health
 * reaches zero, Wreck swaps the branches and the gun stays out of action.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AirFight
{
    // Each airfield carries four guns: two 40mm flak pieces and two heavy machine guns. They engage
    // the nearest enemy aircraft inside their range and above a minimum altitude. Guns take hits and,
    // once destroyed, stay wrecked.
    public class AntiAir : MonoBehaviour
    {
        public const float RestoreDelay = 0f;

        /// <summary>
        /// Every gun made by Create is added here and removed again in OnDisable. A wrecked gun
        /// stays listed, because Wreck only hides its live branch and never disables the component.
        /// </summary>
        public static readonly List<AntiAir> All = new List<AntiAir>();

        // Defaults; ApplyNumbers sets the real values per gun type.
        public float range = 2600f;
        public float roundsPerSecond = 6f;
        public float bulletSpeed = 780f;
        public float dispersionDeg = 1.6f;
        /// <summary>
        /// Caps how far the turret may turn per second through RotateTowards in Update.
        /// </summary>
        public float slewDegPerSecond = 70f;

        public int team;
        public bool flak;

        Transform _turret;
        Aircraft _target;
        /// <summary>
        /// Seconds until the next shot. Create seeds it between 0 and 1 so guns built together do
        /// not open fire on the same frame.
        /// </summary>
        float _cool;
        /// <summary>
        /// Countdown to the next target search. It starts at zero, so the first playing frame picks
        /// a target straight away.
        /// </summary>
        float _scan;
        int _rounds;

        // Both kinds of gun take hits and can be knocked out; once dead a gun stays dead.
        float _health;
        float _maxHealth;
        public bool Destroyed { get; private set; }
        public float Health => _health;
        public float MaxHealth => _maxHealth;
        public int RoundsFired => _rounds;
        public Aircraft CurrentTarget => _target;

        GameObject _live;
        GameObject _wreck;
        Quaternion _spawnFacing;

        // Altitude above the gun itself, which decides whether a target may be engaged.
        public const float MinEngageAltitude = 30f;
        /// <summary>
        /// Height of the aircraft above this gun's root. For example, an aircraft at y 58 over a
        /// gun at y 8 gives 50, which clears the 30 minimum.
        /// </summary>
        public float TargetAltitude(Aircraft a)
        {
            // A missing aircraft gets float.MinValue, so it always fails the MinEngageAltitude
            // comparison.
            if (!a) return float.MinValue;
            return a.transform.position.y - transform.position.y;
        }

        Color Tracer => flak
            ? new Color(1f, 0.78f, 0.35f, 1f)
            : new Color(1f, 0.92f, 0.62f, 1f);

        // Gun positions in field-local fractions: X of the half plateau width, Z of the runway length.
        static readonly Vector3[] SlotXZ =
        {
            new Vector3(-0.52f, 0f, -0.30f), new Vector3(0.52f, 0f, 0.30f),   // flak
            new Vector3( 0.46f, 0f, -0.06f), new Vector3(-0.46f, 0f, 0.06f),  // machine guns
        };

        /// <summary>
        /// Slot fractions are scaled into field-local metres. Slot 0 gives x = -0.52 * 1150 * 0.5 =
        /// -299 and z = -0.30 * 1400 = -420. The first two slots become flak and the last two
        /// machine guns.
        /// </summary>
        public static void BuildFor(Airfield f, Transform parent, Material mat)
        {
            for (int i = 0; i < SlotXZ.Length; i++)
            {
                bool isFlak = i < 2;
                float x = SlotXZ[i].x * f.plateauWidth * 0.5f;
                float z = SlotXZ[i].z * f.length;

                Vector3 p = f.FromLocal(x, 0f, z);

                // Face the muzzle across the field, towards the runway side.
                Quaternion facing = Quaternion.LookRotation(f.Rotation * (x < 0f ? Vector3.right : Vector3.left), Vector3.up);

                // Guns with negative x face the field's right and the others its left, so every
                // muzzle points in towards the centreline.
                Create(f.team, isFlak, p, facing, parent, mat);
            }
        }

        public static AntiAir Create(int team, bool isFlak, Vector3 pos, Quaternion facing,
                                     Transform parent, Material mat)
        {
            var go = new GameObject((isFlak ? "Flak_" : "HMG_") + team + "_" + All.Count);
            go.transform.SetParent(parent, false);
            go.transform.position = pos;
            go.transform.rotation = facing;

            Color hull = team == 0 ? new Color(0.30f, 0.36f, 0.30f) : new Color(0.38f, 0.34f, 0.30f);
            Color hull2 = team == 0 ? new Color(0.34f, 0.42f, 0.34f) : new Color(0.44f, 0.39f, 0.34f);
            Color stripe = team == 0 ? new Color(0.30f, 1.45f, 3.20f, 1f) : new Color(3.20f, 0.80f, 0.35f, 1f);
            Color concrete = team == 0 ? new Color(0.14f, 0.62f, 1.55f, 1f) : new Color(1.55f, 0.35f, 0.14f, 1f);

            // Live pieces go under one branch; the wrecked copy is a second branch swapped in whole,
            // so the two never share geometry and a destroyed gun keeps no live turret behind it.
            var live = new GameObject("live");
            live.transform.SetParent(go.transform, false);

            var pad = new GameObject("pad"); pad.transform.SetParent(live.transform, false);
            AddMesh(pad, BuildMesh(concrete, isFlak
                ? new[] { Box(0f, 0.04f, 0f, 24f, 0.16f, 28f) }
                : new[] { Box(0f, 0.04f, 0f, 14f, 0.16f, 17f) }), mat);

            var hullGo = new GameObject("hull"); hullGo.transform.SetParent(live.transform, false);
            AddMesh(hullGo, BuildMesh(hull, isFlak
                ? new[]
                {
                    Box(0f, 0.80f, 0f, 8f, 1.6f, 11f),
                    Box(0f, 0.60f, 0f, 9f, 1.0f, 9f),
                }
                : new[]
                {
                    Box(0f, 0.55f, 0f, 4.4f, 1.1f, 6f),
                    Box(0f, 0.35f, 0f, 5f, 0.7f, 5f),
                }), mat);

            // The turret is its own transform because Update rotates only this node. The stripes
            // are parented to it so they turn with it, while the pad, hull and mast stay fixed.
            Transform turret = new GameObject("turret").transform;
            turret.SetParent(live.transform, false);
            turret.localPosition = new Vector3(0f, isFlak ? 1.7f : 1.25f, 0f);
            AddMesh(turret.gameObject, BuildMesh(hull2, isFlak
                ? new[]
                {
                    Box(0f, 0f, 0f, 4.2f, 2.0f, 5f),
                    Box(0f, 0.8f, 0f, 2.4f, 0.7f, 2.6f),
                    Box(0f, 0.8f, 4.7f, 0.5f, 0.5f, 7.0f),    // barrel
                    Box(0f, 0.8f, 8.35f, 0.75f, 0.75f, 0.7f),
                }
                : new[]
                {
                    Box(0f, 0f, 0f, 1.8f, 1.1f, 1.8f),
                    Box(0f, 0.35f, 2.1f, 0.26f, 0.26f, 3.4f),
                    Box(0f, 0.35f, 3.85f, 0.42f, 0.42f, 0.45f), // flash hider
                }), mat);

            // Team-coloured stripes on the turret sides.
            Transform stripeGo = new GameObject("stripe").transform;
            stripeGo.SetParent(turret, false);
            AddMesh(stripeGo.gameObject, BuildMesh(stripe, isFlak
                ? new[] { Box(-2.14f, 0f, 0f, 0.36f, 1.9f, 4.6f), Box(2.14f, 0f, 0f, 0.36f, 1.9f, 4.6f) }
                : new[] { Box(-0.94f, 0f, 0f, 0.30f, 1.0f, 1.6f), Box(0.94f, 0f, 0f, 0.30f, 1.0f, 1.6f) }), mat);

            // The mast is what makes the gun readable from the cockpit.
            var mast = new GameObject("mast"); mast.transform.SetParent(live.transform, false);
            AddMesh(mast, BuildMesh(concrete, isFlak
                ? new[] { Box(0f, 8.5f, -4f, 0.6f, 15f, 0.6f), Box(3.2f, 14.2f, -4f, 6f, 2.8f, 0.4f) }
                : new[] { Box(0f, 6f, -2.5f, 0.45f, 11f, 0.45f), Box(2.6f, 10f, -2.5f, 4.8f, 2.4f, 0.35f) }), mat);

            var wreck = new GameObject("wreck"); wreck.transform.SetParent(go.transform, false);
            AddMesh(wreck, BuildMesh(new Color(0.10f, 0.09f, 0.08f, 1f), isFlak
                ? new[] // a broken gun assembly over the cradle; the mast pole is still standing
                {
                    Box(0f, 0.55f, 0f, 7.5f, 1.1f, 9f),
                    Box(-2.6f, 1.1f, 2f, 2.4f, 1.3f, 3f),
                    Box(2.2f, 0.95f, -2.2f, 2.6f, 1.0f, 3.2f),
                    Box(0f, 3.2f, -4f, 0.5f, 6.0f, 0.5f),
                }
                : new[]
                {
                    Box(0f, 0.40f, 0f, 4.2f, 0.8f, 5.2f),
                    Box(-1.5f, 0.85f, 1.2f, 1.6f, 0.9f, 1.8f),
                    Box(1.4f, 0.75f, -1.1f, 1.8f, 0.8f, 2f),
                    Box(0f, 2.6f, -2.5f, 0.4f, 5f, 0.4f),
                }), mat);
            // The wreck branch starts hidden, and only Wreck turns it on.
            wreck.SetActive(false);

            var aa = go.AddComponent<AntiAir>();
            aa.team = team; aa.flak = isFlak; aa._turret = turret; aa._target = null;
            aa._cool = Random.Range(0f, 1f);
            aa._live = live;
            aa._wreck = wreck;
            aa._spawnFacing = facing;
            // ApplyNumbers branches on flak, so it has to run after flak is assigned on the line
            // above.
            aa.ApplyNumbers();
            All.Add(aa);
            return aa;
        }

        // Ground battery numbers. The flak piece is the slow, hard-hitting, long-reaching one; the
        // machine gun is short-ranged and fast-firing.
        void ApplyNumbers()
        {
            if (flak)
            {
                range = 2900f; roundsPerSecond = 2.2f; bulletSpeed = 900f;
                dispersionDeg = 0.55f; slewDegPerSecond = 55f;
                _maxHealth = 260f;
            }
            else
            {
                range = 1650f; roundsPerSecond = 11f; bulletSpeed = 980f;
                dispersionDeg = 1.05f; slewDegPerSecond = 110f;
                _maxHealth = 150f;
            }
            // Health starts full and the gun starts intact whichever type it is.
            _health = _maxHealth;
            Destroyed = false;
        }

        void OnDisable() { All.Remove(this); }

        void Update()
        {
            // Guards run in order: a wrecked gun, no manager or no match in play, and a missing
            // bullet system or turret each skip the whole frame, timers included.
            if (Destroyed) return;
            var gm = GameManager.I;
            if (!gm || gm.state != MatchState.Playing) return;
            if (!Bullets.I || !_turret) return;

            float dt = Time.deltaTime;
            _cool -= dt;
            _scan -= dt;

            // Targets are re-chosen only every 0.35 s. Between scans the current target keeps
            // being tracked even if a nearer one appears.
            if (_scan <= 0f)
            {
                _scan = 0.35f;
                _target = PickTarget(gm);
            }

            // Liveness is checked every frame, so a target killed between scans is dropped at
            // once.
            if (!_target || !_target.alive) { _target = null; return; }

            Vector3 muzzle = Muzzle();
            Vector3 aim = (LeadPoint(_target, muzzle) - muzzle);
            // The distance is measured to the lead point and allows 25% beyond range before the
            // target is dropped. A flak gun picks within 2900 but keeps tracking until 3625.
            if (aim.magnitude > range * 1.25f) { _target = null; return; }

            // Altitude is re-checked every frame, so a target that dives below 30 m is released
            // straight away.
            if (TargetAltitude(_target) < MinEngageAltitude) { _target = null; return; }

            Quaternion want = Quaternion.LookRotation(aim.normalized, Vector3.up);
            // Turning is rate-limited. A machine gun at 110 deg/s and 60 fps turns about 1.83
            // degrees per frame.
            _turret.rotation = Quaternion.RotateTowards(_turret.rotation, want, slewDegPerSecond * dt);

            if (_cool > 0f) return;
            // A shot is taken only once the turret is within 3.5 degrees of the wanted aim, which
            // stops guns firing while still swinging round.
            if (Quaternion.Angle(_turret.rotation, want) > 3.5f) return;

            Fire(muzzle, aim.normalized);
            // Flak at 2.2 rounds per second waits about 0.455 s between shots, and a machine gun
            // at 11 waits about 0.091 s. Max keeps a zero rate from dividing by zero.
            _cool = 1f / Mathf.Max(0.1f, roundsPerSecond);
        }

        Aircraft PickTarget(GameManager gm)
        {
            Aircraft best = null;
            float bestD = float.MaxValue;
            Vector3 from = _turret ? _turret.position : transform.position;

            // Keeps the nearest living enemy within range and above the minimum altitude. Because
            // a distance equal to bestD is skipped, ties go to the aircraft found first in the
            // list.
            foreach (var a in gm.All)
            {
                if (!a || !a.alive || a.team == team) continue;
                float d = Vector3.Distance(from, a.transform.position);
                if (d > range || d >= bestD) continue;
                if (TargetAltitude(a) < MinEngageAltitude) continue;
                best = a; bestD = d;
            }
            return best;
        }

        Vector3 Muzzle()
        {
            // The offsets match the barrel tips in Create. The flak muzzle box ends at 8.35 + 0.35
            // = 8.7, and the machine gun's flash hider ends at 3.85 + 0.225, which is about 4.1.
            return _turret.position + _turret.forward * (flak ? 8.7f : 4.1f);
        }

        // Sphere test of a shot segment against the emplacement, so shells can hit the gun itself.
        public bool SegmentHit(Vector3 from, Vector3 to, out Vector3 point, out float distance)
        {
            point = Vector3.zero;
            distance = float.MaxValue;
            if (Destroyed) return false;

            // The hit sphere sits above the gun's root so it wraps the hull and turret rather than
            // the ground pad.
            Vector3 centre = transform.position + Vector3.up * (flak ? 2.2f : 1.4f);
            float radius = flak ? 6.5f : 4.2f;

            Vector3 seg = to - from;
            float len = seg.magnitude;
            if (len < 0.0001f) return false;
            // Normalising the segment lets t below be measured in metres, so it can be compared
            // with len.
            seg /= len;

            Vector3 m = from - centre;
            float b = Vector3.Dot(m, seg);
            float c = Vector3.Dot(m, m) - radius * radius;
            // With a unit direction, the sphere quadratic reduces to t^2 + 2bt + c = 0, and a
            // negative discriminant means the line misses. For example, starting 10 m in front of
            // a flak centre and heading at it gives b = -10, c = 57.75 and t = 3.5.
            float disc = b * b - c;
            if (disc < 0f) return false;

            float sqrt = Mathf.Sqrt(disc);
            float t = -b - sqrt;
            // When the segment starts inside the sphere the nearer root is negative, so the exit
            // root is used instead.
            if (t < 0f) t = -b + sqrt;
            // A hit counts only if it lies between from and to.
            if (t < 0f || t > len) return false;

            distance = t;
            point = from + seg * t;
            return true;
        }

        // Damage scales with the shell's penetration and explosive content, not only its raw damage.
        public void OnBulletHit(Vector3 point, Vector3 normal, Vector3 velocity, AmmoConfig ammo,
                                float damage, int attackerTeam)
        {
            // Shots from the gun's own team and hits on a gun that is already wrecked do nothing.
            if (Destroyed || attackerTeam == team) return;

            float pen = ammo ? ammo.penetrationMm : 14f;
            float tnt = ammo ? ammo.tntEquivalent : 0f;

            // The AA flak shell gives 0.6 + 26/40 + 0.9*0.3 = 1.52. The machine gun round gives
            // about 1.02, and a hit with no ammo data gives 0.95. The result is clamped to the 0.6
            // to 2.5 range.
            float factor = Mathf.Clamp(0.6f + pen / 40f + tnt * 0.3f, 0.6f, 2.5f);
            // Max means even zero or negative damage still removes at least the factor.
            _health -= Mathf.Max(1f, damage) * factor;

            // A near-zero normal is replaced by straight up, so the impact effect always gets a
            // usable direction.
            Fx.Impact(point, normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up, 0.9f, ammo);

            if (_health <= 0f) Wreck(attackerTeam);
        }

        void Wreck(int attackerTeam)
        {
            // The early return means a second lethal hit cannot replay the explosion or the log.
            if (Destroyed) return;
            Destroyed = true;
            _health = 0f;
            _target = null;
            _cool = 0f;

            // Swap the two branches rather than decaying the live one.
            if (_live) _live.SetActive(false);
            if (_wreck) _wreck.SetActive(true);

            Fx.Explosion(transform.position + Vector3.up * (flak ? 2f : 1.2f), flak ? 1.6f : 1.1f);
            Debug.Log($"[AirFight] {name} destroyed by team {attackerTeam} - permanently");
        }

        // First-order lead, iterated once so the second estimate is against where the aircraft will be
        // rather than where it is now.
        Vector3 LeadPoint(Aircraft t, Vector3 from)
        {
            Vector3 p = t.transform.position;
            Vector3 v = t.Velocity;
            float d = Vector3.Distance(from, p);
            // Time of flight comes from distance over shell speed. The aim point is raised by half
            // of 9.81 times time squared, so 1800 m at 900 m/s gives 2 s and lifts the aim about
            // 19.6 m.
            float time = d / Mathf.Max(1f, bulletSpeed);
            Vector3 pred = p + v * time + Vector3.up * (0.5f * 9.81f * time * time);

            // The second pass measures distance to the first prediction, which lengthens the
            // flight time for receding targets and shortens it for closing ones.
            d = Vector3.Distance(from, pred);
            time = d / Mathf.Max(1f, bulletSpeed);
            return p + v * time + Vector3.up * (0.5f * 9.81f * time * time);
        }

        void Fire(Vector3 muzzle, Vector3 dir)
        {
            float d = dispersionDeg;
            // Random pitch and yaw offsets of up to plus or minus dispersionDeg are applied in the
            // shot's own frame around the aim direction.
            Vector3 jitter = Quaternion.LookRotation(dir) * Quaternion.Euler(Random.Range(-d, d), Random.Range(-d, d), 0f) * Vector3.forward;
            jitter.Normalize();

            _rounds++;
            // Every shell of one gun type shares a single config from Shell, and the round counter
            // goes up once per call.
            Bullets.I.Spawn(muzzle, jitter * bulletSpeed, flak ? 6f : 1.5f, team, Tracer,
                            Shell(flak), null);
            Bullets.I.SpawnFlash(muzzle, jitter, flak ? 2.4f : 0.9f,
                                 new Color(1f, 0.84f, 0.48f, 1f), 0.06f);
        }

        // One shared config per gun type. Building a new AmmoConfig per shell would allocate a few
        // hundred a minute.
        static AmmoConfig _flakShell, _hmgShell;

        /// <summary>
        /// Each config is created on its first request and then handed to every later shot of that
        /// kind.
        /// </summary>
        static AmmoConfig Shell(bool isFlak)
        {
            if (isFlak)
            {
                if (_flakShell) return _flakShell;
                _flakShell = AmmoConfig.Make(AmmoType.HE);
                _flakShell.name = "AA_Flak";
                _flakShell.penetrationMm = 26f;
                _flakShell.fragmentCount = 5;
                _flakShell.tntEquivalent = 0.9f;
                _flakShell.incendiary = false;
                return _flakShell;
            }
            if (_hmgShell) return _hmgShell;
            _hmgShell = AmmoConfig.Make(AmmoType.AP);
            _hmgShell.name = "AA_HMG";
            _hmgShell.penetrationMm = 16f;
            _hmgShell.fragmentCount = 1;
            _hmgShell.tntEquivalent = 0.08f;
            _hmgShell.incendiary = true;
            return _hmgShell;
        }

        struct BoxSpec { public Vector3 c; public Vector3 s; }

        /// <summary>
        /// The first three values give the box centre and the last three its full size along each
        /// axis, both in the parent's local space.
        /// </summary>
        static BoxSpec Box(float cx, float cy, float cz, float sx, float sy, float sz)
            => new BoxSpec { c = new Vector3(cx, cy, cz), s = new Vector3(sx, sy, sz) };

        static void AddMesh(GameObject go, Mesh mesh, Material mat)
        {
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        /// <summary>
        /// Each box becomes six separate quads, 24 vertices and 36 indices, with no shared corners.
        /// That keeps flat per-face normals and one vertex colour for the whole mesh, so the
        /// two-box flak hull holds 48 vertices.
        /// </summary>
        static Mesh BuildMesh(Color col, BoxSpec[] boxes)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var c = new List<Color>();
            var t = new List<int>();

            foreach (var b in boxes)
            {
                Vector3 h = b.s * 0.5f;
                Vector3 p0 = b.c + new Vector3(-h.x, -h.y, -h.z);
                Vector3 p1 = b.c + new Vector3( h.x, -h.y, -h.z);
                Vector3 p2 = b.c + new Vector3( h.x,  h.y, -h.z);
                Vector3 p3 = b.c + new Vector3(-h.x,  h.y, -h.z);
                Vector3 p4 = b.c + new Vector3(-h.x, -h.y,  h.z);
                Vector3 p5 = b.c + new Vector3( h.x, -h.y,  h.z);
                Vector3 p6 = b.c + new Vector3( h.x,  h.y,  h.z);
                Vector3 p7 = b.c + new Vector3(-h.x,  h.y,  h.z);

                Face(v, n, c, t, col, p4, p5, p6, p7, Vector3.forward);
                Face(v, n, c, t, col, p1, p0, p3, p2, Vector3.back);
                Face(v, n, c, t, col, p0, p4, p7, p3, Vector3.left);
                Face(v, n, c, t, col, p5, p1, p2, p6, Vector3.right);
                Face(v, n, c, t, col, p3, p7, p6, p2, Vector3.up);
                Face(v, n, c, t, col, p0, p1, p5, p4, Vector3.down);
            }

            var mesh = new Mesh { name = "AA" };
            mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetColors(c); mesh.SetTriangles(t, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        static void Face(List<Vector3> v, List<Vector3> n, List<Color> c, List<int> t, Color col,
                         Vector3 a, Vector3 b, Vector3 cc, Vector3 d, Vector3 nrm)
        {
            // i0 is where this quad's four vertices start, so the triangle indices stay valid as
            // boxes accumulate in the shared lists.
            int i0 = v.Count;
            v.Add(a); v.Add(b); v.Add(cc); v.Add(d);
            for (int i = 0; i < 4; i++) { n.Add(nrm); c.Add(col); }

            // Check which way the face is turned and fix the winding before writing, or the face
            // comes out inside-out.
            if (Vector3.Dot(Vector3.Cross(b - a, cc - a), nrm) < 0f)
            {
                t.Add(i0); t.Add(i0 + 2); t.Add(i0 + 1);
                t.Add(i0); t.Add(i0 + 3); t.Add(i0 + 2);
            }
            else
            {
                t.Add(i0); t.Add(i0 + 1); t.Add(i0 + 2);
                t.Add(i0); t.Add(i0 + 2); t.Add(i0 + 3);
            }
        }
    }
}
