// Engine stand-in (stubs/): plain headless replacement for the engine's physics value types; not the engine's code.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1 }

    public enum CollisionDetectionMode { Discrete = 0, ContinuousDynamic = 2 }

    [Serializable]
    public struct LayerMask
    {
        int m_Mask;

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { m_Mask = mask };

        // The project's layers: the built-in ones plus "Terrain" (8) and "Aircraft" (9).
        public static int NameToLayer(string layerName)
        {
            switch (layerName)
            {
                case "Default": return 0;
                case "TransparentFX": return 1;
                case "Ignore Raycast": return 2;
                case "Water": return 4;
                case "UI": return 5;
                case "Terrain": return 8;
                case "Aircraft": return 9;
                default: return -1;
            }
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;

        public Collider collider => m_Collider;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;
    }

    public struct ContactPoint
    {
        internal Vector3 m_Point;

        public Vector3 point => m_Point;
    }

    public class Collision
    {
        internal Collider m_Collider;
        internal ContactPoint[] m_Contacts;
        internal Vector3 m_RelativeVelocity;

        // The other collider; one contact point in world space; own velocity minus the other's.
        public Collider collider => m_Collider;
        public ContactPoint[] contacts => m_Contacts;
        public Vector3 relativeVelocity => m_RelativeVelocity;
    }
}
