/*
 * Simulates gun rounds, muzzle flashes and impact sparks in fixed-size struct pools, and draws
 * them as camera-facing quads in two shared dynamic meshes. Spawn, SpawnFlash and AddSparks claim
 * free slots by scanning forward from a per-pool cursor, and SpawnFlash also lights one of a few
 * pooled point lights. Each frame Update calls Step, which moves rounds under gravity,
 * sphere-casts each round's travelled segment and tests it against other-team AntiAir
 * emplacements, then passes hits to AntiAir, Aircraft and Fx. Step also ages flashes, sparks and
 * lights, then calls Rebuild, which refills static vertex lists from the live slots and uploads
 * them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AirFight {

public class Bullets : MonoBehaviour {
    /// <summary>
    /// Set in Init, so with several instances it holds the most recently initialised one.
    /// </summary>
    public static Bullets I;

    // Fixed-size pools for rounds, muzzle flashes and impact sparks.
    const int MAX_BULLETS = 900;
    const int MAX_FLASHES = 96;
    const int MAX_SPARKS = 420;
    /// <summary>
    /// Bullet, Flash and Spark are structs, so a slot is edited by copying it out, changing the
    /// copy and writing it back. A slot whose active is false is free for reuse.
    /// </summary>
    private Bullet[] _bullets = new Bullet[MAX_BULLETS];
    Flash[] _flashes = new Flash[MAX_FLASHES];   // this frame's muzzle flashes
    Spark[] _sparks = new Spark[MAX_SPARKS];     // impact micro-sparks
    /// <summary>
    /// Each cursor marks where the next free-slot search starts in its pool. It is set one past the
    /// slot just claimed and wraps with modulo, so claiming slot 899 sets _cursor to 0.
    /// </summary>
    int _cursor, _flashCursor, _sparkCursor;
    /// <summary>
    /// Only the sphere cast uses this mask; AntiAir emplacements are tested separately in Step.
    /// </summary>
    public LayerMask hitMask = ~0; // default = everything (terrain, mountains, hulls)

    // Muzzle fire gets a real light from a small fixed pool.
    const int MAX_FIRE_LIGHTS = 3;
    Light[] _fireLights;
    /// <summary>
    /// Per light: remaining life, starting life and peak intensity. Step sets intensity to peak ×
    /// (remaining / start)².
    /// </summary>
    float[] _fireLife, _fireLife0, _firePeak;
    /// <summary>
    /// When false, PulseFireLight returns at once; lights that are already lit keep fading in Step.
    /// </summary>
    public bool lightsEnabled = true;

    /// <summary>
    /// CORE_WIDTH is also the margin in Step by which an AntiAir hit may lie beyond the collider
    /// hit and still win.
    /// </summary>
    const float CORE_WIDTH = 0.2f;
    const float HALO_WIDTH = 0.7f;
    public int TracerVertexCount => _mesh != null ? _mesh.vertexCount : 0;
    public int SparkVertexCount => _sparkMesh != null ? _sparkMesh.vertexCount : 0;

    // Pool occupancy, read by the probes.
    public int ActiveBulletCount {
        // Each of these counters scans its whole pool, so a call costs one check per slot whatever
        // the occupancy.
        get {
            int n = 0;
            for (int i = 0; i < MAX_BULLETS; i++) if (_bullets[i].active) n++;
            return n;
        }
    }
    public int ActiveSparkCount {
        get {
            int n = 0;
            for (int i = 0; i < MAX_SPARKS; i++) if (_sparks[i].active) n++;
            return n;
        }
    }
    public int ActiveFlashCount {
        get {
            int n = 0;
            for (int i = 0; i < MAX_FLASHES; i++) if (_flashes[i].active) n++;
            return n;
        }
    }

    // Muzzle lights lit this instant (0..pool size).
    public int FireLightCount {
        get {
            // Zero until EnsureFireLights has built the pool.
            if (_fireLights == null) return 0;
            int n = 0;
            for (int i = 0; i < MAX_FIRE_LIGHTS; i++)
                if (_fireLights[i].enabled) n++;
            return n;
        }
    }
    public int FireLightPoolSize => _fireLights != null ? _fireLights.Length : 0;
    /// <summary>
    /// The core colour of the first tracer Rebuild draws after this was cleared. The alpha test
    /// where it is assigned keeps it fixed until ProbeRebuild resets it to Color.clear.
    /// </summary>
    public Color LastTracerCoreColor { get; private set; }

    // One mesh for all tracers and flashes.
    Mesh _mesh;
    /// <summary>
    /// True while _mesh holds geometry, so an empty frame clears the mesh once instead of every
    /// frame.
    /// </summary>
    bool _meshFilled;
    /// <summary>
    /// Redraws the pools as they stand without advancing them. Here 0.016 s only sets the tracer
    /// streak length.
    /// </summary>
    public void ProbeRebuild() { Init(); LastTracerCoreColor = Color.clear; Rebuild(0.016f); }
    public void ProbeTick(float dt) { Step(dt); }   // advance and rebuild

    void Awake() {
        Init();
    }

    public void Init() {
        // The mesh doubles as the initialised flag, so Awake and ProbeRebuild can both call this
        // without building a second set of objects.
        if (_mesh != null) return;
        I = this;
        var go = new GameObject("TracerMesh");
        go.transform.SetParent(transform, false);
        var mf = go.AddComponent<MeshFilter>();
        _mesh = new Mesh { name = "Tracers", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        // The same buffers are uploaded every frame.
        _mesh.MarkDynamic();
        mf.sharedMesh = _mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = Fx.TracerMat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;

        // Spark pool on its own renderer, so all sparks stay one draw.
        var sparkGO = new GameObject("SparkMesh");
        sparkGO.transform.SetParent(transform, false);
        var sparkMF = sparkGO.AddComponent<MeshFilter>();
        _sparkMesh = new Mesh { name = "Sparks", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        _sparkMesh.MarkDynamic();
        sparkMF.sharedMesh = _sparkMesh;
        var sparkMR = sparkGO.AddComponent<MeshRenderer>();
        sparkMR.sharedMaterial = Fx.Additive;
        sparkMR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        sparkMR.receiveShadows = false;

        // EnsureFireLights returns early once the pool exists, so the later call from
        // PulseFireLight costs almost nothing.
        EnsureFireLights();
    }

    void EnsureFireLights() {
        if (_fireLights != null) return;
        _fireLights = new Light[MAX_FIRE_LIGHTS];
        _fireLife = new float[MAX_FIRE_LIGHTS];
        _fireLife0 = new float[MAX_FIRE_LIGHTS];
        _firePeak = new float[MAX_FIRE_LIGHTS];
        for (int i = 0; i < MAX_FIRE_LIGHTS; i++) {
            var go = new GameObject("MuzzleFire" + i);
            go.transform.SetParent(transform, false);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.shadows = LightShadows.None;
            l.renderMode = LightRenderMode.ForcePixel;
            // An enabled light is how the pool marks a slot as in use, so every light starts
            // disabled.
            l.enabled = false;
            _fireLights[i] = l;
        }
    }

    // A shot lights its barrel, briefly.
    void PulseFireLight(Vector3 pos, float size, float life) {
        if (!lightsEnabled) return;
        EnsureFireLights();
        // Take a free light; else the one closest to going out.
        int pick = 0;
        float oldest = float.MaxValue;
        for (int i = 0; i < MAX_FIRE_LIGHTS; i++) {
            // A disabled light ends the search at once. Otherwise the lit light with the least
            // remaining life is taken, e.g. lives 0.03, 0.08 and 0.05 pick index 0.
            if (!_fireLights[i].enabled) { pick = i; oldest = -1f; break; }
            if (_fireLife[i] < oldest) { oldest = _fireLife[i]; pick = i; }
        }
        var l = _fireLights[pick];
        l.transform.position = pos;
        l.color = new Color(1f, 0.62f, 0.26f, 1f);
        // Range grows with flash size within 3.5..16: size 0.5 gives 5.5, while size 2 gives 22,
        // which is clamped to 16.
        l.range = Mathf.Clamp(size * 11f, 3.5f, 16f);
        _firePeak[pick] = 3.6f;
        l.intensity = _firePeak[pick];
        l.enabled = true;
        // The light outlasts its flash: the default 0.05 s flash gives max(0.075, 0.085) = 0.085
        // s. Both lives are set together, so the fade in Step starts at full peak.
        _fireLife0[pick] = _fireLife[pick] = Mathf.Max(0.075f, life * 1.7f);
    }

    // `ammo` travels with the round and is handed to whatever it hits.
    public void Spawn(Vector3 pos, Vector3 vel, float damage, int team, Color color,
                      AmmoConfig ammo, Aircraft owner = null, bool tracer = true) {
        // The shot is counted even when the pool is full and the round is then not created.
        if (Capture.CountGunStats) Capture.DebugShots++;
        // Searches the ring from _cursor. If all 900 slots are active, the round is silently
        // dropped.
        for (int n = 0; n < MAX_BULLETS; n++) {
            int i = (_cursor + n) % MAX_BULLETS;
            if (!_bullets[i].active) {
                // A whole new struct replaces the slot, so nothing from the round that used it
                // before survives. Every round gets 3.2 s of life.
                _bullets[i] = new Bullet {
                    active = true, pos = pos, vel = vel, life = 3.2f,
                    damage = damage, team = team, color = color, tracer = tracer, ammo = ammo, owner = owner
                };
                _cursor = (i + 1) % MAX_BULLETS;
                return;
            }
        }
    }

    public void SpawnFlash(Vector3 pos, Vector3 dir, float size, Color color,
                           float life = 0.05f) {
        for (int n = 0; n < MAX_FLASHES; n++) {
            int i = (_flashCursor + n) % MAX_FLASHES;
            if (!_flashes[i].active) {
                _flashes[i] = new Flash {
                    active = true, pos = pos, dir = dir, life = life, life0 = life,
                    size = size, seed = UnityEngine.Random.value * 6.2831855f, color = color
                };
                _flashCursor = (i + 1) % MAX_FLASHES;
                // The light is pulsed only when a flash slot was found; with every flash slot
                // active, neither appears.
                PulseFireLight(pos, size, life);
                return;
            }
        }
    }

    public void AddSparks(Vector3 pos, Vector3 normal, int count, Color color,
                          float speed, float sizeMul) {
        // A near-zero normal falls back to world up, so normalising cannot divide by zero.
        Vector3 n = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
        for (int k = 0; k < count; k++) {
            // Each spark does its own ring search. Once the pool is full, each remaining spark
            // scans all 420 slots and is then dropped.
            for (int probe = 0; probe < MAX_SPARKS; probe++) {
                int i = (_sparkCursor + probe) % MAX_SPARKS;
                if (!_sparks[i].active) {
                    // A unit normal plus an offset of length at most 0.95 has length at least
                    // 0.05, so the direction is always defined and leans toward the normal.
                    Vector3 dir = (n + UnityEngine.Random.insideUnitSphere * 0.95f).normalized;
                    // Speed is 30–100% of the requested speed and life is 0.16–0.42 s. The colour
                    // is pulled up to 55% of the way toward orange.
                    float spd = speed * UnityEngine.Random.Range(0.3f, 1f);
                    float life = UnityEngine.Random.Range(0.16f, 0.42f);
                    _sparks[i] = new Spark {
                        active = true, pos = pos, vel = dir * spd,
                        life = life, life0 = life,
                        size = UnityEngine.Random.Range(0.05f, 0.12f) * sizeMul,
                        color = Color.Lerp(color, new Color(1f, 0.35f, 0.08f),
                                           UnityEngine.Random.value * 0.55f)
                    };
                    _sparkCursor = (i + 1) % MAX_SPARKS;
                    break;
                }
            }
        }
    }

    void Update() {
        // Rounds, flashes, sparks and lights all advance by the same frame delta before the meshes
        // are rebuilt.
        Step(Time.deltaTime);
    }

    void Step(float dt) {
        for (int i = 0; i < MAX_BULLETS; i++) {
            if (!_bullets[i].active) continue;
            // b is a copy; every branch below writes it back to _bullets[i], or the move and any
            // deactivation would be lost.
            var b = _bullets[i];
            Vector3 prev = b.pos;
            // Gravity is added to velocity before the position step, so this frame's segment
            // already includes this frame's drop.
            b.vel += Vector3.down * (9.81f * dt);
            b.pos += b.vel * dt;
            b.life -= dt;
            Vector3 d = b.pos - prev;
            float dist = d.magnitude;
            // Cast on the segment we actually flew (so a low frame rate can't
            // skip over thin geometry), with a small radius rather than a line.
            const float CAST_RADIUS = 0.16f;
            RaycastHit hit = default(RaycastHit);
            // The dist check skips the cast for a round that did not move, and it keeps d / dist
            // from dividing by zero.
            bool hadCollider = dist > 1e-4f && Physics.SphereCast(
                prev, CAST_RADIUS, d / dist, out hit, dist, hitMask, QueryTriggerInteraction.Ignore);
            // Enemy anti-aircraft emplacements are tested against this
            // bullet's own segment; the nearest one wins.
            AntiAir aaHit = null; Vector3 aaPoint = Vector3.zero;
            float aaT = float.MaxValue;
            // AntiAir.All is walked for every live round. Null entries and same-team emplacements
            // are passed over, and the smallest pt is kept.
            if (dist > 1e-4f)
                foreach (var aa in AntiAir.All) {
                    if (aa == null || aa.team == b.team) continue;
                    if (!aa.SegmentHit(prev, b.pos, out var p, out var pt)) continue;
                    if (pt < aaT) { aaHit = aa; aaPoint = p; aaT = pt; }
                }
            // The emplacement wins when no collider was hit, or when its pt is at most
            // hit.distance + 0.2. For example, a collider at 10.0 loses to an emplacement with pt
            // 10.15.
            if (aaHit != null && (!hadCollider || aaT <= hit.distance + CORE_WIDTH)) {
                aaHit.OnBulletHit(
                    aaPoint, -b.vel.normalized,
                    b.vel, b.ammo, b.damage, b.team);
                b.active = false;  // consumes the bullet
                _bullets[i] = b;
            } else if (hadCollider) {
                Aircraft hitCraft = hit.collider.GetComponentInParent<Aircraft>();
                if (hitCraft != null && hitCraft == b.owner) {   // own muzzle clipped on spawn
                    // The round is written back still active at its new position, so it flies on
                    // through its own shooter.
                    _bullets[i] = b;
                } else {
                // Any other aircraft stops the round. A live enemy takes the hit and a full-scale
                // impact, a teammate only bumps the friendly counter with no effect shown, and a
                // dead enemy gets a 0.8 impact.
                if (hitCraft != null) {
                    if (hitCraft.team != b.team && hitCraft.alive) {
                        hitCraft.OnBulletHit(hit.point, hit.normal, b.vel, b.ammo, b.team, b.owner);
                        Fx.Impact(hit.point, hit.normal, 1.0f, b.ammo);
                    } else if (hitCraft.team == b.team) {
                        if (Capture.CountGunStats) Capture.DebugFriendly++;
                    } else {
                        Fx.Impact(hit.point, hit.normal, 0.8f, b.ammo);
                    }
                    b.active = false;
                } else {
                    // A collider with no Aircraft parent, such as terrain, stops the round with a
                    // 0.75 impact.
                    Fx.Impact(hit.point, hit.normal, 0.75f, b.ammo);
                    b.active = false;
                }
                _bullets[i] = b;
                }
            } else {
                // Only a round that hit nothing reaches these checks. It ends once its life runs
                // out or it drops below world height zero.
                if (b.life <= 0f || b.pos.y < 0f) b.active = false;
                _bullets[i] = b;
            }
        }
        for (int i = 0; i < MAX_FLASHES; i++) {
            if (!_flashes[i].active) continue;
            var f = _flashes[i];
            f.life -= dt;
            // A flash only counts down here; Rebuild works out its fade from life / life0.
            if (f.life <= 0f) f.active = false;
            _flashes[i] = f;
        }
        for (int i = 0; i < MAX_SPARKS; i++) {
            if (!_sparks[i].active) continue;
            var s = _sparks[i];
            s.vel += Vector3.down * (9.81f * dt);
            // Drag removes a share of velocity proportional to dt, e.g. dt 0.016 keeps 0.9584 of
            // it. Clamp01 stops a frame longer than about 0.385 s from reversing the spark.
            s.vel *= 1f - Mathf.Clamp01(2.6f * dt);
            s.pos += s.vel * dt;
            s.life -= dt;
            if (s.life <= 0f) s.active = false;
            _sparks[i] = s;
        }
        if (_fireLights != null) {
            for (int i = 0; i < MAX_FIRE_LIGHTS; i++) {
                if (!_fireLights[i].enabled) continue;
                _fireLife[i] -= dt;
                // Disabling a light whose life has run out frees it for PulseFireLight.
                if (_fireLife[i] <= 0f) { _fireLights[i].enabled = false; continue; }
                // Quadratic fade over the light's life.
                float t = _fireLife0[i] > 0 ? _fireLife[i] / _fireLife0[i] : 0f;
                // For example, with half its life left the intensity is 3.6 × 0.25 = 0.9.
                _fireLights[i].intensity = _firePeak[i] * t * t;
            }
        }
        // Rebuild runs last, so the meshes show this frame's positions and leave out rounds just
        // removed.
        Rebuild(dt);
    }

    // Rebuilds both meshes from the pools each frame into reused static
    // lists. Quads face the main camera; without one, the sparks and the
    // muzzle haze are skipped.
    void Rebuild(float dt) {
        // Camera.main is looked up each frame. With no camera, camP stays at the origin for
        // orienting ribbons, and the tracer head glow is skipped as well.
        var cam = Camera.main;
        Transform camT = cam != null ? cam.transform : null;
        Vector3 camP = camT != null ? camT.position : Vector3.zero;

        // The static lists are shared by every instance and are refilled from scratch here.
        _verts.Clear(); _cols.Clear(); _uvs.Clear(); _tris.Clear();
        _sv.Clear(); _sc.Clear(); _su.Clear(); _st.Clear();
        for (int i = 0; i < MAX_BULLETS; i++) {
            if (!_bullets[i].active) continue;
            var b = _bullets[i];
            if (!b.tracer) continue;
            Vector3 heading = b.vel.normalized;
            // Streak length is the distance covered in 2.2 frames, kept within 9..46. For example,
            // 800 m/s at dt 0.016 gives 28.16, while 200 m/s gives 7.04, which is raised to 9.
            float vis = Mathf.Clamp(b.vel.magnitude * dt * 2.2f, 9f, 46f);
            Vector3 head = b.pos;
            Vector3 tail = b.pos - heading * vis;
            Vector3 view = head - camP;
            if (view.sqrMagnitude < 1e-6f) view = -heading;
            // Crossing the heading with the view direction gives a width axis at right angles to
            // both, so the ribbon faces the camera. Looking straight along the round falls back to
            // world up.
            Vector3 side = Vector3.Cross(heading, view.normalized);
            if (side.sqrMagnitude < 1e-6f) side = Vector3.up;
            side.Normalize();
            // The core keeps red at 1 and scales green and blue from the round's colour, so every
            // tint reads hot. The tail colours have alpha 0, so each ribbon fades out behind the
            // head.
            Color core = new Color(1f, Mathf.Clamp01(b.color.g * 0.95f + 0.03f),
                                   Mathf.Clamp01(b.color.b * 0.95f + 0.02f), 1f);
            Color coreTail = new Color(b.color.r * 0.85f, b.color.g * 0.55f, b.color.b * 0.5f, 0f);
            if (LastTracerCoreColor.a <= 0f) LastTracerCoreColor = core;
            // Wide soft halo first, then the hot narrow core over it.
            Ribbon(tail, head, side, 0.35f, 0.07f,
                   new Color(b.color.r, b.color.g, b.color.b, 0.34f),
                   new Color(b.color.r * 0.8f, b.color.g * 0.4f, b.color.b * 0.35f, 0f));
            Ribbon(tail, head, side, 0.1f, 0.02f, core, coreTail);
            // Bright head glow, within 3 km of the camera.
            if (camT != null && view.sqrMagnitude < 9e6f) {
                float g = 0.52f;
                Color glow = new Color(1f, Mathf.Clamp01(b.color.g * 1.2f + 0.1f),
                                       Mathf.Clamp01(b.color.b * 1.2f + 0.1f), 0.9f);
                // The glow square is built on the camera's own axes with half-size 0.52, so it
                // always faces the view.
                Vector3 gr = camT.right * g;
                Vector3 gu = camT.up * g;
                int q = _verts.Count;
                _verts.Add(head - gr - gu); _verts.Add(head + gr - gu);
                _verts.Add(head + gr + gu); _verts.Add(head - gr + gu);
                _cols.Add(glow); _cols.Add(glow); _cols.Add(glow); _cols.Add(glow);
                _uvs.Add(new Vector2(0f, 0f)); _uvs.Add(new Vector2(1f, 0f));
                _uvs.Add(new Vector2(1f, 1f)); _uvs.Add(new Vector2(0f, 1f));
                _tris.Add(q); _tris.Add(q+1); _tris.Add(q+2); _tris.Add(q); _tris.Add(q+2); _tris.Add(q+3);
            }
        }
        for (int i = 0; i < MAX_FLASHES; i++) {
            if (!_flashes[i].active) continue;
            var f = _flashes[i];
            // t runs from 1 at spawn to 0 at expiry and scales alpha and haze size. A zero life0
            // gives 0, and the flash is skipped.
            float t = f.life0 > 0f ? Mathf.Clamp01(f.life / f.life0) : 0f;
            if (t <= 0f) continue;
            Vector3 dir = f.dir.sqrMagnitude > 1e-6f ? f.dir.normalized : Vector3.forward;
            // Flash size sets everything; size 0.5 gives a core quad 2.3 long, 0.36 half-wide at
            // the muzzle and tapering to 12% of that at the tip.
            float reach = f.size * 4.6f;
            float half = f.size * 0.72f;
            Vector3 toCam = camP - f.pos;
            // right comes from the muzzle direction and the view the same way as a tracer's side
            // axis; up completes the frame used by the side spurts.
            Vector3 right = Vector3.Cross(dir, toCam.sqrMagnitude > 1e-6f ? toCam.normalized : Vector3.up);
            if (right.sqrMagnitude < 1e-6f) right = Vector3.up;
            right.Normalize();
            Vector3 up = Vector3.Cross(right, dir).normalized;

            Vector3 a = f.pos;
            Vector3 b2 = f.pos + dir * reach;
            Color core = f.color; core.a = t;
            Color coreTail = new Color(1f, 0.38f, 0.06f, 0f);
            int q = _verts.Count;
            _verts.Add(a - right * half); _verts.Add(a + right * half);
            _verts.Add(b2 + right * (half * 0.12f)); _verts.Add(b2 - right * (half * 0.12f));
            _cols.Add(core); _cols.Add(core); _cols.Add(coreTail); _cols.Add(coreTail);
            _uvs.Add(new Vector2(0f, 0f)); _uvs.Add(new Vector2(1f, 0f));
            _uvs.Add(new Vector2(1f, 1f)); _uvs.Add(new Vector2(0f, 1f));
            _tris.Add(q); _tris.Add(q+1); _tris.Add(q+2); _tris.Add(q); _tris.Add(q+2); _tris.Add(q+3);

            // A second ray, shorter and wider, reaches 52% of the core length and starts 1.55
            // times as wide.
            Vector3 tip = f.pos + dir * reach * 0.52f;
            Color ray = new Color(1f, 0.58f, 0.16f, 0.85f * t);
            q = _verts.Count;
            _verts.Add(a - right * (half * 1.55f)); _verts.Add(a + right * (half * 1.55f));
            _verts.Add(tip + right * (half * 0.35f)); _verts.Add(tip - right * (half * 0.35f));
            _cols.Add(ray); _cols.Add(ray); _cols.Add(coreTail); _cols.Add(coreTail);
            _uvs.Add(new Vector2(0f, 0f)); _uvs.Add(new Vector2(1f, 0f));
            _uvs.Add(new Vector2(1f, 1f)); _uvs.Add(new Vector2(0f, 1f));
            _tris.Add(q); _tris.Add(q+1); _tris.Add(q+2); _tris.Add(q); _tris.Add(q+2); _tris.Add(q+3);

            Color gout = new Color(1f, 0.66f, 0.22f, 0.8f * t);
            Color goutTail = new Color(1f, 0.26f, 0.04f, 0f);
            // Three spurts fan out at 60° steps from the flash's random seed angle, so flashes
            // differ. Each runs from the muzzle to a point 0.55 × size forward and 3 × size
            // sideways.
            for (int k = 0; k < 3; k++) {
                float ang = k * 60f * Mathf.Deg2Rad + f.seed;
                Vector3 lateral = right * Mathf.Cos(ang) + up * Mathf.Sin(ang);
                Vector3 in_ = f.pos + dir * (f.size * 0.55f);
                Vector3 out_ = in_ + lateral * (f.size * 3.0f);
                float wide = f.size * 0.26f;
                int e = _verts.Count;
                _verts.Add(a - lateral * wide); _verts.Add(a + lateral * wide);
                _verts.Add(out_ + lateral * (wide * 0.16f)); _verts.Add(out_ - lateral * (wide * 0.16f));
                _cols.Add(gout); _cols.Add(gout); _cols.Add(goutTail); _cols.Add(goutTail);
                _uvs.Add(new Vector2(0f, 0f)); _uvs.Add(new Vector2(1f, 0f));
                _uvs.Add(new Vector2(1f, 1f)); _uvs.Add(new Vector2(0f, 1f));
                _tris.Add(e); _tris.Add(e+1); _tris.Add(e+2); _tris.Add(e); _tris.Add(e+2); _tris.Add(e+3);
            }

            // Soft additive haze billboard around the muzzle.
            if (camT != null) {
                Vector3 camRight = camT.right;
                Vector3 upv = camT.up;
                // The haze shrinks from 2.7 × size at spawn to 55% of that as t reaches 0.
                float glow = f.size * 2.7f * (0.55f + 0.45f * t);
                Vector3 c = f.pos + dir * f.size * 0.6f;
                Color halo = new Color(1f, 0.7f, 0.34f, 0.40f * t);
                int h = _verts.Count;
                _verts.Add(c - camRight * glow - upv * glow); _verts.Add(c + camRight * glow - upv * glow);
                _verts.Add(c + camRight * glow + upv * glow); _verts.Add(c - camRight * glow + upv * glow);
                _cols.Add(halo); _cols.Add(halo); _cols.Add(halo); _cols.Add(halo);
                _uvs.Add(new Vector2(0f, 0f)); _uvs.Add(new Vector2(1f, 0f));
                _uvs.Add(new Vector2(1f, 1f)); _uvs.Add(new Vector2(0f, 1f));
                _tris.Add(h); _tris.Add(h+1); _tris.Add(h+2); _tris.Add(h); _tris.Add(h+2); _tris.Add(h+3);
            }
        }
        // Clearing before setting keeps old indices from pointing past a shorter vertex list.
        // Bounds are recalculated explicitly because SetTriangles is told not to compute them.
        if (_verts.Count > 0) {
            _mesh.Clear();
            _mesh.SetVertices(_verts);
            _mesh.SetColors(_cols);
            _mesh.SetUVs(0, _uvs);
            _mesh.SetTriangles(_tris, 0, false);
            _mesh.RecalculateBounds();
            _meshFilled = true;
        } else if (_meshFilled) {
            _mesh.Clear();
            _meshFilled = false;
        }

        // Separate spark mesh; skipped when there is no camera.
        if (camT != null) {
            Vector3 camRight = camT.right;
            Vector3 upv = camT.up;
            for (int i = 0; i < MAX_SPARKS; i++) {
                if (!_sparks[i].active) continue;
                var s = _sparks[i];
                float t = s.life0 > 0f ? Mathf.Clamp01(s.life / s.life0) : 0f;
                if (t <= 0f) continue;
                // A spark shrinks toward 45% of its size and its alpha follows t². At half life
                // the half-size is 0.725 × size and the alpha is 0.25.
                float half = s.size * (0.45f + 0.55f * t);
                Color c = s.color;
                c.a = t * t;
                int q = _sv.Count;
                _sv.Add(s.pos - camRight * half - upv * half); _sv.Add(s.pos + camRight * half - upv * half);
                _sv.Add(s.pos + camRight * half + upv * half); _sv.Add(s.pos - camRight * half + upv * half);
                _sc.Add(c); _sc.Add(c); _sc.Add(c); _sc.Add(c);
                _su.Add(new Vector2(0f, 0f)); _su.Add(new Vector2(1f, 0f));
                _su.Add(new Vector2(1f, 1f)); _su.Add(new Vector2(0f, 1f));
                _st.Add(q); _st.Add(q+1); _st.Add(q+2); _st.Add(q); _st.Add(q+2); _st.Add(q+3);
            }
        }
        // The spark mesh follows the same fill-or-clear-once rule, tracked by _sparkFilled.
        if (_sv.Count > 0) {
            _sparkMesh.Clear();
            _sparkMesh.SetVertices(_sv);
            _sparkMesh.SetColors(_sc);
            _sparkMesh.SetUVs(0, _su);
            _sparkMesh.SetTriangles(_st, 0, false);
            _sparkMesh.RecalculateBounds();
            _sparkFilled = true;
        } else if (_sparkFilled) {
            _sparkMesh.Clear();
            _sparkFilled = false;
        }
    }

    // One tapered quad from tail to head: half-width wTail at the tail and
    // wHead at the head.
    void Ribbon(Vector3 tail, Vector3 head, Vector3 side, float wHead, float wTail,
                Color cHead, Color cTail) {
        Vector3 hw = side * wHead;
        Vector3 tw = side * wTail;
        // The vertex order tail-left, tail-right, head-right, head-left matches the triangles
        // (q,q+1,q+2) and (q,q+2,q+3) and UVs running 0..1 across and along.
        int q = _verts.Count;
        _verts.Add(tail - tw); _verts.Add(tail + tw);
        _verts.Add(head + hw); _verts.Add(head - hw);
        _cols.Add(cTail); _cols.Add(cTail); _cols.Add(cHead); _cols.Add(cHead);
        _uvs.Add(new Vector2(0f, 0f)); _uvs.Add(new Vector2(1f, 0f));
        _uvs.Add(new Vector2(1f, 1f)); _uvs.Add(new Vector2(0f, 1f));
        _tris.Add(q); _tris.Add(q+1); _tris.Add(q+2); _tris.Add(q); _tris.Add(q+2); _tris.Add(q+3);
    }

    /// <summary>
    /// A round with a null owner passes through no aircraft; every aircraft it meets is handled as
    /// a hit.
    /// </summary>
    struct Bullet {
        public bool active;
        public Vector3 pos;
        public Vector3 vel;
        public float life;
        public float damage;
        public int team;
        public Color color;
        public bool tracer;   // only tracer rounds are drawn
        /// <summary>
        /// Passed on unchanged to OnBulletHit and Fx.Impact.
        /// </summary>
        public AmmoConfig ammo;
        public Aircraft owner;   // the shooter; a round passes through its own aircraft
    }
    struct Flash {
        public bool active;
        public Vector3 pos;
        public Vector3 dir;
        public float life;
        /// <summary>
        /// The starting life, kept so Rebuild can fade by life / life0.
        /// </summary>
        public float life0;
        public float size;
        /// <summary>
        /// A random angle in radians from 0 to 2π that rotates the three side spurts.
        /// </summary>
        public float seed;
        public Color color;
    }
    struct Spark {
        public bool active;
        public Vector3 pos;
        public Vector3 vel;
        public float life;
        public float life0;
        public float size;
        public Color color;
    }
    /// <summary>
    /// Created in Init alongside _mesh; _sparkFilled tracks it as _meshFilled tracks _mesh.
    /// </summary>
    Mesh _sparkMesh;
    bool _sparkFilled;
    /// <summary>
    /// Capacity for two quads per round and per flash. These are only starting sizes, and the lists
    /// grow if a frame needs more.
    /// </summary>
    static readonly List<Vector3> _verts = new List<Vector3>((MAX_BULLETS * 2 + MAX_FLASHES * 2) * 4);
    static readonly List<Color>   _cols  = new List<Color>((MAX_BULLETS * 2 + MAX_FLASHES * 2) *
        4);
    static readonly List<Vector2> _uvs   = new List<Vector2>((MAX_BULLETS * 2 + MAX_FLASHES * 2) *
        4);
    static readonly List<int>     _tris  = new List<int>((MAX_BULLETS * 2 + MAX_FLASHES * 2) * 6);
    /// <summary>
    /// One quad per spark slot, so a full pool fits in the initial 1680 vertices.
    /// </summary>
    static readonly List<Vector3> _sv    = new List<Vector3>(MAX_SPARKS * 4);
    static readonly List<Color>   _sc    = new List<Color>(MAX_SPARKS * 4);
    static readonly List<Vector2> _su    = new List<Vector2>(MAX_SPARKS * 4);
    static readonly List<int>     _st    = new List<int>(MAX_SPARKS * 6);
}

}
