/*
 * Scatters a fixed, seeded set of translucent puffs around the world origin in Init and keeps them
 * as quads in one mesh that this component creates and owns. LateUpdate counts frames and calls
 * Rebuild on every sixth one. Rebuild regenerates every vertex, colour, UV and index from the main
 * camera's current position and axes. Nothing shows until Init runs, because Rebuild returns early
 * when there is no puff array or no main camera.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AirFight
{
    // Cloud layer at ~3.3–5 km: camera-facing billboard puffs in one dynamic mesh,
    // sorted back to front and rebuilt every few frames.
    public class CloudLayer : MonoBehaviour
    {
        /// <summary>
        /// One cloud puff: world-space centre, half-width of its quad, and the vertex alpha used
        /// for its whole quad.
        /// </summary>
        private struct Puff
        {
            public Vector3 pos;
            public float size;
            public float alpha;
        }

        private Puff[] _puffs;
        private Mesh _mesh;
        private Material _mat;
        /// <summary>
        /// Frame counter that only drives the every-sixth-frame rebuild in LateUpdate.
        /// </summary>
        private int _frame;

        public void Init(int count, Material mat)
        {
            _mat = mat;
            _puffs = new Puff[count];
            // The fixed seed gives the same layout on every Init call with the same count.
            var rng = new System.Random(777);
            for (int i = 0; i < count; i++)
            {
                float th = (float)rng.NextDouble() * Mathf.PI * 2f;
                // The radius is uniform over 900–12,900 m, so puffs are denser per unit area near
                // the centre than at the rim.
                float r = 900f + (float)rng.NextDouble() * 12000f;
                float height = 3300f + (float)rng.NextDouble() * 1800f;
                _puffs[i] = new Puff {
                    pos = new Vector3(Mathf.Cos(th) * r, height, Mathf.Sin(th) * r),
                    size = 380f + (float)rng.NextDouble() * 620f,
                    alpha = 0.14f + (float)rng.NextDouble() * 0.2f
                };
            }

            _mesh = new Mesh { name = "Clouds" };
            // Each puff adds four vertices, so with 16-bit indices any count above 16,383 puffs
            // would pass 65,535 vertices.
            _mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            _mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Builds at once so clouds appear before the first sixth frame; with no main camera
            // yet, the mesh stays empty until a later rebuild succeeds.
            Rebuild();
        }

        private void LateUpdate()
        {
            _frame++;
            // Rebuilds on frames 6, 12, 18 and so on; in between, the quads keep facing the camera
            // orientation from the last rebuild.
            if (_frame % 6 == 0) Rebuild();
        }

        private void Rebuild()
        {
            var cam = Camera.main;
            if (cam == null || _puffs == null) return;
            Vector3 camPos = cam.transform.position;

            var order = new List<int>(_puffs.Length);
            for (int i = 0; i < _puffs.Length; i++) order.Add(i);
            // Comparing b against a sorts farthest first, so later quads in index order are nearer
            // and draw over farther ones; squared distance keeps the same order without square
            // roots.
            order.Sort((a, b) => (_puffs[b].pos - camPos).sqrMagnitude.CompareTo((_puffs[a].pos - camPos).sqrMagnitude));

            Vector3 right = cam.transform.right;
            Vector3 upv = cam.transform.up;

            int vc = _puffs.Length * 4;
            var v = new Vector3[vc];
            var col = new Color[vc];
            var uv = new Vector2[vc];
            var tri = new int[_puffs.Length * 6];

            for (int n = 0; n < order.Count; n++)
            {
                var p = _puffs[order[n]];
                float sz = p.size;
                // Example: the third sorted puff (n=2) fills vertices 8–11 and indices 12–17; each
                // quad spans 2*sz on each side.
                int vi = n * 4;
                // 4 corners of a camera-facing quad.
                v[vi + 0] = p.pos - right * sz - upv * sz;
                v[vi + 1] = p.pos + right * sz - upv * sz;
                v[vi + 2] = p.pos + right * sz + upv * sz;
                v[vi + 3] = p.pos - right * sz + upv * sz;

                var white = new Color(1f, 1f, 1f, p.alpha);
                col[vi + 0] = white;
                col[vi + 1] = white;
                col[vi + 2] = white;
                col[vi + 3] = white;

                uv[vi + 0] = new Vector2(0f, 0f);
                uv[vi + 1] = new Vector2(1f, 0f);
                uv[vi + 2] = new Vector2(1f, 1f);
                uv[vi + 3] = new Vector2(0f, 1f);

                int ti = n * 6;
                tri[ti + 0] = vi + 0; tri[ti + 1] = vi + 1; tri[ti + 2] = vi + 2;
                tri[ti + 3] = vi + 0; tri[ti + 4] = vi + 2; tri[ti + 5] = vi + 3;
            }

            // Cleared first so stale triangles never index past the newly assigned vertex arrays.
            _mesh.Clear();
            _mesh.vertices = v;
            _mesh.colors = col;
            _mesh.uv = uv;
            _mesh.triangles = tri;
            // Bounds are recomputed so culling follows the moved corners.
            _mesh.RecalculateBounds();
        }
    }
}
