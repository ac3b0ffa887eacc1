using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// Flares and chaff on a jet. Each release spends one round and leaves one pending burst that
    /// the next missile check of the matching seeker consumes (Missile: IR every 0.12 s, SARH every
    /// step).
    /// </summary>
    public class Countermeasures : MonoBehaviour
    {
        public int flares, chaff;
        int _flareBursts, _chaffBursts;
        Vector3 _lastFlare;

        public int FlaresLeft => flares;
        public int ChaffLeft => chaff;

        public void ReleaseFlare()
        {
            if (flares <= 0) return;
            flares--; _flareBursts++;
            _lastFlare = transform.position;
        }

        public void ReleaseChaff()
        {
            if (chaff <= 0) return;
            chaff--; _chaffBursts++;
        }

        public static bool ConsumeFlareBurst(Aircraft target)
        {
            var cm = Of(target);
            if (cm == null || cm._flareBursts <= 0) return false;
            cm._flareBursts--;
            return true;
        }

        public static bool ConsumeChaffBurst(Aircraft target)
        {
            var cm = Of(target);
            if (cm == null || cm._chaffBursts <= 0) return false;
            cm._chaffBursts--;
            return true;
        }

        /// <summary>Where the newest flare left the aircraft; the aircraft itself if it has no Countermeasures.</summary>
        public static Vector3 LastFlarePosition(Aircraft target)
        {
            var cm = Of(target);
            return cm != null ? cm._lastFlare : target != null ? target.transform.position : Vector3.zero;
        }

        static Countermeasures Of(Aircraft a) => a != null ? a.GetComponent<Countermeasures>() : null;
    }
}
