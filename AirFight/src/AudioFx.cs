using UnityEngine;

namespace AirFight
{
    // ----------------------------------------------------------------------
    //  AudioFx — synthesised soundscape, no audio assets needed:
    //
    //  * engine : a harmonic stack of saw partials over coloured noise,
    //             looped and pitched with RPM.
    //  * gun    : a short filtered-noise burst with a decaying crack,
    //             rate-limited to one shot per 35ms.
    //  * boom   : darkening noise + low tone, with a slow fade.
    //
    //  The engine loop follows the tracked aircraft, falling back to the
    //  GameManager's player when none was given.
    // ----------------------------------------------------------------------
    public class AudioFx : MonoBehaviour
    {
        /// <summary>
        /// Set on every Awake, so if more than one AudioFx exists the last one to wake wins.
        /// </summary>
        public static AudioFx I;
        const int RATE = 44100;

        AudioClip _engine, _gun, _boom;
        AudioSource _engineSrc;   // 2D, looped
        AudioSource _sfxSrc;      // partly 3D, repositioned per shot
        AudioSource _uiSrc;       // 2D, for the player's own guns
        Aircraft _tracked;
        /// <summary>
        /// Shared by every gun in the scene, so a shot from any aircraft blocks all others for
        /// 35ms.
        /// </summary>
        float _gunCooldown;       // 35ms per press (~1700 rpm cap)

        void Awake()
        {
            I = this;
            _engine = BuildEngine();
            _gun = BuildGun();
            _boom = BuildBoom();

            _engineSrc = gameObject.AddComponent<AudioSource>();
            _engineSrc.clip = _engine;
            _engineSrc.loop = true;
            _engineSrc.spatialBlend = 0f;
            _engineSrc.volume = 0f;
            _engineSrc.Play();

            _sfxSrc = gameObject.AddComponent<AudioSource>();
            _sfxSrc.spatialBlend = 0.35f;
            _sfxSrc.rolloffMode = AudioRolloffMode.Logarithmic;
            _sfxSrc.maxDistance = 3000f;

            _uiSrc = gameObject.AddComponent<AudioSource>();
            _uiSrc.spatialBlend = 0f;
        }

        public void TrackPlayer(Aircraft ac) { _tracked = ac; }

        void Update()
        {
            // Goes negative while idle. PlayGun plays only once it is at or below zero.
            _gunCooldown -= Time.deltaTime;
            // Retried every frame while nothing is tracked, so a player created after Awake is
            // picked up.
            if (_tracked == null && GameManager.I != null) _tracked = GameManager.I.player;

            // Cut to silence at once with no fade; a fade only applies while something is tracked.
            if (_tracked == null) { _engineSrc.volume = 0f; return; }
            bool alive = _tracked.alive;
            float rpm = Mathf.Clamp01(_tracked.EngineRpm01);
            // Examples: rpm 0 gives pitch 0.58, rpm 0.5 gives 1.05 and rpm 1 gives 1.52. A dead
            // aircraft plays at half that.
            _engineSrc.pitch = Mathf.Lerp(0.58f, 1.52f, rpm) * (alive ? 1f : 0.5f);
            // Moves a fraction of deltaTime*3 toward the target each frame: about 5% per frame at
            // 60 fps.
            _engineSrc.volume = Mathf.Lerp(_engineSrc.volume, alive ? 0.42f : 0.15f,
                                           Time.deltaTime * 3f);
        }

        public void PlayGun(Vector3 pos, bool isPlayer)
        {
            if (_gunCooldown > 0f) return;
            _gunCooldown = 0.035f;
            // The player's own shots go through the 2D source, so they do not pan or fade with
            // distance.
            if (isPlayer) _uiSrc.PlayOneShot(_gun, 0.30f);
            else { _sfxSrc.transform.position = pos; _sfxSrc.PlayOneShot(_gun, 0.55f); }
        }

