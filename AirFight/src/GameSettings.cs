using UnityEngine;

namespace AirFight
{
    // Player settings persisted between sessions with PlayerPrefs: mouse sensitivity,
    // mouse recentring, the ammunition belt, the spawn mode and the screen mode.
    public static class GameSettings
    {
        /// <summary>
        /// These limits also bound ResponseScale, because InverseLerp clamps. The default 1.8 sits
        /// 1.4/3.6 ≈ 0.39 of the way along, which gives a scale of about 0.965.
        /// </summary>
        public const float SensMin = 0.4f, SensMax = 4f;
        public const float RateMin = 0f, RateMax = 15f;
        public const float DelayMin = 0.2f, DelayMax = 6f;

        public static float mouseSensitivity = 1.8f;
        public static bool autoRecentre = true;          // centring is on by default
        public static float recentreRate = 3.5f;
        public static float recentreDelay = 2.5f;
        public static BeltType belt = BeltType.Universal;          // the ammunition loaded
        public static SpawnMode spawnMode = SpawnMode.Airfield; // what every flight starts with
        public static ScreenMode screenMode = ScreenMode.Borderless; // fullscreen windowed by default
        public static bool screenModeChosen;                    // a valid stored mode was found on load
        public static int lastWidth, lastHeight;
        public static FullScreenMode lastFullScreenMode;

        // the screen modes in cycling order
        static readonly ScreenMode[] AllModes = { ScreenMode.Windowed, ScreenMode.Borderless, ScreenMode.Exclusive };

        // how much steering authority this sensitivity implies, from 0.72 at the lowest
        // setting to 1.35 at the highest.
        public static float ResponseScale =>
            Mathf.Lerp(0.72f, 1.35f, Mathf.InverseLerp(SensMin, SensMax, mouseSensitivity));

        /// <summary>
        /// These keys name the stored prefs. Renaming one loses its saved value on the next Load.
        /// </summary>
        const string K_SENS = "af.sens";
        const string K_AUTO = "af.recentre";
        const string K_RATE = "af.rate";
        const string K_DELAY = "af.delay";
        const string K_SCREEN = "af.screen";
        const string K_BELT = "af.belt";
        const string K_SPAWN = "af.spawn";

        public static void Load()
        {
            // The in-memory values are the fallbacks, so a missing key keeps whatever the field
            // already holds.
            mouseSensitivity = PlayerPrefs.GetFloat(K_SENS, mouseSensitivity);
            autoRecentre = PlayerPrefs.GetInt(K_AUTO, autoRecentre ? 1 : 0) != 0;
            recentreRate = PlayerPrefs.GetFloat(K_RATE, recentreRate);
            recentreDelay = PlayerPrefs.GetFloat(K_DELAY, recentreDelay);
            int b = PlayerPrefs.GetInt(K_BELT, (int)belt);
            // A stored value outside 0..2 falls back to 0, which keeps the belt within the three
            // values the belt dial cycles through.
            belt = (BeltType)(b >= 0 && b <= 2 ? b : 0);
            // Any stored spawn value other than 1 reads as 0.
            spawnMode = (SpawnMode)(PlayerPrefs.GetInt(K_SPAWN, (int)spawnMode) == 1 ? 1 : 0);
            // without a valid stored mode the game keeps the mode the platform started in
            int sm = PlayerPrefs.GetInt(K_SCREEN, -1);
            // Only 0 up to Exclusive's value counts as a stored pick, so Exclusive has to stay the
            // highest ScreenMode. The -1 fallback means nothing was stored.
            screenModeChosen = sm >= 0 && sm <= (int)ScreenMode.Exclusive;
            screenMode = screenModeChosen ? (ScreenMode)sm : DetectScreenMode();
            // A stored Exclusive read on the Linux player becomes Borderless, while
            // screenModeChosen stays true.
            if (screenMode == ScreenMode.Exclusive && !HasExclusive) screenMode = ScreenMode.Borderless;
            // Clamp runs last so that hand-edited or out-of-range prefs still land inside the
            // slider limits.
            Clamp();
        }

