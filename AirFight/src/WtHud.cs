/*
 * Draws the in-flight HUD each frame through Unity's immediate-mode GUI, so it must run inside an
 * OnGUI pass. Draw is the single entry point: it first creates the shared textures and text styles
 * on demand, then paints the score bar, minimap, chat box, target card, systems column and flight
 * read-out, with later panels landing on top of earlier ones. Every panel places itself from
 * screen fractions and the height-based scale S, and builds its shapes from a few primitives:
 * tinted rectangles, lines, outlines, discs and shadowed text. The primitives share one white
 * texture and two label styles, and each one restores any GUI colour or matrix it changes so the
 * next draw is unaffected.
 */
using UnityEngine;
using System.Collections.Generic;

namespace AirFight
{
    // The in-flight HUD: a score bar across the top, a minimap, a chat log, a target card, the
    // systems column and the speed/altitude/ammo read-out. Drawn with IMGUI from the numbers it is handed.
    public static class WtHud
    {
        // Built by code once and kept: the map dot and the ring are drawn into a texture and
        // blitted from then on.
        private static Texture2D _white, _disc, _ring;
        /// <summary>
        /// Regular and bold label styles, shared by every Text call; Text rewrites their alignment,
        /// size and colour on each use.
        /// </summary>
        private static GUIStyle   _t, _tb;

        // The one palette: a neutral white for live read-outs, a cold blue for the player's own side
        // and a hot red for the other one.
        private static readonly Color White = new Color(1f, 1f, 1f, 0.94f);
        /// <summary>
        /// Dim is for secondary text such as labels, the score line and the north mark. Amber is
        /// the middle warning step between White and Red.
        /// </summary>
        private static readonly Color Dim   = new Color(1f, 1f, 1f, 0.62f);
        private static readonly Color Blue  = new Color(0.44f, 0.68f, 1f, 0.95f);
        private static readonly Color Red   = new Color(0.96f, 0.34f, 0.3f, 0.95f);
        private static readonly Color Amber = new Color(1f, 0.74f, 0.26f, 0.95f);

        // ----------------------------------------------------------------- where things go

        // Everything below is a fraction of the screen, so the HUD is laid out the same at 1280x720
        // and at 4K and the numbers below do not need to know which is underneath them.
        public const float MapCx = 0.193f, MapCy = 0.15f, MapR = 0.11f;                // the ring, top-left
        /// <summary>
        /// Each X and Y is a fraction of the screen width and height. InfoRight and SysRight are
        /// right edges, so those blocks grow leftward from them.
        /// </summary>
        public const float ChatX = 0.148f, ChatY = 0.285f, ChatW = 0.31f,  ChatH = 0.175f; // under it
        public const float InfoRight = 0.900f, InfoY = 0.440f, InfoLineH = 0.033f;                     // airspeed/alt/ammo, right-centre
        /// <summary>
        /// Row pitch as a fraction of height: at 768 px tall, 0.0195 gives about 15 px per systems
        /// row.
        /// </summary>
        public const float SysRight  = 0.900f, SysY  = 0.255f, SysRowH  = 0.0195f;                    // engine column, above that
        public const float CardX = 0.660f, CardY = 0.05f, CardW = 0.240f,  CardH = 0.19f;  // above it

        // Scale: sizes are designed for a screen 768 px tall and grow or shrink with the screen height.
        public static float S { get { return Screen.height / 768f; } }
        /// <summary>
        /// Width and height in pixels, read fresh on every call, so a resize takes effect on the
        /// next frame.
        /// </summary>
        public static float W { get { return Screen.width; } }
        public static float H { get { return Screen.height; } }

        /// <summary>
        /// World distance that maps onto the full map radius. Contacts are cut or pinned at 0.92 of
        /// the radius, so about 8280 units is the farthest shown.
        /// </summary>
        private const float MapRange = 9000f;

