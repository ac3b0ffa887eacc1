// Engine stand-in (stubs/): plain headless replacement for the engine's immediate-mode GUI; it records what was drawn; not the engine's code.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow }
    public enum EventType { Repaint = 7 }

    public sealed class Event
    {
        /// <summary>
        /// Always Repaint in this stub, so OnGUI code never sees Layout or input events, unlike
        /// Unity, which also calls OnGUI for those.
        /// </summary>
        public EventType type { get; } = EventType.Repaint;
        public static Event current { get; internal set; } = new Event();
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; clipping = other.clipping; font = other.font;
            fontStyle = other.fontStyle; richText = other.richText; wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState { textColor = Color.black };
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { wordWrap = true };

        public GUISkin() { label.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f); }
    }

    public static class GUI
    {
        static readonly List<string> _drawn = new List<string>();

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// The style is ignored and nothing is measured or drawn; only the kind, the rectangle and
        /// the text are recorded.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text);

        public static void DrawTexture(Rect position, Texture image)
        {
            if (image != null) Record("DrawTexture", position, string.IsNullOrEmpty(image.name) ? image.width + "x" + image.height : image.name);
        }

        static void Record(string kind, Rect r, string text)
        {
            string F(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);
            _drawn.Add(kind + " " + F(r.x) + " " + F(r.y) + " " + F(r.width) + " " + F(r.height) + " "
                + (text ?? "").Replace("\r", "").Replace("\n", "\\n"));
        }

        // Called by the player loop before the frame's OnGUI calls.
        internal static void BeginFrame()
        {
            _drawn.Clear();
            Event.current = new Event();
        }

        // One line per element drawn in the last frame: kind, x y width height (GUI pixels, y down), text.
        internal static IEnumerable<string> LastFrame() => _drawn.ToArray();
    }

    public static class GUIUtility
    {
        // Rotates later GUI drawing by angle degrees (clockwise on screen) around pivot.
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            GUI.matrix = Matrix4x4.TRS(new Vector3(pivot.x, pivot.y, 0f), Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(new Vector3(-pivot.x, -pivot.y, 0f), Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }
}
