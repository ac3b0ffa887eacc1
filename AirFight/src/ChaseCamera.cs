/*
 * Places the camera behind, near or inside the target aircraft each frame, and handles free look,
 * a zoom toggle and shake. Update only reads input: the zoom latch, the C key and the mouse
 * angles. LateUpdate turns the current mode and those angles into a pose through ComputePose,
 * stores that pose as StablePosition and StableRotation, and then adds shake. Snap uses the same
 * ComputePose to jump there at once. Whenever the damage mode requires it, the cockpit view is
 * forced, whatever the player has picked.
 */
using UnityEngine;

namespace AirFight
{
    public class ChaseCamera : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the most recently woken instance is the one kept.
        /// </summary>
        public static ChaseCamera I;

        public Aircraft target;
        public float distance = 24f;
        public float height = 3.2f;
        public float rollBlend = 0.22f;
        public float baseFov = 62f;
        public float maxFov = 82f;
        // 0 chase, 1 far chase, 2 close chase, 3 cockpit
        public int mode;
        public static class Mode { public const int Wide = 1, Closeup = 2; }

        // Cockpit view: the eye is an offset in the aircraft's own frame and the mouse looks
        // around that fixed point.
        public Vector3 cockpitEye = new Vector3(0f, 0.68f, 0.30f);
        public float cockpitFov = 58f;
        public float cockpitNearClip = 0.06f;
        public float cockpitLookPitch = 60f;
        /// <summary>
        /// Replaced in Awake by the camera's own near clip, so that leaving the cockpit puts that
        /// value back.
        /// </summary>
        private float _defaultNearClip = 0.3f;

        public bool CockpitActive { get; private set; }
        public const int CockpitMode = 3;

        /// <summary>Where the camera is before shake is applied.</summary>
        public Vector3 StablePosition { get; private set; }

        /// <summary>The camera rotation before shake is applied.</summary>
        public Quaternion StableRotation { get; private set; } = Quaternion.identity;

        [Header("Free look (C)")]
        public float freeDistance = 30f;
        public float freeDegPerPixel = 0.2f;
        public bool freeLook;
        /// <summary>
        /// In chase free look these are world yaw and pitch. In the cockpit they are head angles
        /// relative to the airframe.
        /// </summary>
        private float _freeYaw, _freePitch;
        private bool _freeInit;
        private Camera _cam;
        private float _shake;
        private float _fov;
        private float _modeFov;

        // The right mouse button toggles the zoom; it is cleared whenever play is not active.
        public bool zoomLatched;

        private void Awake()
        {
            I = this;
            _cam = GetComponent<Camera>();
            // If the object has no Camera, one is added, so _cam is set from here on.
            if (_cam == null) _cam = gameObject.AddComponent<Camera>();
            _fov = baseFov;
            _defaultNearClip = _cam.nearClipPlane;
            StablePosition = transform.position;
            StableRotation = transform.rotation;
        }

        public void Shake(float amount)
        {
            // Shakes add together but are capped at 1.2. LateUpdate then lets the value decay.
            _shake = Mathf.Min(_shake + amount, 1.2f);
        }

        private bool WantsCockpit()
        {
            if (mode == CockpitMode) return true;
            var gm = GameManager.I;
            return gm != null && BattleRules.CockpitRequired(gm.damageMode);
        }

        public void CycleMode()
        {
            var gm = GameManager.I;
            // When the cockpit is required, cycling keeps it and snaps to the cockpit pose.
            if (BattleRules.CockpitRequired(gm != null ? gm.damageMode : DamageMode.Arcade))
            {
                mode = CockpitMode;
                Snap();
                return;
            }
            // Leaving the cockpit first drops to mode 0 and then steps to 1, the far chase.
            // Otherwise the cycle runs 0 → 1 → 2 → 0 and never returns to mode 3.
            if (mode == CockpitMode) mode = 0;
            mode = (mode + 1) % 3;
        }

        /// <summary>Keeps the player in the cockpit view whenever the damage mode requires it.</summary>
        public void ApplyBattleMode()
        {
            var gm = GameManager.I;
            var damageMode = gm != null ? gm.damageMode : DamageMode.Arcade;
            // A cockpit view that is no longer required falls back to mode 0. Any other choice is
            // kept.
            mode = BattleRules.CockpitRequired(damageMode) ? CockpitMode
                : mode == CockpitMode ? 0
                : mode;
        }

        public void ToggleFreeLook()
        {
            freeLook = !freeLook;
            // Clearing _freeInit makes ComputePose read the starting angles again if they were not
            // set here.
            _freeInit = false;
            if (freeLook && target != null) InitFreeAngles();
            Debug.Log("[AirFight] free look " + (freeLook ? "ON" : "OFF"));
        }

        private void InitFreeAngles()
        {
            if (WantsCockpit())
            {
                _freeYaw = 0f;
                _freePitch = 0f;
                _freeInit = true;
                return;
            }
            Vector3 f = target.transform.forward;
            // Converts the aircraft's forward vector into the yaw and pitch that Quaternion.Euler
            // uses. Pitch is negated because a positive Euler x turns the nose down.
            _freeYaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            _freePitch = -Mathf.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg;
            _freeInit = true;
        }

