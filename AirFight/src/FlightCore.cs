/*
 * Simulates one aircraft's flight state in a serializable class, and provides fixed stat records
 * for three aircraft types. Step integrates one tick: it derives angle of attack, a speed-based
 * stall state and air density, builds thrust, lift, drag, side force and gravity, updates
 * velocity, turns the flight path toward the nose, then applies pilot rates to rotation. LiftAt
 * and RotateSpeed reuse the same lift curve without the stall, idle and low-energy terms, so they
 * predict clean-wing lift. Reset or PrimeAlpha seed state before stepping, and altitudeM is read
 * as last assigned. ModernSpecs looks up spec structs by enum or by a case-insensitive name match.
 */
using UnityEngine;

namespace AirFight
{
    [System.Serializable]
    public class FlightCore
    {
        /// <summary>
        /// Kilograms: forces are built as mass times 9.81, so thrust, lift and drag are in newtons.
        /// </summary>
        public float mass = 3400f;
        public float wingArea = 21f;
        public float maxThrust = 15500f;
        public bool isJet;
        public float boostThrustMul = 1.3f;
        /// <summary>
        /// Blend from 0 to 1 between full altitude thrust loss (0) and none (1).
        /// </summary>
        public float jetThrustFloor;
        public float clMax = 1.55f;
        public float cd0 = 0.028f;
        public float inducedK = 0.036f;
        public bool deltaWing;
        /// <summary>
        /// In m/s and compared with raw speed, while stallKmh drives the stall flag; the two are
        /// independent.
        /// </summary>
        public float stallSpeed = 40f;
        public float stallKmh = 80f;
        public float maxAoaDeg = 22f;
        public float pitchRateDeg = 62f;
        public float rollRateDeg = 135f;
        public float yawRateDeg = 24f;
        public float yawRateDegExtra;
        public float stallAlphaLow = 14f;
        public float stallAlphaHigh = 20f;
        public float stallMargin = 2.8f;
        public float idleThrottleAt = 0.3f;
        public float idleWindmillDrag = 0.03f;
        public float idleLiftLoss = 0.3f;
        public float idleAlphaRelief = 8f;
        public float idleMarginGain = 0.45f;
        public float powerOffGate = 0.5f;
        public float idleClFloor = 0.18f;
        public float maxG = 12f;
        public float machDragStart = 0.53f;
        public float machDragGain = 4.5f;
        public bool propEfficiency = true;
        public float serviceCeiling = 14000f;
        public float boostBurnRate = 0.09f;
        public float boostRegenRate = 0.035f;
        public float vneKmh = 782f;
        public float pathFollowGain = 0.85f;
        /// <summary>
        /// Floors stallKmh at 1 before converting, so 80 km/h gives about 22.2 m/s.
        /// </summary>
        public float StallSpeedMs => Mathf.Max(stallKmh, 1f) / 3.6f;
        /// <summary>
        /// Ramps from 0 at vne to 1 at 10% over it; with vne 782 km/h it reaches 1 at about 860
        /// km/h.
        /// </summary>
        public float OverSpeed01 => vneKmh <= 1f ? 0f : Mathf.Clamp01((SpeedKmh - vneKmh) / (vneKmh * 0.10f));
        public float Mach => Speed / 340f;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 velocity;
        public DamageModifiers dmg = DamageModifiers.Identity;
        public float throttle = 0.75f;
        public float boostFuel = 1f;
        public bool gearDown = true;
        public float gLoad = 1f;
        public bool stalled;
        public float aoaDeg;
        /// <summary>
        /// Low-pass filtered angle of attack that drives the lift curve; aoaDeg holds the raw
        /// value.
        /// </summary>
        private float alphaFilt;
        public float ControlAuthority { get; private set; }
        /// <summary>
        /// Stall blend from 0 to 1, eased toward the stalled flag so lift and authority fade rather
        /// than snap.
        /// </summary>
        private float _stallDepth;
        public float Stall01 => _stallDepth;

