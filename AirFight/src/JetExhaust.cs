using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// Procedural exhaust for one jet. Per nozzle there is one crossed-plane flame mesh and one
    /// heat-haze mesh, plus a single point light for the afterburner glow. The meshes, the noise
    /// texture and both materials are built in code and shared by every jet; per-jet values go
    /// through a MaterialPropertyBlock.
    /// </summary>
    public class JetExhaust : MonoBehaviour
    {
        Aircraft _ac;
        Plume[] _noz;
        Light _glow;
        MaterialPropertyBlock _mpb;
        float _seed;

        static Mesh _flameMesh;
        static Mesh _hazeMesh;
        static Material _flameMat;
        static Material _hazeMat;
        static Texture2D _noise;

        const float HazeRange = 160f;

        // -- read-only state (for tuning, demo and self-test) --
        public int NozzleCount { get { return _noz != null ? _noz.Length : 0; } }
        public bool AfterburnerOn { get; private set; }
        // Visual flame strength 0..1.
        public float FlameIntensity { get; private set; }
        // Peak heat-distortion strength this frame (screen-UV units).
        public float HazeStrength { get; private set; }
        // World length multiplier of the flame along its emit axis (already includes the
        // afterburner stretch).
        public float FlameLength { get; private set; }
        // Render mode of the glow light; Auto when no light was built.
        public UnityEngine.LightRenderMode GlowMode { get { return _glow != null ? _glow.renderMode : UnityEngine.LightRenderMode.Auto; } }

        /// <summary>
        /// Returns null for anything that is not a jet. It reuses an existing component, and Build
        /// runs only once per component, so repeated calls do nothing extra.
        /// </summary>
        public static JetExhaust Attach(Aircraft ac)
        {
            if (ac == null || ac.core == null || !ac.core.isJet) return null;
            JetExhaust je = ac.GetComponent<JetExhaust>();
            if (je == null) je = ac.gameObject.AddComponent<JetExhaust>();
            je._ac = ac;
            je.Build();
            return je;
        }

        /// <summary>
        /// AddComponent runs Awake before Attach assigns _ac. This fallback covers components added
        /// without Attach.
        /// </summary>
        void Awake() { if (_ac == null) _ac = GetComponent<Aircraft>(); }

        void Build()
        {
            // Builds only once. Without an Aircraft nothing is built and Step stays a no-op.
            if (_noz != null || _ac == null) return;
            AirframeDims d = _ac.dims;
            // The engine count comes from the damage system first, then from the aircraft, and is
            // never below 1.
            int n = 1;
            if (_ac.damageSystem != null && _ac.damageSystem.EngineCount > 0) n = _ac.damageSystem.EngineCount;
            else if (_ac.engineCount > 0) n = _ac.engineCount;

            // nozzle size scales with the airframe (nose-to-tail extent)
            float size = Mathf.Clamp(Mathf.Max(1f, d.noseZ - d.tailZ) * 0.028f, 0.22f, 0.62f);
            // Nozzles sit at 42% of the airframe height, measured up from its lowest point.
            float engY = d.yMin + (d.yMax - d.yMin) * 0.42f;
            float engZ = d.tailZ + 0.06f;                         // just behind the tail
            float spacing = n > 1 ? size * 0.95f : 0f;

            EnsureAssets();
            _mpb = new MaterialPropertyBlock();
            // GetInstanceID can be negative, so Abs keeps the offset in 0..2.976 s. It keeps the
            // flicker of different jets out of step.
            _seed = Mathf.Abs(GetInstanceID() % 97) * 0.031f;

            _noz = new Plume[n];
            for (int i = 0; i < n; i++)
            {
                GameObject go = new GameObject("Nozzle" + i);
                go.transform.SetParent(transform, false);
                // Neighbouring nozzles sit 2 * spacing apart around the centre line, so two sit at
                // -spacing and +spacing. A single nozzle stays on the centre line.
                float ox = n > 1 ? spacing * (2f * i - (n - 1)) : 0f;
                go.transform.localPosition = new Vector3(ox, engY, engZ);
                go.transform.localRotation = Quaternion.identity;
                // x and y set the nozzle width. Step sets the length (z) of the flame and haze
                // children separately.
                go.transform.localScale = new Vector3(size, size, 1f);
                _noz[i] = new Plume
                {
                    tf = go.transform,
                    flame = MakeRenderer(go.transform, "Flame", _flameMesh, _flameMat),
                    haze = MakeRenderer(go.transform, "Heat", _hazeMesh, _hazeMat),
                };
            }

            // cheap glow light: one vertex-lit point light, switched off until the afterburner lights.
            GameObject lg = new GameObject("JetGlow");
            lg.transform.SetParent(transform, false);
            _glow = lg.AddComponent<Light>();
            _glow.type = LightType.Point;
            _glow.color = new Color(1f, 0.66f, 0.34f, 1f);
            _glow.shadows = LightShadows.None;
            // Vertex lighting and no shadows keep the glow cheap.
            _glow.renderMode = LightRenderMode.ForceVertex;
            _glow.range = 9f;
            _glow.intensity = 0f;
            _glow.enabled = false;
        }

        /// <summary>
        /// Uses sharedMesh and sharedMaterial so every jet draws the same assets. Per-jet values
        /// must go through the property block.
        /// </summary>
        static MeshRenderer MakeRenderer(Transform parent, string name, Mesh mesh, Material mat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.enabled = true;
            return mr;
        }

        // Noise source for both nozzle materials: a two-octave Perlin field, spatially
        // correlated so the distortion warps smoothly instead of per pixel.
        static void EnsureAssets()
        {
            // The statics are rebuilt whenever Unity has destroyed them, because a destroyed
            // object compares equal to null.
            if (_noise == null)
            {
                _noise = BuildNoise(128);
            }
            // Flame: three crossed planes with a narrow tail. Haze: two crossed planes with a
            // broader tail.
            if (_flameMesh == null) _flameMesh = BuildPlumeMesh(3, 0.42f);
            if (_hazeMesh == null) _hazeMesh = BuildPlumeMesh(2, 0.78f);
            if (_flameMat == null)
            {
                _flameMat = new Material(Fx.Sh("AirFight/JetFlame")) { name = "JetFlame" };
                _flameMat.SetTexture("_MainTex", _noise);
                // Noise tiling stretched 2.1x along U; scrolling is done by the shader.
                _flameMat.SetVector("_Tiling", new Vector4(2.1f, 3f, 0f, 0f));
                _flameMat.SetFloat("_Scroll", 2.4f);
                _flameMat.SetFloat("_Diamonds", 2.4f);
            }
            if (_hazeMat == null)
            {
                _hazeMat = new Material(Fx.Sh("AirFight/HeatHaze")) { name = "HeatHaze" };
                _hazeMat.SetTexture("_Noise", _noise);
                _hazeMat.SetVector("_Timescale", new Vector4(2.4f, 4.2f, 0f, 0f));
                _hazeMat.SetFloat("_Scroll", 1.6f);
            }
        }

        // Coarse octave (warp wavelength) + fine octave (edge texture), summed to [0,1].
        // Bilinear-filtered + repeat-wrapped so the scrolling is seamless. Deterministic per
        // size (fixed offsets).
        static Texture2D BuildNoise(int n)
        {
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            t.name = "JetNoise";
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float u = (float)x / n, vv = (float)y / n;
                    float a = Mathf.PerlinNoise(u * 6f + 3.1f, vv * 6f + 7.7f);   // ~6 cells: the warp
                    float b = Mathf.PerlinNoise(u * 15f + 11.3f, vv * 15f + 1.9f); // edge texture
                    // The weights sum to 1, and Clamp01 covers Perlin values slightly outside
                    // [0,1]. The same value fills all four channels.
                    byte c = (byte)(Mathf.Clamp01(0.62f * a + 0.38f * b) * 255f);
                    px[y * n + x] = new Color32(c, c, c, c);
                }
            }
            t.SetPixels32(px);
            t.Apply(false);
            return t;
        }

        // `planes` quads crossed pi/planes apart, each a 4-vertex quad: the front edge spans the
        // full unit width at z = 0, the back edge is narrowed by `taper` at z = -1. Vertex alpha
        // is 1 at the front edge and 0 at the back edge. uv.x in [0,1] runs quad-left → quad-right.
        static Mesh BuildPlumeMesh(int planes, float taper)
        {
            var verts = new System.Collections.Generic.List<Vector3>();
            var cols = new System.Collections.Generic.List<Color>();
            var uvs = new System.Collections.Generic.List<Vector2>();
            var tris = new System.Collections.Generic.List<int>();
            for (int p = 0; p < planes; p++)
            {
                // Example: 3 planes sit at 0°, 60° and 120°, and 2 planes at 0° and 90°. Half a
                // turn is enough because each quad spans both sides of the axis.
                float a = Mathf.PI * p / planes;
                Vector3 side = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                int b = verts.Count;
                verts.Add(-side);
                verts.Add(side);
                // The back edge lies at z = -1, so the plume extends behind the nozzle.
                verts.Add(side * taper + Vector3.back);
                verts.Add(-side * taper + Vector3.back);
                Color c0 = new Color(1f, 1f, 1f, 1f), c1 = new Color(1f, 1f, 1f, 0f);
                cols.Add(c0); cols.Add(c0); cols.Add(c1); cols.Add(c1);
                uvs.Add(new Vector2(0f, 0f));
                uvs.Add(new Vector2(1f, 0f));
                uvs.Add(new Vector2(1f, 1f));
                uvs.Add(new Vector2(0f, 1f));
                tris.Add(b); tris.Add(b + 1); tris.Add(b + 2);
                tris.Add(b); tris.Add(b + 2); tris.Add(b + 3);
            }
            Mesh m = new Mesh { name = "JetPlume" };
            m.SetVertices(verts);
            m.SetColors(cols);
            m.SetUVs(0, uvs);
            // Bounds are recalculated once, after all triangles are set.
            m.SetTriangles(tris, 0, false);
            m.RecalculateBounds();
            return m;
        }

        void Update()
        {
            Step(Mathf.Max(Time.deltaTime, 0.0001f));
        }

        // Drive the same visuals as Update but with a controlled dt (self-test / demo).
        public void Step(float dt)
        {
            // Nothing happens until Build has created the nozzles.
            if (_ac == null || _noz == null || _noz.Length == 0) return;
            bool alive = _ac.alive;
            FlightCore core = _ac.core;
            DamageSystem dmg = _ac.damageSystem;
            // With no damage system the engine counts as undamaged.
            float engineRatio = dmg != null ? Mathf.Clamp01(1f - dmg.EngineDamage01) : 1f;
            float thr = alive ? Mathf.Clamp01(core.throttle) : 0f;
            // The afterburner needs more than 2% boost fuel and more than 12% engine health. A
            // dead aircraft shows no flame, haze or glow.
            bool ab = alive && _ac.afterburner && core.boostFuel > 0.02f && engineRatio > 0.12f;
            AfterburnerOn = ab;
            // Example: boostFuel 0.5 gives 0.35 + 0.4 = 0.75. From about 0.81 fuel upward the
            // value is 1.
            float abAmt = ab ? Mathf.Clamp01(0.35f + core.boostFuel * 0.8f) : 0f;
            float t = Time.time + _seed;

            // effect length is driven by throttle with a small flicker; afterburner stretches it
            float flicker = 0.8f + 0.2f * Mathf.PerlinNoise(t * 12.5f, 0.37f);
            // Flicker ranges over 0.8..1. With flicker 1, full throttle gives 1.5 + 2.4 = 3.9, or
            // 3.9 * 3.4 = 13.26 with afterburner. Idle gives 1.5.
            FlameLength = (1.5f + 2.4f * thr * thr) * (ab ? 3.4f : 1f) * flicker;

            // Without afterburner the flame peaks at 0.11 at full throttle. With full afterburner
            // (abAmt 1, flicker 1) it reaches 0.11 * 0.45 + 0.95 ≈ 1.05, which is clamped to 1.
            float flameTarget = alive ? (0.11f * thr * thr * (1f - 0.55f * abAmt) + abAmt * (0.95f * flicker)) : 0f;
            FlameIntensity = Mathf.Clamp01(flameTarget);
            // mirage-like heat haze: low at idle, weaker with afterburner and a damaged engine
            HazeStrength = alive ? (0.0030f * thr + 0.0022f * thr * thr) * (1f - 0.45f * abAmt) * (0.35f + 0.65f * engineRatio) : 0f;

            // The afterburner amount shifts the flame from orange toward pale yellow.
            Color flameCol = Color.Lerp(new Color(1f, 0.58f, 0.22f, 1f), new Color(1f, 0.86f, 0.58f, 1f), abAmt);
            // Without a main camera, distance culling is skipped and every effect stays on.
            Camera cam = Camera.main;
            Vector3 camPos = cam != null ? cam.transform.position : Vector3.zero;
            bool hasCam = cam != null;

            for (int i = 0; i < _noz.Length; i++)
            {
                Plume pl = _noz[i];
                if (pl.tf == null) continue;
                if (pl.flame != null)
                {
                    // Without afterburner the flame shows only above about 43% throttle, where
                    // 0.11 * thr² > 0.02.
                    bool vis = FlameIntensity > 0.02f;
                    pl.flame.enabled = vis;
                    if (vis)
                    {
                        Vector3 ls = pl.flame.transform.localScale;
                        pl.flame.transform.localScale = new Vector3(ls.x, ls.y, FlameLength);
                        flameCol.a = FlameIntensity;
                        _mpb.SetColor("_Color", flameCol);
                        _mpb.SetFloat("_Scroll", ab ? 3.6f : 1.2f); // slow idle churn → fast afterburner roar
                        pl.flame.SetPropertyBlock(_mpb);
                    }
                }
                if (pl.haze != null)
                {
                    // Haze is dropped beyond HazeRange from the camera.
                    bool hvis = !hasCam || Vector3.Distance(camPos, pl.tf.position) < HazeRange;
                    // Example: full throttle with a healthy engine gives 0.003 + 0.0022 = 0.0052,
                    // or 0.00286 with full afterburner. Haze switches on only above about 6.5%
                    // throttle.
                    bool hv = HazeStrength > 0.0002f && hvis;
                    pl.haze.enabled = hv;
                    if (hv)
                    {
                        // No per-nozzle grab: request the shared scene grab for this frame,
                        // so all haze consumers share one blit via the _HazeGrab texture.
                        HeatHazeGrab.Request();
                        Vector3 ls = pl.haze.transform.localScale;
                        pl.haze.transform.localScale = new Vector3(ls.x, ls.y, 2.2f + 4.2f * thr); // broad, streaked haze
                        _mpb.SetFloat("_Strength", HazeStrength);
                        _mpb.SetFloat("_Scroll", 1.3f + 2.2f * thr);
                        pl.haze.SetPropertyBlock(_mpb);
                    }
                }
            }

            // Glow light: only with afterburner and within 90 m of the camera, placed at the
            // first nozzle.
            if (_glow != null)
            {
                // Glow intensity lies between 5.4 and 7.6 times abAmt, and is zero without
                // afterburner.
                float gi = abAmt > 0.02f ? (5.4f + 2.2f * flicker) * abAmt : 0f;
                // Distance is measured from the aircraft root, not from the nozzle.
                bool gvis = !hasCam || Vector3.Distance(camPos, transform.position) < 90f;
                _glow.enabled = gi > 0.05f && gvis;
                if (_glow.enabled)
                {
                    _glow.intensity = gi;
                    _glow.transform.position = _noz[0].tf != null ? _noz[0].tf.position : transform.position;
                }
            }
        }

        /// <summary>
        /// Plume is a struct, so Step reads copies. The copies still point at the same Transform
        /// and renderers.
        /// </summary>
        struct Plume { public Transform tf; public MeshRenderer flame; public MeshRenderer haze; }
    }
}
