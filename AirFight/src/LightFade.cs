/*
 * Two short-lived visual effects, each advanced every frame by Time.deltaTime. LightFade dims a
 * given light to zero over a set duration and adds a slight flicker, but does nothing until Init
 * supplies the light. Shockwave.Spawn builds an object with a shared quad and its own copy of
 * Fx.ShockMat. Each frame the quad grows, turns to match the main camera's rotation and fades, and
 * the object is destroyed just after the duration.
 */
using UnityEngine;

namespace AirFight
{
    public class LightFade : MonoBehaviour
    {
        private Light _l;
        private float _start;
        private float _dur;
        private float _t;

        public void Init(Light l, float intensity, float dur)
        {
            _l = l;
            _start = intensity;
            _dur = dur;
        }

        private void Update()
        {
            if (_l == null) return;
            _t += Time.deltaTime;
            // Progress runs from 0 to 1 and then holds at 1, which leaves the light at zero.
            float a = Mathf.Clamp01(_t / _dur);
            // The brightness falls with the square of the time left. With intensity 8 at half time
            // this gives 8 × 0.25 = 2, and the Perlin term then scales that by roughly 85% to
            // 100%.
            _l.intensity = _start * (1f - a) * (1f - a) * (0.85f + 0.15f * Mathf.PerlinNoise(_t * 34f, 0.3f));
        }
    }

    /// <summary>Expanding camera-facing quad that fades out.</summary>
    public class Shockwave : MonoBehaviour
    {
        private static Mesh _quad;
        private float _t, _dur, _from, _to;
        private Material _mat;
        private Color _c;

        /// <summary>
        /// The mesh is built on first use and then shared by every shockwave.
        /// </summary>
        private static Mesh Quad()
        {
            if (_quad != null) return _quad;
            _quad = new Mesh { name = "ShockQuad" };
            _quad.vertices = new[] {
                new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) };
            _quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            _quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            _quad.RecalculateBounds();
            return _quad;
        }

        public static void Spawn(Vector3 pos, float radius, float dur)
        {
            var go = new GameObject("Shockwave");
            go.transform.position = pos;
            go.AddComponent<MeshFilter>().sharedMesh = Quad();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Fx.ShockMat) { hideFlags = HideFlags.DontSave };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            var sw = go.AddComponent<Shockwave>();
            sw._mat = mr.sharedMaterial;
            sw._to = radius;
            // The quad starts at 16% of the final size, so radius 10 grows from 1.6 to 10.
            sw._from = radius * 0.16f;
            sw._dur = Mathf.Max(0.1f, dur);
            sw._c = new Color(1.0f, 0.96f, 0.88f, 0.75f);
            sw._mat.color = sw._c;
            Destroy(go, dur + 0.1f);
        }

        private void Update()
        {
            if (_mat == null) return;
            _t += Time.deltaTime;
            float a = Mathf.Clamp01(_t / _dur);
            // This is an ease-out curve. At a = 0.5, e = 0.75, so the radius-10 quad is already
            // 1.6 + 0.75 × 8.4 = 7.9.
            float e = 1f - (1f - a) * (1f - a);
            float s = Mathf.Lerp(_from, _to, e);
            transform.localScale = new Vector3(s, s, s);
            // face the camera
            var cam = Camera.main;
            if (cam != null) transform.rotation = cam.transform.rotation;
            Color c = _c;
            // The alpha fades from 0.75 with the same squared curve as the light.
            c.a = _c.a * (1f - a) * (1f - a);
            _mat.color = c;
        }

        // The material copy is this shockwave's own: it goes with it.
        private void OnDestroy() { if (_mat != null) Destroy(_mat); }
    }
}
