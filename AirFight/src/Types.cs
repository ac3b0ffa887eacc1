/*
 * Declares the shared enums, a serializable bundle of missile tunables, and the per-step pilot
 * input together with the interface that produces it. Because MissileSpec has [Serializable] and
 * public fields, Unity can serialize it.
 */
using System;
using UnityEngine;

namespace AirFight
{
    public enum MatchState { Menu, Playing, Paused, Respawning, Ended }
    public enum DamageMode { Arcade, Realistic, Simulator }
    public enum SpawnMode { Airfield, Air }
    public enum AmmoType { AP, HE, Incendiary, API }
    public enum BeltType { Universal, Tracer, Stealth }
    public enum PartType { Fuselage, WingRootL, WingRootR, FlapL, FlapR, WingTipL, WingTipR,
                           TailV, TailH, Engine, Cockpit, Pilot, Hydraulics, Fuel, Radar }
    public enum PartState { Intact, LightDamage, HeavyDamage, CriticalDamage, Destroyed, Separated }
    public enum HitZone { Body, Engine, WingL, WingR, Tail }
    public enum SeekerType { Infrared, SARH }

    // Per-type tunables (data-driven weapon config)
    [Serializable]
    public struct MissileSpec
    {
        public string name;
        public SeekerType seeker;
        public float speedMs, accelMs2;
        public float lifeS;
        /// <summary>
        /// Turn rate limit, in degrees per second as the field name states.
        /// </summary>
        public float turnRateDeg;          // deg/s
        public float offBoresightDeg;      // launch cone
        public float minRangeM, maxRangeM;
        public float armTimeS;
        public float fuseRadiusM, warheadDamage;
        /// <summary>
        /// Both susceptibilities are documented as fractions from 0 to 1.
        /// </summary>
        public float flareSusceptibility;  // 0..1
        public float chaffSusceptibility;  // 0..1
    }

    // Input from a pilot (human or AI)
    public struct PilotInput
    {
        /// <summary>
        /// Control axes are documented as -1..1, and throttle and steer carry their own ranges.
        /// </summary>
        public float pitch, roll, yaw;     // -1..1
        public float throttle;             // 0..1
        public bool fire, boost, flaps, brake;
        public float steer;                // ground -1..1
    }

    public interface IPilot
    {
        /// <summary>
        /// Returns one input snapshot for the given aircraft, given the step length dt; a human or
        /// AI pilot can implement it.
        /// </summary>
        PilotInput Poll(Aircraft self, float dt);
    }
}
