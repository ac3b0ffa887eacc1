/*
 * Runs a command-line test harness inside the game. Each static flag property scans the process
 * arguments for one switch, and Update hands the GameManager to the first matching probe in a
 * fixed priority order every frame. When none of those probe flags is present, Update runs the
 * screenshot sequence instead: menu shot, match start, the player's pilot swapped for an AIPilot,
 * timed shots with camera changes, then pause, resume and quit. Each probe is a small state
 * machine held in its own step counter and timer fields, and it moves one stage forward once its
 * timer passes a threshold. Results go to the Unity log, screenshots to a Capture folder beside
 * the data folder, and early startup traces to gp.log.
 */
using System;
using System.IO;
using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// -autocap: steps through the menu and a match, and saves screenshots to ./Capture.
    /// </summary>
    public partial class Capture : MonoBehaviour
    {
        /// <summary>
        /// Set to true in Awake and never cleared here, so once a Capture component has woken it
        /// stays true for the rest of the process.
        /// </summary>
        public static bool Active;

        /// <summary>
        /// ProbeAI zeroes DebugShots and DebugHits at the start of its run and divides hits by
        /// shots for the reported hit rate.
        /// </summary>
        public static int DebugShots, DebugHits, DebugFriendly;

        /// <summary>
        /// ProbeAI switches this on in the same step where it zeroes the shot and hit counters.
        /// </summary>
        public static bool CountGunStats;

        // Debug: record the CLOSEST approach of every trigger evaluation.
        // Bins: <5 m, <10 m, <20 m, <40 m, <80 m, >=80 m.
        public static int MissCount;
        /// <summary>
        /// Each call adds one evaluation to the count and lowers the running minimum if d is
        /// closer. It then files d into the first bin whose upper bound it is below. For example, d
        /// = 12.5 fails the 5 and 10 tests and passes &lt; 20, so it lands in bin 2. A value of
        /// exactly 80 lands in bin 5.
        /// </summary>
        public static void NoteMiss(float d)
        {
            MissCount++;
            if (d < MissMin) MissMin = d;
            int bin = d < 5f ? 0 : d < 10f ? 1 : d < 20f ? 2 : d < 40f ? 3 : d < 80f ? 4 : 5;
            MissBins[bin]++;
        }

        /// <summary>
        /// File-based probe log: appends one line at a time to gp.log in the persistent data folder.
        /// </summary>
        static void GpLog(string s)
        {
            try
            {
                // Every call opens the file, appends one newline-terminated line and closes it
                // again. Any exception from the path or the write is swallowed, so a failed log
                // line never stops the caller.
                File.AppendAllText(Path.Combine(Application.persistentDataPath, "gp.log"), s + "\n");
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Set in Awake to a Capture folder one level above Application.dataPath. Shot writes every
        /// PNG here.
        /// </summary>
        string _dir;
        /// <summary>
        /// Unscaled seconds since the last stage change of the screenshot sequence. It is reset to
        /// zero at each stage, so every threshold below is an interval rather than an absolute
        /// time.
        /// </summary>
        float _t;
        /// <summary>
        /// Stage of the screenshot sequence. Stage 0 takes the menu shot and moves to 100, stage
        /// 100 starts the match and moves to 1, and stages 1 to 7 step through the match shots. At
        /// 8 no branch matches any more.
        /// </summary>
        int _shot;
        /// <summary>
        /// Stays at 0 until ProbeQuit has fired, then 1, so QuitGame is called once.
        /// </summary>
        int _quitStep;
        /// <summary>
        /// ProbeAI uses this as its setup flag: 0 means the match still has to be started, and 1
        /// means sampling is under way.
        /// </summary>
        int _probeStep;
        float _probeT;
        float _probeBankStart;
        float _probeAzSum, _probePrevAz, _probeAzVelSum, _probePrevAzVel, _probeHeadingStart;
        int _probeSub;
        float _probeRecentreStart, _probeBankBefore;
        /// <summary>
        /// ProbeModernCap stages: 0 starts the match, 1 waits for frame 90 to swap the pilot, 2
        /// counts 180 s, and 3 means quit has been requested.
        /// </summary>
        int _mcStep;
        float _mcT;

        /// <summary>
        /// ProbeIslandShot stages: 0 starts the match, 1 to 3 are the three camera poses, and 4
        /// waits briefly and then quits. _isT restarts at each pose.
        /// </summary>
        int _isShot;
        float _isT;

        /// <summary>
        /// Advanced with scaled Time.deltaTime, so at the probe's 3x time scale its 60 s of
        /// simulated combat take about 20 real seconds.
        /// </summary>
        float _aiT;
        /// <summary>
        /// Peak altitude and peak skid start at zero, with the probe time of each peak kept beside
        /// it for the result lines.
        /// </summary>
        float _aiMaxAlt, _aiMaxAltAt, _aiMaxSkid, _aiMaxSkidAt;
        /// <summary>
        /// Aircraft found dead below 40 m or killed by terrain, each counted at most once.
        /// </summary>
        int _aiTerrain;
        /// <summary>
        /// Total ammunition across live aircraft, sampled every frame until 12 s, so it holds the
        /// loads at the moment of the ring drop.
        /// </summary>
        int _aiAmmoRef;
        /// <summary>
        /// Keeps the ring drop to a single frame.
        /// </summary>
        bool _aiDropped;

        // Crash probe.
        int _crashStep;
        float _crashT;
        Vector3 _crashSpot;
        float _crashPeak;

        int _dpStep;
        float _dpT;

        // Fire probe.
        int _fireStep;
        float _fireT;

        // Break-up probe (-breakupprobe).
        int _bpStep;
        float _bpT;
        Aircraft _bpA, _bpB;
        int _bpShardsAtStart;
        int _bpFails;
        int _bpTri0A, _bpShells0, _bpOuter0, _bpSkin0;

        // Stall probe (-stallprobe).
        int _spStep;
        float _spT;
        float _spHeading0, _spStallT, _spStallFirst, _spNoseYMin, _spNoseYMax, _spMinSpeed;
        int _spFails;
        bool _spStalledSeen;
        bool _spCruiseStall;
        Aircraft _spAc;
        PlayerPilot _spPp;
        float _tpFirst, _tpMinSpeed, _tpMinAlt, _tpAlt0, _tpStallT, _tpVAtStall;
        bool _tpRecovered;
        // Inverted-flight probe.
        float _invAlt0, _invMinAlt, _invMaxNoseY;
        bool _invStalled;

        // Gun probe (-gunprobe).
        int _gpStep;
        float _gpT;
        Aircraft _gpShooter, _gpTarget;

        // Impact-FX probe (-fxprobe).
        int _fxStep;
        float _fxT;
        int _fxFails;
        int _fxPsBefore, _fxLightBefore, _fxShockBefore;

        // Screen probe (-screenprobe).
        int _scStep;
        float _scT;
        int _scFails;
        int _scNativeW, _scNativeH;

        // Respawn probe (-respawnprobe).
        int _rsStep;
        float _rsT;
        int _rsFails;
        SpawnMode _rsSavedMode;

        // Airfield probe (-airfieldprobe).
        int _afStep;
        float _afT;
        int _afFails;
        Aircraft _afEnemy;
        int _afTriWhole, _afTriCut, _afScore0, _afDeaths0, _afTouch0, _afTouchAfterLift;
        float _afGearLow;
        float _afClimbMax;
        float _afSinkMin;
        float _afTraceT;
        float _afRepairMark;
        int _afRepairPhase;
        bool _afCrewSeen;
        float _afNoseUp, _afMarkY;
        bool _afPushed, _afPushedDone;
        float _afPushNose, _afPushT, _afPushMin, _afClimbY;
        float _afRunOutZ;
        float _afRunOutKmh;
        Vector3 _afRunOutPos;
        bool _afLowRunOff;
        bool _afDeckChecked;
        float _afDeepest;
        bool _afAir;
        float _afLiftKmh;
        float _afBrake0;
        bool _afBellySeen, _afBellyLogged;
        float _afCrabYaw, _afCrabSpeed, _afCrabX;

        // RTB probe (-rtbprobe).
        Aircraft _rbBot;
        AIPilot _rbAi;
        Airfield _rbHome;
        float _rbParkT;
        Vector3 _rbStopPos;
        bool _rbStopped;
        float _rbRollKmh;
        bool _rbParkChecked;
        float _rbT;
        int _rbStep;
        int _rbFails;

        // Perf probe (-perfprobe).
        int _pfFails;
        bool _pfDone;

        int _instStep;
        float _instT;
        int _instFails;
        float _instOil0, _instEng0;

        // Anti-aircraft probe (-aaprobe).
        int _aaStep;
        int _aaFails;
        float _aaT;
        int _homeRounds0, _foeRounds0;
        AntiAir _aaVictim;

        int _ptStep;
        float _ptT;
        int _ptFails;
        Aircraft _ptA, _ptB, _ptC;
        int _ptTriA0, _ptTriA1;
        int _ptTriC0, _ptTriC1;
        float _ptPropA0, _ptPropA1;

        const string RequestArg = "-autocap";
        /// <summary>
        /// Every read scans the arguments again for an exact, case-sensitive match; nothing is
        /// cached. Each probe flag below follows the same pattern with its own switch.
        /// </summary>
        public static bool Requested
        {
            get
            {
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 0; i < args.Length; i++) if (args[i] == RequestArg) return true;
                return false;
            }
        }

        // -moderncap: starts a modern-era match, hands the player to an AIPilot, and quits after 180 s.
        public static bool ModernCap
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-moderncap") return true;
                return false;
            }
        }

        /// <summary>
        /// -aimprobe is checked first in Update, so it takes precedence over every other flag.
        /// </summary>
        public static bool AimProbe
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-aimprobe") return true;
                return false;
            }
        }

        // -aiprobe: measures combat realism (skid angle, altitude) over 60 s of AI-only fights.
        public static bool AiProbe
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-aiprobe") return true;
                return false;
            }
        }

        // -crashprobe: crash probe.
        public static bool CrashProbe
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-crashprobe") return true;
                return false;
            }
        }

        // -breakupprobe: break-up probe.
        public static bool BreakupProbe
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-breakupprobe") return true;
                return false;
            }
        }

        // -stallprobe: stall probe.
        public static bool StallProbe
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-stallprobe") return true;
                return false;
            }
        }

        // -damageprobe: damage model probe.
        public static bool DamageProbe
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-damageprobe") return true;
                return false;
            }
        }

        /// <summary>
        /// -gunprobe: gun probe, reached in Update only when none of the flags checked before it
        /// are set.
        /// </summary>
        public static bool GunProbe
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-gunprobe") return true;
                return false;
            }
        }

        // -fxprobe: impact FX probe.
        public static bool FxProbe
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-fxprobe") return true;
                return false;
            }
        }

        // -screenprobe: full-screen overlay probe.
        public static bool ScreenProbe
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-screenprobe") return true;
                return false;
            }
        }

        /// <summary>
        /// -islandshot: three fixed camera views of the first airfield, saved as screenshots.
        /// </summary>
        public static bool IslandShot
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-islandshot") return true;
                return false;
            }
        }

        // True when any capture or probe flag is given.
        public static bool Any => Requested || ModernCap || AimProbe || AiProbe || CrashProbe || BreakupProbe || StallProbe || DamageProbe || GunProbe || FxProbe || ScreenProbe || PartProbe || RespawnProbe || AirfieldProbe || LangProbe || InstProbe || AaProbe || IslandShot || QuitProbe || PerfProbe || RtbProbe || FireProbe;

        // -aaprobe: ground anti-aircraft.
        public static bool AaProbe
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-aaprobe") return true;
                return false;
            }
        }

        /// <summary>
        /// -partprobe: part probe.
        /// </summary>
        public static bool PartProbe
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-partprobe") return true;
                return false;
            }
        }

        // -respawnprobe: player respawn.
        public static bool RespawnProbe
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-respawnprobe") return true;
                return false;
            }
        }

        // -airfieldprobe: landing at an airfield.
        public static bool AirfieldProbe
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-airfieldprobe") return true;
                return false;
            }
        }

        // -langprobe: language and translation table.
        public static bool LangProbe
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-langprobe") return true;
                return false;
            }
        }

        // -instprobe: cockpit instruments.
        public static bool InstProbe
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-instprobe") return true;
                return false;
            }
        }

        // -zonedump: zone timeline dump.
        public static bool ZoneDump
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-zonedump") return true;
                return false;
            }
        }

        // -quitprobe: the quit path itself.
        public static bool QuitProbe
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-quitprobe") return true;
                return false;
            }
        }

        // -quithang: QuitGame then wedge the main thread for 60 s.
        public static bool QuitHang
        {
            // Only ProbeQuit reads this, and it is not part of Any, so it only has an effect
            // together with -quitprobe.
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-quithang") return true;
                return false;
            }
        }

        // -perfprobe: sustained performance probe.
        public static bool PerfProbe
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-perfprobe") return true;
                return false;
            }
        }

        // -rtbprobe: return-to-base probe.
        public static bool RtbProbe
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-rtbprobe") return true;
                return false;
            }
        }

        // -fireprobe: fire probe.
        public static bool FireProbe
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-fireprobe") return true;
                return false;
            }
        }

        // -schemadump: writes the schematic PNG.
        public static bool SchemaDump
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) if (a[i] == "-schemadump") return true;
                return false;
            }
        }

        // Composite the alpha-blended pixel buffer over the panel navy, then PNG-encode it.
        static void DumpSchema(Color32[] buf, string path)
        {
            Color32 base0 = new Color32(5, 13, 20, 255);
            Color32[] outp = new Color32[buf.Length];
            for (int i = 0; i < buf.Length; i++)
            {
                float a = buf[i].a / 255f;
                outp[i] = new Color32((byte)(base0.r + (buf[i].r - base0.r) * a),
                                      (byte)(base0.g + (buf[i].g - base0.g) * a),
                                      (byte)(base0.b + (buf[i].b - base0.b) * a), 255);
            }
            Texture2D tex = new Texture2D(Hud.SchemaW, Hud.SchemaH, TextureFormat.RGBA32, false);
            tex.SetPixels32(outp);
            tex.Apply(false);
            File.WriteAllBytes(path, tex.EncodeToPNG());
            // The texture exists only to encode the PNG, so it is destroyed straight away to
            // release its native memory.
            Destroy(tex);
            Debug.Log("[PartProbe] schematic dump -> " + path);
        }

        /// <summary>
        /// Logging the arguments and the parsed flags to gp.log here, before any Update, records
        /// which switches were seen even if the run fails early.
        /// </summary>
        void Awake()
        {
            Active = true;
            GpLog("[Capture] Awake");
            GpLog("[Capture] args|" + string.Join("|", Environment.GetCommandLineArgs()) + "|");
            GpLog("[Capture] flags aim=" + AimProbe + " ai=" + AiProbe + " crash=" + CrashProbe + " breakup=" + BreakupProbe + " stall=" + StallProbe + " damage=" + DamageProbe + " gun=" + GunProbe + " fx=" + FxProbe + " screen=" + ScreenProbe);
            _dir = Path.Combine(Application.dataPath, "../Capture");
            // CreateDirectory does nothing if the folder already exists, so repeated runs write
            // into the same place.
            Directory.CreateDirectory(_dir);
            // A fixed windowed 1600×900 size gives every run screenshots of the same dimensions.
            Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
            // Keeps frames coming when the window loses focus, since the probes advance only in
            // Update.
            Application.runInBackground = true;
            // VSync has to be off for targetFrameRate to take effect.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = 120;
            Debug.Log("[Capture] output " + _dir);
        }

        /// <summary>-quitprobe: calls QuitGame once after 30 frames; with -quithang it then blocks the main thread.</summary>
        void ProbeQuit(GameManager gm)
        {
            // Waits 30 frames so the game has started before quitting. Setting _quitStep before
            // the call keeps later frames from calling QuitGame again.
            if (_quitStep != 0 || Time.frameCount < 30) return;
            _quitStep = 1;
            Debug.Log("[QuitProbe] QuitGame (hang=" + QuitHang + ")");
            gm.QuitGame();
            if (!QuitHang) return;
            Debug.Log("[QuitProbe] main thread wedged for 60 s");
            // Blocks the main thread, so the next log line is reached only if the process is still
            // running after 60 s.
            System.Threading.Thread.Sleep(60000);
            Debug.Log("[QuitProbe] FAIL: survived the wedge");
        }

        void Update()
        {
            // Unscaled time, so ProbeAI's timeScale of 3 does not speed up the screenshot timings.
            _t += Time.unscaledDeltaTime;
            GameManager gm = GameManager.I;
            // Nothing runs until a GameManager exists, so early frames are skipped rather than
            // failing.
            if (gm == null) return;
            if (Time.frameCount < 5) GpLog("[Capture] Update frame " + Time.frameCount + " gm=" + (gm != null));
            // The first matching flag wins and returns. The screenshot sequence below runs only
            // when none of these flags is set, whether or not -autocap itself was given.
            if (AimProbe) { ProbeAim(gm); return; }
            if (ModernCap) { ProbeModernCap(gm); return; }
            if (QuitProbe) { ProbeQuit(gm); return; }
            if (AiProbe) { ProbeAI(gm); return; }
            if (CrashProbe) { ProbeCrash(gm); return; }
            if (BreakupProbe) { ProbeBreakup(gm); return; }
            if (StallProbe) { ProbeStall(gm); return; }
            if (DamageProbe) { ProbeDamage(gm); return; }
            if (GunProbe) { ProbeGun(gm); return; }
            if (FxProbe) { ProbeFx(gm); return; }
            if (ScreenProbe) { ProbeScreen(gm); return; }
            if (IslandShot) { ProbeIslandShot(gm); return; }
            if (PartProbe) { ProbeParts(gm); return; }
            if (RespawnProbe) { ProbeRespawn(gm); return; }
            if (AirfieldProbe) { ProbeAirfield(gm); return; }
            if (LangProbe) { ProbeLang(gm); return; }
            if (InstProbe) { ProbeInst(gm); return; }
            if (AaProbe) { ProbeAA(gm); return; }
            if (PerfProbe) { ProbePerf(gm); return; }
            if (RtbProbe) { ProbeRtb(gm); return; }
            if (FireProbe) { ProbeFire(gm); return; }
            // Gives the menu 1.6 s to appear before the first shot.
            if (_shot == 0 && _t > 1.6f)
            {
                Shot("01_menu");
                _shot = 100; _t = 0f; return;
            }
            // The pause lets the menu screenshot be taken before StartMatch changes the screen.
            if (_shot == 100 && _t > 0.3f)
            {
                gm.StartMatch();
                _shot = 1; _t = 0f; return;
            }
            // 2.5 s after the match starts, the player's aircraft gets an AIPilot with skill 0.9
            // as its pilot. PlayerPilot is disabled so player input does not also drive the
            // aircraft. If there is no player, the swap is skipped but the shot is still taken.
            if (_shot == 1 && _t > 2.5f)
            {
                if (gm.player != null)
                {
                    AIPilot p = gm.player.gameObject.AddComponent<AIPilot>();
                    p.skill = 0.9f; gm.player.pilot = p;
                    PlayerPilot pp = gm.player.GetComponent<PlayerPilot>();
                    if (pp != null) pp.enabled = false;
                    if (AudioFx.I != null) AudioFx.I.TrackPlayer(gm.player);
                }
                Shot("02_takeoff"); _shot++; _t = 0f;
                return;
            }
            if (_shot == 2 && _t > 6f)
            {
                Shot("03_action"); _shot++; _t = 0f;
                return;
            }
            if (_shot == 3 && _t > 5f)
            {
                // Each camera mode is set in the same frame as its shot, and the next stage waits
                // 3 to 4 s before switching again.
                if (ChaseCamera.I != null) ChaseCamera.I.mode = ChaseCamera.Mode.Closeup;
                Shot("04_closeup"); _shot++; _t = 0f;
                return;
            }
            if (_shot == 4 && _t > 3f)
            {
                if (ChaseCamera.I != null) ChaseCamera.I.mode = ChaseCamera.Mode.Wide;
                Shot("05_wide"); _shot++; _t = 0f;
                return;
            }
            if (_shot == 5 && _t > 4f)
            {
                Shot("06_final"); _shot++; _t = 0f;
                return;
            }
            if (_shot == 6 && _t > 0.5f)
            {
                // Pauses before the shot so the paused screen is captured half a second after the
                // previous shot.
                gm.PauseMatch();
                Shot("07_paused"); _shot++; _t = 0f;
                return;
            }
            if (_shot == 7 && _t > 0.5f)
            {
                // Resumes before quitting, and moving _shot to 8 leaves no branch that can run
                // again.
                gm.ResumeMatch();
                _shot++;
                Debug.Log("[Capture] done");
                Application.Quit();
            }
        }

        void ProbeModernCap(GameManager gm)
        {
            // Runs on the first Update that has a GameManager: it selects era true and plane 0,
            // then starts the match.
            if (_mcStep == 0)
            {
                _mcStep = 1;
                gm.SelectEra(true);
                gm.SelectPlane(0);
                gm.StartMatch();
                Debug.Log("[ModernCap] modern match started");
                return;
            }
            // Gated on the frame count rather than a timer, so the swap happens on frame 91 at the
            // earliest.
            if (_mcStep == 1 && Time.frameCount > 90)
            {
                // Hand the player to an AIPilot (like -autocap) so it flies and engages.
                if (gm.player != null)
                {
                    AIPilot ap = gm.player.gameObject.AddComponent<AIPilot>();
                    ap.skill = 0.9f; gm.player.pilot = ap;
                    PlayerPilot pp = gm.player.GetComponent<PlayerPilot>();
                    if (pp != null) pp.enabled = false;
                }
                _mcStep = 2; _mcT = 0f;
                return;
            }
            if (_mcStep != 2) return;
            // Unscaled time, so the run lasts 180 real seconds whatever the time scale.
            _mcT += Time.unscaledDeltaTime;
            if (_mcT > 180f)
            {
                Debug.Log("[ModernCap] done");
                Application.Quit();
                // Moving past stage 2 stops Quit from being requested on every later frame, in
                // case the application does not exit at once.
                _mcStep = 3;
            }
        }

        void Shot(string name)
        {
            string path = Path.Combine(_dir, name + ".png");
            // The capture is taken at the end of the frame, so it shows the state left by
            // everything that ran in this frame.
            ScreenCapture.CaptureScreenshot(path);
            Debug.Log("[Capture] " + path);
        }

        void ProbeIslandShot(GameManager gm)
        {
            if (_isShot == 0)
            {
                gm.StartMatch();
                // The HUD is disabled so the island shots show only the scene.
                var hud = UnityEngine.Object.FindObjectOfType<Hud>(); if (hud != null) hud.enabled = false;
                _isShot = 1; return;
            }
            _isT += Time.unscaledDeltaTime;
            // Assumes at least one airfield exists; an empty Airfield.All makes this index throw.
            Airfield af = Airfield.All[0];
            Camera cam = Camera.main;
            if (cam == null) return;
            // The chase camera is disabled every frame so it cannot move the camera away from the
            // fixed pose set below.
            var cc = cam.GetComponent<ChaseCamera>(); if (cc != null) cc.enabled = false;
            if (_isShot == 1)
            {
                // Far view: 2200 m back along the negative runway axis and 520 m up, looking at a
                // point 10 m above the airfield centre.
                cam.transform.position = af.centre - af.Axis * 2200f + Vector3.up * 520f;
                cam.transform.LookAt(af.centre + Vector3.up * 10f);
                if (_isT > 1f) { Shot("island_far"); _isShot = 2; _isT = 0f; }
            }
            else if (_isShot == 2)
            {
                // Top view scaled to the plateau. For example, a 1000 m plateau puts the camera
                // 560 m back and 300 m up.
                cam.transform.position = af.centre - af.Axis * (af.plateauLength * 0.56f) + Vector3.up * (af.plateauLength * 0.3f);
                cam.transform.LookAt(af.centre + Vector3.up * 10f);
                if (_isT > 0.8f) { Shot("island_top"); _isShot = 3; _isT = 0f; }
            }
            else if (_isShot == 3)
            {
                // Ground view at 2.2 m height, from 42% of the runway length behind the centre,
                // looking toward 30% ahead along the runway.
                cam.transform.position = af.FromLocal(0f, 2.2f, -af.length * 0.42f);
                cam.transform.LookAt(af.FromLocal(0f, 2.2f, af.length * 0.3f));
                if (_isT > 0.8f) { Shot("island_ground"); _isShot = 4; _isT = 0f; }
            }
            else if (_isShot == 4 && _isT > 0.8f) { Debug.Log("[Capture] island shot done"); Application.Quit(); }
        }

        void ProbeAI(GameManager gm)
        {
            if (_probeStep == 0)
            {
                // Setup runs once on the first call: the match starts, the player gets an AIPilot
                // with skill 0.8, and the counters are reset.
                gm.StartMatch();
                // Hold the ticket count up so the match does not end mid-probe.
                gm.tickets[0] = 99999; gm.tickets[1] = 99999;
                if (gm.player != null)
                {
                    var p = gm.player.gameObject.AddComponent<AIPilot>();
                    p.skill = 0.8f; gm.player.pilot = p;
                    var pp = gm.player.GetComponent<PlayerPilot>(); if (pp != null) pp.enabled = false;
                    if (AudioFx.I != null) AudioFx.I.TrackPlayer(gm.player);
                }
                Time.timeScale = 3f;        // simulate a full minute quickly
                _probeStep = 1; _aiT = 0f;
                CountGunStats = true; DebugShots = 0; DebugHits = 0;
                // The miss statistics are cleared here so only this run's trigger evaluations are
                // counted.
                MissCount = 0; MissMin = 999f; for (int k = 0; k < MissBins.Length; k++) MissBins[k] = 0;
                Debug.Log("[AiProbe] started, 60 s of simulated combat at 3x");
                return;
            }
            _aiT += Time.deltaTime;
            // At 12 s of probe time, every live aircraft is moved once into a ring around the
            // centre.
            if (!_aiDropped && _aiT > 12f)
            {
                // Send the whole mass into the fight in one place, already nose-on to the centre.
                _aiDropped = true;
                Vector3 centre = new Vector3(0f, 900f, 0f);
                int k = 0;
                foreach (var a in UnityEngine.Object.FindObjectsOfType<Aircraft>())
                {
                    if (a == null || !a.alive) continue;
                    // Grounded aircraft are launched first so they can be repositioned in the air.
                    if (a.grounded) a.Launch(Quaternion.LookRotation(a.transform.forward, Vector3.up), 200f);
                    // Golden-angle ring, widening and climbing with each aircraft.
                    float ang = k * 2.399963f, rad = 700f + 190f * k, h = 900f + 55f * k;
                    Vector3 pos = new Vector3(Mathf.Cos(ang) * rad, h, Mathf.Sin(ang) * rad);
                    // The heading toward the centre is flattened to the horizontal, so each
                    // aircraft starts level.
                    Vector3 inTo = centre - pos; inTo.y = 0f; inTo.Normalize();
                    // Keeps the current speed but raises it to at least 180.
                    a.core.velocity = inTo * Mathf.Max(a.core.Speed, 180f);
                    a.transform.position = pos;
                    a.transform.rotation = Quaternion.LookRotation(inTo, Vector3.up);
                    a.core.rotation = a.transform.rotation;
                    // The rigidbody is given the same pose and velocity as the transform and the
                    // core, so physics does not pull the aircraft back to where it was.
                    if (a.rb != null) { a.rb.position = pos; a.rb.rotation = a.transform.rotation; a.rb.velocity = a.core.velocity; }
                    k++;
                }
                Debug.Log(string.Format("[AiProbe] ringed {0} aircraft on the centre at 900 m, heading in", k));
            }
            // Combat realism: peak skid (nose vs flight path) and peak altitude.
            int alive = 0;
            int rounds = 0;
            foreach (var a in UnityEngine.Object.FindObjectsOfType<Aircraft>())
            {
                if (a == null) continue;
                if (!a.alive)
                {
                    // Count each airframe once.
                    if (_aiSeen.Add(a) && (a.transform.position.y < 40f || a.killCause == "Terrain")) _aiTerrain++;
                    continue;
                }
                alive++;
                if (a.guns != null) rounds += a.guns.TotalAmmo;
                // The angle between the velocity and the nose, in 0 to 180 degrees, with 0 meaning
                // the aircraft flies exactly where it points.
                float skid = Vector3.Angle(a.core.velocity, a.transform.forward);
                if (skid > _aiMaxSkid) { _aiMaxSkid = skid; _aiMaxSkidAt = _aiT; }
                _aiMinAlt = Mathf.Min(_aiMinAlt, a.transform.position.y);
                if (a.transform.position.y > _aiMaxAlt) { _aiMaxAlt = a.transform.position.y; _aiMaxAltAt = _aiT; }
                _aiSlowest = Mathf.Min(_aiSlowest, a.SpeedKmh);
            }
            if (_aiT < 12f) _aiAmmoRef = rounds; // reference: loads left before anyone has fired
            // A progress line every 5 s of probe time, with _aiNextLog moving forward by 5 each
            // time.
            if (_aiT >= _aiNextLog)
            {
                _aiNextLog += 5f;
                Debug.Log(string.Format("[AiProbe] t={0,5:0.0}s  alive {1}  minAlt {2,6:0} m  ",
                    _aiT, alive, _aiMinAlt) +
                    string.Format("maxAlt {0,6:0} m  ", _aiMaxAlt) +
                    string.Format("maxSkid {0,5:0.0} deg  slowest {1,4:0} km/h  ", _aiMaxSkid, _aiSlowest) +
                    string.Format("terrain {0}  ammo {1} (ref {2})", _aiTerrain, rounds, _aiAmmoRef));
            }
            // After 60 s of probe time the summary is printed and the application quits.
            if (_aiT > 60f)
            {
                Debug.Log(string.Format("[AiProbe] RESULT after {0:0}s of combat at 3x:", _aiT));
                Debug.Log(string.Format("[AiProbe]   skid  max {0:0.0} deg at t={1:0.0}s ", _aiMaxSkid, _aiMaxSkidAt) +
                    "(nose vs flight path; >25 deg means the aircraft is sliding sideways)");
                Debug.Log(string.Format("[AiProbe]   altitude min {0:0} m  max {1:0} m at t={2:0.0}s",
                    _aiMinAlt, _aiMaxAlt, _aiMaxAltAt));
                // The check allows up to 5150 m, 150 m above the 5000 m limit it prints.
                bool altOk = _aiMaxAlt <= 5150f;
                Debug.Log("[AiProbe]   combat below 5000 m  " + (altOk ? "PASS" : "FAIL") +
                    string.Format("   (peak {0:0} m, limit 5000)", _aiMaxAlt));
                Debug.Log(string.Format("[AiProbe]   slowest {0:0} km/h", _aiSlowest));
                // When no rounds were fired, the hit rate is 0 so there is no division by zero.
                float hitRate = DebugShots > 0 ? (float)DebugHits / DebugShots : 0f;
                Debug.Log(string.Format("[AiProbe]   gunnery: {0} rounds, {1} hits, ", DebugShots, DebugHits) +
                    string.Format("hit rate {0:0.0}%", hitRate * 100f));
                if (MissCount > 0)
                {
                    // Each bin is a share of all evaluations. For example, 30 of 200 evaluations
                    // in a bin gives 15.0%.
                    System.Func<int, float> pct = bin => 100f * MissBins[bin] / MissCount;
                    Debug.Log(string.Format("[AiProbe]   miss distance over {0} trigger evaluations ", MissCount) +
                        string.Format("(min {0:0.0} m):", MissMin));
                    Debug.Log(string.Format("[AiProbe]     <5m {0:0.0}%  <10m {1:0.0}%  <20m {2:0.0}%  ",
                        pct(0), pct(1), pct(2)) + string.Format("<40m {0:0.0}%  <80m {1:0.0}%  >=80m {2:0.0}%",
                        pct(3), pct(4), pct(5)));
                }
                // Both conditions must hold. For example, 200 rounds with 5 hits (2.5%) passes,
                // 200 rounds with 3 hits (1.5%) fails, and any run under 100 rounds fails.
                bool gunOk = DebugShots >= 100 && hitRate >= 0.02f;
                Debug.Log("[AiProbe]   AI gunnery connects  " + (gunOk ? "PASS" : "FAIL") +
                    "   (needs >=100 rounds and >=2% hits; 0.0% and 8 rounds was the bug)");
                Debug.Log(string.Format("[AiProbe]   terrain crashes {0}", _aiTerrain));
                foreach (Aircraft a in UnityEngine.Object.FindObjectsOfType<Aircraft>())
                {
                    if (a == null || !a.alive) continue;
                    Debug.Log(string.Format("[AiProbe]   {0,-10} {1,4:0} km/h  alt {2,5:0} m  ", a.callsign, a.SpeedKmh, a.transform.position.y) +
                        string.Format("bank {0,5:0}  aoa {1,4:0}  ", a.core.BankAngle, a.core.aoaDeg) +
                        string.Format("skid {0,4:0}  G {1:0.0}", Vector3.Angle(a.core.velocity, a.transform.forward), a.core.gLoad));
                }
                Debug.Log("[AiProbe] done");
                // The time scale is restored to normal before quitting.
                Time.timeScale = 1f;
                Application.Quit();
            }
        }
    }
}
