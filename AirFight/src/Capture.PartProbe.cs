/*
 * Runs a scripted self-test of the part damage model on probe aircraft, logging a pass or fail per
 * check through PtAssert. ProbeParts is a step machine driven by _ptStep and by _ptT, which
 * collects unscaled time. It is called repeatedly, and each step waits on _ptT before it acts. The
 * geometry helpers measure what a jet still draws under its "Visual" child. Triangle counts taken
 * before and after damage show whether a removed part's skin really came off. DumpZones and the
 * schematic dumps write extra diagnostics only when their flags are set.
 */
using UnityEngine;

namespace AirFight
{
    public partial class Capture : MonoBehaviour
    {
        private float _probeConvT = -1f;
        private float _probeLockT = -1f;
        private float _probeRecentreT = -1f;
        private float _aiMinAlt = 99999f, _aiSlowest = 9999f;
        private float _aiNextLog = 5f;
        private readonly System.Collections.Generic.HashSet<Aircraft> _aiSeen
            = new System.Collections.Generic.HashSet<Aircraft>();

        /// <summary>
        /// Counts the enabled meshes whose bounding box, carried into the aircraft's own frame,
        /// spans a diagonal of at least 3 units. Small fittings fall below that size and are not
        /// counted.
        /// </summary>
        private static int OuterShells(Aircraft ac)
        {
            var visual = ac.transform.Find("Visual");
            if (visual == null) return 0;
            int n = 0;
            foreach (var mr in visual.GetComponentsInChildren<MeshRenderer>())
            {
                if (!mr.enabled) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                // Maps the mesh's local space into the aircraft's local space, so sizes do not
                // change with the jet's position or attitude in the world.
                var l2r = ac.transform.worldToLocalMatrix * mr.transform.localToWorldMatrix;
                var b = mf.sharedMesh.bounds;
                Vector3 mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), mx = -mn;
                // The three low bits of i pick min or max on x, y and z, which visits all eight
                // box corners. For example, i = 5 (binary 101) gives max x, min y and max z.
                for (int i = 0; i < 8; i++)
                {
                    var p = l2r.MultiplyPoint3x4(new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z));
                    mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p);
                }
                // The test uses the diagonal of the axis-aligned box around the moved corners, not
                // the mesh's own bounds. A rotated part is measured as it sits on the airframe.
                if ((mx - mn).magnitude >= 3.0f) n++;
            }
            return n;
        }

        private static int ShellsUnder(Aircraft ac)
        {
            // counts every enabled mesh
            var visual = ac.transform.Find("Visual");
            if (visual == null) return 0;
            int n = 0;
            foreach (var mr in visual.GetComponentsInChildren<MeshRenderer>())
                if (mr.enabled && mr.GetComponent<MeshFilter>() != null) n++;
            return n;
        }

        /// How much geometry the jet is still drawing. Unlike a mesh count this falls when a
        /// removed part's skin comes off.
        private static int TrianglesUnder(Aircraft ac)
        {
            var visual = ac.transform.Find("Visual");
            if (visual == null) return 0;
            int n = 0;
            foreach (var mr in visual.GetComponentsInChildren<MeshRenderer>())
            {
                if (!mr.enabled) continue;
                var mf = mr.GetComponent<MeshFilter>();
                // Each triangle uses three entries in the index array, so the length is divided by
                // 3.
                if (mf != null && mf.sharedMesh != null) n += mf.sharedMesh.triangles.Length / 3;
            }
            return n;
        }

        /// <summary>Prints every zone's placement on that aircraft.</summary>
        private static void DumpZones(Aircraft ac)
        {
            // ZoneDump is a static switch. When it is off, nothing is scanned.
            if (!ZoneDump) return;
            var lo = new System.Collections.Generic.Dictionary<string, Vector3>();
            var hi = new System.Collections.Generic.Dictionary<string, Vector3>();
            var tris = new System.Collections.Generic.Dictionary<string, int>();
            var visual = ac.transform.Find("Visual");
            if (visual == null) return;
            foreach (var mr in visual.GetComponentsInChildren<MeshRenderer>())
            {
                if (!mr.enabled) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var mesh = mf.sharedMesh;
                // Vertex and index arrays can only be read from meshes marked readable, so other
                // meshes are left out of the dump.
                if (!mesh.isReadable) continue;
                var v = mesh.vertices; var t = mesh.triangles;
                var l2r = ac.transform.worldToLocalMatrix * mr.transform.localToWorldMatrix;
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    // Each triangle is placed by its centroid, the average of its three vertices,
                    // in aircraft-local space. That point is then given to Aircraft.ZoneOf to
                    // classify it.
                    var c = l2r.MultiplyPoint3x4((v[t[i]] + v[t[i + 1]] + v[t[i + 2]]) / 3f);
                    string z = Aircraft.ZoneOf(c);
                    // The first triangle in a zone seeds both its low and high corners, so the
                    // min/max that follows starts from a real point and not from zero.
                    if (!lo.ContainsKey(z)) { lo[z] = c; hi[z] = c; tris[z] = 0; }
                    lo[z] = Vector3.Min(lo[z], c); hi[z] = Vector3.Max(hi[z], c);
                    tris[z]++;
                }
            }
            // Prints one line per zone, with its triangle count and the x, y and z ranges its
            // centroids cover.
            foreach (var kv in tris)
                Debug.Log($"[ZoneDump] {kv.Key,-7} tris {kv.Value,6}  " +
                          $"x {lo[kv.Key].x:0.00}..{hi[kv.Key].x:0.00}  y {lo[kv.Key].y:0.00}..{hi[kv.Key].y:0.00}  z {lo[kv.Key].z:0.00}..{hi[kv.Key].z:0.00}");
        }

        /// <summary>
        /// Steps 0 to 3 run the checks. Step 4 has no case, so once the probe finishes, later calls
        /// only advance _ptT.
        /// </summary>
        private void ProbeParts(GameManager gm)
        {
            if (gm == null) return;
            _ptT += Time.unscaledDeltaTime;
            switch (_ptStep)
            {
                case 0:
                    // If no match is running, the first call starts one and returns; the next call
                    // goes on from here. Raising both ticket counts keeps the match from ending
                    // during the probe. Disabling the GameManager with no player leaves the probe
                    // aircraft alone.
                    if (gm.state != MatchState.Playing) { gm.StartMatch(); return; }
                    gm.tickets[0] = 999999; gm.tickets[1] = 999999;
                    if (gm.player != null) Object.Destroy(gm.player.gameObject);
                    gm.player = null; gm.enabled = false;
                    Time.timeScale = 1f;
                    _ptA = SpawnProbeAircraft(gm.p40Prefab, "PT_ladder", new Vector3(0, 1500, 0), Quaternion.LookRotation(Vector3.forward), 150f, 0);
                    _ptStep = 1; _ptT = 0f;
                    break;
                case 1:
                {
                    // Gives the freshly spawned aircraft 0.4 s of unscaled time before the first
                    // hit.
                    if (_ptT < 0.4f) break;
                    // Four AP hits on the fin with the step chance forced to 1: one state per hit.
                    _ptStepChance = AircraftPart.StepChance;
                    AircraftPart.StepChance = 1f;
                    var ds = _ptA.damageSystem;
                    var tail = ds.GetPart(PartType.TailV);
                    _ptTriA0 = TrianglesUnder(_ptA);
                    var ap = AmmoConfig.Load(AmmoType.AP);
                    // The hit point is set in the aircraft's own frame, 0.4 up and 3.4 back, then
                    // moved into world space for ResolveHit.
                    var hitAt = _ptA.transform.TransformPoint(new Vector3(0f, 0.4f, -3.4f));
                    var expect = new[] { PartState.LightDamage, PartState.HeavyDamage, PartState.CriticalDamage, PartState.Destroyed };
                    var label = new[] { "1 hit = YELLOW", "2 hits = ORANGE", "3 hits = RED", "4 hits = BLACK (destroyed)" };
                    for (int i = 0; i < 4; i++)
                    {
                        // Each AP hit should move the fin exactly one state down the ladder, from
                        // LightDamage to Destroyed. The check after each hit names the hit count
                        // it expected.
                        ds.ResolveHit(hitAt, Vector3.up, Vector3.down, ap, 1, null);
                        PtAssert(label[i],
                            tail.state == expect[i],
                            $"state {tail.state} (ratio {tail.Ratio:0.00}, hits {tail.hits})");
                    }
                    _ptTriA1 = TrianglesUnder(_ptA);
                    PtAssert("destroyed module's skin leaves the airframe",
                        _ptTriA1 < _ptTriA0 && tail.visualGone,
                        $"{_ptTriA0} -> {_ptTriA1} triangles, " +
                        $"visualGone {tail.visualGone}, shells {ShellsUnder(_ptA)}");
                    PtAssert("the torn-off piece becomes debris",
                        Object.FindObjectsOfType<Debris>().Length > 0,
                        $"{Object.FindObjectsOfType<Debris>().Length} debris object(s) alive");

                    _ptC = SpawnProbeAircraft(gm.p40Prefab, "PT_wing", new Vector3(0, 1600, 400), Quaternion.LookRotation(Vector3.forward), 150f, 0);
                    DumpZones(_ptC);
                    var dsc = _ptC.damageSystem;
                    var tipR = dsc.GetPart(PartType.WingTipR);
                    _ptTriC0 = TrianglesUnder(_ptC);
                    // A local point 4.6 out along the right wing; four hits there are expected to
                    // destroy the right wing tip.
                    var wingHit = _ptC.transform.TransformPoint(new Vector3(4.6f, 0f, 1.5f));
                    for (int i = 0; i < 4; i++)
                        dsc.ResolveHit(wingHit, Vector3.up, Vector3.down, ap, 1, null);
                    _ptTriC1 = TrianglesUnder(_ptC);
                    PtAssert("a wing tip that goes black falls off",
                        tipR.separated && _ptTriC1 < _ptTriC0, $"{tipR.state}, {_ptTriC0} -> {_ptTriC1} triangles");
                    // The right wing's lift multiplier must stay strictly between 0.45 and 0.72,
                    // and the wing root must still be attached. Losing the tip should cost part of
                    // the wing's lift, not all of it.
                    PtAssert("...and takes only its share of the lift",
                        dsc.GetFlightModifiers().rightWingLiftMul < 0.72f && dsc.GetFlightModifiers().rightWingLiftMul > 0.45f &&
                        !dsc.GetPart(PartType.WingRootR).separated,
                        $"lift {dsc.GetFlightModifiers().rightWingLiftMul:0.00}, " +
                        $"root attached {!dsc.GetPart(PartType.WingRootR).separated}");

                    // A control surface that goes black tears off on its own.
                    var pf = SpawnProbeAircraft(gm.p40Prefab, "PT_flap", new Vector3(0, 1780, 620), Quaternion.LookRotation(Vector3.forward), 150f, 0);
                    var dsf = pf.damageSystem;
                    int triF0 = TrianglesUnder(pf);
                    var flapR = dsf.GetPart(PartType.FlapR);
                    // One point beyond the part's integrity is enough to destroy it. The single
                    // 0.05 s Tick then lets the damage system act on that state.
                    flapR.ApplyDamage(flapR.def.integrity + 1f);
                    dsf.Tick(0.05f);
                    int triF1 = TrianglesUnder(pf);
                    PtAssert("the flap tears away its own geometry",
                        flapR.separated && triF1 < triF0, $"{triF0} -> {triF1} triangles");
                    PtAssert("...without taking the rest of the wing",
                        !dsf.GetPart(PartType.WingRootR).separated && !dsf.GetPart(PartType.WingTipR).separated,
                        $"root {dsf.GetPart(PartType.WingRootR).state}, tip {dsf.GetPart(PartType.WingTipR).state}");
                    Object.Destroy(pf.gameObject);

                    // A burnt-out inboard bay catches fire and stays on until the fire has
                    // taken the rest of the wing.
                    var pr = SpawnProbeAircraft(gm.p40Prefab, "PT_root", new Vector3(0, 1820, 640), Quaternion.LookRotation(Vector3.forward), 150f, 0);
                    var dsr = pr.damageSystem;
                    int triR = TrianglesUnder(pr);
                    var root = dsr.GetPart(PartType.WingRootL);
                    root.ApplyDamage(root.def.integrity + 1f);
                    dsr.Tick(0.05f);
                    PtAssert("a burnt-out inboard bay lights off where it stands",
                        root.onFire && !root.separated, $"{root.state}, fire {root.onFire}, separated {root.separated}");
                    // Let the fire take the strip to the wingtip, which is what ends the wing.
                    for (int i = 0; i < 400; i++) dsr.Tick(0.05f);
                    int triFinal = TrianglesUnder(pr);
                    PtAssert("the fire takes the whole wing, then the bay lets go",
                        root.separated && dsr.GetPart(PartType.WingTipL).separated && dsr.GetPart(PartType.FlapL).separated && triFinal < triR,
                        $"{triR} -> {triFinal} triangles, tip {dsr.GetPart(PartType.WingTipL).state}, " +
                        $"flap {dsr.GetPart(PartType.FlapL).state}");
                    // The flap and root probe aircraft are destroyed as soon as their checks
                    // finish, so they do not remain in the scene.
                    Object.Destroy(pr.gameObject);

                    // The HUD schematic has to paint the airframe.
                    var intact = Hud.Rasterise(ds);
                    int painted = 0;
                    // A cell counts as painted when its alpha is above 40. The same threshold is
                    // used by the AlphaAt checks below.
                    foreach (var c in intact) if (c.a > 40) painted++;
                    float schemaFrac = (float)painted / intact.Length;
                    float nose = AlphaAt(intact, 0f, 4.4f);
                    float wingR = AlphaAt(intact, 5.1f, 1.62f), wingL = AlphaAt(intact, -5.1f, 1.62f);
                    float corner = AlphaAt(intact, -5.4f, -4.2f);
                    PtAssert("schematic paints an airframe over the frame",
                        schemaFrac > 0.16f && schemaFrac < 0.60f, $"{schemaFrac * 100f:0.0}% of 384x300 painted");
                    PtAssert("schematic: nose and both wingtips are there, corners are not",
                        nose > 40 && wingR > 40 && wingL > 40 && corner < 40,
                        $"nose {nose:0} R {wingR:0} L {wingL:0} corner {corner:0}");
                    // The wing samples sit at mirrored x positions, ±5.1. Their alphas must agree
                    // within 6, so the drawing stays symmetric.
                    PtAssert("schematic: the two wings match",
                        Mathf.Abs(wingR - wingL) < 6, $"R {wingR:0} L {wingL:0}");
                    if (SchemaDump) DumpSchema(intact, "Logs/schema_intact.png");

                    // And a piece the player can no longer see has to leave the drawing too,
                    // or a lost wing still reads as a wing.
                    var gone = Hud.Rasterise(dsc);
                    float wingGone = AlphaAt(gone, 5.1f, 1.62f);
                    float wingKept = AlphaAt(gone, -5.1f, 1.62f);
                    PtAssert("schematic: a lost wing leaves a hole, the other stays",
                        wingGone < 40 && wingKept > 40, $"R {wingGone:0} L {wingKept:0}");
                    if (SchemaDump) DumpSchema(gone, "Logs/schema_winggone.png");
                    if (SchemaDump)
                    {
                        // And one deep in trouble
                        var pq = SpawnProbeAircraft(gm.p40Prefab, "PT_schema2", new Vector3(0, 1700, 800), Quaternion.LookRotation(Vector3.forward), 150f, 0);
                        var dq = pq.damageSystem;
                        int k = 0;
                        // k % 4 spreads the damage over 25%, 45%, 65% and 85% of each part's
                        // integrity in turn, so the dumped picture shows several damage levels at
                        // once.
                        foreach (var p2 in dq.parts) { p2.ApplyDamage(p2.def.integrity * (0.25f + 0.2f * (k % 4))); p2.RegisterHit(); k++; }
                        DumpSchema(Hud.Rasterise(dq), "Logs/schema_damaged.png");
                        Object.Destroy(pq.gameObject);
                    }
                    // An engine that goes black stops the propeller outright
                    _ptB = SpawnProbeAircraft(gm.p40Prefab, "PT_engine", new Vector3(0, 1500, 0), Quaternion.LookRotation(Vector3.forward), 150f, 0);
                    var eng = _ptB.damageSystem.GetPart(PartType.Engine);
                    // Destroys the engine with no hit and then leaves the aircraft flying. Steps 2
                    // and 3 check the result in real time.
                    eng.ApplyDamage(eng.def.integrity + 1f);
                    // Puts back the step chance saved before the fin hits. The -1 marks that
                    // nothing is waiting to be restored.
                    if (_ptStepChance >= 0f) { AircraftPart.StepChance = _ptStepChance; _ptStepChance = -1f; }
                    _ptStep = 2; _ptT = 0f;
                    break;
                }
                case 2:
                    // Waits 2.6 s so the propeller has time to spin down.
                    if (_ptT < 2.6f) break;
                    PtAssert("destroyed engine stops the propeller",
                        _ptB.EngineRpm01 < 0.02f, $"rpm {_ptB.EngineRpm01:0.000} (was 0.35 at launch)");
                    PtAssert("destroyed engine makes no thrust",
                        _ptB.damageSystem.GetFlightModifiers().thrustMul <= 0.001f, $"thrustMul {_ptB.damageSystem.GetFlightModifiers().thrustMul:0.000}");
                    // Records the propeller's spin angle, which step 3 compares after another 0.5
                    // s.
                    _ptPropA0 = _ptB.prop != null ? _ptB.prop.localEulerAngles.z : 0f;
                    _ptStep = 3; _ptT = 0f;
                    break;
                case 3:
                {
                    if (_ptT < 0.5f) break;
                    _ptPropA1 = _ptB.prop != null ? _ptB.prop.localEulerAngles.z : 0f;
                    // DeltaAngle takes the shortest signed difference, so a wrap from 359° to 1°
                    // counts as 2°, not 358°.
                    float d = Mathf.Abs(Mathf.DeltaAngle(_ptPropA0, _ptPropA1));
                    PtAssert("the disc is physically still", d < 0.5f, $"{d:0.00} deg over 0.5 s");
                    Debug.Log($"[PartProbe] RESULT: {_ptFails} failed assertion(s)");
                    // Moving to step 4 stops further checks. FinishProbe runs 0.4 s later.
                    _ptStep = 4; Invoke(nameof(FinishProbe), 0.4f);
                    break;
                }
            }
        }

        private float _bpWaterSpeed = -1f, _bpMinAlt = 99999f;

        private int _gpLogStep = -1;
        private float _rbMinAgl = 9999f, _rbTraceT = -1f, _rbLiftT = -1f;

        public static readonly int[] MissBins = new int[6];
        public static float MissMin = 999f;
        /// <summary>
        /// Holds the step chance saved in ProbeParts step 1. The value -1 means nothing is saved.
        /// </summary>
        private float _ptStepChance = -1f;
    }
}
