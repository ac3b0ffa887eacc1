/*
 * Plays short matches through GameDriver's text commands and judges combat by its effects on game
 * state: gun hits turning into part damage, kill credit, score, tickets and the kill feed; missile
 * lock, launch and countermeasure bursts on a jet; and bot steering. Every test starts with the
 * af.spawn setting at 1, which the match tests show puts all aircraft in the air. Extra aircraft
 * are placed with SpawnForProbe at chosen positions, rotations and speeds. Bots and flak act by
 * themselves during waits, so those asserts only require that some event happened, not when.
 */
using System.Linq;
using AirFight;
using UnityEngine;
using Xunit;

// Jobs 4 and 5: guns, damage, AI, anti-aircraft fire and the score; the jets' weapons.
public class GameCombatTests
{
    [Fact]
    public void GunsDamageAndKillsFeedScoreFeedAndTicketsWhileBotsAndFlakFight()
    {
        using var g = new GameDriver(true, null, "i\taf.spawn\t1");
        g.Do("key Return", "wait 0.5");
        var gm = GameDriver.Gm;
        Aircraft p = gm.player;
        // The foe flies the player's heading 180 m ahead at 0.9 of the player's speed, so the gap
        // closes while the guns fire: at 100 m/s against 90 m/s it shrinks by 20 m over the 2 s
        // burst.
        Aircraft foe = gm.SpawnForProbe(1, p.transform.position + p.core.Forward * 180f, p.core.rotation, p.core.Speed * 0.9f);
        g.Do("hold Space", "wait 2", "release Space");
        var ds = foe.damageSystem;
        // At least one part must count a hit, and the total damage must be above zero.
        Assert.True(ds.parts.Sum(q => q.hits) > 0 && ds.TotalDamage01 > 0f);
        Assert.Contains(ds.parts, q => q.state != PartState.Intact);
        Assert.True(ds.FuelLeaking);
        // KillStructural names no attacker, so the kill credit checked next can only come from
        // this lastAttacker, which the hits set.
        Assert.Same(p, foe.lastAttacker);
        // Finished off: the kill is the player's.
        foe.KillStructural("Airframe destroyed");
        g.Do("wait 0.5");
        Assert.Equal(1, gm.playerKills);
        Assert.Equal(130, gm.playerScore);     // 100 for the kill on top of the hits
        // One team-1 aircraft lost leaves that team 380 tickets.
        Assert.Equal(380, gm.tickets[1]);
        // The expected text is built with the same L.FeedLine the game uses, so the check follows
        // whatever wording L produces.
        Assert.Equal(L.FeedLine(L.Me, foe.callsign), gm.killFeed[0].text);
        Assert.True(foe.DebrisCount > 0);
        // An intruder over the enemy field draws its guns; the bots fight on their own.
        Airfield enemy = Airfield.ForTeam(1);
        // The raider is on team 0 and starts 400 m up and 1500 m short of the enemy field's
        // origin, flying along its axis. At 120 m/s it covers only 360 m in the next 3 s wait, so
        // it is still approaching when the flak is checked.
        Aircraft raider = gm.SpawnForProbe(0, enemy.FromLocal(0f, 400f, -1500f), Quaternion.LookRotation(enemy.Axis), 120f);
        g.Do("wait 3");
        Assert.Contains(AntiAir.All, a => a.team == 1 && a.CurrentTarget == raider && a.RoundsFired > 0);
        g.Do("wait 37");
        // The null check skips entries of All that compare equal to null. The match passes only if
        // some aircraft was last hit by an enemy other than the player.
        Assert.Contains(gm.All, a => a != null && a.lastAttacker != null && a.lastAttacker != p && a.lastAttacker.team != a.team);
    }

