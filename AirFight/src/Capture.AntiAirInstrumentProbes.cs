/*
 * Scripted self-tests for a running match that log PASS/FAIL lines and count the failures. ProbeAA
 * and ProbeInst are step machines: each call adds unscaled frame time to a step timer, does at
 * most one step's work, then resets the timer and advances the step field, so they must be called
 * repeatedly, once per frame, until they schedule FinishProbe. The AA probe changes the game as it
 * goes: it speeds up time, moves the player and destroys every other aircraft. The instrument
 * probe does most of its checks in one frame, then waits for the engine gauges to warm.
 * TempModelChecks and LeakChecks are its later steps, RunHeat drives the heat model with no frame
 * timing, and the mesh helpers measure visual meshes in aircraft-root space.
 */
using UnityEngine;

namespace AirFight
{
    public partial class Capture : MonoBehaviour
    {
        // ---- AA probe --------------------------------------------------------------
        // A real sortie, not just the rollout: depart the home airfield, fly a stretch clear of the
        // enemy's mounts, slip back over the home field (must draw no fire from its own side), fly
        // over the enemy field (must get shot at), then destroy a mount (must stay destroyed).
        void ProbeAA(GameManager gm)
        {
            // _aaT counts unscaled seconds, so the waits below are real time and game time runs
            // timeScale times faster.
            if (gm == null) return;
            _aaT += Time.unscaledDeltaTime;

            // Every case that does not advance breaks and is retried on the next call, so the
            // probe can only move forward one step per call.
            switch (_aaStep)
            {
                case 0:                         //：wait for the match to come up
                    // Changing the spawn mode and starting the match are done on separate calls;
                    // the next call sees the new mode and falls through to the playing-state
                    // check.
                    if (GameSettings.spawnMode != SpawnMode.Airfield) { GameSettings.spawnMode = SpawnMode.Airfield; if (gm.state != MatchState.Playing) gm.StartMatch(); break; }
                    if (gm.state != MatchState.Playing) { gm.StartMatch(); break; }
                    if (gm.player == null) break;
                    // From here on, game time runs three times faster than _aaT.
                    Time.timeScale = 3f;
                    _aaT = 0f;
                    _aaStep = 1;
                    break;

                case 1:                         //：all aircraft spawn on their own runway
                    // Three unscaled seconds at time scale 3 gives the spawns about 9 game seconds
                    // to settle.
                    if (_aaT < 3f) break;
                    Airfield home = Airfield.ForTeam(gm.playerTeam);
                    AaAssert("the player starts parked on its own runway",
                        gm.player.grounded && gm.player.field == home && home.OverRunway(gm.player.transform.position, 2f) && gm.player.core.SpeedKmh < 1f,
                        $"{gm.player.core.SpeedKmh:0.0} km/h, grounded {gm.player.grounded}, " + (gm.player.field != null ? gm.player.field.name : "no field"));

                    // offField counts bots that are airborne, have no field, or sit on a field of
                    // the other team; rolling is only reported and does not fail the assertion.
                    int bots = 0, offField = 0, rolling = 0;
                    foreach (var a in gm.All)
                    {
                        // Dead bots and the player are left out, so bots counts only live AI
                        // aircraft.
                        if (a == null || a == gm.player || !a.alive) continue;
                        bots++;
                        if (!a.grounded || a.field == null || a.field.team != a.team) offField++;
                        else if (a.core.SpeedKmh > 5f) rolling++;
                    }
                    // A match with no live bots fails here even though offField would be 0.
                    AaAssert("every bot starts on its own runway too", bots > 0 && offField == 0, $"{bots} bot(s), {offField} off their own field, {rolling} already rolling");

                    // Eight mounts means four per airfield across the two teams; the next loop
                    // checks the split.
                    AaAssert("both airfields are defended", AntiAir.All.Count == 8, $"{AntiAir.All.Count} mounts");
                    bool onPlateau = true;
                    // Indexed directly by m.team, so it relies on every mount's team being 0 or 1.
                    int[] perField = new int[2];
                    foreach (var m in AntiAir.All)
                    {
                        if (m == null) continue;
                        perField[m.team]++;
                        var f = Airfield.ForTeam(m.team);
                        // Each mount is tested against its own team's field with a 5 m margin; one
                        // miss clears onPlateau for all.
                        if (f == null || !f.OverPlateau(m.transform.position, 5f)) onPlateau = false;
                    }
                    AaAssert("four mounts per field, all on the plateau", onPlateau && perField[0] == 4 && perField[1] == 4,
                        $"team0 {perField[0]}, team1 {perField[1]}, placed {onPlateau}");

                    // rotation needs throttle (accel > 0)
                    var pilot = gm.player.GetComponent<PlayerPilot>();
                    // Full throttle and full back pitch for the takeoff run; the takeoff step
                    // lowers the pitch once the wheels leave the ground.
                    if (pilot != null) { pilot.debugThrottle = 1f; pilot.debugPitch = 1f; }
                    // The timer is reset so step 2 times the takeoff from this point.
                    _aaT = 0f;
                    _aaStep = 2;
                    break;

                case 2:                         //：roll out and climb away from the field
                    // pl is read as non-null below, which step 0's player check covers while the
                    // player survives.
                    var pl = gm.player;
                    var pp = pl != null ? pl.GetComponent<PlayerPilot>() : null;
                    // Waits up to 15 s on the ground for rotation; after that the step goes on to
                    // assert, so a stuck takeoff fails instead of hanging.
                    if (pl.grounded && _aaT < 15f) break;       //：wait for rotation
                    if (!pl.grounded)
                    {
                        if (pp != null) pp.debugPitch = 0.1f;   //：level out
                        // The climb wait shares the same timer: it only holds while _aaT is under
                        // 8 s, so if rotation took longer the checks run at once.
                        if (pl.transform.position.y < Airfield.ForTeam(gm.playerTeam).deckY + 35f && _aaT < 8f) break;   //：let it climb clear
                    }
                    AaAssert("the player rolls and rotates out of the airfield", !gm.player.grounded, $"grounded {gm.player.grounded} after {_aaT:0.0} s");
                    // The speed must exceed the aircraft's rotate speed and the height must be
                    // over 30 m above the deck, a little below the 35 m climb target.
                    AaAssert("it is flying, not skimming the deck", gm.player.alive && gm.player.core.SpeedKmh > gm.player.RotateSpeedKmh
                        && gm.player.transform.position.y > Airfield.ForTeam(gm.playerTeam).deckY + 30f,
                        $"{gm.player.core.SpeedKmh:0} km/h at y {gm.player.transform.position.y:0}");
                    int airborne = 0;
                    // Same filter as in step 1: only live bots count, and one off the ground is
                    // enough.
                    foreach (var a in gm.All) { if (a == null || a == gm.player || !a.alive) continue; if (!a.grounded) airborne++; }
                    AaAssert("at least one bot got itself airborne", airborne > 0, $"{airborne} bot(s) flying");
                    if (pp != null) pp.debugPitch = float.NaN;

                    // leave friendly AA alone: stand over the home field for a few seconds
                    _homeRounds0 = RoundsOf(gm.playerTeam);
                    // AfPlace moves the player relative to the home field; the enemy-field visit
                    // reuses it with other numbers.
                    AfPlace(gm.player, Airfield.ForTeam(gm.playerTeam), 700f, 1500f, 150f);
                    _aaT = 0f;
                    _aaStep = 3;
                    break;

                case 3:                         //：no rounds from home guns while over the home field
                    // Two unscaled seconds at time scale 3 is the 6 s the failure message quotes.
                    if (_aaT < 2f) break;
                    int homeRounds = RoundsOf(gm.playerTeam);
                    // Any change in the home team's round total fails, not only rounds aimed at
                    // the player.
                    AaAssert("friendly mounts do not fire at their own side", homeRounds == _homeRounds0, $"{homeRounds - _homeRounds0} round(s) during a 6 s overflight");

                    //：now visit the enemy field — isolate the player first so the rest of the
                    // Playing-state bots don't go chasing it, then put it a mile above the far field.
                    gm.enabled = false;
                    // Object.Destroy only takes effect at the end of the frame, so the list is
                    // pruned in the next line rather than left to fill with destroyed entries.
                    foreach (var a in gm.All) if (a != null && a != gm.player) Object.Destroy(a.gameObject);
                    // The predicate keeps only the player: every other aircraft, and any null
                    // slot, is removed.
                    gm.All.RemoveAll(a => a == null || a != gm.player);

                    // The enemy baseline is read after the cleanup and before the move, so step 4
                    // counts only rounds fired at the intruder.
                    _foeRounds0 = RoundsOf(1 - gm.playerTeam);
                    AfPlace(gm.player, Airfield.ForTeam(1 - gm.playerTeam), 900f, 1600f, 150f);
                    _aaT = 0f;
                    _aaStep = 4;
                    break;

                case 4:                         //：over the enemy field — guns open up
                    // Three unscaled seconds at time scale 3 is the 9 s in the message.
                    if (_aaT < 3f) break;
                    int foeRounds = RoundsOf(1 - gm.playerTeam) - _foeRounds0;
                    bool tracking = false;
                    // Any one enemy mount with a current target is enough to set tracking.
                    foreach (var m in AntiAir.All) if (m != null && m.team != gm.playerTeam && m.CurrentTarget != null) tracking = true;
                    AaAssert("the enemy field opens fire on an intruder", foeRounds > 0, $"{foeRounds} round(s) in 9 s");
                    AaAssert("a mount is tracking the intruder", tracking, "target acquired");
                    // Passes if the player was shot down or its total damage exceeds 0.0005, that
                    // is 0.05% of the airframe.
                    AaAssert("the intruder is taking damage",
                        gm.player != null && gm.player.damageSystem != null
                        && (!gm.player.alive || gm.player.damageSystem.TotalDamage01 > 0.0005f),
                        gm.player != null && gm.player.damageSystem != null ? $"airframe {gm.player.damageSystem.TotalDamage01 * 100f:0.0}% damaged" + (gm.player.alive ? "" : " (shot down)") : "-");

                    // destroy one enemy mount directly (cheaper than scripting a kill run)
                    _aaVictim = null;
                    // Takes the first enemy mount in AntiAir.All; _aaVictim is kept so step 5 can
                    // check the same mount.
                    foreach (var m in AntiAir.All) if (m != null && m.team != gm.playerTeam) { _aaVictim = m; break; }
                    if (_aaVictim != null)
                    {
                        // The hit lands 2 m above the mount's origin.
                        var hitPoint = _aaVictim.transform.position + Vector3.up * 2f;
                        // 10000 is passed as the hit's strength, credited to the player's team, so
                        // one call should be enough to destroy the mount.
                        _aaVictim.OnBulletHit(hitPoint, Vector3.forward, Vector3.forward * 900f, null, 10000f, gm.playerTeam);
                    }
                    AaAssert("an enemy mount can be destroyed", _aaVictim != null && _aaVictim.Destroyed, _aaVictim != null ? _aaVictim.name + ", stays down" : "no enemy mount found");
                    // Time scale 20 makes step 5's 5 unscaled seconds about 100 game seconds, long
                    // enough for any rebuild to show.
                    Time.timeScale = 20f;
                    _aaT = 0f;
                    _aaStep = 5;
                    break;

                case 5:                         //：long after the destruction, it's still down; finish
                    // With _aaT reset in step 4, this wait runs at the new time scale of 20.
                    if (_aaT < 5f) break;
                    // Both the destroyed flag and a health of at most 0.01 must hold, so a mount
                    // that restores health while flagged destroyed still fails.
                    AaAssert("a destroyed mount stays destroyed (no rebuild)", _aaVictim != null && _aaVictim.Destroyed && _aaVictim.Health <= 0.01f, _aaVictim != null ? $"{_aaVictim.name}, health {_aaVictim.Health:0}/{_aaVictim.MaxHealth:0}" : "no enemy mount found");
                    Debug.Log($"[AaProbe] RESULT: {_aaFails} failed assertion(s)");
                    // Step 6 has no case, so later calls only add to the timer while FinishProbe
                    // is pending.
                    _aaStep = 6;
                    // Invoke runs on scaled time, so at time scale 20 the 0.4 s delay passes in
                    // about 0.02 real seconds.
                    Invoke(nameof(FinishProbe), 0.4f);
                    break;
            }
        }