        /// <summary>
        /// Sets both the raw and filtered alpha so the first Step does not ramp the filter from an
        /// old value.
        /// </summary>
        public void PrimeAlpha(float alphaDeg)
        {
            aoaDeg = alphaDeg;
            alphaFilt = alphaDeg;
        }

        /// <summary>
        /// Last step's force magnitudes in newtons; lastAngularVelocity is the world-frame rate in
        /// degrees per second.
        /// </summary>
        public float lastThrust, lastLift, lastDrag;
        public Vector3 lastAngularVelocity;

        public float altitudeM;
        /// <summary>
        /// Reference altitude at which AirDensity equals the sea-level constant.
        /// </summary>
        public float bookAltitudeM = 4600f;

        private const float RHO = 1.225f;
        private const float G = 9.81f;
        private const float CL_PEAK = 1.59f;

        /// <summary>
        /// Standard-atmosphere density ratio: a troposphere power law, floored at 0.05 before the
        /// power, and an exponential decay with an 8500 m scale above 11 km.
        /// </summary>
        private static float IsaRatio(float altM)
        {
            if (altM > 11000f) return IsaRatio(11000f) * Mathf.Exp(-(altM - 11000f) / 8500f);
            float p = 1f - 2.25577e-5f * Mathf.Max(0f, altM);
            return Mathf.Pow(Mathf.Max(0.05f, p), 4.25588f);
        }

        /// <summary>
        /// Normalised so density is 1.225 at bookAltitudeM, higher below it and lower above it.
        /// </summary>
        public float AirDensity => RHO * IsaRatio(altitudeM) / IsaRatio(bookAltitudeM);
        /// <summary>
        /// Capped at 1, so flying below bookAltitudeM never raises thrust above maxThrust.
        /// </summary>
        public float ThrustAltitudeMul => Mathf.Min(1f, IsaRatio(altitudeM) / IsaRatio(bookAltitudeM));

        public float Speed => velocity.magnitude;
        public float SpeedKmh => Speed * 3.6f;
        public Vector3 Forward => rotation * Vector3.forward;
        public Vector3 Up => rotation * Vector3.up;
        public Vector3 Right => rotation * Vector3.right;

        /// <summary>
        /// Projects world up and the wing's up onto the plane normal to the nose and measures the
        /// signed angle between them; returns 0 when the nose points almost straight up or down.
        /// </summary>
        public float BankAngle
        {
            get
            {
                Vector3 f = Forward;
                Vector3 flatWorldUp = Vector3.ProjectOnPlane(Vector3.up, f);
                Vector3 wingUp = Vector3.ProjectOnPlane(Up, f);
                if (flatWorldUp.sqrMagnitude < 1e-6f || wingUp.sqrMagnitude < 1e-6f) return 0f;
                return -Vector3.SignedAngle(flatWorldUp, wingUp, f);
            }
        }

        /// <summary>
        /// Uses absolute alpha, so the result does not depend on the sign of alpha.
        /// </summary>
        public float LiftAt(float speed, float alphaDeg)
        {
            float a = Mathf.Abs(alphaDeg);
            float cl;
            // Linear up to CL_PEAK at 15 degrees, falling to 1.12 at 24 degrees and to 0.22 at 70
            // degrees and beyond.
            if (a < 15f) cl = a * (CL_PEAK / 15f);
            else if (a < 24f) cl = Mathf.Lerp(CL_PEAK, 1.12f, (a - 15f) / 9f);
            else cl = Mathf.Lerp(1.12f, 0.22f, Mathf.Clamp01((a - 24f) / 46f));
            // Lift bonus of 1.35 at or below stallSpeed, easing to 1 at 2.2 times stallSpeed.
            float regime = Mathf.Lerp(1.35f, 1f, Mathf.Clamp01((speed - stallSpeed) / (stallSpeed * 1.2f)));
            float q = 0.5f * AirDensity * speed * speed;
            float wingMul = (dmg.leftWingLiftMul + dmg.rightWingLiftMul) * 0.5f;
            return q * wingArea * cl * regime * wingMul;
        }

