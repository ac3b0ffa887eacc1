using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// A separable part of the aircraft with its damage, fire and leak state. Fuel parts start
    /// leaking once damaged and catch fire when destroyed.
    /// </summary>
    public class AircraftPart
    {
        public PartDef def;
        public float damage;             // accumulated -> state
        public PartState state = PartState.Intact;
        public bool onFire;
        public float fireTimer;
        public bool extinguished;
        public bool leaking;             // derived: fuel tank at Light+
        public bool separated;
        public int hits;                 // damage-ladder step index (0..4), strictly monotonic
        public bool visualGone;
        public ParticleSystem fx;        // null until first flame
        public float fuelRemaining = 1f;

        public PartType type => def.type;
        public string displayName => def.displayName;
        /// <summary>
        /// Zero or negative integrity counts as fully damaged.
        /// </summary>
        public float Ratio => def.integrity > 0f ? Mathf.Clamp01(damage / def.integrity) : 1f;

        /// <summary>Continuous damage (engine drain, fire death-ticks) -> state. Separated parts are immutable.</summary>
        public void ApplyDamage(float dmg)
        {
            if (separated) return;
            // Not clamped; Ratio clamps to 1.
            damage += dmg;          // state below is the max of damage-derived and ladder-derived
            RefreshState();
        }

        public static float StepChance = 0.5f;
        /// <summary>
        /// Floors as fractions of integrity. Under the thresholds in RefreshState, steps 1..4 land
        /// on LightDamage (0.34), HeavyDamage (0.67), CriticalDamage (0.9) and Destroyed (1.0).
        /// </summary>
        static readonly float[] LadderFloor = { 0f, 0.34f, 0.67f, 0.9f, 1.0f };

        /// <summary>Quantized single-bullet registration: with probability StepChance the part
        /// advances one step on the ladder 0/1/2/3/4 (4 = destroyed) and its damage is lifted to
        /// that step's floor, so the state advances deterministically. A missed roll consumes no
        /// step; nothing happens once the last step is reached.
        /// Returns true when the bullet registered a real damage tick.</summary>
        public bool RegisterHit()
        {
            if (separated) return false;
            int maxStep = LadderFloor.Length - 1;   // 4
            if (hits >= maxStep) return false;
            // Random.value lies in [0,1], so a StepChance of 1 always registers.
            if (UnityEngine.Random.value > StepChance) return false; // missed crossing: no budget consumed
            hits += 1;
            // Max keeps any higher damage already taken.
            damage = Mathf.Max(damage, LadderFloor[hits] * def.integrity); // advance to band floor, never regress
            RefreshState();
            return true;
        }

        void RefreshState()
        {
            if (separated) { state = PartState.Separated; return; }
            float r = Ratio;
            state = r >= 1f ? PartState.Destroyed
                  : r >= 0.85f ? PartState.CriticalDamage
                  : r >= 0.5f ? PartState.HeavyDamage
                  : r >= 0.2f ? PartState.LightDamage
                               : PartState.Intact;
            // leaking and onFire are only ever set here, never cleared. An extinguished tank does
            // not reignite.
            if (def.isFuel)
            {
                if (state >= PartState.LightDamage) leaking = true;
                if (state == PartState.Destroyed && !extinguished) onFire = true; // tank hit = immediate combustion
            }
        }

        /// <summary>Hard-separate this part.</summary>
        public void Separate()
        {
            // Fire and leak flags are left as they are. Later hits and damage are ignored.
            separated = true;
            damage = def.integrity;
            state = PartState.Separated;
        }
    }
}
