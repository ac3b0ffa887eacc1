using System.Collections.Generic;
using UnityEngine;

namespace AirFight
{
    /// <summary>Mesh splitting. A shattered visual piece (for example a wing half) is cut into three along
    /// its longest bounds axis and each shard becomes a free Debris body flung away from the impact. A
    /// local hit instead cuts out the triangles inside a test region and drops them as one piece. Meshes
    /// that are not readable are detached whole (shatter) or skipped (local cut).</summary>
    public static class Breakup
    {
        public const float MinAltitude = -100f;
        /// <summary>
        /// Number of slices Split cuts each mesh into along its longest axis.
        /// </summary>
        const int BinsPerShell = 3;

        /// <summary>
        /// Keyed by MeshFilter instance ID. Only this class writes here, and it only ever adds.
        /// </summary>
        static readonly Dictionary<int, Mesh>                          _originalMesh = new Dictionary<int, Mesh>();
        static int                                                     _active;
        static Material                                                _fallback;

        /// <summary>Number of live shards, counted through ShardBorn and ShardDied.</summary>
        public static int ActiveShards => _active;
        public static void ShardBorn() { _active++; }
        /// <summary>
        /// Clamped at zero, so an extra ShardDied cannot drive the count negative.
        /// </summary>
        public static void ShardDied() { _active = Mathf.Max(0, _active - 1); }

        /// <summary>Record a filter's original mesh the first time it is cut, so RestoreVisual can put it
        /// back.</summary>
        static void Remember(MeshFilter mf, Mesh mesh)
        {
            if (mf == null || mesh == null) return;
            int id = mf.GetInstanceID();
            // Only the first mesh seen per filter is kept, so after repeated cuts RestoreVisual
            // still returns the mesh from before any damage.
            if (!_originalMesh.ContainsKey(id)) _originalMesh[id] = mesh;
        }

        /// <summary>
        /// Checks t and each parent up to, but not including, the airframe. A "Gear" above the
        /// airframe is not seen.
        /// </summary>
        static bool UnderGear(Transform t, Transform airframe)
        {
            for (Transform c = t; c != null && c != airframe; c = c.parent)
                if (c.name == "Gear") return true;
            return false;
        }

        /// <summary>Put the aircraft back together: restore every remembered visual mesh, re-enable the
        /// renderers and show its gear again.</summary>
        public static void RestoreVisual(Aircraft ac)
        {
            var visual = ac.transform.Find("Visual");
            if (visual == null) return;
            // Visual is reactivated first because ShatterAll deactivates it.
            visual.gameObject.SetActive(true);
            // Passing true includes inactive children.
            foreach (var mf in visual.GetComponentsInChildren<MeshFilter>(true))
            {
                // Filters that were never cut or split keep their current mesh. Renderers outside
                // Visual are not re-enabled here.
                if (_originalMesh.TryGetValue(mf.GetInstanceID(), out var orig) && orig != null)
                {
                    // A cut mesh that the original replaces goes, unless the part is hidden: a hidden
                    // part's mesh may ride on a debris piece.
                    var cut = mf.sharedMesh;
                    if (cut != null && cut != orig && mf.GetComponent<MeshRenderer>()?.enabled == true) Object.Destroy(cut);
                    mf.sharedMesh = orig;
                }
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr != null) mr.enabled = true;
            }
            var gear = ac.transform.Find("Gear");
            if (gear != null) gear.gameObject.SetActive(true);
        }

        static Material Fallback
        {
            get
            {
                // If none of the shaders exists, _fallback stays null, the lookup is retried on
                // the next call, and callers get null.
                if (_fallback == null)
                {
                    var sh = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Unlit/Color");
                    if (sh != null) _fallback = new Material(sh) { color = new Color(0.38f, 0.40f, 0.42f) };
                }
                return _fallback;
            }
        }

