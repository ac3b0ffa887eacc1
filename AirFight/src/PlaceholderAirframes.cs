// Placeholder art: this file stands for the missing aircraft prefabs and their models, which are
// not in the repository. Each airframe is plain boxes split into a fine grid, laid out in its own
// frame (+Z nose, +Y up, +X right) over DamageSystem's module boxes, so that the damage, break-up
// and gear code have readable geometry to measure and cut.
using System.Collections.Generic;
using UnityEngine;

namespace AirFight
{
    public static class PlaceholderAirframes
    {
        /// <summary>Largest side of the grid cells every box face is split into, in metres.</summary>
        const float Cell = 0.25f;

        struct Row
        {
            public string name;                 // also picks the AirframeSpecs / ModernSpecs entry
            public float thrust;                // N: props tuned to the book top speed; jets' real
            public float cd0, mass, wingArea;   // jets only (cd0 fits vmaxSeaKmh); props read AirframeSpecs
            public int engines;
            public float nose, tail, halfSpan, halfWidth, belly, top;
            public float wingY, wingAft, wingFore, tailSpan, fin, cockpit;
            public Vector3[] guns;              // a gun off the centre line has a mirror twin
        }

        // In GameManager's prefab order: P-40, Bf 109, MiG-21, Mirage III, F-4. The P-40 matches
        // AirframeDims.P40 and the module boxes; jet masses, wing areas and thrusts are the real
        // airframes'.
        static readonly Row[] Rows =
        {
            new Row { name = "P-40E Warhawk", thrust = 14300f, engines = 1,
                nose = 4.72f, tail = -4.06f, halfSpan = 5.66f, halfWidth = 0.5f, belly = -0.75f, top = 0.6f,
                wingY = -0.38f, wingAft = 0.35f, wingFore = 2.85f, tailSpan = 1.95f, fin = 0.55f, cockpit = 0.59f,
                guns = new[] { new Vector3(2.6f, -0.38f, 2.9f), new Vector3(2.85f, -0.38f, 2.9f),
                               new Vector3(3.1f, -0.38f, 2.9f) } },
            new Row { name = "Bf 109E-4", thrust = 9620f, engines = 1,
                nose = 4.6f, tail = -4.04f, halfSpan = 4.93f, halfWidth = 0.45f, belly = -0.7f, top = 0.55f,
                wingY = -0.45f, wingAft = 0.5f, wingFore = 2.7f, tailSpan = 1.65f, fin = 0.6f, cockpit = 0.56f,
                guns = new[] { new Vector3(0.2f, 0.45f, 3.6f), new Vector3(2.5f, -0.45f, 2.75f) } },
            new Row { name = "MiG-21PF", thrust = 60000f, cd0 = 0.0135f, mass = 7820f, wingArea = 23f, engines = 1,
                nose = 7.6f, tail = -6.9f, halfSpan = 3.58f, halfWidth = 0.6f, belly = -0.7f, top = 0.6f,
                wingY = -0.2f, wingAft = -5.4f, wingFore = 0f, tailSpan = 1.3f, fin = 1.9f, cockpit = 0.76f,
                guns = new[] { new Vector3(0f, -0.75f, 2.5f) } },
            new Row { name = "Mirage IIIE", thrust = 58800f, cd0 = 0.0058f, mass = 9600f, wingArea = 35f, engines = 1,
                nose = 7.5f, tail = -7.5f, halfSpan = 4.11f, halfWidth = 0.7f, belly = -0.8f, top = 0.65f,
                wingY = -0.45f, wingAft = -7f, wingFore = -0.6f, tailSpan = 0f, fin = 2f, cockpit = 0.77f,
                guns = new[] { new Vector3(0.35f, -0.85f, 2f) } },
            new Row { name = "F-4M Phantom", thrust = 182000f, cd0 = 0.0137f, mass = 18800f, wingArea = 49.2f, engines = 2,
                nose = 9.6f, tail = -8f, halfSpan = 5.85f, halfWidth = 1.1f, belly = -0.9f, top = 0.8f,
                wingY = -0.4f, wingAft = -3.6f, wingFore = 1.6f, tailSpan = 2.6f, fin = 2.3f, cockpit = 0.72f,
                guns = new[] { new Vector3(0f, -1.4f, 2f) } },
        };