    [Fact]
    public void JetLocksLaunchesDecoysAndTogglesItsGunPod()
    {
        using var g = new GameDriver(true, null, "i\taf.spawn\t1");
        var gm = GameDriver.Gm;
        // Era and plane are chosen before Return starts the match; the asserts show that index 2
        // in the jet era gives the F-4M.
        gm.SelectEra(true);
        gm.SelectPlane(2);
        g.Do("key Return", "wait 0.5");
        Aircraft p = gm.player;
        Assert.Equal("F-4M PHANTOM", p.modelName);
        var ms = p.GetComponent<MissileSystem>();
        var cm = p.GetComponent<Countermeasures>();
        var pod = p.GetComponent<GunPod>();
        Assert.Equal(6, ms.Remaining);
        Assert.Equal((24, 18), (cm.flares, cm.chaff));
        Assert.True(pod.fitted);
        Aircraft mig = gm.All.First(a => a.team == 1);
        Assert.Equal("MiG-21PF FISHBED", mig.modelName);
        Assert.Null(mig.GetComponent<GunPod>());
        Assert.Equal((12, 6), (mig.GetComponent<Countermeasures>().flares, mig.GetComponent<Countermeasures>().chaff));

        // The foe is 2200 m ahead at the player's own speed, so the range stays about the same
        // while the lock is taken.
        Aircraft foe = gm.SpawnForProbe(1, p.transform.position + p.core.Forward * 2200f, p.core.rotation, p.core.Speed);
        // Button 2 clicks at 800 450, the point where the driver parked the mouse.
        g.Do("click 2 800 450", "wait 0.1");
        Assert.Same(foe, ms.lockedTarget);
        Assert.True(g.Shows("LOCK"));
        g.Do("key R", "wait 0.3");            // AIM-7E Sparrow, radar-guided
        // One launch takes the count from 6 to 5.
        Assert.Equal(5, ms.Remaining);
        // Single requires exactly one live missile owned by the player.
        Missile m = Missile.Active.Single(x => x != null && x.owner == p);
        Assert.Equal(SeekerType.SARH, m.spec.seeker);
        // The foe's countermeasures: the radar missile's check takes the chaff burst, not the flare.
        var fcm = foe.GetComponent<Countermeasures>();
        fcm.ReleaseChaff();
        fcm.ReleaseFlare();
        g.Do("wait 0.1");
        // Trace: chaff and a flare go out together. After 0.1 s the chaff burst is already gone,
        // the flare burst can be taken once, and a second take fails, so each burst is consumed at
        // most once.
        Assert.False(Countermeasures.ConsumeChaffBurst(foe));
        Assert.True(Countermeasures.ConsumeFlareBurst(foe));
        Assert.False(Countermeasures.ConsumeFlareBurst(foe));
        // Afterwards one V has moved the selection to rack index 2, Z and X between them have
        // spent one flare and one chaff (24 to 23, 18 to 17), and B has removed the pod and
        // disabled the guns with it.
        g.Do("key V", "key Z", "key X", "key B", "wait 0.1");
        Assert.Equal(2, ms.current);
        Assert.Equal((23, 17), (cm.flares, cm.chaff));
        Assert.False(pod.fitted);
        Assert.False(p.guns.enabled);
        g.Do("key V", "key V", "wait 2.6", "key R", "wait 0.3");      // AIM-9D Sidewinder, heat-seeking
        Assert.Contains(Missile.Active, x => x != null && x.owner == p && x.spec.seeker == SeekerType.Infrared);
        fcm.ReleaseFlare();
        g.Do("wait 0.3");
        Assert.False(Countermeasures.ConsumeFlareBurst(foe));            // taken by the seeker's check
        // Once the whole rack is fired, cycling the weapon does not bring spent rounds back.
        ms.current = ms.rack.Count;
        g.Do("key V");
        Assert.Equal(0, ms.Remaining);
    }

    [Fact]
    public void TwoBotsOnACollisionCourseTurnAwayFromEachOther()
    {
        using var g = new GameDriver(true, null, "i\taf.spawn\t1");
        g.Do("key Return", "wait 0.5");
        var gm = GameDriver.Gm;
        // Both bots are on team 0, 700 m apart head-on with an 8 m side offset. At 140 m/s each
        // they close at 280 m/s and would meet in 2.5 s; the loop samples 200 steps of 0.02 s,
        // which is 4 s.
        Vector3 at = new Vector3(0f, 2500f, 9000f);
        Aircraft a = gm.SpawnForProbe(0, at, Quaternion.LookRotation(Vector3.forward), 140f);
        Aircraft b = gm.SpawnForProbe(0, at + new Vector3(8f, 0f, 700f), Quaternion.LookRotation(Vector3.back), 140f);
        float closest = 700f;
        for (int i = 0; i < 200; i++)
        {
            g.Do("wait 0.02");
            closest = Mathf.Min(closest, Vector3.Distance(a.transform.position, b.transform.position));
        }
        Assert.True(a.alive && b.alive && closest > 30f, $"closest {closest:0.0} m");
    }

    [Fact]
    public void ABotLowOverTheSeaAndSinkingPullsUpUnderFullPowerWithoutBoost()
    {
        using var g = new GameDriver(true, null, "i\taf.spawn\t1");
        g.Do("key Return", "wait 0.5");
        Airfield field = Airfield.ForTeam(1);
        Aircraft bot = GameDriver.Gm.SpawnForProbe(1, field.FromLocal(0f, 150f, -3000f),
            Quaternion.LookRotation(field.Axis) * Quaternion.Euler(10f, 0f, 0f), 100f);
        // Poll is called directly with a 0.02 s step, so one decision is checked without running
        // any frames.
        PilotInput input = bot.GetComponent<AIPilot>().Poll(bot, 0.02f);
        Assert.True(input.pitch > 0f && input.throttle == 1f && !input.boost, $"{input.pitch} {input.throttle} {input.boost}");
    }
}
