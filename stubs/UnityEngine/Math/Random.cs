// Engine stand-in (stubs/): plain headless replacement for the engine's Random; not the engine's code.
namespace UnityEngine
{
    // One seeded stream for the whole player; InitState restarts it, so a seed repeats its sequence.
    public static class Random
    {
        static System.Random _rng = new System.Random(0);

        public static void InitState(int seed) => _rng = new System.Random(seed);

        public static float value => (float)_rng.NextDouble();

        public static float Range(float min, float max) => min + (max - min) * value;

        public static int Range(int min, int max) => max > min ? min + _rng.Next(max - min) : min;

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = insideUnitSphere;
                    float s = v.sqrMagnitude;
                    if (s > 1e-4f) return v / (float)System.Math.Sqrt(s);
                }
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }
}
