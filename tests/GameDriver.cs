using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AirFight;
using UnityEngine;
using Xunit;

// Plays the real game in-process as the Player does: a fresh HOME (default settings), the start
// class's scene 0 in the stand-in's loop, and the Player's input commands. An exception that the
// loop logs fails the test at the command that caused it.
sealed class GameDriver : IDisposable
{
    readonly StringWriter _log = new StringWriter();
    readonly TextWriter _out = Console.Out;
    readonly string _home = Environment.GetEnvironmentVariable("HOME");
    public readonly string Home;

    // prefs: lines for the settings file ("i<TAB>key<TAB>value"); English unless `english` is false.
    public GameDriver(bool english = true, string home = null, params string[] prefs)
    {
        Home = home ?? NewHome();
        Environment.SetEnvironmentVariable("HOME", Home);
        if (home == null) File.WriteAllLines(PrefsFile(Home), prefs.Concat(english ? new[] { "i\taf.lang\t0" } : new string[0]));
        // GameSettings.Load keeps the in-memory value for a missing key: start from the defaults.
        GameSettings.mouseSensitivity = 1.8f; GameSettings.autoRecentre = true; GameSettings.recentreRate = 3.5f;
        GameSettings.recentreDelay = 2.5f; GameSettings.belt = BeltType.Universal; GameSettings.spawnMode = SpawnMode.Airfield;
        Console.SetOut(_log);
        UnityEngine.Random.InitState(7);
        HeadlessPlayer.Boot(new string[0], typeof(GameManager).Assembly);
        Do("mouse 800 450", "wait 0.5");
    }

    public static GameManager Gm => GameManager.I;
    public string Log => _log.ToString();

    public void Do(params string[] commands)
    {
        foreach (string c in commands)
        {
            HeadlessPlayer.Command(c);
            string log = Log;
            int e = log.IndexOf("Exception:", StringComparison.Ordinal);
            Assert.True(e < 0, $"after '{c}': {(e < 0 ? "" : log.Substring(Math.Max(0, e - 200), Math.Min(1500, log.Length - Math.Max(0, e - 200))))}");
        }
    }

    // Labels drawn on the last frame: rectangle (GUI pixels, y down) and text.
    public (Rect r, string text)[] Labels => GUI.LastFrame().Where(l => l.StartsWith("Label ")).Select(l =>
    {
        string[] p = l.Split(new[] { ' ' }, 6);
        float F(int i) => float.Parse(p[i], System.Globalization.CultureInfo.InvariantCulture);
        return (new Rect(F(1), F(2), F(3), F(4)), p.Length > 5 ? p[5] : "");
    }).ToArray();

    public bool Shows(string text) => Labels.Any(l => l.text.Contains(L.T(text)));

    // A control's label: a card's "[ X ]" and "  X  " and a belt's "> X" all match X.
    public Rect At(string text)
    {
        foreach (var l in Labels)
            if (l.text.Trim(' ', '[', ']', '>') == L.T(text)) return l.r;
        throw new Xunit.Sdk.XunitException($"no '{text}' on screen:\n" + string.Join("\n", GUI.LastFrame()));
    }

    public void Click(string text) => Click(At(text));

    public void Click(Rect r) => Do(FormattableString.Invariant($"click 0 {r.x + r.width / 2} {Screen.height - r.y - r.height / 2}"));

    public void Dispose()
    {
        Console.SetOut(_out);
        Time.timeScale = 1f;
        Environment.SetEnvironmentVariable("HOME", _home);
    }

    public static string NewHome()
    {
        string d = Path.Combine(Path.GetTempPath(), "airfight-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static string PrefsFile(string home)
    {
        string d = Path.Combine(home, ".config", "unity3d", "DefaultCompany", "AirFight");
        Directory.CreateDirectory(d);
        return Path.Combine(d, "prefs");
    }

    // A value in the saved settings file, or null.
    public static string Saved(string home, string key) => File.Exists(PrefsFile(home))
        ? File.ReadAllLines(PrefsFile(home)).Select(l => l.Split('\t')).Where(p => p.Length == 3 && p[1] == key).Select(p => p[2]).FirstOrDefault()
        : null;

    // The Player executable in its own process (HOME = home), fed `input`; returns its exit code and output.
    public static (int code, string output) RunPlayer(string home, string input, bool touch = false)
    {
        string dir = Path.GetDirectoryName(typeof(GameDriver).Assembly.Location);      // tests/bin/<cfg>/net10.0
        string cfg = Path.GetFileName(Path.GetDirectoryName(dir));
        string repo = Path.GetFullPath(Path.Combine(dir, "..", "..", "..", ".."));
        string dll = Path.Combine(repo, "stubs", "Player", "bin", cfg, "net10.0", "Player.dll");
        var psi = new ProcessStartInfo("dotnet", $"\"{dll}\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        psi.Environment["HOME"] = home;
        psi.Environment["UNITY_TOUCHSCREEN"] = touch ? "1" : "0";
        using var p = Process.Start(psi);
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEndAsync();
        p.StandardInput.Write(input);
        p.StandardInput.Close();
        if (!p.WaitForExit(60000)) { p.Kill(); Assert.Fail("the player did not end:\n" + output.Result); }
        return (p.ExitCode, output.Result + err.Result);
    }
}
