/*
 * Measures each frame's script, render and present time from three stamps: the frame start from
 * FrameClock, the end of LateUpdate, and the moment the measured camera finishes rendering. Every
 * half second it also counts lights, triangles, particles and other scene objects, then rebuilds
 * the corner readout and a log line. Because the post-render stamp lands after LateUpdate, Update
 * works out the previous frame's times. It also tracks FPS and a windowed minimum, logs when a
 * stall begins, turns vsync off after a long stall, and may start a one-time coroutine that
 * switches effects off in turn. OnGUI draws the text during repaint only.
 */
using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// A small FPS and live-object readout in the corner, for finding out what
    /// is actually dragging the frame rate down. Toggle with F3; the effect
    /// switches behind it are on the other keys listed below.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    public class PerfOverlay : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so if there are several overlays, the last one to wake is the one reached
        /// through here.
        /// </summary>
        public static PerfOverlay I;

        /// <summary>
        /// _acc and _frames collect the unscaled time and frame count of the current FPS period.
        /// _window times the reset of the minimum FPS, and _refresh counts down to the next scene
        /// sample.
        /// </summary>
        float _acc, _frames;
        float _window, _refresh;
        int _fps;
        bool _show = true;

        int _lights;
        int _tris;
        int _renderers;
        int _bullets;
        string _text;
        GUIStyle _st;
        Texture2D _bg;
        PostFx _post;

        public bool Visible => _show;
        public int Fps => _fps;
        public int MinFps => _minFps;
        public float ScriptMs => _scriptMs;
        public float RenderMs => _renderMs;
        public float PresentMs => _presentMs;

        /// <summary>
        /// Looks for PostFx and Camera on this object first, then falls back to any PostFx in the
        /// scene and Camera.main. The camera chosen here is the only one AfterRender stamps.
        /// </summary>
        void Awake()
        {
            I = this;
            _post = GetComponent<PostFx>();
            if (_post == null) _post = FindObjectOfType<PostFx>();
            _cam = GetComponent<Camera>();
            if (_cam == null) _cam = Camera.main;
        }

        /// <summary>
        /// Starts high so the first FPS figure replaces it. Every _minWindow seconds it is reset to
        /// the current FPS, so it shows the lowest half-second figure since the last reset.
        /// </summary>
        int _minFps = 9999;
        float _minWindow = 3f;

        void Update()
        {
            var clock = FrameClock.I;
            float now = Time.realtimeSinceStartup;
            // Uses unscaled time, so pausing or slowing game time does not change any of these
            // figures.
            float frame = Mathf.Max(Time.unscaledDeltaTime, 1e-5f);
            // Without a FrameClock, the frame start is taken as the current time.
            float start = clock != null ? FrameClock.Start : now;
            _hudMs = Hud.GuiMs;
            // Present is the interval closed out in the moment this frame began, which
            // is the one time - first thing next Update - at which the whole interval,
            // including the tail of the previous frame's PostRender, has been recorded.
            if (_tPost > 0 && _prevStart > 0)
            {
                // Example: _prevStart 10.000, _tLate 10.006, _tPost 10.010 and start 10.020, with
                // 1 ms of HUD time, give script 6 ms, render 4 ms and present 9 ms.
                _scriptMs = (_tLate - _prevStart) * 1000f;
                _renderMs = (_tPost - _tLate) * 1000f;
                _presentMs = Mathf.Max(0f, (start - _tPost) * 1000f - _hudMs);
                if (_scriptMs < 0) _scriptMs = 0;
                if (_renderMs < 0) _renderMs = 0;
                // Each post-render stamp is used only once. A frame in which the measured camera
                // did not render keeps the last figures.
                _tPost = -1f;
            }
            _acc += frame; _frames++;
            _window += frame;
            // Example: 30 frames over 0.5 s round to 60 FPS. A period closes only once at least
            // half a second has been collected.
            if (_acc >= 0.5f)
            {
                _fps = Mathf.RoundToInt(_frames / _acc);
                if (_fps < _minFps) _minFps = _fps;
                _acc = 0; _frames = 0;
            }
            if (_window >= _minWindow) { _minFps = _fps; _window = 0f; }
            _refresh -= frame;
            // Scene sampling walks every object of several types, so it runs only twice a second.
            // The text is rebuilt straight after so it shows the new counts.
            if (_refresh <= 0f) { _refresh = 0.5f; SampleScene(); RebuildText(); }

            // Logs only on the frame where present time first rises above 300 ms, not on every
            // stalled frame.
            if (_presentMs > 300f && _prevPresent <= 300f)
                Debug.Log($"[Stall] present={M(_presentMs)} script={M(_scriptMs)} render={M(_renderMs)} " +
                          $"gpu={M(_gpuMs)} cpu={M(_cpuMs)} hz={_hz:0} foc={(Application.isFocused ? 1 : 0)} " +
                          $"vs={QualitySettings.vSyncCount} ps={_particles} live={_particleLive} nearest={(_nearDist < 0 ? -1 : Mathf.RoundToInt(_nearDist))}m " +
                          $"burning={_nearBurn} lights={_lights} tris={_tris} aam={_missiles} bullets={_bullets} debris={_debris}");
            _prevPresent = _presentMs;
            // Any frame at or below 300 ms resets the run, so only an unbroken stall counts toward
            // the vsync change.
            if (_presentMs > 300f) _stallRun += frame; else _stallRun = 0f;
            // With vSyncCount now 0, this branch stays quiet unless vsync is switched back on.
            if (_stallRun > 1.5f && QualitySettings.vSyncCount != 0)
            {
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = 120;
                Debug.Log($"[Heal] present stuck at {M(_presentMs)} ms for {_stallRun:0.0} s -> vsync off" +
                          $" (gpu={M(_gpuMs)} cpu={M(_cpuMs)} hz={_hz:0} foc={(Application.isFocused ? 1 : 0)})");
            }

            // Starts only while Capture.Any holds. Bisect sets _bisected before its first yield,
            // so this runs at most once in the component's lifetime.
            if (Capture.Any && !_bisected && _presentMs > 300f) StartCoroutine(Bisect());

            if (Input.GetKeyDown(KeyCode.F3)) _show = !_show;
            if (Input.GetKeyDown(KeyCode.F4) && _post != null) _post.enabled = !_post.enabled;
            if (Input.GetKeyDown(KeyCode.F5)) HeatHazeGrab.Enabled = !HeatHazeGrab.Enabled;
            if (Input.GetKeyDown(KeyCode.F6) && Bullets.I != null) Bullets.I.lightsEnabled = !Bullets.I.lightsEnabled;
            // Any non-zero setting goes to 0, and 0 goes to 2, so an earlier 4x or 8x is not
            // brought back. F9 works the same way for pixel lights.
            if (Input.GetKeyDown(KeyCode.F7)) QualitySettings.antiAliasing = QualitySettings.antiAliasing > 0 ? 0 : 2;
            if (Input.GetKeyDown(KeyCode.F8)) QualitySettings.shadows =
                QualitySettings.shadows == ShadowQuality.Disable ? ShadowQuality.All : ShadowQuality.Disable;
            if (Input.GetKeyDown(KeyCode.F9)) QualitySettings.pixelLightCount = QualitySettings.pixelLightCount > 0 ? 0 : 2;
        }

        /// <summary>Near-end stamp, runs last in the frame (30000 = after everything else in LateUpdate).</summary>
        void LateUpdate()
        {
            _tLate = Time.realtimeSinceStartup;
            // Captured here rather than in the next Update, where FrameClock.Start would already
            // belong to the new frame. This keeps _prevStart and _tLate on the same frame.
            _prevStart = FrameClock.I != null ? FrameClock.Start : _tLate;
        }

        void SampleScene()
        {
            // CPU/GPU frame times and the display's refresh rate. The present number
            // above is CPU-side blocking; these say whether the GPU is the long pole.
            FrameTimingManager.CaptureFrameTimings();
            var ft = new FrameTiming[1];
            // Only the most recent captured timing is read. If none is ready, the previous GPU and
            // CPU figures stay.
            if (FrameTimingManager.GetLatestTimings(1, ft) > 0)
            {
                _gpuMs = (float)ft[0].gpuFrameTime;
                _cpuMs = (float)ft[0].cpuFrameTime;
            }
            _hz = (float)Screen.currentResolution.refreshRateRatio.value;

            var lights = Object.FindObjectsOfType<Light>();
            int n = 0;
            // Only enabled, non-directional lights count.
            foreach (var l in lights) if (l.enabled && l.type != LightType.Directional) n++;
            _lights = n;
            var mrs = Object.FindObjectsOfType<MeshRenderer>();
            int tris = 0, rend = 0;
            foreach (var mr in mrs)
            {
                // Renderers without a mesh are skipped, so the r count covers only enabled
                // renderers that have a shared mesh.
                if (mr == null || !mr.enabled) continue;
                var mf = mr.GetComponent<MeshFilter>();
                var m = mf != null ? mf.sharedMesh : null;
                if (m == null) continue;
                rend++;
                // Triangles come from the index count of submesh 0 only. For example, 3,600
                // indices add 1,200 triangles.
                tris += (int)(m.GetIndexCount(0) / 3);
            }
            _renderers = rend;
            _tris = tris;
            _bullets = Bullets.I != null ? Bullets.I.ActiveBulletCount : 0;
            _transforms = Object.FindObjectsOfType<Transform>().Length;
            _particles = Object.FindObjectsOfType<ParticleSystem>().Length;
            _debris = Object.FindObjectsOfType<Debris>().Length;
            _missiles = Object.FindObjectsOfType<Missile>().Length;
            _bodies = Object.FindObjectsOfType<Rigidbody>().Length;
            _audio = Object.FindObjectsOfType<AudioSource>().Length;
            int live = 0;
            // Sums live particles only for systems whose own object is active.
            foreach (var ps in Object.FindObjectsOfType<ParticleSystem>())
                if (ps != null && ps.gameObject.activeSelf) live += ps.particleCount;
            _particleLive = live;

            // The aircraft nearest the camera and how many of its parts are
            // burning; both go into the stall log.
            _nearDist = -1f; _nearBurn = 0;
            var cam = _cam;
            if (cam != null)
            {
                foreach (var a in Object.FindObjectsOfType<Aircraft>())
                {
                    if (a == null) continue;
                    float dv = Vector3.Distance(cam.transform.position, a.transform.position);
                    // A distance of -1 means no aircraft has been found yet, so the first one is
                    // always taken. The burning count follows whichever aircraft is nearest.
                    if (_nearDist < 0 || dv < _nearDist)
                    {
                        _nearDist = dv;
                        _nearBurn = a.damageSystem != null ? a.damageSystem.burningCount : 0;
                    }
                }
            }
        }

        // Script, render and present times of the last frame in ms, the HUD's own
        // GUI time, and the stamps they are measured from.
        float _scriptMs, _renderMs, _presentMs, _hudMs, _prevStart, _tLate;
        /// <summary>
        /// Stops the handler from being added twice, or removed when it was never added.
        /// </summary>
        bool _hooked;

        void OnEnable()
        {
            if (_hooked) return;
            // This callback fires for every camera, which is why AfterRender checks for the
            // measured one.
            Camera.onPostRender += AfterRender;
            _hooked = true;
        }

        void OnDisable()
        {
            if (!_hooked) return;
            Camera.onPostRender -= AfterRender;
            _hooked = false;
        }

        /// <summary>The camera that gets measured; the main camera when none sits on this object.</summary>
        Camera _cam;

        /// <summary>Stamps the end of rendering for the measured camera.</summary>
        void AfterRender(Camera c)
        {
            if (c != _cam) return;
            _tPost = Time.realtimeSinceStartup;
        }

        float _tPost = -1f;

        int _transforms, _particles, _debris, _missiles, _bodies, _audio;

        /// <summary>Live particle count, and the nearest aircraft's burning parts and distance.</summary>
        int _particleLive, _nearBurn;
        float _nearDist = -1f;
        /// <summary>Present time of the previous frame, to mark onset.</summary>
        float _prevPresent;
        /// <summary>GPU and CPU frame times from the frame timing manager.</summary>
        float _gpuMs, _cpuMs, _hz;

        /// <summary>Continuous seconds over 300 ms. Feeds the vsync self-heal.</summary>
        float _stallRun;
        /// <summary>
        /// Set once by Bisect and never cleared.
        /// </summary>
        bool _bisected;

        /// <summary>
        /// Example: 0.04 prints "0" and 12.34 prints "12.3".
        /// </summary>
        static string M(float ms) => ms < 0.05f ? "0" : ms.ToString("0.0");

        void RebuildText()
        {
            var haze = HeatHazeGrab.I;
            // Shows "off" when the haze switch is off, "1/N" when a grab happened this frame (N is
            // the whole part of CostFraction), and "idle" otherwise.
            string hazeState = !HeatHazeGrab.Enabled ? "off"
                : haze != null && haze.GrabbingThisFrame ? "1/" + (int)haze.CostFraction
                : "idle";
            // Frame ms comes from the half-second FPS; for example, 60 FPS shows 16.7 ms.
            // Triangles show as 1.25M for 1,250,000 and 48k for 48,500.
            _text = $"FPS {_fps}  min {_minFps}   {(_fps > 0 ? 1000f / _fps : 0f):0.0} ms\n" +
                    $"script {M(_scriptMs)}  render {M(_renderMs)}  present {M(_presentMs)}  hud {M(_hudMs)} ms\n" +
                    $"lights {_lights}  tris {(_tris >= 1000000 ? (_tris/1e6f).ToString("0.00")+"M" : (_tris/1000)+"k")}  r{_renderers}  b{_bullets}\n" +
                    $"obj {_transforms}  ps {_particles}  live {_particleLive}  debris {_debris}  aam {_missiles}\n" +
                    $"post {(_post == null || !_post.enabled ? "off" : "on")}  haze {hazeState}  " +
                    $"msaa {QualitySettings.antiAliasing}x  sh {(QualitySettings.shadows == ShadowQuality.Disable ? "off" : "on")}\n" +
                    "F3 hide F4 post F5 haze F6 flash F7 msaa F8 sh F9 pl";
            // Skipped while FPS is still 0. That is the case at the first rebuild on the first
            // Update, before any half-second period has closed.
            if (_fps > 0)
                Debug.Log($"[Perf] fps={_fps} script={M(_scriptMs)} render={M(_renderMs)} present={M(_presentMs)} hud={M(_hudMs)} " +
                          $"lights={_lights} tris={_tris} rend={_renderers} bullets={_bullets} obj={_transforms} ps={_particles} live={_particleLive} debris={_debris} aam={_missiles} rb={_bodies} " +
                          $"gpu={M(_gpuMs)} cpu={M(_cpuMs)} hz={_hz:0} foc={(Application.isFocused ? 1 : 0)} vs={QualitySettings.vSyncCount}");
        }

        /// <summary>
        /// Turns effects off one at a time and says what the frame cost after
        /// each, then puts everything back. A present figure that only moves
        /// when a switch is thrown names the consumer; one that never moves is
        /// held by the swap itself and no switch can help.
        /// </summary>
        System.Collections.IEnumerator Bisect()
        {
            // Setting the flag before the first yield stops Update, which runs again before this
            // resumes, from starting a second run.
            _bisected = true;
            bool haze = HeatHazeGrab.Enabled;
            bool post = _post != null && _post.enabled;
            ShadowQuality shadows = QualitySettings.shadows;
            int pl = QualitySettings.pixelLightCount;
            int aa = QualitySettings.antiAliasing;
            Debug.Log($"[Bisect] stalled at {_presentMs:0.0} ms, starting");
            // Present time is worked out for the previous frame at each Update, so waiting a few
            // frames lets the logged figure reflect the current settings.
            yield return Settle(2);
            Debug.Log($"[Bisect] base            present={_presentMs:0.0}");

            // The steps add up: each later figure is measured with every earlier switch still off,
            // so a drop belongs to the switch just thrown.
            HeatHazeGrab.Enabled = false;
            yield return Settle(3);
            Debug.Log($"[Bisect] haze off        present={_presentMs:0.0}");

            if (_post != null) _post.enabled = false;
            yield return Settle(3);
            Debug.Log($"[Bisect] post off        present={_presentMs:0.0}");

            QualitySettings.shadows = ShadowQuality.Disable;
            yield return Settle(3);
            Debug.Log($"[Bisect] shadows off     present={_presentMs:0.0}");

            QualitySettings.pixelLightCount = 0;
            yield return Settle(3);
            Debug.Log($"[Bisect] pixel lights 0  present={_presentMs:0.0}");

            var smoke = new System.Collections.Generic.List<GameObject>();
            foreach (var s in Object.FindObjectsOfType<ParticleSystem>())
                if (s != null && s.gameObject.activeSelf) { s.gameObject.SetActive(false); smoke.Add(s.gameObject); }
            yield return Settle(3);
            Debug.Log($"[Bisect] smoke off ({smoke.Count})  present={_presentMs:0.0}");

            QualitySettings.antiAliasing = 0;
            yield return Settle(3);
            Debug.Log($"[Bisect] msaa off        present={_presentMs:0.0}");

            var hiddenRenderers = new System.Collections.Generic.List<MeshRenderer>();
            foreach (var a in Object.FindObjectsOfType<Aircraft>())
            {
                // The player's aircraft stays visible. If GameManager.I is null, every aircraft is
                // hidden.
                if (a == null || a == GameManager.I?.player) continue;
                foreach (var mr in a.GetComponentsInChildren<MeshRenderer>())
                    if (mr.enabled) { mr.enabled = false; hiddenRenderers.Add(mr); }
            }
            yield return Settle(3);
            Debug.Log($"[Bisect] other aircraft off ({hiddenRenderers.Count})  present={_presentMs:0.0}");

            // Settings saved at the start are written back whatever the steps above changed.
            HeatHazeGrab.Enabled = haze;
            if (_post != null) _post.enabled = post;
            QualitySettings.shadows = shadows;
            QualitySettings.pixelLightCount = pl;
            QualitySettings.antiAliasing = aa;
            // Only what this run switched off comes back on.
            foreach (var go in smoke) if (go != null) go.SetActive(true);
            foreach (var mr in hiddenRenderers) if (mr != null) mr.enabled = true;
            Debug.Log("[Bisect] restored");
        }

        /// <summary>
        /// Yields null once per frame, so the caller resumes after that many frames.
        /// </summary>
        System.Collections.IEnumerator Settle(int frames)
        {
            for (int i = 0; i < frames; i++) yield return null;
        }

        void OnGUI()
        {
            if (!_show) return;
            // Drawing only on Repaint skips the layout and input passes that OnGUI also receives.
            if (Event.current.type != EventType.Repaint) return;
            // Covers a repaint that comes before Update's first rebuild.
            if (_text == null) RebuildText();
            // Built lazily here because GUI.skin can only be used inside OnGUI.
            if (_st == null)
            {
                _st = new GUIStyle(GUI.skin.label);
                _st.fontSize = 13;
                _st.alignment = TextAnchor.UpperLeft;
                _st.richText = false;
                _st.normal.textColor = new Color(0.85f, 0.94f, 0.9f, 0.92f);
            }
            if (_bg == null)
            {
                // A single half-transparent black pixel, stretched over the whole panel.
                _bg = new Texture2D(1, 1);
                _bg.SetPixel(0, 0, new Color(0, 0, 0, 0.55f));
                _bg.Apply();
            }
            // The panel sits in the bottom-left corner with a 10 px margin. GUI y counts from the
            // top, so the top edge is Screen.height minus 124 minus 10.
            float w = 470f, h = 124f, x = 10f, y = Screen.height - h - 10f;
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(x, y, w, h), _bg);
            GUI.Label(new Rect(x + 8, y + 6, w - 12, h - 10), _text, _st);
        }
    }
}
