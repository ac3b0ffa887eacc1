// Engine stand-in (stubs/): plain headless replacement for the engine's Rigidbody; not the engine's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Non-kinematic bodies move by velocity each fixed step (Physics.Simulate); kinematic ones stay
    // where the code puts them. The pose is the transform's: the setters move it at once, and a
    // rotation set after MoveRotation wins over it.
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        [NonSerialized] bool m_HasTarget;
        [NonSerialized] Quaternion m_Target;
        // Pose at the start and end of the current step, and this step's colliders.
        [NonSerialized] internal Vector3 m_P0, m_P1;
        [NonSerialized] internal Quaternion m_R0, m_R1;
        [NonSerialized] internal List<Collider> m_Cols;

        public Vector3 position
        {
            get => transform.position;
            set { transform.position = value; Physics.Touch(); }
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set { transform.rotation = value; m_HasTarget = false; Physics.Touch(); }
        }

        public void MoveRotation(Quaternion rot)
        {
            m_Target = rot;
            m_HasTarget = true;
        }

        internal void Step(float dt)
        {
            Transform t = transform;
            m_P0 = t.position;
            m_R0 = t.rotation;
            if (!isKinematic)
            {
                if (useGravity) velocity += new Vector3(0f, -9.81f * dt, 0f);
                t.position = m_P0 + velocity * dt;
            }
            if (m_HasTarget) t.rotation = m_Target;
            m_HasTarget = false;
            m_P1 = t.position;
            m_R1 = t.rotation;
            // A kinematic body is swept as standing still at its new pose.
            if (isKinematic) { m_P0 = m_P1; m_R0 = m_R1; }
            if (m_Cols == null) m_Cols = new List<Collider>();
            m_Cols.Clear();
        }

        // The pose at fraction f of the step, as a move applied to points placed at the end pose.
        internal Vector3 Apply(Vector3 p, float f, Quaternion dq) => m_P0 + (m_P1 - m_P0) * f + dq * (p - m_P1);

        internal Quaternion Turn(float f)
        {
            if (f >= 1f) return Quaternion.identity;
            Quaternion a = m_R0, b = m_R1;
            float s = Quaternion.Dot(a, b) < 0f ? -1f : 1f;
            var q = Quaternion.Normalize(new Quaternion(a.x + (s * b.x - a.x) * f, a.y + (s * b.y - a.y) * f,
                a.z + (s * b.z - a.z) * f, a.w + (s * b.w - a.w) * f));
            return q * Quaternion.Inverse(b);
        }
    }
}
