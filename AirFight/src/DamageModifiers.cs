/*
 * Serializable set of multipliers that scale control authority, thrust, per-axis authority and
 * per-wing lift, plus a pilot lock flag.
 */
using UnityEngine;

namespace AirFight
{
    /// <summary>Damage modifiers applied to the flight model.</summary>
    [System.Serializable]
    public struct DamageModifiers
    {
        public float controlAuthorityMul;
        public float thrustMul;
        public float pitchAuthorityMul, yawAuthorityMul, rollAuthorityMul;
        public float leftWingLiftMul, rightWingLiftMul;
        public bool pilotLocked;
        /// <summary>
        /// A default struct has every multiplier at zero, so Identity supplies the neutral value
        /// with every multiplier at 1 and the pilot unlocked.
        /// </summary>
        public static DamageModifiers Identity => new DamageModifiers
        {
            controlAuthorityMul = 1f, thrustMul = 1f,
            pitchAuthorityMul = 1f, yawAuthorityMul = 1f, rollAuthorityMul = 1f,
            leftWingLiftMul = 1f, rightWingLiftMul = 1f, pilotLocked = false
        };
    }
}
