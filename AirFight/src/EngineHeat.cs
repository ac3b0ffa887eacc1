using System;
using UnityEngine;

namespace AirFight
{
    // Engine stress model. Heat is a simulated state: a lumped thermal mass
    // per instrument, driven by load, airflow, boost, leaking and engine
    // damage, relaxing toward the steady-state the instrument then shows.
    [Serializable]
    public class EngineHeat
    {
        public float oilC = EngineHeat.AmbientC;
        public float engC = EngineHeat.AmbientC;

        public const float AmbientC = 18f;
        public const float OilWarnC = 100f;
        public const float OilHotC = 118f;
        public const float EngWarnC = 105f;
        public const float EngHotC = 125f;
        public const float OilMaxC = 155f;
        public const float EngMaxC = 150f;

        public void Reset()
        {
            oilC = AmbientC;
            engC = AmbientC;
        }

        // load: 0..1. flow: 0..1 airflow reaching the rig.
        // boost, leaking: switches. engineDamage: 0..1.
        public void Step(float load, float flow, bool boost, bool leaking,
            float engineDamage, float dt)
        {
            // Paused or zero-length frames leave both temperatures unchanged.
            if (dt <= 0f) return;
            load = Mathf.Clamp01(load);
            flow = Mathf.Clamp01(flow);
            engineDamage = Mathf.Clamp01(engineDamage);

            // Steady state the instrument will show for these conditions.
            float oilTarget = 43f + 70f * load
                            - 20f * flow + (boost ? 12f : 0f)
                            + (leaking ? 30f : 0f) + 25f * engineDamage;
            // Worst case (full load, no airflow, boost, leak, full damage) targets oil 180 and
            // engine 188, past full scale, so Fill clamps.
            float engTarget = 48f + 75f * load - 24f * flow
                            + (boost ? 16f : 0f) + (leaking ? 14f : 0f)
                            + 35f * engineDamage;

            // Lumped thermal mass: cooling is slower than heating, and
            // oil is the heavier, slower mass.
            oilC = Approach(oilC, oilTarget, dt, oilTarget > oilC ? 18f : 34f);
            engC = Approach(engC, engTarget, dt, engTarget > engC ? 11f : 26f);
        }

        static float Approach(float now, float target, float dt, float tau)
        {
            // Exponential easing gives the same result however dt is split; dt 1 with tau 18
            // closes about 5.4% of the gap. The tau floor avoids dividing by zero.
            return Mathf.Lerp(now, target,
                1f - Mathf.Exp(-dt / Mathf.Max(tau, 0.01f)));
        }

        // Gauge fill: 0 at 20 °C, 1 at full scale.
        public static float Fill(float c, float maxC)
        {
            // 87.5 °C on a 155 scale fills 67.5 / 135 = 0.5; the floor guards scales below 21 °C.
            return Mathf.Clamp01((c - 20f) / Mathf.Max(maxC - 20f, 1f));
        }

        public static Color Colour(float c, float warn, float hot)
        {
            // Hot is tested first so it outranks warn.
            if (c >= hot) return new Color(1f, 0.32f, 0.28f, 1f);
            if (c >= warn) return new Color(1f, 0.72f, 0.24f, 1f);
            return new Color(0.62f, 0.94f, 1f, 0.95f);
        }
    }
}
