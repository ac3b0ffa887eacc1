using UnityEngine;

namespace AirFight
{
    // ----------------------------------------------------------------------
    //  Fx — procedural effects, no art assets needed:
    //
    //  * textures : smoke puff (fractal noise), soft circle, flash star,
    //               shock ring, spark streak; white, shape in alpha, readable.
    //  * materials: shared, built on first use and rebuilt if destroyed.
    //  * effects  : explosions, bullet impacts, smoke and fire emitters.
    // ----------------------------------------------------------------------
    public static class Fx
    {
        static Texture2D _smokePuff, _softCircle, _star, _shockRing, _spark;
        static Material _smoke, _additive, _tracer, _shock, _flash, _sparkMat;

        public static Texture2D SmokePuff { get { if (_smokePuff == null) _smokePuff = Tex("SmokePuff", 128, 128, Puff); return _smokePuff; } }
        public static Texture2D SoftCircle { get { if (_softCircle == null) _softCircle = Tex("SoftCircle", 128, 128, Soft); return _softCircle; } }
        public static Texture2D Star { get { if (_star == null) _star = Tex("Star", 128, 128, StarAlpha); return _star; } }
        public static Texture2D ShockRing { get { if (_shockRing == null) _shockRing = Tex("ShockRing", 256, 256, Ring); return _shockRing; } }
        public static Texture2D Spark { get { if (_spark == null) _spark = Tex("Spark", 64, 16, Streak); return _spark; } }

        public static Material Smoke { get { if (_smoke == null) _smoke = Mat("AirFight/Smoke", SmokePuff, "Smoke"); return _smoke; } }
        public static Material Additive { get { if (_additive == null) _additive = Mat("AirFight/Additive", SoftCircle, "Additive"); return _additive; } }
        // Tracer ribbons and flashes carry their shape and fade in vertex colours.
        public static Material TracerMat { get { if (_tracer == null) _tracer = Mat("AirFight/Additive", null, "Tracer"); return _tracer; } }
        public static Material ShockMat { get { if (_shock == null) _shock = Mat("AirFight/Additive", ShockRing, "Shock"); return _shock; } }
        static Material FlashMat { get { if (_flash == null) _flash = Mat("AirFight/Additive", Star, "Flash"); return _flash; } }
        static Material SparkMat { get { if (_sparkMat == null) _sparkMat = Mat("AirFight/Additive", Spark, "Spark"); return _sparkMat; } }

        /// <summary>The named shader, else a built-in one: never null, since new Material(null) throws.</summary>
        public static Shader Sh(string name)
        {
            return Shader.Find(name) ?? Shader.Find("Unlit/Color") ?? Shader.Find("Hidden/InternalErrorShader");
        }

        /// <summary>
        /// Detonation: core flash, fire, smoke plume and sparks, a fading light, a shock ring and the
        /// boom. Everything is gone after 4 s.
        /// </summary>
        public static void Explosion(Vector3 pos, float scale)
        {
            var root = new GameObject("Explosion");
            root.transform.position = pos;
            Transform t = root.transform;
            Make("Core", t, Vector3.zero, FlashMat, new Color(1f, 0.95f, 0.82f, 1f), 0f, 7f * scale, 0.25f, 2f * scale).Emit(4);
            Make("Fire", t, Vector3.zero, Additive, new Color(1f, 0.5f, 0.15f, 0.9f), 0f, 4f * scale, 0.9f, 8f * scale).Emit(16);
            Make("Plume", t, Vector3.zero, Smoke, new Color(0.2f, 0.19f, 0.18f, 0.85f), 0f, 6f * scale, 3.5f, 3f * scale).Emit(12);
            Make("Sparks", t, Vector3.zero, SparkMat, new Color(1f, 0.8f, 0.45f, 1f), 0f, 0.6f * scale, 0.7f, 35f * scale).Emit(24);
            var light = root.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.68f, 0.32f);
            light.range = 35f * scale;
            light.intensity = 8f;
            root.AddComponent<LightFade>().Init(light, 8f, 0.5f);
            Shockwave.Spawn(pos, 12f * scale, 0.5f);
            if (AudioFx.I != null) AudioFx.I.PlayExplosion(pos, Mathf.Clamp01(0.4f + 0.25f * scale));
            Object.Destroy(root, 4f);
        }

