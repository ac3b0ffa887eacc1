/*
 * Each frame runs in two phases. Update latches the pointer press into _click, steps the pause
 * settings and sets the bandit mark. OnGUI then picks one drawing path from GameManager.I.state,
 * and the controls drawn in it use up that press through Clicked. OnGUI can run several times per
 * frame, once per GUI event, so the press is cleared the first time a control takes it, and GuiMs
 * adds up the time over all those passes. The ring texture, label styles and schematic texture are
 * static, built on first use and shared. The public static helpers need no Hud instance and no GUI
 * pass.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using static AirFight.WtHud;

namespace AirFight
{
    // The game's screen: one scene behaviour whose OnGUI draws every match state (menu, flight,
    // pause, respawn map, result), plus the layout and schematic helpers other code calls.
    // Clicks are PointerInput presses hit-tested with Rect.Contains in GUI coordinates.
    public class Hud : MonoBehaviour
    {
        // ----------------------------------------------------------------- shared helpers

        private static Texture2D _ring, _schemaTex;
        /// <summary>
        /// Built in Ensure from GUI.skin, which Unity only allows inside OnGUI. Text changes these
        /// two shared styles on every call, so each call sets all the properties it relies on.
        /// </summary>
        private static GUIStyle _t, _tb;
        /// <summary>
        /// The damage system the schematic texture was last drawn from. A different one forces a
        /// redraw at once.
        /// </summary>
        private static DamageSystem _schemaDs;
        /// <summary>
        /// Unscaled time of the next schematic redraw. It is set 0.25 s ahead after each redraw, so
        /// the texture is rebuilt at most about four times a second per aircraft.
        /// </summary>
        private static float _schemaNext;

        private static readonly Color White = new Color(1f, 1f, 1f, 0.94f);
        private static readonly Color Dim   = new Color(1f, 1f, 1f, 0.62f);
        private static readonly Color Blue  = new Color(0.44f, 0.68f, 1f, 0.95f);
        private static readonly Color Red   = new Color(0.96f, 0.34f, 0.3f, 0.95f);
        private static readonly Color Amber = new Color(1f, 0.74f, 0.26f, 0.95f);
        private static readonly Color Green = new Color(0.4f, 1f, 0.5f, 0.95f);
        /// <summary>
        /// Navy is the backdrop of the damage schematic and the respawn map; Sheet covers the menu,
        /// the pause panel and the respawn screen.
        /// </summary>
        private static readonly Color Navy  = new Color(5f / 255f, 13f / 255f, 20f / 255f, 0.9f);
        private static readonly Color Sheet = new Color(0.02f, 0.05f, 0.08f, 0.9f);
        /// <summary>
        /// Numbers are formatted with the invariant culture, so the decimal separator is a point
        /// whatever the system locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The pointer in GUI coordinates (y down).
        private static Vector2 GuiPointer { get { return new Vector2(PointerInput.Pos.x, Screen.height - PointerInput.Pos.y); } }

        // Off this square (metres from the origin, either axis) the player is leaving the fight.
        private const float AreaHalf = 7000f;
        /// <summary>
        /// Size in texels of the schematic texture. ToSchemaPx puts the aircraft origin at (192,
        /// 150), the middle of this area.
        /// </summary>
        public const int SchemaW = 384, SchemaH = 300;

        private static readonly string[] Eras = { "WWII PROPS", "MODERN JETS" };
        private static readonly string[] Props = { "P-40 WARHAWK", "Bf 109 E-4" };
        private static readonly string[] Jets = { "MiG-21PF", "MIRAGE IIIE", "F-4M PHANTOM" };
        /// <summary>
        /// The index of each entry is the DamageMode value: DrawMenu selects (int)gm.damageMode and
        /// casts a clicked index back, so this order must follow the enum.
        /// </summary>
        private static readonly string[] Modes =
            { BattleRules.ModeName(DamageMode.Arcade), BattleRules.ModeName(DamageMode.Realistic), BattleRules.ModeName(DamageMode.Simulator) };
        /// <summary>
        /// Indexed by SpawnMode value in the same way, both for the selection and for the cast
        /// after a click.
        /// </summary>
        private static readonly string[] Spawns = { GameSettings.SpawnModeName(SpawnMode.Airfield), GameSettings.SpawnModeName(SpawnMode.Air) };
        /// <summary>
        /// Drawn undecorated with card 0 always shown as chosen; a click still passes its index to
        /// SelectSpawn as a SpawnMode.
        /// </summary>
        private static readonly string[] SimSpawns = { "[ AIRFIELD START - FULL REAL LOCKED ]", "AIR START (FULL REAL DISABLED)" };
        /// <summary>
        /// Indexed by BeltType value; BeltCards and both belt rows rely on this order.
        /// </summary>
        private static readonly string[] Belts =
            { GameSettings.BeltName(BeltType.Universal), GameSettings.BeltName(BeltType.Tracer), GameSettings.BeltName(BeltType.Stealth) };
        /// <summary>
        /// Row i is handled by case i of ChangeSetting and shown with vals[i] in DrawPause, so all
        /// three must stay in the same order.
        /// </summary>
        private static readonly string[] PauseRows =
            { "WINDOW MODE", "SENSITIVITY (aim + follow)", "AUTO-CENTRE", "CENTRE RATE", "CENTRE DELAY" };

        /// <summary>Milliseconds spent in this OnGUI over all events of the latest frame.</summary>
        public static float GuiMs { get; private set; }
        /// <summary>
        /// The frame whose time GuiMs holds. The first OnGUI call of a newer frame resets the
        /// total.
        /// </summary>
        private static int _guiFrame = -1;

        private bool _click;          // this frame's pointer press, taken by the first control under it
        private int _row;             // selected pause row
        private Aircraft _marked;     // WWII: the bandit marked with the middle button
        /// <summary>
        /// Reused for the prompt lines, so building them does not allocate a new list each GUI
        /// pass.
        /// </summary>
        private readonly List<string> _lines = new List<string>();

        // ----------------------------------------------------------------- static members

        public static bool LeakBlink(float t) { return Mathf.FloorToInt(t) % 2 == 0; }

        /// <summary>True when the pointer is on the QUIT control of the current screen.</summary>
        public static bool PointerOverQuit()
        {
            var gm = GameManager.I;
            if (gm == null) return false;
            // Paused tests the pause panel's button and Menu tests the menu's; every other state,
            // or no GameManager, answers false.
            if (gm.state == MatchState.Paused) return PauseQuitRect().Contains(GuiPointer);
            return gm.state == MatchState.Menu && MenuQuitRect().Contains(GuiPointer);
        }

        /// <summary>Gun lead: rounds leave at the muzzle speed on top of the shooter's velocity
        /// and drop by g t^2 / 2. Returns a point on the firing ray; t is the time of flight.</summary>
        public static Vector3 SolveLead(Vector3 own, Vector3 ownVel, Vector3 tgt, Vector3 tgtVel, out float t, float muzzle = 830f)
        {
            // Fixed-point iteration: guess a flight time, move the target by the relative velocity
            // over that time, lift it by the drop, and take the new distance over muzzle speed as
            // the next time. Eight passes are run. Example: a still target 830 m dead ahead at 830
            // m/s gives t = 1 s after pass one; pass two aims about 4.9 m high and t becomes about
            // 1.00002 s.
            t = 0f;
            Vector3 rel = tgt - own;
            for (int i = 0; i < 8; i++)
            {
                // Relative velocity is used because the rounds start with the shooter's own
                // velocity. The upward term aims above the target by the distance the round falls.
                rel = tgt - own + (tgtVel - ownVel) * t + Vector3.up * (4.905f * t * t);
                // A muzzle speed of at most 1 is taken as 1, so a zero speed cannot divide by
                // zero.
                t = rel.magnitude / Mathf.Max(muzzle, 1f);
            }
            return own + rel;
        }

        /// <summary>The damage schematic: bottom-centre, 384:300.</summary>
        public static Rect SchemaRect(float w, float h, float s)
        {
            // The height follows the 384:300 texture ratio. With s = 1 the box is 300 by about 234
            // px, centred, 12 px above the bottom edge.
            float sw = 300f * s, sh = sw * SchemaH / SchemaW;
            return new Rect(w * 0.5f - sw * 0.5f, h - sh - 12f * s, sw, sh);
        }

        /// <summary>The chat / kill feed box under the tactical map (WtHud's layout).</summary>
        public static Rect KillFeedRect(float w, float h, float s)
        {
            // All four values are fractions of the screen from WtHud's constants, multiplied by w
            // and h.
            return new Rect(WtHud.ChatX * w, WtHud.ChatY * h, WtHud.ChatW * w, WtHud.ChatH * h);
        }

        /// <summary>
        /// Shared by DrawPause and PointerOverQuit, so the drawn button and the hover test cover
        /// the same area.
        /// </summary>
        public static Rect PauseQuitRect() { return new Rect(W * 0.5f - 180f * S, H * 0.78f, 360f * S, 44f * S); }

        /// <summary>
        /// Shared by DrawMenu and PointerOverQuit in the same way.
        /// </summary>
        public static Rect MenuQuitRect() { return new Rect(W * 0.5f - 80f * S, H - 80f * S, 160f * S, 38f * S); }

        /// <summary>A point on the sheet stays where it is (true); one off it is pinned inside
        /// the inset frame (false).</summary>
        public static bool PinToMap(Vector2 p, Rect sheet, float inset, out Vector2 pinned)
        {
            // Off the sheet, each axis is clamped separately to the frame shrunk by inset.
            // Example: a sheet from x 100 to 600, inset 8, and p.x = 900 give a pinned x of 592.
            if (sheet.Contains(p)) { pinned = p; return true; }
            pinned = new Vector2(Mathf.Clamp(p.x, sheet.x + inset, sheet.xMax - inset),
                                 Mathf.Clamp(p.y, sheet.y + inset, sheet.yMax - inset));
            return false;
        }

        /// <summary>Plan-view metres (x right, z to the nose) to schematic pixels, row 0 at the
        /// bottom: 30 px a metre.</summary>
        public static Vector2 ToSchemaPx(float mx, float mz) { return new Vector2(192f + 30f * mx, 150f + 30f * (mz - 0.3f)); }

        /// <summary>The airframe from above, each module in its damage colour, straight alpha
        /// over transparent. Parts the player can no longer see are left out.</summary>
        public static Color32[] Rasterise(DamageSystem ds)
        {
            var px = new Color32[SchemaW * SchemaH];
            // A null system gives the all-zero array, which is fully transparent.
            if (ds == null) return px;
            // Dimensions marked invalid fall back to the P-40 ones, so the fuselage strip still
            // has a length.
            AirframeDims d = ds.dims.valid ? ds.dims : AirframeDims.P40;
            Color32 fc = PartColour(ds.GetPart(PartType.Fuselage));
            // A 1.2 m wide fuselage strip from tail to nose, drawn first so that the module boxes
            // painted later cover it.
            Fill(px, -0.6f, d.tailZ, 0.6f, d.noseZ, fc);
            Fill(px, -2.165f, 0.35f, 2.165f, 2.855f, fc);   // the inner wing between the root boxes
            foreach (AircraftPart q in ds.parts)
            {
                // Parts are painted in list order, and a later box overwrites an earlier one where
                // they overlap. Parts with no module box are skipped along with lost ones.
                if (q.separated || q.visualGone || !DamageSystem.ModuleBox(q.type, out Bounds b)) continue;
                Fill(px, b.min.x, b.min.z, b.max.x, b.max.z, PartColour(q));
            }
            return px;
        }

        private static void Fill(Color32[] px, float x0, float z0, float x1, float z1, Color32 c)
        {
            // Both corners go through ToSchemaPx. Example: x from -0.6 to 0.6 m becomes columns
            // 174 to 210, a strip 36 px wide.
            Vector2 a = ToSchemaPx(x0, z0), b = ToSchemaPx(x1, z1);
            // The clamp goes up to SchemaW itself because the loops stop before the upper bound. A
            // box with its ends reversed, or lying wholly off the texture, fills nothing.
            int ix0 = Mathf.Clamp(Mathf.RoundToInt(a.x), 0, SchemaW), ix1 = Mathf.Clamp(Mathf.RoundToInt(b.x), 0, SchemaW);
            int iy0 = Mathf.Clamp(Mathf.RoundToInt(a.y), 0, SchemaH), iy1 = Mathf.Clamp(Mathf.RoundToInt(b.y), 0, SchemaH);
            // Row 0 of the array is the bottom row when the array is passed to SetPixels32, which
            // matches ToSchemaPx's bottom-up rows.
            for (int y = iy0; y < iy1; y++)
                for (int x = ix0; x < ix1; x++) px[y * SchemaW + x] = c;
        }

        private static Color32 PartColour(AircraftPart q)
        {
            // A null part is drawn as intact; the default branch covers Intact and any state not
            // listed.
            switch (q != null ? q.state : PartState.Intact)
            {
                case PartState.LightDamage:    return new Color32(235, 210, 60, 235);
                case PartState.HeavyDamage:    return new Color32(245, 140, 40, 240);
                case PartState.CriticalDamage: return new Color32(225, 45, 35, 245);
                case PartState.Destroyed:      return new Color32(12, 12, 12, 235);
                default:                       return new Color32(150, 172, 190, 210);
            }
        }

        // ----------------------------------------------------------------- input

        void Update()
        {
            // Overwritten every frame, so a press that no control takes this frame is lost rather
            // than carried to the next one.
            _click = PointerInput.Down;
            var gm = GameManager.I;
            if (gm == null) return;
            if (gm.state == MatchState.Paused)
            {
                // Adding Length - 1 before the modulo wraps upwards without a negative index: row
                // 0 moves to row 4.
                if (Input.GetKeyDown(KeyCode.UpArrow)) _row = (_row + PauseRows.Length - 1) % PauseRows.Length;
                if (Input.GetKeyDown(KeyCode.DownArrow)) _row = (_row + 1) % PauseRows.Length;
                // Right gives +1, left gives -1, and both together cancel to 0.
                int d = (Input.GetKeyDown(KeyCode.RightArrow) ? 1 : 0) - (Input.GetKeyDown(KeyCode.LeftArrow) ? 1 : 0);
                float wheel = Input.mouseScrollDelta.y;
                // The wheel counts only when no arrow key was pressed and only past a small dead
                // band; only its direction is used, not its size.
                if (d == 0 && Mathf.Abs(wheel) > 0.05f) d = wheel > 0f ? 1 : -1;
                if (d != 0) ChangeSetting(gm, d);
            }
            else if (gm.state == MatchState.Playing && !gm.modernMode && gm.cursorCaptured && gm.player != null
                     && Input.GetMouseButtonDown(2))
                _marked = BanditAhead(gm);
        }

        // The bandit closest to where the camera looks, within 12 degrees; none clears the mark.
        private static Aircraft BanditAhead(GameManager gm)
        {
            // Without a main camera the player's own nose direction is used instead.
            Camera cam = Camera.main;
            Vector3 fwd = cam != null ? cam.transform.forward : gm.player.transform.forward;
            Aircraft best = null;
            // Starting at 12 means only bandits strictly inside 12 degrees can win; with none,
            // null is returned.
            float bestAng = 12f;
            foreach (Aircraft a in gm.All)
            {
                if (a == null || !a.alive || a.team == gm.player.team) continue;
                // The angle is taken from the player's position along the camera's direction, so
                // in a chase view the cone starts at the aircraft, not at the camera.
                float ang = Vector3.Angle(fwd, a.transform.position - gm.player.transform.position);
                if (ang < bestAng) { bestAng = ang; best = a; }
            }
            return best;
        }

        private void ChangeSetting(GameManager gm, int d)
        {
            switch (_row)
            {
                // Returns at once, so Clamp, Save and Apply below run only for the other four
                // rows.
                case 0: GameSettings.SetScreenMode(GameSettings.NextScreenMode(d)); return;
                // Steps of 0.1 through whole tenths, so repeated steps do not pile up float error:
                // 1.3 becomes 13 + 1 = 14, then 1.4.
                case 1: GameSettings.mouseSensitivity = Mathf.RoundToInt(GameSettings.mouseSensitivity * 10f + d) / 10f; break;
                case 2: GameSettings.autoRecentre = !GameSettings.autoRecentre; break;
                // Same method in steps of 0.5: 2.0 becomes 4 + 1 = 5, then 2.5.
                case 3: GameSettings.recentreRate = Mathf.RoundToInt(GameSettings.recentreRate * 2f + d) / 2f; break;
                default: GameSettings.recentreDelay = Mathf.RoundToInt(GameSettings.recentreDelay * 10f + d) / 10f; break;
            }
            // Clamp bounds the new value before Save stores it.
            GameSettings.Clamp();
            GameSettings.Save();
            // Applied to the live player's pilot as well, so a change made in the pause panel
            // takes effect when flight resumes.
            if (gm.player != null) GameSettings.Apply(gm.player.GetComponent<PlayerPilot>());
        }

        // ----------------------------------------------------------------- drawing primitives

        private static void Ensure()
        {
            // A 64 px texture with a thin white ring at 0.9 of the half-size. Alpha falls to zero
            // 1/14 of the half-size either side of it, about 2.3 px, so Ring can stretch it to any
            // diameter.
            if (_ring == null)
            {
                const int n = 64;
                _ring = new Texture2D(n, n, TextureFormat.RGBA32, false);
                var px = new Color32[n * n];
                float c = (n - 1) * 0.5f;
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / (n * 0.5f);
                        px[y * n + x] = new Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(1f - Mathf.Abs(d - 0.9f) * 14f)));
                    }
                _ring.SetPixels32(px);
                // The second argument drops the CPU copy of the pixels after upload; the texture
                // is only ever drawn.
                _ring.Apply(false, true);
            }
            if (_t == null)
            {
                _t = new GUIStyle(GUI.skin.label) { clipping = TextClipping.Overflow };
                _tb = new GUIStyle(_t) { fontStyle = FontStyle.Bold };
            }
            // Assigned on every call, not only when the styles are built, so a font that L.UiFont
            // provides later is still picked up.
            Font f = L.UiFont;
            if (f != null) { _t.font = f; _tb.font = f; }
        }

        private static void Ring(Vector2 p, float d, Color c)
        {
            // The previous tint is put back, so later GUI calls are not coloured by this one.
            Color o = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(new Rect(p.x - d * 0.5f, p.y - d * 0.5f, d, d), _ring);
            GUI.color = o;
        }

        // One label; tr = false for numbers and names that have no table entry.
        private static void Text(string s, Rect r, float size, Color c, TextAnchor a = TextAnchor.MiddleCenter,
                                 bool bold = false, bool tr = true, bool wrap = false)
        {
            GUIStyle st = bold ? _tb : _t;
            st.alignment = a;
            st.wordWrap = wrap;
            // Sizes are rounded to whole points and never go below 8.
            st.fontSize = Mathf.Max(8, Mathf.RoundToInt(size));
            st.normal.textColor = c;
            // With tr true the string goes through L.T first; numbers and callsigns pass false and
            // are shown exactly as given.
            GUI.Label(r, tr ? L.T(s) : s, st);
        }

        /// <summary>
        /// A full-width line of dim text, centred, at the given y.
        /// </summary>
        private static void Hint(string s, float y) { Text(s, new Rect(0f, y, W, 16f * S), 10f * S, Dim); }

        /// <summary>
        /// OnGUI runs several event passes per frame. Clearing _click on the first hit stops a
        /// second pass, or another control under the same point, from acting on the same press.
        /// </summary>
        private bool Clicked(Rect r)
        {
            if (!_click || !r.Contains(GuiPointer)) return false;
            _click = false;
            return true;
        }

        /// <summary>
        /// Only a pointer click makes this return true; the key text is just drawn at the right
        /// edge, 8 px in.
        /// </summary>
        private bool Button(Rect r, string label, string key)
        {
            float k = S;
            WtHud.Rect(r, new Color(0.16f, 0.3f, 0.5f, 0.9f));
            WtHud.Stroke(r, Blue, 1.5f * k);
            Text(label, r, 16f * k, White, TextAnchor.MiddleCenter, true);
            // Only drawn when a key text is given; a null key leaves a plain button.
            if (key != null) Text(key, new Rect(r.x, r.y, r.width - 8f * k, r.height), 9f * k, Dim, TextAnchor.MiddleRight);
            return Clicked(r);
        }

        // A centred row of cards; the picked one reads "[ X ]", the others "  X  ". Returns
        // the index clicked, or -1.
        private int CardRow(float cx, float y, float w, float h, string[] names, int sel, bool decorate = true)
        {
            float k = S, gap = 12f * k;
            // Left edge of a row centred on cx. Example: three cards 200 wide with 12 px gaps at S
            // = 1 span 624 px, so the row starts at cx - 312.
            float x = cx - (names.Length * w + (names.Length - 1) * gap) * 0.5f;
            int hit = -1;
            for (int i = 0; i < names.Length; i++)
            {
                Rect r = new Rect(x + i * (w + gap), y, w, h);
                bool on = i == sel;
                WtHud.Rect(r, on ? new Color(0.16f, 0.3f, 0.5f, 0.9f) : new Color(0f, 0f, 0f, 0.45f));
                WtHud.Stroke(r, on ? Blue : new Color(1f, 1f, 1f, 0.3f), 1.2f * k);
                string s = !decorate ? names[i] : on ? "[ " + names[i] + " ]" : "  " + names[i] + "  ";
                Text(s, r, 13f * k, on ? White : Dim, TextAnchor.MiddleCenter, on);
                // Clicked uses up the press, so at most one card in a row, or on the screen, can
                // report a hit each frame.
                if (Clicked(r)) hit = i;
            }
            return hit;
        }

        // The belt table has no "[ X ]" forms, so the loaded belt is marked "> X".
        private static string[] BeltCards()
        {
            var r = new string[Belts.Length];
            // The entry at the loaded belt's index gets the prefix; the rows that show these cards
            // turn decoration off so no brackets are added.
            for (int i = 0; i < r.Length; i++) r[i] = (i == (int)GameSettings.belt ? "> " : "") + Belts[i];
            return r;
        }

        // A direction from the camera to GUI pixels; false when it points behind.
        private static bool Project(Camera cam, Vector3 dir, out Vector2 p)
        {
            // Turns the world direction into camera-local axes: z forward, x right, y up.
            Vector3 l = Quaternion.Inverse(cam.transform.rotation) * dir;
            p = Vector2.zero;
            // Rejects directions more than about 87 degrees off the view axis, where z is less
            // than 0.05 of the length, because they would project far off screen or flip sign.
            if (l.z < 0.05f * l.magnitude) return false;
            // Pinhole focal length in pixels from the vertical field of view. Example: 60 degrees
            // at H = 1080 gives 540 / tan 30°, about 935 px.
            float f = H * 0.5f / Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // GUI y runs downwards, so the camera-up component is subtracted.
            p = new Vector2(W * 0.5f + l.x / l.z * f, H * 0.5f - l.y / l.z * f);
            return true;
        }

        // ----------------------------------------------------------------- the frame

        void OnGUI()
        {
            float t0 = Time.realtimeSinceStartup;
            // The first pass of a new frame resets the total, so GuiMs ends up with the sum over
            // that frame's passes.
            if (Time.frameCount != _guiFrame) { _guiFrame = Time.frameCount; GuiMs = 0f; }
            var gm = GameManager.I;
            if (gm != null)
            {
                // Ensure runs only here, inside OnGUI, where GUI.skin can be read.
                Ensure();
                switch (gm.state)
                {
                    case MatchState.Menu: DrawMenu(gm); break;
                    case MatchState.Playing: DrawPlaying(gm); break;
                    // Paused draws the flight instruments without the live overlays, then the
                    // pause panel on top of them.
                    case MatchState.Paused: DrawFlight(gm, false); DrawPause(gm); break;
                    case MatchState.Respawning: DrawRespawn(gm); break;
                    case MatchState.Ended: DrawEnded(gm); break;
                }
            }
            // Real time is used, so the measurement still works while game time is scaled or
            // stopped.
            GuiMs += (Time.realtimeSinceStartup - t0) * 1000f;
        }

        // ----------------------------------------------------------------- menu

        private void DrawMenu(GameManager gm)
        {
            float k = S, cx = W * 0.5f;
            WtHud.Rect(new Rect(0f, 0f, W, H), Sheet);
            Text("AIR FIGHT", new Rect(0f, 30f * k, W, 52f * k), 40f * k, White, TextAnchor.MiddleCenter, true);
            Text(gm.modernMode ? "MODERN JET DOGFIGHT  -  2nd GENERATION" : "WWII ARCADE DOGFIGHT",
                 new Rect(0f, 84f * k, W, 20f * k), 14f * k, Blue);

            // Card 1 is the modern era, hence the i == 1 passed to SelectEra.
            int i = CardRow(cx, 118f * k, 230f * k, 34f * k, Eras, gm.modernMode ? 1 : 0);
            if (i >= 0) gm.SelectEra(i == 1);
            // Both the list and the chosen index follow the era, so a clicked index refers to Jets
            // or Props to match.
            i = CardRow(cx, 164f * k, 200f * k, 32f * k, gm.modernMode ? Jets : Props, gm.modernMode ? gm.modernPlane : gm.playerPlane);
            if (i >= 0) gm.SelectPlane(i);
            Hint("CLICK TO CHOOSE AIRCRAFT", 200f * k);

            // The selection and the click both use the DamageMode value as the card index.
            i = CardRow(cx, 224f * k, 200f * k, 32f * k, Modes, (int)gm.damageMode);
            if (i >= 0) gm.SelectMode((DamageMode)i);
            Hint("CLICK TO CHOOSE BATTLE MODE  -  arcade: lead ring / historical: no lead ring / full real: cockpit, no markers", 260f * k);

            // In Simulator the two spawn cards are shown undecorated with the airfield card always
            // marked.
            bool sim = gm.damageMode == DamageMode.Simulator;
            i = sim ? CardRow(cx, 284f * k, 330f * k, 32f * k, SimSpawns, 0, false)
                    : CardRow(cx, 284f * k, 260f * k, 32f * k, Spawns, (int)GameSettings.spawnMode);
            if (i >= 0) gm.SelectSpawn((SpawnMode)i);
            Hint(sim ? "Full real always rolls from the runway" : "CLICK TO CHOOSE SPAWN  -  runway roll-out or 2 km up", 320f * k);

            Text("AMMUNITION BELT", new Rect(0f, 342f * k, W, 18f * k), 11f * k, Dim, TextAnchor.MiddleCenter, true);
            // Undecorated because BeltCards already marks the loaded belt.
            i = CardRow(cx, 362f * k, 170f * k, 30f * k, BeltCards(), (int)GameSettings.belt, false);
            if (i >= 0) gm.SetBelt((BeltType)i);
            Hint(GameSettings.BeltBlurb(GameSettings.belt), 396f * k);

            string blurb = gm.damageMode == DamageMode.Arcade
                ? "RED = enemy, BLUE = ally (tag above each plane). MIDDLE-CLICK a bandit to mark it - a lead circle shows its predicted aim point."
                : gm.damageMode == DamageMode.Realistic
                ? "HISTORICAL: NO LEAD RING - aim by hand. Enemy tags appear only inside your forward view; empty guns reload only on your friendly airfield."
                : "FULL REAL: FIRST-PERSON COCKPIT - no lead ring, no markers, no instructor. Fly by the seat of your pants; land on your own field to rearm.";
            Text(blurb, new Rect(cx - 440f * k, 420f * k, 880f * k, 44f * k), 12f * k, White, TextAnchor.MiddleCenter, false, true, true);

            // The control hint depends first on whether mouse aim is allowed in this mode, then on
            // the era.
            string aim = !BattleRules.MouseAimAllowed(gm.damageMode)
                ? "MOUSE  head look (C recentre)      WHEEL  throttle      LMB / SPACE  fire"
                : gm.modernMode
                ? "MOUSE  aim ring      WHEEL  throttle      LMB / SPACE  guns      MIDDLE-CLICK  lock      R  missile      Z  flare      X  chaff      V  cycle weapon      B  gun pod (F-4)"
                : "MOUSE  aim ring      WHEEL  throttle      LMB / SPACE  fire";
            Hint(aim, 476f * k);
            Hint("W / S  throttle + brakes (ground)    WEP = hold W at full throttle    F  flaps    G  gear    V  camera (full real locked)    HOLD C  look around", 494f * k);
            Hint(BattleRules.InstructorAllowed(gm.damageMode)
                ? "Q / E  turn (bank + yaw)      A / D  aileron (roll)      RMB  zoom (toggle)      ESC  pause + settings"
                : "UP / DOWN or I / K  elevator      A / D  aileron      Q / E  rudder      RMB  zoom      ESC  pause", 512f * k);

            // Drawn after the cards, so where their areas overlap the press has already gone to a
            // card.
            if (Button(new Rect(cx - 130f * k, H - 146f * k, 260f * k, 48f * k), "TAKE OFF", "ENTER")) gm.StartMatch();
            if (Button(MenuQuitRect(), "QUIT", null)) gm.QuitGame();
            Hint("press L to switch language", H - 34f * k);
        }

        // ----------------------------------------------------------------- flight

        private void DrawPlaying(GameManager gm)
        {
            Aircraft p = gm.player;
            // A missing or dead player gets the loss banner instead of the instruments.
            if (p == null || !p.alive) { DrawDeath(p); return; }
            DrawFlight(gm, true);
        }

        // The flight HUD; the overlays (rings, prompts, schematic) only while actually playing.
        private void DrawFlight(GameManager gm, bool live)
        {
            Aircraft p = gm.player;
            // With no live player nothing is drawn here; a pause over a dead player shows only the
            // pause panel.
            if (p == null || !p.alive) return;
            // The missile lock first, then the marked bandit, then the nearest one.
            MissileSystem ms = p.GetComponent<MissileSystem>();
            // A lock counts only while the locked target is alive; otherwise the marked bandit or
            // FindTarget's choice is used.
            bool locked = ms != null && ms.lockedTarget != null && ms.lockedTarget.alive;
            Aircraft tgt = locked ? ms.lockedTarget : _marked != null && _marked.alive ? _marked : gm.FindTarget(p);
            WtHud.Draw(gm, p, tgt);
            // Paused calls stop after the instruments: no reticle, tags, lead ring, prompts or
            // schematic.
            if (!live) return;
            float k = S;
            Camera cam = Camera.main;
            PlayerPilot pp = p.GetComponent<PlayerPilot>();
            // Screen centre by default. It moves to the projected boresight when mouse aim is on,
            // and the hit marker and stacked labels are placed around it.
            Vector2 nose = new Vector2(W * 0.5f, H * 0.5f);
            if (cam != null)
            {
                DrawTags(gm, p, cam);
                if (BattleRules.MouseAimAllowed(gm.damageMode) && Project(cam, p.core.Forward, out Vector2 bore))
                {
                    nose = bore;
                    // Reticle at the boresight, the aim ring where the mouse points; green once they meet.
                    WtHud.Rect(new Rect(nose.x - 9f * k, nose.y - 1f * k, 6f * k, 2f * k), White);
                    WtHud.Rect(new Rect(nose.x + 3f * k, nose.y - 1f * k, 6f * k, 2f * k), White);
                    WtHud.Rect(new Rect(nose.x - 1f * k, nose.y + 3f * k, 2f * k, 6f * k), White);
                    if (pp != null && Project(cam, pp.AimDir, out Vector2 aim))
                        Ring(aim, 30f * k, pp.AimErrorDeg < 3f ? Green : White);
                }
                // The lead ring is drawn only in Arcade and only for a target under 1500 m away.
                if (gm.damageMode == DamageMode.Arcade && tgt != null
                    && Vector3.Distance(tgt.transform.position, p.transform.position) < 1500f)
                {
                    Vector3 own = p.transform.position;
                    // Without guns the default speed of 830 m/s is used.
                    float muzzle = p.guns != null ? p.guns.muzzleVelocity : 830f;
                    Vector3 lead = SolveLead(own, p.Velocity, tgt.transform.position, tgt.Velocity, out _, muzzle);
                    // The lead point is projected as a direction from the player's aircraft.
                    if (Project(cam, lead - own, out Vector2 lp))
                    {
                        Ring(lp, 22f * k, Red);
                        Text("LEAD", new Rect(lp.x - 40f * k, lp.y + 10f * k, 80f * k, 14f * k), 9f * k, Red);
                    }
                }
            }

            if (gm.hitMarkerTime > 0f)
                for (int i = 0; i < 4; i++)
                {
                    // The four sign pairs give ticks on the four diagonals, each running from 7 to
                    // 15 px out from the nose point.
                    Vector2 dv = new Vector2(i < 2 ? -1f : 1f, i % 2 == 0 ? -1f : 1f);
                    WtHud.Line(nose + dv * 7f * k, nose + dv * 15f * k, White, 2f * k);
                }
            if (gm.hitTextTime > 0f && gm.hitKind != GameManager.HitKind.None)
            {
                var hk = gm.hitKind;
                string s = hk == GameManager.HitKind.Kill ? "AIRCRAFT DESTROYED" : hk == GameManager.HitKind.Fatal ? "FATAL DAMAGE"
                         : hk == GameManager.HitKind.Heavy ? "SEVERE DAMAGE" : "HIT";
                // Fatal and anything after it in HitKind is red; lesser hits are amber.
                Text(s, new Rect(0f, H * 0.4f, W, 26f * k), 18f * k, hk >= GameManager.HitKind.Fatal ? Red : Amber, TextAnchor.MiddleCenter, true);
            }

            // ZOOM, LOCK and the missile name stack downwards 14 px apart, starting 34 px under
            // the nose point.
            float y = nose.y + 34f * k;
            if (ChaseCamera.I != null && ChaseCamera.I.zoomLatched)
            { Text("ZOOM", new Rect(nose.x - 60f * k, y, 120f * k, 14f * k), 10f * k, Dim); y += 14f * k; }
            if (locked)
            { Text("LOCK", new Rect(nose.x - 60f * k, y, 120f * k, 14f * k), 10f * k, Red, TextAnchor.MiddleCenter, true); y += 14f * k; }
            // The missile name is shown as stored, without going through the text table.
            if (ms != null && ms.Remaining > 0 && !string.IsNullOrEmpty(ms.Current.name))
                Text(ms.Current.name, new Rect(nose.x - 60f * k, y, 120f * k, 14f * k), 10f * k, Dim, TextAnchor.MiddleCenter, false, false);

            // Warnings, large, above the aircraft.
            y = H * 0.3f;
            // STALL, OVERSPEED, PULL UP and OVERHEAT stack downwards from 30% of the height, and
            // each one moves the next down.
            if (p.Stalled)
            {
                Text("STALL", new Rect(0f, y, W, 26f * k), 20f * k, Red, TextAnchor.MiddleCenter, true); y += 26f * k;
                if (BattleRules.InstructorAllowed(gm.damageMode))
                { Text(L.AoaLine((int)p.core.aoaDeg), new Rect(0f, y, W, 16f * k), 11f * k, Red); y += 18f * k; }
            }
            // Either the stress flag or a speed above the never-exceed speed raises the same
            // warning.
            if (p.OverStressed || p.SpeedKmh > p.core.vneKmh)
            { Text("OVERSPEED", new Rect(0f, y, W, 26f * k), 20f * k, Red, TextAnchor.MiddleCenter, true); y += 26f * k; }
            // Airborne, sinking faster than 12 m/s, and below 40 m if the sink rate holds for 6 s.
            // Example: at 200 m falling 30 m/s the projection is 200 - 180 = 20 m, so the warning
            // shows.
            if (!p.grounded && p.Velocity.y < -12f && p.Altitude + p.Velocity.y * 6f < 40f)
            { Text("PULL UP", new Rect(0f, y, W, 26f * k), 20f * k, Red, TextAnchor.MiddleCenter, true); y += 26f * k; }
            if (p.Overheated)
                Text("ENGINE OVERHEAT  " + Mathf.CeilToInt(p.CoolRemaining) + " s", new Rect(0f, y, W, 22f * k), 15f * k, Amber, TextAnchor.MiddleCenter, true);

            // Prompts, under the score bar.
            var lines = _lines;
            lines.Clear();
            // Whenever the cursor is not captured, the first prompt line is drawn white and the
            // rest amber.
            if (!gm.cursorCaptured && !TouchDevice.IsTouch) lines.Add("CLICK THE WINDOW TO TAKE CONTROL");
            string rot = Aircraft.RotateKmh.ToString("0", Inv);
            // The take-off prompt shows on the ground with gear down, not repairing, below rotate
            // speed; it words things differently when the aircraft is not moving.
            if (p.grounded && p.gearDown && !p.Repairing && p.SpeedKmh < Aircraft.RotateKmh)
                lines.Add(p.SpeedKmh < 1f ? "THROTTLE UP TO ROLL   -   PULL UP AT " + rot + " KM/H" : "THROTTLE UP  -  PULL UP AT " + rot + " KM/H");
            // Shown only when the runway left ahead is zero or more but shorter than a take-off
            // run.
            if (p.grounded && p.DeckLeftAhead >= 0f && p.DeckLeftAhead < Aircraft.TakeoffRunMetres) lines.Add(L.ShortRunway(p.DeckLeftAhead));
            // REPAIRING and the stop-to-repair prompt never show together.
            if (p.Repairing) { lines.Add("REPAIRING"); lines.Add(L.RepairLine(p.field.name, Mathf.CeilToInt(p.repairTimeLeft))); }
            else if (p.RepairWaiting) lines.Add(L.StopToRepair());
            if (p.repairCancelFlash > 0f) lines.Add(L.RepairAborted());
            if (p.repairFlash > 0f) lines.Add("AIRFRAME REPAIRED");
            // The gear-blocked prompt takes priority over the belly-landing warning when both
            // timers run.
            if (p.gearPrompt > 0f && p.gearPromptBlocked) lines.Add(L.GearOnDeck());
            else if (p.gearPrompt > 0f && !p.gearDown && !p.grounded) lines.Add(L.BellyWarn());
            if (p.grounded && !p.gearDown) lines.Add(L.BellyGrounded());
            if (p.nearEnemyField != null) lines.Add(L.EnemyField(p.nearEnemyField.name));
            // Offered while grounded on a field that belongs to another team.
            if (p.grounded && p.field != null && p.field.team != p.team) lines.Add(L.BailPrompt(GameManager.AbandonScorePenalty));
            // Shows the time still to hold before the bail-out completes.
            if (gm.abandonHold > 0f) { lines.Add(L.BailingOut(GameManager.AbandonHoldTime - gm.abandonHold)); lines.Add("RELEASE TO CANCEL"); }
            Vector3 pos = p.transform.position;
            // The bounds are a square tested on the larger of |x| and |z|, but the distance shown
            // is straight-line. Example: x 7100, z 3000 triggers it and reads about 7.7 km.
            if (Mathf.Max(Mathf.Abs(pos.x), Mathf.Abs(pos.z)) > AreaHalf) lines.Add(L.LeavingArea(new Vector2(pos.x, pos.z).magnitude / 1000f));
            if (pp != null && pp.SensFlash > 0f) lines.Add(L.SensLine(GameSettings.mouseSensitivity));
            if (ChaseCamera.I != null && ChaseCamera.I.freeLook)
                lines.Add(ChaseCamera.I.CockpitActive ? "FREE LOOK  -  C" : "FREE LOOK   -   hold C, release to recentre");
            // Prompt rows run down from 17% of the height, 18 px apart.
            for (int i = 0; i < lines.Count; i++)
                Text(lines[i], new Rect(0f, H * 0.17f + i * 18f * k, W, 16f * k), 12f * k, i == 0 && !gm.cursorCaptured ? White : Amber,
                     TextAnchor.MiddleCenter, true);

            // Right-aligned to WtHud's info column, about four lines below its top.
            Text(L.GearFlapsLine(p.gearDown, p.FlapsDown),
                 new Rect(WtHud.InfoRight * W - 320f * k, (WtHud.InfoY + 4.2f * WtHud.InfoLineH) * H, 320f * k, 16f * k), 10f * k, Dim, TextAnchor.MiddleRight);
            // The schematic is drawn last, so it sits over the prompts where they meet.
            DrawSchema(p);
        }

        // Contact tags: every plane in Arcade, enemies only ahead in Historical, none in Full Real.
        private static void DrawTags(GameManager gm, Aircraft p, Camera cam)
        {
            // Full Real shows no tags at all.
            if (!BattleRules.MarkersAllowed(gm.damageMode)) return;
            float k = S;
            Vector3 cp = cam.transform.position;
            foreach (Aircraft a in gm.All)
            {
                if (a == null || !a.alive || a == p) continue;
                bool foe = a.team != p.team;
                Vector3 d = a.transform.position - cp;
                // In Historical an enemy more than 30 degrees off the camera axis gets no tag;
                // allies are always tagged.
                if (foe && gm.damageMode == DamageMode.Realistic && Vector3.Angle(cam.transform.forward, d) > 30f) continue;
                if (!Project(cam, d, out Vector2 sp)) continue;
                Color c = foe ? Red : Blue;
                WtHud.Stroke(new Rect(sp.x - 5f * k, sp.y - 5f * k, 10f * k, 10f * k), c, 1.5f * k);
                // The distance is from the camera, not from the player's aircraft.
                Text(a.callsign + "  " + (d.magnitude / 1000f).ToString("0.0", Inv) + " km",
                     new Rect(sp.x - 80f * k, sp.y - 22f * k, 160f * k, 14f * k), 10f * k, c, TextAnchor.MiddleCenter, false, false);
            }
        }

        private static void DrawSchema(Aircraft p)
        {
            float k = S, lh = 14f * k, sz = 10f * k;
            Rect r = SchemaRect(W, H, k);
            WtHud.Rect(r, Navy);
            WtHud.Stroke(r, new Color(1f, 1f, 1f, 0.3f), 1.2f * k);
            // The text block takes the bottom four 14 px rows of the schematic: labels on the
            // left, status flags in a right column 128 px in from the edge.
            float lx = r.x + 8f * k, rx = r.xMax - 128f * k, y0 = r.yMax - 4f * lh - 6f * k;
            Text("DAMAGE", new Rect(lx, y0, 120f * k, lh), sz, Dim, TextAnchor.MiddleLeft, true);
            DamageSystem ds = p.damageSystem;
            if (ds == null) { Text("n/a", new Rect(lx, y0 + lh, 120f * k, lh), sz, Dim, TextAnchor.MiddleLeft); return; }
            if (_schemaTex == null) _schemaTex = new Texture2D(SchemaW, SchemaH, TextureFormat.RGBA32, false);
            // The texture is redrawn when the aircraft changes or the quarter-second timer runs
            // out.
            if (ds != _schemaDs || Time.unscaledTime >= _schemaNext)
            {
                _schemaTex.SetPixels32(Rasterise(ds));
                _schemaTex.Apply(false);
                _schemaDs = ds;
                _schemaNext = Time.unscaledTime + 0.25f;
            }
            GUI.DrawTexture(r, _schemaTex);

            // Hits are summed over every part, including those that have come off.
            int hits = 0, lost = 0;
            foreach (AircraftPart q in ds.parts) { hits += q.hits; if (q.separated) lost++; }
            // HealthPercent is multiplied by 100 and rounded; below 40 it turns red.
            int hp = Mathf.RoundToInt(p.HealthPercent * 100f);
            Pair("AIRFRAME", hp + "%", lx, y0 + lh, hp < 40 ? Red : White);
            Pair("HITS", hits.ToString(Inv), lx, y0 + 2f * lh, White);
            Pair("LOST", lost.ToString(Inv), lx, y0 + 3f * lh, lost > 0 ? Red : White);
            Text(ds.pilotAlive ? "PILOT OK" : "PILOT DOWN", new Rect(rx, y0, 120f * k, lh), sz, ds.pilotAlive ? White : Red, TextAnchor.MiddleRight);
            int hyd = Mathf.RoundToInt(ds.hydraulicEfficiency * 100f);
            // Hydraulics below 50% are shown red.
            Text("HYD " + hyd + "%", new Rect(rx, y0 + lh, 120f * k, lh), sz, hyd < 50 ? Red : White, TextAnchor.MiddleRight);
            // The fire and fuel-leak lines only appear while those conditions hold.
            if (ds.burningCount > 0) Text("FIRE x" + ds.burningCount, new Rect(rx, y0 + 2f * lh, 120f * k, lh), sz, Red, TextAnchor.MiddleRight, true);
            if (ds.FuelLeaking) Text("FUEL LEAK", new Rect(rx, y0 + 3f * lh, 120f * k, lh), sz, Amber, TextAnchor.MiddleRight, true);
        }

        private static void Pair(string key, string val, float x, float y, Color c)
        {
            float k = S;
            // The key fills a 70 px column; the value follows it, shown without going through the
            // text table.
            Text(key, new Rect(x, y, 70f * k, 14f * k), 10f * k, Dim, TextAnchor.MiddleLeft);
            Text(val, new Rect(x + 70f * k, y, 50f * k, 14f * k), 10f * k, c, TextAnchor.MiddleLeft, false, false);
        }

        private static void DrawDeath(Aircraft p)
        {
            float k = S, y = H * 0.36f;
            WtHud.Rect(new Rect(0f, y, W, 110f * k), new Color(0f, 0f, 0f, 0.45f));
            // p may be null here. The headline reads SHOT DOWN only when FreshAttacker is set,
            // otherwise AIRFRAME LOST.
            Text(p != null && p.FreshAttacker ? "SHOT DOWN" : "AIRFRAME LOST", new Rect(0f, y + 8f * k, W, 44f * k), 32f * k, Red, TextAnchor.MiddleCenter, true);
            if (p != null && !string.IsNullOrEmpty(p.killCause)) Text(p.killCause, new Rect(0f, y + 54f * k, W, 22f * k), 15f * k, White);
            Text("PREPARING RESPAWN", new Rect(0f, y + 80f * k, W, 20f * k), 12f * k, Dim);
        }

        // ----------------------------------------------------------------- pause

        private void DrawPause(GameManager gm)
        {
            float k = S, cx = W * 0.5f;
            Rect q = PauseQuitRect();
            // The panel's height is worked out from the quit button, so it always reaches 16 px
            // below that button.
            Rect panel = new Rect(cx - 280f * k, 70f * k, 560f * k, q.yMax + 16f * k - 70f * k);
            WtHud.Rect(panel, Sheet);
            WtHud.Stroke(panel, new Color(1f, 1f, 1f, 0.3f), 1.2f * k);
            Text("PAUSED", new Rect(panel.x, 82f * k, panel.width, 40f * k), 28f * k, White, TextAnchor.MiddleCenter, true);

            string mode = GameSettings.screenMode == ScreenMode.Windowed ? "WINDOWED"
                        : GameSettings.screenMode == ScreenMode.Exclusive ? "EXCLUSIVE FULL" : "BORDERLESS FULL";
            // One value per PauseRows entry, in the same order.
            string[] vals =
            {
                mode, GameSettings.mouseSensitivity.ToString("0.0", Inv), GameSettings.autoRecentre ? "ON" : "OFF",
                GameSettings.recentreRate.ToString("0.0", Inv), GameSettings.recentreDelay.ToString("0.0", Inv),
            };
            float y = 138f * k;
            for (int i = 0; i < PauseRows.Length; i++)
            {
                // Section headers come before rows 0 and 1, each pushing the rows below down 24
                // px.
                if (i == 0 || i == 1)
                {
                    Text(i == 0 ? "DISPLAY" : "FLIGHT CONTROLS", new Rect(cx - 250f * k, y, 500f * k, 20f * k), 11f * k, Blue, TextAnchor.MiddleLeft, true);
                    y += 24f * k;
                }
                Rect row = new Rect(cx - 250f * k, y, 500f * k, 24f * k);
                if (i == _row) WtHud.Rect(row, new Color(0.16f, 0.3f, 0.5f, 0.6f));
                Text((i == _row ? "> " : "") + PauseRows[i], new Rect(row.x + 8f * k, y, 300f * k, row.height), 13f * k, White, TextAnchor.MiddleLeft);
                // Only the screen mode and ON/OFF values go through the text table; numbers are
                // shown as they are.
                Text(vals[i], new Rect(row.xMax - 208f * k, y, 200f * k, row.height), 13f * k, Amber, TextAnchor.MiddleRight, true, i == 0 || i == 2);
                y += 28f * k;
                // The screen hint line goes under the window mode row only.
                if (i == 0) { Text(L.ScreenHint(Screen.width, Screen.height), new Rect(row.x + 8f * k, y, 492f * k, 16f * k), 10f * k, Dim, TextAnchor.MiddleLeft); y += 26f * k; }
            }
            y += 10f * k;
            Hint("UP / DOWN  select      LEFT / RIGHT or WHEEL  change", y);
            Hint("ESC or click to resume", y + 18f * k);
            Hint("press L to switch language", y + 36f * k);
            if (Button(q, "QUIT TO DESKTOP", null)) gm.QuitGame();
        }

        // ----------------------------------------------------------------- respawn map

        private void DrawRespawn(GameManager gm)
        {
            float k = S;
            WtHud.Rect(new Rect(0f, 0f, W, H), Sheet);
            Airfield f = Airfield.ForTeam(gm.playerTeam);
            // Uses the spawn mode that the damage mode allows, not the raw menu choice.
            bool air = BattleRules.EffectiveSpawnMode(gm.damageMode) == SpawnMode.Air;
            // The map is at most 500 px square and never wider than 45% of the screen.
            float side = Mathf.Min(500f * k, W * 0.45f);
            Rect sheet = new Rect(W * 0.5f - side - 20f * k, 60f * k, side, side);
            WtHud.Rect(sheet, Navy);
            WtHud.Stroke(sheet, new Color(1f, 1f, 1f, 0.35f), 1.2f * k);
            Vector3 c = f != null ? f.centre : Vector3.zero;
            // Example: a 500 px sheet gives about 0.19 px per metre.
            float ppm = side / 2600f;   // the sheet spans 2.6 km of the home field
            // Centred on the home field with north up, so world z is subtracted from the screen y.
            System.Func<Vector3, Vector2> map = w => new Vector2(sheet.x + side * 0.5f + (w.x - c.x) * ppm, sheet.y + side * 0.5f - (w.z - c.z) * ppm);
            // The runway is one line between its two thresholds, as wide in pixels as the runway
            // is in metres at this scale.
            if (f != null) WtHud.Line(map(f.Threshold(-1)), map(f.Threshold(1)), new Color(0.6f, 0.64f, 0.7f, 0.8f), f.width * ppm);
            Text("N", new Rect(sheet.x + side * 0.5f - 10f * k, sheet.y + 4f * k, 20f * k, 16f * k), 12f * k, White, TextAnchor.MiddleCenter, true);

            foreach (Aircraft a in gm.All)
            {
                if (a == null || !a.alive) continue;
                // Aircraft off the sheet are pinned to its edge and drawn at 5 instead of 8 px.
                bool on = PinToMap(map(a.transform.position), sheet, 8f * k, out Vector2 pin);
                float d = (on ? 8f : 5f) * k;
                WtHud.Rect(new Rect(pin.x - d * 0.5f, pin.y - d * 0.5f, d, d), a.team == gm.playerTeam ? Blue : Red);
            }

            // The stored choice is clamped so an out-of-range value still indexes a real spawn
            // point.
            int sel = Mathf.Clamp(gm.selectedSpawn, 0, GameManager.SpawnPoints.Length - 1);
            for (int i = 0; i < GameManager.SpawnPoints.Length; i++)
            {
                Vector2 sp = map(GameManager.SpawnPoints[i].pos);
                Rect m = new Rect(sp.x - 11f * k, sp.y - 11f * k, 22f * k, 22f * k);
                WtHud.Rect(m, i == sel ? Amber : new Color(0.16f, 0.3f, 0.5f, 0.95f));
                Text((i + 1).ToString(Inv), m, 11f * k, White, TextAnchor.MiddleCenter, true, false);
                // Clicking a marker both picks it and deploys. The return stops the rest of this
                // screen being drawn after that.
                if (Clicked(m)) { gm.selectedSpawn = i; gm.ConfirmRespawn(); return; }
            }

            float x0 = sheet.xMax + 30f * k, cw = 400f * k, y = sheet.y;
            Text(L.DeployHint(gm.playerDeaths), new Rect(x0, y, cw, 20f * k), 13f * k, White, TextAnchor.MiddleLeft, true);
            if (f != null) Text(L.SlotLine(f.name, air), new Rect(x0, y + 26f * k, cw, 18f * k), 11f * k, Dim, TextAnchor.MiddleLeft);
            Text(L.SlotsLine(GameManager.SpawnPoints.Length), new Rect(x0, y + 44f * k, cw, 18f * k), 11f * k, Dim, TextAnchor.MiddleLeft);
            Text("SELECTED SPAWN", new Rect(x0, y + 74f * k, cw, 18f * k), 11f * k, Blue, TextAnchor.MiddleLeft, true);
            // Air starts use AirSpawnPoint for the chosen slot; ground starts use the slot's own
            // position.
            Vector3 sp0 = air ? GameManager.AirSpawnPoint(sel, f) : GameManager.SpawnPoints[sel].pos;
            Text(GameManager.SpawnPoints[sel].name, new Rect(x0, y + 92f * k, cw, 18f * k), 13f * k, Amber, TextAnchor.MiddleLeft, true);
            // Shows the spawn's altitude and its flat distance from the world origin.
            Text(L.SpawnAlt(sp0.y, new Vector2(sp0.x, sp0.z).magnitude), new Rect(x0, y + 110f * k, cw, 18f * k), 11f * k, White, TextAnchor.MiddleLeft);

            Text("AMMUNITION BELT", new Rect(x0, y + 140f * k, cw, 18f * k), 11f * k, Blue, TextAnchor.MiddleLeft, true);
            // Centred so that the row starts at x0: three 122 px cards with two 12 px gaps are 390
            // px wide, and half of that is 195.
            int b = CardRow(x0 + 195f * k, y + 160f * k, 122f * k, 28f * k, BeltCards(), (int)GameSettings.belt, false);
            if (b >= 0) gm.SetBelt((BeltType)b);
            Text(GameSettings.BeltBlurb(GameSettings.belt), new Rect(x0, y + 192f * k, cw, 16f * k), 10f * k, Dim, TextAnchor.MiddleLeft);

            Text("callsign  TYPE  distance", new Rect(x0, y + 222f * k, cw, 16f * k), 10f * k, Blue, TextAnchor.MiddleLeft);
            int n = 0;
            foreach (Aircraft a in gm.All)
            {
                // At most six enemies are listed, each with its distance from the home field
                // centre.
                if (a == null || !a.alive || a.team == gm.playerTeam || n >= 6) continue;
                Text(a.callsign + "    " + a.modelName + "    " + (Vector3.Distance(a.transform.position, c) / 1000f).ToString("0.0", Inv) + " km",
                     new Rect(x0, y + (240f + 16f * n) * k, cw, 16f * k), 10f * k, Red, TextAnchor.MiddleLeft, false, false);
                n++;
            }
            if (Button(new Rect(x0, sheet.yMax - 48f * k, 240f * k, 48f * k), "DEPLOY", "ENTER")) gm.ConfirmRespawn();
            Hint("1-6  spawn      TAB / ARROWS  belt      ENTER  deploy", sheet.yMax + 20f * k);
        }

        // ----------------------------------------------------------------- result

        private static void DrawEnded(GameManager gm)
        {
            float k = S, y = H * 0.34f;
            WtHud.Rect(new Rect(0f, 0f, W, H), new Color(0f, 0f, 0f, 0.55f));
            // The headline is blue only when the message is exactly VICTORY, and red for any other
            // text.
            Text(gm.endMessage, new Rect(0f, y, W, 60f * k), 44f * k, gm.endMessage == "VICTORY" ? Blue : Red, TextAnchor.MiddleCenter, true);
            // Score, kills and deaths are passed to L.EndStats to build the stats line.
            Text(L.EndStats(gm.playerScore, gm.playerKills, gm.playerDeaths), new Rect(0f, y + 66f * k, W, 24f * k), 16f * k, White);
            Text("PRESS R TO FLY AGAIN", new Rect(0f, y + 100f * k, W, 20f * k), 13f * k, Dim);
        }
    }
}