        // ---- HUD readability: schematic placement, quit buttons, hit grading --------

        void ProbeInst(GameManager gm)
        {
            // _instT uses unscaled time like the AA probe, but this probe runs at time scale 1 so
            // the two agree.
            if (gm == null) return;
            _instT += Time.unscaledDeltaTime;

            // Step 0 does all the layout, spawn, hit and grading checks in one call; the later
            // steps time the gauges and run the model checks.
            switch (_instStep)
            {
                // ---- wait for match + player, set up state ----
                case 0:
                    if (GameSettings.spawnMode != SpawnMode.Airfield)
                    { GameSettings.spawnMode = SpawnMode.Airfield; if (gm.state != MatchState.Playing) gm.StartMatch(); break; }
                    if (gm.state != MatchState.Playing) { gm.StartMatch(); break; }
                    // Time scale is set to 1 before the player check, so it holds even on calls
                    // that wait for the player.
                    Time.timeScale = 1f;
                    if (gm.player == null) break;

                    // ====== Hud layout ======
                    float uiScale = 900f / 768f;
                    // Layout is checked at a fixed 1600x900 screen with uiScale = 900/768 ≈ 1.172,
                    // not at the real window size.
                    var schema = Hud.SchemaRect(1600f, 900f, uiScale);
                    // At the left edge the chat box must start left of x 320 and sit below the
                    // map's bottom edge of 36 + 198 = 234.
                    var chatRect = Hud.KillFeedRect(1600f, 900f, uiScale);
                    // Stands in for the info block: width 320 × 1.172 ≈ 375, so it spans x ≈
                    // 1065..1440 with its top at y 396.
                    var info = new Rect(1440f - 320f * uiScale, 396f, 320f * uiScale, 118.8f);
                    var mapRect = new Rect(209.80002f, 36f, 198f, 198f);
                    // The schematic must lie within x 400..992 and in the lower 40% of the screen,
                    // below y 540.
                    InstAssert("the schematic sits bottom-centre, clear of both thumbs",
                        schema.x > 400f && schema.xMax < 800f + 192f && schema.y > 540f && schema.yMax <= 900f,
                        $"{schema.x:0},{schema.y:0} {schema.width:0}x{schema.height:0}");
                    InstAssert("the chat box sits under the tactical map, on the left",
                        chatRect.x < 320f && chatRect.y > mapRect.yMax && chatRect.yMax < 495f,
                        $"chat {chatRect.x:0},{chatRect.y:0} map bottom {mapRect.yMax:0}");
                    InstAssert("the speed / altitude / ammo block clears the chat box",
                        !info.Overlaps(chatRect) && info.xMax <= 1600f,
                        $"info {info.x:0},{info.y:0} {info.width:0}x{info.height:0}");

                    var pauseRect = Hud.PauseQuitRect();
                    var menuRect = Hud.MenuQuitRect();
                    // The QUIT row must start below y ≈ 450 + 117 = 567 and be wider than about
                    // 375 px.
                    InstAssert("the pause panel's QUIT row sits below the settings",
                        pauseRect.x >= 0f && pauseRect.y > 450f + 100f * uiScale && pauseRect.yMax <= 900f && pauseRect.width > 300f * uiScale,
                        $"{pauseRect.x:0},{pauseRect.y:0} {pauseRect.width:0}x{pauseRect.height:0}");
                    InstAssert("the start screen's QUIT button is on the sheet",
                        menuRect.x >= 0f && menuRect.y > 450f && menuRect.yMax <= 900f && menuRect.width > 120f * uiScale,
                        $"{menuRect.x:0},{menuRect.y:0} {menuRect.width:0}x{menuRect.height:0}");

                    // ====== Spawn placement: parked at the player's own field ======
                    InstAssert("a deployment starts parked, wheels on the tarmac",
                        gm.player.grounded && gm.player.core.SpeedKmh < 1f,
                        $"{gm.player.core.SpeedKmh:0.0} km/h, grounded {gm.player.grounded}");
                    var home = Airfield.ForTeam(gm.playerTeam);
                    // home != null is checked after the equality, so a missing home field fails
                    // here only if the player's field is also null.
                    InstAssert("the runway start is on the player's own airfield",
                        gm.player.field == home && home != null && home.OverRunway(gm.player.transform.position, 2f),
                        gm.player.field != null ? gm.player.field.name : "no field");
                    // A dot product above 0.99 allows about 8 degrees between the nose and the
                    // runway axis.
                    InstAssert("the aircraft points down the strip",
                        Vector3.Dot(gm.player.transform.forward, home.Axis) > 0.99f,
                        $"dot {Vector3.Dot(gm.player.transform.forward, home.Axis):0.000}");
                    // Both temperatures must be within 1.5 C of ambient at spawn.
                    InstAssert("the airframe starts cold", Mathf.Abs(gm.player.OilTempC - EngineHeat.AmbientC) < 1.5f && Mathf.Abs(gm.player.EngineTempC - EngineHeat.AmbientC) < 1.5f,
                        $"oil {gm.player.OilTempC:0.0} / wtr {gm.player.EngineTempC:0.0} " + $"vs ambient {EngineHeat.AmbientC:0}");
                    InstAssert("a fresh airframe has nothing to leak", !gm.player.LeakAlarm, "no punctured tank");

                    // ====== Off-map contacts are pinned to the frame edge ======
                    {
                        var strip = new Rect(100f, 100f, 560f, 560f);
                        // The last argument is a 5 px inset; a point already inside the frame must
                        // come back unchanged and report true.
                        bool onMap = Hud.PinToMap(new Vector2(300f, 300f), strip, 5f, out var mid);
                        InstAssert("a contact on the sheet keeps its exact map position", onMap && (mid - new Vector2(300f, 300f)).magnitude < 0.01f, $"{mid.x:0},{mid.y:0}");
                        // The far point clamps to the frame's right edge minus 5 and its top edge
                        // plus 5: (660 − 5, 100 + 5) = (655, 105), and the call must report false.
                        bool onFar = Hud.PinToMap(new Vector2(99999f, -99999f), strip, 5f, out var pin);
                        InstAssert("a contact off the sheet is pinned to the frame edge",
                            !onFar && strip.Contains(pin) && Mathf.Abs(pin.x - (strip.xMax - 5f)) < 0.01f && Mathf.Abs(pin.y - (strip.y + 5f)) < 0.01f,
                            $"{pin.x:0},{pin.y:0} inside {strip.width:0}x{strip.height:0}");
                        string cue = L.LeavingArea(6.4f);
                        // Passes if either of two phrasings is present, together with the distance
                        // printed as 6.4.
                        InstAssert("the off-sheet warning names the distance", (cue.Contains("战区") || cue.Contains("COMBAT")) && cue.Contains("6.4"), cue);
                    }

                    // ====== Hit feedback goes to the player's own shells only ======
                    Aircraft target = null;
                    // Takes the first live aircraft on another team as the target for the hit,
                    // kill and damage-grading checks.
                    foreach (var a in gm.All) if (a != null && a.alive && a.team != gm.playerTeam) { target = a; break; }
                    if (target != null && target.damageSystem != null && target.alive)
                    {
                        // The right flap is preferred; any first part is the fallback.
                        var part = target.damageSystem.GetPart(PartType.FlapR);
                        if (part == null) part = target.damageSystem.parts.Count > 0 ? target.damageSystem.parts[0] : null;
                        if (part != null)
                        {
                            var hitPoint = target.damageSystem.PartWorld(part);
                            var ammo = AmmoConfig.Load(AmmoType.AP);

                            // The hit text, kind and marker are cleared first so the checks below
                            // see only what these two hits set.
                            gm.hitTextTime = 0f; gm.hitKind = GameManager.HitKind.None; gm.hitMarkerTime = 0f;
                            int scoreBefore = gm.playerScore;
                            // The last argument is the shooter; with null the hit must leave text,
                            // marker and score untouched.
                            target.OnBulletHit(hitPoint, Vector3.up, Vector3.down, ammo, gm.playerTeam, null);
                            int scoreDelta  = gm.playerScore - scoreBefore;
                            bool nothingShown = gm.hitTextTime <= 0f && gm.hitKind == GameManager.HitKind.None;
                            bool noMarker     = gm.hitMarkerTime <= 0f;
                            bool noScore      = scoreDelta == 0;
                            // The same part is hit again with the player as shooter, which must
                            // both show feedback and add to the score.
                            target.OnBulletHit(hitPoint, Vector3.up, Vector3.down, ammo, gm.playerTeam, gm.player);
                            bool shownIfOurs  = gm.hitTextTime > 0f && gm.hitMarkerTime > 0f;
                            // Compared with the score before the first hit, which the first check
                            // already required to stay unchanged.
                            bool scoreIfOurs  = gm.playerScore > scoreBefore;
                            InstAssert("only the player's own rounds print hit feedback",
                                nothingShown && noMarker && noScore && shownIfOurs && scoreIfOurs,
                                $"ally round: text {!nothingShown}, marker {!noMarker}, " + $"score {scoreDelta}; own round: text {shownIfOurs}, score {scoreIfOurs}");
                            // The feedback is cleared again so it does not leak into the later
                            // checks.
                            gm.hitTextTime = 0f; gm.hitKind = GameManager.HitKind.None; gm.hitMarkerTime = 0f;
                        }
                    }

                    // ====== A structural kill is credited to the shooter ======
                    if (target != null && target.alive)
                    {
                        // The kill test only runs if the target survived the two hits above.
                        int killsBefore = gm.playerKills;
                        string victimName = target.callsign;
                        // The attack is noted before the kill, so the structural kill has a
                        // shooter to credit instead of the part name.
                        target.NoteAttack(gm.playerTeam, gm.player);
                        target.KillStructural("Fuselage");
                        // killFeed[0] is read as the entry this kill produced; the banner must
                        // start with the player's name and name the victim.
                        string banner = gm.killFeed.Count > 0 ? gm.killFeed[0].text : "(empty)";
                        InstAssert("a structural kill is credited to the shooter, not \"Fuselage\"",
                            gm.playerKills == killsBefore + 1 && !banner.Contains("Fuselage") && banner.Contains(victimName) && banner.StartsWith(L.Me),
                            $"{gm.playerKills - killsBefore} kill(s)  \"{banner}\"");
                    }

                    // ====== Hit grading: kills dominate, broken cores grade severe ======
                    bool grading =
                        DamageSystem.GradeHit(false, false, 0) == GameManager.HitKind.Hit &&
                        DamageSystem.GradeHit(false, false, 1) == GameManager.HitKind.Hit &&
                        DamageSystem.GradeHit(false, false, 2) == GameManager.HitKind.Heavy &&
                        DamageSystem.GradeHit(false, false, 4) == GameManager.HitKind.Heavy &&
                        DamageSystem.GradeHit(false, true, 0) == GameManager.HitKind.Fatal &&
                        DamageSystem.GradeHit(true,  false, 0) == GameManager.HitKind.Kill &&
                        DamageSystem.GradeHit(true,  true, 4) == GameManager.HitKind.Kill;
                    // Traced from the table: 0 or 1 broken cores grade as a hit, 2 or 4 as heavy,
                    // module loss as fatal, and a kill wins even with module loss and 4 cores.
                    InstAssert("kill > module loss > two broken cores", grading, "0/1 cores hit, 2/4 cores severe, module loss fatal, dead kill");

                    // real aircraft: flaps alone = not severe, a wing root = severe
                    if (target != null && target.damageSystem != null)
                    {
                        // This rewrites the target's part states and leaves its wing roots at
                        // heavy damage afterwards.
                        var ds = target.damageSystem;
                        foreach (var p in ds.parts) p.state = PartState.Intact;
                        // Every part is reset to intact first, so the count reflects only the
                        // wrecked flaps.
                        foreach (var p in ds.parts) if (p.def.isFlap) p.state = PartState.Destroyed;   // both wing flaps
                        int flapsOnly = ds.BrokenCoreCount();
                        foreach (var p in ds.parts) if (p.def.isFlap) p.state = PartState.Intact;
                        // The flaps are healed before the roots are damaged, so wingRoots counts
                        // the two roots alone.
                        foreach (var p in ds.parts) if (p.def.type == PartType.WingRootL || p.def.type == PartType.WingRootR) p.state = PartState.HeavyDamage;
                        int wingRoots = ds.BrokenCoreCount();
                        InstAssert("two wrecked flaps are not severe, two wing roots are", flapsOnly == 0 && wingRoots == 2, $"flaps {flapsOnly} core(s), wing roots {wingRoots}");
                    }

                    // ====== HitText: never downgrades ======
                    gm.ReportHit(GameManager.HitKind.Hit);   bool hHit = gm.hitKind == GameManager.HitKind.Hit;
                    gm.ReportHit(GameManager.HitKind.Heavy); bool hHeavy = gm.hitKind == GameManager.HitKind.Heavy;
                    gm.ReportHit(GameManager.HitKind.Kill);  bool hKill = gm.hitKind == GameManager.HitKind.Kill;
                    // A weaker report after a kill must leave the kind at Kill.
                    gm.ReportHit(GameManager.HitKind.Hit);   bool held = gm.hitKind == GameManager.HitKind.Kill;
                    InstAssert("hit feedback grades hit < severe < fatal < kill, never downgrades", hHit && hHeavy && hKill && held, $"hit {hHit}, severe {hHeavy}, kill {hKill}, kept {held}");
                    gm.hitTextTime = 0f; gm.hitKind = GameManager.HitKind.None;

                    // Baselines for step 1, taken after the player has been checked as cold.
                    _instOil0 = gm.player.OilTempC;
                    _instEng0 = gm.player.EngineTempC;
                    _instT = 0f;
                    _instStep = 1;
                    break;

                case 1:     // ---- the gauges climb in flight ----
                    // Three seconds at time scale 1; both gauges must rise by more than 5 C.
                    if (_instT < 3f) break;
                    InstAssert("the gauges climb in flight", gm.player.OilTempC > _instOil0 + 5f && gm.player.EngineTempC > _instEng0 + 5f,
                        $"oil {_instOil0:0.0} -> {gm.player.OilTempC:0.0}, " + $"wtr {_instEng0:0.0} -> {gm.player.EngineTempC:0.0} in 3 s");
                    _instStep = 2; break;

                case 2:     // ---- cruise settles in the healthy band; boost runs hot; airspeed cools ----
                    TempModelChecks();
                    _instStep = 3; break;

                case 3:     // ---- fuel leak: damages the tank, flashes the oil display, repair silences it ----
                    LeakChecks(gm);
                    _instStep = 4; break;

                case 4:
                    Debug.Log($"[InstProbe] RESULT: {_instFails} failed assertion(s)");
                    _instStep = 5;
                    Invoke(nameof(FinishProbe), 0.4f);
                    break;
            }
        }

