using System.Collections.Generic;
using UnityEngine;

namespace AirFight
{
    public class MissileSystem : MonoBehaviour
    {
        public Aircraft owner;
        public List<MissileSpec> rack = new List<MissileSpec>();
        public int current;
        public Aircraft lockedTarget;
        public float launchCooldown = 3f;
        float _cooldown;
        public MissileSpec Current => rack != null && rack.Count > 0 && current < rack.Count ? rack[current] : default;
        /// <summary>
        /// With 4 missiles and current at 6, the clamp gives 0 instead of -2.
        /// </summary>
        public int Remaining => rack == null ? 0 : rack.Count - Mathf.Clamp(current, 0, rack.Count);
        public void Configure(Aircraft ac, IEnumerable<MissileSpec> missiles) { owner = ac; rack = new List<MissileSpec>(missiles); current = 0; }
        void Update() { if (_cooldown > 0) _cooldown -= Time.deltaTime; }
        public void Cycle() { if (Remaining > 0) current = (current + 1) % rack.Count; }
        public Aircraft FindLockCandidate()
        {
            if (owner == null || GameManager.I == null) return null;
            float best = float.MaxValue; Aircraft bestA = null;
            foreach (var a in GameManager.I.All)
            {
                // Skips dead aircraft, the owner and teammates. On equal distances the first one
                // found is kept.
                if (a == null || !a.alive || a == owner || a.team == owner.team) continue;
                float d = Vector3.Distance(owner.transform.position, a.transform.position);
                if (d < best) { best = d; bestA = a; }
            }
            return bestA;
        }
        public bool Launch(out string reason)
        {
            reason = "";
            if (_cooldown > 0) { reason = "RELOADING"; return false; }
            if (owner == null || !owner.alive) { reason = "NO SHOOTER"; return false; }
            if (Remaining <= 0) { reason = "NO MISSILES"; return false; }
            if (lockedTarget == null || !lockedTarget.alive) { reason = "NO LOCK"; return false; }
            var cur = Current;
            // The radar check is skipped when there is no damage system.
            if (cur.seeker == SeekerType.SARH && owner.damageSystem != null && !owner.damageSystem.RadarAlive) { reason = "RADAR OUT"; return false; }
            // This is the target velocity along our forward axis, positive when the target moves
            // the same way.
            float crate = Vector3.Dot(lockedTarget.Velocity, owner.transform.forward);
            if (!MissileLogic.CanLaunch(cur, owner.transform.position, owner.transform.forward, lockedTarget.transform.position, crate, out reason)) return false;
            
            var go = new GameObject("Missile_" + cur.name.Replace(' ', '_'));
            var mis = go.AddComponent<Missile>();
            
            // Calculate spawn position (sides of aircraft or wing pylons)
            Vector3 spawnPos = owner.transform.position + owner.transform.forward * 2.5f + owner.transform.right * (current % 2 == 0 ? 1.2f : -1.2f);
            Quaternion spawnRot = owner.transform.rotation;
            Vector3 railDrop = Vector3.zero;

            MissileRack mr = owner.GetComponent<MissileRack>();
            if (mr != null && mr.TryRail(current, out Vector3 railPos, out Quaternion railRot, out Vector3 railSide))
            {
                spawnPos = railPos;
                spawnRot = railRot;
                railDrop = railSide * 3.2f;
            }

            mis.Launch(cur, owner, lockedTarget, spawnPos, spawnRot, railDrop);
            // The slot advances only after a launch succeeds, and the reload timer restarts.
            current++; _cooldown = launchCooldown;
            if (AudioFx.I != null) AudioFx.I.PlayGun(owner.transform.position, owner.isPlayer);
            return true;
        }
    }

    // Aim math: PointAt turns a direction error into pitch/yaw stick commands,
    // NoseForPath finds the nose direction that flies a given turning path.
    public static class AimSolver
    {
        public const float Rho = 1.225f, G = 9.81f;

        // Control authority from speed (relative to stall), stall state and damage.
        public static float Authority(FlightCore core)
        {
            // Authority is full at 1.6 times stall speed or faster and drops to 0.4 at zero speed.
            float spd = Mathf.Clamp01(core.Speed / (core.stallSpeed * 1.6f));
            float a = Mathf.Lerp(0.4f, 1f, spd);
            if (core.stalled) a *= 0.55f;
            return a * Mathf.Clamp(core.dmg.controlAuthorityMul, 0.2f, 1f);
        }

        // Dynamic pressure times wing area, boosted at low speed.
        public static float WingForce(FlightCore core, float speed)
        {
            // The low-speed boost is 1.35 at or below stall speed and falls to 1 at 2.2 times
            // stall. With a stall of 50, speed 50 gives 1.35 and speed 110 gives 1.
            float flap = Mathf.Lerp(1.35f, 1f, Mathf.Clamp01((speed - core.stallSpeed) / (core.stallSpeed * 1.2f)));
            return 0.5f * Rho * speed * speed * core.wingArea * flap;
        }