        public void PlayExplosion(Vector3 pos, float volume = 0.9f)
        {
            _sfxSrc.transform.position = pos;
            _sfxSrc.PlayOneShot(_boom, volume);
        }

        // ----------------------------------------------------------------
        //  Synthesis
        // ----------------------------------------------------------------

        // engine: harmonic stack of saw partials at the firing rate, each
        // weighted less than the one below, plus low-frequency Perlin noise
        // for combustion chatter and a slow amplitude wobble.
        static AudioClip BuildEngine()
        {
            // A two-second loop of 88200 samples. Each partial (58 to 348 Hz) and the 21 Hz wobble
            // complete whole cycles in two seconds.
            int n = RATE * 2;
            var buf = new float[n];
            float firing = 58f;
            // partial weights, falling off with order
            float[] w = { 1f, 0.55f, 0.35f, 0.22f, 0.14f, 0.09f };
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / RATE;
                float s = 0f;
                for (int k = 0; k < w.Length; k++)
                {
                    float f = firing * (k + 1);
                    // saw partial so harmonics are dense
                    float ph = t * f; ph -= Mathf.Floor(ph);
                    s += (ph * 2f - 1f) * w[k];
                }
                // combustion chatter: low-frequency noise
                s += (Mathf.PerlinNoise(t * 90f, 1.3f) - 0.5f) * 0.55f;
                // slow amplitude wobble = uneven firing
                s *= 0.82f + 0.18f * Mathf.Sin(t * Mathf.PI * 2f * 21f);
                // Saw weights sum to 2.35, noise adds at most about 0.28 and the wobble peaks at
                // 1, so the peak is about 2.63 × 0.16 ≈ 0.42 and the clamp rarely acts.
                buf[i] = Mathf.Clamp(s * 0.16f, -1f, 1f);
            }
            var clip = AudioClip.Create("engine", n, 1, RATE, false);
            clip.SetData(buf, 0);
            return clip;
        }

        // gun burst: low-passed noise under a fast exponential decay, plus a
        // decaying sine crack.
        static AudioClip BuildGun()
        {
            // 0.13 s at 44100 Hz is 5733 samples.
            int n = Mathf.RoundToInt(RATE * 0.13f);
            var buf = new float[n];
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                // t runs from 0 to 1 over the clip, not in seconds, so the decay rates scale with
                // the clip length.
                float t = (float)i / n;
                float noise = UnityEngine.Random.Range(-1f, 1f);
                lp = Mathf.Lerp(lp, noise, 0.35f);    // cheap low-pass
                float env = Mathf.Exp(-t * 26f);
                // The phase steps 0.19 rad per sample, about 1334 Hz at 44100 Hz.
                float crack = Mathf.Sin(i * 0.19f) * Mathf.Exp(-t * 30f) * 0.4f;
                buf[i] = Mathf.Clamp((lp * 0.85f + crack) * env, -1f, 1f);
            }
            var clip = AudioClip.Create("gun", n, 1, RATE, false);
            clip.SetData(buf, 0);
            return clip;
        }

        static AudioClip BuildBoom()
        {
            // 1.1 s is 48510 samples. The noise uses Unity's global Random, so every run builds a
            // different clip.
            int n = Mathf.RoundToInt(RATE * 1.1f);
            var buf = new float[n];
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                float noise = UnityEngine.Random.Range(-1f, 1f);
                // The low-pass coefficient slides from 0.18 to 0.02 across the clip, so the noise
                // gets duller as it fades.
                lp = Mathf.Lerp(lp, noise, Mathf.Lerp(0.18f, 0.02f, t));
                float env = Mathf.Exp(-t * 4.2f);
                float tone = Mathf.Sin(t * 60f) * 0.25f * Mathf.Exp(-t * 9f);
                buf[i] = Mathf.Clamp((lp * 1.4f + tone) * env, -1f, 1f);
            }
            var clip = AudioClip.Create("boom", n, 1, RATE, false);
            clip.SetData(buf, 0);
            return clip;
        }
    }
}