        /// <summary>
        /// Lazily builds the textures and styles. GUI.skin is only usable during an OnGUI pass, so
        /// this runs from Draw rather than at load. The font is reapplied every frame so a later
        /// change of L.UiFont is picked up.
        /// </summary>
        private static void Ensure()
        {
            if (_white == null)
            {
                _white = new Texture2D(1, 1);
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }
            // Both are built at 128 px, and DrawTexture scales them to whatever diameter is asked
            // for.
            if (_disc == null) _disc = MakeDisc(128);
            if (_ring == null) _ring = MakeRing(128);

            if (_t == null)
            {
                _t  = new GUIStyle(GUI.skin.label);
                _t.alignment = TextAnchor.MiddleLeft;
                _t.wordWrap = false;
                _t.clipping = TextClipping.Overflow;
                _tb = new GUIStyle(_t) { fontStyle = FontStyle.Bold };
            }

            Font f = L.UiFont;
            if (f != null) { _t.font = f; _tb.font = f; }
        }

        /// <summary>
        /// A filled white circle whose colour comes from GUI.color at draw time.
        /// </summary>
        private static Texture2D MakeDisc(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // Coordinates are normalised so d is 1 at the texture's edge. At size 128, r is 64 and
            // the centre sits at 63.5 so the circle is symmetric across pixel centres.
            float cx = (size - 1) * 0.5f, cy = (size - 1) * 0.5f, r = size * 0.5f;
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - cx, dy = y - cy;
                    float d = Mathf.Sqrt(dx * dx + dy * dy) / r;
                    // Alpha is 1 up to d = 0.975 and falls to 0 at d = 1, which is a fade about
                    // 1.6 px wide at size 128.
                    float a = Mathf.Clamp01((1f - d) * 40f);   // sharp edge, no 1-pixel staircase
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(255f * a));
                }
            }
            tex.SetPixels32(px);
            // Apply(false, true) uploads without mipmaps and releases the CPU copy, so the pixels
            // cannot be read back or edited later.
            tex.Apply(false, true);
            return tex;
        }

        // A hollow circle: the rim of the radar scope. Alpha ramps either side of a thin band
        // so the ring reads as a line, not a flat disc.
        private static Texture2D MakeRing(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            float cx = (size - 1) * 0.5f, cy = (size - 1) * 0.5f, r = size * 0.5f;
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - cx, dy = y - cy;
                    float d = Mathf.Sqrt(dx * dx + dy * dy) / r;
                    float band = 0.045f;
                    // Alpha peaks at d = 0.955 and reaches 0 at d = 0.91 and d = 1.0. Squaring it
                    // below narrows the visible line further.
                    float a = Mathf.Clamp01(1f - Mathf.Abs(d - (1f - band)) / band);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(255f * a * a));
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Fills r with colour c by tinting the 1x1 white texture, then puts back the previous
        /// GUI.color.
        /// </summary>
        public static void Rect(Rect r, Color c)
        {
            Color o = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _white);
            GUI.color = o;
        }

        // A line of thickness w, from a to b, in screen space.
        public static void Line(Vector2 a, Vector2 b, Color c, float w)
        {
            // Rotates the GUI matrix around a so the segment lies horizontal, then draws a plain
            // rectangle from a along x for the length of the segment, centred on the line by half
            // its width.
            float angle = Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg;
            Matrix4x4 m = GUI.matrix;
            GUIUtility.RotateAroundPivot(angle, a);
            Rect(new Rect(a.x, a.y - w * 0.5f, Vector2.Distance(a, b), w), c);
            // Restoring the matrix matters here: without it, every later HUD element would be
            // drawn rotated.
            GUI.matrix = m;
        }

        /// <summary>
        /// Draws four w-thick strips along the inside of r's edges, so the outline never spills
        /// outside r; the corners are painted twice.
        /// </summary>
        public static void Stroke(Rect r, Color c, float w)
        {
            Rect(new Rect(r.x,        r.y,        r.width,  w),        c);
            Rect(new Rect(r.x,        r.yMax - w, r.width,  w),        c);
            Rect(new Rect(r.x,        r.y,        w,        r.height), c);
            Rect(new Rect(r.xMax - w, r.y,        w,        r.height), c);
        }

        /// <summary>
        /// Centred on (cx, cy) with diameter d. GUI.color is restored afterwards, as it is in Rect.
        /// </summary>
        private static void Disc(float cx, float cy, float d, Color c)
        {
            Color o = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(new Rect(cx - d * 0.5f, cy - d * 0.5f, d, d), _disc);
            GUI.color = o;
        }

        private static void RingTex(float cx, float cy, float d, Color c)
        {
            Color o = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(new Rect(cx - d * 0.5f, cy - d * 0.5f, d, d), _ring);
            GUI.color = o;
        }

        /// <summary>
        /// Draws a drop shadow first, black at 55% of the text's alpha and offset by 7% and 9% of
        /// size, then the text itself. The font size never goes below 8 and the label box is 1.5
        /// times that size tall. L.T is applied to s before drawing, and the style's original
        /// colour is put back at the end.
        /// </summary>
        public static void Text(string s, float x, float y, float w, float size,
                                Color c, TextAnchor align = TextAnchor.MiddleLeft, bool bold = false)
        {
            GUIStyle st = bold ? _tb : _t;
            st.alignment = align;
            st.fontSize = Mathf.Max(8, Mathf.RoundToInt(size));
            float lh = st.fontSize * 1.5f;

            Color o = st.normal.textColor;
            st.normal.textColor = new Color(0, 0, 0, c.a * 0.55f);
            GUI.Label(new Rect(x + size * 0.07f, y + size * 0.09f, w, lh), L.T(s), st);
            st.normal.textColor = c;
            GUI.Label(new Rect(x, y, w, lh), L.T(s), st);
            st.normal.textColor = o;
        }

        // ----------------------------------------------------------------- the whole frame

        public static void Draw(GameManager gm, Aircraft player, Aircraft target)
        {
            // Must come first, since Rect and Text use the textures and styles that Ensure
            // creates.
            Ensure();
            DrawTopBar(gm);
            DrawMinimap(gm, player);
            DrawChat(gm);
            DrawTargetCard(player, target);
            DrawSystems(gm, player);
            DrawInfo(player);
        }

        // ----------------------------------------------------------------- score bar

        // Both sides' tickets as bars either side of the match clock, the three capture points
        // under it and the player's own score line below those.
        private static void DrawTopBar(GameManager gm)
        {
            // Worked scale: at 1080 px tall, k = 1080 / 768 = 1.40625, so the 15-point clock is
            // drawn at about 21 px.
            float k = S;
            float cx = W * 0.5f;
            float y = 0.058f * H;
            float barW = 0.105f * W;
            float gap = 0.045f * W;
            float barH = 0.014f * H;
            int ours = gm.tickets[0];
            int theirs = gm.tickets[1];
            // Tickets fill a bar out of 400 and are clamped: 300 gives 0.75, and anything at 400
            // or over fills it.
            float ourFill = Mathf.Clamp01(ours / 400f);
            float theirFill = Mathf.Clamp01(theirs / 400f);

            Rect(new Rect(cx - gap - barW, y, barW, barH), new Color(0f, 0f, 0f, 0.55f));
            Rect(new Rect(cx + gap, y, barW, barH), new Color(0f, 0f, 0f, 0.55f));
            // Our bar is anchored at its inner edge and grows outward to the left. Theirs, on the
            // next line, grows to the right, so both drain toward the clock.
            Rect(new Rect(cx - gap - barW * ourFill, y, barW * ourFill, barH), Blue);
            Rect(new Rect(cx + gap, y, barW * theirFill, barH), Red);

            // The clock truncates to whole seconds: 125.7 becomes 125, which prints as "02:05".
            int secs = Mathf.FloorToInt(gm.matchTime);
            Text(string.Format("{0:00}:{1:00}", secs / 60, secs % 60),
                 cx - 60f * k, y - 5f * k, 120f * k, 15f * k, White, TextAnchor.MiddleCenter, true);
            Text(ours.ToString(), cx - gap - barW - 64f * k, y - 5f * k, 56f * k, 13f * k, Blue, TextAnchor.MiddleRight, true);
            Text(theirs.ToString(), cx + gap + barW + 8f * k, y - 5f * k, 56f * k, 13f * k, Red, TextAnchor.MiddleLeft, true);

            // The capture points are fixed: A in blue on the left, B larger and white in the
            // centre, C in red on the right.
            Diamond(cx - 0.055f * W, 0.1f * H, 0.017f * H, Blue, "A");
            Diamond(cx, 0.1f * H, 0.022f * H, White, "B");
            Diamond(cx + 0.055f * W, 0.1f * H, 0.017f * H, Red, "C");

            Text(L.ScoreRow(gm.playerScore, gm.playerKills, gm.playerDeaths),
                 cx - 240f * k, 0.142f * H, 480f * k, 11f * k, Dim, TextAnchor.MiddleCenter);
        }

        // A square turned on its corner, tinted and outlined, with its label upright in the middle.
        private static void Diamond(float cx, float cy, float r, Color c, string label)
        {
            Matrix4x4 m = GUI.matrix;
            // Rotating by 45° about the centre turns the axis-aligned box into a diamond. The
            // matrix is restored before the label is drawn so the letter stays upright.
            GUIUtility.RotateAroundPivot(45f, new Vector2(cx, cy));
            float side = r * 1.32f;
            Rect box = new Rect(cx - side * 0.5f, cy - side * 0.5f, side, side);
            Rect(box, new Color(0f, 0f, 0f, 0.35f));
            // The tinted fill is inset by 1.5 px (scaled) so the dark backing shows as a thin
            // border inside the stroke.
            Rect(new Rect(box.x + 1.5f * S, box.y + 1.5f * S, box.width - 3f * S, box.height - 3f * S),
                 new Color(c.r, c.g, c.b, 0.3f));
            Stroke(box, c, 1.6f * S);
            GUI.matrix = m;
            Text(label, cx - 20f * S, cy - 9f * S, 40f * S, 14f * S, White, TextAnchor.MiddleCenter, true);
        }

        // ----------------------------------------------------------------- minimap

        private static Vector2 ToMap(Vector3 rel, float heading, float r, float cx, float cy, bool clamp)
        {
            // World offset -> bearing from north, relative to where the player is pointing.
            float bearing = Mathf.Atan2(rel.x, rel.z) * Mathf.Rad2Deg - heading;
            // Only horizontal distance counts; height difference is ignored. Example: a contact
            // 4500 units due north with heading 0 gives bearing 0 and dist 0.5r, so it plots
            // straight above the centre. With heading 90 the bearing is -90 and the same contact
            // appears to the left.
            float dist = Mathf.Sqrt(rel.x * rel.x + rel.z * rel.z) / MapRange * r;
            // Clamping pins a far contact to 0.92r on its true bearing. Without clamping, anything
            // beyond that returns an off-screen point, so its draw lands outside the view.
            if (clamp) dist = Mathf.Min(dist, r * 0.92f);
            if (dist > r * 0.92f) return new Vector2(-9999f, -9999f);
            float a = bearing * Mathf.Deg2Rad;
            return new Vector2(cx + Mathf.Sin(a) * dist, cy - Mathf.Cos(a) * dist);
        }

        private static void DrawMinimap(GameManager gm, Aircraft player)
        {
            float r = MapR * H, cx = MapCx * W, cy = MapCy * H;
            float k = S;

            // The backing disc and the rim ring share one diameter of 2.08r, so the ring sits just
            // outside the 0.92r limit for contacts.
            Disc(cx, cy, r * 2.08f, new Color(0.06f, 0.08f, 0.1f, 0.42f));
            RingTex(cx, cy, r * 2.08f, new Color(1f, 1f, 1f, 0.85f));

            // The map is heading-up: every bearing is taken relative to the player's yaw, so the
            // player marker always points up.
            float heading = player.transform.eulerAngles.y;

            // Fields.
            for (int i = 0; i < Airfield.All.Length; i++)
            {
                Airfield f = Airfield.All[i];
                // Fields are always clamped, so every airfield in Airfield.All stays on the map,
                // pinned to the rim when far away.
                Vector2 p = ToMap(f.centre - player.transform.position, heading, r, cx, cy, true);
                Color fc = (f.team == player.team) ? Blue : Red;
                float s = 6f * k;
                Rect(new Rect(p.x - s, p.y - s * 0.6f, s * 2f, s * 1.2f), new Color(fc.r, fc.g, fc.b, 0.9f));
                Text(f.team == player.team ? "A" : "C",
                     p.x - 10f * k, p.y - s * 0.6f - 15f * k, 20f * k, 10f * k, White, TextAnchor.MiddleCenter, true);
            }

            // Aircraft. Hostiles stay pinned to the rim when out of range; friendlies drop off.
            for (int i = 0; i < gm.All.Count; i++)
            {
                Aircraft a = gm.All[i];
                // Missing or dead aircraft and the player itself are skipped; the player is drawn
                // separately as the centre triangle.
                if (a == null || !a.alive || a == player) continue;

                bool hostile = a.team != player.team;
                Vector2 p = ToMap(a.transform.position - player.transform.position, heading, r, cx, cy, hostile);
                // Hostile dots are slightly larger: diameters of 8.16 and 6.72 px at k = 1.
                float m = (hostile ? 3.4f : 2.8f) * k;
                Disc(p.x, p.y, m * 2.4f, hostile ? Red : Blue);
            }

            // The player: an outlined triangle pointing where we are going.
            float t = 6f * k;
            // Three lines form the outline: the tip is 1.3t above centre and the base runs t below
            // it.
            Line(new Vector2(cx, cy - t * 1.3f), new Vector2(cx - t, cy + t), White, 2f * k);
            Line(new Vector2(cx, cy - t * 1.3f), new Vector2(cx + t, cy + t), White, 2f * k);
            Line(new Vector2(cx - t, cy + t), new Vector2(cx + t, cy + t), White, 2f * k);

            // North mark, inside the rim.
            float na = -heading * Mathf.Deg2Rad;
            // North is placed at 0.8r along the negative of the heading, so it orbits the map as
            // the player turns.
            Vector2 pn = new Vector2(cx + Mathf.Sin(na) * r * 0.8f, cy - Mathf.Cos(na) * r * 0.8f);
            Text("N", pn.x - 10f * k, pn.y - 8f * k, 20f * k, 11f * k, Dim, TextAnchor.MiddleCenter, true);
        }

        // ----------------------------------------------------------------- chat log

        private static void DrawChat(GameManager gm)
        {
            float k = S;
            Rect box = new Rect(ChatX * W, ChatY * H, ChatW * W, ChatH * H);
            Rect(box, new Color(0f, 0f, 0f, 0.2f));
            Stroke(box, new Color(1f, 1f, 1f, 0.55f), 1.2f * k);

            // At most five entries are shown, one per fifth of the box.
            int n = Mathf.Min(gm.killFeed.Count, 5);
            float lh = box.height / 5f;
            for (int i = 0; i < n; i++)
            {
                GameManager.FeedEntry e = gm.killFeed[i];
                // Opacity rises with e.time, from 0.35 at 0 to 0.95 at 1.5 or more. Example: a
                // time of 0.75 gives alpha 0.5 and a final alpha of 0.65.
                float alpha = Mathf.Clamp01(e.time / 1.5f);
                // Entry i goes on row 4 - i, so killFeed[0] sits on the bottom row and older
                // indexes stack upward.
                Text(e.text, box.x + 8f * k, box.y + (4 - i) * lh, box.width - 16f * k, 13f * k,
                     new Color(1f, 0.95f, 0.9f, 0.35f + 0.6f * alpha));
            }
        }

        // ----------------------------------------------------------------- target card

        private static void DrawTargetCard(Aircraft player, Aircraft t)
        {
            float k = S;
            float x = CardX * W, y = CardY * H, w = CardW * W, h = CardH * H;

            // With no live target the card is not drawn at all, not even its frame.
            if (t == null || !t.alive) return;

            Rect(new Rect(x, y, w, h), new Color(0f, 0f, 0f, 0.22f));
            Stroke(new Rect(x, y, w, h), new Color(1f, 1f, 1f, 0.55f), 1.2f * k);

            Vector3 rel = t.transform.position - player.transform.position;
            float dist = rel.magnitude;
            // Positive: the target is pulling away. Negative: closing.
            float closure = Vector3.Dot(t.Velocity - player.Velocity, rel.normalized);

            Text("TARGET", x + 8f * k, y + 4f * k, 120f * k, 11f * k, Dim);
            Text(t.modelName, x + 8f * k, y + 22f * k, w - 16f * k, 15f * k, Red, TextAnchor.MiddleLeft, true);

            Text(string.Format("{0} m", Mathf.RoundToInt(dist)), x + 8f * k, y + 46f * k, w - 16f * k, 14f * k, White);
            // The custom format forces a sign: 12.4 prints as "+12 m/s" and -3.6 as "-4 m/s".
            Text(string.Format("{0:+0;-0;0} m/s", closure), x + 8f * k, y + 66f * k, w - 16f * k, 12f * k, Dim);
            Text(string.Format("HP {0}%", Mathf.RoundToInt(t.HealthPercent * 100f)),
                 x + 8f * k, y + 86f * k, w - 16f * k, 12f * k,
                 t.HealthPercent < 0.4f ? Amber : Dim);
        }

        // ----------------------------------------------------------------- speed, altitude, ammo

        // The aircraft's name, then airspeed, altitude and the ammo count: the numbers you keep
        // flying against. Speed turns red past the never-exceed speed, ammo below 15% of a full load.
        private static void DrawInfo(Aircraft player)
        {
            float k = S;
            float rx = InfoRight * W;
            float y = InfoY * H;
            float lh = InfoLineH * H;
            // Every line is right-aligned in a box 320 px wide (scaled) that ends at rx, and lines
            // are stacked lh apart.
            float right = 320f * k;

            Text(L.Name(player.modelName), rx - right, y, right, 15f * k, White, TextAnchor.MiddleRight, true);
            y += lh;
            Text(L.InfoSpeed(Mathf.RoundToInt(player.SpeedKmh)), rx - right, y, right, 14f * k,
                 player.core.SpeedKmh > player.core.vneKmh ? Red : White, TextAnchor.MiddleRight);
            y += lh;
            Text(L.InfoAlt(Mathf.RoundToInt(player.Altitude)), rx - right, y, right, 14f * k, White, TextAnchor.MiddleRight);
            y += lh;
            // With no guns, ammo is 0 and the maximum is 1, so the ammo line shows red. A maximum
            // of at least 1 also avoids dividing by zero.
            int ammo = player.guns != null ? player.guns.TotalAmmo : 0;
            int maxAmmo = player.guns != null ? Mathf.Max(player.guns.MaxAmmo, 1) : 1;
            // Example: a maximum of 400 gives a threshold of 60, and exactly 60 already counts as
            // low.
            bool low = ammo <= maxAmmo * 0.15f;
            Text(L.InfoAmmo(ammo), rx - right, y, right, 14f * k, low ? Red : White, TextAnchor.MiddleRight);
        }

        // ----------------------------------------------------------------- systems

        private struct Row { public string k, v; public float fill; public Color c; }

        /// <summary>
        /// Adds nothing when the aircraft has no guns. A GunPod that is present but not fitted
        /// takes priority over reloading, which takes priority over the ammo count. Example: 150 of
        /// 600 rounds gives a fill of 0.25.
        /// </summary>
        private static void AddGunRow(List<Row> rows, Aircraft player)
        {
            if (player.guns == null) return;

            GunPod pod = player.GetComponent<GunPod>();
            if (pod != null && !pod.fitted)
                rows.Add(new Row { k = "GUN", v = "POD OFF", fill = 0f, c = Amber });
            else if (player.guns.IsReloading)
                rows.Add(new Row { k = "GUN", v = "RELOAD", fill = player.guns.ReloadProgress, c = Red });
            else
                rows.Add(new Row { k = "GUN", v = player.guns.TotalAmmo.ToString(),
                    fill = (float)player.guns.TotalAmmo / Mathf.Max(player.guns.MaxAmmo, 1), c = White });
        }

        private static void DrawSystems(GameManager gm, Aircraft player)
        {
            float k = S;
            List<Row> rows = new List<Row>();
            DamageSystem ds = player.damageSystem;
            // Here full means the piston layout (modernMode off), and !full means the jet layout.
            bool full = !gm.modernMode;

            // Throttle is common. The modern jet adds airspeed, missiles, countermeasures, the gun,
            // EGT and the damage system's read-outs; the piston engine adds RPM, WEP, oil and water
            // temperatures, the gun and the G load.
            rows.Add(new Row { k = "THR", v = string.Format("{0}%", Mathf.RoundToInt(player.core.throttle * 100f)),
                               fill = player.core.throttle, c = White });
            if (!full)
            {
                rows.Add(new Row { k = "IAS", v = string.Format("{0} km/h", Mathf.RoundToInt(player.SpeedKmh)),
                    fill = player.core.SpeedKmh / Mathf.Max(player.core.vneKmh, 1f), c = White });
                MissileSystem ms = player.GetComponent<MissileSystem>();
                Countermeasures cm = player.GetComponent<Countermeasures>();
                if (ms != null)
                    rows.Add(new Row { k = "AAM", v = ms.Remaining > 0 ? ms.Remaining.ToString() + " x" : "EMPTY",
                        fill = ms.Remaining / 4f, c = ms.Remaining > 0 ? White : Red });
                if (cm != null)
                {
                    int decoys = cm.FlaresLeft + cm.ChaffLeft;
                    // Flares and chaff are counted together. The bar is full at 24, and fewer than
                    // 6 turns the row amber.
                    rows.Add(new Row { k = "CNT", v = decoys.ToString(), fill = decoys / 24f,
                                       c = decoys < 6 ? Amber : White });
                }
            }
            else
            {
                rows.Add(new Row { k = "RPM", v = string.Format("{0}%", Mathf.RoundToInt(player.EngineRpm01 * 100f)),
                    fill = player.EngineRpm01, c = player.EngineRpm01 > 0.92f ? Amber : White });
                // While overheated, WEP shows the remaining cool-down as whole seconds rounded up
                // and turns red. Otherwise it shows boost fuel, with colour sliding from amber at
                // BoostHeat 0.5 to red at 1. Example: 0.75 gives a colour halfway between.
                bool coolingdown = player.Overheated;
                rows.Add(new Row { k = "WEP",
                    v = coolingdown
                        ? string.Format("{0}s", Mathf.CeilToInt(player.CoolRemaining))
                        : string.Format("{0}%", Mathf.RoundToInt(player.core.boostFuel * 100f)),
                    fill = player.core.boostFuel,
                    c = coolingdown ? Red : Color.Lerp(Amber, Red, Mathf.Clamp01((player.BoostHeat - 0.5f) * 2f)) });
            }

            // The piston engine's oil and water temperatures. While the leak alarm is on, the oil
            // row blinks the fuel-leak warning.
            float oil = player.OilTempC, water = player.EngineTempC;
            if (full)
            {
                // The warning text and red colour appear only while both LeakAlarm and
                // Hud.LeakBlink are true; otherwise the normal oil reading shows.
                bool leaking = player.LeakAlarm && Hud.LeakBlink(Time.unscaledTime);
                rows.Add(new Row { k = "OIL", v = leaking ? "FUEL LEAK" : string.Format("{0} C", Mathf.RoundToInt(oil)),
                    fill = EngineHeat.Fill(oil, 155f), c = leaking ? Red : EngineHeat.Colour(oil, 100f, 118f) });
                rows.Add(new Row { k = "WTR", v = string.Format("{0} C", Mathf.RoundToInt(water)),
                    fill = EngineHeat.Fill(water, 150f), c = EngineHeat.Colour(water, 105f, 125f) });
            }

            // The separate if blocks fix the row order: THR, IAS, AAM, CNT, GUN, EGT, FUEL, HYD,
            // RDR for the jet, and THR, RPM, WEP, OIL, WTR, GUN, G for the piston engine.
            if (!full)
            {
                // The jet's gun, then its exhaust gas temperature, amber above 900 C.
                AddGunRow(rows, player);
                float egt = player.EgtC;
                rows.Add(new Row { k = "EGT", v = string.Format("{0} C", Mathf.RoundToInt(egt)),
                    fill = Mathf.Clamp01(egt / 1000f), c = egt > 900f ? Amber : White });
            }

            if (full)
            {
                AddGunRow(rows, player);
                // G turns red above 90% of maxG: with maxG 8, above 7.2. maxG is floored at 1 for
                // the fill.
                rows.Add(new Row { k = "G", v = string.Format("{0:0.0}", player.core.gLoad),
                    fill = player.core.gLoad / Mathf.Max(player.core.maxG, 1f),
                    c = player.core.gLoad > player.core.maxG * 0.9f ? Red : White });
            }
            else if (ds != null)
            {
                // Fuel is red under 15% and amber under 30%.
                float fuel = ds.totalFuel01;
                float hyd = ds.hydraulicEfficiency;
                rows.Add(new Row { k = "FUEL", v = string.Format("{0}%", Mathf.RoundToInt(fuel * 100f)),
                    fill = fuel, c = fuel < 0.15f ? Red : fuel < 0.3f ? Amber : White });
                rows.Add(new Row { k = "HYD", v = string.Format("{0}%", Mathf.RoundToInt(hyd * 100f)),
                    fill = hyd, c = hyd < 0.5f ? Red : hyd < 0.85f ? Amber : White });
                rows.Add(new Row { k = "RDR", v = ds.RadarAlive ? "OK" : "OUT",
                    fill = ds.RadarAlive ? 1f : 0f, c = ds.RadarAlive ? White : Red });
            }

            // Two columns once there are too many rows for one.
            int per = rows.Count <= 7 ? rows.Count : (rows.Count + 1) / 2;
            float colW  = 150f * k;
            float rowH  = SysRowH * H;

            for (int i = 0; i < rows.Count; i++)
            {
                int col = i / per;
                int row = i % per;
                // Column 0 ends at SysRight, and each further column is placed colW + 14 px
                // further left, so overflow rows grow toward the screen centre.
                float x = SysRight * W - (col + 1) * (colW + 14f * k) + 14f * k;
                float y = SysY * H + row * rowH;

                DrawRow(rows[i], x, y, colW, k);
            }
        }

        /// <summary>
        /// The label takes 34 px on the left and the value is right-aligned in the last 62 px, both
        /// scaled. The bar fills the gap less 4 px: with w = 150 px that gives a 50 px bar.
        /// </summary>
        private static void DrawRow(Row r, float x, float y, float w, float s)
        {
            float labelW = 34f * s, valueW = 62f * s;
            Text(r.k, x, y, labelW, 10f * s, Dim);

            float bx = x + labelW, bw = w - labelW - valueW - 4f * s;
            float bh = 3f * s, by = y + 8f * s;
            // The bar is skipped when it would be 6 px or narrower, leaving just the label and the
            // value.
            if (bw > 6f * s)
            {
                Rect(new Rect(bx, by, bw, bh), new Color(0f, 0f, 0f, 0.45f));
                // Fill is clamped, so readings over 1 (such as RPM or G past their scale) never
                // draw beyond the track.
                Rect(new Rect(bx, by, bw * Mathf.Clamp01(r.fill), bh), r.c);
            }
            Text(r.v, x + w - valueW, y, valueW, 10f * s, r.c, TextAnchor.MiddleRight);
        }
    }
}
