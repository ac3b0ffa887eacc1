/*
 * Drives the menu through an in-process GameDriver. The first session starts in Chinese, switches
 * to English, picks a jet, damage model, spawn and belt, and checks both the live fields and the
 * values written to the prefs file under the driver's home directory. A second driver opened on
 * the same home then checks that a fresh start reads those values back. The Full Real step comes
 * last so the test can confirm that its runway lock leaves the saved air start alone.
 */
using System.Linq;
using AirFight;
using UnityEngine;
using Xunit;

// Job 1: the menu's choices, kept in the saved settings.
public class GameMenuTests
{
    [Fact]
    public void MenuChoicesAreTakenAndKeptInTheSavedSettings()
    {
        // Declared outside the first using so the second driver can open the same prefs file after
        // the first is disposed.
        string home;
        using (var g = new GameDriver(english: false))
        {
            home = g.Home;
            Assert.True(L.zh);
            g.Do("key L");                       // language: English from now on, saved at once
            Assert.False(L.zh);
            Assert.Equal("0", GameDriver.Saved(home, "af.lang"));
            g.Do("wait 0.1");
            // Clicks find buttons by their shown text, so they must use the English labels that
            // the language switch has just put in place.
            g.Click("MODERN JETS");
            g.Do("wait 0.1");
            g.Click("F-4M PHANTOM");
            g.Click("HISTORICAL");
            g.Click("AIR START");
            Assert.Equal("1", GameDriver.Saved(home, "af.spawn"));
            g.Click("STEALTH");
            g.Do("wait 0.1");
            var gm = GameDriver.Gm;
            Assert.True(gm.modernMode);
            // Picking F-4M PHANTOM leaves plane index 2, and HISTORICAL is read back as
            // DamageMode.Realistic.
            Assert.Equal(2, gm.modernPlane);
            Assert.Equal(DamageMode.Realistic, gm.damageMode);
            Assert.Equal(SpawnMode.Air, GameSettings.spawnMode);
            Assert.Equal(BeltType.Stealth, GameSettings.belt);
            Assert.Contains("[ AIR START ]", g.Labels.Select(l => l.text));
            // The stealth belt is written to the prefs as "2".
            Assert.Equal("2", GameDriver.Saved(home, "af.belt"));
            g.Click("FULL REAL");                // full real locks the runway start but keeps the saved pick
            // With Full Real on, the air start button shows this changed label, and clicking it
            // must not change spawnMode.
            g.Click("AIR START (FULL REAL DISABLED)");
            Assert.Equal(SpawnMode.Air, GameSettings.spawnMode);
            Assert.True(g.Shows("Full real always rolls from the runway"));
        }
        // A new start reads them back.
        using (var g = new GameDriver(home: home))
        {
            Assert.False(L.zh);
            Assert.Equal(SpawnMode.Air, GameSettings.spawnMode);
            Assert.Equal(BeltType.Stealth, GameSettings.belt);
            // The "> " prefix marks the selected belt in the menu built on the new start.
            Assert.Contains("> STEALTH", g.Labels.Select(l => l.text));
        }
    }
}
