// Engine stand-in (stubs/): plain headless geometry for the engine's physics queries; not the engine's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // A convex piece in world space. Box: c with half-extent vectors ax, ay, az. Triangle: corners c, ax, ay.
    internal struct Shape
    {
        internal const int Box = 2, Tri = 3;
        internal int kind;
        internal Vector3 c, ax, ay, az, min, max;

        internal static Shape Make(int kind, Vector3 c, Vector3 ax, Vector3 ay, Vector3 az)
        {
            var s = new Shape { kind = kind, c = c, ax = ax, ay = ay, az = az };
            s.Bound();
            return s;
        }

        void Bound()
        {
            if (kind == Tri)
            {
                min = Vector3.Min(c, Vector3.Min(ax, ay));
                max = Vector3.Max(c, Vector3.Max(ax, ay));
                return;
            }
            Vector3 e = Abs(ax) + Abs(ay) + Abs(az);
            min = c - e;
            max = c + e;
        }

        static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        internal Vector3 Centre => kind == Tri ? (c + ax + ay) / 3f : c;

        internal float Thickness =>
            kind == Tri ? 0f : 2f * Math.Min(ax.magnitude, Math.Min(ay.magnitude, az.magnitude));

        internal float Reach(Vector3 p) => (c - p).magnitude + ax.magnitude + ay.magnitude + az.magnitude;

        // This shape (placed at the body's end pose) at fraction f of the body's step.
        internal Shape Moved(Rigidbody b, float f)
        {
            if (f >= 1f) return this;
            Quaternion dq = b.Turn(f);
            return Make(kind, b.Apply(c, f, dq), dq * ax, dq * ay, dq * az);
        }

        internal Vector3 Support(Vector3 d)
        {
            if (kind == Tri)
            {
                float da = Vector3.Dot(c, d), db = Vector3.Dot(ax, d), dc = Vector3.Dot(ay, d);
                return da >= db && da >= dc ? c : db >= dc ? ax : ay;
            }
            Vector3 p = c;
            p += Vector3.Dot(ax, d) >= 0f ? ax : -ax;
            p += Vector3.Dot(ay, d) >= 0f ? ay : -ay;
            p += Vector3.Dot(az, d) >= 0f ? az : -az;
            return p;
        }

        // Nearest point of the shape to p.
        internal Vector3 Closest(Vector3 p)
        {
            if (kind == Tri) return OnTri(p, c, ax, ay);
            Vector3 q = c;
            q += Clamp(p, ax);
            q += Clamp(p, ay);
            q += Clamp(p, az);
            return q;
        }

        Vector3 Clamp(Vector3 p, Vector3 a)
        {
            float h2 = a.sqrMagnitude;
            return h2 > 0f ? a * Mathf.Clamp(Vector3.Dot(p - c, a) / h2, -1f, 1f) : Vector3.zero;
        }

        // Outward normal at surface point q when the hit comes from direction d.
        internal Vector3 Normal(Vector3 q, Vector3 d)
        {
            if (kind == Tri)
            {
                Vector3 n = Vector3.Cross(ax - c, ay - c).normalized;
                return Vector3.Dot(n, d) > 0f ? -n : n;
            }
            Vector3 best = ax;
            float most = float.MinValue;
            for (int i = 0; i < 3; i++)
            {
                Vector3 a = i == 0 ? ax : i == 1 ? ay : az;
                float h = a.magnitude;
                if (h <= 0f) continue;
                float s = Vector3.Dot(q - c, a) / h, gap = Math.Abs(s) - h;
                if (gap > most) { most = gap; best = s < 0f ? -a / h : a / h; }
            }
            return best;
        }

        // Distance along unit d at which a sphere of radius R from o first touches this shape;
        // -1 for a miss or when it already touches at o.
        internal float Cast(Vector3 o, Vector3 d, float R, float max)
        {
            if (kind == Tri)
            {
                // Quick out: the path stays on one side of the triangle's plane, farther than R.
                Vector3 n = Vector3.Cross(ax - c, ay - c);
                float s0 = Vector3.Dot(n, o - c), s1 = s0 + Vector3.Dot(n, d) * max, lim = R * n.magnitude;
                if ((s0 > lim && s1 > lim) || (s0 < -lim && s1 < -lim)) return -1f;
            }
            if ((o - Closest(o)).sqrMagnitude <= R * R) return -1f;
            float t = kind == Box ? CastBox(o, d, R) : CastTri(o, d, R);
            return t == float.MaxValue ? -1f : t;
        }

        float CastBox(Vector3 o, Vector3 d, float R)
        {
            Vector3 ux = ax.normalized, uy = ay.normalized, uz = az.normalized, w = o - c;
            var e = new Vector3(ax.magnitude, ay.magnitude, az.magnitude);
            var lo = new Vector3(Vector3.Dot(w, ux), Vector3.Dot(w, uy), Vector3.Dot(w, uz));
            var ld = new Vector3(Vector3.Dot(d, ux), Vector3.Dot(d, uy), Vector3.Dot(d, uz));
            float t = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                t = Math.Min(t, Slab(lo, ld, e + Axis(i, R, 0f, 0f)));
                if (R <= 0f) break;
                // The rounded edges parallel to axis i.
                for (int s = 0; s < 4; s++)
                {
                    float ej = (s & 1) == 0 ? Get(e, i + 1) : -Get(e, i + 1), ek = (s & 2) == 0 ? Get(e, i + 2) : -Get(e, i + 2);
                    t = Math.Min(t, RayCapsule(lo, ld, Axis(i, -Get(e, i), ej, ek), Axis(i, Get(e, i), ej, ek), R));
                }
            }
            return t;
        }

        float CastTri(Vector3 o, Vector3 d, float R)
        {
            Vector3 a = c, b = ax, k = ay, nn = Vector3.Cross(b - a, k - a);
            float t = float.MaxValue, len = nn.magnitude;
            if (len > 1e-12f)
            {
                Vector3 n = nn / len;
                float side = Vector3.Dot(n, o - a);
                // The normal is turned toward the ray's side, so a triangle is hit from either
                // face, unlike Unity, whose queries by default pass through the back faces of a
                // mesh collider.
                if (side < 0f) { n = -n; side = -side; }
                float den = Vector3.Dot(n, d);
                if (den < -1e-9f)
                {
                    float tp = (R - side) / den;
                    Vector3 q = o + d * tp - n * R;
                    // Touching the inside of the face comes before touching any edge.
                    if (tp >= 0f && Vector3.Dot(Vector3.Cross(b - a, q - a), nn) >= 0f
                        && Vector3.Dot(Vector3.Cross(k - b, q - b), nn) >= 0f && Vector3.Dot(Vector3.Cross(a - k, q - k), nn) >= 0f)
                        return tp;
                }
            }
            if (R > 0f)
                t = Math.Min(t, Math.Min(RayCapsule(o, d, a, b, R), Math.Min(RayCapsule(o, d, b, k, R), RayCapsule(o, d, k, a, R))));
            return t;
        }

        static float Get(Vector3 v, int i) => (i % 3) == 0 ? v.x : (i % 3) == 1 ? v.y : v.z;

        // A vector whose component i is a, i+1 is b and i+2 is c (indices mod 3).
        static Vector3 Axis(int i, float a, float b, float c) =>
            i == 0 ? new Vector3(a, b, c) : i == 1 ? new Vector3(c, a, b) : new Vector3(b, c, a);

        // Entry distance of a ray from outside into the box |x_i| <= e_i, or MaxValue.
        static float Slab(Vector3 o, Vector3 d, Vector3 e)
        {
            float tn = float.MinValue, tf = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float oi = Get(o, i), di = Get(d, i), ei = Get(e, i);
                if (Math.Abs(di) < 1e-12f)
                {
                    if (Math.Abs(oi) > ei) return float.MaxValue;
                    continue;
                }
                float a = (-ei - oi) / di, b = (ei - oi) / di;
                if (a > b) { float x = a; a = b; b = x; }
                tn = Math.Max(tn, a);
                tf = Math.Min(tf, b);
            }
            return tn <= tf && tn >= 0f ? tn : float.MaxValue;
        }

        static float RaySphere(Vector3 o, Vector3 d, Vector3 c, float R)
        {
            Vector3 w = o - c;
            float b = Vector3.Dot(w, d), h = b * b - (w.sqrMagnitude - R * R);
            if (h < 0f) return float.MaxValue;
            float t = -b - (float)Math.Sqrt(h);
            return t >= 0f ? t : float.MaxValue;
        }

        // Ray from outside against the capsule of radius R around segment a-b.
        static float RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float R)
        {
            Vector3 ba = b - a, oa = o - a;
            float baba = ba.sqrMagnitude, bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float t = float.MaxValue, A = baba - bard * bard;
            if (A > 1e-9f * baba)
            {
                float B = baba * Vector3.Dot(d, oa) - baoa * bard, C = baba * oa.sqrMagnitude - baoa * baoa - R * R * baba;
                float h = B * B - A * C;
                if (h >= 0f)
                {
                    float tc = (-B - (float)Math.Sqrt(h)) / A, y = baoa + tc * bard;
                    if (tc >= 0f && y > 0f && y < baba) t = tc;
                }
            }
            return Math.Min(t, Math.Min(RaySphere(o, d, a, R), RaySphere(o, d, b, R)));
        }

        // Nearest point of triangle abc to p, by the region p projects into.
        static Vector3 OnTri(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }

        static readonly Vector3[] s_Simplex = new Vector3[4];

        // Whether two shapes overlap: a search for the origin inside their Minkowski difference.
        internal static bool Overlap(in Shape a, in Shape b)
        {
            Vector3[] s = s_Simplex;
            Vector3 d = a.Centre - b.Centre;
            if (d.sqrMagnitude < 1e-12f) d = Vector3.up;
            s[0] = a.Support(d) - b.Support(-d);
            int n = 1;
            d = -s[0];
            for (int it = 0; it < 48; it++)
            {
                if (d.sqrMagnitude < 1e-14f) return true;
                Vector3 p = a.Support(d) - b.Support(-d);
                if (Vector3.Dot(p, d) < 0f) return false;
                for (int i = n; i > 0; i--) s[i] = s[i - 1];
                s[0] = p;
                n++;
                if (n == 2) Line(s, ref n, ref d);
                else if (n == 3) Face(s, ref n, ref d);
                else
                {
                    Vector3 ao = -s[0], ab = s[1] - s[0], ac = s[2] - s[0], ae = s[3] - s[0];
                    if (Vector3.Dot(Vector3.Cross(ab, ac), ao) > 0f) { n = 3; Face(s, ref n, ref d); }
                    else if (Vector3.Dot(Vector3.Cross(ac, ae), ao) > 0f) { s[1] = s[2]; s[2] = s[3]; n = 3; Face(s, ref n, ref d); }
                    else if (Vector3.Dot(Vector3.Cross(ae, ab), ao) > 0f) { s[2] = s[1]; s[1] = s[3]; n = 3; Face(s, ref n, ref d); }
                    else return true;
                }
            }
            return false;
        }

        static void Line(Vector3[] s, ref int n, ref Vector3 d)
        {
            Vector3 ab = s[1] - s[0], ao = -s[0];
            if (Vector3.Dot(ab, ao) > 0f) d = Vector3.Cross(Vector3.Cross(ab, ao), ab);
            else { n = 1; d = ao; }
        }

        static void Face(Vector3[] s, ref int n, ref Vector3 d)
        {
            Vector3 a = s[0], b = s[1], c = s[2], ab = b - a, ac = c - a, ao = -a, abc = Vector3.Cross(ab, ac);
            if (Vector3.Dot(Vector3.Cross(abc, ac), ao) > 0f)
            {
                if (Vector3.Dot(ac, ao) > 0f) { s[1] = c; n = 2; d = Vector3.Cross(Vector3.Cross(ac, ao), ac); }
                else { n = 2; Line(s, ref n, ref d); }
            }
            else if (Vector3.Dot(Vector3.Cross(ab, abc), ao) > 0f) { n = 2; Line(s, ref n, ref d); }
            else if (Vector3.Dot(abc, ao) > 0f) d = abc;
            else { s[1] = c; s[2] = b; d = -abc; }
        }
    }

    // World-space triangles of a mesh collider, binned in a uniform grid of up to 16 cells an axis.
    internal sealed class TriGrid
    {
        internal readonly Vector3[] A, B, C;
        internal readonly Vector3 Min, Max;
        readonly Vector3 m_Inv;
        readonly int m_Nx, m_Ny, m_Nz;
        readonly List<int>[] m_Cells;
        readonly int[] m_Mark;
        int m_Query;

        internal TriGrid(Vector3[] v, int[] tris, Matrix4x4 m)
        {
            int n = tris.Length / 3;
            A = new Vector3[n]; B = new Vector3[n]; C = new Vector3[n];
            var w = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) w[i] = m.MultiplyPoint3x4(v[i]);
            Min = Max = n > 0 ? w[tris[0]] : m.MultiplyPoint3x4(Vector3.zero);
            for (int i = 0; i < n; i++)
            {
                A[i] = w[tris[3 * i]]; B[i] = w[tris[3 * i + 1]]; C[i] = w[tris[3 * i + 2]];
                Min = Vector3.Min(Min, Vector3.Min(A[i], Vector3.Min(B[i], C[i])));
                Max = Vector3.Max(Max, Vector3.Max(A[i], Vector3.Max(B[i], C[i])));
            }
            Vector3 e = Max - Min;
            float cell = Math.Max(e.x, Math.Max(e.y, e.z)) / 16f;
            m_Nx = Count(e.x, cell); m_Ny = Count(e.y, cell); m_Nz = Count(e.z, cell);
            m_Inv = new Vector3(e.x > 0f ? m_Nx / e.x : 0f, e.y > 0f ? m_Ny / e.y : 0f, e.z > 0f ? m_Nz / e.z : 0f);
            m_Cells = new List<int>[m_Nx * m_Ny * m_Nz];
            m_Mark = new int[n];
            for (int i = 0; i < n; i++)
            {
                Shape s = Shape(i);
                Range(s.min, s.max, out int x0, out int y0, out int z0, out int x1, out int y1, out int z1);
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                        for (int z = z0; z <= z1; z++)
                            (m_Cells[(x * m_Ny + y) * m_Nz + z] ??= new List<int>()).Add(i);
            }
        }

        static int Count(float e, float cell) => cell > 0f ? Mathf.Clamp((int)Math.Ceiling(e / cell), 1, 16) : 1;

        internal Shape Shape(int i) => UnityEngine.Shape.Make(UnityEngine.Shape.Tri, A[i], B[i], C[i], Vector3.zero);

        void Range(Vector3 lo, Vector3 hi, out int x0, out int y0, out int z0, out int x1, out int y1, out int z1)
        {
            x0 = Cell(lo.x, Min.x, m_Inv.x, m_Nx); x1 = Cell(hi.x, Min.x, m_Inv.x, m_Nx);
            y0 = Cell(lo.y, Min.y, m_Inv.y, m_Ny); y1 = Cell(hi.y, Min.y, m_Inv.y, m_Ny);
            z0 = Cell(lo.z, Min.z, m_Inv.z, m_Nz); z1 = Cell(hi.z, Min.z, m_Inv.z, m_Nz);
        }

        static int Cell(float v, float min, float inv, int n) => Mathf.Clamp((int)Math.Floor((v - min) * inv), 0, n - 1);

        // Indices of the triangles whose boxes meet [lo, hi], each once.
        internal void Query(Vector3 lo, Vector3 hi, List<int> into)
        {
            into.Clear();
            if (!Physics.Meets(lo, hi, Min, Max)) return;
            m_Query++;
            Range(lo, hi, out int x0, out int y0, out int z0, out int x1, out int y1, out int z1);
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int z = z0; z <= z1; z++)
                    {
                        List<int> l = m_Cells[(x * m_Ny + y) * m_Nz + z];
                        if (l == null) continue;
                        foreach (int i in l)
                        {
                            if (m_Mark[i] == m_Query) continue;
                            m_Mark[i] = m_Query;
                            Vector3 a = A[i], b = B[i], c = C[i];
                            if (Physics.Meets(lo, hi, Vector3.Min(a, Vector3.Min(b, c)), Vector3.Max(a, Vector3.Max(b, c)))) into.Add(i);
                        }
                    }
        }
    }
}
