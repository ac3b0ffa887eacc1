// Engine stand-in (stubs/): plain headless replacement for the engine's Bounds; not the engine's code.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Bounds
    {
        Vector3 _center, _extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            _center = center;
            _extents = size * 0.5f;
        }

        public Vector3 center => _center;
        public Vector3 size => _extents * 2f;
        public Vector3 min => _center - _extents;
        public Vector3 max => _center + _extents;

        // Inclusive on every face.
        public bool Contains(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            return p.x >= lo.x && p.x <= hi.x && p.y >= lo.y && p.y <= hi.y && p.z >= lo.z && p.z <= hi.z;
        }

        public void Encapsulate(Vector3 p)
        {
            Vector3 lo = Vector3.Min(min, p), hi = Vector3.Max(max, p);
            _center = (lo + hi) * 0.5f;
            _extents = (hi - lo) * 0.5f;
        }
    }
}