        /// <summary>Shed the piece under the point of impact.
        /// Every visual triangle whose centre lies within a sphere around the contact point (its radius
        /// grows with severity) is cut out and falls as debris. If the sphere catches nothing, the cut is
        /// retried with a one-metre sphere around the nearest visual bounds corner. Returns 1 if anything
        /// was shed, otherwise 0.</summary>
        public static int Shed(Aircraft ac, Vector3 contactWorld, Vector3 impactDir, float severity,
                               string zone)
        {
            var visual = ac.transform.Find("Visual");
            if (visual == null) return 0;
            severity = Mathf.Clamp01(severity);

            Vector3 contactLocal = ac.transform.InverseTransformPoint(contactWorld);
            // Example: severity 0.5 gives a radius of 0.975 in aircraft-space units.
            float radius = Mathf.Lerp(0.55f, 1.40f, severity);
            int shed = Cut(ac, contactWorld, impactDir, severity, p => (p - contactLocal).sqrMagnitude <= radius * radius);
            if (shed == 0)
            {
                // The retry centre is a bounds corner, not a point on the surface. The test below
                // uses a radius of 1.
                var hitPoint = NearestSkinPoint(visual, ac, contactLocal);
                shed = Cut(ac, ac.transform.TransformPoint(hitPoint), impactDir, severity,
                    p => (p - hitPoint).sqrMagnitude <= 1.0f);
            }
            // Returns 1 or 0, not the triangle count that Cut reports.
            return shed <= 0 ? 0 : 1;
        }

        /// <summary>The bounds corner of an enabled visual mesh nearest to the impact sample, in aircraft
        /// space. Returns the sample itself if no mesh can be read.</summary>
        static Vector3 NearestSkinPoint(Transform visual, Aircraft ac, Vector3 localPoint)
        {
            Vector3 best = localPoint;
            float bestSq = float.MaxValue;
            // Inactive objects and renderers disabled by earlier cuts are skipped, so a part that
            // is already gone cannot be chosen.
            foreach (var mr in visual.GetComponentsInChildren<MeshRenderer>())
            {
                if (!mr.enabled) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var toAircraft = ac.transform.worldToLocalMatrix * mr.transform.localToWorldMatrix;
                var bounds = mf.sharedMesh.bounds;
                // The three bits of c pick min or max on x, y and z. For example, c = 5 gives max
                // x, min y and max z.
                for (int c = 0; c < 8; c++)
                {
                    var corner = new Vector3((c & 1) == 0 ? bounds.min.x : bounds.max.x,
                                              (c & 2) == 0 ? bounds.min.y : bounds.max.y,
                                              (c & 4) == 0 ? bounds.min.z : bounds.max.z);
                    var p = toAircraft.MultiplyPoint3x4(corner);
                    float d = (p - localPoint).sqrMagnitude;
                    if (d < bestSq) { bestSq = d; best = p; }
                }
            }
            return best;
        }

        /// <summary>Catastrophic loss: EVERY enabled mesh renderer of the aircraft outside the gear is split
        /// into shards (or detached whole), then Visual and Gear are hidden. Returns the number of pieces
        /// spawned.</summary>
        public static int ShatterAll(Aircraft ac, Vector3 contactWorld, Vector3 impactDir, float severity,
            bool calm)
        {
            int shed = 0;
            // Snapshot first: Split() disables each source renderer as it goes.
            foreach (var r in new List<MeshRenderer>(ac.GetComponentsInChildren<MeshRenderer>()))
            {
                // Gear parts are not split; they vanish with the Gear object below.
                if (!r.enabled || r.GetComponent<MeshFilter>() == null || UnderGear(r.transform, ac.transform))
                    continue;
                shed += Split(ac, r, contactWorld, impactDir, severity, calm);
            }
            var visual = ac.transform.Find("Visual");
            // Visual and Gear are hidden after the loop, so anything not turned into debris
            // disappears. RestoreVisual turns both back on.
            if (visual != null) visual.gameObject.SetActive(false);
            var gear = ac.transform.Find("Gear");
            if (gear != null) gear.gameObject.SetActive(false);
            return shed;
        }

