// Engine stand-in (stubs/): plain headless replacement for the engine's Input, Screen, Display and Cursor; not the engine's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public enum TouchPhase
    {
        Began, Moved, Stationary, Ended, Canceled,
    }

    public struct Touch
    {
        public int fingerId { get; set; }
        public TouchPhase phase { get; set; }
        public Vector2 position { get; set; }
    }

    // State fed by the player's standard-input commands (HeadlessPlayer); edges last one frame.
    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_Down = new HashSet<KeyCode>();
        internal static readonly bool[] s_Button = new bool[3], s_ButtonDown = new bool[3], s_ButtonUp = new bool[3];
        internal static readonly List<Touch> s_Touches = new List<Touch>();
        internal static Vector3 s_MousePosition;
        internal static Vector2 s_MouseDelta, s_Scroll;

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetMouseButton(int button) => button >= 0 && button < 3 && s_Button[button];
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < 3 && s_ButtonDown[button];
        public static bool GetMouseButtonUp(int button) => button >= 0 && button < 3 && s_ButtonUp[button];
        public static Vector3 mousePosition => s_MousePosition;
        public static Vector2 mouseScrollDelta => s_Scroll;

        // Pointer movement in the axis units of a default input setup: a tenth per pixel.
        public static float GetAxisRaw(string axisName) =>
            axisName == "Mouse X" ? s_MouseDelta.x * 0.1f : axisName == "Mouse Y" ? s_MouseDelta.y * 0.1f : 0f;

        /// <summary>
        /// Reads the UNITY_TOUCHSCREEN environment variable and is true only when it is exactly
        /// "1", whereas Unity reports whether the device itself supports touch.
        /// </summary>
        public static bool touchSupported => Environment.GetEnvironmentVariable("UNITY_TOUCHSCREEN") == "1";
        public static int touchCount => s_Touches.Count;
        public static Touch GetTouch(int index) => s_Touches[index];

        internal static void SetKey(KeyCode key, bool down)
        {
            if (down) { if (s_Held.Add(key)) s_Down.Add(key); }
            else s_Held.Remove(key);
        }

        internal static void SetButton(int b, bool down)
        {
            if (s_Button[b] == down) return;
            s_Button[b] = down;
            if (down) s_ButtonDown[b] = true;
            else s_ButtonUp[b] = true;
        }

        internal static void MoveMouse(float x, float y)
        {
            s_MouseDelta += new Vector2(x - s_MousePosition.x, y - s_MousePosition.y);
            s_MousePosition = new Vector3(x, y, 0f);
        }

        internal static void SetTouch(int id, TouchPhase phase, float x, float y)
        {
            s_Touches.RemoveAll(t => t.fingerId == id);
            s_Touches.Add(new Touch { fingerId = id, phase = phase, position = new Vector2(x, y) });
        }

        // After each frame: edges end, ended touches go, the others stand still.
        internal static void EndFrame()
        {
            s_Down.Clear();
            Array.Clear(s_ButtonDown, 0, 3);
            Array.Clear(s_ButtonUp, 0, 3);
            s_MouseDelta = s_Scroll = Vector2.zero;
            s_Touches.RemoveAll(t => t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled);
            for (int i = 0; i < s_Touches.Count; i++)
            {
                Touch t = s_Touches[i];
                t.phase = TouchPhase.Stationary;
                s_Touches[i] = t;
            }
        }

        internal static void Reset()
        {
            EndFrame();
            s_Held.Clear();
            Array.Clear(s_Button, 0, 3);
            s_Touches.Clear();
            s_MousePosition = Vector3.zero;
        }
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        Windowed = 3,
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1600;
        public static int height { get; private set; } = 900;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.Windowed;

        /// <summary>
        /// Always 1920 by 1080 at 60 Hz, taken from the fixed Display values, whereas Unity reports
        /// the monitor's actual current mode.
        /// </summary>
        public static Resolution currentResolution => new Resolution
        {
            width = Display.main.systemWidth,
            height = Display.main.systemHeight,
            refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 },
        };

        /// <summary>
        /// Takes effect at once and accepts any sizes unchecked, whereas Unity applies a resolution
        /// switch only when the current frame has finished.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }

        internal static void Reset() => SetResolution(1600, 900, FullScreenMode.Windowed);
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        /// <summary>
        /// Fixed here, whereas Unity gives the native size of the real display.
        /// </summary>
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
    }

    public static class Cursor
    {
        /// <summary>
        /// Only stored in this stub, so setting them neither locks nor hides any cursor as Unity
        /// does.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