        /// <summary>Runs the model deterministically from a cold start and checks where it settles.</summary>
        //：直接在代码里把温度模型从冷机跑到稳定并检查落点，不依赖真机帧时间
        static EngineHeat RunHeat(float load, float flow, bool boost, bool leak, float engDmg, float seconds,
                                   float oil0 = EngineHeat.AmbientC, float eng0 = EngineHeat.AmbientC)
        {
            // Starts from the given temperatures, ambient by default, in a fresh model with no
            // frame timing involved.
            var h = new EngineHeat { oilC = oil0, engC = eng0 };
            // Fixed 0.05 s steps: 180 s is about 3600 calls to Step with the same inputs.
            for (float t = 0f; t < seconds; t += 0.05f)
                h.Step(load, flow, boost, leak, engDmg, 0.05f);
            return h;
        }

        void TempModelChecks()
        {
            // 109's normal cruise
            var cruise = RunHeat(load: 0.84f, flow: 0.67f, boost: false, leak: false, engDmg: 0f, seconds: 180f);
            // Cruise is load 0.84 and flow 0.67 held for 180 s; oil must end between 70 and 100 C.
            InstAssert("cruise oil settles in the healthy band", cruise.oilC > 70f && cruise.oilC < 100f, $"{cruise.oilC:0.0} C at 84% rpm / 290 km/h");
            InstAssert("cruise coolant settles in the healthy band", cruise.engC > 80f && cruise.engC < 105f, $"{cruise.engC:0.0} C");
            InstAssert("coolant runs hotter than oil", cruise.engC > cruise.oilC, $"{cruise.engC:0.0} vs {cruise.oilC:0.0} C");

            // reaching a fixed point: another minute barely moves it
            var settled = RunHeat(0.84f, 0.67f, false, false, 0f, seconds: 240f);
            // Running 240 s instead of 180 s must move each gauge by less than 1.5 C, showing the
            // model has settled.
            InstAssert("both gauges reach a fixed point", Mathf.Abs(settled.oilC - cruise.oilC) < 1.5f && Mathf.Abs(settled.engC - cruise.engC) < 1.5f,
                $"{settled.oilC - cruise.oilC:+0.0;-0.0} / " + $"{settled.engC - cruise.engC:+0.0;-0.0} C over 60 s more");

            // full power at low speed: little ram air cooling
            var boost = RunHeat(1.00f, 0.35f, boost: true, leak: false, engDmg: 0f, seconds: 180f);
            // Full load with boost at flow 0.35 must push oil above 100 C and coolant above 105 C.
            InstAssert("full power at low speed runs hot", boost.oilC > 100f && boost.engC > 105f,
                $"{boost.oilC:0.0} / {boost.engC:0.0} C at 42% ram air");
            // Only one of the two gauges has to reach its red threshold.
            InstAssert("...and reaches the red band", boost.oilC >= EngineHeat.OilHotC || boost.engC >= EngineHeat.EngHotC,
                $"red at {EngineHeat.OilHotC:0} / {EngineHeat.EngHotC:0} C");

            // airspeed cools: same throttle, more flow
            var fast = RunHeat(1.00f, 1.00f, boost: false, leak: false, engDmg: 0f, seconds: 180f);
            // Same full load without boost at flow 1.0 must run coolant at least 10 C cooler than
            // the boosted slow case.
            InstAssert("airspeed cools the engine", fast.engC < boost.engC - 10f, $"fast {fast.engC:0.0} vs slow {boost.engC:0.0} C");

            // a punctured tank: less oil to carry the heat
            var leaking = RunHeat(0.84f, 0.67f, false, leak: true, engDmg: 0f, seconds: 180f);
            // Same inputs as cruise with leak set: oil must be over 8 C hotter and coolant no
            // cooler.
            InstAssert("a punctured tank runs hotter", leaking.oilC > cruise.oilC + 8f && leaking.engC >= cruise.engC, $"{leaking.oilC:0.0} vs {cruise.oilC:0.0} C oil, " + $"{leaking.engC:0.0} vs {cruise.engC:0.0} C water");

            // closing the throttle from hot: both gauges come down
            var idleCool = RunHeat(0.30f, 1.00f, false, false, 0f, seconds: 180f, oil0: 120f, eng0: 130f);
            // Starts hot at 120 oil and 130 coolant and runs 180 s at load 0.3 with full flow.
            InstAssert("closing the throttle cools both gauges", idleCool.oilC < 90f && idleCool.engC < 100f, $"120->{idleCool.oilC:0.0} / 130->{idleCool.engC:0.0} C after 3 min at idle");
        }
        /// <summary>Wrecks a fuel tank and checks the alarm, the blink and the repair.</summary>
        //：打爆一个油箱，检查油箱泄漏警告及维修后的清除
        void LeakChecks(GameManager gm)
        {
            // Each missing prerequisite logs one failing assertion and ends the checks early.
            var ds = gm.player != null ? gm.player.damageSystem : null;
            if (ds == null) { InstAssert("the player has a damage system", false, "null"); return; }
            AircraftPart tank = null;
            // The first part flagged as fuel is used.
            foreach (var p in ds.parts) if (p.def.isFuel) { tank = p; break; }
            if (tank == null) { InstAssert("the airframe carries a fuel tank", false, "none"); return; }

            // Damage of 1.2 times the tank's integrity is more than it can absorb.
            tank.ApplyDamage(tank.def.integrity * 1.2f);
            // One 0.05 s tick lets the damage system update its leak state before the flags are
            // read.
            ds.Tick(0.05f);
            InstAssert("a wrecked tank reports a leak", ds.FuelLeaking && gm.player.LeakAlarm, $"tank {tank.state}, leaking {tank.leaking}");

            // the readout switches every second: leak warning, then temperature, then leak again
            bool off1 = Hud.LeakBlink(0.05f), off2 = Hud.LeakBlink(0.95f);
            bool on1  = Hud.LeakBlink(1.05f), on2  = Hud.LeakBlink(1.95f);
            bool off3 = Hud.LeakBlink(2.05f);
            InstAssert("the oil readout alternates every second",
                off1 && off2 && !on1 && !on2 && off3, "0.05/0.95 leak, 1.05/1.95 temperature, 2.05 leak");

            // repair: the alarm goes out with the mechanics
            gm.player.RepairAll();
            InstAssert("the repair silences the alarm", !ds.FuelLeaking && !gm.player.LeakAlarm, "tank patched");
        }