        public static void Save()
        {
            PlayerPrefs.SetFloat(K_SENS, mouseSensitivity);
            PlayerPrefs.SetInt(K_AUTO, autoRecentre ? 1 : 0);
            PlayerPrefs.SetFloat(K_RATE, recentreRate);
            PlayerPrefs.SetFloat(K_DELAY, recentreDelay);
            // The screen mode is written even when it was only detected, so after any Save the
            // next Load treats it as chosen.
            PlayerPrefs.SetInt(K_SCREEN, (int)screenMode);
            PlayerPrefs.SetInt(K_BELT, (int)belt);
            PlayerPrefs.SetInt(K_SPAWN, (int)spawnMode);
            PlayerPrefs.Save();
        }

        // the display text for a belt
        public static string BeltName(BeltType b)
        {
            switch (b)
            {
                case BeltType.Tracer: return "TRACER";
                case BeltType.Stealth: return "STEALTH";
                default: return "UNIVERSAL";
            }
        }

        public static string BeltBlurb(BeltType b)
        {
            switch (b)
            {
                case BeltType.Tracer: return "visible stream, -8% damage";
                case BeltType.Stealth: return "no stream, +10% damage";
                default: return "faint stream, full damage";
            }
        }

        // damage scale per belt (the trade), applied per round in the gun system
        public static float BeltDamageMul(BeltType b)
        {
            switch (b)
            {
                case BeltType.Tracer: return 0.92f;
                case BeltType.Stealth: return 1.10f;
                default: return 1f;
            }
        }

        // whether this belt shows tracers
        public static bool BeltTracer(BeltType b) => b != BeltType.Stealth;

        // a deeper red for the Tracer belt, the usual tracer colour otherwise
        public static Color BeltTracerColor(BeltType b)
        {
            return b == BeltType.Tracer ? new Color(1f, 0.1f, 0.07f, 1f) : new Color(1f, 0.24f, 0.12f, 1f);
        }

        // the next belt round the dial, wrapping both ways
        public static BeltType NextBelt(int dir) { return (BeltType)(((int)belt + (dir < 0 ? 2 : 1)) % 3); }

        public static string SpawnModeName(SpawnMode m) { return m == SpawnMode.Air ? "AIR START" : "AIRFIELD START"; }

        // only two positions, so the arrows flip rather than wander
        public static SpawnMode NextSpawnMode(int dir) { return spawnMode == SpawnMode.Air ? SpawnMode.Airfield : SpawnMode.Air; }

        public static void SetSpawnMode(SpawnMode m)
        {
            spawnMode = m;
            // This saves every setting, not just the spawn mode.
            Save();
        }

        // the screen mode the game is currently running in
        public static ScreenMode DetectScreenMode()
        {
            // Any other mode, including a maximized window, counts as Windowed.
            if (Screen.fullScreenMode == FullScreenMode.ExclusiveFullScreen) return ScreenMode.Exclusive;
            if (Screen.fullScreenMode == FullScreenMode.FullScreenWindow) return ScreenMode.Borderless;
            return ScreenMode.Windowed;
        }

        // exclusive fullscreen is not offered on the Linux player
        public static bool HasExclusive => Application.platform != RuntimePlatform.LinuxPlayer;

        public static ScreenMode NextScreenMode(int dir)
        {
            int n = AllModes.Length;
            int i = System.Array.IndexOf(AllModes, screenMode);
            // A mode missing from the list starts the walk from the first entry.
            if (i < 0) i = 0;
            for (int k = 0; k < n; k++)
            {
                // Adding n - 1 steps back one place without a negative modulo. Going back from
                // Windowed on Linux skips Exclusive and gives Borderless.
                i = (i + (dir < 0 ? n - 1 : 1)) % n;
                // Skipped modes still count toward the n steps, so the loop always ends.
                if (!HasExclusive && AllModes[i] == ScreenMode.Exclusive) continue;
                return AllModes[i];
            }
            return ScreenMode.Windowed;
        }

        // the Options pick: set, remember, apply
        public static void SetScreenMode(ScreenMode m)
        {
            // Exclusive is downgraded before it is saved, so an unavailable mode is never stored
            // from here.
            if (m == ScreenMode.Exclusive && !HasExclusive) m = ScreenMode.Borderless;
            screenMode = m;
            // This marks the pick as stored, matching what the next Load will find.
            screenModeChosen = true;
            Save();
            ApplyScreenMode();
        }

