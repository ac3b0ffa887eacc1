// Engine stand-in (stubs/): plain headless replacement for the engine's Physics; not the engine's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        // Every collider made (pruned once destroyed); queries and steps keep the live ones.
        static readonly List<Collider> s_All = new List<Collider>();
        static readonly List<int> s_Tris = new List<int>();
        static readonly List<Shape> s_Cand = new List<Shape>();
        static HashSet<long> s_Touching = new HashSet<long>();
        // Cached world shapes are valid while the stamp holds: a step, a new frame, a body placed
        // through its setters or a collider changed moves it on.
        internal static int s_Stamp;
        static int s_Frame = -1;

        internal static void Register(Collider c) => s_All.Add(c);

        internal static void Touch() => s_Stamp++;

        internal static bool Meets(Vector3 aMin, Vector3 aMax, Vector3 bMin, Vector3 bMax) =>
            aMin.x <= bMax.x && bMin.x <= aMax.x && aMin.y <= bMax.y && bMin.y <= aMax.y && aMin.z <= bMax.z && bMin.z <= aMax.z;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask);

        // Live colliders with their world shapes current; destroyed ones are dropped.
        static IEnumerable<Collider> Live()
        {
            for (int i = s_All.Count - 1; i >= 0; i--)
            {
                Collider c = s_All[i];
                if (c == null)
                {
                    s_All[i] = s_All[s_All.Count - 1];
                    s_All.RemoveAt(s_All.Count - 1);
                    continue;
                }
                if (!c.Live) continue;
                c.Ensure();
                yield return c;
            }
        }

        // Nearest hit of a sphere of radius R (0: a ray); colliders it starts in are not reported.
        static bool Cast(Vector3 o, float R, Vector3 dir, out RaycastHit hit, float max, int mask)
        {
            hit = default;
            float len = dir.magnitude;
            if (len <= 0f || max < 0f) return false;
            Vector3 d = dir / len, e = o + d * max, pad = new Vector3(R, R, R);
            Vector3 lo = Vector3.Min(o, e) - pad, hi = Vector3.Max(o, e) + pad;
            if (Time.frameCount != s_Frame) { s_Frame = Time.frameCount; s_Stamp++; }
            float best = max;
            Collider bestC = null;
            Shape bestS = default;
            foreach (Collider c in Live())
            {
                if ((mask & (1 << c.gameObject.layer)) == 0 || !Meets(lo, hi, c.m_Min, c.m_Max)) continue;
                ShapesOf(c, lo, hi);
                foreach (Shape s in s_Cand) Try(s, c);
            }
            if (bestC == null) return false;
            Vector3 p = o + d * best, q = bestS.Closest(p), n = p - q, face = bestS.Normal(q, d);
            float h = bestS.kind == Shape.Tri ? Vector3.Dot(p - bestS.c, face) : 0f;
            // On a triangle's face the plane gives point and normal, free of the rounding that a
            // far-off corner brings (the ocean's are 400 km away).
            if (R > 0f && h >= 0.999f * R) { n = face; q = p - n * h; }
            else n = R > 0f && n.magnitude > 0.5f * R ? n / n.magnitude : face;
            hit.m_Collider = bestC;
            hit.m_Point = q;
            hit.m_Normal = n;
            hit.m_Distance = best;
            return true;

            void Try(in Shape s, Collider c)
            {
                float t = s.Cast(o, d, R, best);
                if (t >= 0f && t <= best) { best = t; bestC = c; bestS = s; }
            }
        }

        // Into s_Cand: the collider's shape, or its mesh's triangles whose boxes meet [lo, hi].
        static void ShapesOf(Collider c, Vector3 lo, Vector3 hi)
        {
            s_Cand.Clear();
            if (!(c is MeshCollider m)) s_Cand.Add(c.m_Shape);
            else if (m.m_Grid != null)
            {
                m.m_Grid.Query(lo, hi, s_Tris);
                foreach (int k in s_Tris) s_Cand.Add(m.m_Grid.Shape(k));
            }
        }

        // One fixed step: move the non-kinematic bodies by their velocity, sweep each moving body
        // against the static colliders and the other bodies along the whole step, then send
        // OnCollisionEnter for every collider pair that touches now and did not on the last step.
        internal static void Simulate(float dt)
        {
            Rigidbody[] bodies = Object.FindObjectsOfType<Rigidbody>();
            foreach (Rigidbody b in bodies) b.Step(dt);
            s_Stamp++;
            var statics = new List<Collider>();
            foreach (Collider c in Live())
            {
                Rigidbody b = c.GetComponentInParent<Rigidbody>();
                if (b == null) statics.Add(c);
                else if (!(c is MeshCollider) && b.m_Cols != null) b.m_Cols.Add(c);
            }
            var now = new HashSet<long>();
            var events = new List<KeyValuePair<Rigidbody, Collision>>();
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody a = bodies[i];
                foreach (Collider ca in a.m_Cols)
                {
                    Shape end = ca.m_Shape, start = end.Moved(a, 0f);
                    Vector3 lo = Vector3.Min(start.min, end.min), hi = Vector3.Max(start.max, end.max);
                    if (!a.isKinematic)
                        foreach (Collider s in statics)
                        {
                            if (!Meets(lo, hi, s.m_Min, s.m_Max)) continue;
                            ShapesOf(s, lo, hi);
                            if (s_Cand.Count > 0 && Sweep(a, end, null, out Vector3 p)) Contact(a, ca, null, s, p, now, events);
                        }
                    for (int j = i + 1; j < bodies.Length; j++)
                    {
                        Rigidbody b = bodies[j];
                        if (a.isKinematic && b.isKinematic) continue;
                        foreach (Collider cb in b.m_Cols)
                        {
                            Shape endB = cb.m_Shape, startB = endB.Moved(b, 0f);
                            if (!Meets(lo, hi, Vector3.Min(startB.min, endB.min), Vector3.Max(startB.max, endB.max))) continue;
                            s_Cand.Clear();
                            s_Cand.Add(endB);
                            if (Sweep(a, end, b, out Vector3 p)) Contact(a, ca, b, cb, p, now, events);
                        }
                    }
                }
            }
            s_Touching = now;
            foreach (var e in events)
                if (e.Key != null) e.Key.gameObject.SendMessageInternal("OnCollisionEnter", e.Value);
        }

        // First pose along the step at which shape ea of body a meets one of s_Cand (moving with
        // body b, or static). Substeps are short against the thinner of the two shapes.
        static bool Sweep(Rigidbody a, Shape ea, Rigidbody b, out Vector3 point)
        {
            Vector3 move = a.m_P1 - a.m_P0;
            float turn = Quaternion.Angle(a.m_R0, a.m_R1) * Mathf.Deg2Rad * ea.Reach(a.m_P1), thick = ea.Thickness;
            if (b != null)
            {
                move -= b.m_P1 - b.m_P0;
                turn += Quaternion.Angle(b.m_R0, b.m_R1) * Mathf.Deg2Rad * s_Cand[0].Reach(b.m_P1);
                thick += s_Cand[0].Thickness;
            }
            int n = Mathf.Clamp((int)Math.Ceiling((move.magnitude + turn) / Math.Max(0.5f * thick, 0.02f)), 1, 256);
            for (int k = 0; k <= n; k++)
            {
                float f = (float)k / n;
                Shape sa = ea.Moved(a, f);
                foreach (Shape o in s_Cand)
                {
                    Shape so = b != null ? o.Moved(b, f) : o;
                    if (Meets(sa.min, sa.max, so.min, so.max) && Shape.Overlap(sa, so))
                    {
                        point = (Vector3.Max(sa.min, so.min) + Vector3.Min(sa.max, so.max)) * 0.5f;
                        return true;
                    }
                }
            }
            point = default;
            return false;
        }

        static void Contact(Rigidbody a, Collider ca, Rigidbody b, Collider cb, Vector3 p, HashSet<long> now,
            List<KeyValuePair<Rigidbody, Collision>> events)
        {
            long ia = ca.GetInstanceID(), ib = cb.GetInstanceID();
            long key = ia < ib ? (ia << 32) ^ (uint)ib : (ib << 32) ^ (uint)ia;
            now.Add(key);
            if (s_Touching.Contains(key)) return;
            Vector3 va = a.isKinematic ? Vector3.zero : a.velocity;
            Vector3 vb = b == null || b.isKinematic ? Vector3.zero : b.velocity;
            events.Add(new KeyValuePair<Rigidbody, Collision>(a, Hit(cb, p, va - vb)));
            if (b != null) events.Add(new KeyValuePair<Rigidbody, Collision>(b, Hit(ca, p, vb - va)));
        }

        static Collision Hit(Collider other, Vector3 p, Vector3 relativeVelocity) =>
            new Collision { m_Collider = other, m_Contacts = new[] { new ContactPoint { m_Point = p } }, m_RelativeVelocity = relativeVelocity };
    }
}