        /// <summary>Cut away the part of the visual that lies inside <paramref name="localBox"/> (aircraft
        /// space) and let it fall. Returns 0 if nothing readable qualifies.</summary>
        public static int ShedModule(Aircraft ac, Bounds localBox, Vector3 contactWorld)
        {
            // Always cuts at full severity. The region is a box in aircraft space.
            return Cut(ac, contactWorld, -ac.transform.forward, 1f, localBox.Contains);
        }

        /// <summary>The shared cut. A triangle goes to the falling piece when its centroid (in aircraft
        /// space) passes <paramref name="insideTest"/>, otherwise it stays on the aircraft. All cut-out
        /// triangles become one debris body that takes the material of the part that lost the most and is
        /// flung from the aircraft. Returns the number of triangles shed.</summary>
        static int Cut(Aircraft ac, Vector3 contactWorld, Vector3 impactDir, float severity, System.Func<Vector3, bool> insideTest)
        {
            var visual = ac.transform.Find("Visual");
            if (visual == null) return 0;
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var idx = new List<int>();
            Material mat = null;
            int best = -1;

            // Only active, enabled renderers under Visual take part. Parts that an earlier cut
            // consumed fully are already disabled.
            foreach (var r in visual.GetComponentsInChildren<MeshRenderer>())
            {
                if (!r.enabled) continue;
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                Mesh m = mf.sharedMesh;
                // Parts with CPU-unreadable meshes or several submeshes are left untouched,
                // because the piece carries a single material.
                if (!m.isReadable || m.subMeshCount != 1) continue;
                Vector3[] sv = m.vertices, sn = m.normals;
                Vector2[] su = m.uv;
                var src = m.triangles;
                if (src == null || src.Length < 3) continue;
                Matrix4x4 toAircraft = ac.transform.worldToLocalMatrix * r.transform.localToWorldMatrix;
                var shed = new List<int>(); var kept = new List<int>();
                // Trailing indices that do not make a full triangle are ignored.
                for (int t = 0; t + 2 < src.Length; t += 3)
                {
                    int a = src[t], b = src[t + 1], c = src[t + 2];
                    // Triangles with out-of-range indices are dropped from both lists, so they
                    // also disappear from the part that stays.
                    if (a >= sv.Length || b >= sv.Length || c >= sv.Length) continue;
                    Vector3 p0 = toAircraft.MultiplyPoint3x4(sv[a]), p1 = toAircraft.MultiplyPoint3x4(sv[b]), p2 = toAircraft.MultiplyPoint3x4(sv[c]);
                    // shed collects the triangles that pass the test and fall; kept collects the
                    // triangles that stay on the aircraft.
                    var target = insideTest((p0 + p1 + p2) / 3f) ? shed : kept;
                    target.Add(a); target.Add(b); target.Add(c);
                }
                // A part with nothing inside is neither changed nor remembered.
                if (shed.Count == 0) continue;
                if (Capture.ZoneDump)
                    Debug.Log($"[Cut] {r.name,-24} cut {shed.Count/3,6}/{src.Length/3,6} tris  " +
                              $"outside {kept.Count/3,6}");

                // The original mesh is remembered before it is replaced. If fewer than three
                // indices stay, the renderer is hidden instead.
                if (kept.Count >= 3)
                {
                    Remember(mf, m); mf.sharedMesh = Subset(m, sv, sn, su, kept, m.name + "_cut");
                    // An earlier cut of this part is replaced: it goes, the remembered original stays.
                    if (m != mf.sharedMesh && m != _originalMesh[mf.GetInstanceID()]) Object.Destroy(m);
                }
                else { Remember(mf, m); r.enabled = false; }   // fully consumed: nothing of this part stays on

                // Each part has its own index space, so the map is per part. Vertices become
                // aircraft-space so parts under different transforms join in one mesh.
                var map = new Dictionary<int, int>();
                foreach (int o in shed)
                {
                    if (!map.TryGetValue(o, out int ni))
                    {
                        ni = verts.Count; map[o] = ni;
                        verts.Add(toAircraft.MultiplyPoint3x4(sv[o]));
                        normals.Add(sn != null && o < sn.Length ? toAircraft.MultiplyVector(sn[o]).normalized : Vector3.up);
                        uvs.Add(su != null && o < su.Length ? su[o] : Vector2.zero);
                    }
                    idx.Add(ni);
                }
                int count = shed.Count / 3;
                // The material comes from the part that lost the most triangles. On a tie the
                // earlier part is kept.
                if (count > best) { best = count; mat = MaterialOf(r); }
            }

            if (idx.Count < 3) return 0;   // nothing was actually inside the test region

            int shedTris = idx.Count / 3;

            Vector3 centroid = Vector3.zero;
            for (int i = 0; i < verts.Count; i++) centroid += verts[i];
            centroid /= verts.Count;
            for (int i = 0; i < verts.Count; i++) verts[i] -= centroid;   // pivot at its own centre

            var sm = new Mesh { name = ac.name + "_shed" };
            // 16-bit indices only reach 65535 vertices, so larger pieces use 32-bit indices.
            sm.indexFormat = verts.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            sm.SetVertices(verts); sm.SetNormals(normals); sm.SetUVs(0, uvs);
            sm.SetTriangles(idx, 0);
            sm.RecalculateBounds();

            // ---- spawn it on debris physics ----------------------------------------------------------
            var go = new GameObject(ac.name + "_shed");
            // The vertices are in aircraft space, re-centred on the centroid. Placing the object
            // at the centroid with the aircraft's rotation lines the piece up with where it was
            // cut.
            go.transform.position = ac.transform.TransformPoint(centroid);
            go.transform.rotation = ac.transform.rotation;
            go.AddComponent<MeshFilter>().sharedMesh = sm;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat != null ? mat : Fallback;

            Vector3 outward = (go.transform.position - ac.transform.position);
            // Example: an offset of (2, 4, 1) becomes (2, 1.2, 1) before normalising.
            outward.y *= 0.3f;                              // mostly sideways
            // A piece centred within 0.1 of the aircraft origin has no usable outward direction,
            // so it is thrown to the right.
            if (outward.sqrMagnitude < 0.01f) outward = ac.transform.right;
            outward.Normalize();
            // Example: at 100 m/s the piece keeps 88 m/s, gains 6 outward and 3 downward, and the
            // total is capped at 160.
            Vector3 fling = ac.Velocity * 0.88f + outward * 6f;
            fling += Vector3.down * 3f;
            if (fling.magnitude > 160f) fling = fling.normalized * 160f;
            // The spin is 45 to 130 around an axis near the outward direction.
            go.AddComponent<Debris>().Init(fling, (outward + Random.insideUnitSphere * 0.45f).normalized * Random.Range(45f, 130f), 24f, false);
            Fx.Impact(contactWorld, outward, Mathf.Clamp01(severity) * 0.9f);
            return shedTris;
        }

