using UnityEngine;

namespace AirFight
{
    // The land map has two airfields, one per team. Both share one runway bearing and the same
    // dimensions, so they read as a mirrored pair.
    public class Airfield
    {
        public readonly int team;
        public readonly string name;
        public readonly Vector3 centre;   // world-space centre of the field
        public readonly float headingDeg; // runway heading, degrees from north, shared by everyone
        public readonly float length;     // threshold to threshold
        public readonly float width;      // kerb edge to kerb edge
        public readonly float deckY;      // height of the deck above the beach
        public readonly float plateauLength; // along-runway face of the platform the field sits on
        public readonly float plateauWidth;  // across-runway face of the same platform

        readonly Quaternion _rot;
        readonly Quaternion _inv;
        readonly Vector3 _axis;

        // One heading for both fields, so anything built for one field points the right way for the
        // other as well.
        public const float SharedBearing = 52.7f;

        public const float DeckHeight = 8f;

        public Airfield(int team, string name, Vector3 centre, float headingDeg,
                        float length, float width, float deckY,
                        float plateauLength, float plateauWidth)
        {
            this.team = team;
            this.name = name;
            this.centre = centre;
            this.headingDeg = headingDeg;
            this.length = length;
            this.width = width;
            this.deckY = deckY;
            this.plateauLength = plateauLength;
            this.plateauWidth = plateauWidth;
            // Yaw-only rotation, so converting between world and field frames never tilts heights;
            // _inv undoes it for ToLocal.
            _rot = Quaternion.Euler(0f, headingDeg, 0f);
            _inv = Quaternion.Inverse(_rot);
            _axis = _rot * Vector3.forward;
        }

        // Unit vector along the centreline.
        public Vector3 Axis => _axis;
        public Quaternion Rotation => _rot;
        public Quaternion InverseRotation => _inv;

        // Threshold of the runway at either end, at ground level.
        public Vector3 Threshold(int end) => centre + _axis * (end * length * 0.5f);

        // World -> this field's own coordinates: X across the strip, Z along it, and Y is height
        // above the deck. Everything that wants to know "am I over the runway" or "where do I put a
        // parking slot" works in this frame.
        public Vector3 ToLocal(Vector3 world)
        {
            Vector3 l = _inv * (world - centre);
            // Local Y is measured from the deck rather than rotated, so 0 means standing on the
            // runway surface.
            l.y = world.y - deckY;
            return l;
        }

        /// <summary>
        /// Inverse of ToLocal while centre.y is 0, as it is for both fields: y = 0 lands on the
        /// deck.
        /// </summary>
        public Vector3 FromLocal(float x, float y, float z)
            => centre + _rot * new Vector3(x, 0f, z) + Vector3.up * (deckY + y);

        // Is this world point over this field's runway?
        public bool OverRunway(Vector3 world, float margin = 0f)
        {
            Vector3 l = ToLocal(world);
            // Rectangle test in the field frame. The margin widens both half-extents by the same
            // amount.
            return Mathf.Abs(l.x) <= width * 0.5f + margin && Mathf.Abs(l.z) <= length * 0.5f + margin;
        }

        public bool OverPlateau(Vector3 world, float margin = 0f)
        {
            Vector3 l = ToLocal(world);
            return Mathf.Abs(l.x) <= plateauWidth * 0.5f + margin
                && Mathf.Abs(l.z) <= plateauLength * 0.5f + margin;
        }

        // Is this exact point over solid land, inside the island's coastline?
        public bool OnIsland(Vector3 world, float inset = 0f)
        {
            Vector3 l = ToLocal(world);
            // Atan2(z, x) measures the angle from local X, so π/2 points along the runway towards
            // +Z, which is what ShoreZ passes.
            float r = Mathf.Sqrt(l.x * l.x + l.z * l.z);
            return r <= ShoreRadius(Mathf.Atan2(l.z, l.x)) - inset;
        }

        /// <summary>
        /// Returns the first field in All whose coast contains the point, or null over the sea.
        /// </summary>
        public static Airfield OverLand(Vector3 world, float inset = 0f)
        {
            foreach (var f in All)
            {
                if (f.OnIsland(world, inset)) return f;
            }
            return null;
        }

        // The coastline is a flattened-oval distance field with Perlin noise added to it, which is what
        // makes the edge read as a natural coast instead of a printed boundary.
        public float ShoreSeed => centre.x * 0.0011f + centre.z * 0.0017f;

