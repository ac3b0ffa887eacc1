/*
 * Three in-process screen tests. The first pauses a flight, changes the pause settings with keys
 * and the scroll wheel, and checks the live values, the screen mode, the pilot and the prefs file
 * before a click resumes play. The second damages the player's parts directly and checks the HUD
 * text and the rasterised damage schematic. The third flips the F3–F9 switches. Because those
 * switches are shared static state, the third test records their values beforehand, compares
 * against them, and toggles them back at the end.
 */
using System.Linq;
using AirFight;
using UnityEngine;
using Xunit;

// Jobs 6, 11 and 13: the pause screen and its saved settings, the flight HUD with the damage
// schematic, and the performance overlay.
public class GameScreenTests
{
    [Fact]
    public void PauseChangesWindowModeSensitivityAndAutoCentreSavesThemAndResumes()
    {
        using var g = new GameDriver();
        // Return starts the flight and Escape pauses it; the waits let frames run so the state
        // changes take effect.
        g.Do("key Return", "wait 0.5", "key Escape", "wait 0.1");
        var gm = GameDriver.Gm;
        Assert.Equal(MatchState.Paused, gm.state);
        Assert.Equal(0f, Time.timeScale);
        Assert.True(g.Shows("PAUSED") && g.Shows("> WINDOW MODE"));
        // Right changes the window mode, Down moves to sensitivity, Right raises it from 1.8 to
        // 1.9, Down moves to auto-centre, and one scroll step turns it off.
        g.Do("key RightArrow", "key DownArrow", "key RightArrow", "key DownArrow", "scroll 1", "wait 0.1");
        Assert.Equal(ScreenMode.Borderless, GameSettings.screenMode);
        // Borderless mode shows up as FullScreenWindow at 1920x1080.
        Assert.Equal((1920, 1080, FullScreenMode.FullScreenWindow), (Screen.width, Screen.height, Screen.fullScreenMode));
        Assert.Equal(1.9f, GameSettings.mouseSensitivity, 3);
        Assert.False(GameSettings.autoRecentre);
        // The new sensitivity also reaches the flying pilot at once, not just the settings.
        Assert.Equal(1.9f, gm.player.GetComponent<PlayerPilot>().mouseSensitivity, 3);
        // Borderless is saved as "1" and auto-centre off as "0".
        Assert.Equal(("1", "1.9", "0"), (GameDriver.Saved(g.Home, "af.screen"), GameDriver.Saved(g.Home, "af.sens"), GameDriver.Saved(g.Home, "af.recentre")));
        Assert.True(g.Shows("> AUTO-CENTRE") && g.Shows("OFF"));
        g.Do("click 0 200 200");                 // anywhere but QUIT resumes
        Assert.Equal(MatchState.Playing, gm.state);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void FlightHudShowsTheInstrumentsAndTheDamageSchematic()
    {
        // Air start, so the flight HUD is up after one second.
        using var g = new GameDriver(true, null, "i\taf.spawn\t1");
        g.Do("key Return", "wait 1");
        var gm = GameDriver.Gm;
        Aircraft p = gm.player;
        // Each label is matched as a substring, and the failure message names the missing one.
        foreach (string s in new[] { "SPEED ", "ALTITUDE ", "AMMO 600", "TARGET", "SCORE 0", "DAMAGE", "AIRFRAME", "PILOT OK", "HYD 100%", "100%" })
            Assert.True(g.Shows(s), s);
        // The scale is Screen.height / 768; on a 900-high screen that is about 1.17. The last
        // frame's draw log must have a DrawTexture entry at the rectangle's corner, formatted by
        // F, that ends in 384x300.
        Rect sr = Hud.SchemaRect(Screen.width, Screen.height, Screen.height / 768f);
        Assert.Contains(GUI.LastFrame(), l => l.StartsWith("DrawTexture") && l.EndsWith(" 384x300")
            && l.Contains(F(sr.x) + " " + F(sr.y)));
        var orange = new Color32(245, 140, 40, 240);
        // Undamaged, the schematic contains no pixel of the heavy-damage orange.
        Assert.DoesNotContain(orange, Hud.Rasterise(p.damageSystem));
        AircraftPart tank = p.damageSystem.parts.First(q => q.def.isFuel), hull = p.damageSystem.GetPart(PartType.Fuselage);
        // The fuel tank takes 30% of its integrity as damage and the fuselage takes 60%.
        tank.ApplyDamage(tank.def.integrity * 0.3f);
        hull.ApplyDamage(hull.def.integrity * 0.6f);
        gm.ReportHit(GameManager.HitKind.Heavy);
        // The wait lets the HUD pick up the new warnings after the hit is reported.
        g.Do("wait 0.5");
        Assert.True(g.Shows("FUEL LEAK") && g.Shows("SEVERE DAMAGE"));
        // The health fraction is rounded to a whole percent, for example 0.873 becomes 87, and
        // that text must be shown.
        int hp = Mathf.RoundToInt(p.HealthPercent * 100f);
        Assert.True(hp < 100 && g.Shows(hp + "%"), hp.ToString());
        // The schematic paints the hurt module in its damage colour (orange for heavy).
        Assert.Contains(orange, Hud.Rasterise(p.damageSystem));
    }

    /// <summary>
    /// Formats with at most one decimal and a dot, so 12.34 gives "12.3" and 12 gives "12".
    /// </summary>
    static string F(float v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public void PerformanceOverlayTogglesWithF3ToF9()
    {
        using var g = new GameDriver();
        g.Do("key Return", "wait 1");
        // The FPS overlay is on by default.
        Assert.Contains(g.Labels, l => l.text.StartsWith("FPS 60"));
        g.Do("key F3", "wait 0.1");
        Assert.DoesNotContain(g.Labels, l => l.text.StartsWith("FPS"));
        // Each key flips whatever state is current, so the starting values are kept and every
        // check below compares against them.
        bool haze = HeatHazeGrab.Enabled, flash = Bullets.I.lightsEnabled;
        int msaa = QualitySettings.antiAliasing, lights = QualitySettings.pixelLightCount;
        ShadowQuality sh = QualitySettings.shadows;
        // F3 shows the overlay again, and F4–F9 each flip one switch.
        g.Do("key F3", "key F4", "key F5", "key F6", "key F7", "key F8", "key F9", "wait 0.6");
        Assert.False(Camera.main.GetComponent<PostFx>().enabled);
        Assert.Equal(!haze, HeatHazeGrab.Enabled);
        Assert.Equal(!flash, Bullets.I.lightsEnabled);
        // Anti-aliasing flips between 0 and 2 samples, and pixel lights flip in the same way
        // below.
        Assert.Equal(msaa > 0 ? 0 : 2, QualitySettings.antiAliasing);
        Assert.NotEqual(sh == ShadowQuality.Disable, QualitySettings.shadows == ShadowQuality.Disable);
        Assert.Equal(lights > 0 ? 0 : 2, QualitySettings.pixelLightCount);
        Assert.Contains(g.Labels, l => l.text.StartsWith("FPS") && l.text.Contains("post off"));
        g.Do("key F5", "key F6", "key F7", "key F8", "key F9", "wait 0.1");   // put the shared switches back
    }
}