        /// <summary>
        /// Bisects 30 times between 1 m/s and vne for the speed where clean lift equals weight at
        /// the given alpha. If even vne is too slow it returns vne; at alpha 0 the coefficient is
        /// 0, so it returns vne.
        /// </summary>
        public float RotateSpeed(float alphaDeg)
        {
            float weight = mass * G;
            float lo = 1f;
            float hi = vneKmh / 3.6f;
            if (LiftAt(hi, alphaDeg) < weight) return hi;
            for (int i = 0; i < 30; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (LiftAt(mid, alphaDeg) < weight) lo = mid;
                else hi = mid;
            }
            return hi;
        }

        /// <summary>
        /// Velocity is aligned with the nose and floored at 1 m/s; throttle becomes 0.78 whatever
        /// the field default is.
        /// </summary>
        public void Reset(Vector3 pos, Quaternion rot, float speed)
        {
            rotation = rot;
            velocity = rot * Vector3.forward * Mathf.Max(speed, 1f);
            throttle = 0.78f;
            boostFuel = 1f;
            gLoad = 1f;
            stalled = false;
            _stallDepth = 0f;
            alphaFilt = 0f;
            ControlAuthority = 1f;
        }

        public void Step(PilotInput input, float dt)
        {
            // Clamps dt to between 0.0005 and 0.05 s, bounding the per-step force and rotation
            // increments.
            dt = Mathf.Clamp(dt, 0.0005f, 0.05f);
            throttle = Mathf.Clamp01(input.throttle);
            // 0 at or above idleThrottleAt, rising to 1 at zero throttle; with 0.3, throttle 0.15
            // gives 0.5.
            float idle = Mathf.Clamp01((idleThrottleAt - throttle) / Mathf.Max(idleThrottleAt, 0.01f));

            float rho = AirDensity;
            float V = velocity.magnitude;
            // Near-zero speed is replaced by 1 m/s along the nose, which keeps the divisions by V
            // finite.
            if (V < 1f) { velocity = Forward * 1f; V = 1f; }

            // Kept for the g-load estimate, which measures the whole velocity change, including
            // the path turn.
            Vector3 preVel = velocity;
            Vector3 fwd = Forward;
            Vector3 up = Up;
            Vector3 right = Right;

            Vector3 velDir = velocity / V;
            float q = 0.5f * rho * V * V;

            Vector3 bodyVel = Quaternion.Inverse(rotation) * velDir;
            // Positive when the airflow meets the wing from below; set to 0 when the flow does not
            // come from ahead, as in a tail slide.
            float aoaRaw = bodyVel.z > 1e-3f ? Mathf.Atan2(-bodyVel.y, bodyVel.z) * Mathf.Rad2Deg : 0f;
            aoaDeg = aoaRaw;

            float speedRatio = Mathf.Clamp01(V / stallSpeed);
            // Filter weight is dt times 25, so at dt 0.02 each step moves halfway toward the raw
            // alpha.
            alphaFilt = Mathf.Lerp(alphaFilt, aoaRaw, Mathf.Clamp01(dt * 25f));
            float absAlpha = Mathf.Abs(alphaFilt);

            bool belowStall = SpeedKmh <= stallKmh;
            // Stall is judged by speed only, with hysteresis: at stallKmh 80 it starts at 80 km/h
            // and clears above 108 km/h.
            stalled = belowStall || (stalled && SpeedKmh <= stallKmh * 1.35f);
            _stallDepth = Mathf.Lerp(_stallDepth, stalled ? 1f : 0f, Mathf.Clamp01(dt * 3f));

            float cl;
            float alpha = absAlpha;
            if (alpha < 15f)
                cl = alpha * (CL_PEAK / 15f);
            else if (alpha < 24f)
                cl = Mathf.Lerp(CL_PEAK, 1.12f, (alpha - 15f) / 9f);
            else
                cl = Mathf.Lerp(1.12f, 0.22f, Mathf.Clamp01((alpha - 24f) / 46f));
            // Restores the sign of the filtered alpha, so negative alpha gives downward lift.
            cl *= Mathf.Sign(alphaFilt == 0f ? 1f : alphaFilt);

            // At full stall depth, delta wings keep 68% of lift and others 40%.
            float minWingMul = deltaWing ? 0.68f : 0.4f;
            if (_stallDepth > 0.001f)
                cl *= Mathf.Lerp(1.0f, minWingMul, _stallDepth);

            float regime = Mathf.Lerp(1.35f, 1f, Mathf.Clamp01((V - stallSpeed) / (stallSpeed * 1.2f)));
            if (_stallDepth > 0.001f)
                regime *= Mathf.Lerp(1.0f, 0.7f, _stallDepth);
            // Idle cuts lift by idleLiftLoss times idle, for example to 70% at zero throttle with
            // the default 0.3.
            regime *= 1f - idleLiftLoss * idle;

            // Lift acts along body up taken perpendicular to the flight path; Unity's normalized
            // returns zero if body up lies along the velocity.
            Vector3 upComponent = Vector3.ProjectOnPlane(up, velDir).normalized;
            float lift = q * wingArea * cl * regime;
            float wingMul = (dmg.leftWingLiftMul + dmg.rightWingLiftMul) * 0.5f;
            lift *= wingMul;

            float stallSpd = StallSpeedMs;
            float recoverSpd = stallSpd * 2.4f;
            bool lowEnergy = V < recoverSpd;
            if (lowEnergy)
            {
                // Ramps from 0 at 2.4 times stall speed to 1 half a stall speed lower, then fades
                // with stall depth. With stallKmh 80 at 45 m/s it gives 0.75, so lift magnitude is
                // raised to at least 75% of weight, keeping its sign.
                float energyRatio = Mathf.Clamp01((recoverSpd - V) / (stallSpd * 0.5f));
                energyRatio *= 1f - _stallDepth;
                if (energyRatio > 0f)
                {
                    float gravKeep = mass * G * energyRatio - Mathf.Abs(lift);
                    if (gravKeep > 0f)
                        lift += Mathf.Sign(lift == 0f ? 1f : lift) * gravKeep;
                }
            }

            // Bounds lift to plus or minus maxG times weight.
            lift = Mathf.Clamp(lift, -mass * G * maxG, mass * G * maxG);

            bool boost = input.boost && boostFuel > 0.02f;
            float altThrust = Mathf.Lerp(ThrustAltitudeMul, 1f, jetThrustFloor);
            float thrust = throttle * maxThrust * altThrust * (boost ? boostThrustMul : 1f) * dmg.thrustMul;
            // Propeller thrust stays full up to 59.4 m/s and falls linearly to zero at 389.4 m/s.
            if (propEfficiency) thrust *= Mathf.Clamp01(1.18f - V / 330f);
            // With the defaults, a full tank lasts about 11 s of boost and refills in about 29 s.
            boostFuel = boost
                ? Mathf.Max(0f, boostFuel - dt * boostBurnRate)
                : Mathf.Min(1f, boostFuel + dt * boostRegenRate);

            // Induced drag uses the fully adjusted lift coefficient; flaps and gear only add drag
            // here.
            float cd = cd0 + inducedK * cl * cl;
            if (input.flaps) cd += 0.022f;
            if (gearDown) cd += 0.012f;
            cd += 0.065f * _stallDepth;
            // Extra drag of up to 0.22: 0 above 3 times stall speed, full at 1.2 times it and
            // below.
            float recover = Mathf.Clamp01((stallSpd * 3f - V) / (stallSpd * 1.8f));
            cd += 0.22f * recover;
            cd += idleWindmillDrag * idle;

            float machT = Mathf.Max(0f, V / 340f - machDragStart);
            // Multiplier 1 + (excess Mach times gain) squared; with the defaults, Mach 0.73 gives
            // 1.81.
            float machK = 1f + machT * machDragGain * machT * machDragGain;
            cd *= machK;

            float drag = q * wingArea * cd;
            float sideForce = input.yaw * q * wingArea * 0.10f * Mathf.Clamp01(speedRatio);

            // Sum of forces in newtons; it becomes an acceleration only when divided by mass
            // below.
            Vector3 acc =
                fwd * thrust +
                upComponent * lift -
                velDir * drag +
                right * sideForce +
                Vector3.down * (mass * G);

            lastThrust = thrust;
            lastLift = lift;
            lastDrag = drag;

            velocity += (acc / mass) * dt;

            if (altitudeM > serviceCeiling)
            {
                // Above the ceiling, extra sink grows by 0.02 m/s² per metre and is capped at 2 g;
                // 500 m above gives 10 m/s².
                float decay = Mathf.Min(2f * G, (altitudeM - serviceCeiling) * 0.02f);
                velocity += Vector3.down * (decay * dt);
            }

            float velFwd = Vector3.Dot(velocity, fwd);
            // Unless stalled, a forward component below 0.5 m/s that is not clearly backward (up
            // to 5% of speed) is set to 0.5 m/s, keeping the sideways parts.
            if (!stalled && velFwd < 0.5f && velFwd > -0.05f * velocity.magnitude)
                velocity = Vector3.ProjectOnPlane(velocity, fwd) + fwd * 0.5f;

            float newV = velocity.magnitude;
            if (newV > 1f)
            {
                float qg = 0.5f * AirDensity * newV * newV;
                float clAbs = Mathf.Abs(cl) * regime;
                float normalCl = idle > 0f ? Mathf.Lerp(clAbs, Mathf.Max(clAbs, idleClFloor), idle) : clAbs;
                // Turn rate toward the nose equals lift acceleration over speed, times
                // pathFollowGain. For example, 30 m/s² at 150 m/s is 11.5 deg/s, about 9.7 deg/s
                // at gain 0.85, and only 35% of that at full stall. Near idle the coefficient is
                // lifted toward idleClFloor.
                float liftAccel = Mathf.Min(maxG * G, normalCl * qg * wingArea / mass);
                float rotRate = liftAccel / newV * Mathf.Rad2Deg * pathFollowGain;
                rotRate *= Mathf.Lerp(1f, 0.35f, _stallDepth);
                Vector3 desiredDir = velocity / newV;
                if (Vector3.Angle(desiredDir, fwd) > 0.05f)
                {
                    desiredDir = Vector3.RotateTowards(desiredDir, fwd, rotRate * dt * Mathf.Deg2Rad, 0f);
                    // Only the direction changes; speed is preserved.
                    velocity = desiredDir * newV;
                }
            }

            Vector3 accEst = (velocity - preVel) / dt;
            // Level unaccelerated flight gives 1 g: gravity is removed from the measured
            // acceleration and the rest is projected on body up, then smoothed at dt times 8.
            gLoad = Mathf.Lerp(gLoad, Vector3.Dot(accEst - Vector3.down * G, up) / G, dt * 8f);

            // Authority runs from 0.4 at rest to 1 at 1.6 times stallSpeed. It drops to 55% at
            // full stall and halves across the top 14% of vne (672 to 782 km/h with the defaults).
            float authority = Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(V / (stallSpeed * 1.6f)));
            authority *= Mathf.Lerp(1f, 0.55f, _stallDepth);
            authority *= Mathf.Lerp(1f, 0.5f, Mathf.Clamp01((SpeedKmh - vneKmh * 0.86f) / Mathf.Max(vneKmh * 0.14f, 1f)));
            float ctrlAuth = authority * dmg.controlAuthorityMul;
            ControlAuthority = ctrlAuth;

