/*
 * Flies the player through GameDriver commands and checks flight controls, aim, camera, landing
 * repair and bail-out. It reads state from PlayerPilot, Aircraft and GameManager. Tests without
 * af.spawn start on the runway, and the others start in the air.
 */
using AirFight;
using UnityEngine;
using Xunit;

// Jobs 3 and 8: flying from the runway, landing and the repair on the home field; bail-out.
public class GameFlightTests
{
    [Fact]
    public void ThrottleFlapsStickAndGearTakeTheAircraftOffTheRunway()
    {
        using var g = new GameDriver();
        g.Do("key Return", "wait 0.5");
        Aircraft p = GameDriver.Gm.player;
        var pp = p.GetComponent<PlayerPilot>();
        Assert.True(p.grounded && pp.Throttle == 0f);
        Assert.True(g.Shows("THROTTLE UP TO ROLL"));
        // Two seconds on W take the throttle past 0.99. F lowers the flaps, and G, pressed on the
        // ground, leaves the gear down because of gearPromptBlocked.
        g.Do("hold W", "wait 2", "release W", "key F", "key G", "wait 0.1");
        Assert.True(pp.Throttle > 0.99f && pp.FlapsDown);
        Assert.True(p.gearDown && p.gearPromptBlocked);    // no retracting on the deck
        g.Do("wait 10");
        Assert.True(p.grounded && p.groundSpeed > 30f);
        // The mouse moves 200 px up from where the driver parked it, and the aircraft must lift
        // off within 5 s.
        g.Do("mouse 800 650", "wait 5");
        Assert.False(p.grounded);
        Assert.True(p.Altitude > Airfield.ForTeam(0).deckY + 10f && p.alive, p.Altitude.ToString());
        // In the air, G and F retract gear and flaps, and 0.6 s on D must bank the aircraft past
        // 15 degrees.
        g.Do("key G", "key F", "hold D", "wait 0.6", "release D");
        Assert.True(!p.gearDown && !pp.FlapsDown);
        Assert.True(Mathf.Abs(p.core.BankAngle) > 15f, p.core.BankAngle.ToString());
        Assert.True(g.Shows(L.GearFlapsLine(false, false)));
    }

    [Fact]
    public void TheAimCursorPitchesAboutTheAircraftOnAnyHeading()
    {
        using var g = new GameDriver(true, null, "i\taf.spawn\t1");
        g.Do("key Return", "wait 0.5");
        Aircraft p = GameDriver.Gm.player;
        var pp = p.GetComponent<PlayerPilot>();
        // Heading east checks that aiming works away from the default north heading.
        p.Launch(Quaternion.LookRotation(Vector3.right), 120f);      // heading east
        pp.ParkAim(new Vector2(0f, 1f));                              // cursor straight up
        // The parked cursor sits at the full aim angle from the nose, to one decimal place, and
        // AimDir.y above 0.4 shows that up on the cursor still means up in the world.
        Assert.Equal(pp.maxAimAngle, Vector3.Angle(p.core.Forward, pp.AimDir), 1);
        Assert.True(pp.AimDir.y > 0.4f, pp.AimDir.ToString());
    }

    [Fact]
    public void TheCameraHoldsAWreckUprightAndTheForcedCockpitOpensLookingAhead()
    {
        using var g = new GameDriver(true, null, "i\taf.spawn\t1");
        g.Do("key Return", "wait 0.5");
        var gm = GameDriver.Gm;
        Aircraft p = gm.player;
        Transform cam = Camera.main.transform;
        // Free look in the chase view, then the damage mode calls for the cockpit.
        g.Do("hold C", "mouse 900 450", "wait 0.2");
        Assert.True(gm.chaseCam.freeLook);
        // Simulator damage mode forces the cockpit while C is still held. The camera must then
        // match the aircraft within 1 degree, so free look is dropped.
        gm.damageMode = DamageMode.Simulator;
        g.Do("wait 0.1");
        Assert.True(gm.chaseCam.CockpitActive);
        Assert.True(Quaternion.Angle(p.transform.rotation, cam.rotation) < 1f, Quaternion.Angle(p.transform.rotation, cam.rotation).ToString());
        g.Do("release C");
        // Arcade is restored so the wreck check runs in the chase view.
        gm.damageMode = DamageMode.Arcade;
        // A rolled wreck: the view stays level.
        Aircraft foe = gm.SpawnForProbe(1, p.transform.position + new Vector3(0f, 300f, 1500f), Quaternion.Euler(0f, 0f, 70f), 120f);
        gm.chaseCam.target = foe;
        foe.KillStructural("Airframe destroyed");
        g.Do("wait 0.5");
        Assert.True(Vector3.Angle(cam.up, Vector3.up) < 1f, cam.up.ToString());
    }

    [Fact]
    public void LandingOnTheHomeFieldAndStandingStillRepairsTheAirframe()
    {
        using var g = new GameDriver();
        g.Do("key Return", "wait 0.5");
        Aircraft p = GameDriver.Gm.player;
        Airfield home = Airfield.ForTeam(0);
        // The player starts 6 m up and 300 m before the home field's origin, on its axis at 45
        // m/s. Snap moves the camera there at once.
        p.transform.position = home.FromLocal(0f, 6f, -300f);
        p.Launch(Quaternion.LookRotation(home.Axis), 45f);
        GameDriver.Gm.chaseCam.Snap();
        AircraftPart hull = p.damageSystem.GetPart(PartType.Fuselage);
        // The fuselage takes 40% of its integrity as damage, enough to need repair.
        hull.ApplyDamage(hull.def.integrity * 0.4f);
        g.Do("mouse 800 420");     // nose a little down
        g.Do("wait 3");
        Assert.True(p.grounded && p.alive);
        Assert.Same(home, p.field);
        g.Do("hold S", "wait 12");
        Assert.True(p.Repairing && p.NeedsRepair());
        g.Do("release S", "wait 10");
        Assert.True(p.Repairing && g.Shows("REPAIRING"));
        // After the first 22 s, the repair must finish within 25 more one-second waits.
        for (int i = 0; i < 25 && p.NeedsRepair(); i++) g.Do("wait 1");
        Assert.False(p.NeedsRepair());
        Assert.Equal(PartState.Intact, hull.state);
        Assert.True(g.Shows("AIRFRAME REPAIRED"));
    }

    [Fact]
    public void HoldingJForThreeSecondsBailsOutAndReleasingCancels()
    {
        using var g = new GameDriver(true, null, "i\taf.spawn\t1");
        g.Do("key Return", "wait 0.5");
        var gm = GameDriver.Gm;
        Aircraft p = gm.player;
        gm.playerScore = 120;
        g.Do("hold J", "wait 1.5");
        Assert.True(gm.abandonHold > 1f);
        Assert.True(g.Shows("RELEASE TO CANCEL"));
        g.Do("release J", "wait 0.1");
        Assert.Equal(0f, gm.abandonHold);
        // A 3.2 s hold passes the bail-out time. The score drops by the 50 penalty, from 120 to
        // 70.
        g.Do("hold J", "wait 3.2", "release J");
        Assert.False(p.alive);
        Assert.Equal((1, 70, 50), (gm.abandonCount, gm.playerScore, gm.lastAbandonPenalty));
        Assert.Equal(L.BailedOutFeed(50), gm.killFeed[0].text);
        Assert.Equal(1, gm.playerDeaths);
    }
}