        public struct Solution
        {
            public float pitch, yaw;
            public float errDeg, rateDeg;
        }

        // Pitch is negated: a positive body-x rotation needs a negative stick pitch.
        public static Solution PointAt(FlightCore core, Vector3 nose, Vector3 dir, float gain, float rateCapDeg, float taperDeg)
        {
            Solution s = default;
            if (dir.sqrMagnitude < 1e-8f) return s;
            Vector3 noseN = nose.normalized, dirN = dir.normalized;
            float err = Vector3.Angle(noseN, dirN);
            s.errDeg = err;
            // Full rate needs the error to reach taperDeg, and the rate is scaled down linearly
            // below it. With gain 3, cap 20 and taper 5, a 10 deg error gives min(30,20)*1 = 20
            // deg/s, while a 2 deg error gives 6*0.4 = 2.4 deg/s.
            float rate = Mathf.Min(err * gain, rateCapDeg) * Mathf.Clamp01(err / Mathf.Max(taperDeg, 0.01f));
            s.rateDeg = rate;
            Vector3 axis = Vector3.Cross(noseN, dirN);
            float mag = axis.magnitude;
            if (mag < 1e-5f) return s;                         // dead ahead (or behind): nothing to command
            Vector3 cmd = axis / mag * rate;                   // world, along the turn
            Vector3 body = Quaternion.Inverse(core.rotation) * cmd;
            // Each axis is normalised against its own rate scaled by the
            // current authority, then clamped to stick range.
            float authority = Authority(core);
            // The floor of 1 keeps a zero rate or authority from dividing by zero.
            s.pitch = Mathf.Clamp(-body.x / Mathf.Max(core.pitchRateDeg * authority, 1f), -1f, 1f);
            s.yaw   = Mathf.Clamp( body.y / Mathf.Max(core.yawRateDeg   * authority, 1f), -1f, 1f);
            return s;
        }

        // Removes the yaw that stick pitch couples in while banked, so the
        // emitted yaw command (stick units, clamped) drives the nose as meant.
        public static float CancelCoupling(FlightCore core, float yaw, float pitch)
        {
            float a = Authority(core);
            // Sin of the bank is 0 when wings are level, so no correction is applied then.
            float coupled = Mathf.Sin(core.BankAngle * Mathf.Deg2Rad) * pitch * core.pitchRateDeg * a * 0.3f;
            return Mathf.Clamp(yaw - coupled / Mathf.Max(core.yawRateDeg * a, 1f), -1f, 1f);
        }

        // Nose direction for flying a path that bends away from the current
        // velocity at `turnRateDeg`. The required acceleration (turn plus
        // gravity, perpendicular to the velocity) is capped by load factor
        // and available lift; the lift coefficient gives the angle of attack
        // (capped at 17 deg), which tilts the nose toward the lift direction.
        public static Vector3 NoseForPath(FlightCore core, Vector3 vdir, Vector3 pathDir,
                                          Vector3 bodyUpHint, float turnRateDeg, float maxLoadG,
                                          out Vector3 liftDir, out float alphaDeg)
        {
            float spd = Mathf.Max(core.Speed, 1f);
            Vector3 bend = Vector3.Cross(vdir, pathDir);
            if (bend.sqrMagnitude > 1e-6f)
                liftDir = Vector3.Cross(bend.normalized, vdir).normalized;
            else
            {
                liftDir = Vector3.ProjectOnPlane(bodyUpHint, vdir);
                liftDir = liftDir.sqrMagnitude > 1e-6f ? liftDir.normalized : Vector3.up;
            }
            Vector3 accel = liftDir * (turnRateDeg * Mathf.Deg2Rad * spd) + Vector3.up * G;
            // Only the part perpendicular to the velocity bends the path. Gravity's component
            // along the velocity is dropped.
            accel = Vector3.ProjectOnPlane(accel, vdir);
            float mag = accel.magnitude;
            // Clamp the request to the lift the wing can make.
            float pull = WingForce(core, spd);
            // The Max guard keeps a zero mass from dividing by zero.
            float cap = Mathf.Min(maxLoadG * G, core.clMax * pull / Mathf.Max(core.mass, 1f));
            if (mag > cap && mag > 1e-4f) accel *= cap / mag;
            mag = accel.magnitude;
            // With no acceleration needed, lift points up and alpha becomes 0.
            if (mag < 1e-3f) { accel = Vector3.up; mag = 0f; }
            liftDir = accel.normalized;
            float cl = (mag * core.mass) / Mathf.Max(pull, 1f);
            // Treats 0.106 as the lift coefficient per degree, so a cl of 1.06 gives 10 deg. A
            // negative cl is clamped to 0.
            alphaDeg = Mathf.Clamp(cl / 0.106f, 0f, 17f);
            return (vdir * Mathf.Cos(alphaDeg * Mathf.Deg2Rad) + liftDir * Mathf.Sin(alphaDeg * Mathf.Deg2Rad)).normalized;
        }
    }
}
