/*
 * Runs the game as a separate player process through GameDriver.RunPlayer, feeding it a script of
 * newline-separated input commands and then checking its exit code, its output text and the prefs
 * file left in a fresh home directory. The Tap and Click helpers place their input using on-screen
 * rectangles or fractions of the screen, which means a GameDriver must be created first so that
 * Screen.width and Screen.height are set. Both helpers turn top-down GUI y into bottom-up screen y
 * by taking it from Screen.height.
 */
using System.Globalization;
using System.Linq;
using AirFight;
using UnityEngine;
using Xunit;

// Jobs 10 and 12 in the Player executable, where the process has to end: quitting with the
// settings saved, and the touch controls on a touch screen.
public class GamePlayerTests
{
    /// <summary>
    /// Sends a Began and an Ended event at the same point, each followed by a 0.02 s wait. With a
    /// screen height of 900, a guiY of 100 becomes 800. Using the invariant culture keeps a dot as
    /// the decimal point in the script.
    /// </summary>
    static string Tap(int id, float x, float guiY) =>
        string.Format(CultureInfo.InvariantCulture, "touch {0} Began {1} {2}\nwait 0.02\ntouch {0} Ended {1} {2}\nwait 0.02\n", id, x, Screen.height - guiY);

    /// <summary>
    /// Aims at the centre of the rectangle. For example, Rect(100, 50, 200, 40) on a screen 900
    /// high gives "click 0 200 830".
    /// </summary>
    static string Click(Rect r) =>
        string.Format(CultureInfo.InvariantCulture, "click 0 {0} {1}\n", r.x + r.width / 2, Screen.height - r.y - r.height / 2);

    [Fact]
    public void QuitFromTheMenuThePauseScreenOrTheWindowSavesTheSettingsAndEnds()
    {
        using (new GameDriver()) { }           // the stand-in's 1600x900 screen for the rectangles
        // The three quit routes: the menu's quit button; pausing a started flight, raising
        // sensitivity one step and using the pause screen's quit button; and the window's own quit
        // command.
        var runs = new[]
        {
            "wait 1\n" + Click(Hud.MenuQuitRect()),
            "wait 1\nkey Return\nwait 1\nkey Escape\nkey DownArrow\nkey RightArrow\n" + Click(Hud.PauseQuitRect()),
            "wait 1\nquit\n",
        };
        foreach (string input in runs)
        {
            string home = GameDriver.NewHome();
            var (code, output) = GameDriver.RunPlayer(home, input + "wait 10\n");
            Assert.Equal(0, code);
            Assert.DoesNotContain("Exception", output);
            Assert.DoesNotContain("shutdown stalled", output);
            // Only the pause route raises sensitivity, from 1.8 to 1.9. Every route must still
            // write the value to the prefs before exiting.
            Assert.Equal(input.Contains("Escape") ? "1.9" : "1.8", GameDriver.Saved(home, "af.sens"));
        }
    }

    [Fact]
    public void TouchScreenTakesOffThenWorksGearAndPauseButtons()
    {
        string home = GameDriver.NewHome();
        // Each line has three tab-separated fields. Setting af.lang to 0 and af.spawn to 1 starts
        // the player in English with an air start.
        System.IO.File.WriteAllText(GameDriver.PrefsFile(home), "i\taf.lang\t0\ni\taf.spawn\t1\n");
        Rect takeOff;
        // Reads the TAKE OFF rectangle from an in-process layout; creating that driver also sets
        // the screen size used on the next line.
        using (var g = new GameDriver()) takeOff = g.At("TAKE OFF");
        float w = Screen.width, h = Screen.height;
        // "screen" prints the current screen text, and each "markN" is an unknown command whose
        // error line later cuts the output into three pieces: after take-off, after the gear tap,
        // and after the menu tap.
        var (code, output) = GameDriver.RunPlayer(home, "wait 1\n" + Tap(0, takeOff.x + takeOff.width / 2, takeOff.y + takeOff.height / 2)
            + "wait 1\nscreen\nmark1\n" + Tap(1, TouchPilot.BtnX * w, TouchPilot.GearCy * h)
            + "wait 0.5\nscreen\nmark2\n" + Tap(2, TouchPilot.MenuCx * w, TouchPilot.MenuCy * h) + "wait 0.1\nscreen\nquit\n", touch: true);
        Assert.Equal(0, code);
        string[] s = output.Split("unknown command: mark");
        // Exactly two marks give three pieces; a missing mark or an extra one breaks the indexing
        // below.
        Assert.Equal(3, s.Length);
        // After take-off the gear line shows true, and the gear tap turns it to false.
        Assert.Contains(L.GearFlapsLine(true, false), s[0]);
        Assert.DoesNotContain("CLICK THE WINDOW", s[0]);        // a touch screen needs no capture click
        Assert.Contains(L.GearFlapsLine(false, false), s[1]);
        Assert.Contains("PAUSED", s[2]);
    }

    [Fact]
    public void OnATouchScreenTheMouseTakesTheStickWithoutFiringOrMovingTheThrottle()
    {
        // Air start through the prefs line, so Return puts the player straight into flight.
        using var g = new GameDriver(true, null, "i\taf.spawn\t1");
        g.Do("key Return", "wait 0.5");
        new GameObject("TouchPilot").AddComponent<TouchPilot>();     // what the start adds on a touch screen
        // A mouse click at (300, 300) has to be taken as a stick touch only.
        g.Do("wait 0.1", "click 0 300 300");
        Assert.False(TouchPilot.Fire);
        // The test treats -1 as "no throttle setting from the touch controls".
        Assert.Equal(-1f, TouchPilot.ThrottleSet);
        Assert.True(TouchPilot.Active);
        g.Do("wait 0.1");                                             // the button is up again
        Assert.False(TouchPilot.Active);
    }
}