            float bank = BankAngle;
            float dPitch = input.pitch * pitchRateDeg * (ctrlAuth * dmg.pitchAuthorityMul);
            float dRoll = input.roll * rollRateDeg * (ctrlAuth * dmg.rollAuthorityMul);
            float dYaw = input.yaw * yawRateDeg * (ctrlAuth * dmg.yawAuthorityMul);
            // Pitching while banked adds yaw of 30% of the pitch rate times the sine of bank.
            dYaw += Mathf.Sin(bank * Mathf.Deg2Rad) * dPitch * 0.3f;
            // Unequal wing lift rolls toward the weaker wing and scales with authority before the
            // damage multiplier.
            dRoll += (dmg.leftWingLiftMul - dmg.rightWingLiftMul) * 0.6f * authority;

            // Past 24 degrees of filtered alpha, the pitch rate is reduced by 1.1 deg/s per extra
            // degree; 30 degrees gives 6.6.
            if (absAlpha > 24f) dPitch -= (absAlpha - 24f) * 1.1f;

            // Rates in degrees per second on body axes, with pitch and roll negated to match
            // Unity's left-handed rotation sense.
            Vector3 localOmega = new Vector3(-dPitch, dYaw, -dRoll);
            lastAngularVelocity = rotation * localOmega;
            // Right-multiplying applies the rates in the body frame; renormalising keeps rounding
            // drift out.
            rotation *= Quaternion.Euler(localOmega * dt);
            rotation = Quaternion.Normalize(rotation);