        /// <summary>Builds the five airframe templates under <paramref name="holder"/>.</summary>
        public static GameObject[] Build(Transform holder)
        {
            var mat = new Material(Shader.Find("Standard")) { color = new Color(0.46f, 0.49f, 0.44f) };
            var all = new GameObject[Rows.Length];
            for (int i = 0; i < Rows.Length; i++) all[i] = Make(Rows[i], holder, mat);
            return all;
        }

        static GameObject Make(Row r, Transform holder, Material mat)
        {
            var go = new GameObject(r.name);
            go.transform.SetParent(holder, false);
            go.layer = LayerMask.NameToLayer("Aircraft");
            var ac = go.AddComponent<Aircraft>();   // RequireComponent adds the Rigidbody
            FlightCore c = ac.core;
            bool jet = r.mass > 0f;
            c.maxThrust = r.thrust;
            if (jet)
            {
                ModernSpecs.Spec s = ModernSpecs.For(r.name);
                c.mass = r.mass; c.wingArea = r.wingArea; c.cd0 = r.cd0;
                c.vneKmh = s.realMaxKmh; c.serviceCeiling = s.realCeilingM; c.maxG = s.maxG;
                // Book air at 11 km, where the high top speeds are quoted, and thrust that holds
                // with height: full throttle gives vmaxSeaKmh on the deck, and a steep transonic
                // wall keeps flight up high near vmaxHighKmh and under Vne.
                c.isJet = true; c.propEfficiency = false; c.bookAltitudeM = 11000f; c.jetThrustFloor = 1f;
                c.machDragStart = s.vmaxHighKmh / 3.6f / 340f - 0.1f; c.machDragGain = 10f;
            }
            else
            {
                AirframeSpecs.Spec s = AirframeSpecs.For(r.name);
                c.mass = s.loadedKg; c.wingArea = s.wingAreaM2; c.vneKmh = s.vneKmh;
                c.bookAltitudeM = s.vmaxAltM; c.serviceCeiling = s.ceilingM;
                // Windmill drag with the throttle closed: enough that a power-off glide from cruise
                // bleeds down to the stall (the stall probe's THR 0% stage), no drag at cruise power.
                c.idleWindmillDrag = 0.06f;
            }
            ac.engineCount = r.engines;

            float len = r.nose - r.tail, mid = (r.belly + r.top) * 0.5f;
            var gun = go.AddComponent<GunSystem>();
            var muzzles = new List<Transform>();
            foreach (Vector3 g in r.guns)
                for (int side = 1; side >= (g.x != 0f ? -1 : 1); side -= 2)
                    muzzles.Add(Child(go.transform, "Muzzle" + muzzles.Count, new Vector3(side * g.x, g.y, g.z)));
            gun.muzzles = muzzles.ToArray();
            if (jet) gun.magazineSize = ModernSpecs.For(r.name).gunRounds;
            ac.guns = gun;
            if (!jet) ac.prop = Child(go.transform, "Prop", new Vector3(0f, mid, r.nose));

            // Colliders: fuselage and the full wing, thick enough for a glancing touch to register.
            AddBox(go, new Vector3(0f, mid, r.tail + len * 0.5f),
                   new Vector3(2f * r.halfWidth, r.top - r.belly, len));
            AddBox(go, new Vector3(0f, r.wingY, (r.wingAft + r.wingFore) * 0.5f),
                   new Vector3(2f * r.halfSpan, 0.5f, r.wingFore - r.wingAft));

            // The fuselage comes in sections short enough (box diagonal under 3 m on the props)
            // that a hit punches a hole; wings and tailplane are whole skin panels.
            var vis = Child(go.transform, "Visual", Vector3.zero);
            int n = Mathf.CeilToInt(len / 2f);
            for (int k = 0; k < n; k++)
                Panel(vis, "Fuselage" + k, mat, new Vector3(-r.halfWidth, r.belly, r.tail + len * k / n),
                      new Vector3(r.halfWidth, r.top, r.tail + len * (k + 1) / n));
            float cz = r.tail + r.cockpit * len, w0 = r.wingY - 0.1f, w1 = r.wingY + 0.1f;
            Panel(vis, "Canopy", mat, new Vector3(-0.6f * r.halfWidth, r.top, cz - 0.09f * len),
                  new Vector3(0.6f * r.halfWidth, r.top + 0.3f, cz + 0.09f * len));
            Panel(vis, "WingL", mat, new Vector3(-r.halfSpan, w0, r.wingAft), new Vector3(-r.halfWidth, w1, r.wingFore));
            Panel(vis, "WingR", mat, new Vector3(r.halfWidth, w0, r.wingAft), new Vector3(r.halfSpan, w1, r.wingFore));
            if (r.tailSpan > 0f)
                Panel(vis, "Tailplane", mat, new Vector3(-r.tailSpan, mid - 0.06f, r.tail),
                      new Vector3(r.tailSpan, mid + 0.06f, r.tail + 0.11f * len));
            Panel(vis, "Fin", mat, new Vector3(-0.08f, r.top, r.tail), new Vector3(0.08f, r.top + r.fin, r.tail + 0.12f * len));
            return go;
        }

