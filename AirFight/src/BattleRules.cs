using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// What each menu mode is allowed to give the player, reported from one place, so the HUD,
    /// the pilot and the spawn code all ask the same question the same way.
    /// </summary>
    public static class BattleRules
    {
        // ------------------------------------------------------------------
        // WHAT THE PILOT HAS TO FLY WITH
        // ------------------------------------------------------------------

        /// <summary>A cockpit rig drawn from the pilot's own seat. Full Real only.</summary>
        public static bool CockpitRequired(DamageMode mode)     { return mode == DamageMode.Simulator; }

        /// <summary>Forward markers, the G flag, the lead pip and the chin ladder.</summary>
        public static bool MarkersAllowed(DamageMode mode)      { return mode != DamageMode.Simulator; }

        /// <summary>The instructor line and the break-cone callouts.</summary>
        public static bool InstructorAllowed(DamageMode mode)   { return mode != DamageMode.Simulator; }

        /// <summary>Aiming by dragging the screen. A real aircraft goes where its nose is
        /// pointed, so this stays on for Arcade and Realistic only.</summary>
        public static bool MouseAimAllowed(DamageMode mode)     { return mode != DamageMode.Simulator; }

        // ------------------------------------------------------------------
        // SPAWN, DAMAGE, TITLE
        // ------------------------------------------------------------------

        /// <summary>Whether damage follows the Realistic torsion schedule rather than the
        /// fixed Arcade thresholds. Full Real uses the same model.</summary>
        public static bool RealisticDamage(DamageMode mode)     { return mode != DamageMode.Arcade; }

        /// <summary>Where aircraft appear. Full Real always launches from the airfield, but does
        /// not overwrite the player's preference, so leaving it restores the chosen spawn
        /// mode.</summary>
        public static SpawnMode EffectiveSpawnMode(DamageMode mode)
        {
            // Full Real always returns Airfield. Every other mode returns the saved preference as
            // it stands.
            return mode == DamageMode.Simulator ? SpawnMode.Airfield : GameSettings.spawnMode;
        }

        /// <summary>Title-bar name of the mode.</summary>
        public static string ModeName(DamageMode mode)
        {
            switch (mode)
            {
                // Realistic is shown as HISTORICAL in the title bar.
                case DamageMode.Realistic:  return "HISTORICAL";
                case DamageMode.Simulator:  return "FULL REAL";
                // Arcade, and any value not listed above, is shown as ARCADE.
                default:                    return "ARCADE";
            }
        }
    }
}
