// Engine stand-in (stubs/): plain headless replacement for the engine's Transform; not the engine's code.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1,
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;
        // World values are cached; a change marks the node and its whole subtree dirty.
        bool m_Dirty = true, m_InverseDirty = true;
        Matrix4x4 m_LocalToWorld, m_WorldToLocal;
        Quaternion m_Rotation;

        internal Transform() { }

        void MarkDirty()
        {
            if (m_Dirty) return;
            m_Dirty = true;
            for (int i = 0; i < m_Children.Count; i++) m_Children[i].MarkDirty();
        }

        void Update()
        {
            if (!m_Dirty) return;
            Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
            if (m_Parent == null)
            {
                m_LocalToWorld = local;
                m_Rotation = m_LocalRotation;
            }
            else
            {
                m_Parent.Update();
                m_LocalToWorld = m_Parent.m_LocalToWorld * local;
                m_Rotation = m_Parent.m_Rotation * m_LocalRotation;
            }
            m_Dirty = false;
            m_InverseDirty = true;
        }

        public Vector3 localPosition
        {
            get { return m_LocalPosition; }
            set { m_LocalPosition = value; MarkDirty(); }
        }

        public Quaternion localRotation
        {
            get { return m_LocalRotation; }
            set { m_LocalRotation = value; MarkDirty(); }
        }

        public Vector3 localScale
        {
            get { return m_LocalScale; }
            set { m_LocalScale = value; MarkDirty(); }
        }

        public Vector3 position
        {
            get { Update(); return new Vector3(m_LocalToWorld.m03, m_LocalToWorld.m13, m_LocalToWorld.m23); }
            set { localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { Update(); return m_Rotation; }
            set { localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        public Vector3 localEulerAngles
        {
            get { return m_LocalRotation.eulerAngles; }
            set { localRotation = Quaternion.Euler(value); }
        }

        /// <summary>
        /// Each axis of the local scale is multiplied by the same axis of every parent's local
        /// scale, and all rotations are ignored. Unity derives lossyScale from the world
        /// rotation-and-scale matrix, so the two results differ under a rotated parent whose axis
        /// scales are unequal.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = m_LocalScale;
                for (Transform p = m_Parent; p != null; p = p.m_Parent)
                    s = new Vector3(s.x * p.m_LocalScale.x, s.y * p.m_LocalScale.y, s.z * p.m_LocalScale.z);
                return s;
            }
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get { Update(); return m_LocalToWorld; }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Update();
                if (m_InverseDirty) { m_WorldToLocal = m_LocalToWorld.inverse; m_InverseDirty = false; }
                return m_WorldToLocal;
            }
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }

        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => Rotate(new Vector3(x, y, z), relativeTo);

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, Vector3.up);
        }

        public Transform parent => m_Parent;

        internal Transform Root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_Parent || p == this) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            bool was = gameObject.activeInHierarchy;
            m_Parent?.m_Children.Remove(this);
            m_Parent = p;
            p?.m_Children.Add(this);
            m_Dirty = false;
            MarkDirty();
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (was != gameObject.activeInHierarchy) Lifecycle.ActivityChanged(gameObject, was);
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
                if (t == p) return true;
            return false;
        }

        // Direct child by name, or a relative path such as "Visual/Gear"; inactive children are found too.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.m_Children)
                    if (c.gameObject.m_Name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }
}