        /// <summary>Hit sparks in the batched spark pool: fragmenting rounds throw more, incendiary ones burn orange.</summary>
        public static void Impact(Vector3 point, Vector3 normal, float scale, AmmoConfig ammo = null)
        {
            if (Bullets.I == null) return;
            int frags = ammo != null ? ammo.fragmentCount : 2;
            Color c = ammo != null && ammo.incendiary ? new Color(1f, 0.5f, 0.15f) : new Color(1f, 0.85f, 0.55f);
            Bullets.I.AddSparks(point, normal, Mathf.RoundToInt((6 + frags) * scale), c, 18f + 12f * scale, 0.6f + 0.6f * scale);
        }

        /// <summary>A playing smoke emitter on a new child of parent; rate 0 gives bursts only (Emit).</summary>
        public static ParticleSystem MakeSmoke(Transform parent, Vector3 localPos, Color color, float rate, float size, float life)
        {
            return Make("Smoke", parent, localPos, Smoke, color, rate, size, life, 1.5f);
        }

        public static ParticleSystem MakeFire(Transform parent, Vector3 localPos, float rate, float size)
        {
            return Make("Fire", parent, localPos, Additive, new Color(1f, 0.55f, 0.2f, 0.9f), rate, size, 0.6f, 2.5f);
        }

        // Particles live in world space, so a moving emitter leaves a trail.
        static ParticleSystem Make(string name, Transform parent, Vector3 localPos, Material mat, Color color,
                                   float rate, float size, float life, float speed)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.startColor = color;
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f, size * 1.3f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.3f, speed);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = ps.emission; em.rateOverTime = rate;
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = size * 0.25f;
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            ps.Play();
            return ps;
        }

        static Material Mat(string shader, Texture2D tex, string name)
        {
            var m = new Material(Sh(shader)) { name = name };
            if (tex != null) m.mainTexture = tex;
            return m;
        }

        // White texels with the shape in alpha; u and v run -1..1 through the pixel centres. Apply
        // keeps the pixels readable.
        static Texture2D Tex(string name, int w, int h, System.Func<float, float, float> alpha)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = new Color32(255, 255, 255,
                        (byte)(255f * Mathf.Clamp01(alpha((x + 0.5f) / w * 2f - 1f, (y + 0.5f) / h * 2f - 1f))));
            t.SetPixels32(px);
            t.Apply(false);
            return t;
        }

        // Five octaves of noise, thresholded and faded out towards the rim.
        static float Puff(float u, float v)
        {
            float n = 0f, amp = 0.6f, f = 2f;
            for (int o = 0; o < 5; o++)
            {
                n += amp * Mathf.PerlinNoise(u * f + o * 13.7f + 5.3f, v * f + o * 7.3f + 2.1f);
                amp *= 0.5f; f *= 2.1f;
            }
            return Mathf.Clamp01((n - 0.3f) * 1.9f) * Mathf.Clamp01((1f - Mathf.Sqrt(u * u + v * v)) * 2.5f);
        }

        static float Soft(float u, float v)
        {
            float a = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
            return a * a;
        }

        // Hot core, a soft halo and four rays along the axes; the diagonals stay dark.
        static float StarAlpha(float u, float v)
        {
            float r2 = u * u + v * v;
            return Mathf.Exp(-r2 / 0.015f) + 0.35f * Mathf.Exp(-r2 / 0.08f) + 0.8f * Mathf.Max(Ray(u, v), Ray(v, u));
        }

        static float Ray(float along, float across)
        {
            return Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Abs(along)), 0.8f) * Mathf.Exp(-across * across / 0.001f);
        }

        // Rim at 0.8 of the radius: a soft inner glow, a sharp outer edge, an empty middle.
        static float Ring(float u, float v)
        {
            float d = Mathf.Sqrt(u * u + v * v) - 0.8f;
            return Mathf.Exp(-d * d / (d < 0f ? 0.012f : 0.002f));
        }

        // Bright along the middle row, narrowing and fading towards both tips.
        static float Streak(float u, float v)
        {
            float along = 1f - Mathf.Abs(u), w = 0.5f * along + 0.05f;
            return Mathf.Sqrt(along) * Mathf.Exp(-v * v / (w * w));
        }
    }
}