        // windowed: the display at ~78% (960x540 floor); fullscreen modes use the full display
        public static void ApplyScreenMode()
        {
            // Display.main first, Screen.currentResolution when it reports no usable size
            int w = Display.main.systemWidth, h = Display.main.systemHeight;
            // Usable means at least 640x480. Anything smaller tries the current resolution
            // instead.
            if (w < 640 || h < 480) { w = Screen.currentResolution.width; h = Screen.currentResolution.height; }
            // Returning here leaves lastWidth, lastHeight and lastFullScreenMode at their previous
            // values.
            if (w < 640 || h < 480) return; // no display to size against
            int rw, rh; FullScreenMode fm;
            switch (screenMode)
            {
                case ScreenMode.Windowed:
                    // For example, a 1920x1080 display gives 1498x842 (1497.6 and 842.4, rounded).
                    rw = Mathf.Clamp(Mathf.RoundToInt(w * 0.78f), 960, w);
                    rh = Mathf.Clamp(Mathf.RoundToInt(h * 0.78f), 540, h);
                    fm = FullScreenMode.Windowed;
                    break;
                case ScreenMode.Exclusive:
                    rw = w; rh = h;
                    // Where exclusive fullscreen is unavailable, Exclusive asks for a borderless
                    // window instead.
                    fm = HasExclusive ? FullScreenMode.ExclusiveFullScreen : FullScreenMode.FullScreenWindow;
                    break;
                default:
                    rw = w; rh = h;
                    fm = FullScreenMode.FullScreenWindow; // borderless fullscreen
                    break;
            }
            // remembered even when headless
            lastWidth = rw; lastHeight = rh; lastFullScreenMode = fm;
            // The last* values are already set, so headless runs still record the intended size
            // and mode.
            if (Application.isBatchMode) return; // headless: nothing to resize
            Screen.SetResolution(rw, rh, fm);
        }

        public static void Clamp()
        {
            mouseSensitivity = Mathf.Clamp(mouseSensitivity, SensMin, SensMax);
            recentreRate = Mathf.Clamp(recentreRate, RateMin, RateMax);
            recentreDelay = Mathf.Clamp(recentreDelay, DelayMin, DelayMax);
        }

        public static void Apply(PlayerPilot pp)
        {
            if (pp == null) return;
            // Clamped before copying, so the pilot never receives values outside the limits.
            Clamp();
            pp.mouseSensitivity = mouseSensitivity;
            pp.recentreRate = recentreRate;
            pp.recentreDelay = recentreDelay;
        }
    }

    // ============================================================
    // GEAR -- main gear and tail wheel legs that fold between deployed and stowed poses.
    // Each leg is its own child under a "Gear" anchor parented to the airframe; Rig.Pose
    // rotates every leg about its hinge's X axis by its fold angle scaled by how far it
    // is stowed (main legs 88 deg, tail leg -84 deg, signed by which end is the nose).
    // ============================================================
    public static class Gear
    {
        public const float TravelSeconds = 1.7f;

        // hinge heights above the belly line for the main legs and the tail leg
        private const float HingeAboveBelly = 0.95f;
        private const float TailHingeAboveBelly = 0.75f;

        private static Material _mat; // created once, shared by every leg

        // A built gear: one transform per leg and the angle each leg swings at full fold.
        public class Rig
        {
            public Transform root;
            public Transform[] legs; // MainL, MainR, Tail
            public float[] folds;    // degrees each leg swings at full fold

            public float travel = 1f; // 1 = deployed

            public void Pose(float t) // t = 0 stowed .. 1 deployed
            {
                // travel is stored even when there are no legs to pose.
                travel = Mathf.Clamp01(t);
                if (legs == null) return;
                float fold = 1f - travel;
                // Each leg's whole local rotation is replaced, and folds must be at least as long
                // as legs. A main leg with fold 88 at t = 0.25 sits at 66 degrees.
                for (int i = 0; i < legs.Length; i++)
                    if (legs[i] != null) legs[i].localRotation = Quaternion.Euler(folds[i] * fold, 0f, 0f);
            }
        }

