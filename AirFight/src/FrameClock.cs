using UnityEngine;

namespace AirFight
{
    // One shared, captured "frame start" time, so everything that reads it
    // in a frame samples the SAME instant. Order -30000 makes it execute
    // before any default-(0) script's Update; other scripts read Start
    // instead of calling Time.realtimeSinceStartup again (which keeps
    // advancing within the same frame).
    [DefaultExecutionOrder(-30000)]
    public class FrameClock : MonoBehaviour
    {
        /// <summary>
        /// The last instance to wake replaces any earlier one.
        /// </summary>
        public static FrameClock I;
        public static float Start;

        /// <summary>
        /// Seeding in Awake gives readers a value before the first Update.
        /// </summary>
        void Awake() { I = this; Start = Time.realtimeSinceStartup; }
        void Update() { Start = Time.realtimeSinceStartup; }
    }
}