        static Transform Child(Transform parent, string name, Vector3 localPos)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPos;
            return t;
        }

        static void AddBox(GameObject go, Vector3 center, Vector3 size)
        {
            var box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }

        /// <summary>A readable single-submesh box from <paramref name="lo"/> to <paramref name="hi"/>,
        /// each face split into a grid of cells no larger than <see cref="Cell"/>.</summary>
        static void Panel(Transform visual, string name, Material mat, Vector3 lo, Vector3 hi)
        {
            var v = new List<Vector3>();
            var nrm = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            // One face from corner o along edges u and w; Cross(u, w) points out of the box.
            void Face(Vector3 o, Vector3 u, Vector3 w)
            {
                int nu = Mathf.Max(1, Mathf.CeilToInt(u.magnitude / Cell));
                int nw = Mathf.Max(1, Mathf.CeilToInt(w.magnitude / Cell));
                Vector3 normal = Vector3.Cross(u, w).normalized;
                int b = v.Count;
                for (int i = 0; i <= nu; i++)
                    for (int j = 0; j <= nw; j++)
                    {
                        v.Add(o + u * ((float)i / nu) + w * ((float)j / nw));
                        nrm.Add(normal);
                        uv.Add(new Vector2((float)i / nu, (float)j / nw));
                    }
                for (int i = 0; i < nu; i++)
                    for (int j = 0; j < nw; j++)
                    {
                        int a = b + i * (nw + 1) + j, a2 = a + nw + 1;
                        tri.Add(a); tri.Add(a2); tri.Add(a + 1);
                        tri.Add(a2); tri.Add(a2 + 1); tri.Add(a + 1);
                    }
            }
            Vector3 s = hi - lo;
            Vector3 x = new Vector3(s.x, 0f, 0f), y = new Vector3(0f, s.y, 0f), z = new Vector3(0f, 0f, s.z);
            Face(lo + x, y, z); Face(lo, z, y);
            Face(lo + y, z, x); Face(lo, x, z);
            Face(lo + z, x, y); Face(lo, y, x);

            var mesh = new Mesh { name = name };
            mesh.SetVertices(v);
            mesh.SetNormals(nrm);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateBounds();
            var go = new GameObject(name);
            go.transform.SetParent(visual, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }
    }
}