        /// <summary>Free-look accumulative angles. Chase and cockpit look use the same gain,
        /// scaled by the mouse sensitivity setting.</summary>
        private void Update()
        {
            ReadZoomToggle();

            if (target == null) return;
            var gm = GameManager.I;
            bool cockpit = WantsCockpit();
            // Outside the cockpit, free look is on only while C is held during play with the
            // cursor captured. Pressing or releasing C flips it.
            if (!cockpit && freeLook != (Input.GetKey(KeyCode.C) && gm != null && gm.state == MatchState.Playing && gm.cursorCaptured)) ToggleFreeLook();
            if (!freeLook && !cockpit) return;
            if (!Application.isFocused || gm == null || !gm.cursorCaptured
                || gm.state != MatchState.Playing || gm.InputLocked) return;
            // In the cockpit, C re-centres the head instead of switching free look.
            if (cockpit && Input.GetKeyDown(KeyCode.C)) RecenterHead();
            // Raw mouse axes are scaled by 10 and then by degrees per pixel and sensitivity. For
            // example, an axis of 0.5 at sensitivity 1 gives 0.5 × 10 × 0.2 = 1°.
            float mx = UnityEngine.Input.GetAxisRaw("Mouse X") * 10f;
            float my = UnityEngine.Input.GetAxisRaw("Mouse Y") * 10f;
            float yawStep = mx * freeDegPerPixel * GameSettings.mouseSensitivity;
            float pitchStep = my * freeDegPerPixel * GameSettings.mouseSensitivity;
            _freeYaw += yawStep;
            if (cockpit)
            {
                // Cockpit yaw wraps into 0 to 360, so the head can turn all the way round. Pitch
                // is held within ±cockpitLookPitch.
                _freeYaw = Mathf.Repeat(_freeYaw, 360f);
                _freePitch = Mathf.Clamp(_freePitch - pitchStep, -cockpitLookPitch, cockpitLookPitch);
            }
            else
                _freePitch = Mathf.Clamp(_freePitch - pitchStep, -85f, 85f);
        }

        public void RecenterHead()
        {
            _freeYaw = 0f;
            _freePitch = 0f;
            _freeInit = true;
        }

        /// <summary>
        /// The right mouse button toggles the zoom. The latch is cleared whenever the match
        /// is not in play with the cursor captured.
        /// </summary>
        private void ReadZoomToggle()
        {
            var gm = GameManager.I;
            // By operator precedence this reads as gm == null || (all three play conditions). With
            // no GameManager, the zoom can still be toggled.
            bool playing = gm == null || gm.state == MatchState.Playing
                           && gm.cursorCaptured && !gm.InputLocked;
            if (!playing) { zoomLatched = false; return; }
            if (Input.GetMouseButtonDown(1))
                zoomLatched = !zoomLatched;
        }

        /// <summary>Jumps the camera straight to its pose and field of view for the current
        /// target and mode.</summary>
        public void Snap()
        {
            // Clearing _freeInit makes free look take its angles from the aircraft's heading
            // again.
            _freeInit = false;
            if (!ComputePose(out Vector3 pos, out Quaternion rot, out float fov)) return;
            StablePosition = pos;
            transform.position = pos;
            transform.rotation = rot;
            _fov = fov;
            StableRotation = rot;
            if (_cam != null)
            {
                _cam.fieldOfView = fov;
                // The near clip changes with CockpitActive, which ComputePose has just updated.
                _cam.nearClipPlane = CockpitActive ? cockpitNearClip : _defaultNearClip;
            }
            SyncRig();
        }

        private void SyncRig()
        {
            if (target == null) return;
            var rig = target.GetComponent<CockpitRig>();
            if (rig != null) rig.SetCockpitVisible(CockpitActive);
        }

