using UnityEngine;
using System.Collections.Generic;

namespace AirFight
{
    /// <summary>
    /// Owns the match state machine. Menu goes to Playing; Playing goes to Paused, Respawning or
    /// Ended; Paused and Respawning return to Playing; Ended only leaves by reloading the scene.
    /// </summary>
    public class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this instance, so a
        /// newer manager is not wiped by an older one being destroyed.
        /// </summary>
        public static GameManager I;

        public struct SpawnPoint
        {
            public string name;
            public Vector3 pos;
            public SpawnPoint(string n, float x, float y, float z)
            {
                name = n;
                pos = new Vector3(x, y, z);
            }
        }

        /// <summary>Six takeoff slots along the first airfield's runway centreline
        /// (<see cref="Airfield.SlotZ"/>), 2 m above the ground.</summary>
        static SpawnPoint[] BuildRunwaySlots()
        {
            Airfield f = Airfield.ForTeam(0);
            SpawnPoint[] pts = new SpawnPoint[6];
            for (int i = 0; i < pts.Length; i++)
            {
                float z = f.SlotZ(i, pts.Length);
                Vector3 w = f.FromLocal(0f, 2f, z);
                pts[i] = new SpawnPoint("SLOT " + (i + 1), w.x, w.y, w.z);
            }
            return pts;
        }

        /// <summary>
        /// Built once when the type is first initialised, from the first airfield. Its length (6)
        /// is also the slot count used for every airfield.
        /// </summary>
        public static readonly SpawnPoint[] SpawnPoints = BuildRunwaySlots();

        static readonly string[] callsigns = new string[] { "Fox", "Wolf", "Eagle", "Duke", "Raven", "Bishop", "Hopper", "Sly" };

        public GameObject p40Prefab;
        public GameObject bf109Prefab;

        [Header("Modern era / Falklands")]
        public bool modernMode;
        public int modernPlane;
        public GameObject mig21Prefab;
        public GameObject miragePrefab;
        public GameObject phantomPrefab;

        public MatchState state = MatchState.Menu;
        public int playerTeam = 0;
        public int playerPlane = 0;

        /// <summary>How wing torsion and flight loads are handled. Set on the menu.</summary>
        public DamageMode damageMode;

        /// <summary>Launch speed of an airborne spawn, in m/s.</summary>
        public const float DeploySpeedMs = 80.55556f;
        /// <summary>Height above the airfield at which airborne spawns appear.</summary>
        public const float AirSpawnHeight = 2000f;

        public Aircraft player;
        public ChaseCamera chaseCam;
        public int playerScore = 0;
        public int playerKills = 0;
        public int playerDeaths = 0;
        public float hitMarkerTime;
        public HitKind hitKind = HitKind.None;
        /// <summary>Seconds left for the on-screen banner/label. Always cleared with
        /// <see cref="hitKind"/>.</summary>
        public float hitTextTime;

        /// <summary>Severity of the last hit reported to the HUD.</summary>
        public enum HitKind { None, Hit, Heavy, Fatal, Kill }

        public float matchTime = 0f;
        float _botTimer;
        float _deathView;
        const float DeathViewTime = 2.2f;

        /// <summary>Hold this long to bail out instead of flying the aircraft to the ground.
        /// Long enough that brushing the key cannot do it by accident.</summary>
        public const float AbandonHoldTime = 3f;
        /// <summary>Points the player loses for bailing out.</summary>
        public const int   AbandonScorePenalty = 50;
        /// <summary>
        /// Seconds the bail-out key has been held without a break. It goes back to 0 on release, so
        /// the 3 s must be continuous.
        /// </summary>
        public float abandonHold;
        public int   abandonCount;
        /// <summary>Points actually deducted on the last bail-out ( floored at zero ), for the
        /// kill feed and the log.</summary>
        public int   lastAbandonPenalty;

        /// <summary>
        /// Index into SpawnPoints. It is clamped where it is used, not where it is set.
        /// </summary>
        public int selectedSpawn = 0;

        public bool cursorCaptured;

        // Short windows after a cursor capture during which fire and input are ignored, so the
        // click that captured the cursor does not also count as a trigger press.
        float _fireLockUntil;
        float _inputLockUntil;
        public bool FireLocked => Time.unscaledTime < _fireLockUntil;
        public bool InputLocked => Time.unscaledTime < _inputLockUntil;