        // Build a Rig under a "Gear" anchor parented to the airframe, sized from the bounds of
        // the meshes under its "Visual" child measured in the airframe's frame. The prop, when
        // given, tells which end of the fuselage is the nose.
        // Null when there's nothing to build on (no airframe, no Visual subtree, or a
        // mesh-less one), so every caller tolerates it.
        public static Rig Build(Transform airframe, Transform prop, float bellyY)
        {
            if (airframe == null) return null;
            var visual = airframe.Find("Visual");
            if (visual == null) return null;
            var vb = default(Bounds); bool any = false;
            foreach (var mf in visual.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null) continue;
                // This maps mesh space to airframe space, so the bounds ignore where the airframe
                // sits in the world.
                var local = airframe.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                var bb = mf.sharedMesh.bounds;
                // All eight corners of the mesh bounds are carried into the airframe frame,
                // because a rotated child's box is only enclosed once every corner is transformed.
                for (int i = 0; i < 8; i++)
                {
                    var c = new Vector3(
                        (i & 1) == 0 ? bb.min.x : bb.max.x,
                        (i & 2) == 0 ? bb.min.y : bb.max.y,
                        (i & 4) == 0 ? bb.min.z : bb.max.z);
                    var w = local.MultiplyPoint3x4(c);
                    // The first corner seeds the bounds. Starting from default(Bounds) would drag
                    // the airframe origin in.
                    if (!any) { vb = new Bounds(w, Vector3.zero); any = true; }
                    else vb.Encapsulate(w);
                }
            }
            if (!any) return null; // nothing to draw on (empty Visual)
            // noseZ is the middle of the fuselage's Z extent, not its tip. Every leg position is
            // measured from it.
            float noseZ = (vb.min.z + vb.max.z) * 0.5f;
            float noseSign = 1f;
            if (prop != null)
            {
                float propZ = airframe.InverseTransformPoint(prop.position).z;
                // A prop at or beyond the middle along +Z makes +Z the nose. With no prop, +Z is
                // assumed.
                noseSign = propZ >= noseZ ? 1f : -1f;
            }
            float span = vb.max.x - vb.min.x;
            float fuseLen = vb.max.z - vb.min.z;
            float centreLateral = (vb.min.x + vb.max.x) * 0.5f;

            var root = new GameObject("Gear").transform;
            root.SetParent(airframe, false);
            // Reset explicitly so the anchor's frame equals the airframe's, the frame the hinge
            // positions are given in.
            root.localPosition = Vector3.zero; root.localRotation = Quaternion.identity; root.localScale = Vector3.one;

            var rig = new Rig { root = root, legs = new Transform[3], folds = new float[3] };

            // main legs sit either side of the centre line, a tenth of the fuselage toward the
            // nose from its middle; the tail leg sits on the centre line 40% toward the tail
            float halfTrack = Mathf.Max(span * 0.16f, 0.55f);
            // For example, with span 10 and fuseLen 8 (noseSign 1), halfTrack is 1.6 (a span of 3
            // takes the 0.55 floor). The main legs sit 0.8 ahead of noseZ and the tail leg 3.2
            // behind it.
            float mainInboardZ = noseZ + noseSign * fuseLen * 0.1f;
            float tailInboardZ = noseZ - noseSign * fuseLen * 0.4f;
            // mainWheelR is also the wheel radius for both main legs. A span of 10 gives 0.26
            // here and a tail wheel radius of about 0.146.
            float mainWheelR = Mathf.Clamp(span * 0.026f, 0.16f, 0.34f);
            float tailWheelR = mainWheelR * 0.56f;

            rig.legs[0] = Leg(root, airframe, "Gear_MainL",
                new Vector3(centreLateral - halfTrack, bellyY + HingeAboveBelly, mainInboardZ), bellyY, mainWheelR, 0.16f, 88f * noseSign);
            // The fold angle flips with noseSign so the legs swing the same way relative to the
            // nose. The tail leg swings the opposite way.
            rig.folds[0] = 88f * noseSign;
            rig.legs[1] = Leg(root, airframe, "Gear_MainR",
                new Vector3(centreLateral + halfTrack, bellyY + HingeAboveBelly, mainInboardZ), bellyY, mainWheelR, 0.16f, 88f * noseSign);
            rig.folds[1] = 88f * noseSign;
            rig.legs[2] = Leg(root, airframe, "Gear_Tail",
                new Vector3(centreLateral, bellyY + TailHingeAboveBelly, tailInboardZ), bellyY, tailWheelR, 0.10f, -84f * noseSign);
            rig.folds[2] = -84f * noseSign;

