// Engine stand-in (stubs/): plain headless replacement for the engine's meshes and renderers; not the engine's code.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        Color[] _colors = new Color[0];
        List<int[]> _subs = new List<int[]> { new int[0] };
        Bounds _bounds;

        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Always true here, while in Unity it is false for meshes imported without read/write
        /// access.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => _vertices.Length;

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = Copy(value); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = Copy(value); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = Copy(value); }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = Copy(value); }
        public Bounds bounds { get => _bounds; set => _bounds = value; }

        // All submeshes, one after the other.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in _subs) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                // As in Unity, assigning collapses the mesh to one submesh; unlike Unity, indices
                // are not checked against the vertex count, so out-of-range ones are kept without
                // error.
                _subs = new List<int[]> { Copy(value) };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => _subs.Count;
            set
            {
                while (_subs.Count > Math.Max(value, 0)) _subs.RemoveAt(_subs.Count - 1);
                while (_subs.Count < value) _subs.Add(new int[0]);
            }
        }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public void SetVertices(List<Vector3> v) => _vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => _normals = n.ToArray();
        public void SetColors(List<Color> c) => _colors = c.ToArray();

        // Only UV channel 0 is kept: nothing reads the others.
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) _uv = uvs.ToArray();
        }

        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true) => SetTriangles(tris.ToArray(), submesh, calculateBounds);

        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= _subs.Count) throw new ArgumentOutOfRangeException(nameof(submesh));
            _subs[submesh] = Copy(tris);
            if (calculateBounds) RecalculateBounds();
        }

        public uint GetIndexCount(int submesh) => (uint)_subs[submesh].Length;

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = _vertices[0], hi = _vertices[0];
            foreach (var v in _vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            _bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var s in _subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(_vertices[s[i + 1]] - _vertices[s[i]], _vertices[s[i + 2]] - _vertices[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        /// <summary>
        /// Does nothing here; in Unity it only hints that the mesh will be updated often.
        /// </summary>
        public void MarkDynamic() { }

        public void Clear()
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _uv = new Vector2[0]; _colors = new Color[0];
            _subs = new List<int[]> { new int[0] };
            _bounds = default;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh _mesh;

        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }
    }

    public class Renderer : Component
    {
        bool _enabled = true;
        Material[] _materials = new Material[0];
        ShadowCastingMode _shadowCastingMode = ShadowCastingMode.On;
        bool _receiveShadows = true;
        LightProbeUsage _lightProbeUsage = LightProbeUsage.BlendProbes;

        public bool enabled { get => _enabled; set => _enabled = value; }
        public ShadowCastingMode shadowCastingMode { get => _shadowCastingMode; set => _shadowCastingMode = value; }
        public bool receiveShadows { get => _receiveShadows; set => _receiveShadows = value; }
        public LightProbeUsage lightProbeUsage { get => _lightProbeUsage; set => _lightProbeUsage = value; }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // Nothing draws, so the block is not kept.
        public void SetPropertyBlock(MaterialPropertyBlock block) { }

        // World box of the mesh box under the transform (a point at the position when there is no mesh).
        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                // Only a MeshRenderer reads its MeshFilter; any other renderer, including
                // ParticleSystemRenderer, yields a zero-size box at the transform position,
                // whereas Unity's box covers what that renderer draws.
                Mesh m = this is MeshRenderer && mf != null ? mf.sharedMesh : null;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Vector3 a = m.bounds.min, z = m.bounds.max, lo = default, hi = default;
                Matrix4x4 w = transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = w.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? z.x : a.x, (i & 2) != 0 ? z.y : a.y, (i & 4) != 0 ? z.z : a.z));
                    lo = i == 0 ? p : Vector3.Min(lo, p);
                    hi = i == 0 ? p : Vector3.Max(hi, p);
                }
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    // Added with every ParticleSystem; holds the particle material.
    public sealed class ParticleSystemRenderer : Renderer { }
}