        private bool ComputePose(out Vector3 pos, out Quaternion rot, out float fov)
        {
            // With no target, the pose falls back to the current transform and base FOV, and the
            // method returns false.
            pos = transform.position; rot = transform.rotation; fov = baseFov;
            if (target == null) return false;
            // Speed is normalised against 700 km/h. At 350 km/h, speed01 = 0.5 and the chase FOV
            // is 62 + 0.5 × 20 = 72.
            float speed01 = Mathf.Clamp01(target.SpeedKmh / 700f);
            // With the defaults, far chase sits 50.4 behind and 6.08 up, and close chase 10.08
            // behind and 1.76 up. Mode 0 uses distance and height as they are.
            float d = mode == Mode.Wide ? distance * 2.1f : mode == Mode.Closeup ? distance * 0.42f : distance;
            float hgt = mode == Mode.Wide ? height * 1.9f : mode == Mode.Closeup ? height * 0.55f : height;
            Vector3 origin = target.transform.position;

            if (WantsCockpit())
            {
                // Entering the cockpit view looks straight ahead: chase free-look angles are
                // world headings, not head angles.
                if (!CockpitActive) RecenterHead();
                CockpitActive = true;
                Vector3 eye = cockpitEye;
                var rig = target.GetComponent<CockpitRig>();
                // A CockpitRig on the target supplies the eye point, which takes the place of
                // cockpitEye.
                if (rig != null) eye = rig.EyeLocal;
                pos = target.transform.TransformPoint(eye);
                // Head angles are applied on top of the airframe's rotation, so the view turns
                // with the aircraft.
                rot = target.transform.rotation * Quaternion.Euler(_freePitch, _freeYaw, 0f);
                fov = cockpitFov;
                _modeFov = fov;
                return true;
            }
            CockpitActive = false;

            if (freeLook)
            {
                if (!_freeInit) InitFreeAngles();
                Vector3 fwd = Quaternion.Euler(_freePitch, _freeYaw, 0f) * Vector3.forward;
                // The camera sits freeDistance back along the look direction and is kept at least
                // 2.5 above y = 0.
                pos = origin - fwd * freeDistance;
                if (pos.y < 2.5f) pos.y = 2.5f;
                rot = Quaternion.LookRotation(fwd, Vector3.up);
                fov = baseFov;
                _modeFov = fov;
                return true;
            }

            Vector3 fwdW = target.transform.forward;
            Vector3 up = CameraUp(fwdW, target.transform.up);

            // once destroyed, hold still instead of rotating with the wreckage
            bool dead = !target.alive;
            if (dead)
            {
                // Once dead, the heading is flattened to horizontal and the camera stays upright.
                // A straight-down or straight-up heading falls back to world forward.
                fwdW = Vector3.ProjectOnPlane(fwdW, Vector3.up);
                fwdW = fwdW.sqrMagnitude > 1e-4f ? fwdW.normalized : Vector3.forward;
                up = Vector3.up;
            }

            // A wreck gets a higher floor, 7, than a live aircraft, 2.5.
            float floor = dead ? 7f : 2.5f;
            pos = origin - fwdW * d + up * hgt;
            if (pos.y < floor) pos.y = floor;
            rot = Quaternion.LookRotation(fwdW, up);
            fov = Mathf.Lerp(baseFov, maxFov, speed01);
            _modeFov = fov;
            return true;
        }

        // Roll is followed only partially: the camera leans with the
        // aircraft but always stays upright enough to read the horizon.
        private Vector3 CameraUp(Vector3 fwd, Vector3 bodyUp)
        {
            // Blends world up toward the body's up by rollBlend (22% by default), then removes the
            // part along the forward vector. If that leaves almost nothing, as when the aircraft
            // points straight up, the body up, then world forward, then world up are used instead.
            Vector3 u = Vector3.ProjectOnPlane(Vector3.Slerp(Vector3.up, bodyUp, rollBlend), fwd);
            if (u.sqrMagnitude > 1e-4f) return u.normalized;
            u = Vector3.ProjectOnPlane(bodyUp, fwd);
            if (u.sqrMagnitude > 1e-4f) return u.normalized;
            u = Vector3.ProjectOnPlane(Vector3.forward, fwd);
            return u.sqrMagnitude > 1e-4f ? u.normalized : Vector3.up;
        }

        private void LateUpdate()
        {
            if (target == null) return;

            // The return value can be ignored here because target has already been checked.
            // ComputePose also updates CockpitActive and _modeFov, which the rest of this method
            // uses.
            ComputePose(out Vector3 pos, out Quaternion rot, out float fov);
            SyncRig();
            StablePosition = pos;
            StableRotation = rot;
            transform.position = pos;
            transform.rotation = rot;
            if (_cam != null)
                _cam.nearClipPlane = CockpitActive ? cockpitNearClip : _defaultNearClip;

            if (_shake > 0.001f)
            {
                // The shake decays toward zero at a rate of 4.5 per second. At 60 fps that removes
                // about 7.5% of it each frame.
                _shake = Mathf.Lerp(_shake, 0f, Time.deltaTime * 4.5f);
                // The cockpit view holds still instead of shaking.
                if (!CockpitActive)
                {
                    // Jitter moves the position by up to 0.16 × shake and turns each axis by up to
                    // 0.4 × shake degrees. It is added after the stable pose is stored, so
                    // StablePosition and StableRotation stay free of it.
                    transform.position += Random.insideUnitSphere * _shake * 0.16f;
                    transform.rotation *= Quaternion.Euler(Random.insideUnitSphere * _shake * 0.4f);
                }
            }
            // The zoom only ever narrows the view. With a cockpit FOV of 58 and zoomFov 38 the
            // target is 38, but if the mode FOV were already below 38 it would be kept.
            float desiredFov = zoomLatched && GameManager.I != null
                               && GameManager.I.state == MatchState.Playing
                               && GameManager.I.cursorCaptured
                               ? Mathf.Min(_modeFov, zoomFov)
                               : _modeFov;
            // The FOV eases toward the target rather than jumping. Snap is the one place that sets
            // it instantly.
            _fov = Mathf.Lerp(_fov, desiredFov, Time.deltaTime * 8f);
            if (_cam != null) _cam.fieldOfView = _fov;
        }

        public float zoomFov = 38f;
    }
}