        // Distance from this field's centre to its own shoreline along a direction in this field's
        // local frame. A superellipse (exponent 2.7) stays convex while it becomes rectangular, which
        // a plain ellipse never does.
        public float ShoreRadius(float th)
        {
            // Semi-axes of the plateau: Rx across the runway, Rz along it.
            float Rx = plateauWidth * 0.5f, Rz = plateauLength * 0.5f;
            float ca = Mathf.Cos(th), sa = Mathf.Sin(th);
            // Superellipse radius. At th = 0 it is exactly Rx (575), and at th = π/2 it is Rz
            // (1150). Since |x|/Rx never exceeds 1, the curve stays inside the plateau rectangle.
            float basev = Mathf.Pow(Mathf.Pow(Mathf.Abs(ca) / Rx, 2.7f) + Mathf.Pow(Mathf.Abs(sa) / Rz, 2.7f), -1f / 2.7f);
            // Derived from the centre, so the two fields sample different noise. The mirrored
            // centres give seeds of about -10.06 and +10.06.
            float seed = ShoreSeed;
            float n1 = Mathf.PerlinNoise(ca * 1.7f + seed, sa * 1.7f + seed * 1.7f);
            float n2 = Mathf.PerlinNoise(ca * 5.1f + seed * 2.3f, sa * 5.1f + seed * 0.7f);
            float n3 = Mathf.PerlinNoise(ca * 13f + seed * 0.9f, sa * 13f + seed * 3.1f);
            // Perlin output is roughly 0..1, so the factor stays near 0.82–0.96 and the coast sits
            // inside the plateau. Along the runway that is about 943–1107 from the centre.
            return basev * (0.82f + 0.085f * n1 + 0.04f * n2 + 0.018f * n3);
        }

        // Distance from the centre to the shore along the runway axis, towards either end.
        public float ShoreZ(float dir)
            => ShoreRadius(dir >= 0f ? Mathf.PI * 0.5f : -Mathf.PI * 0.5f);

        // Horizontal distance from the field's centre, ignoring height.
        public float DistanceTo(Vector3 world)
        {
            Vector3 l = ToLocal(world);
            // Drops the height above the deck, leaving only ground distance.
            l.y = 0f;
            return l.magnitude;
        }

        // Parking slot position along the field for the Nth aircraft a team has.
        public float SlotZ(int index, int count)
        {
            // A lone aircraft gets the rear slot, -0.4 × 1400 = -560.
            if (count <= 1) return -length * 0.4f;
            // Fraction 0..1 across the team. For count 5 and index 2 it is 0.5, so Lerp(-560, 434)
            // gives -63.
            float span = Mathf.Clamp01(index / (float)(count - 1));
            return Mathf.Lerp(-length * 0.40f, length * 0.31f, span);
        }

        /// <summary>
        /// First field in All with this team, or null.
        /// </summary>
        public static Airfield ForTeam(int team)
        {
            foreach (var f in All)
            {
                if (f.team == team) return f;
            }
            return null;
        }

        /// <summary>
        /// Uses the plateau rectangle, not the coastline. The first matching field in All wins.
        /// </summary>
        public static Airfield Under(Vector3 world, float margin = 0f)
        {
            foreach (var f in All)
            {
                if (f.OverPlateau(world, margin)) return f;
            }
            return null;
        }

        // Closest field to a point; a negative team means any team.
        public static Airfield Nearest(Vector3 world, int team = -1)
        {
            Airfield best = null;
            float bestD = float.MaxValue;
            foreach (var f in All)
            {
                // A negative team skips this filter.
                if (team >= 0 && f.team != team) continue;
                float d = f.DistanceTo(world);
                if (d < bestD) { bestD = d; best = f; }
            }
            return best;
        }

        /// <summary>
        /// Order here decides which field wins in OverLand, Under and ForTeam. The centres mirror
        /// through the origin.
        /// </summary>
        public static readonly Airfield[] All = new Airfield[]
        {
            new Airfield(0, "CORAL BASE", new Vector3(-4200f, 0f, -3200f), SharedBearing,
                         length: 1400f, width: 64f, deckY: DeckHeight,
                         plateauLength: 2300f, plateauWidth: 1150f),
            new Airfield(1, "IRON CAPE", new Vector3(4200f, 0f, 3200f), SharedBearing,
                         length: 1400f, width: 64f, deckY: DeckHeight,
                         plateauLength: 2300f, plateauWidth: 1150f),
        };
    }
}
