// Engine stand-in (stubs/): plain meshes for GameObject.CreatePrimitive; not the engine's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Unit cube, sphere of diameter 1, cylinder of diameter 1 and height 2; made once and shared like assets.
    static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_Meshes = new Dictionary<PrimitiveType, Mesh>();

        internal static Mesh Get(PrimitiveType type)
        {
            if (s_Meshes.TryGetValue(type, out Mesh m)) return m;
            var v = new List<Vector3>();
            var t = new List<int>();
            if (type == PrimitiveType.Cube) Cube(v, t);
            else if (type == PrimitiveType.Sphere) Sphere(v, t);
            else Cylinder(v, t);
            var uv = new Vector2[v.Count];
            // UVs are a planar projection from x and y only, whereas Unity's primitives map the
            // texture across every face. For example, every corner of the cube's right face has x
            // = 0.5, so u is 1 at all four. A y range of -0.5 to 0.5 only spans v from 0.25 to
            // 0.75.
            for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(v[i].x + 0.5f, v[i].y * 0.5f + 0.5f);
            m = new Mesh { name = type.ToString() };
            m.vertices = v.ToArray();
            m.uv = uv;
            m.triangles = t.ToArray();
            m.RecalculateNormals();
            return s_Meshes[type] = m;
        }

        static void Quad(List<Vector3> v, List<int> t, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int n = v.Count;
            v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            t.AddRange(new[] { n, n + 1, n + 2, n, n + 2, n + 3 });
        }

        static void Cube(List<Vector3> v, List<int> t)
        {
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward, Vector3.left, Vector3.down, Vector3.back };
            foreach (Vector3 n in axes)
            {
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 w = Vector3.Cross(n, u);
                Vector3 c = n * 0.5f;
                u *= 0.5f; w *= 0.5f;
                Quad(v, t, c - u - w, c + u - w, c + u + w, c - u + w);
            }
        }

        static void Sphere(List<Vector3> v, List<int> t)
        {
            const int lon = 16, lat = 10;
            for (int i = 0; i <= lat; i++)
                for (int j = 0; j <= lon; j++)
                {
                    double th = Math.PI * i / lat, ph = 2 * Math.PI * j / lon;
                    v.Add(new Vector3((float)(Math.Sin(th) * Math.Cos(ph)), (float)Math.Cos(th), (float)(Math.Sin(th) * Math.Sin(ph))) * 0.5f);
                }
            for (int i = 0; i < lat; i++)
                for (int j = 0; j < lon; j++)
                {
                    int a = i * (lon + 1) + j, b = a + lon + 1;
                    t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
        }

        static void Cylinder(List<Vector3> v, List<int> t)
        {
            const int sides = 20;
            for (int j = 0; j < sides; j++)
            {
                double a0 = 2 * Math.PI * j / sides, a1 = 2 * Math.PI * (j + 1) / sides;
                var p0 = new Vector3((float)Math.Cos(a0) * 0.5f, 0f, (float)Math.Sin(a0) * 0.5f);
                var p1 = new Vector3((float)Math.Cos(a1) * 0.5f, 0f, (float)Math.Sin(a1) * 0.5f);
                Vector3 top = Vector3.up, bottom = Vector3.down;
                Quad(v, t, p0 + bottom, p0 + top, p1 + top, p1 + bottom);
                int n = v.Count;
                v.Add(top); v.Add(p1 + top); v.Add(p0 + top);
                v.Add(bottom); v.Add(p0 + bottom); v.Add(p1 + bottom);
                t.AddRange(new[] { n, n + 1, n + 2, n + 3, n + 4, n + 5 });
            }
        }
    }
}
