// Engine stand-in (stubs/): plain headless replacement for the engine's colliders; not the engine's code.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        bool m_Enabled = true;
        // World shape and box as of stamp m_Stamp (rebuilt when Physics.s_Stamp moves on).
        [NonSerialized] internal int m_Stamp = -1;
        [NonSerialized] internal Shape m_Shape;
        [NonSerialized] internal Vector3 m_Min, m_Max;

        internal Collider() => Physics.Register(this);

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }

        // World box of the collider's geometry.
        public Bounds bounds
        {
            get
            {
                // The box is rebuilt here even when the collider is disabled or its object
                // inactive, unlike Unity, which gives an empty box at zero for those.
                Build(transform.localToWorldMatrix);
                return new Bounds((m_Min + m_Max) * 0.5f, m_Max - m_Min);
            }
        }

        internal bool Live => m_Enabled && gameObject.activeInHierarchy;

        internal void Ensure()
        {
            if (m_Stamp == Physics.s_Stamp) return;
            Build(transform.localToWorldMatrix);
            m_Stamp = Physics.s_Stamp;
        }

        internal virtual void Build(Matrix4x4 m) { }

        internal void Set(Shape s)
        {
            m_Shape = s;
            m_Min = s.min;
            m_Max = s.max;
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 m_Center, m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set { m_Center = value; Physics.Touch(); } }
        public Vector3 size { get => m_Size; set { m_Size = value; Physics.Touch(); } }

        internal override void Build(Matrix4x4 m) => Set(Shape.Make(Shape.Box, m.MultiplyPoint3x4(m_Center),
            m.MultiplyVector(new Vector3(m_Size.x * 0.5f, 0f, 0f)), m.MultiplyVector(new Vector3(0f, m_Size.y * 0.5f, 0f)),
            m.MultiplyVector(new Vector3(0f, 0f, m_Size.z * 0.5f))));
    }

    // A static, non-convex triangle mesh, taken in world space through the transform.
    public class MeshCollider : Collider
    {
        Mesh m_Mesh;
        [NonSerialized] internal TriGrid m_Grid;
        [NonSerialized] Mesh m_GridMesh;
        [NonSerialized] Matrix4x4 m_GridMatrix;

        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; Physics.Touch(); } }

        internal override void Build(Matrix4x4 m)
        {
            if (ReferenceEquals(m_Mesh, null))
            {
                m_Grid = null;
                m_Min = m_Max = m.MultiplyPoint3x4(Vector3.zero);
                return;
            }
            if (m_Grid == null || !ReferenceEquals(m_GridMesh, m_Mesh) || !Same(m, m_GridMatrix))
            {
                m_Grid = new TriGrid(m_Mesh.vertices, m_Mesh.triangles, m);
                m_GridMesh = m_Mesh;
                m_GridMatrix = m;
            }
            m_Min = m_Grid.Min;
            m_Max = m_Grid.Max;
        }

        static bool Same(Matrix4x4 a, Matrix4x4 b) =>
            a.m00 == b.m00 && a.m01 == b.m01 && a.m02 == b.m02 && a.m03 == b.m03 && a.m10 == b.m10 && a.m11 == b.m11
            && a.m12 == b.m12 && a.m13 == b.m13 && a.m20 == b.m20 && a.m21 == b.m21 && a.m22 == b.m22 && a.m23 == b.m23;
    }
}
