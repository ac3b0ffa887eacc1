using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// Unified pointer for the aim path: the first touch on a touch device, else the mouse.
    /// On a touch device the mouse is ignored for 2 s after the last touch, so synthetic
    /// mouse events that follow a touch do not move the pointer.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public class PointerInput : MonoBehaviour
    {
        /// <summary>
        /// Down and Up are one-frame edges, cleared at the start of each Update. The execution
        /// order of -200 puts this ahead of default-order scripts that read these in the same
        /// frame.
        /// </summary>
        public static Vector2 Pos = Vector2.zero;
        public static bool Down, Up, Held;

        static PointerInput _I;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Spawn()
        {
            // One instance only; DontDestroyOnLoad keeps it across scene loads.
            if (_I != null) return;
            var go = new GameObject("PointerInput");
            DontDestroyOnLoad(go);
            _I = go.AddComponent<PointerInput>();
        }

        void Update()
        {
            Down = Up = false;

            bool touching = UnityEngine.Input.touchCount > 0;
            // Recorded even when touch is not detected, so MouseFallback reflects any touch.
            if (touching) _lastTouch = Time.realtimeSinceStartup;
            if (TouchDevice.IsTouch && touching)
            {
                Touch t = UnityEngine.Input.GetTouch(0);
                Pos = t.position;
                Down = t.phase == TouchPhase.Began;
                Up = t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled;
                // On the frame a touch ends, Up is true and Held is already false.
                Held = !Up;
                return;
            }

            // Touch device with no active touch right now: stay neutral for 2 s rather than
            // fall through to the mouse.
            if (TouchDevice.IsTouch && Time.realtimeSinceStartup - _lastTouch < 2f)
            {
                // Pos keeps the last touch position during the 2 s hold-off; Down and Up stay
                // false.
                Held = false;
                return;
            }
            Pos = UnityEngine.Input.mousePosition;
            Down = UnityEngine.Input.GetMouseButtonDown(0);
            Up = UnityEngine.Input.GetMouseButtonUp(0);
            Held = UnityEngine.Input.GetMouseButton(0);
        }

        /// <summary>
        /// Starting at -99 makes MouseFallback true from launch.
        /// </summary>
        static float _lastTouch = -99f;

        /// <summary>True once no touch has arrived for 2 s.</summary>
        public static bool MouseFallback => Time.realtimeSinceStartup - _lastTouch >= 2f;
    }
}
