using UnityEngine;

namespace AirFight
{
    // Fires rounds from the muzzles in turn through the bullet pool, converged on a point
    // ahead and spread by a small random cone. An empty magazine refills over a fixed timer
    // when the damage mode and the aircraft's position allow it.
    public class GunSystem : MonoBehaviour
    {
        public float rpm = 800f;
        public float muzzleVelocity = 830f;
        public float damagePerRound = 22f;
        public float convergence = 400f;
        public float dispersionDeg = 0.35f;
        public int magazineSize = 600;
        public int ammoPerGun = 900;
        public Color tracerColor = new Color(1f, 0.24f, 0.12f, 1f);
        public float flashSize = 0.62f;

        // Per-muzzle damage/ammo ride here when an aircraft assigns them; the common
        // setup leaves these empty and rides the scalar fields above.
        public Transform[] muzzles;
        public float[] muzzleDamage;
        public int[] muzzleAmmo;
        public BeltType belt;               // the loaded belt: its damage scale rides every round
        public AmmoConfig ammo;             // the loaded type's ballistics and colour

        int _mag;
        int _maxAmmo;
        float _cooldown;
        Aircraft _ac;
        int _gunIndex;

        // at most this many rounds in one tick, so a long frame cannot dump a backlog
        const int MaxRoundsPerTick = 12;

        // an empty magazine refills after this many seconds
        const float ReloadTime = 15f;
        bool _reloading;
        float _reloadTimer;

        // the muzzle's own damage where assigned, the scalar stock otherwise
        float DamageFor(int i)
        {
            // A muzzle past the end of muzzleDamage takes the scalar damage.
            return muzzleDamage != null && i < muzzleDamage.Length ? muzzleDamage[i] : damagePerRound;
        }

        public int TotalAmmo => _mag;
        public int MaxAmmo => _maxAmmo;

        // HUD reload readout
        public bool IsReloading => _reloading;
        /// <summary>
        /// For example, 6 s left of 15 reads as 0.6.
        /// </summary>
        public float ReloadProgress => _reloading ? Mathf.Clamp01(1f - _reloadTimer / ReloadTime) : 1f;
        public float ReloadRemaining => Mathf.Max(0f, _reloadTimer);

        // the arcade damage mode always reloads; any other mode only when grounded at a
        // friendly field
        public static bool CanAutoReload(DamageMode mode, bool grounded, bool friendlyField)
        {
            return mode == DamageMode.Arcade || (grounded && friendlyField);
        }


        void Awake()
        {
            _ac = GetComponent<Aircraft>();
            Prepare();
        }

        bool _ready;

        void Prepare()
        {
            // This runs once, from Awake or the first Tick. Later changes to magazineSize alter
            // the refill but not MaxAmmo.
            if (_ready) return;
            _ready = true;
            _mag = magazineSize;
            _maxAmmo = magazineSize;
        }

        // Called every frame by the aircraft.
        public void Tick(PilotInput input, float dt)
        {
            if (muzzles == null || muzzles.Length == 0) return;
            if (!enabled) return; // disabled gun: no fire
            Prepare();
            if (_ac == null) _ac = GetComponent<Aircraft>();
            if (_ac == null || !_ac.alive) return;

            _cooldown -= dt;

            if (_reloading)
            {
                _reloadTimer -= dt;
                // The cooldown kept falling while reloading, so it is zeroed to stop the wait
                // turning into a burst.
                if (_reloadTimer <= 0f) { _mag = magazineSize; _reloading = false; _cooldown = 0f; }
                return;
            }

            // Idle time is not banked. Without this, a fresh trigger pull could fire a burst at
            // once.
            if (!input.fire) { if (_cooldown < 0f) _cooldown = 0f; return; }

            // The cooldown carries its remainder between ticks. At 800 rpm the interval is 0.075
            // s, so 0.02 s frames fire about one round every fourth frame.
            float interval = 60f / Mathf.Max(rpm, 1f);
            // fire while the cooldown allows, capped per tick and by the magazine
            for (int shots = 0; _cooldown <= 0f && shots < MaxRoundsPerTick && _mag > 0; shots++)
            {
                FireOne();
                _cooldown += interval;
            }

            // This is reached only while fire is held, so an empty gun starts its reload on a
            // trigger pull. A refused reload is retried on every such tick.
            if (_mag <= 0) TryReload();
        }

        void FireOne()
        {
            int muzzleIndex = _gunIndex % muzzles.Length;
            _gunIndex++;
            var muzzle = muzzles[muzzleIndex];
            // A null muzzle fires nothing and spends no ammo, but it still uses its turn and the
            // interval.
            if (muzzle == null) return;

            // Convergence: aim at a point at the convergence distance
            Vector3 target = transform.position + transform.forward * convergence;
            Vector3 dir = (target - muzzle.position).normalized;
            // Dispersion: random cone
            float disp = dispersionDeg * Mathf.Deg2Rad;
            // Each axis is offset by up to the dispersion in radians before renormalising, about
            // ±0.0061 for 0.35 degrees.
            dir += new Vector3(Random.Range(-disp, disp), Random.Range(-disp, disp), Random.Range(-disp, disp));
            dir.Normalize();

            // Rounds inherit the aircraft's velocity.
            Vector3 velocity = dir * muzzleVelocity + _ac.core.velocity;
            // The round is counted even when no bullet pool exists.
            _mag--;

            if (Bullets.I != null)
            {
                var cfg = ammo != null ? ammo : AmmoConfig.Load(AmmoType.AP);
                bool tracer = GameSettings.BeltTracer(belt); // read per round: a belt swap lands at once
                Color col = tracer ? GameSettings.BeltTracerColor(belt) : tracerColor;
                Bullets.I.Spawn(muzzle.position, velocity, EffectiveDamage(muzzleIndex), _ac.team,
                                col, cfg, _ac, tracer);
                Bullets.I.SpawnFlash(muzzle.position + dir * 0.45f, dir,
                    flashSize * Random.Range(0.85f, 1.15f), new Color(1f, 0.93f, 0.74f, 1f), 0.062f);
            }
            if (AudioFx.I != null) AudioFx.I.PlayGun(_ac.transform.position, _ac.isPlayer);
            if (_ac.isPlayer && ChaseCamera.I != null) ChaseCamera.I.Shake(0.1f);
        }

        // the damage of one round from gun `gunIndex`, scaled by the loaded belt
        public float EffectiveDamage(int gunIndex)
        {
            return DamageFor(gunIndex) * GameSettings.BeltDamageMul(belt);
        }

        void TryReload()
        {
            // without a game manager the arcade damage mode applies
            var gm = GameManager.I;
            DamageMode damageMode = gm != null ? gm.damageMode : DamageMode.Arcade;
            bool landed = _ac != null && _ac.grounded;
            bool friendly = _ac != null && _ac.field != null && _ac.field.team == _ac.team;
            if (CanAutoReload(damageMode, landed, friendly)) StartReload();
        }

        void StartReload()
        {
            _reloading = true;
            _reloadTimer = ReloadTime;
        }
    }
}