        public List<Aircraft> All => _all;
        readonly List<Aircraft> _all = new List<Aircraft>();
        /// <summary>
        /// Indexed by team. Each loss costs 20, so 400 tickets last 20 losses.
        /// </summary>
        public int[] tickets = new int[] { 400, 400 };
        int _enemyCount = 4;
        int _allyCount = 2;
        public string endMessage = "";
        bool _screenApplied;

        public struct FeedEntry { public string text; public float time; }
        public readonly List<FeedEntry> killFeed = new List<FeedEntry>();

        /// <summary>Show a hit banner. A weaker hit does not replace a stronger one that is
        /// still on screen.</summary>
        public void ReportHit(HitKind kind)
        {
            // A weaker kind is dropped while a stronger banner is still counting down. For
            // example, a Hit arriving during a Heavy banner is ignored. An equal kind restarts the
            // timer, and Kill, as the highest value, always replaces.
            if (hitTextTime > 0f && kind < hitKind) return;
            hitKind = kind;
            hitTextTime = kind == HitKind.Kill ? 2.6f
                : kind == HitKind.Fatal ? 1.8f
                : kind == HitKind.Heavy ? 1.4f
                : 0.9f;
        }

        /// <summary>Point above the given runway slot at <see cref="AirSpawnHeight"/>.</summary>
        public static Vector3 AirSpawnPoint(int slot, Airfield field)
        {
            if (field == null) field = Airfield.ForTeam(0);
            slot = Mathf.Clamp(slot, 0, SpawnPoints.Length - 1);
            return field.FromLocal(0f, AirSpawnHeight, field.SlotZ(slot, SpawnPoints.Length));
        }

        /// <summary>Offset that <see cref="ClampSpawnNearEnemy"/> would apply to the middle air
        /// spawn point of this field, used to move a whole flight together.</summary>
        public Vector3 AirFormationShift(Airfield field, int team)
        {
            if (field == null) return Vector3.zero;
            // Integer division picks the middle slot: (6 - 1) / 2 = 2, which is "SLOT 3".
            Vector3 centre = AirSpawnPoint((SpawnPoints.Length - 1) / 2, field);
            // The shift is zero when no live enemy exists or the nearest one is within 5 km.
            return ClampSpawnNearEnemy(centre, team) - centre;
        }

        void Awake()
        {
            I = this;
            Application.targetFrameRate = 120;
            // With vSyncCount set, Unity paces frames to the display and ignores targetFrameRate
            // on desktop platforms.
            QualitySettings.vSyncCount = 1;
            L.Load();
            if (Application.platform == RuntimePlatform.LinuxPlayer)
                Application.runInBackground = false;
            GameSettings.Load();
            // Removed again in OnDestroy, because the static event would otherwise keep calling a
            // destroyed manager.
            Application.wantsToQuit += OnWantsToQuit;
        }

        void Start()
        {
            if (Bullets.I == null) new GameObject("Bullets").AddComponent<Bullets>();
            if (AudioFx.I == null) gameObject.AddComponent<AudioFx>();
            if (Capture.Any) gameObject.AddComponent<Capture>();
        }