            if (_stallDepth > 0.001f)
            {
                Vector3 f2 = rotation * Vector3.forward;
                // Positive when the nose is below the horizon, so the drop continues until the
                // nose points more than 30 degrees down.
                float pitch = -Mathf.Asin(Mathf.Clamp(f2.y, -1f, 1f)) * Mathf.Rad2Deg;
                if (pitch < 30f)
                {
                    // Nose-down rate of 30 deg/s, plus one degree per degree of alpha over 20,
                    // scaled by stall depth.
                    float drop = (30f + Mathf.Max(0f, absAlpha - 20f)) * _stallDepth;
                    Vector3 nf = Vector3.RotateTowards(f2, Vector3.down, drop * dt * Mathf.Deg2Rad, 0f);
                    Vector3 delta = nf - f2;
                    if (delta.sqrMagnitude > 1e-12f)
                        rotation = Quaternion.Normalize(Quaternion.FromToRotation(f2, nf) * rotation);
                }
            }
        }

        /// <summary>
        /// Same shape as Step's authority, but with a 0.6 stall factor and no damage or overspeed
        /// terms; the axis signs match Step's rates.
        /// </summary>
        public Vector3 DesiredLocalRate(PilotInput input)
        {
            float scale = Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(Speed / (stallSpeed * 1.6f)));
            scale *= Mathf.Lerp(1f, 0.6f, _stallDepth);
            return new Vector3(
                -input.pitch * pitchRateDeg * scale,
                input.yaw * yawRateDeg * scale,
                -input.roll * rollRateDeg * scale);
        }
    }

    /// <summary>
    /// Fixed performance, gun and missile data for three types; the real fields sit beside the
    /// in-game limits they are paired with.
    /// </summary>
    public static class ModernSpecs
    {
        /// <summary>
        /// Zero radar-missile count and ranges, so only the two IR missiles are carried.
        /// </summary>
        public static readonly Spec MiG21 = new Spec
        {
            kind = Kind.MiG21PF, hudName = "MiG-21PF FISHBED",
            realMaxKmh = 2175, realCeilingM = 17500, realG = 8f, realClimbMs = 145f,
            vmaxHighKmh = 2150, vmaxSeaKmh = 1100,
            maxG = 8f, minG = -3f, climbMs = 140f, bestClimb = false,
            gunName = "NR-30 30 mm", gunRounds = 60,
            loadout = new Loadout { irCount = 2, sarhCount = 0, irOffBoresight = 15f,
                irMinRangeM = 300f, irMaxRangeM = 2500f, sarhMinRangeM = 0f, sarhMaxRangeM = 0f,
                flares = 12, chaff = 6 }
        };
        /// <summary>
        /// The only spec with bestRoll set; bestTurnRadius is left false in all three.
        /// </summary>
        public static readonly Spec Mirage = new Spec
        {
            kind = Kind.MirageIIIE, hudName = "MIRAGE IIIE",
            realMaxKmh = 2350, realCeilingM = 17000, realG = 11f, realClimbMs = 125f,
            vmaxHighKmh = 2250, vmaxSeaKmh = 1350,
            maxG = 10.5f, minG = -4f, climbMs = 125f, bestRoll = true,
            gunName = "2x DEFA 552 30 mm", gunRounds = 250,
            loadout = new Loadout { irCount = 2, sarhCount = 1, irOffBoresight = 20f,
                irMinRangeM = 300f, irMaxRangeM = 2500f, sarhMinRangeM = 1200f, sarhMaxRangeM = 6000f,
                flares = 16, chaff = 10 }
        };
        /// <summary>
        /// The only loadout with gunPod set.
        /// </summary>
        public static readonly Spec Phantom = new Spec
        {
            kind = Kind.F4Phantom, hudName = "F-4M PHANTOM FGR.2",
            realMaxKmh = 2350, realCeilingM = 18000, realG = 12f, realClimbMs = 180f,
            vmaxHighKmh = 2200, vmaxSeaKmh = 1300,
            maxG = 11f, minG = -4f, climbMs = 180f, bestClimb = true,
            gunName = "M61A1 20 mm gun pod (fitted)", gunRounds = 750,
            loadout = new Loadout { irCount = 2, sarhCount = 4, irOffBoresight = 25f,
                irMinRangeM = 300f, irMaxRangeM = 3000f, sarhMinRangeM = 1500f, sarhMaxRangeM = 8000f,
                gunPod = true, flares = 24, chaff = 18 }
        };
        public enum Kind { MiG21PF, MirageIIIE, F4Phantom }
        public struct Loadout
        {
            public int irCount, sarhCount;
            public float irOffBoresight, irMinRangeM, irMaxRangeM, sarhMinRangeM, sarhMaxRangeM;
            public bool gunPod;
            public int flares, chaff;
        }
        /// <summary>
        /// A struct, so each For call hands out a copy and callers cannot change the stored
        /// records.
        /// </summary>
        public struct Spec
        {
            public Kind kind;
            public string hudName;
            public float realMaxKmh, realCeilingM, realG, realClimbMs;
            public float vmaxHighKmh, vmaxSeaKmh;
            public float maxG, minG, climbMs;
            public bool bestRoll, bestClimb, bestTurnRadius;
            public string gunName;
            public int gunRounds;
            public Loadout loadout;
        }
        /// <summary>
        /// Any value other than the two named kinds falls through to Phantom.
        /// </summary>
        public static Spec For(Kind k) { switch (k) { case Kind.MirageIIIE: return Mirage; case Kind.MiG21PF: return MiG21; default: return Phantom; } }
        public static Spec For(string modelName)
        {
            // Null, empty or unmatched names give MiG21, and the checks run in order, so a name
            // containing both "MiG" and "Phantom" returns MiG21.
            if (string.IsNullOrEmpty(modelName)) return MiG21;
            if (modelName.IndexOf("MiG", System.StringComparison.OrdinalIgnoreCase) >= 0) return MiG21;
            if (modelName.IndexOf("Mirage", System.StringComparison.OrdinalIgnoreCase) >= 0) return Mirage;
            if (modelName.IndexOf("Phantom", System.StringComparison.OrdinalIgnoreCase) >= 0) return Phantom;
            return MiG21;
        }
    }
}
