/*
 * Describes where an airframe's parts sit in local space. The P40 property returns one fixed
 * propeller-fighter layout; Measure returns that same layout for non-jets. For jets, Measure
 * derives most fields from mesh bounds: Z values are the rear bound plus a fraction of length, Y
 * values the bottom bound plus a fraction of height, and widths are clamped fractions. It then
 * pulls the engine and cockpit front ends back from the nose and decides validity from how far the
 * bounds reach behind the origin.
 */
using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// Local-space extents of an airframe, used to place parts, nozzles and hit volumes.
    /// </summary>
    [System.Serializable]
    public struct AirframeDims
    {
        /// <summary>
        /// P40 sets this to true. Measure sets it to true only when the bounds extend more than one
        /// unit behind the origin.
        /// </summary>
        public bool valid;
        public float noseZ;
        public float tailZ;
        public float spanX;
        /// <summary>
        /// The P40 layout never assigns yMin and yMax, so they stay zero there. Only Measure fills
        /// them from the bounds.
        /// </summary>
        public float yMin;
        public float yMax;
        public float wingStartX;
        public float wingBreakX;
        public float flapZ;
        public float engineZ0;
        public float engineZ1;
        public float engineHalfX;
        public float engineYMax;
        public float tailZBreak;
        public float finHalfX;
        public float cockpitZ0;
        public float cockpitZ1;
        public float cockpitYMin;
        public float cockpitHalfX;
        public float pilotHalfX;
        public float pilotZ0;
        public float pilotZ1;
        public float pilotY0;
        public float pilotY1;

        // Fixed dimensions of the propeller fighter model.
        public static AirframeDims P40
        {
            get
            {
                return new AirframeDims
                {
                    valid = true,
                    noseZ = 4.72f,
                    tailZ = -4.06f,
                    spanX = 5.66f,
                    wingStartX = 2.2f,
                    wingBreakX = 3.34f,
                    flapZ = 1.45f,
                    engineZ0 = 2.6f,
                    engineZ1 = 99f,
                    engineHalfX = 1.1f,
                    engineYMax = 99f,
                    tailZBreak = -3.2f,
                    finHalfX = 0.7f,
                    cockpitZ0 = 0.2f,
                    cockpitZ1 = 1.7f,
                    cockpitYMin = 0.2f,
                    cockpitHalfX = 0.6f,
                    pilotHalfX = 0.55f,
                    pilotZ0 = 0.55f,
                    pilotZ1 = 1.7f,
                    pilotY0 = 0.1f,
                    pilotY1 = 1.2f,
                };
            }
        }

        // Jets are derived from their mesh bounds as fractions of length/height; anything else
        // uses the fixed P40 layout.
        public static AirframeDims Measure(Bounds b, bool jet)
        {
            if (!jet) return P40;
            // Length is floored at 1, so very short meshes still get positive fractional offsets.
            // For example, a 10-unit mesh with min.z -4 gives flapZ = -4 + 2.6 = -1.4.
            float len = Mathf.Max(1f, b.size.z);
            // For example, a half-span of 6 gives wingStartX = 1.02, which lies inside its 0.85 to
            // 2.3 clamp.
            float halfSpan = Mathf.Max(1f, b.size.x * 0.5f);
            // This is the distance the bounds reach behind the origin. It is used only for the
            // validity test below.
            float tailDepth = -b.min.z;
            AirframeDims d = new AirframeDims
            {
                valid = true,
                noseZ = b.max.z,
                tailZ = b.min.z,
                spanX = halfSpan,
                yMin = b.min.y,
                yMax = b.max.y,
                wingStartX = Mathf.Clamp(halfSpan * 0.17f, 0.85f, 2.3f),
                wingBreakX = halfSpan * 0.58f,
                flapZ = b.min.z + len * 0.26f,
                engineZ0 = b.min.z + len * 0.03f,
                engineZ1 = b.min.z + len * 0.34f,
                engineHalfX = Mathf.Clamp(len * 0.11f, 0.85f, 2.2f),
                engineYMax = b.min.y + b.size.y * 0.6f,
                tailZBreak = b.min.z + len * 0.24f,
                finHalfX = Mathf.Clamp(len * 0.05f, 0.35f, 1.1f),
                cockpitZ0 = b.min.z + len * 0.62f,
                cockpitZ1 = b.min.z + len * 0.86f,
                cockpitYMin = b.min.y + b.size.y * 0.45f,
                cockpitHalfX = Mathf.Clamp(len * 0.06f, 0.45f, 1f),
                pilotHalfX = Mathf.Clamp(len * 0.045f, 0.35f, 0.8f),
                pilotZ0 = b.min.z + len * 0.66f,
                pilotZ1 = b.min.z + len * 0.84f,
                pilotY0 = b.min.y + b.size.y * 0.45f,
                pilotY1 = b.min.y + b.size.y * 0.95f,
            };
            d.engineZ0 = Mathf.Max(d.engineZ0, b.min.z);
            // The engine and cockpit front ends stop 0.5 before the nose. With size.z 0.5 and
            // min.z -0.25, len is clamped to 1, so cockpitZ1 would be 0.61; it is capped to -0.25
            // instead.
            d.engineZ1 = Mathf.Min(d.engineZ1, d.noseZ - 0.5f);
            d.cockpitZ1 = Mathf.Min(d.cockpitZ1, d.noseZ - 0.5f);
            d.spanX = halfSpan;
            // All fields are still filled when this is false. Only the flag marks the layout as
            // unusable.
            d.valid = tailDepth > 1f;
            return d;
        }
    }
}