        /// <summary>Copy chosen triangles into a new mesh, remapping the vertices so it holds only the ones
        /// it uses. Returns the source mesh if fewer than three vertices remain.</summary>
        static Mesh Subset(Mesh src, Vector3[] sv, Vector3[] sn, Vector2[] su, List<int> idx, string name)
        {
            var map = new Dictionary<int, int>();
            var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>();
            var tris = new List<int>(idx.Count);
            for (int k = 0; k < idx.Count; k++)
            {
                int o = idx[k];
                if (!map.TryGetValue(o, out int ni))
                {
                    ni = verts.Count; map[o] = ni;
                    verts.Add(sv[o]);
                    normals.Add(sn != null && o < sn.Length ? sn[o] : Vector3.up);
                    uvs.Add(su != null && o < su.Length ? su[o] : Vector2.zero);
                }
                tris.Add(ni);
            }
            if (verts.Count < 3) return src;   // removing it would leave a zero-area mesh

            var mesh = new Mesh { name = name };
            mesh.indexFormat = verts.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(verts); mesh.SetNormals(normals); mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Split one renderer's mesh into equal slices along the longest axis of its bounds and
        /// spawn each non-empty slice as a shard. Unreadable meshes, or ones that yield no shard, are
        /// detached whole. Returns the number of pieces spawned.</summary>
        static int Split(Aircraft ac, MeshRenderer r, Vector3 contactWorld, Vector3 impactDir, float severity, bool calm)
        {
            // Callers must pass a renderer that has a MeshFilter; ShatterAll checks this.
            var mf = r.GetComponent<MeshFilter>();
            Mesh m = mf.sharedMesh;
            if (m == null) return 0;
            Remember(mf, m);
            // The source is hidden before any shard spawns, so the part never shows alongside its
            // pieces.
            r.enabled = false;
            // Unreadable meshes give no triangles and are detached whole below.
            int[] src = m.isReadable ? m.triangles : null;
            if (src == null || src.Length < 3 || src.Length % 3 != 0)
            {
                DetachWhole(ac, r, contactWorld, impactDir, severity, calm);
                return 1;
            }
            Vector3[] sv = m.vertices, sn = m.normals;
            Vector2[] su = m.uv;
            var bounds = m.bounds;

            // The longest bounds axis is chosen; on a tie x wins over y, and y over z.
            int axis = 0;
            float length = bounds.size.x;
            if (bounds.size.y > length) { axis = 1; length = bounds.size.y; }
            if (bounds.size.z > length) { axis = 2; length = bounds.size.z; }
            float start = axis == 0 ? bounds.min.x : axis == 1 ? bounds.min.y : bounds.min.z;
            // The 0.02 floor keeps the step above zero for flat meshes. Example: a length of 6
            // gives slices of 2.
            float step = Mathf.Max(length, 0.02f) / BinsPerShell;

            var bins = new List<int>[BinsPerShell];
            for (int k = 0; k < BinsPerShell; k++) bins[k] = new List<int>();
            for (int t = 0; t + 2 < src.Length; t += 3)
            {
                int a = src[t], b = src[t + 1], c = src[t + 2];
                if (a >= sv.Length || b >= sv.Length || c >= sv.Length) continue;
                Vector3 centre = (sv[a] + sv[b] + sv[c]) / 3f;
                float along = axis == 0 ? centre.x : axis == 1 ? centre.y : centre.z;
                // The clamp puts a centre lying exactly on the max edge (index 3) into the last
                // slice.
                int bin = Mathf.Clamp(Mathf.FloorToInt((along - start) / step), 0, BinsPerShell - 1);
                bins[bin].Add(a); bins[bin].Add(b); bins[bin].Add(c);
            }

            int spawned = 0;
            for (int k = 0; k < BinsPerShell; k++)
            {
                if (bins[k].Count < 3) continue;
                var shard = BuildShard(sv, sn, su, bins[k], r.name + "_shard" + k, out Vector3 centroid);
                if (shard == null) continue;
                Spawn(ac, r, shard, centroid, contactWorld, impactDir, severity, calm);
                spawned++;
            }
            // If every slice was too small, the part still falls as one piece, so something is
            // always spawned.
            if (spawned == 0)
            {
                DetachWhole(ac, r, contactWorld, impactDir, severity, calm);
                spawned = 1;
            }
            return spawned;
        }

        /// <summary>Build a standalone shard from the chosen triangles, pivoted at its own centroid (returned
        /// in the source mesh's local space). Returns null if fewer than three vertices are used.</summary>
        static Mesh BuildShard(Vector3[] sv, Vector3[] sn, Vector2[] su, List<int> idx, string name, out Vector3 centroid)
        {
            // The centroid is in the source mesh's local space; Spawn maps it to world space.
            centroid = Vector3.zero;
            var map = new Dictionary<int, int>();
            var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int k = 0; k < idx.Count; k++)
            {
                int o = idx[k];
                if (!map.TryGetValue(o, out int ni))
                {
                    ni = verts.Count; map[o] = ni;
                    verts.Add(sv[o]);
                    normals.Add(sn != null && o < sn.Length ? sn[o] : Vector3.up);
                    uvs.Add(su != null && o < su.Length ? su[o] : Vector2.zero);
                }
                tris.Add(ni);
            }
            if (verts.Count < 3) return null;

            for (int i = 0; i < verts.Count; i++) centroid += verts[i];
            centroid /= verts.Count;
            for (int i = 0; i < verts.Count; i++) verts[i] -= centroid;

            // Vertices are set before triangles in this initializer because Unity checks triangle
            // indices against the vertex count.
            var mesh = new Mesh
            {
                name = name,
                indexFormat = verts.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16,
                vertices = verts.ToArray(),
                normals = normals.ToArray(),
                uv = uvs.ToArray(),
                triangles = tris.ToArray()
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Copy the renderer's whole mesh onto a new debris body in its place and hide the original.</summary>
        static void DetachWhole(Aircraft ac, MeshRenderer r, Vector3 contactWorld, Vector3 impactDir, float severity, bool calm)
        {
            var go = new GameObject(r.name + "_piece");
            go.transform.position = r.transform.position;
            go.transform.rotation = r.transform.rotation;
            // The new object has no parent, so localScale set to lossyScale reproduces the part's
            // world size.
            go.transform.localScale = r.transform.lossyScale;
            // The debris shares the part's mesh object instead of getting a copy.
            go.AddComponent<MeshFilter>().sharedMesh = r.GetComponent<MeshFilter>().sharedMesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = MaterialOf(r);
            r.enabled = false;
            LaunchDebris(go, ac, go.transform.position, contactWorld, impactDir, severity, calm);
        }

        /// <summary>Place a shard at its centroid on the source renderer and launch it.</summary>
        static void Spawn(Aircraft ac, MeshRenderer r, Mesh shard, Vector3 localCentroid, Vector3 contactWorld,
            Vector3 impactDir, float severity, bool calm)
        {
            var go = new GameObject(shard.name);
            go.transform.position = r.transform.TransformPoint(localCentroid);
            go.transform.rotation = r.transform.rotation;
            // The shard's vertices are unscaled mesh-local data, so the source's world scale is
            // applied here.
            go.transform.localScale = r.transform.lossyScale;
            go.AddComponent<MeshFilter>().sharedMesh = shard;
            go.AddComponent<MeshRenderer>().sharedMaterial = MaterialOf(r);
            LaunchDebris(go, ac, go.transform.position, contactWorld, impactDir, severity, calm);
        }

        static Material MaterialOf(MeshRenderer r)
        {
            var mats = r.sharedMaterials;
            // Only the first material is used.
            if (mats != null && mats.Length != 0 && mats[0] != null) return mats[0];
            return r.sharedMaterial != null ? r.sharedMaterial : Fallback;
        }

        /// <summary>Fling a piece away from the contact point, carrying part of the aircraft's velocity and
        /// the impact direction; harder hits throw further and spin faster.</summary>
        static void LaunchDebris(GameObject go, Aircraft ac, Vector3 worldPos, Vector3 contactWorld, Vector3 impactDir,
            float severity, bool calm)
        {
            Vector3 away = worldPos - contactWorld;
            // A piece lying on the contact point gets a random direction instead of a zero vector.
            if (away.sqrMagnitude < 0.01f) away = Random.insideUnitSphere;
            away.Normalize();
            // Example at severity 0.5: 15 away from the contact, up to 7.5 random, 8.5 along the
            // impact, and 7 subtracted from y.
            Vector3 fling = ac.Velocity * 0.3f
                            + away * Mathf.Lerp(6f, 24f, severity)
                            + Random.insideUnitSphere * Mathf.Lerp(3f, 12f, severity)
                            + impactDir * Mathf.Lerp(3f, 14f, severity);
            fling.y -= Mathf.Lerp(4f, 10f, severity);
            // Capped at 95, lower than the 160 cap in Cut.
            if (fling.magnitude > 95f) fling = fling.normalized * 95f;
            go.AddComponent<Debris>().Init(fling, Random.insideUnitSphere * Mathf.Lerp(60f, 260f, severity),
                Mathf.Lerp(10f, 16f, severity), calm);
        }
    }
}