        //：PartProbe - per-part damage probe ---------------------------------------------

        void PtAssert(string label, bool ok, string detail)
        {
            // The label is padded to 46 characters so PASS/FAIL lines up in the log.
            Debug.Log("[PartProbe] " + label.PadRight(46) + (ok ? "PASS" : "FAIL") + "   " + detail);
            if (!ok) _ptFails++;
        }

        /// <summary>Alpha of a schematic pixel given a plan-view metre position.</summary>
        static float AlphaAt(Color32[] px, float mx, float mz)
        {
            // The plan-view position in metres is mapped to schematic pixels, rounded, and clamped
            // to the image so a point off the edge reads the border pixel.
            Vector2 pt = Hud.ToSchemaPx(mx, mz);
            int x = Mathf.Clamp(Mathf.RoundToInt(pt.x), 0, Hud.SchemaW - 1);
            int y = Mathf.Clamp(Mathf.RoundToInt(pt.y), 0, Hud.SchemaH - 1);
            // Rows are stored one after another, each SchemaW wide; the alpha comes back as a byte
            // value from 0 to 255, not 0..1.
            return px[y * Hud.SchemaW + x].a;
        }

        /// <summary>Dev aid: enumerates the shell meshes and their extents in model-root space.</summary>
        static void DumpShells(Aircraft ac)
        {
            // Logs nothing unless the ZoneDump flag is set.
            if (!ZoneDump) return;
            var vis = ac.transform.Find("Visual");
            if (vis == null) return;
            foreach (var mr in vis.GetComponentsInChildren<MeshRenderer>())
            {
                if (!mr.enabled) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var m = mf.sharedMesh;
                // Maps mesh space to aircraft-root space: mesh to world, then world to the
                // aircraft's local space.
                var m2r = ac.transform.worldToLocalMatrix * mr.transform.localToWorldMatrix;
                var b = m.bounds;
                var lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                var hi = -lo;
                for (int k = 0; k < 8; k++)
                {
                    // The three low bits of k pick min or max on each axis, so k = 0..7 covers all
                    // 8 bounds corners; k = 5 (binary 101) gives max x, min y, max z.
                    var c = m2r.MultiplyPoint3x4(new Vector3((k & 1) == 0 ? b.min.x : b.max.x, (k & 2) == 0 ? b.min.y : b.max.y, (k & 4) == 0 ? b.min.z : b.max.z));
                    lo = Vector3.Min(lo, c);
                    hi = Vector3.Max(hi, c);
                }
                // Triangle count is the index array length divided by 3, summed over all
                // submeshes.
                Debug.Log($"[Shell] {mr.name,-22} tris {m.triangles.Length / 3,6}  " + $"x {lo.x,7:0.00}..{hi.x,7:0.00}  y {lo.y,6:0.00}..{hi.y,6:0.00}  " + $"z {lo.z,7:0.00}..{hi.z,7:0.00}  readable {m.isReadable} subs {m.subMeshCount}");
            }
        }