            // Build leaves the gear deployed, with every leg at identity rotation.
            rig.Pose(1f);
            return rig;
        }

        private static Transform Leg(Transform parent, Transform airframe, string name,
            Vector3 hinge, float bellyY, float wheelR, float wheelWidth, float foldDeg)
        {
            var leg = new GameObject(name).transform;
            leg.SetParent(parent, false);
            leg.localPosition = hinge;
            leg.localRotation = Quaternion.identity;

            // The axle sits at -strut, so the wheel's lowest point lands on the belly line. A main
            // hinge 0.95 above the belly with radius 0.26 gives 0.69. The 0.12 floor keeps the
            // strut from vanishing when the wheel radius nears the hinge height.
            float strut = Mathf.Max(hinge.y - (bellyY + wheelR), 0.12f);
            var tyre = new Color(0.42f, 0.44f, 0.47f, 1f);
            var rubber = new Color(0.24f, 0.26f, 0.29f, 1f);
            var dark = new Color(0.055f, 0.055f, 0.06f, 1f);
            var pin = new Color(0.55f, 0.56f, 0.58f, 1f);

            var mb = new MeshBuf();
            // strut is the hinge-to-axle distance, so every part keys off the wheel's position
            mb.CylY(new Vector3(0f, -strut * 0.22f, 0f), wheelR * 0.34f, strut * 0.44f, rubber); // upper strut
            mb.CylY(new Vector3(0f, -strut * 0.7f, 0f), wheelR * 0.22f, strut * 0.62f, tyre);    // lower strut
            mb.Box(new Vector3(0f, -strut * 0.72f, wheelR * 0.26f), new Vector3(wheelR * 0.12f, strut * 0.34f, wheelR * 0.10f), rubber);
            // The axle is 1.7 times the wheel width so it shows through both wheel faces. The hub
            // cap is 1.06 times for the same reason.
            mb.CylX(new Vector3(0f, -strut, 0f), wheelR * 0.16f, wheelWidth * 1.7f, rubber, 14); // axle
            mb.CylX(new Vector3(0f, -strut, 0f), wheelR, wheelWidth, dark, 16);                  // wheel
            mb.CylX(new Vector3(0f, -strut, 0f), wheelR * 0.42f, wheelWidth * 1.06f, pin, 12);   // hub cap

            var vis = new GameObject(name + "_mesh");
            vis.transform.SetParent(leg, false);
            var mf = vis.AddComponent<MeshFilter>();
            mf.sharedMesh = mb.Build(name);
            var mr = vis.AddComponent<MeshRenderer>();
            mr.sharedMaterial = SharedMaterial(airframe);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            return leg;
        }

        private static Material SharedMaterial(Transform airframe)
        {
            // One material serves every leg of every aircraft and is built on first use.
            if (_mat != null) return _mat;
            var sh = Shader.Find("AirFight/Terrain");
            if (sh == null) sh = Shader.Find("Standard");
            if (sh != null)
            {
                _mat = new Material(sh) { name = "GearMat" };
                if (_mat.HasProperty("_Tint")) _mat.SetColor("_Tint", Color.white);
                return _mat;
            }
            // With neither shader found, the airframe's own material is borrowed and cached, so
            // every later leg shares it. _mat stays null if the airframe has no MeshRenderer.
            var src = airframe != null ? airframe.GetComponentInChildren<MeshRenderer>() : null;
            if (src != null) _mat = src.sharedMaterial;
            return _mat;
        }

        // Mesh scratch with vertex colours; assembled into one mesh per leg, since
        // the fold replaces leg.localRotation and everything under it moves with it.
        private class MeshBuf
        {
            readonly System.Collections.Generic.List<Vector3> _v = new System.Collections.Generic.List<Vector3>();
            readonly System.Collections.Generic.List<Vector3> _n = new System.Collections.Generic.List<Vector3>();
            readonly System.Collections.Generic.List<Color> _c = new System.Collections.Generic.List<Color>();
            readonly System.Collections.Generic.List<int> _t = new System.Collections.Generic.List<int>();

