using System.Linq;
using AirFight;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

// Jobs 4 and 5: guns, damage, AI, anti-aircraft fire and the score; the jets' weapons.
public class GameCombatTests
{
    readonly ITestOutputHelper _o;
    public GameCombatTests(ITestOutputHelper o) { _o = o; }

    [Fact]
    public void GunsDamageAndKillsFeedScoreFeedAndTicketsWhileBotsAndFlakFight()
    {
        using var g = new GameDriver(true, null, "i\taf.spawn\t1");
        g.Do("key Return", "wait 0.5");
        var gm = GameDriver.Gm;
        Aircraft p = gm.player;
        Aircraft foe = gm.SpawnForProbe(1, p.transform.position + p.core.Forward * 180f, p.core.rotation, p.core.Speed * 0.9f);
        g.Do("hold Space", "wait 2", "release Space");
        var ds = foe.damageSystem;
        _o.WriteLine($"hits {ds.parts.Sum(q => q.hits)} dmg {ds.TotalDamage01:0.00} burn {ds.burningCount} leak {ds.FuelLeaking} alive {foe.alive} score {gm.playerScore} hit {gm.hitKind}");
        Assert.True(ds.parts.Sum(q => q.hits) > 0 && ds.TotalDamage01 > 0f);
        Assert.Contains(ds.parts, q => q.state != PartState.Intact);
        Assert.Same(p, foe.lastAttacker);
        // Finished off: the kill is the player's.
        foe.KillStructural("Airframe destroyed");
        g.Do("wait 0.5");
        _o.WriteLine($"kills {gm.playerKills} score {gm.playerScore} tickets {gm.tickets[0]} {gm.tickets[1]} feed {string.Join("|", gm.killFeed.Select(f => f.text))} debris {foe.DebrisCount}");
        Assert.Equal(1, gm.playerKills);
        Assert.Equal(380, gm.tickets[1]);
        Assert.Equal(L.FeedLine(L.Me, foe.callsign), gm.killFeed[0].text);
        Assert.True(foe.DebrisCount > 0);
        // An intruder over the enemy field draws its guns; the bots fight on their own.
        Airfield enemy = Airfield.ForTeam(1);
        Aircraft raider = gm.SpawnForProbe(0, enemy.FromLocal(0f, 400f, -1500f), Quaternion.LookRotation(enemy.Axis), 120f);
        g.Do("wait 15");
        _o.WriteLine($"aa {string.Join(",", AntiAir.All.Select(a => a.team + ":" + a.RoundsFired))} raider {raider.alive} {raider.damageSystem.TotalDamage01:0.00} ");
        foreach (var a in gm.All) _o.WriteLine($"{a.callsign} t{a.team} alive {a.alive} dmg {a.damageSystem?.TotalDamage01:0.00} by {(a.lastAttacker ? a.lastAttacker.callsign : "-")} ammo {a.guns.TotalAmmo}/{a.guns.MaxAmmo}");
        Assert.Contains(AntiAir.All, a => a.team == 1 && a.RoundsFired > 0);
        g.Do("wait 25");
        foreach (var a in gm.All) _o.WriteLine($"{a.callsign} t{a.team} alive {a.alive} dmg {a.damageSystem?.TotalDamage01:0.00} by {(a.lastAttacker ? a.lastAttacker.callsign : "-")} ammo {a.guns.TotalAmmo}/{a.guns.MaxAmmo}");
        Assert.Contains(gm.All, a => a != null && a.lastAttacker != null && a.lastAttacker != p && a.lastAttacker.team != a.team);
    }
}
