/*
 * Checks the match cycle through GameDriver: the start layout, death and respawn, and the end
 * states. Each driver boots a fresh game with its own HOME, and these tests change static state
 * such as GameSettings and Time.timeScale, so the assembly runs tests one at a time.
 */
using System.Linq;
using AirFight;
using UnityEngine;
using Xunit;

// Jobs 2, 7 and 9: a match starts with every aircraft in its place; a lost aircraft leads to the
// respawn map; the match ends in victory or defeat and R brings the menu back.
public class GameMatchTests
{
    [Fact]
    public void MatchStartsThePlayerAndSixBotsOnTheirRunwaysOrInTheAir()
    {
        // The second driver boots only after the first is disposed, so each layout starts from a
        // fresh settings file.
        using (var g = new GameDriver())
        {
            g.Do("key Return", "wait 1");
            var gm = GameDriver.Gm;
            Assert.Equal(MatchState.Playing, gm.state);
            // Seven aircraft with three on team 0 leaves four on team 1.
            Assert.Equal(7, gm.All.Count);
            Assert.Same(gm.player, gm.All[0]);
            Assert.Equal(3, gm.All.Count(a => a.team == 0));
            foreach (Aircraft a in gm.All)
            {
                Assert.True(a.grounded && a.alive, a.callsign);
                Assert.Same(Airfield.ForTeam(a.team), a.field);
                Assert.Equal(a == gm.player, a.pilot is PlayerPilot);
            }
            Assert.Equal("P-40 WARHAWK", gm.player.modelName);
            // The default piston fighter carries none of the jet systems.
            Assert.Null(gm.player.GetComponent<Countermeasures>());
            Assert.Null(gm.player.GetComponent<MissileSystem>());
            Assert.Null(gm.player.GetComponent<GunPod>());
            Assert.Equal("Bf 109 E-4", gm.All.First(a => a.team == 1).modelName);
        }
        using (var g = new GameDriver(true, null, "i\taf.spawn\t1"))
        {
            g.Do("key Return", "wait 1");
            var gm = GameDriver.Gm;
            Assert.Equal(7, gm.All.Count);
            foreach (Aircraft a in gm.All)
            {
                Assert.False(a.grounded, a.callsign);
                Assert.InRange(a.Altitude, 900f, 3200f);
                Assert.InRange(a.core.Speed, 60f, 110f);
            }
            // The player is above the home field's chosen slot.
            Vector3 over = GameManager.AirSpawnPoint(gm.selectedSpawn, Airfield.ForTeam(0)) - gm.player.transform.position;
            Assert.True(new Vector2(over.x, over.z).magnitude < 300f, over.ToString());
        }
        }

    [Fact]
    public void DeathLeadsToTheRespawnMapWhereSlotAndBeltAreChosenAndDeployed()
    {
        using var g = new GameDriver();
        g.Do("key Return", "wait 0.5");
        var gm = GameDriver.Gm;
        Aircraft lost = gm.player;
        lost.Kill(1);
        g.Do("wait 0.5");
        Assert.True(g.Shows("AIRFRAME LOST") && g.Shows("PREPARING RESPAWN"));
        // One death costs team 0 twenty tickets, down to 380.
        Assert.Equal((1, 380), (gm.playerDeaths, gm.tickets[0]));
        g.Do("wait 2");
        Assert.Equal(MatchState.Respawning, gm.state);
        // Alpha3 picks slot index 2, and Tab moves the belt to Tracer. The prefs file already
        // holds "1" for it, so the choice is saved at once.
        g.Do("key Alpha3", "key Tab", "wait 0.1");
        Assert.Equal(2, gm.selectedSpawn);
        Assert.Equal(BeltType.Tracer, GameSettings.belt);
        Assert.Equal("1", GameDriver.Saved(g.Home, "af.belt"));
        Assert.True(g.Shows("SLOT 3"));
        g.Click("STEALTH");
        g.Do("wait 0.1");
        Assert.Equal(BeltType.Stealth, GameSettings.belt);
        // Click runs a Do command, so the state is Playing right after DEPLOY without a wait.
        g.Click("DEPLOY");
        Assert.Equal(MatchState.Playing, gm.state);
        Aircraft p = gm.player;
        Assert.True(p != lost && p.alive && p.grounded);
        Assert.True(Vector3.Distance(GameManager.SpawnPoints[2].pos, p.transform.position) < 5f);
        Assert.Equal(BeltType.Stealth, p.guns.belt);
    }

    [Fact]
    public void MatchEndsInVictoryOrDefeatAndRBringsTheMenuBack()
    {
        using var g = new GameDriver();
        g.Do("key Return", "wait 0.5");
        var gm = GameDriver.Gm;
        gm.tickets[1] = 20;                     // the enemy's last life
        gm.All.First(a => a.team == 1).Kill(0);
        g.Do("wait 0.5");
        Assert.Equal(MatchState.Ended, gm.state);
        Assert.Equal("VICTORY", gm.endMessage);
        // The driver's Dispose puts timeScale back to 1 so this slow-down cannot carry into later
        // tests.
        Assert.Equal(0.35f, Time.timeScale);
        Assert.True(g.Shows("VICTORY") && g.Shows("PRESS R TO FLY AGAIN"));
        g.Do("key R", "wait 0.5");
        // GameManager.I is read again in case R replaced the instance.
        gm = GameDriver.Gm;
        Assert.Equal(MatchState.Menu, gm.state);
        Assert.Equal(1f, Time.timeScale);
        Assert.True(g.Shows("TAKE OFF"));
        g.Do("key Return", "wait 0.5");
        Assert.Equal(7, gm.All.Count);
        gm.tickets[0] = 20;
        gm.player.Kill(1);
        g.Do("wait 0.5");
        Assert.Equal("DEFEAT", gm.endMessage);
        Assert.True(g.Shows("DEFEAT"));
    }
}