            public void Box(Vector3 centre, Vector3 size, Color col)
            {
                var h = size * 0.5f;
                var lb = centre + new Vector3(-h.x, -h.y, -h.z);
                var rb = centre + new Vector3(h.x, -h.y, -h.z);
                var rt = centre + new Vector3(h.x, h.y, -h.z);
                var lt = centre + new Vector3(-h.x, h.y, -h.z);
                var zf = centre + new Vector3(-h.x, -h.y, h.z);
                var z2 = centre + new Vector3(h.x, -h.y, h.z);
                var z3 = centre + new Vector3(h.x, h.y, h.z);
                var z4 = centre + new Vector3(-h.x, h.y, h.z);
                Quad(col, zf, z2, z3, z4, Vector3.forward);
                Quad(col, rb, lb, lt, rt, Vector3.back);
                Quad(col, lb, zf, z4, lt, Vector3.left);
                Quad(col, z2, rb, rt, z3, Vector3.right);
                Quad(col, lt, z4, z3, rt, Vector3.up);
                Quad(col, lb, rb, z2, zf, Vector3.down);
            }

            // prism along Y, for struts
            public void CylY(Vector3 c, float r, float h, Color col, int sides = 10)
            {
                float hh = h * 0.5f;
                for (int i = 0; i < sides; i++)
                {
                    float a0 = i * Mathf.PI * 2f / sides, a1 = (i + 1) * Mathf.PI * 2f / sides;
                    var d0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0));
                    var d1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
                    var a = c + d0 * r - Vector3.up * hh;
                    var b = c + d1 * r - Vector3.up * hh;
                    var a2 = c + d0 * r + Vector3.up * hh;
                    var b2 = c + d1 * r + Vector3.up * hh;
                    // Each side gets one flat normal halfway between its two edge directions, so
                    // the prism shades faceted.
                    Quad(col, a, b, b2, a2, (d0 + d1).normalized);
                    Tri(col, c + Vector3.up * hh, b2, a2, Vector3.up);
                    Tri(col, c - Vector3.up * hh, a, b, Vector3.down);
                }
            }

            // prism along X, for axles, wheels and hub caps
            public void CylX(Vector3 c, float r, float w, Color col, int sides = 14)
            {
                float hh = w * 0.5f;
                for (int i = 0; i < sides; i++)
                {
                    float a0 = i * Mathf.PI * 2f / sides, a1 = (i + 1) * Mathf.PI * 2f / sides;
                    var d0 = new Vector3(0f, Mathf.Cos(a0), Mathf.Sin(a0));
                    var d1 = new Vector3(0f, Mathf.Cos(a1), Mathf.Sin(a1));
                    var a = c + d0 * r - Vector3.right * hh;
                    var b = c + d1 * r - Vector3.right * hh;
                    var a2 = c + d0 * r + Vector3.right * hh;
                    var b2 = c + d1 * r + Vector3.right * hh;
                    Quad(col, a, b, b2, a2, (d0 + d1).normalized);
                    Tri(col, c + Vector3.right * hh, b2, a2, Vector3.right);
                    Tri(col, c - Vector3.right * hh, a, b, Vector3.left);
                }
            }

            public Mesh Build(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(_v);
                m.SetNormals(_n);
                m.SetColors(_c);
                m.SetTriangles(_t, 0);
                m.RecalculateBounds();
                return m;
            }

            void Tri(Color col, Vector3 a, Vector3 b, Vector3 c, Vector3 n)
            {
                int i = _v.Count;
                _v.Add(a); _v.Add(b); _v.Add(c);
                for (int k = 0; k < 3; k++) { _n.Add(n); _c.Add(col); }
                // Winding follows n. Corners that face away from n are emitted reversed, so
                // callers may list corners in either order.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), n) < 0f) { _t.Add(i); _t.Add(i + 2); _t.Add(i + 1); }
                else { _t.Add(i); _t.Add(i + 1); _t.Add(i + 2); }
            }

            void Quad(Color col, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n)
            {
                int i = _v.Count;
                _v.Add(a); _v.Add(b); _v.Add(c); _v.Add(d);
                for (int k = 0; k < 4; k++) { _n.Add(n); _c.Add(col); }
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), n) < 0f)
                { _t.Add(i); _t.Add(i + 2); _t.Add(i + 1); _t.Add(i); _t.Add(i + 3); _t.Add(i + 2); }
                else { _t.Add(i); _t.Add(i + 1); _t.Add(i + 2); _t.Add(i); _t.Add(i + 2); _t.Add(i + 3); }
            }
        }
    }
}