        void Update()
        {
            // Runs once, on the first frame rather than in Awake, and is skipped under capture.
            if (!_screenApplied)
            {
                _screenApplied = true;
                if (!Capture.Any && GameSettings.screenModeChosen)
                    GameSettings.ApplyScreenMode();
            }

            if ((state == MatchState.Menu || state == MatchState.Paused) && Input.GetKeyDown(KeyCode.L)) L.Toggle();
            if (state == MatchState.Menu)
            {
                ReleaseCursor();
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space))
                    StartMatch();
                if (Input.GetKeyDown(KeyCode.Escape))
                    QuitGame();
                return;
            }

            if (state == MatchState.Paused)
            {
                if (Input.GetKeyDown(KeyCode.Escape)) ResumeMatch();
                else if (PointerInput.Down && !Hud.PointerOverQuit()) ResumeMatch();
                return;
            }

            if (state == MatchState.Respawning)
            {
                UpdateRespawnScreen();
                return;
            }

            if (state == MatchState.Playing && !cursorCaptured
                && PointerInput.Down)
                CaptureCursor();
            // Touch devices have no click-to-capture step, so they capture as soon as play runs.
            if (state == MatchState.Playing && !cursorCaptured && TouchDevice.IsTouch)
                CaptureCursor();

            if (state == MatchState.Playing && cursorCaptured
                && !Capture.Active && Input.GetKeyDown(KeyCode.Escape))
            {
                PauseMatch();
                // Returning here skips this frame's timers and match logic, since PauseMatch has
                // just set timeScale to 0.
                return;
            }

            // These timers only run in Playing and Ended, because the other states returned above.
            // They use scaled time, so during the 0.35 slow motion after a match they run slower.
            matchTime += Time.deltaTime;
            hitMarkerTime -= Time.deltaTime;
            if (hitTextTime > 0f)
            {
                hitTextTime -= Time.deltaTime;
                if (hitTextTime <= 0f) hitKind = HitKind.None;
            }
            // Walks backwards so RemoveAt does not skip the next entry. FeedEntry is a struct, so
            // the changed copy must be written back.
            for (int i = killFeed.Count - 1; i >= 0; i--)
            {
                FeedEntry e = killFeed[i];
                e.time -= Time.deltaTime;
                if (e.time <= 0f) killFeed.RemoveAt(i);
                else killFeed[i] = e;
            }

            if (state == MatchState.Playing)
            {
                // Destroyed aircraft compare equal to null under Unity's object equality, so this
                // drops them from the roster.
                _all.RemoveAll(a => a == null);

                // _deathView is set to 2.2 s when the player dies. If the player never spawned it
                // is already 0, and the respawn screen opens on the next frame.
                if (player == null || !player.alive)
                {
                    _deathView -= Time.deltaTime;
                    if (_deathView <= 0f) BeginRespawn();
                }

                MaintainBots();
                TickAbandon();

                // If both sides run out in the same frame, the enemy check wins and the result is
                // VICTORY.
                if (tickets[0] <= 0 || tickets[1] <= 0)
                {
                    state = MatchState.Ended;
                    endMessage = tickets[1] <= 0 ? "VICTORY" : "DEFEAT";
                    Time.timeScale = 0.35f;
                    ReleaseCursor();
                }
            }
            else if (state == MatchState.Ended)
            {
                ReleaseCursor();
                if (Input.GetKeyDown(KeyCode.R))
                {
                    // timeScale survives a scene load, so the 0.35 slow motion must be undone
                    // before reloading.
                    Time.timeScale = 1f;
                    UnityEngine.SceneManagement.SceneManager.LoadScene(0);
                }
            }
        }

        public void CaptureCursor()
        {
            cursorCaptured = true;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            // Uses unscaled time so the lock still expires while timeScale is 0 or slowed.
            _fireLockUntil = Time.unscaledTime + 0.25f;
            _inputLockUntil = Time.unscaledTime + 0.25f;
        }

        public void ReleaseCursor()
        {
            cursorCaptured = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>Suspend the battle and give the mouse back.</summary>
        public void PauseMatch()
        {
            if (state != MatchState.Playing) return;
            state = MatchState.Paused;
            Time.timeScale = 0f;
            ReleaseCursor();
        }

        /// <summary>Resume the battle from a pause.</summary>
        public void ResumeMatch()
        {
            if (state != MatchState.Paused) return;
            state = MatchState.Playing;
            Time.timeScale = 1f;
            CaptureCursor();
        }

        /// <summary>Leave the game. Settings are written to disk first so the player's choices
        /// survive it.</summary>
        public void QuitGame()
        {
            Time.timeScale = 1f;
            GameSettings.Save();
            Silence();
            // Application.Quit only requests shutdown. The watchdog below ends the process if that
            // shutdown stalls.
            Application.Quit();
            HardExit("quit button");
        }

        /// <summary>Stop sound now, so quitting does not leave audio playing while the
        /// process shuts down.</summary>
        static void Silence()
        {
            AudioListener.pause = true;
            AudioListener.volume = 0f;
        }

        /// <summary>Set once the quit watchdog has been started.</summary>
        static bool _hardExitArmed;

        /// <summary>
        /// Quit watchdog: starts a background thread that kills the process if it is still
        /// running a few seconds after a quit was requested. Not armed under capture unless the
        /// quit probe is running.
        /// </summary>
        static void HardExit(string why)
        {
            // Several quit paths (button, window close, OnApplicationQuit) can all reach here, but
            // only the first one starts a thread.
            if (_hardExitArmed) return;
            if (Capture.Any && !Capture.QuitProbe) return;
            _hardExitArmed = true;
            new System.Threading.Thread(() =>
            {
                // Waits 4 s. IsBackground keeps this thread from holding the process open by
                // itself.
                System.Threading.Thread.Sleep(4000);
                try
                {
                    System.Diagnostics.Process me = System.Diagnostics.Process.GetCurrentProcess();
                    Debug.LogWarning("[AirFight] shutdown stalled after " + why + " - killing pid " + me.Id);
                    me.Kill();
                }
                catch { }
            })
            { IsBackground = true }.Start();
        }

        bool OnWantsToQuit()
        {
            GameSettings.Save();
            Silence();
            HardExit("window close");
            // Returning true lets the quit go ahead.
            return true;
        }

        void OnApplicationQuit()
        {
            Silence();
            HardExit("application quit");
        }

        void OnDestroy()
        {
            Application.wantsToQuit -= OnWantsToQuit;
            if (I == this) I = null;
        }

        /// <summary>
        /// Unity releases the cursor when the window loses focus, so re-lock it when focus
        /// comes back during play.
        /// </summary>
        void OnApplicationFocus(bool hasFocus)
        {
            if (Capture.Any || !hasFocus) return;
            // Only re-locks if the cursor was captured when focus was lost, so a released cursor
            // stays free.
            if (state != MatchState.Playing || !cursorCaptured) return;
            CaptureCursor();
        }

        public void SelectPlane(int index)
        {
            if (modernMode)
            {
                // Modern choices are 0 to 2 and WWII choices are 0 or 1. Any other index is
                // ignored and the current pick is kept.
                if (index >= 0 && index <= 2) modernPlane = index;
                return;
            }
            if (index == 0 || index == 1) playerPlane = index;
        }

        /// <summary>Pick the era card on the menu. Modern uses the jet list; WWII uses the
        /// P-40/Bf 109 list again.</summary>
        public void SelectEra(bool modern)
        {
            modernMode = modern;
            // Switching to modern with playerPlane 1 and modernPlane still 0 sets modernPlane to
            // 1. Any other combination keeps modernPlane as it is.
            if (modern && playerPlane != 0)
            {
                if (modernPlane == 0) modernPlane = 1;
            }
        }

        /// <summary>Pick the damage model card on the menu.</summary>
        public void SelectMode(DamageMode mode)
        {
            damageMode = mode;
        }

        /// <summary>Pick where aircraft appear.</summary>
        /// <remarks>
        /// Full Real forces a rolling launch, so the choice is ignored while it is selected.
        /// </remarks>
        public void SelectSpawn(SpawnMode mode)
        {
            // DamageMode.Simulator is the mode titled FULL REAL. The saved spawn preference is
            // left alone while it is active.
            if (damageMode == DamageMode.Simulator) return;
            GameSettings.SetSpawnMode(mode);
        }

        public void StartMatch()
        {
            state = MatchState.Playing;
            Time.timeScale = 1f;
            tickets[0] = 400;
            tickets[1] = 400;
            playerScore = 0;
            playerKills = 0;
            playerDeaths = 0;
            _all.Clear();
            killFeed.Clear();
            // The player is spawned first so the enemy flights can measure their formation shift
            // against the player and allies. The player's own shift at this point is zero, since
            // no enemy exists yet.
            SpawnPlayer();
            for (int i = 0; i < _allyCount; i++) SpawnBot(0, false);
            for (int i = 0; i < _enemyCount; i++) SpawnBot(1, false);
            CaptureCursor();
        }

        GameObject PrefabFor(int team)
        {
            if (modernMode)
            {
                // The enemy flies the next type in the cycle: player 0 gives enemy 1, 1 gives 2,
                // and 2 gives 0. The two teams therefore differ unless a fallback prefab is used.
                int k = team == 0 ? modernPlane : (modernPlane + 1) % 3;
                GameObject m = k == 1 ? miragePrefab : (k == 0 ? mig21Prefab : phantomPrefab);
                // A missing modern prefab falls back to the MiG-21 prefab, then to the P-40
                // prefab.
                if (m == null) m = mig21Prefab != null ? mig21Prefab : p40Prefab;
                return m;
            }

            // Team 0 gets the P-40 when playerPlane is 0 and the Bf 109 when it is 1. Team 1
            // always gets the other one.
            GameObject prefab = (team == 0) == (playerPlane == 0) ? p40Prefab : bf109Prefab;
            return prefab != null ? prefab : bf109Prefab;
        }

        public Aircraft SpawnPlayer()
        {
            int slot = Mathf.Clamp(selectedSpawn, 0, SpawnPoints.Length - 1);

            Airfield field = Airfield.ForTeam(0);
            Aircraft ac;
            if (BattleRules.EffectiveSpawnMode(damageMode) == SpawnMode.Air)
            {
                // The slot point plus the same shift the bots of this field get, so the player
                // stays in formation with them.
                Vector3 airPos = GameManager.AirSpawnPoint(slot, field)
                    + AirFormationShift(field, 0);
                ac = SpawnAircraft(PrefabFor(0), airPos,
                    HeadingToCentre(airPos), 0,
                    DeploySpeedMs, isPlayer: true);
            }
            else
            {
                // A rolling launch faces down the runway axis at zero speed.
                Quaternion pRot = Quaternion.LookRotation(field.Axis, Vector3.up);
                float slotZ = field.SlotZ(slot, SpawnPoints.Length);
                ac = SpawnAircraft(PrefabFor(0), SpawnPoints[slot].pos, pRot, 0,
                    speed: 0f, isPlayer: true, runway: field, slotZ: slotZ);
            }
            player = ac;
            if (chaseCam != null)
            {
                chaseCam.target = ac;
                chaseCam.ApplyBattleMode();
                chaseCam.Snap();
            }
            return ac;
        }

        /// <summary>Player aircraft lost: open the respawn screen.</summary>
        public void BeginRespawn()
        {
            if (state != MatchState.Playing) return;
            state = MatchState.Respawning;
            _deathView = 0f;
            ReleaseCursor();
        }

        void UpdateRespawnScreen()
        {
            // At most nine slots get number keys, since KeyCode.Alpha1 + i only reaches Alpha9.
            for (int i = 0; i < SpawnPoints.Length && i < 9; i++)
                if (Input.GetKeyDown(KeyCode.Alpha1 + i)) selectedSpawn = i;
            if (Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.RightArrow))
                SetBelt(GameSettings.NextBelt(1));
            if (Input.GetKeyDown(KeyCode.LeftArrow))
                SetBelt(GameSettings.NextBelt(-1));
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)
                || Input.GetKeyDown(KeyCode.Space))
                ConfirmRespawn();
        }

        /// <summary>Set and remember the gun loading from the menu or respawn screen.</summary>
        public void SetBelt(BeltType b)
        {
            GameSettings.belt = b;
            GameSettings.Save();
        }

        public void ConfirmRespawn()
        {
            if (state != MatchState.Respawning) return;
            state = MatchState.Playing;
            Time.timeScale = 1f;
            SpawnPlayer();
            CaptureCursor();
        }

        /// <summary>A heading that points back from pos toward the middle of the map, used to
        /// launch reinforcements so they are flying *toward* the fight rather than having to
        /// be vectored back in by their own AI.</summary>
        public static Quaternion HeadingToCentre(Vector3 pos)
        {
            // The centre is the world origin, measured on the horizontal plane only. Within 1 m of
            // the vertical axis the direction is undefined, so forward is used instead.
            Vector3 toCentre = new Vector3(-pos.x, 0f, -pos.z);
            if (toCentre.sqrMagnitude < 1f) toCentre = Vector3.forward;
            return Quaternion.LookRotation(toCentre.normalized, Vector3.up);
        }

        bool TrySpawnPoint(bool blindOnly, out Vector3 pos)
        {
            Vector3 center = player != null ? player.transform.position : Vector3.zero;
            Vector3 dir = player != null ? player.transform.forward : Vector3.forward;

            for (int attempt = 0; attempt < 16; attempt++)
            {
                float ang = Random.Range(0f, Mathf.PI * 2f);
                Vector3 o = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                Vector3 p = center + o * Random.Range(2600f, 3600f);
                p.x = Mathf.Clamp(p.x, -7000f, 7000f);
                p.z = Mathf.Clamp(p.z, -7000f, 7000f);
                p.y = Mathf.Clamp(center.y + Random.Range(-150f, 400f), 900f, 3200f);

                Vector3 to = p - center;
                float dist = to.magnitude;
                if (dist < 2400f) continue;
                if (blindOnly && Vector3.Dot(to / dist, dir) > -0.3f) continue;

                pos = p;
                return true;
            }

            pos = Vector3.zero;
            return false;
        }

        void SpawnBot(int team, bool blindOnly)
        {
            Airfield field = Airfield.ForTeam(team);
            int slot = Random.Range(0, SpawnPoints.Length);
            // An ally never takes the player's chosen slot. The next slot is used, wrapping from
            // the last slot to slot 0. Enemies use the other airfield, so they are not checked.
            if (team == 0 && slot == selectedSpawn) slot = (slot + 1) % SpawnPoints.Length;
            float slotZ = field.SlotZ(slot, SpawnPoints.Length);

            if (BattleRules.EffectiveSpawnMode(damageMode) == SpawnMode.Air)
            {
                // The altitude jitter gives 1650 to 2350 m above the field.
                Vector3 sky = field.FromLocal(0f, AirSpawnHeight + Random.Range(-350f, 350f), slotZ);
                // Every bot of a field uses the shift measured at the middle slot, so the flight
                // moves as a group.
                sky += AirFormationShift(field, team);
                Quaternion heading = HeadingToCentre(sky);
                if (blindOnly && player != null)
                    Debug.Log("[AirFight] reinforcement " + (team == 0 ? "ally" : "enemy") + " "
                        + string.Format("airborne over {0} slot {1}, {2:0} m from the player",
                            field.name, slot + 1, (sky - player.transform.position).magnitude));
                SpawnAircraft(PrefabFor(team), sky, heading, team,
                    speed: DeploySpeedMs * Random.Range(1f, 1.12f), isPlayer: false, skipClamp: true);
                return;
            }

            Vector3 runwayPoint = field.FromLocal(0f, 2f, slotZ);
            Quaternion runwayRot = Quaternion.LookRotation(field.Axis, Vector3.up);
            if (blindOnly && player != null)
                Debug.Log("[AirFight] reinforcement " + (team == 0 ? "ally" : "enemy") + " "
                    + string.Format("rolling on {0} slot {1}, {2:0} m from the player",
                        field.name, slot + 1, (runwayPoint - player.transform.position).magnitude));
            SpawnAircraft(PrefabFor(team), runwayPoint, runwayRot, team,
                speed: 0f, isPlayer: false, runway: field, slotZ: slotZ);
        }

        /// <summary>If the nearest live enemy is more than 5 km from the chosen point, move the
        /// point to 3.2 km from that enemy along the same bearing (height kept within the
        /// arena band), so fights form without a long transit.</summary>
        Vector3 ClampSpawnNearEnemy(Vector3 pos, int team)
        {
            Aircraft nearest = null;
            float best = float.MaxValue;
            foreach (Aircraft other in _all)
            {
                if (other == null || !other.alive || other.team == team) continue;
                float d = Vector3.Distance(other.transform.position, pos);
                if (d < best) { best = d; nearest = other; }
            }
            // Example: the nearest enemy is 8 km away, so the point moves to 3.2 km from it on the
            // same bearing. At 5 km or less the point is unchanged.
            if (nearest == null || best <= 5000f) return pos;
            Vector3 away = (pos - nearest.transform.position);
            // If the point sits on the enemy, the bearing is undefined, so a random one is used.
            if (away.sqrMagnitude < 1f) away = Random.onUnitSphere;
            pos = nearest.transform.position + away.normalized * 3200f;
            // The height is clamped after the move, so the final distance can differ from 3200 m.
            pos.y = Mathf.Clamp(pos.y, 900f, 3200f);
            return pos;
        }

        /// <summary>Debug-only hook so playtests can stage arbitrary, reproducible encounters
        /// rather than waiting for the RNG to happen to produce one.
        /// <remarks>
        /// Exempt from <see cref="ClampSpawnNearEnemy"/> on purpose, so the aircraft appears
        /// exactly where it was asked for.
        /// </remarks>
        /// </summary>
        public Aircraft SpawnForProbe(int team, Vector3 pos, Quaternion rot, float speed)
        {
            return SpawnAircraft(PrefabFor(team), pos, rot, team, speed, false, skipClamp: true);
        }

        /// <summary>The display name for a spawn prefab, matched by identity against the
        /// prefab fields this manager holds. An unknown prefab falls back to the P-40 name.</summary>
        public string ModelNameFor(GameObject prefab)
        {
            if (prefab == null) return "Aircraft";
            if (prefab == mig21Prefab)    return "MiG-21PF FISHBED";
            if (prefab == miragePrefab)   return "MIRAGE IIIE";
            if (prefab == phantomPrefab)  return "F-4M PHANTOM";
            if (prefab == bf109Prefab)    return "Bf 109 E-4";
            return "P-40 WARHAWK";
        }

        Aircraft SpawnAircraft(GameObject prefab, Vector3 pos, Quaternion rot,
            int team, float speed, bool isPlayer, Airfield runway = null, float slotZ = 0f,
            bool skipClamp = false)
        {
            // A null prefab yields null. SpawnPlayer then leaves player null, and the death view
            // leads to the respawn screen.
            if (prefab == null) return null;
            // A rolling launch names its own pad and must start from there, so only airborne
            // spawns are moved relative to the enemy.
            if (runway == null && !skipClamp) pos = ClampSpawnNearEnemy(pos, team);
            GameObject go = Object.Instantiate(prefab, pos, rot);
            // The number runs from 100 to 998 and can repeat, so names are not unique.
            go.name = (team == 0 ? "Ally_" : "Enemy_") + Random.Range(100, 999);

            // The prefab must carry an Aircraft component.
            Aircraft ac = go.GetComponent<Aircraft>();
            ac.team = team;
            ac.isPlayer = isPlayer;
            ac.modelName = ModelNameFor(prefab);
            if (ac.core.isJet)
            {
                // A jet carries its ModernSpecs loadout; the rack counts its stations on its first Start.
                var kit = ModernSpecs.For(ac.modelName).loadout;
                go.AddComponent<MissileSystem>().Configure(ac, MissileCatalog.For(ac.modelName));
                go.AddComponent<MissileRack>();
                var cm = go.AddComponent<Countermeasures>();
                cm.flares = kit.flares; cm.chaff = kit.chaff;
                if (kit.gunPod) go.AddComponent<GunPod>();
            }

            IPilot pilot;
            if (isPlayer)
            {
                var pp = go.AddComponent<PlayerPilot>();
                GameSettings.Apply(pp);
                // On the runway the throttle starts closed; an airborne spawn starts at 0.8.
                pp.SetInitialThrottle(runway != null ? 0f : 0.8f);
                pilot = pp;
                if (ac.guns != null) ac.guns.belt = GameSettings.belt;
            }
            else
            {
                var ai = go.AddComponent<AIPilot>();
                ai.skill = Random.Range(0.35f, 0.85f);
                pilot = ai;
            }
            ac.pilot = pilot;

            if (isPlayer) CockpitRig.Attach(ac, ac.modelName);

            if (runway != null) ac.LaunchFromRunway(runway, slotZ);
            else ac.Launch(rot, speed);
            // The suffix runs from 10 to 98, so callsigns can repeat.
            ac.callsign = callsigns[Random.Range(0, callsigns.Length)] + "-" + Random.Range(10, 99);
            _all.Add(ac);
            return ac;
        }

        void MaintainBots()
        {
            // At most one aircraft is added every 1.5 s. Enemies are topped up before allies.
            _botTimer -= Time.deltaTime;
            if (_botTimer > 0f) return;
            _botTimer = 1.5f;

            int allies = 0, foes = 0;
            foreach (Aircraft a in _all)
            {
                if (a == null || !a.alive) continue;
                if (a.team == 0) allies++; else foes++;
            }

            if (foes < _enemyCount) SpawnBot(1, true);
            else if (allies - (player != null && player.alive ? 1 : 0) < _allyCount) SpawnBot(0, true);
        }

        /// <summary>
        /// Nearest live aircraft of another team, or null. self must not be null.
        /// </summary>
        public Aircraft FindTarget(Aircraft self)
        {
            Aircraft best = null;
            float bestDist = float.MaxValue;
            foreach (Aircraft a in _all)
            {
                if (a == null || !a.alive || a.team == self.team) continue;
                float d = Vector3.Distance(a.transform.position, self.transform.position);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = a;
                }
            }
            return best;
        }

        /// <summary>Called every frame with whether the input that counts as a bail-out is
        /// currently held. Split from TickAbandon(), which samples the real keyboard state, so
        /// the hold logic can be driven without actual key input.</summary>
        public void TickAbandon(bool held, float dt)
        {
            // Any failed condition clears the hold, so the count restarts from zero.
            if (player == null || !player.alive || state != MatchState.Playing) { abandonHold = 0f; return; }
            if (!held) { abandonHold = 0f; return; }
            abandonHold += dt;
            if (abandonHold >= AbandonHoldTime) AbandonPlayer();
        }

        void TickAbandon()
        {
            // Only counts while the cursor is captured, so J pressed on a menu or pause screen
            // does nothing.
            TickAbandon(Input.GetKey(KeyCode.J) && cursorCaptured, Time.deltaTime);
        }

        /// <summary>Nearest live aircraft on any other team - the one a bail-out is credited
        /// to. Null if there is none.</summary>
        public Aircraft NearestOpponent(Aircraft self)
        {
            if (self == null) return null;
            Aircraft best = null;
            float bestDist = float.MaxValue;
            foreach (Aircraft a in _all)
            {
                if (a == null || a == self || !a.alive || a.team == self.team) continue;
                float d = Vector3.Distance(a.transform.position, self.transform.position);
                if (d < bestDist) { bestDist = d; best = a; }
            }
            return best;
        }

        /// <summary>Bail out: the player's aircraft is destroyed (on the ground) or removed (in
        /// the air), credited to the nearest opponent. A small score penalty and a kill-feed
        /// line say what giving up the fight cost.</summary>
        public void AbandonPlayer()
        {
            if (player == null || !player.alive) return;
            abandonHold = 0f;
            abandonCount++;

            Aircraft antagonist = NearestOpponent(player);
            int before = playerScore;
            // The score is floored at zero. For example, a score of 30 loses only 30, and 30 is
            // recorded as the penalty.
            playerScore = Mathf.Max(0, playerScore - AbandonScorePenalty);
            lastAbandonPenalty = before - playerScore;

            player.killCause = L.BailCause(antagonist != null ? antagonist.callsign : null);
            // Exactly one kill-feed line for a bail-out - the one below, which carries the
            // score penalty.
            player.suppressKillFeed = true;
            if (player.grounded)
                player.Kill(antagonist != null ? antagonist.team : -1, true);
            else
                player.GhostOut(antagonist != null ? antagonist.team : -1);

            AddKillFeed(L.BailedOutFeed(lastAbandonPenalty));
            Debug.Log("[AirFight] player bailed out at " + player.transform.position
                + ", credited to " + (antagonist != null ? antagonist.callsign : "nobody")
                + ", score " + before + " -> " + playerScore);
        }

        public void OnAircraftKilled(Aircraft victim, int killerTeam)
        {
            // Teams outside 0 and 1 leave the tickets untouched.
            if (tickets.Length > 0 && victim.team >= 0 && victim.team < 2)
                tickets[victim.team] = Mathf.Max(0, tickets[victim.team] - 20);

            string killer = KillerName(victim, killerTeam);

            // A bail-out already pushed its own kill-feed line (AbandonPlayer).
            if (!victim.suppressKillFeed)
                AddKillFeed(L.FeedLine(killer, victim.callsign));

            if (victim == player)
            {
                playerDeaths++;
                _deathView = DeathViewTime;
                return;
            }

            // A kill is the player's only when the player's team gets the credit and the player
            // was the recent attacker. Each kill is worth 100 points.
            if (killerTeam == playerTeam)
            {
                // Only aircraft struck recently by the player count as their kill.
                if (victim.FreshAttacker && victim.lastAttacker == player) { playerKills++; playerScore += 100; }
            }
        }

        string KillerName(Aircraft victim, int killerTeam)
        {
            bool fresh = victim.FreshAttacker;
            Aircraft a = fresh ? victim.lastAttacker : null;
            // The recent attacker's team is preferred, then the recorded attacker team, and only
            // then the team passed in.
            int team = a != null ? a.team : (fresh ? victim.lastAttackerTeam : killerTeam);
            if (a != null && a == player) return L.Me;
            if (a != null) return a.callsign;
            // Any team other than 0 or 1, including -1, is reported as Terrain.
            return team == 0 ? L.T("Allies") : team == 1 ? L.T("Axis") : L.T("Terrain");
        }

        public void AddKillFeed(string s)
        {
            // Newest entry first, each lasting 7 s. A seventh entry pushes out the oldest.
            killFeed.Insert(0, new FeedEntry { text = s, time = 7f });
            if (killFeed.Count > 6) killFeed.RemoveAt(killFeed.Count - 1);
        }
    }
}