        /// <summary>Counts the triangles of the visual meshes whose bounds span at least 3 m
        /// in model-root space; smaller meshes are skipped.</summary>
        static int OuterTriangles(Aircraft ac)
        {
            // Without a child named Visual the count is 0.
            var vis = ac.transform.Find("Visual");
            if (vis == null) return 0;
            int total = 0;
            foreach (var mr in vis.GetComponentsInChildren<MeshRenderer>())
            {
                if (!mr.enabled) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                // The same bounds-corner method as DumpShells gives each mesh's box in
                // aircraft-root space.
                var m2r = ac.transform.worldToLocalMatrix * mr.transform.localToWorldMatrix;
                var b = mf.sharedMesh.bounds;
                var lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                var hi = -lo;
                for (int k = 0; k < 8; k++)
                {
                    var c = m2r.MultiplyPoint3x4(new Vector3((k & 1) == 0 ? b.min.x : b.max.x, (k & 2) == 0 ? b.min.y : b.max.y, (k & 4) == 0 ? b.min.z : b.max.z));
                    lo = Vector3.Min(lo, c);
                    hi = Vector3.Max(hi, c);
                }
                // The test is on the box's diagonal: a box 2 × 2 × 1 m has a diagonal of 3 m and
                // is counted, while 2 × 2 × 0.5 m (≈2.87 m) is skipped.
                if ((hi - lo).magnitude < 3f) continue;
                total += mf.sharedMesh.triangles.Length / 3;
            }
            return total;
        }
    }
}
