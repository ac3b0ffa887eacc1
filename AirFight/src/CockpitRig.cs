/*
 * Builds a first-person cockpit interior for an aircraft from Unity primitives and a canopy-glass
 * mesh made in code, fits it to the airframe's real mesh, and drives its gauges and warning lamps
 * every frame. Attach creates the rig under the aircraft. Build then measures the airframe's
 * vertices to find the canopy peak and an eye point, and shifts an interior authored around a
 * fixed eye pose so it lines up with that point. SetCockpitVisible switches between the interior
 * and the aircraft's exterior renderers, saving each renderer's enabled flag and restoring it
 * later. While the interior shows, LateUpdate maps aircraft readings onto needle rotations and
 * lamp colours, and OnDestroy frees the materials and the mesh made here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// _ac is set only in Attach, so a rig added any other way has no aircraft: LateUpdate then
    /// does nothing and SetCockpitVisible only toggles the interior.
    /// </summary>
    public class CockpitRig : MonoBehaviour
    {
        /// <summary>
        /// Chosen in Build from the model name; it changes only colours, the glass tint and the
        /// canopy's half-width.
        /// </summary>
        public enum Kind
        {
            P40,
            Bf109,
        }

        /// <summary>
        /// Supplies the readings for the gauges and owns the renderers hidden in cockpit view; each
        /// use checks it for null.
        /// </summary>
        private Aircraft _ac;
        /// <summary>
        /// Parent of every built piece, offset so the authored eye pose lands on the measured eye,
        /// and switched active or inactive as a whole.
        /// </summary>
        private Transform _root;
        /// <summary>
        /// Filled together with _savedRendererEnabled when the cockpit turns on, index for index;
        /// both are null while the cockpit is off.
        /// </summary>
        private Renderer[] _hidden;
        /// <summary>
        /// The enabled flag each hidden renderer had before it was disabled, so turning off
        /// restores exactly that and does not force every renderer on.
        /// </summary>
        private bool[] _savedRendererEnabled;
        /// <summary>
        /// Mirrors the interior's active state; LateUpdate animates only while this is true.
        /// </summary>
        private bool _visible;
        /// <summary>
        /// Every material created by this rig, destroyed in OnDestroy.
        /// </summary>
        private readonly List<Material> _materials = new List<Material>();
        /// <summary>
        /// Empty rather than null, so the counts read 0 and the bounds checks in SetNeedle and
        /// SetLamp reject every index until Build fills them.
        /// </summary>
        private Transform[] _needles = new Transform[0];
        private Material[] _lamps = new Material[0];

        /// <summary>
        /// Number of MeshFilters under the interior, the glass included, taken at the end of Build.
        /// </summary>
        public int PieceCount { get; private set; }
        public bool Visible { get { return _visible; } }
        public int NeedleCount { get { return _needles.Length; } }
        public int LampCount { get { return _lamps.Length; } }
        public Mesh GlassMesh { get; private set; }
        public int GlassTriangleCount { get; private set; }
        public int GlassVertexCount { get; private set; }
        public Material GlassMaterial { get; private set; }
        /// <summary>
        /// Measured eye in the host's space, assigned by Build; it stays equal to RigEyeRef when no
        /// usable mesh was found.
        /// </summary>
        public Vector3 EyeLocal { get; private set; } = RigEyeRef;
        /// <summary>
        /// Glass vertices are in the interior's authored space, where the eye sits at RigEyeRef, so
        /// rays cast against GlassMesh start here and not at EyeLocal.
        /// </summary>
        public static Vector3 GlassRayOrigin { get { return RigEyeRef; } }

        // Metres between the canopy crown and the pilot's eye.
        private const float CrownClearance = 0.15f;

        // Eye position the panel geometry below is authored against. Build() measures
        // the real airframe and shifts the whole interior so the pilot lands here.
        private static readonly Vector3 RigEyeRef = new Vector3(0f, 0.68f, 0.3f);

        /// <summary>
        /// SetParent with false keeps the rig at the aircraft's local origin, which Build relies on
        /// when it measures in the parent's space. With a null aircraft the rig stays unparented
        /// and gets the reference placement.
        /// </summary>
        public static CockpitRig Attach(Aircraft ac, string modelName)
        {
            var go = new GameObject("CockpitRig");
            if (ac != null) go.transform.SetParent(ac.transform, false);
            var rig = go.AddComponent<CockpitRig>();
            rig._ac = ac;
            // Setting true first lets the closing SetCockpitVisible(false) pass its no-change
            // check and deactivate the fresh interior; _hidden is still null, so no renderer is
            // touched.
            rig._visible = true;
            rig.Build(modelName);
            rig.SetCockpitVisible(false);
            return rig;
        }

        // ------------------------------------------------------------------ build

        private void Build(string modelName)
        {
            // Any name containing "Bf" selects the Bf109 palette; null or any other name gives
            // P40.
            Kind kind = modelName != null && modelName.Contains("Bf") ? Kind.Bf109 : Kind.P40;
            var interiorDark = kind == Kind.Bf109
                ? new Color(0.055f, 0.06f, 0.068f, 1f)
                : new Color(0.062f, 0.078f, 0.07f, 1f);
            var interiorMid = kind == Kind.Bf109
                ? new Color(0.115f, 0.12f, 0.132f, 1f)
                : new Color(0.105f, 0.128f, 0.112f, 1f);
            var metal = kind == Kind.Bf109
                ? new Color(0.27f, 0.34f, 0.38f, 1f)
                : new Color(0.30f, 0.38f, 0.34f, 1f);
            var liveryDark = kind == Kind.Bf109
                ? new Color(0.24f, 0.25f, 0.27f, 1f)
                : new Color(0.28f, 0.32f, 0.27f, 1f);
            // Each Mat call makes a new material registered for cleanup.
            var matInterior = Mat(interiorDark);
            var matPanel = Mat(interiorMid);
            var matMetal = Mat(metal, true);
            var matLivery = Mat(liveryDark);
            var matGlassFrame = Mat(new Color(0.035f, 0.042f, 0.046f, 1f));
            var matFace = Mat(new Color(0.46f, 0.62f, 0.64f, 1f), true);
            var matTick = Mat(new Color(0.98f, 0.36f, 0.26f, 1f), true);

            // ---- Measure the actual airframe, derive the eye --------------------
            // The rig lives under the airframe part of the Aircraft hull; its parent
            // supplies the model's nose->tail reach and the canopy's real shape.
            var host = transform.parent;
            Vector3 emn, emx;
            float[] profile;
            float bin0;
            // A null host, a host without a "Visual" child, or meshes with no usable vertices give
            // an empty profile and inverted bounds, which ComputeSeatAnchor turns into the
            // reference placement.
            MeasureAirframe(host, out emn, out emx, out profile, out bin0);
            Vector3 eye;
            float noseReach, crownAboveEye;
            ComputeSeatAnchor(profile, bin0, emn, emx, out eye, out noseReach, out crownAboveEye);
            EyeLocal = eye;

            // The logged crown is eye.y + CrownClearance, so it differs from the measured peak
            // when the eye was raised to its 0.4 m floor.
            Debug.Log(string.Format(
                "[CockpitRig] {0}: fuselage z {1:0.00}..{2:0.00} (len {3:0.00} m), "
                    + "canopy crown {4:0.00} -> eye ({5:0.00}, {6:0.00}, {7:0.00}), nose {8:0.00} m ahead",
                modelName, emn.z, emx.z, emx.z - emn.z, eye.y + CrownClearance,
                eye.x, eye.y, eye.z, noseReach));

            // ---- Interior geometry, authored at the eye-reference pose ----------
            _root = new GameObject("Interior").transform;
            _root.SetParent(transform, false);
            // Pieces below use coordinates in which the eye is at RigEyeRef; this offset moves
            // them all so that point coincides with the measured eye. An eye at (0, 1.10, -0.50)
            // gives an offset of (0, 0.42, -0.80).
            _root.localPosition = eye - RigEyeRef;

            // With a measured eye crownAboveEye is usually 0.15, so the 0.30 floor applies and
            // canopyTop is 0.98; the fallback's 0.52 gives 1.20.
            float canopyTop = RigEyeRef.y + Mathf.Max(0.30f, crownAboveEye);
            float sideX = kind == Kind.Bf109 ? 0.55f : 0.62f;
            // Every builder parents to _root, so _root must exist before any of them runs.
            BuildCanopy(matInterior, matMetal, canopyTop, sideX);
            BuildGlass(MakeGlassMaterial(kind), canopyTop, sideX);
            BuildPanel(matPanel, matInterior, matMetal, matGlassFrame, matFace, matTick);
            BuildConsoles(matPanel, matMetal, matInterior);
            BuildSeat(matPanel, matInterior, matMetal);
            BuildStick(matInterior, matMetal);
            BuildGunsight(matMetal);
            BuildNose(matLivery, matInterior, noseReach);
            // Counts inactive children too; the interior is deactivated only after Build returns.
            PieceCount = _root.GetComponentsInChildren<MeshFilter>(true).Length;
        }

        // Fuselage AABB + centerline cross-section profile of the attached model,
        // all measured in `host` space with no airframe move applied - exactly the
        // basis the interior parent sits on. `profile[i]` is the highest upper-shell
        // (|x|<=0.9) vertex across the 25 cm slab starting at bin0 + 0.25 * i.
        private void MeasureAirframe(Transform host, out Vector3 mn, out Vector3 mx,
            out float[] profile, out float bin0)
        {
            // Bounds start inverted so the first vertex replaces them; if no vertex is seen, mn.z
            // > mx.z remains and ComputeSeatAnchor detects it.
            mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            mx = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            profile = new float[0];
            bin0 = 0f;
            if (host == null) return;
            var visual = host.Find("Visual");
            if (visual == null) return;

            var bins = new Dictionary<int, float>();
            // Each vertex goes mesh-local to world to host-local, so any nesting of transforms
            // under Visual is folded in.
            var parentW2L = host.worldToLocalMatrix;
            // The true argument includes inactive mesh objects in the measurement.
            foreach (var mf in visual.GetComponentsInChildren<MeshFilter>(true))
            {
                var m = mf.sharedMesh;
                if (m == null) continue;
                var verts = m.vertices;
                if (verts == null || verts.Length == 0) continue;
                var local2World = mf.transform.localToWorldMatrix;
                foreach (var v in verts)
                {
                    var p = parentW2L.MultiplyPoint3x4(local2World.MultiplyPoint3x4(v));
                    mn = Vector3.Min(mn, p);
                    mx = Vector3.Max(mx, p);
                    // Bounds take every vertex, but only vertices within 0.9 m of the centreline
                    // feed the roofline, which keeps wings and tailplane tips out of the peak
                    // search.
                    if (Mathf.Abs(p.x) > 0.9f) continue;
                    // Floor gives each 25 cm slab one index: z = 0.30 falls in bin 1, z = -0.10 in
                    // bin -1.
                    int bin = Mathf.FloorToInt(p.z / 0.25f);
                    float cap;
                    if (!bins.TryGetValue(bin, out cap) || p.y > cap) bins[bin] = p.y;
                }
            }
            if (bins.Count == 0) return;
            int lo = int.MaxValue, hi = int.MinValue;
            foreach (var kv in bins)
            {
                if (kv.Key < lo) lo = kv.Key;
                if (kv.Key > hi) hi = kv.Key;
            }
            // Profile index 0 is bin lo, so profile[i] covers z from bin0 + 0.25 * i.
            bin0 = lo * 0.25f;
            profile = new float[hi - lo + 1];
            // Slabs with no central vertex get float.MinValue, which never beats a real height and
            // breaks the contiguous run in ComputeSeatAnchor.
            for (int i = lo; i <= hi; i++) profile[i - lo] = bins.TryGetValue(i, out var c) ? c : float.MinValue;
        }

        // The eye sits CrownClearance below the highest roofline point of the
        // forward half of the hull, centred along the run of slabs near that peak.
        // No usable mesh: the reference placement (0.68 m up, nose 1.65 m ahead,
        // crown 0.52 above the eye).
        private static void ComputeSeatAnchor(float[] profile, float bin0, Vector3 mn, Vector3 mx,
            out Vector3 eye, out float noseReach, out float crownAboveEye)
        {
            // An empty profile or inverted bounds means nothing was measured.
            if (profile == null || profile.Length == 0 || mn.z > mx.z)
            {
                eye = RigEyeRef;
                noseReach = 1.65f;
                crownAboveEye = 0.52f;
                return;
            }
            float len = mx.z - mn.z;

            // Search only the forward half of the hull for the canopy peak.
            int from = Mathf.Max(0, Mathf.FloorToInt(((mn.z + 0.5f * len) - bin0) / 0.25f));
            float peak = float.MinValue;
            int peakBin = -1;
            for (int b = from; b < profile.Length; b++)
                if (profile[b] > peak) { peak = profile[b]; peakBin = b; }
            // Reached when the search range is empty or holds only gap slabs.
            if (peakBin < 0)
            {
                eye = RigEyeRef;
                noseReach = 1.65f;
                crownAboveEye = 0.52f;
                return;
            }

            // Contiguous run from the peak within 25 cm under it: separate bumps
            // do not join the cockpit's roofline.
            float high = peak - 0.25f;
            int first = peakBin, last = peakBin;
            // The backward walk stops at from, at a gap, or at a slab more than 25 cm below the
            // peak; the forward walk stops at the profile end by the same rule.
            for (int b = peakBin; b >= from && profile[b] >= high; b--) first = b;
            for (int b = peakBin; b < profile.Length && profile[b] >= high; b++) last = b;
            float z0 = bin0 + first * 0.25f;
            float z1 = bin0 + (last + 1) * 0.25f;
            // Worked example: bin0 -4.0, peakBin 18 at 1.30 m, slabs 17 to 19 above 1.05 m give z0
            // 0.25, z1 1.00 and eye (0, 1.15, 0.625). The eye never goes below 0.4 m.
            eye = new Vector3(0f, Mathf.Max(0.4f, peak - CrownClearance), (z0 + z1) * 0.5f);
            // The nose distance is at least 1.2 m; with mx.z 4.5 the example gives 3.875.
            noseReach = Mathf.Max(1.2f, mx.z - eye.z);
            // This equals CrownClearance unless the 0.4 m floor raised the eye, in which case it
            // is smaller and can be negative.
            crownAboveEye = peak - eye.y;
        }

        private void BuildCanopy(Material frame, Material trim, float canopyTop, float sideX)
        {
            // The frame: two bows over the head, and a rail and a sill along each side.
            float bulge = Mathf.Max(0.12f, canopyTop - 0.6f);
            // The front bow uses the same station and parameters as the glass ring at 1.42, and
            // the rear bow matches the ring at -0.30. The rails span the glass strip's end
            // stations 1.18 and -0.16, so the frame sits on the glass edges.
            Hoop("Bow front", 1.42f, sideX, 0.60f, canopyTop, frame);
            Hoop("Bow rear", -0.30f, sideX * 0.7f, 0.6f + 0.12f * bulge, canopyTop - 0.2f * bulge, frame);
            Beam(_root, "Rail left", new Vector3(-sideX, 0.60f, 1.18f), new Vector3(-sideX, 0.60f, -0.16f), 0.06f, 0.055f, frame);
            Beam(_root, "Rail right", new Vector3(sideX, 0.60f, 1.18f), new Vector3(sideX, 0.60f, -0.16f), 0.06f, 0.055f, frame);
            Beam(_root, "Sill left", new Vector3(-sideX, 0.58f, 1.16f), new Vector3(-sideX, 0.58f, 0.10f), 0.028f, 0.028f, trim);
            Beam(_root, "Sill right", new Vector3(sideX, 0.58f, 1.16f), new Vector3(sideX, 0.58f, 0.10f), 0.028f, 0.028f, trim);
        }

        // A bow of six bars at `z`, curving from yLow at the sides (+-half) up to
        // yHigh on the axis.
        private void Hoop(string name, float z, float half, float yLow, float yHigh, Material mat)
        {
            // t steps from -1 to 1 in thirds, and height follows yLow + (1 - t*t) * (yHigh -
            // yLow): yLow at both ends and yHigh at the middle point.
            const int seg = 6;
            Vector3 prev = Vector3.zero;
            for (int i = 0; i <= seg; i++)
            {
                float t = i / (float)seg * 2f - 1f;
                var p = new Vector3(t * half, yLow + (1f - t * t) * (yHigh - yLow), z);
                // The first point only seeds prev, so 7 points make 6 beams, named with suffixes 1
                // to 6.
                if (i > 0) Beam(_root, name + " " + i, prev, p, 0.05f, 0.048f, mat);
                prev = p;
            }
        }

        // The canopy glass: seven-vertex rings at fixed stations along the cockpit,
        // joined into strips, with a fan closing the tail end.
        private void BuildGlass(Material mat, float canopyTop, float sideX)
        {
            float yLow = 0.6f;
            float bulge = Mathf.Max(0.12f, canopyTop - yLow);
            // Seven rings of seven vertices, plus one apex added later.
            var v = new List<Vector3>(8 * 7);
            // Rings are listed in strip order, not z order: a nearly flat lip at 1.18, the full
            // arch at 1.42, then back toward the tail, narrowing and dropping over the last two
            // stations.
            Ring(v, 1.18f, sideX, yLow - 0.006f, yLow + 0.012f);
            Ring(v, 1.42f, sideX, yLow, canopyTop);
            Ring(v, 0.62f, sideX, yLow, canopyTop + 0.05f * bulge);
            Ring(v, 0.1f, sideX, yLow, canopyTop + 0.02f * bulge);
            Ring(v, -0.16f, sideX, yLow, canopyTop);
            Ring(v, -0.3f, sideX * 0.7f, yLow + 0.12f * bulge, canopyTop - 0.2f * bulge);
            Ring(v, -0.52f, sideX * 0.3f, yLow + 0.45f * bulge, canopyTop - 0.3f * bulge);
            int stations = v.Count / 7;
            // 7 stations give 6 gaps, and 6 gaps × 6 quads × 6 indices = 216, plus 18 for the tail
            // fan.
            var t = new List<int>((stations - 1) * 6 * 6 + 18);
            for (int s = 0; s < stations - 1; s++)
            {
                int a = s * 7, b = (s + 1) * 7;
                for (int k = 0; k < 6; k++)
                {
                    // Each quad between ring vertices k and k+1 is split into two triangles with
                    // the same winding, and RecalculateNormals derives the normals from that
                    // winding.
                    t.Add(a + k); t.Add(a + k + 1); t.Add(b + k + 1);
                    t.Add(a + k); t.Add(b + k + 1); t.Add(b + k);
                }
            }
            // Tail station: a fan from the last ring to an apex on the axis.
            int lastS = (stations - 1) * 7;
            int capApex = v.Count;
            // The apex y lies midway between the last ring's top vertex (index 3) and its first
            // side vertex.
            v.Add(new Vector3(0f, (v[lastS + 3].y + v[lastS].y) * 0.5f, -0.58f));
            for (int k = 0; k < 6; k++)
            {
                // Six triangles close the tail, for 50 vertices and 78 triangles in all.
                t.Add(lastS + k); t.Add(lastS + k + 1); t.Add(capApex);
            }

            var mesh = new Mesh { name = "CanopyGlass" };
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var go = new GameObject("Canopy glass");
            go.transform.SetParent(_root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Exposed with its counts for other code; the mesh is created here and destroyed in
            // OnDestroy.
            GlassMesh = mesh;
            GlassMaterial = mat;
            GlassVertexCount = v.Count;
            GlassTriangleCount = t.Count / 3;
        }

        // One ring in the strip's (z, half, yLow, yHigh) parameterisation:
        // sides at `half`, top `yHigh`, lower edge `yLow`, curved in between.
        private static void Ring(List<Vector3> verts, float z, float half, float yLow, float yHigh)
        {
            const int seg = 6;
            for (int i = 0; i <= seg; i++)
            {
                float t = i / (float)seg * 2f - 1f;
                float x = t * half;
                // This is the same parabola as Hoop, so a ring and a bow given the same arguments
                // coincide.
                float y = yLow + (1f - t * t) * (yHigh - yLow);
                verts.Add(new Vector3(x, y, z));
            }
        }

        private Material MakeGlassMaterial(Kind kind)
        {
            // The project's canopy shader is used when found; otherwise Standard is set up for
            // transparency by hand.
            Shader gs = Shader.Find("AirFight/CanopyGlass");
            var m = gs != null
                ? new Material(gs) { name = "Canopy glass" }
                : new Material(Shader.Find("Standard")) { name = "Canopy glass (fallback)" };
            if (gs != null)
            {
                // Alpha below 0.1 keeps the glass nearly clear, with a tint that depends on the
                // Kind.
                m.SetColor("_Tint", kind == Kind.Bf109
                    ? new Color(0.34f, 0.46f, 0.48f, 0.085f)
                    : new Color(0.40f, 0.54f, 0.46f, 0.095f));
                m.SetColor("_RimColor", new Color(0.80f, 0.92f, 1f, 1f));
                m.SetFloat("_RimStrength", 0.58f);
                m.SetFloat("_SpecStrength", 0.62f);
            }
            else
            {
                // blend mode that does not depend on the shader asset: plexiglass is
                // barely tinted alpha blend with no depth write.
                m.color = new Color(0.42f, 0.56f, 0.5f, 0.10f);
                m.SetOverrideTag("RenderType", "Transparent");
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.DisableKeyword("_ALPHATEST_ON");
                m.EnableKeyword("_ALPHABLEND_ON");
                // The Transparent queue draws the glass after the opaque interior, so the blend
                // has what lies behind it to work with.
                m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            }
            _materials.Add(m);
            return m;
        }

        private Transform BuildPanel(Material panel, Material frame, Material trim,
            Material face, Material tick, Material needle)
        {
            var root = new GameObject("Instrument panel").transform;
            root.SetParent(_root, false);
            // In authored space this puts the panel ahead of the eye (z 0.3) and below it.
            root.localPosition = new Vector3(0f, 0.20f, 1.02f);
            root.localRotation = Quaternion.Euler(-18f, 0f, 0f);

            // panel board at its tilt (top edge leaning back toward the pilot)
            Box(root, "Panel body", Vector3.zero, new Vector3(0.86f, 0.52f, 0.20f), Quaternion.identity, panel);
            Box(root, "Panel lip", new Vector3(0f, 0.265f, -0.035f), new Vector3(0.90f, 0.04f, 0.10f), Quaternion.identity, frame);
            Box(root, "Glare shield", new Vector3(0f, 0.28f, 0.14f), new Vector3(0.82f, 0.09f, 0.26f), Quaternion.identity, frame);
            Box(root, "Trim strip", new Vector3(0f, -0.255f, -0.115f), new Vector3(0.82f, 0.022f, 0.025f), Quaternion.identity, trim);

            // dial cluster: airspeed, altimeter, tach, throttle on top,
            // oil and coolant temperature across the bottom
            float fz = -0.125f;
            // Creation order fixes needle indices (0 airspeed, 1 altimeter, 2 tachometer, 3
            // throttle, 4 oil, 5 coolant), and Animate addresses them by those numbers.
            BuildGauge(root, "Airspeed", new Vector3(-0.30f, 0.14f, fz), 0.080f, face, trim, tick, needle);
            BuildGauge(root, "Altimeter", new Vector3(-0.105f, 0.14f, fz), 0.080f, face, trim, tick, needle);
            BuildGauge(root, "Tachometer", new Vector3(0.105f, 0.14f, fz), 0.080f, face, trim, tick, needle);
            BuildGauge(root, "Throttle", new Vector3(0.30f, 0.14f, fz), 0.080f, face, trim, tick, needle);
            BuildGauge(root, "Oil", new Vector3(-0.19f, -0.10f, fz), 0.068f, face, trim, tick, needle);
            BuildGauge(root, "Coolant", new Vector3(0.19f, -0.10f, fz), 0.068f, face, trim, tick, needle);

            // warning lamps, alternating red and amber
            var lampColours = new Color[] { new Color(1f, 0.18f, 0.14f), new Color(1f, 0.62f, 0.12f), new Color(1f, 0.18f, 0.14f), new Color(1f, 0.62f, 0.12f), new Color(1f, 0.18f, 0.14f) };
            // Lamps run left to right at x -0.30 to 0.30 in 0.15 m steps; Animate uses 0 for low
            // speed, 1 overspeed, 2 engine heat, 3 boost and 4 fuel or failure.
            _lamps = new Material[lampColours.Length];
            // _lampBase must be set before the SetLamp calls below read it.
            _lampBase = lampColours;
            for (int i = 0; i < lampColours.Length; i++)
            {
                // Each lamp gets its own material, so SetLamp can recolour one lamp without
                // touching the others.
                var m = Mat(new Color(0.08f, 0.09f, 0.10f, 1f), true);   // lamp dark
                _lamps[i] = m;
                Box(root, "Lamp " + i, new Vector3(-0.30f + i * 0.15f, -0.205f, -0.13f),
                    new Vector3(0.072f, 0.038f, 0.022f), Quaternion.identity, m);
            }
            // Every lamp starts dimmed.
            for (int i = 0; i < _lamps.Length; i++) SetLamp(i, false);
            return root;
        }

        // One round dial: bezel + face + tick arc, and a needle that pivots on the
        // dial centre, going -135..+135.
        private void BuildGauge(Transform parent, string name, Vector3 pos, float radius,
            Material face, Material bezel, Material tick, Material needle)
        {
            var dial = new GameObject(name).transform;
            dial.SetParent(parent, false);
            dial.localPosition = pos;

            // Rotating 90° about X points each cylinder's axis through the panel's depth; the
            // bezel is 2.22 radii across and the face 2 radii.
            Cyl(dial, "Bezel", Vector3.zero, new Vector3(radius * 2.22f, 0.03f, radius * 2.22f),
                Quaternion.Euler(90f, 0f, 0f), bezel);
            Cyl(dial, "Face", new Vector3(0f, 0f, -0.019f), new Vector3(radius * 2f, 0.014f, radius * 2f),
                Quaternion.Euler(90f, 0f, 0f), face);
            const float start = -135f, end = 135f;
            const int marks = 8;
            for (int m = 0; m < marks; m++)
            {
                // Eight marks sit 270/7 ≈ 38.6° apart, and even-numbered marks are drawn longer.
                float angle = Mathf.Lerp(start, end, m / (float)(marks - 1));
                var mark = new GameObject("Tick " + m).transform;
                mark.SetParent(dial, false);
                mark.localRotation = Quaternion.Euler(0f, 0f, angle);
                // Each mark sits 0.74 radius out along its rotated up axis.
                Box(mark, "Mark", new Vector3(0f, radius * 0.74f, -0.03f),
                    new Vector3(0.007f, m % 2 == 0 ? 0.026f : 0.016f, 0.006f),
                    Quaternion.identity, tick);
            }

            // The needle is an empty pivot at the dial centre that SetNeedle turns about Z; the
            // blade, centred at 0.48 radius and 0.92 radius long, reaches from 0.02 to 0.94
            // radius.
            var pivot = new GameObject("Needle").transform;
            pivot.SetParent(dial, false);
            pivot.localPosition = new Vector3(0f, 0f, -0.034f);
            Box(pivot, "Blade", new Vector3(0f, radius * 0.48f, 0f),
                new Vector3(0.012f, radius * 0.92f, 0.008f), Quaternion.identity, needle);
            // Appending makes this needle's index equal to the number of gauges built before it.
            var list = new List<Transform>(_needles);
            list.Add(pivot);
            _needles = list.ToArray();
        }

        private void BuildConsoles(Material panel, Material trim, Material frame)
        {
            // left and right control consoles flanking the stick, with throttle quadrant
            Box(_root, "Console left", new Vector3(-0.46f, 0.48f, 0.78f), new Vector3(0.30f, 0.09f, 0.92f), Quaternion.Euler(0f, -12f, 0f), panel);
            Box(_root, "Console right", new Vector3(0.46f, 0.48f, 0.78f), new Vector3(0.30f, 0.09f, 0.92f), Quaternion.Euler(0f, 12f, 0f), panel);
            Box(_root, "Console trim left", new Vector3(-0.46f, 0.535f, 0.78f), new Vector3(0.26f, 0.014f, 0.88f), Quaternion.Euler(0f, -12f, 0f), trim);
            Box(_root, "Console trim right", new Vector3(0.46f, 0.535f, 0.78f), new Vector3(0.26f, 0.014f, 0.88f), Quaternion.Euler(0f, 12f, 0f), trim);
            Beam(_root, "Throttle lever", new Vector3(-0.46f, 0.55f, 0.70f), new Vector3(-0.46f, 0.79f, 0.62f), 0.035f, 0.035f, frame);
            Beam(_root, "Gear lever", new Vector3(0.46f, 0.55f, 0.72f), new Vector3(0.46f, 0.79f, 0.64f), 0.03f, 0.03f, trim);
        }

        private void BuildStick(Material frame, Material trim)
        {
            Box(_root, "Stick base", new Vector3(0f, 0.26f, 0.7f), new Vector3(0.30f, 0.07f, 0.28f), Quaternion.identity, frame);
            // The stick rises from its base and leans forward to the grip at z 0.93.
            Beam(_root, "Stick", new Vector3(0f, 0.3f, 0.71f), new Vector3(0f, 0.47f, 0.9f), 0.045f, 0.045f, frame);
            Sphere(_root, "Stick grip", new Vector3(0f, 0.49f, 0.93f), new Vector3(0.095f, 0.13f, 0.095f), trim);
        }

        private void BuildSeat(Material panel, Material frame, Material trim)
        {
            // seat + headrest
            Box(_root, "Seat bucket", new Vector3(0f, 0.22f, 0.06f), new Vector3(0.52f, 0.10f, 0.46f), Quaternion.identity, panel);
            Box(_root, "Seat back", new Vector3(0f, 0.45f, -0.18f), new Vector3(0.52f, 0.60f, 0.10f), Quaternion.Euler(-8f, 0f, 0f), panel);
            Box(_root, "Headrest", new Vector3(0f, 0.83f, -0.26f), new Vector3(0.30f, 0.20f, 0.09f), Quaternion.Euler(-8f, 0f, 0f), trim);
            // the rest of the footwell around the seat (without this the cockpit is a
            // floating panel+seat arrangement in empty space)
            Box(_root, "Cockpit floor", new Vector3(0f, 0.02f, 0.45f), new Vector3(1.1f, 0.06f, 2.0f), Quaternion.identity, frame);
            Box(_root, "Rear bulkhead", new Vector3(0f, 0.52f, -0.5f), new Vector3(1.14f, 0.92f, 0.08f), Quaternion.identity, frame);
            Box(_root, "Deck left", new Vector3(-0.5f, 0.5f, -0.3f), new Vector3(0.22f, 0.1f, 0.55f), Quaternion.identity, frame);
            Box(_root, "Deck right", new Vector3(0.5f, 0.5f, -0.3f), new Vector3(0.22f, 0.1f, 0.55f), Quaternion.identity, frame);
        }

        private void BuildGunsight(Material trim)
        {
            // gunsight post with a little reflector ring out at the usual reach
            Beam(_root, "Sight post", new Vector3(0f, 0.58f, 1.0f), new Vector3(0f, 0.7f, 1.14f), 0.02f, 0.02f, trim);
            // The reflector is a square frame 0.17 m across, centred at the post's top end (height
            // 0.7, z 1.14).
            float sz = 1.14f, cy = 0.7f, w = 0.085f;
            Beam(_root, "Sight top", new Vector3(-w, cy + w, sz), new Vector3(w, cy + w, sz), 0.01f, 0.01f, trim);
            Beam(_root, "Sight bottom", new Vector3(-w, cy - w, sz), new Vector3(w, cy - w, sz), 0.01f, 0.01f, trim);
            Beam(_root, "Sight left", new Vector3(-w, cy - w, sz), new Vector3(-w, cy + w, sz), 0.01f, 0.01f, trim);
            Beam(_root, "Sight right", new Vector3(w, cy - w, sz), new Vector3(w, cy + w, sz), 0.01f, 0.01f, trim);
        }

        private void BuildNose(Material skin, Material frame, float noseReach)
        {
            // Engine cowling from the windshield out to the measured nose, and the
            // wing roots either side.
            float end = noseReach + RigEyeRef.z;
            // Adding the reference eye z turns noseReach, a distance from the eye, into authored
            // z; the fallback 1.65 gives 1.95, so from a start of 1.0 the cowling is 0.95 m long.
            float start = 1.0f;
            float len = Mathf.Max(0.4f, end - start);
            // Scale y is half the length because Unity's primitive cylinder is 2 units tall;
            // rotating 90° about X lays it along z. The length is at least 0.4 m.
            Cyl(_root, "Cowling", new Vector3(0f, 0.2f, start + len * 0.5f), new Vector3(0.55f, len * 0.5f, 0.55f), Quaternion.Euler(90f, 0f, 0f), skin);
            Cyl(_root, "Cowling lip", new Vector3(0f, 0.2f, start), new Vector3(0.6f, 0.06f, 0.6f), Quaternion.Euler(90f, 0f, 0f), frame);
            Box(_root, "Wing root left", new Vector3(-0.82f, 0.13f, 1.42f), new Vector3(1.3f, 0.075f, 0.88f), Quaternion.Euler(0f, 0f, 3f), skin);
            Box(_root, "Wing root right", new Vector3(0.82f, 0.13f, 1.42f), new Vector3(1.3f, 0.075f, 0.88f), Quaternion.Euler(0f, 0f, -3f), skin);
        }

        // ------------------------------------------------------------------ focus

        public void SetCockpitVisible(bool on)
        {
            // Without this check, turning on twice would record renderers that are already
            // disabled as the state to restore.
            if (on == _visible) return;
            _visible = on;
            if (_root != null) _root.gameObject.SetActive(on);
            // Without an aircraft only the interior is toggled.
            if (_ac == null) return;
            if (on)
            {
                // the airframe renderers belong to this aircraft and are not ours
                var renderers = _ac.transform.GetComponentsInChildren<Renderer>(true);
                var hidden = new List<Renderer>(renderers.Length);
                var saved = new List<bool>(renderers.Length);
                foreach (var r in renderers)
                {
                    // Skips the rig's own renderers under this transform, and renderers already
                    // destroyed.
                    if (r == null || r.transform.IsChildOf(transform)) continue;
                    // saved and hidden grow together, so their indices stay aligned.
                    saved.Add(r.enabled);
                    hidden.Add(r);
                    r.enabled = false;
                }
                _hidden = hidden.ToArray();
                _savedRendererEnabled = saved.ToArray();
                Debug.Log(string.Format("[CockpitRig] cockpit ON: {0} exterior renderers hidden", _hidden.Length));
            }
            else if (_hidden != null)
            {
                // Each renderer gets back its own earlier flag, and renderers destroyed in the
                // meantime are skipped.
                for (int i = 0; i < _hidden.Length; i++)
                    if (_hidden[i] != null) _hidden[i].enabled = _savedRendererEnabled[i];
                Debug.Log(string.Format("[CockpitRig] cockpit OFF: {0} exterior renderers restored", _hidden.Length));
                _hidden = null;
                _savedRendererEnabled = null;
            }
        }

        // ------------------------------------------------------------------ live

        private void LateUpdate()
        {
            // LateUpdate runs after Update, so the gauges show this frame's state; nothing runs in
            // exterior view.
            if (!_visible || _ac == null) return;
            if (!_ac.alive) { SetCockpitVisible(false); return; }   // exterior camera takes over the wreck
            Animate();
        }

        private void Animate()
        {
            float kmh = _ac.SpeedKmh;
            // Altitude is world y, clamped at 0.
            float altM = Mathf.Max(0f, _ac.transform.position.y);
            // throttle -> rpm and lever
            float thr = (_ac.pilot is PlayerPilot p) ? p.Throttle : _ac.core.throttle;
            // Clamped throttle 0 to 1 maps to 750 to 2800 rpm, so full throttle puts the
            // tachometer at its 2800 maximum.
            float rpm = 750f + 2050f * Mathf.Clamp01(thr);

            SetNeedle(0, kmh, 0f, 700f);                 // IAS
            SetNeedle(1, altM, 0f, 6000f);               // altimeter
            SetNeedle(2, rpm, 0f, 2800f);                // tach
            SetNeedle(3, thr, 0f, 1f);                   // throttle
            SetNeedle(4, _ac.OilTempC, 20f, 160f);       // oil
            SetNeedle(5, _ac.EngineTempC, 20f, 160f);    // coolant/head

            SetLamp(0, kmh < 120f);                              // low airspeed
            SetLamp(1, kmh > 620f);                              // overspeed
            // Positive when oil is above 100 °C or the engine is above 105 °C: oil 98 and engine
            // 107 give max(-2, 2) = 2, so the lamp lights.
            float heat = Mathf.Max(_ac.OilTempC - 100f, _ac.EngineTempC - 105f);
            SetLamp(2, heat > 0f);                               // engine 100/105 C
            SetLamp(3, _ac.BoostHeat > 0.01f);                   // boost
            // damageSystem is checked for null before its damage total is read.
            SetLamp(4, _ac.LeakAlarm || (_ac.damageSystem != null && _ac.damageSystem.TotalDamage01 > 0.2f)); // fuel/failure
        }

        private void SetNeedle(int i, float value, float min, float max)
        {
            // Indices outside the built needles are ignored, so calls before Build or for missing
            // gauges do nothing.
            if (i < 0 || i >= _needles.Length) return;
            _needles[i].localRotation = Quaternion.Euler(0f, 0f, NeedleAngle(value, min, max));
        }

        /// <summary>
        /// Maps value linearly into a sweep centred on zero: min gives -135° and max +135° with the
        /// default sweep, and values outside the range clamp to the ends. 350 km/h on 0 to 700
        /// gives 0°, and 750 rpm on 0 to 2800 gives t ≈ 0.268, about -62.7°. An empty or inverted
        /// range returns the minimum end.
        /// </summary>
        public static float NeedleAngle(float value, float min, float max, float sweep = 270f)
        {
            if (max <= min) return -sweep * 0.5f;
            float t = Mathf.Clamp01((value - min) / (max - min));
            return -sweep * 0.5f + t * sweep;
        }

        /// <summary>
        /// Full-brightness colour per lamp, index-aligned with _lamps and set in BuildPanel.
        /// </summary>
        private Color[] _lampBase;
        private void SetLamp(int i, bool on)
        {
            if (i < 0 || i >= _lamps.Length) return;
            var c = _lampBase[i];
            // An unlit lamp shows 12% of its colour with alpha 1: red (1, 0.18, 0.14) becomes
            // (0.12, 0.0216, 0.0168).
            _lamps[i].color = on ? c : new Color(c.r * 0.12f, c.g * 0.12f, c.b * 0.12f, 1f);
        }

        // ------------------------------------------------------------ primitives

        private Material Mat(Color c, bool emissive = false)
        {
            // Falls back to Unlit/Color when Standard is not found; each material is tracked for
            // OnDestroy.
            var shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            var m = new Material(shader) { color = c };
            _materials.Add(m);
            return m;
        }

        private GameObject Primitive(PrimitiveType type, Transform parent, string name,
            Vector3 pos, Vector3 scale, Quaternion rot, Material mat)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.transform.localScale = scale;
            var r = go.GetComponent<Renderer>();
            if (r != null) r.sharedMaterial = mat;
            // DestroyImmediate removes the collider at once, where Destroy would leave it until
            // the end of the frame.
            var c = go.GetComponent<Collider>();
            if (c != null) DestroyImmediate(c);   // interior must never shoot or be shot
            return go;
        }

        private GameObject Box(Transform parent, string name, Vector3 pos, Vector3 scale, Quaternion rot, Material mat)
        {
            return Primitive(PrimitiveType.Cube, parent, name, pos, scale, rot, mat);
        }

        private GameObject Cyl(Transform parent, string name, Vector3 pos, Vector3 scale, Quaternion rot, Material mat)
        {
            return Primitive(PrimitiveType.Cylinder, parent, name, pos, scale, rot, mat);
        }

        private GameObject Sphere(Transform parent, string name, Vector3 pos, Vector3 scale, Material mat)
        {
            return Primitive(PrimitiveType.Sphere, parent, name, pos, scale, Quaternion.identity, mat);
        }

        // A square-section bar running from `a` to `b` (parent space), oriented once.
        private GameObject Beam(Transform parent, string name, Vector3 a, Vector3 b, float width, float depth, Material mat)
        {
            var d = b - a;
            float len = d.magnitude;
            // The floor keeps a zero-length span from dividing by zero.
            if (len < 1e-4f) len = 1e-4f;
            var rot = Quaternion.FromToRotation(Vector3.up, d / len);
            // A unit cube stretched along its Y axis to the span length, turned so Y points from a
            // to b and centred at the midpoint.
            return Box(parent, name, (a + b) * 0.5f, new Vector3(width, len, depth), rot, mat);
        }

        private void OnDestroy()
        {
            for (int i = 0; i < _materials.Count; i++)
            {
                if (_materials[i] == null) continue;
                // Destroy is used in play mode and DestroyImmediate in edit mode, where Destroy is
                // not allowed.
                if (Application.isPlaying) Destroy(_materials[i]);
                else DestroyImmediate(_materials[i]);
            }
            // The glass mesh is made in code rather than loaded, so it is released the same way
            // just below.
            _materials.Clear();
            // Nor is the canopy mesh built in code.
            if (GlassMesh != null) { if (Application.isPlaying) Destroy(GlassMesh); else DestroyImmediate(GlassMesh); }
        }
    }
}
