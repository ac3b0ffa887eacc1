using System.Linq;
using AirFight;
using UnityEngine;
using Xunit;

// Jobs 2 and 9: a match starts with every aircraft in its place; it ends in victory or defeat
// and R brings the menu back.
public class GameMatchTests
{
    [Fact]
    public void MatchStartsThePlayerAndSixBotsOnTheirRunwaysOrInTheAir()
    {
        using (var g = new GameDriver())
        {
            g.Do("key Return", "wait 1");
            var gm = GameDriver.Gm;
            Assert.Equal(MatchState.Playing, gm.state);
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
}
