/*
 * Turns touches, or a held mouse when no touches are present, into per-frame flight inputs
 * published through static fields, and draws the matching cockpit overlay with IMGUI. Update
 * resets the momentary values, then passes each pointer through Step. Step lets one pointer at a
 * time own the throttle column, the gun button and the floating stick by remembering its id, and
 * fires one-shot actions on button presses. OnGUI reads the same state to draw the stick, buttons,
 * gun and throttle from textures built in Awake. The file also holds WebQuality, which clears
 * IsMobile at startup, and AirframeSpecs, two airframe records chosen by model name.
 */
using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// Touch cockpit layout (normalised to screen):
    ///   lower-left  : floating stick (pitch + roll)
    ///   mid-right   : round GUN button
    ///   bottom-right: throttle column (0..WepBand crosses the WEP gate)
    ///   top-left    : MENU   |   left column : CAM · GEAR · FLAPS   |   right : weapon cycle · gun pod
    ///
    /// Publishes touch values and performs one-shot actions — runs early so readers
    /// see the values in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class TouchPilot : MonoBehaviour
    {
        /// <summary>
        /// True only while a pointer owns the stick; Update also clears it on any frame with no
        /// stick owner.
        /// </summary>
        public static bool Active;
        /// <summary>
        /// Stick deflection inside the unit circle, x to the right and y up; it is zeroed when the
        /// owning pointer is released.
        /// </summary>
        public static Vector2 Cursor;
        /// <summary>
        /// True for each frame in which the owning pointer is held on the gun button; Update clears
        /// it at the start of every frame.
        /// </summary>
        public static bool Fire;
        public static float ThrottleIn;
        /// <summary>
        /// Set only in frames where a pointer holds the throttle column and its reading passes 1.02
        /// on the 0..WepBand scale.
        /// </summary>
        public static bool Wep;
        public static float RudderIn;
        public static float PitchIn;
        /// <summary>-1 = don't touch the throttle; otherwise sets it this frame.</summary>
        public static float ThrottleSet = -1f;

        /// <summary>
        /// Centre x values are fractions of screen width and centre y values fractions of screen
        /// height measured from the top; radii are fractions of U, the shorter screen side.
        /// </summary>
        public const float StickCx = 0.15f, StickCy = 0.7f, StickR = 0.115f;
        public const float FireCx = 0.76f, FireCy = 0.7f, FireR = 0.1f;
        public const float MenuCx = 0.062f, MenuCy = 0.085f, MenuR = 0.036f;
        public const float BtnX = 0.045f, BtnR = 0.036f;
        public const float CamCy = 0.175f, GearCy = 0.56f, FlapCy = 0.67f;
        public const float WepCx = 0.87f, WepCy = 0.68f, WepR = 0.046f;
        public const float PodCx = 0.86f, PodCy = 0.875f, PodR = 0.040f;
        /// <summary>
        /// Column x and half-width are fractions of screen width; ThrY0 is the top of the track
        /// (full) and ThrY1 the bottom (idle).
        /// </summary>
        public const float ThrX = 0.945f, ThrY0 = 0.50f, ThrY1 = 0.86f, ThrHalfW = 0.035f;
        /// <summary>Slider top: > 1.0 crosses the WEP gate.</summary>
        public const float WepBand = 1.14f;

        Vector2 _stickOrigin, _stickPos;
        /// <summary>
        /// Id of the pointer owning each control, or -1 when free; a control keeps its owner until
        /// that id sends an up step.
        /// </summary>
        int _stickId = -1, _fireId = -1, _thrId = -1;
        const int MouseId = int.MaxValue;
        /// <summary>
        /// Last throttle position in 0..1, kept after release so the thumb stays where it was left.
        /// </summary>
        float _throttle;

        Texture2D _disc, _discSoft, _ring;
        GUIStyle _label;
        /// <summary>
        /// Whether the mouse button was held in the previous mouse-fallback frame; used to send
        /// exactly one up step.
        /// </summary>
        bool _mouseHeld;

        enum Icon { Menu, Camera, Gear, Flaps, Fire, Missile, Pod }

        /// <summary>
        /// Runs once after the first scene loads, and creates one persistent instance only on touch
        /// devices and only if none exists yet.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Spawn()
        {
            if (!TouchDevice.IsTouch) return;
            if (FindObjectOfType<TouchPilot>() != null) return;
            var go = new GameObject("TouchPilot");
            DontDestroyOnLoad(go);
            go.AddComponent<TouchPilot>();
        }

        void Awake()
        {
            // Textures are built once per instance: a solid disc, a faint disc and a thin ring,
            // all 128 px.
            _disc = MakeDisc(128, 1f);
            _discSoft = MakeDisc(128, 0.28f);
            _ring = MakeRing(128, 0.06f);
        }

        void OnDestroy()
        {
            // Textures created at runtime are not released with the component, so each one is
            // destroyed here.
            if (_disc) Destroy(_disc);
            if (_discSoft) Destroy(_discSoft);
            if (_ring) Destroy(_ring);
        }

        static Texture2D MakeDisc(int size, float alpha)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            // m is the pixel-centre midpoint (63.5 for size 128) and r the half-size, so d is
            // about 1 at the texture edge.
            float m = (size - 1) * 0.5f, r = size * 0.5f;
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - m) * (x - m) + (y - m) * (y - m)) / r;
                    // Alpha falls linearly to zero at d ≈ 0.98 and is then squared for a soft
                    // edge: d = 0.5 gives 0.49² ≈ 0.24 of the peak.
                    float a = Mathf.Clamp01(1f - d * 1.02f);
                    a *= a;
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(255f * a * alpha));
                }
            t.SetPixels32(px);
            // No mipmaps, and the CPU copy of the pixels is released because the texture is never
            // written again.
            t.Apply(false, true);
            return t;
        }

        static Texture2D MakeRing(int size, float thickness)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            float m = (size - 1) * 0.5f, r = size * 0.5f;
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - m) * (x - m) + (y - m) * (y - m)) / r;
                    // Triangular profile peaked at d = 1 - thickness; with 0.06 the ring peaks at
                    // 0.94 and fades to zero at 0.88 and at 1.0.
                    float a = Mathf.Clamp01(1f - Mathf.Abs(d - (1f - thickness)) / thickness);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(255f * a * 0.55f));
                }
            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Shorter screen side in pixels; radii and sizes scale with it so circles stay round at
        /// any aspect ratio.
        /// </summary>
        static float U => Mathf.Min(Screen.width, Screen.height);

        static bool Hit(Vector2 p, float cx, float cy, float r)
        {
            // The point is in GUI pixels with y down; the centre scales by width and height
            // separately while the radius scales by U.
            float X = cx * Screen.width, Y = cy * Screen.height, rr = r * U;
            return (p - new Vector2(X, Y)).sqrMagnitude <= rr * rr;
        }

        /// <summary>True for points on the throttle column (tall hit zone).</summary>
        static bool OnSlider(Vector2 p)
        {
            float X = ThrX * Screen.width, half = ThrHalfW * Screen.width;
            // The vertical zone reaches PodR·U beyond each end of the track, so a touch slightly
            // past either end still grabs the column.
            float y0 = ThrY0 * Screen.height - PodR * U, y1 = ThrY1 * Screen.height + PodR * U;
            return Mathf.Abs(p.x - X) <= half && p.y >= y0 && p.y <= y1;
        }

        void Update()
        {
            // Fire / throttle / wep are momentary per frame; stick & throttle track holds.
            Fire = false;
            ThrottleIn = 0f;
            PitchIn = 0f;
            ThrottleSet = -1f;
            Wep = false;

            int n = Input.touchCount;
            for (int i = 0; i < n; i++)
            {
                var t = Input.GetTouch(i);
                // Touch positions have their origin at the bottom-left; flipping y puts them in
                // the top-left GUI space used by Hit, OnSlider and OnGUI.
                Vector2 gp = new Vector2(t.position.x, Screen.height - t.position.y);
                // Began gives the down step and Ended or Canceled the up step; Moved and
                // Stationary only update a control the finger already owns.
                Step(t.fingerId, gp, t.phase == TouchPhase.Began,
                    t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled);
            }
            // Any touch frame forgets the mouse hold, so no mouse up step is sent once touches
            // have taken over.
            if (n > 0) _mouseHeld = false;

            // Desktop usability: mouse doubles as a stick (click-hold, drag to steer)
            // and clicks the buttons when no touches are present.
            if (n == 0 && PointerInput.MouseFallback)
            {
                bool held = Input.GetMouseButton(0);
                bool pressed = Input.GetMouseButtonDown(0);
                Vector2 mp = Input.mousePosition;
                Vector2 gpm = new Vector2(mp.x, Screen.height - mp.y);
                // The mouse uses its own id, never a finger's nor the -1 of a free control.
                // Releasing the button produces exactly one up step on the frame after the hold ends.
                if (pressed || held) Step(MouseId, gpm, pressed, false);
                else if (_mouseHeld) Step(MouseId, gpm, false, true);
                _mouseHeld = held;
            }

            // Forces Active off on any frame in which no pointer owns the stick.
            if (_stickId < 0) Active = false;
        }

        /// <summary>
        /// Handles one pointer for one frame: a down step may claim a free control or press
        /// buttons, later steps update what that pointer owns, and an up step frees it. Buttons set
        /// consumed so the same press cannot also claim the gun or the stick; the throttle claim
        /// does not set it.
        /// </summary>
        void Step(int fid, Vector2 gp, bool down, bool up)
        {
            // Throttle slider — absolute position.
            if (down && _thrId < 0 && OnSlider(gp)) _thrId = fid;
            if (fid == _thrId)
            {
                if (up) { _thrId = -1; }
                else
                {
                    float bot = ThrY1 * Screen.height, top = ThrY0 * Screen.height;
                    // The reading grows upward from the track bottom to WepBand at the top: on a
                    // 1000 px tall screen bot = 860 and top = 500, so y = 680 gives 0.5 × 1.14 =
                    // 0.57 and y = 500 gives 1.14. Max keeps the divisor at least one pixel.
                    float v = ((bot - gp.y) / Mathf.Max(bot - top, 1f)) * WepBand;
                    // The stored throttle is clamped to 0..1, so the part of the track above
                    // 1/WepBand only affects Wep.
                    _throttle = Mathf.Clamp01(v);
                    ThrottleSet = _throttle;
                    // WEP needs v above 1.02, a little past full dry power; in the 1000 px example
                    // that means y above the column less than about 538.
                    Wep = v > 1.02f;
                }
            }

            // Buttons act only on a down step and each is tested on its own; the camera button
            // consumes the press only when a chase camera instance exists.
            bool consumed = false;
            if (down && Hit(gp, MenuCx, MenuCy, MenuR)) { Pause(); consumed = true; }
            if (down && Hit(gp, BtnX, CamCy, BtnR) && ChaseCamera.I != null)
            { ChaseCamera.I.CycleMode(); consumed = true; }
            if (down && Hit(gp, BtnX, GearCy, BtnR)) { Pilot(p => p.ToggleGear()); consumed = true; }
            if (down && Hit(gp, BtnX, FlapCy, BtnR)) { Pilot(p => p.ToggleFlaps()); consumed = true; }
            if (down && Hit(gp, WepCx, WepCy, WepR)) { CycleWeapon(); consumed = true; }
            if (down && Hit(gp, PodCx, PodCy, PodR)) { TogglePod(); consumed = true; }

            // Gun.
            if (down && !consumed && _fireId < 0 && Hit(gp, FireCx, FireCy, FireR)) _fireId = fid;
            // The gun stays on for every frame its owner is held, since Update clears Fire at the
            // start of each frame.
            if (fid == _fireId) { if (up) _fireId = -1; else Fire = true; }

            // Stick — any unconsumed touch on the left region becomes the pad.
            if (down && !consumed && _stickId < 0 && gp.x < Screen.width * 0.45f && !OnSlider(gp))
            {
                // The stick floats: its origin is wherever the owning touch first landed, not the
                // drawn base.
                _stickId = fid; _stickOrigin = gp; _stickPos = gp;
            }
            if (fid == _stickId)
            {
                if (up)
                {
                    // Release clears the published stick values at once rather than waiting for
                    // the next Update.
                    _stickId = -1; Active = false; Cursor = Vector2.zero;
                    return;
                }
                _stickPos = gp;
                float R = StickR * U;
                // Deflection is measured in stick radii with y flipped to point up, then clamped
                // to the unit circle: with U = 1080 (R ≈ 124 px) a drag 62 px right and 124 px up
                // gives (0.5, 1.0), clamped to about (0.45, 0.89).
                Vector2 d = (_stickPos - _stickOrigin) / Mathf.Max(R, 1f);
                d.y = -d.y;
                Cursor = Vector2.ClampMagnitude(d, 1f);
                Active = true;
            }
        }

        static void Pause()
        {
            var gm = GameManager.I;
            if (gm != null && gm.state == MatchState.Playing) { gm.PauseMatch(); PointerInput.Down = false; }
        }

        /// <summary>
        /// Runs the action on the player's PlayerPilot only while a match is Playing and a player
        /// exists; otherwise the press is still consumed in Step but does nothing.
        /// </summary>
        static void Pilot(System.Action<PlayerPilot> act)
        {
            var gm = GameManager.I;
            if (gm == null || gm.state != MatchState.Playing || gm.player == null) return;
            var pp = gm.player.GetComponent<PlayerPilot>();
            if (pp != null) act(pp);
        }

        /// <summary>
        /// Same guard as Pilot; a press is consumed even when no missile system cycles.
        /// </summary>
        static void CycleWeapon()
        {
            var gm = GameManager.I;
            if (gm == null || gm.state != MatchState.Playing || gm.player == null) return;
            var ms = gm.player.GetComponent<MissileSystem>();
            if (ms != null) ms.Cycle();
        }

        static void TogglePod()
        {
            var gm = GameManager.I;
            if (gm == null || gm.state != MatchState.Playing || gm.player == null) return;
            var pod = gm.player.GetComponent<GunPod>();
            if (pod != null) pod.Toggle();
        }

        /// <summary>
        /// Unlike the action helpers it ignores the match state; OnGUI uses it to decide whether to
        /// draw the pod button.
        /// </summary>
        static GunPod Pod()
        {
            var gm = GameManager.I;
            if (gm == null || gm.player == null) return null;
            return gm.player.GetComponent<GunPod>();
        }

        void OnGUI()
        {
            var gm = GameManager.I;
            // Nothing is drawn while a match exists but is not Playing; with no GameManager the
            // overlay still draws.
            if (gm != null && gm.state != MatchState.Playing) return;
            // A lower depth draws this overlay above GUI scripts that use a higher depth.
            GUI.depth = -100;

            float H = Screen.height, u = U;
            // The style is built lazily here because GUI.skin can only be read inside OnGUI; its
            // font size is 4.5% of U.
            if (_label == null)
            {
                _label = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.RoundToInt(u * 0.045f),
                    fontStyle = FontStyle.Bold
                };
                _label.normal.textColor = new Color(1f, 1f, 1f, 0.92f);
                var f = L.UiFont;
                if (f != null) _label.font = f;
            }

            var white = new Color(1f, 1f, 1f, 0.85f);

            // Stick: faint ghost base always; pad when active.
            float Rp = StickR * u;
            float bx = StickCx * Screen.width, by = StickCy * H;
            GUI.color = new Color(1, 1, 1, 0.30f);
            GUI.DrawTexture(Centre(bx, by, Rp * 2.1f), _ring);
            GUI.color = new Color(1, 1, 1, 0.1f);
            GUI.DrawTexture(Centre(bx, by, Rp * 2.1f), _discSoft);
            // When active the knob sits at the touch origin plus the cursor scaled back to pixels
            // with y flipped to GUI space, so it follows the finger out to one radius; when idle
            // it rests on the base.
            Vector2 hp = Active
                ? _stickOrigin + new Vector2(Cursor.x, -Cursor.y) * Rp
                : new Vector2(bx, by);
            GUI.color = new Color(1, 1, 1, Active ? 0.55f : 0.32f);
            GUI.DrawTexture(Centre(hp.x, hp.y, Rp * 0.9f), _disc);

            // Utility buttons.
            Button(MenuCx * Screen.width, MenuCy * H, MenuR * u, white, Icon.Menu);
            // Button positions and radii use the same constants as the hit tests in Step, so drawn
            // and touchable areas match.
            Button(BtnX * Screen.width, CamCy * H, BtnR * u, white, Icon.Camera);
            Button(BtnX * Screen.width, GearCy * H, BtnR * u, white, Icon.Gear);
            Button(BtnX * Screen.width, FlapCy * H, BtnR * u, white, Icon.Flaps);

            // Modern fire-control: armament cycle.
            if (gm != null && gm.modernMode)
                Button(WepCx * Screen.width, WepCy * H, WepR * u, white, Icon.Missile);

            // Gun pod — amber when fitted.
            var pod = Pod();
            // The pod button appears only when the player has a GunPod, and turns amber once the
            // pod is fitted.
            if (pod != null)
                Button(PodCx * Screen.width, PodCy * H, PodR * u,
                    pod.fitted ? new Color(1f, 0.86f, 0.55f, 1f) : white, Icon.Pod);

            // Gun.
            float rf = FireR * u;
            float fx = FireCx * Screen.width, fy = FireCy * H;
            // The gun disc and ring brighten and tint in frames where Fire is set.
            GUI.color = Fire ? new Color(1f, 0.55f, 0.40f, 0.45f) : new Color(1f, 1f, 1f, 0.1f);
            GUI.DrawTexture(Centre(fx, fy, rf * 2f), _disc);
            GUI.color = Fire ? new Color(1f, 0.75f, 0.60f, 0.95f) : white;
            GUI.DrawTexture(Centre(fx, fy, rf * 2f), _ring);
            DrawIcon(Icon.Fire, fx, fy, rf * 0.55f, Fire ? new Color(1f, 0.85f, 0.75f, 1f) : white);

            // Throttle column.
            DrawThrottle(white);
        }

        /// <summary>
        /// Draws a dark translucent disc, then a ring and an icon at half the radius, all in the
        /// given colour except the backing.
        /// </summary>
        void Button(float x, float y, float r, Color c, Icon icon)
        {
            GUI.color = new Color(0, 0, 0, 0.18f);
            GUI.DrawTexture(Centre(x, y, r * 2f), _disc);
            GUI.color = c;
            GUI.DrawTexture(Centre(x, y, r * 2f), _ring);
            DrawIcon(icon, x, y, r * 0.5f, c);
        }

        void DrawThrottle(Color c)
        {
            float X = ThrX * Screen.width;
            float y0 = ThrY0 * Screen.height, y1 = ThrY1 * Screen.height;
            // Sizes here are pixels on a 390-unit reference side scaled by U; the track width is
            // 1.6 × 1.4 ≈ 2.24 such units.
            float w = 1.6f * U / 390f * 1.4f;
            // Track.
            GUI.color = new Color(0, 0, 0, 0.35f);
            GUI.DrawTexture(new Rect(X - w * 0.5f, y0, w, y1 - y0), Texture2D.whiteTexture);
            GUI.color = c;
            GUI.DrawTexture(new Rect(X - w * 0.5f, y0, w, y1 - y0), Texture2D.whiteTexture);
            // Dry/WEP detents.
            int ticks = 10;
            // Eleven ticks at 0, 0.1 … 1.0 of the track; since the track spans input 0..WepBand,
            // ticks above 1/WepBand ≈ 0.877 (the top two) are drawn red as the WEP range.
            for (int t = 0; t <= ticks; t++)
            {
                float v = (float)t / ticks;
                float y = Mathf.Lerp(y1, y0, v);
                GUI.color = (v > 1f / WepBand) ? new Color(1f, 0.4f, 0.35f, 0.95f)
                                               : new Color(1f, 1f, 1f, 0.7f);
                GUI.DrawTexture(new Rect(X - 16f * U / 390f, y, 10f * U / 390f, w), Texture2D.whiteTexture);
            }
            // Thumb (0..WepBand scaled into the same span).
            float ty = Mathf.Lerp(y1, y0, _throttle / WepBand);
            float tw = 26f * U / 390f, th = 9f * U / 390f;
            GUI.color = Wep ? new Color(1f, 0.55f, 0.45f, 1f) : new Color(1f, 1f, 1f, 0.95f);
            GUI.DrawTexture(new Rect(X - tw * 0.5f, ty - th * 0.5f, tw, th), Texture2D.whiteTexture);
            // Resets GUI.color so later GUI drawing is not tinted.
            GUI.color = Color.white;
        }

        void DrawIcon(Icon icon, float cx, float cy, float r, Color c)
        {
            // Stroke width is 16% of the icon radius but never under 1.5 px.
            float w = Mathf.Max(1.5f, r * 0.16f);
            switch (icon)
            {
                case Icon.Menu:
                    for (int i = -1; i <= 1; i++)
                        Line(new Vector2(cx - r, cy + i * r * 0.55f), new Vector2(cx + r, cy + i * r * 0.55f), c, w);
                    break;
                case Icon.Camera:
                    // Arc angles run counter-clockwise from the right with y up, so 200–340° is
                    // the lower arc and 20–160° the upper arc.
                    Arc(cx, cy, r, c, w, 200f, 340f, 10);
                    Arc(cx, cy, r, c, w, 20f, 160f, 10);
                    GUI.color = c;
                    GUI.DrawTexture(Centre(cx, cy, r * 0.55f), _disc);
                    break;
                case Icon.Gear:
                    Line(new Vector2(cx, cy - r), new Vector2(cx, cy + r * 0.2f), c, w);
                    Line(new Vector2(cx, cy - r * 0.4f), new Vector2(cx - r * 0.75f, cy + r * 0.2f), c, w);
                    Line(new Vector2(cx, cy - r * 0.4f), new Vector2(cx + r * 0.75f, cy + r * 0.2f), c, w);
                    // The full circle below the centre forms a wheel under the strut and legs.
                    Arc(cx, cy + r * 0.55f, r * 0.42f, c, w, 0f, 360f, 12);
                    break;
                case Icon.Flaps:
                    Line(new Vector2(cx - r, cy - r * 0.25f), new Vector2(cx + r, cy - r * 0.25f), c, w);
                    Line(new Vector2(cx - r * 0.2f, cy - r * 0.25f), new Vector2(cx - r * 0.75f, cy + r * 0.55f), c, w);
                    Line(new Vector2(cx + r * 0.2f, cy - r * 0.25f), new Vector2(cx + r * 0.75f, cy + r * 0.55f), c, w);
                    break;
                case Icon.Fire:
                    // A circle with four crosshair ticks running from 0.55 r to 1.45 r, reaching
                    // past the circle on every side.
                    Arc(cx, cy, r, c, w, 0, 360, 20);
                    Line(new Vector2(cx - r * 1.45f, cy), new Vector2(cx - r * 0.55f, cy), c, w);
                    Line(new Vector2(cx + r * 0.55f, cy), new Vector2(cx + r * 1.45f, cy), c, w);
                    Line(new Vector2(cx, cy - r * 1.45f), new Vector2(cx, cy - r * 0.55f), c, w);
                    Line(new Vector2(cx, cy + r * 0.55f), new Vector2(cx, cy + r * 1.45f), c, w);
                    break;
                case Icon.Missile:
                    // Stubby missile body with a pointed nose and a base line.
                    Line(new Vector2(cx - r * 0.2f, cy + r), new Vector2(cx - r * 0.2f, cy - r * 0.6f), c, w);
                    Line(new Vector2(cx + r * 0.2f, cy + r), new Vector2(cx + r * 0.2f, cy - r * 0.6f), c, w);
                    Line(new Vector2(cx - r * 0.2f, cy - r * 0.6f), new Vector2(cx, cy - r), c, w);
                    Line(new Vector2(cx + r * 0.2f, cy - r * 0.6f), new Vector2(cx, cy - r), c, w);
                    Line(new Vector2(cx - r * 0.75f, cy + r), new Vector2(cx + r * 0.75f, cy + r), c, w);
                    break;
                case Icon.Pod:
                    // Pod body with a barrel at its tip.
                    Line(new Vector2(cx - r, cy - r * 0.42f), new Vector2(cx + r * 0.15f, cy - r * 0.42f), c, w);
                    Line(new Vector2(cx - r, cy + r * 0.42f), new Vector2(cx + r * 0.15f, cy + r * 0.42f), c, w);
                    Line(new Vector2(cx - r, cy - r * 0.42f), new Vector2(cx - r, cy + r * 0.42f), c, w);
                    Line(new Vector2(cx + r * 0.15f, cy - r * 0.42f), new Vector2(cx + r * 0.15f, cy + r * 0.42f), c, w);
                    Line(new Vector2(cx + r * 0.15f, cy), new Vector2(cx + r, cy), c, w);
                    break;
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// Approximates the arc from a0 to a1 degrees with seg straight segments, each joining the
        /// previous end point to the next.
        /// </summary>
        void Arc(float cx, float cy, float r, Color c, float w, float a0, float a1, int seg)
        {
            Vector2 prev = new Vector2(cx + Mathf.Cos(a0 * Mathf.Deg2Rad) * r,
                                       cy - Mathf.Sin(a0 * Mathf.Deg2Rad) * r);
            for (int i = 1; i <= seg; i++)
            {
                float a = Mathf.Lerp(a0, a1, (float)i / seg) * Mathf.Deg2Rad;
                Vector2 p = new Vector2(cx + Mathf.Cos(a) * r, cy - Mathf.Sin(a) * r);
                Line(prev, p, c, w);
                prev = p;
            }
        }

        /// <summary>
        /// Draws a w-thick bar from a to b by rotating the GUI matrix about a; the matrix is saved
        /// and restored because RotateAroundPivot changes GUI.matrix for all later drawing.
        /// </summary>
        static void Line(Vector2 a, Vector2 b, Color c, float w)
        {
            float ang = Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg;
            Matrix4x4 m = GUI.matrix;
            GUIUtility.RotateAroundPivot(ang, a);
            GUI.color = c;
            GUI.DrawTexture(new Rect(a.x, a.y - w * 0.5f, Vector2.Distance(a, b), w), Texture2D.whiteTexture);
            GUI.matrix = m;
        }

        /// <summary>
        /// Square of side size centred on (x, y).
        /// </summary>
        static Rect Centre(float x, float y, float size)
            => new Rect(x - size * 0.5f, y - size * 0.5f, size, size);
    }

    /// <summary>
    /// IsMobile can only be written by Apply, which runs once after the first scene loads and sets
    /// it to false.
    /// </summary>
    public static class WebQuality
    {
        public static bool IsMobile { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Apply()
        {
            IsMobile = false;
        }
    }

    /// <summary>Published performance data of real airframes. Vne = dive red line.</summary>
    public static class AirframeSpecs
    {
        /// <summary>
        /// Units follow the field suffixes: kilograms, square metres, metres, horsepower, km/h and
        /// m/s.
        /// </summary>
        public struct Spec
        {
            public string name;
            public float emptyKg, loadedKg, wingAreaM2, spanM;
            public float powerHp, vmaxKmh, vmaxAltM;
            public float climbMs, ceilingM, vneKmh;
        }

        /// <summary>
        /// Static readonly struct values; each read yields a copy, so callers cannot change the
        /// stored records.
        /// </summary>
        public static readonly Spec P40E = new Spec
        {
            name = "P-40E WARHAWK", emptyKg = 2753f, loadedKg = 3760f, wingAreaM2 = 21.92f, spanM = 11.38f,
            powerHp = 1150f, vmaxKmh = 580f, vmaxAltM = 4600f, climbMs = 11.0f, ceilingM = 8800f, vneKmh = 780f
        };

        public static readonly Spec Bf109E4 = new Spec
        {
            name = "Bf 109E-4", emptyKg = 2125f, loadedKg = 2665f, wingAreaM2 = 16.17f, spanM = 9.87f,
            powerHp = 1100f, vmaxKmh = 560f, vmaxAltM = 4438f, climbMs = 16.7f, ceilingM = 10300f, vneKmh = 750f
        };

        public static Spec For(string modelName)
        {
            // Case-sensitive prefix test: "Bf 109E" selects Bf109E4, while "bf109", null, an empty
            // string or any other name falls back to P40E.
            return (!string.IsNullOrEmpty(modelName) && modelName.StartsWith("Bf")) ? Bf109E4 : P40E;
        }
    }
}
