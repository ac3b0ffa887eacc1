/*
 * Adds bloom, vignette and colour grading to the camera image with a shader looked up by name.
 * Each frame OnRenderImage pushes the public fields into the material, then extracts bright pixels
 * into a half-size texture. That texture is blurred and copied down into two smaller tiers, and
 * all three tiers are composited over the source.
 */
using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// Cheap bloom + vignette + colour grading via a custom shader.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public class PostFx : MonoBehaviour
    {
        public float threshold = 1.08f, bloom = 0.62f, exposure = 1.02f;
        public float vignette = 0.32f, saturation = 1.08f, contrast = 1.05f;

        Material _mat;

        void Awake()
        {
            var sh = Shader.Find("AirFight/PostFx");
            // If the shader is not found, _mat stays null and OnRenderImage only copies src to
            // dst.
            if (sh != null) { _mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave }; Apply(); }
        }

        void Apply()
        {
            if (_mat == null) return;
            _mat.SetFloat("_Threshold", threshold);
            _mat.SetFloat("_BloomIntensity", bloom);
            _mat.SetFloat("_Exposure", exposure);
            _mat.SetFloat("_Vignette", vignette);
            _mat.SetFloat("_Saturation", saturation);
            _mat.SetFloat("_Contrast", contrast);
        }

        /// <summary>
        /// Separable blur: each iteration blurs horizontally into a temporary texture of the same
        /// size, then vertically back into rt, so the result ends up in rt.
        /// </summary>
        void Blur(RenderTexture rt, int iterations)
        {
            var tmp = RenderTexture.GetTemporary(rt.width, rt.height, 0, rt.format);
            for (int i = 0; i < iterations; i++)
            {
                _mat.SetVector("_BlurDir", new Vector2(1f, 0f));
                Graphics.Blit(rt, tmp, _mat, 1);
                _mat.SetVector("_BlurDir", new Vector2(0f, 1f));
                Graphics.Blit(tmp, rt, _mat, 1);
            }
            RenderTexture.ReleaseTemporary(tmp);
        }

        // HideAndDontSave keeps the material alive past the camera: it goes with this component.
        void OnDestroy() { if (_mat != null) Destroy(_mat); }

        void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            if (_mat == null) { Graphics.Blit(src, dst); return; }
            // Runs every frame, so changes to the public fields take effect live.
            Apply();

            // A 1920x1080 source gives tiers of 960x540, 480x270 and 240x135; Max(1, …) keeps each
            // tier at least one pixel.
            var w = Mathf.Max(1, src.width / 2);
            var h = Mathf.Max(1, src.height / 2);
            var rtA = RenderTexture.GetTemporary(w, h, 0, src.format);
            var rtB = RenderTexture.GetTemporary(Mathf.Max(1, w / 2), Mathf.Max(1, h / 2), 0, src.format);
            var rtC = RenderTexture.GetTemporary(Mathf.Max(1, w / 4), Mathf.Max(1, h / 4), 0, src.format);

            // bright pass then three blur tiers
            Graphics.Blit(src, rtA, _mat, 0);
            Blur(rtA, 2);
            // A plain Blit downsamples the blurred tier into the next, smaller one.
            Graphics.Blit(rtA, rtB);
            Blur(rtB, 2);
            Graphics.Blit(rtB, rtC);
            Blur(rtC, 3);  // widest tier: wider scatter

            _mat.SetTexture("_BloomTex", rtA);
            _mat.SetTexture("_BloomTex2", rtB);
            _mat.SetTexture("_BloomTex3", rtC);
            // Pass 2 samples all three tiers, so they are released only after this blit.
            Graphics.Blit(src, dst, _mat, 2);

            RenderTexture.ReleaseTemporary(rtA);
            RenderTexture.ReleaseTemporary(rtB);
            RenderTexture.ReleaseTemporary(rtC);
        }
    }
}
