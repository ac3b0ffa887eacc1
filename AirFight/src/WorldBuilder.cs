/*
 * Generates the whole scene procedurally when the component wakes: render settings for sky,
 * ambient light and fog, a directional sun, one flat ocean quad, noise-shaped islands, ground
 * meshes and anti-air for each entry of Airfield.All, and a cloud layer. Awake fixes the order,
 * and the order matters: the ocean material copies the fog values SetupSky writes, and island
 * placement reads airfield footprints. Islands are placed by a fixed-seed planner and published in
 * the static Islands list. Airfield ground, cliffs, hangars and runway are built as flat-shaded
 * quads by the nested MeshBuilder and emitted as mesh objects without colliders.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AirFight
{
    /// <summary>Builds the entire environment at runtime: sky, sun, ocean, procedural islands,
    /// airfields, animated clouds.</summary>
    public class WorldBuilder : MonoBehaviour
    {
        /// <summary>
        /// Upper bound on islands: PlanIslands drops any island that finds no free spot, so fewer
        /// may appear.
        /// </summary>
        public int islandCount = 7;
        /// <summary>
        /// Passed unchanged to CloudLayer.Init in BuildClouds.
        /// </summary>
        public int cloudCount = 200;
        /// <summary>
        /// Side length of the square ocean quad in world units; the quad spans ±half of it around
        /// the origin.
        /// </summary>
        public float oceanSize = 800000f;
        /// <summary>
        /// If left unassigned, SetupSun creates a directional light and stores it here.
        /// </summary>
        public UnityEngine.Light sun;
        public Vector3 sunEuler = new Vector3(48f, 138f, 0f);
        /// <summary>Where every island is, with its size, as placed by the last build.</summary>
        public static readonly List<IslandMark> Islands = new List<IslandMark>();
        /// <summary>
        /// Placement record for one island. pos is where MakeIsland's mesh is put, radius and
        /// height shape that mesh, and seed offsets its noise and sets its yaw.
        /// </summary>
        public struct IslandMark
        {
            public Vector3 pos;
            public float radius;
            public float height;
            public float seed;
        }

        /// <summary>
        /// Kept so the material and the cloud component stay reachable after BuildClouds.
        /// </summary>
        Material _cloudMat;
        CloudLayer _clouds;

        void Awake()
        {
            // SetupSky must run before BuildOcean, because the ocean material reads
            // RenderSettings.fogColor and fogDensity.
            SetupSky();
            SetupSun();
            BuildOcean();
            // BuildIslands runs PlanIslands, which tests against Airfield.All. The islands
            // therefore avoid whatever airfields that list holds at this point, even though their
            // meshes are built one call later.
            BuildIslands();
            BuildAirfields();
            BuildClouds();
        }

        void SetupSky()
        {
            // The skybox material is set only when this shader is found. The ambient and fog
            // settings below apply either way.
            var skyShader = Shader.Find("Skybox/Procedural");
            if (skyShader != null)
            {
                var m = new Material(skyShader);
                m.SetFloat("_SunDisk", 1f);
                m.SetFloat("_SunSize", 0.035f);
                m.SetFloat("_SunSizeConvergence", 4f);
                m.SetFloat("_AtmosphereThickness", 0.92f);
                m.SetColor("_SkyTint", new Color(0.42f, 0.58f, 0.80f));
                m.SetColor("_GroundColor", new Color(0.30f, 0.38f, 0.45f));
                m.SetFloat("_Exposure", 1.25f);
                RenderSettings.skybox = m;
            }
            // Ambient light is sampled from the skybox, so it follows the tint and exposure set
            // above.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Skybox;
            RenderSettings.ambientIntensity = 1.3f;
            RenderSettings.fog = true;
            // With exponential-squared fog, transmission is exp(-(distance·density)²). At 55 km
            // that gives exp(-0.98), about 0.38; at 100 km about 0.04, so distant ocean and
            // islands fade into fogColor.
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = 0.000018f;
            RenderSettings.fogColor = new Color(0.63f, 0.72f, 0.82f);
            // Rebuilds ambient lighting from the skybox and settings just changed; without it,
            // ambient may still reflect the previous environment.
            DynamicGI.UpdateEnvironment();
        }

        void SetupSun()
        {
            // A light is created only when none was assigned. An assigned light keeps its own type
            // but has all the values below overwritten.
            if (sun == null) { var s = new GameObject("Sun"); sun = s.AddComponent<UnityEngine.Light>(); sun.type = LightType.Directional; }
            sun.transform.rotation = Quaternion.Euler(sunEuler);
            sun.color = new Color(1f, 0.95f, 0.86f);
            sun.intensity = 1.35f;
            sun.shadows = LightShadows.Soft;
            sun.shadowStrength = 0.72f;
            sun.shadowBias = 0.08f;
            sun.shadowNormalBias = 0.4f;
            // These are project-wide quality settings, not per-light. Shadows are drawn out to
            // 1400 units in two cascades.
            QualitySettings.shadowDistance = 1400f;
            QualitySettings.shadowCascades = 2;
            QualitySettings.shadowResolution = ShadowResolution.High;
            QualitySettings.pixelLightCount = 2;
        }

        /// <summary>One big quad with the ocean shader.</summary>
        void BuildOcean()
        {
            var go = new GameObject("Ocean");
            var mf = go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            var mesh = new Mesh { name = "Ocean" };
            float h = oceanSize * 0.5f;
            // Corners go counter-clockwise in XZ around the origin, with UVs 0..1 so the ocean
            // shader sees the whole quad once.
            mesh.vertices = new[] { new Vector3(-h,0,-h), new Vector3(h,0,-h), new Vector3(h,0,h), new Vector3(-h,0,h) };
            mesh.uv = new[] { new Vector2(0,0), new Vector2(1,0), new Vector2(1,1), new Vector2(0,1) };
            mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            // With Unity's front-face convention, cross(b−a, c−a) for both triangles points to +Y,
            // so the water is visible from above.
            mesh.triangles = new[] { 0,2,1, 0,3,2 };
            mesh.RecalculateBounds();
            // This replaces the computed bounds with the full footprint, one unit thick, centred
            // on the origin.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(oceanSize, 1f, oceanSize));
            mf.sharedMesh = mesh;
            var mat = new Material(Shader.Find("AirFight/Ocean"));
            mat.SetColor("_ShallowColor", new Color(0.09f, 0.30f, 0.40f));
            mat.SetColor("_DeepColor", new Color(0.012f, 0.055f, 0.15f));
            mat.SetColor("_SkyColor", new Color(0.63f, 0.72f, 0.82f));
            mat.SetColor("_SunColor", new Color(1f, 0.94f, 0.8f));
            mat.SetFloat("_WaveStrength", 1f);
            mat.SetFloat("_Gloss", 220f);
            mat.SetFloat("_FadeDistance", 55000f);
            // Fog values are copied once at build time, so later RenderSettings changes do not
            // reach the ocean material.
            mat.SetColor("_FogColor", RenderSettings.fogColor);
            mat.SetFloat("_FogDensity", RenderSettings.fogDensity);
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            go.layer = LayerMask.NameToLayer("Terrain");
            var col = go.AddComponent<MeshCollider>(); col.sharedMesh = mesh;   // the water surface is solid terrain
        }

        void BuildIslands()
        {
            var root = new GameObject("Islands").transform;
            var mat = new Material(Shader.Find("AirFight/Terrain"));
            mat.mainTexture = BuildGroundTexture();
            // Clearing first keeps the static list from collecting islands from an earlier build.
            Islands.Clear();
            var marks = PlanIslands(islandCount);
            for (int n = 0; n < marks.Count; n++)
            {
                var m = marks[n];
                Islands.Add(m);
                // The mesh is built around its own origin; position and yaw come from the
                // transform below.
                var go = MakeIsland(m.radius, m.height, m.seed);
                go.transform.SetParent(root, false);
                // The mesh itself is already sunk by 22% of the island's height (MakeIsland).
                go.transform.position = m.pos;
                // Yaw in degrees from the seed. For plan index 3, seed = 51.93 and yaw =
                // 1074.951°, which is about 355°. Index 0 always gets 0°.
                go.transform.rotation = Quaternion.Euler(0f, m.seed * 20.7f, 0f);
                go.GetComponent<MeshRenderer>().sharedMaterial = mat;
                // Each island's collider uses its own render mesh, so collisions match the visible
                // surface.
                var col = go.AddComponent<MeshCollider>();
                col.sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
                go.layer = LayerMask.NameToLayer("Terrain");
            }
        }

        /// <summary>Which islands this world gets: rejection-sampled so none overlaps an airfield
        /// or another island. An island that finds no free spot within 96 tries is left out.</summary>
        public static List<IslandMark> PlanIslands(int count)
        {
            // Each accepted island is appended here and checked against later candidates, so the
            // placing order matters.
            var placed = new List<IslandMark>();
            // Fixed seed: every call makes the same candidate sequence. The layout therefore
            // repeats between runs unless count or Airfield.All changes.
            var rnd = new System.Random(20261112);
            for (int n = 0; n < count; n++)
            {
                float radius = 0f, height = 0f;
                Vector3 pos = Vector3.zero;
                bool ok = false;
                // Each try draws a new position and a new size, so a rejected spot also changes
                // the island's dimensions.
                for (int tries = 0; tries < 96; tries++)
                {
                    float ang = (float)(rnd.NextDouble() * Mathf.PI * 2.0);
                    // The centre lies on a ring from 1800 to 8800 units from the world origin.
                    float dist = 1800f + (float)rnd.NextDouble() * 7000f;
                    pos = new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
                    // Radius ranges from 350 to 1250 units and height from 90 to 350 units.
                    radius = 350f + (float)rnd.NextDouble() * 900f;
                    height = 90f + (float)rnd.NextDouble() * 260f;
                    if (ClearOfAirfields(pos, radius) && ClearOfIslands(pos, radius, 120f, placed)) { ok = true; break; }
                }
                // The seed uses the plan index n, not the count placed, so a skipped island still
                // uses up its index.
                if (ok) placed.Add(new IslandMark { pos = pos, radius = radius, height = height, seed = n * 17.31f });
            }
            return placed;
        }

        /// <summary>
        /// Tests in the XZ plane only, comparing squared distances to avoid a square root. Example:
        /// radii 400 and 600 with margin 120 need 1120 units between centres; a distance of 1000
        /// gives 1,000,000 &lt; 1,254,400, so the spot is rejected.
        /// </summary>
        static bool ClearOfIslands(Vector3 pos, float radius, float margin, List<IslandMark> placed)
        {
            for (int n = 0; n < placed.Count; n++)
            {
                var o = placed[n];
                float min = radius + o.radius + margin;
                float dx = pos.x - o.pos.x, dz = pos.z - o.pos.z;
                if (dx * dx + dz * dz < min * min) return false;
            }
            return true;
        }

        /// <summary>
        /// Treats each airfield as a circle of half its larger plateau side. Example: a 3000×800
        /// plateau and radius 500 need 1500 + 500 + 300 = 2300 units between centres.
        /// </summary>
        static bool ClearOfAirfields(Vector3 pos, float radius)
        {
            foreach (var f in Airfield.All)
            {
                float min = Mathf.Max(f.plateauLength, f.plateauWidth) * 0.5f + radius + 300f;
                float dx = pos.x - f.centre.x, dz = pos.z - f.centre.z;
                if (dx * dx + dz * dz < min * min) return false;
            }
            return true;
        }

        void BuildAirfields()
        {
            var root = new GameObject("Airfields").transform;
            // Land and runway share the terrain shader but use separate materials, because each
            // gets its own texture.
            var landMat = new Material(Shader.Find("AirFight/Terrain"));
            landMat.mainTexture = BuildGroundTexture();
            var rwMat = new Material(Shader.Find("AirFight/Terrain"));
            rwMat.mainTexture = BuildRunwayTexture();

            foreach (var f in Airfield.All)
            {
                BuildOneAirfield(f, root, landMat, rwMat);
                // Anti-air guns at each field.
                AntiAir.BuildFor(f, root, landMat);
            }
        }

        /// <summary>
        /// Team 0 is blue. Every other team value is red.
        /// </summary>
        static Color TeamTint(int team) => team == 0
            ? new Color(0.30f, 0.56f, 0.98f)
            : new Color(0.96f, 0.34f, 0.28f);

        void BuildOneAirfield(Airfield f, Transform parent, Material landMat, Material rwMat)
        {
            float halfL = f.plateauLength * 0.5f;

            // 1) Flat ground out to the shoreline, coloured by how far in from the shore it lies.
            // No collider is added to the field meshes.
            var mb = new MeshBuilder();
            // The ground disc is 200 wedges of 34 radial steps each. Each wedge follows the
            // shoreline radius at its two edge angles.
            int segs = 200, steps = 34;
            for (int i = 0; i < segs; i++)
            {
                float th0 = i / (float)segs * Mathf.PI * 2f;
                float th1 = (i + 1) / (float)segs * Mathf.PI * 2f;
                // ShoreRadius varies with angle, so the rim is irregular and each wedge is a
                // slightly skewed strip.
                float s0 = f.ShoreRadius(th0), s1 = f.ShoreRadius(th1);
                float baseR = (s0 + s1) * 0.5f;
                for (int j = 0; j < steps; j++)
                {
                    // Fractions of the shore radius. At j = 0 both inner corners sit on the
                    // centre, so the quad degenerates and MeshBuilder.Quad falls back to the given
                    // up normal.
                    float r0 = j / (float)steps, r1 = (j + 1) / (float)steps;
                    Vector3 a = Polar(f, th0, s0 * r0);
                    Vector3 b = Polar(f, th1, s1 * r0);
                    Vector3 c = Polar(f, th1, s1 * r1);
                    Vector3 d = Polar(f, th0, s0 * r1);
                    // Example: with baseR 2000 and j = 33, the midpoint fraction is 0.9853, so
                    // dEdge ≈ 29.4 m. That outer band is coloured as shore.
                    float dEdge = baseR * (1f - (r0 + r1) * 0.5f);   // metres in from the bare shore
                    Vector3 mid = (a + c) * 0.5f;
                    mb.Quad(a, b, c, d, GroundColour(mid, dEdge), Vector3.up);
                }
            }
            // Cliff face below the shoreline, stepping down in two darker bands.
            Vector3 lift = Vector3.down * 4f, drop = Vector3.down * 24f;
            // Second pass over the same wedges for the cliff. It uses the same angles, so its top
            // edge meets the ground disc exactly.
            for (int i = 0; i < segs; i++)
            {
                float th0 = i / (float)segs * Mathf.PI * 2f;
                float th1 = (i + 1) / (float)segs * Mathf.PI * 2f;
                float s0 = f.ShoreRadius(th0), s1 = f.ShoreRadius(th1);
                Vector3 in0 = Polar(f, th0, s0), in1 = Polar(f, th1, s1);
                // The lip reaches 2.2% past the shore and drops 4 units. The base reaches 5% out
                // and drops 24 units, so the face slopes outward as it descends.
                Vector3 out0 = Polar(f, th0, s0 * 1.022f), out1 = Polar(f, th1, s1 * 1.022f);
                Vector3 base0 = Polar(f, th0, s0 * 1.05f), base1 = Polar(f, th1, s1 * 1.05f);
                Vector3 outward = ((in0 + in1) * 0.5f) - f.centre; outward.y = 0f;
                // The fallback guards against a wedge whose edge midpoint lies on the field
                // centre, where normalising would fail.
                outward = outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.forward;
                // Cliff colour is the ground colour 3 m in from the shore, darkened to 78% for the
                // upper band and 55% for the lower. Color·float scales alpha as well.
                Color side = GroundColour(in0, 3f);
                mb.Quad(in0, in1, out1 + lift, out0 + lift, side * 0.78f, outward);
                mb.Quad(out0 + lift, out1 + lift, base1 + drop, base0 + drop, side * 0.55f, outward);
            }
            float rwHalfW = f.width * 0.5f;

            // Apron beside the runway.
            mb.Quad(f.FromLocal(rwHalfW + 4f, 0.03f, -360f), f.FromLocal(rwHalfW + 4f, 0.03f, 360f),
                    f.FromLocal(rwHalfW + 240f, 0.03f, 360f), f.FromLocal(rwHalfW + 240f, 0.03f, -360f),
                    new Color(0.40f, 0.40f, 0.42f), Vector3.up);
            var tint = TeamTint(f.team);
            // Two team-tinted pads on the other side, one near each end.
            for (int i = -1; i <= 1; i += 2)
            {
                // The pads are centred 150 units inside each plateau end. With a plateau length of
                // 2400 they sit at z = ±1050, each 110 long and 110 wide.
                float py = i * (halfL - 150f);
                mb.Quad(f.FromLocal(-rwHalfW - 150f, 0.05f, py - 55f), f.FromLocal(-rwHalfW - 150f, 0.05f, py + 55f),
                        f.FromLocal(-rwHalfW - 40f, 0.05f, py + 55f), f.FromLocal(-rwHalfW - 40f, 0.05f, py - 55f),
                        tint, Vector3.up);
            }
            // Three hangars on the apron, roofs in the team tint.
            for (int i = -1; i <= 1; i++)
                BoxOnField(mb, f, rwHalfW + 150f, i * 250f, 110f, 30f, 80f, new Color(0.34f, 0.34f, 0.36f), tint * 0.75f);

            // All ground, cliff, apron, pad and hangar quads go into one mesh: 6800 + 400 + 1 + 2
            // + 15 = 7218 quads, or 28,872 vertices. That stays under ToMesh's 65000 limit, so
            // 16-bit indices are used.
            mb.Emit("Airfield_" + f.name, parent, landMat);

            // Runway as its own mesh, its UVs spanning the runway texture once.
            var rw = new MeshBuilder();
            float rwHalfL = f.length * 0.5f;
            // Raised 0.08, above the pads (0.05) and apron (0.03). Its corner UVs run U across the
            // width and V along the length, matching BuildRunwayTexture.
            rw.Quad(f.FromLocal(-rwHalfW, 0.08f, -rwHalfL), f.FromLocal(-rwHalfW, 0.08f, rwHalfL), f.FromLocal(rwHalfW, 0.08f, rwHalfL),
                    f.FromLocal(rwHalfW, 0.08f, -rwHalfL), Color.white, Vector3.up,
                    new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
            rw.Emit("Runway_" + f.name, parent, rwMat);
        }

        /// <summary>
        /// Angle th is measured in the field's local XZ plane, so the disc turns with the airfield.
        /// </summary>
        static Vector3 Polar(Airfield f, float th, float r) =>
            f.FromLocal(Mathf.Cos(th) * r, 0f, Mathf.Sin(th) * r);

        /// <summary>
        /// Only w.x and w.z are read. Noise is sampled in world space, so the patterns line up
        /// across neighbouring quads.
        /// </summary>
        Color GroundColour(Vector3 w, float dEdge)
        {
            float n = Mathf.PerlinNoise(w.x * 0.010f + 21.3f, w.z * 0.010f + 6.7f);
            float n2 = Mathf.PerlinNoise(w.x * 0.055f + 2.9f, w.z * 0.055f + 13.1f);
            Color gc = Color.Lerp(new Color(0.23f, 0.37f, 0.20f), new Color(0.33f, 0.46f, 0.24f), n);
            // A low-frequency noise (plus a hint of the finer grain) sets how far in from the shore
            // pale rock reaches; where it is zero or less the shore blends from soil into grass.
            float soil = Mathf.Lerp(-60f, 70f, Mathf.PerlinNoise(w.x * 0.0032f + 31.7f, w.z * 0.0032f + 4.2f))
                       + (n2 - 0.5f) * 26f;
            // Soil case: over the first 22 m inland the colour blends from dull soil to grass.
            // Example: dEdge 11 gives a half blend.
            if (soil <= 0f)
                return Color.Lerp(new Color(0.48f, 0.47f, 0.38f), gc, Mathf.Clamp01(dEdge / 22f));
            // Rock case: pure rock while dEdge < soil, then a 60 m blend to grass. Example: soil
            // 40 and dEdge 70 give (70−40)/60 = 0.5.
            Color rock = Color.Lerp(new Color(0.64f, 0.59f, 0.45f), new Color(0.78f, 0.72f, 0.55f), n2);
            if (dEdge < soil) return rock;                       // rock band along the shore
            return Color.Lerp(rock, gc, Mathf.Clamp01((dEdge - soil) / 60f));
        }

        /// <summary>Flat-shaded box standing on the field at local (cx, cz).</summary>
        void BoxOnField(MeshBuilder mb, Airfield f, float cx, float cz, float w, float h, float l, Color side, Color top)
        {
            Vector3 P(float x, float y, float z) => f.FromLocal(x, y, z);
            // Five faces, no bottom. The outward directions are turned by f.Rotation so each
            // side's winding check in Quad uses its true facing.
            float x0 = cx - w * .5f, x1 = cx + w * .5f, z0 = cz - l * .5f, z1 = cz + l * .5f;
            // top
            mb.Quad(P(x0, h, z0), P(x0, h, z1), P(x1, h, z1), P(x1, h, z0), top, Vector3.up);
            mb.Quad(P(x0, 0, z0), P(x0, h, z0), P(x1, h, z0), P(x1, 0, z0), side, f.Rotation * Vector3.back);
            mb.Quad(P(x0, 0, z1), P(x0, h, z1), P(x1, h, z1), P(x1, 0, z1), side, f.Rotation * Vector3.forward);
            mb.Quad(P(x0, 0, z0), P(x0, h, z0), P(x0, h, z1), P(x0, 0, z1), side, f.Rotation * Vector3.left);
            mb.Quad(P(x1, 0, z0), P(x1, h, z0), P(x1, h, z1), P(x1, 0, z1), side, f.Rotation * Vector3.right);
        }

        GameObject MakeIsland(float radius, float height, float seed)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var cols = new List<Color>();
            var tris = new List<int>();

            // 15 rings of 29 vertices. Each ring repeats its first vertex at angle 2π so the seam
            // gets its own triangles, and ring 0 collapses to the centre.
            int rings = 14, segs = 28;
            for (int r = 0; r <= rings; r++)
            {
                float t = r / (float)rings;
                for (int s = 0; s <= segs; s++)
                {
                    float ang = s / (float)segs * Mathf.PI * 2f;
                    float rr = t * radius;
                    float x = Mathf.Cos(ang) * rr, z = Mathf.Sin(ang) * rr;
                    // Two noise octaves weighted 0.65 and 0.35. Offsetting by seed gives each
                    // island its own terrain.
                    float nn = Mathf.PerlinNoise(x * 0.0022f + seed, z * 0.0022f + seed) * 0.65f
                             + Mathf.PerlinNoise(x * 0.0075f + seed * 2f, z * 0.0075f + seed * 2f) * 0.35f;
                    float falloff = Mathf.Clamp01(1f - t * t);          // higher in the middle
                    // At the rim t = 1, falloff is 0, so hh = −0.22·height. The clamp raises that
                    // to −12 once height exceeds about 55; for height 200, −44 becomes −12.
                    float hh = nn * height * falloff - height * 0.22f;  // part submerged, mostly above waves
                    hh = Mathf.Max(hh, -12f);
                    verts.Add(new Vector3(x, hh, z));
                    norms.Add(Vector3.up);   // will recalc
                    uvs.Add(new Vector2(x * 0.0012f, z * 0.0012f));
                    // height tint: sand -> grass -> rock + speckle
                    Color c;
                    // Colour bands follow the final height: sand below 6 units, grass below 45% of
                    // height, dark scrub below 75%, grey rock above.
                    if (hh < 6f) c = new Color(0.72f, 0.66f, 0.48f);
                    else if (hh < height * 0.45f) c = Color.Lerp(new Color(0.28f, 0.42f, 0.22f), new Color(0.20f, 0.32f, 0.17f), Mathf.PerlinNoise(x * 0.01f, z * 0.01f));
                    else if (hh < height * 0.75f) c = new Color(0.35f, 0.36f, 0.30f);
                    else c = new Color(0.55f, 0.55f, 0.53f);
                    cols.Add(c);
                }
            }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segs; s++)
                {
                    // i0 and i1 are neighbours on ring r, and i2 and i3 are the same angles on
                    // ring r+1.
                    int i0 = r * (segs + 1) + s, i1 = i0 + 1, i2 = i0 + (segs + 1), i3 = i2 + 1;
                    tris.Add(i0); tris.Add(i1); tris.Add(i2);
                    tris.Add(i1); tris.Add(i3); tris.Add(i2);
                }
            // skirt down past the waterline so no shoreline gap shows
            int baseIdx = verts.Count;
            for (int s = 0; s <= segs; s++)
            {
                // Index of the outer-ring vertex being copied. The skirt vertex sits 30 units
                // directly below it and keeps its colour and UV.
                int src = rings * (segs + 1) + s;
                verts.Add(verts[src] + Vector3.down * 30f);
                norms.Add(Vector3.down);
                uvs.Add(uvs[src]);
                cols.Add(cols[src]);
            }
            for (int s = 0; s < segs; s++)
            {
                int a = rings * (segs + 1) + s, b = a + 1;
                int c = baseIdx + s, d = c + 1;
                // The two triangles join each rim edge to its copy below, closing the gap between
                // the clamped rim and the water.
                tris.Add(a); tris.Add(b); tris.Add(d);
                tris.Add(a); tris.Add(d); tris.Add(c);
            }

            var mesh = new Mesh { name = "Island" };
            mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(cols);
            mesh.SetTriangles(tris, 0);
            // Normals come from the triangles. The skirt therefore shares shading with the rim,
            // since they share edge vertices in the triangle list.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var go = new GameObject("Island");
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            return go;
        }

        Texture2D BuildGroundTexture()
        {
            int sz = 256;
            // 256² texture with mipmaps. Values range from 0.72 to 1.12, so it brightens or
            // darkens vertex colours, with blue kept 3% lower.
            var tex = new Texture2D(sz, sz, TextureFormat.RGB24, true);
            var px = new Color[sz * sz];
            for (int y = 0; y < sz; y++)
                for (int x = 0; x < sz; x++)
                {
                    float n = Mathf.PerlinNoise(x * 0.09f, y * 0.09f) * 0.6f + Mathf.PerlinNoise(x * 0.31f, y * 0.31f) * 0.4f;
                    float v = Mathf.Lerp(0.72f, 1.12f, n);
                    px[y * sz + x] = new Color(v, v, v * 0.97f);
                }
            tex.SetPixels(px);
            tex.Apply();
            // Repeat suits the world-XZ UVs: MeshBuilder's 0.02 scale tiles it every 50 units, and
            // the islands' 0.0012 scale about every 833 units.
            tex.wrapMode = TextureWrapMode.Repeat;
            return tex;
        }

        Texture2D BuildRunwayTexture()
        {
            // 128 columns across the width and 1024 rows along the length, matching the runway
            // quad's 0..1 UVs.
            int w = 128, h = 1024;   // runway coords: U across width, V along length
            var tex = new Texture2D(w, h, TextureFormat.RGB24, true);
            var px = new Color[w * h];
            // Grainy dark asphalt with a dashed centreline, edge lines and threshold bars at both ends.
            var paint = new Color(0.86f, 0.86f, 0.80f);
            for (int j = 0; j < h; j++)
            {
                float v = j / (float)(h - 1);
                for (int i = 0; i < w; i++)
                {
                    float uu = i / (float)(w - 1);
                    float grain = Mathf.PerlinNoise(i * 0.17f, j * 0.17f);
                    float shade = 0.145f + 0.05f * grain;
                    var c = new Color(shade, shade, shade * 1.03f);
                    // Two columns (i = 63, 64) meet |uu−0.5| < 0.01. Along V the centreline is cut
                    // into 26 dashes, each painted over 55% of its period.
                    if (Mathf.Abs(uu - 0.5f) < 0.010f && Mathf.Repeat(v * 26f, 1f) < 0.55f) c = paint;   // centreline
                    // Checked after the centreline and before the threshold bars, so bars override
                    // edges. This covers columns 0, 1, 126 and 127.
                    if (uu < 0.01f || uu > 0.99f) c = paint * 0.9f;                                      // edge lines
                    // Rows 0..36 and the same count at the far end. Across the width, uu·8 gives 8
                    // alternating paint and near-black stripes.
                    if (v < 0.036f || v > 0.964f)                                                        // threshold bars
                    {
                        if (Mathf.Repeat(uu * 8f, 1f) < 0.5f) c = paint;
                        else c = new Color(0.1f, 0.1f, 0.1f);
                    }
                    px[j * w + i] = c;
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            // Clamp keeps the opposite edge's markings from bleeding in at the runway borders.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        /// <summary>Cloud material from a generated puff texture, handed to a cloud layer.</summary>
        void BuildClouds()
        {
            // The cloud layer renders with this one material; only the count and material are
            // handed to it.
            _cloudMat = new Material(Shader.Find("AirFight/Smoke"));
            _cloudMat.mainTexture = BuildCloudTexture();
            _cloudMat.SetFloat("_Softness", 0.62f);
            _cloudMat.SetColor("_Color", new Color(1f, 1f, 1f, 1f));
            var go = new GameObject("Clouds");
            _clouds = go.AddComponent<CloudLayer>();
            _clouds.Init(cloudCount, _cloudMat);
        }

        Texture2D BuildCloudTexture()
        {
            int sz = 256;
            var tex = new Texture2D(sz, sz, TextureFormat.RGBA32, true);
            var px = new Color[sz * sz];
            for (int y = 0; y < sz; y++)
                for (int x = 0; x < sz; x++)
                {
                    float fx = (x + 0.5f) / sz, fy = (y + 0.5f) / sz;
                    // Five octaves, with amplitude halving from 0.6 and frequency growing 2.1×
                    // from 4. The sum can reach about 1.16.
                    float n = 0f, amp = 0.6f, freq = 4f;
                    for (int o = 0; o < 5; o++)
                    {
                        n += Mathf.PerlinNoise(fx * freq + o * 13.7f, fy * freq + o * 7.3f) * amp;
                        amp *= 0.5f; freq *= 2.1f;
                    }
                    // r is 0 at the centre and 1 at the middle of each edge. The Clamp01(1.15 − r)
                    // term then fades the puff to nothing just past that.
                    float r = Vector2.Distance(new Vector2(fx, fy), new Vector2(0.5f, 0.5f)) * 2f;
                    // Noise at or below 0.30 is transparent, and full opacity is reached at about
                    // 0.83. The power of 1.25 sharpens the edges, and the 0.85 factor caps alpha.
                    float a = Mathf.Clamp01((n - 0.30f) * 1.9f) * Mathf.Clamp01(1.15f - r);
                    a = Mathf.Pow(a, 1.25f);
                    // Colour is always white, so the puff's shape lives only in alpha.
                    px[y * sz + x] = new Color(1f, 1f, 1f, a * 0.85f);
                }
            tex.SetPixels(px);
            tex.Apply();
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        /// <summary>Collects flat-shaded quads and turns them into one mesh object.</summary>
        class MeshBuilder
        {
            /// <summary>
            /// Parallel lists: every quad adds four entries to each vertex list and six indices to
            /// _t.
            /// </summary>
            readonly List<Vector3> _v = new List<Vector3>();
            readonly List<Vector3> _n = new List<Vector3>();
            readonly List<Vector2> _uv = new List<Vector2>();
            readonly List<Color> _c = new List<Color>();
            readonly List<int> _t = new List<int>();

            /// <summary>Quad with UVs projected from world XZ.</summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color col, Vector3 outward)
            {
                // One UV unit per 50 world units. Vertical faces get stretched UVs because only x
                // and z are used.
                const float uvScale = 0.02f;
                Quad(a, b, c, d, col, outward,
                     new Vector2(a.x, a.z) * uvScale, new Vector2(b.x, b.z) * uvScale,
                     new Vector2(c.x, c.z) * uvScale, new Vector2(d.x, d.z) * uvScale);
            }

            /// <summary>Quad wound so that it faces <paramref name="outward"/>.</summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color col, Vector3 outward,
                Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
            {
                // Geometric normal from the given corner order. Quad flips the winding when this
                // points away from outward, so callers may list corners in either direction.
                Vector3 face = Vector3.Cross(b - a, c - a);
                if (face.sqrMagnitude < 1e-9f) face = outward;
                bool flip = Vector3.Dot(face, outward) < 0f;
                // The vertex normal is outward when it has length, not the geometric face normal.
                // This gives flat shading along the chosen direction.
                Vector3 normal = outward.sqrMagnitude > 1e-6f ? outward.normalized : face.normalized;

                int start = _v.Count;
                _v.Add(a); _v.Add(b); _v.Add(c); _v.Add(d);
                for (int k = 0; k < 4; k++) { _n.Add(normal); _c.Add(col); }
                _uv.Add(ua); _uv.Add(ub); _uv.Add(uc); _uv.Add(ud);

                // The flipped order a-c-b, a-d-c reverses both triangles, keeping the quad split
                // along the a–c diagonal.
                if (flip)
                {
                    _t.Add(start); _t.Add(start + 2); _t.Add(start + 1);
                    _t.Add(start); _t.Add(start + 3); _t.Add(start + 2);
                }
                else
                {
                    _t.Add(start); _t.Add(start + 1); _t.Add(start + 2);
                    _t.Add(start); _t.Add(start + 2); _t.Add(start + 3);
                }
            }

            public Mesh ToMesh(string name)
            {
                var mesh = new Mesh { name = name };
                // Meshes with more than 65000 vertices switch to 32-bit indices.
                if (_v.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(_v);
                mesh.SetNormals(_n);
                mesh.SetUVs(0, _uv);
                mesh.SetColors(_c);
                mesh.SetTriangles(_t, 0);
                // Normals are set explicitly above, so only bounds are computed here.
                mesh.RecalculateBounds();
                return mesh;
            }

            public GameObject Emit(string name, Transform parent, Material mat)
            {
                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                // Vertices are already in world space, so the object is placed at the origin with
                // no rotation. SetParent with false alone would keep parent-relative values.
                go.transform.position = Vector3.zero;
                go.transform.rotation = Quaternion.identity;
                go.AddComponent<MeshFilter>().sharedMesh = ToMesh(name);
                go.AddComponent<MeshRenderer>().sharedMaterial = mat;
                return go;
            }
        }
    }
}
