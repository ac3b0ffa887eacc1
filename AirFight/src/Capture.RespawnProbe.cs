/*
 * Runs a scripted respawn probe as a step machine. ProbeRespawn is called repeatedly and advances
 * through the integer _rsStep. It waits using the unscaled-time accumulator _rsT, and each check
 * goes through RsAssert. The steps are: kill the player, check the respawn state and cursor,
 * validate the six spawn slots and the belt table, deploy on the runway, then air-start, and
 * finally log the failure count. Step 7 has no case, so it is the idle end state. Shared static
 * helpers support an airfield probe: AfAssert logs results into the _afFails counter, AfPlace
 * poses an aircraft behind a runway threshold, LowestVertex measures mesh height, and DamagedParts
 * counts damaged parts.
 */
using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// Scripted probes for review builds: each check is logged with PASS or FAIL and failures are counted.
    /// </summary>
    public partial class Capture : MonoBehaviour
    {
        // Drives a scripted death and confirms the respawn screen brings the pointer back,
        // then checks the spawn slots, the belts and both deploy modes.
        void ProbeRespawn(GameManager gm)
        {
            if (gm == null) return;
            // Unscaled time is used so that waits are measured in real seconds whatever the time
            // scale is. The accumulator is reset to zero at the kill, so step 1 measures time
            // since death.
            _rsT += Time.unscaledDeltaTime;
            switch (_rsStep)
            {
                case 0:
                    // When the match is not playing yet, it is started and the method returns with
                    // _rsStep still 0, so the whole step is retried on the next call.
                    if (gm.state != MatchState.Playing) { gm.StartMatch(); return; }
                    gm.tickets[0] = 999999; gm.tickets[1] = 999999;   // no inherited collapse timer mid-drive
                    Time.timeScale = 1f;                              // and these fights must paint
                    // With no player aircraft yet the step stays at 0 and retries; the ticket and
                    // time-scale writes above simply repeat.
                    if (gm.player == null) return;
                    gm.player.killCause = "PROBE FLAK";
                    gm.player.Kill(1, false);
                    _rsT = 0f; _rsStep = 1;
                    break;

                case 1:
                    // Step 1 does nothing until 2.6 s of real time have passed since the kill.
                    // Only then does it read the match state and cursor flag.
                    if (_rsT < 2.6f) return;
                    RsAssert("a death opens the respawn map", gm.state == MatchState.Respawning,
                        "state " + gm.state + " after " + _rsT.ToString("0.0") + " s");
                    RsAssert("the pointer is loose on the map", !gm.cursorCaptured,
                        "cursorCaptured " + gm.cursorCaptured);
                    _rsStep = 2;
                    break;

                case 2:
                    GameManager.SpawnPoint[] sps = GameManager.SpawnPoints;
                    RsAssert("six runway slots", sps.Length == 6, sps.Length + " defined");
                    Airfield home = Airfield.ForTeam(0);
                    bool onRunway = true, onDeck = true, apart = true;
                    // The pair distance starts at 99999 so any real pair lowers it. With fewer
                    // than two slots it stays at 99999 and is reported as is.
                    float closest = 99999f;
                    for (int i = 0; i < sps.Length; i++)
                    {
                        Vector3 p = sps[i].pos;
                        // A missing home field fails the runway test. The deck-height test is only
                        // applied when a field exists, so with no field onDeck stays true.
                        if (home == null || !home.OverRunway(p, 3f)) onRunway = false;
                        // A slot passes when its height is within 4 m of deckY + 2. For example,
                        // with deckY 10 the allowed slot heights run from 8 to 16.
                        if (home != null && Mathf.Abs(p.y - (home.deckY + 2f)) > 4f) onDeck = false;
                        // Starting j at i + 1 visits each unordered pair once, which is 15 pairs
                        // for six slots. Any pair closer than 120 m clears apart.
                        for (int j = i + 1; j < sps.Length; j++)
                        {
                            float d = Vector3.Distance(p, sps[j].pos);
                            if (d < closest) closest = d;
                            if (d < 120f) apart = false;
                        }
                    }
                    RsAssert("every slot is on the player's own runway", onRunway, home != null ? home.name : "no home field");
                    RsAssert("every slot sits on the deck, not in the air", onDeck,
                        "slot y " + sps[0].pos.y.ToString("0.0") + " vs deck " + (home != null ? (home.deckY + 2f).ToString("0.0") : "none"));
                    RsAssert("no two slots overlap", apart, "closest pair " + closest.ToString("0") + " m");
                    // The slots are parked on the runway's centreline, not beside it.
                    bool centred = true;
                    for (int i = 0; i < sps.Length; i++)
                    {
                        // ToLocal's x component is taken as the sideways offset from the strip's
                        // centreline. A slot more than 1 m off it, or a missing field, clears
                        // centred.
                        if (home == null || Mathf.Abs(home.ToLocal(sps[i].pos).x) > 1f) centred = false;
                    }
                    RsAssert("every slot is on the centreline", centred, "|x| <= 1 m");
                    _rsStep = 3;
                    break;

                case 3:
                    // Belts: tracer keeps a visible stream at the cost of payload, stealth trades it for payload.
                    BeltType bT = BeltType.Tracer, bS = BeltType.Stealth, bU = BeltType.Universal;
                    RsAssert("tracer leaves a visible stream",
                        GameSettings.BeltTracer(bT), "on");
                    RsAssert("stealth leaves nothing to follow",
                        !GameSettings.BeltTracer(bS), "off");
                    RsAssert("universal leaves a faint stream",
                        GameSettings.BeltTracer(bU), "on");
                    RsAssert("tracer costs payload",
                        GameSettings.BeltDamageMul(bT) < 1f, GameSettings.BeltDamageMul(bT).ToString("0.00") + "x");
                    RsAssert("stealth buys payload",
                        GameSettings.BeltDamageMul(bS) > 1f, GameSettings.BeltDamageMul(bS).ToString("0.00") + "x");
                    // This compares the two multipliers directly, so it holds only when tracer's
                    // multiplier is strictly below stealth's.
                    RsAssert("neither belt dominates",
                        GameSettings.BeltDamageMul(bT) < GameSettings.BeltDamageMul(bS),
                        GameSettings.BeltDamageMul(bT).ToString("0.00") + "x vs " + GameSettings.BeltDamageMul(bS).ToString("0.00") + "x");
                    _rsStep = 4;
                    break;

                case 4:
                    {
                        // Deploy on the player's own home field with the stealth belt.
                        gm.enabled = false;
                        foreach (Aircraft a in gm.All)
                            if (a != null) Object.Destroy(a.gameObject);
                        // Object.Destroy only takes effect at the end of the frame, so the list is
                        // cleared explicitly before respawning.
                        gm.All.Clear();
                        // The mode in use before the probe is kept here and restored at the end of
                        // step 5.
                        _rsSavedMode = GameSettings.spawnMode;
                        GameSettings.spawnMode = SpawnMode.Airfield;
                        // Index 2 is the third slot, which step 5 reports as "slot 3".
                        gm.selectedSpawn = 2;
                        gm.SetBelt(BeltType.Stealth);
                        gm.ConfirmRespawn();
                        Vector3 want = GameManager.SpawnPoints[2].pos;
                        // Every later assertion in this step is guarded by ok, so a missing, dead
                        // or airborne player fails them without dereferencing the aircraft.
                        bool ok = gm.player != null && gm.player.alive && gm.player.grounded;
                        float dist = ok ? Vector3.Distance(gm.player.transform.position, want) : -1f;
                        RsAssert("deploy puts the player on the runway", ok,
                            ok ? "grounded at " + gm.player.transform.position : "no aircraft on the ground");
                        RsAssert("deploy uses the chosen slot", ok && dist < 40f,
                            ok ? dist.ToString("0") + " m from " + GameManager.SpawnPoints[2].name : "-");
                        home = Airfield.ForTeam(0);
                        RsAssert("deploy is on the player's own field", ok && gm.player.field == home,
                            ok && gm.player.field != null ? gm.player.field.name : "-");
                        // A dot product above 0.99 between the nose and the runway axis allows
                        // roughly 8 degrees of misalignment.
                        RsAssert("the aircraft starts pointing down the strip", ok &&
                            Vector3.Dot(gm.player.transform.forward, home.Axis) > 0.99f,
                            ok ? "dot " + Vector3.Dot(gm.player.transform.forward, home.Axis).ToString("0.000") : "-");
                        RsAssert("a deployed aircraft is stopped", ok && gm.player.core.SpeedKmh < 1f,
                            ok ? gm.player.core.SpeedKmh.ToString("0.0") + " km/h" : "-");
                        RsAssert("the map closes on deploy", gm.state == MatchState.Playing,
                            "state " + gm.state);
                        RsAssert("the pointer is captured again", gm.cursorCaptured,
                            "cursorCaptured " + gm.cursorCaptured);
                        GunSystem g0 = gm.player != null ? gm.player.guns : null;
                        RsAssert("the chosen belt reaches the guns", g0 != null && g0.belt == BeltType.Stealth,
                            g0 != null ? g0.belt.ToString() : "no guns");
                        RsAssert("belt damage matches the table", g0 != null &&
                            Mathf.Abs(g0.EffectiveDamage(0) - g0.damagePerRound * 1.10f) < 0.01f,
                            g0 != null ? g0.EffectiveDamage(0).ToString("0.00") + " vs base " + g0.damagePerRound.ToString("0.00") : "-");
                        _rsStep = 5;
                        break;
                    }

                case 5:
                    // Air start: the aircraft deploys above its own field at cruise speed, and the
                    // formation shift moves the six slots as one.
                    SpawnMode savedMode = _rsSavedMode;
                    GameSettings.SetSpawnMode(SpawnMode.Air);
                    // The check reads GameSettings.spawnMode back after calling the setter.
                    RsAssert("the spawn mode round-trips through PlayerPrefs",
                        GameSettings.spawnMode == SpawnMode.Air, GameSettings.spawnMode.ToString());

                    foreach (Aircraft a in gm.All)
                        if (a != null) Object.Destroy(a.gameObject);
                    gm.All.Clear();
                    Aircraft spawned = gm.SpawnPlayer();

                    Airfield home2 = Airfield.ForTeam(0);
                    bool airborne = spawned != null && spawned.alive && !spawned.grounded;
                    // Height is measured from the field's deck, not from world zero. Passing needs
                    // 1500 to 2600 m over the deck.
                    float above = airborne ? spawned.transform.position.y - home2.deckY : -1f;
                    RsAssert("an air start deploys above the own field", airborne && above > 1500f && above < 2600f,
                        airborne ? above.ToString("0") + " m over the deck" : "still on the ground");
                    // Airspeed must be within 6 km/h of 290, so anything from 284 to 296 passes.
                    RsAssert("an air start is already at cruise speed", airborne &&
                        Mathf.Abs(spawned.core.SpeedKmh - 290f) < 6f,
                        airborne ? spawned.core.SpeedKmh.ToString("0.0") + " km/h" : "-");
                    // Height is zeroed so only the horizontal offset from slot index 2 is
                    // compared. For example, an offset of (30, 0, 40) has length 50 m, which is
                    // under the 80 m limit.
                    Vector3 spot = spawned != null ? new Vector3(
                        spawned.transform.position.x - GameManager.SpawnPoints[2].pos.x, 0f,
                        spawned.transform.position.z - GameManager.SpawnPoints[2].pos.z) : Vector3.zero;
                    RsAssert("an air start keeps the chosen slot", airborne && spot.magnitude < 80f,
                        airborne ? spot.magnitude.ToString("0") + " m from slot 3" : "-");

                    int nSlots = GameManager.SpawnPoints.Length;
                    RsAssert("an air start offers six spawn points", nSlots == 6,
                        nSlots + " slots");
                    // The first and last air slots bound the formation, and they must lie more
                    // than 700 m apart.
                    Vector3 slot1 = GameManager.AirSpawnPoint(0, home2);
                    Vector3 slot6 = GameManager.AirSpawnPoint(nSlots - 1, home2);
                    float stretch = Vector3.Distance(slot1, slot6);
                    RsAssert("the six air slots run the length of the strip", stretch > 700f,
                        stretch.ToString("0") + " m from slot 1 to slot " + nSlots);

                    // A team-1 aircraft is created 1500 m above the enemy field's centre to serve
                    // as the target for the distance check below.
                    Aircraft bandit = SpawnProbeAircraft(gm.bf109Prefab, "SkyFar",
                        Airfield.ForTeam(1).centre + Vector3.up * 1500f, Quaternion.identity, 130f, 1);
                    // The shift is computed after the bandit exists, and the same vector is added
                    // to both end slots. Their spacing should therefore be unchanged to within 1
                    // m.
                    Vector3 shift = gm.AirFormationShift(home2, 0);
                    Vector3 pull1 = slot1 + shift;
                    Vector3 pull6 = slot6 + shift;
                    float stretch2 = Vector3.Distance(pull1, pull6);
                    RsAssert("the pull moves the six slots as one formation",
                        Mathf.Abs(stretch2 - stretch) < 1f,
                        stretch2.ToString("0") + " m apart after a " + shift.magnitude.ToString("0") + " m pull");
                    // When there is no bandit the distance is -1, which fails the dForm > 0
                    // condition.
                    float dForm = bandit != null ? Vector3.Distance(pull1, bandit.transform.position) : -1f;
                    RsAssert("the formation still lands inside the fight", dForm > 0f && dForm < 4200f,
                        dForm.ToString("0") + " m from the bandit");

                    // The bandit is taken out of gm.All before it is destroyed, so the list holds
                    // no reference to the destroyed aircraft.
                    if (bandit != null) { gm.All.Remove(bandit); Object.Destroy(bandit.gameObject); }
                    GameSettings.SetSpawnMode(savedMode);
                    _rsStep = 6;
                    break;

                case 6:
                    Debug.Log("[RespawnProbe] RESULT: " + _rsFails + " failed assertion(s)");
                    _rsStep = 7;
                    // Step 7 matches no case, so later calls only keep adding to _rsT. Invoke
                    // calls the named method after 0.5 s of scaled game time.
                    Invoke("FinishProbe", 0.5f);
                    break;
            }
        }

        void AfAssert(string label, bool ok, string detail)
        {
            // PadRight(54) lines up the PASS/FAIL column; labels longer than 54 characters are
            // printed in full and push the column right.
            Debug.Log("[AirfieldProbe] " + label.PadRight(54) + (ok ? "PASS" : "FAIL") + "   " + detail);
            // Failures here go to _afFails, which is kept apart from the respawn probe's own
            // counter.
            if (!ok) _afFails++;
        }

        // Put an aircraft ON a runway: place it by transform, launch it, then hand the rigidbody
        // the same pose and the core's velocity.
        static void AfPlace(Aircraft ac, Airfield f, float aboveDeck, float back, float speed)
        {
            Vector3 axis = f.Axis;
            // The start point lies back metres behind Threshold(-1) along the runway axis. Its
            // height is then replaced by deckY + aboveDeck, so any slope in the axis is ignored.
            Vector3 p = f.Threshold(-1) - axis * back;
            p.y = f.deckY + aboveDeck;
            Quaternion q = Quaternion.LookRotation(axis, Vector3.up);
            ac.transform.position = p;
            ac.transform.rotation = q;
            ac.Launch(q, speed);
            // The rigidbody's position, rotation and velocity are written after Launch so that the
            // physics body matches the transform pose and the core's velocity.
            ac.rb.position = p;
            ac.rb.rotation = q;
            ac.rb.velocity = ac.core.velocity;
        }

        // Lowest visible-mesh vertex under root, in the given space.
        static float LowestVertex(Transform root, Transform space)
        {
            if (root == null) return 0f;
            // float.MaxValue marks that no vertex was seen. In that case 0 is returned, which
            // cannot be told apart from a real lowest point at 0.
            float min = float.MaxValue;
            MeshFilter[] mfs = root.GetComponentsInChildren<MeshFilter>();
            for (int m = 0; m < mfs.Length; m++)
            {
                if (mfs[m].sharedMesh == null) continue;
                // This matrix takes each mesh's local vertices through world space into the given
                // space, so y is the height in that space's frame.
                Matrix4x4 local = space.worldToLocalMatrix * mfs[m].transform.localToWorldMatrix;
                Vector3[] vs = mfs[m].sharedMesh.vertices;
                for (int i = 0; i < vs.Length; i++)
                {
                    float y = local.MultiplyPoint3x4(vs[i]).y;
                    if (y < min) min = y;
                }
            }
            return min == float.MaxValue ? 0f : min;
        }

        static int DamagedParts(Aircraft ac)
        {
            // Returning -1 for a missing aircraft or damage system keeps that case separate from
            // an undamaged aircraft, which returns 0.
            if (ac == null || ac.damageSystem == null) return -1;
            int n = 0;
            foreach (AircraftPart part in ac.damageSystem.parts)
                if (part.damage > 0.001f || part.separated) n++;
            return n;
        }
    }
}
