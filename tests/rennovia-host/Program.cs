/*
 * Runs as a console program inside the device host and checks the RENNOVIA calls in one fixed
 * sequence. Every step depends on the state the earlier steps leave behind: proxy not yet started,
 * maps running on display 1, video then taking display 1, and so on. Check compares values with
 * object.Equals, prints ok or FAIL, and counts each result. A StateChanged handler collects event
 * text that TakeEvents reads out and clears, while the list and app-state handlers overwrite one
 * variable each. The exit code is 1 if any check failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RennoviaHostChecks
{
    // Paths through the internal calls, run inside the device host (stubs/rennovia), e.g.
    // RENNOVIA_DISPLAYS=2 RENNOVIA_PACKAGES=com.example.maps,com.example.video RENNOVIA_SYSTEM_PACKAGES=com.android.settings
    // RENNOVIA_TOUCH_LOG=/tmp/touches.log rennovia-host RennoviaHostChecks.exe
    // Expected values come from the same settings. Last line: "N passed, N failed".
    public static class Program
    {
        static int passed, failed;
        /// <summary>
        /// Filled by the StateChanged handler and emptied by each TakeEvents call, so each check
        /// sees only the events raised since the previous one.
        /// </summary>
        static readonly List<string> events = new List<string>();

        static void Check(string name, object expected, object actual)
        {
            // Both values are boxed, so an int and a long with the same number would still count
            // as a failure.
            if (Equals(expected, actual))
            {
                passed++;
                Console.WriteLine($"ok - {name}");
            }
            else
            {
                failed++;
                Console.WriteLine($"FAIL - {name}: expected <{expected}>, got <{actual}>");
            }
        }

        static string TakeEvents()
        {
            string all = string.Join(" ", events);
            events.Clear();
            return all;
        }

        static string Describe(RennoviaTexture t)
        {
            return t == null ? "null" : $"{t.displayId} {t.width}x{t.height} touch {t.touchId} region {t.touchRegionWidth}x{t.touchRegionHeight}";
        }

        public static int Main()
        {
            int displays = int.Parse(Environment.GetEnvironmentVariable("RENNOVIA_DISPLAYS") ?? "2");
            // RENNOVIA_PACKAGES must list at least two names, because the first two are used as
            // maps and video.
            string[] apps = (Environment.GetEnvironmentVariable("RENNOVIA_PACKAGES") ?? "").Split(',');
            string system = Environment.GetEnvironmentVariable("RENNOVIA_SYSTEM_PACKAGES") ?? "";
            string touchLog = Environment.GetEnvironmentVariable("RENNOVIA_TOUCH_LOG");
            string maps = apps[0], video = apps[1], absent = "com.example.absent";
            // Both start as null and are set only by the handlers below.
            string list = null, state = null;
            RennoviaExternalTexture.StateChanged += e => events.Add($"{e.PackageName}:{e.State}@{e.DisplayId}");
            RennoviaExternalTexture.PackageListReceived += (third, l) => list = $"{third}:{l}";
            RennoviaExternalTexture.AppStateReceived += (p, s) => state = $"{p}:{s}";

            Check("display count before the proxy starts", 0, RennoviaExternalTexture.GetVirtualDisplayCount());
            RennoviaExternalTexture.StartApp(maps, 0);
            RennoviaExternalTexture.RequestInstalledPackageList(false);
            // "|" means no events were raised and list is still null, since a null string
            // concatenates as empty.
            Check("start and request before the proxy starts get no reply", "|", TakeEvents() + "|" + list);
            Check("StartProxyService", true, RennoviaExternalTexture.StartProxyService());
            Check("display count", displays, RennoviaExternalTexture.GetVirtualDisplayCount());

            RennoviaExternalTexture.RequestInstalledPackageList(true);
            Check("third-party package list", "True:" + string.Join(",", apps), list);
            RennoviaExternalTexture.RequestInstalledPackageList(false);
            // Empty names are dropped, so an unset RENNOVIA_SYSTEM_PACKAGES adds nothing to the
            // expected list.
            Check("full package list", "False:" + string.Join(",", apps.Concat(system.Split(',')).Where(n => n != "")), list);
            RennoviaExternalTexture.RequestAppState(maps);
            Check("state of an installed app", maps + ":Installed", state);
            RennoviaExternalTexture.RequestAppState(absent);
            Check("state of a missing app", absent + ":Unknown", state);

            RennoviaExternalTexture.StartApp(maps, 1);
            Check("StartApp events", $"{maps}:Started@1 {maps}:Foreground@1", TakeEvents());
            RennoviaExternalTexture.RequestAppState(maps);
            Check("state after start", maps + ":Foreground", state);
            RennoviaTexture byName = RennoviaExternalTexture.GetRennoviaTextureObject(maps);
            RennoviaTexture byVd = RennoviaExternalTexture.GetRennoviaTextureObjectByVd(1);
            Check("texture by package", "1 1280x720 touch 1 region 1280x720", Describe(byName));
            // Looking up by package and by display must give the same native record, compared by
            // pointer.
            Check("texture by display is the same record", byName.m_Ptr, byVd.m_Ptr);
            Check("texture name by package and by display", RennoviaExternalTexture.GetRennoviaTexture(maps), RennoviaExternalTexture.GetRennoviaTextureByVd(1));
            Check("texture name is set", true, RennoviaExternalTexture.GetRennoviaTexture(maps) != IntPtr.Zero);
            Check("no texture on an empty display", "null", Describe(RennoviaExternalTexture.GetRennoviaTextureObjectByVd(0)));
            Check("no texture for an app not running", IntPtr.Zero, RennoviaExternalTexture.GetRennoviaTexture(video));

            // Repoints byVd at video, which is not running, so its pointer becomes zero.
            RennoviaExternalTexture.RefreshTexturePtr(byVd, video);
            Check("refresh to an app not running stores zero", IntPtr.Zero, byVd.m_Ptr);
            RennoviaExternalTexture.RefreshTexturePtrByVd(byVd, 1);
            Check("refresh by display repoints", byName.m_Ptr, byVd.m_Ptr);
            byVd.Dispose();
            // With a zero pointer, reading width throws, and Try turns that into the exception's
            // type name.
            Check("property through a zero pointer throws", "NullReferenceException", Try(() => byVd.width));

            // The old log is deleted so the check below sees only this run's lines.
            if (touchLog != null)
                File.Delete(touchLog);
            RennoviaExternalTexture.ProcessTouches(maps, "0 Began 100 200");
            RennoviaExternalTexture.ProcessTouches(video, "0 Began 1 1");
            RennoviaExternalTexture.ProcessTouches(maps, "0 Ended 110 210");
            // The video touch is dropped because video is not running, and batch numbers count up
            // per app.
            Check("touches kept for the running app only", $"{maps} display 1 touch 1 batch 1: 0 Began 100 200|{maps} display 1 touch 1 batch 2: 0 Ended 110 210",
                touchLog == null ? "RENNOVIA_TOUCH_LOG not set" : string.Join("|", File.ReadAllLines(touchLog)));

            RennoviaExternalTexture.StartApp(video, 1);
            Check("a second app on the display stops the first", $"{maps}:Stopped@1 {video}:Started@1 {video}:Foreground@1", TakeEvents());
            RennoviaExternalTexture.RefreshTexturePtrByVd(byName, 1);
            // Display 1 now shows video, whose touch id is 2.
            Check("display now shows the second app", "1 1280x720 touch 2 region 1280x720", Describe(byName));
            RennoviaExternalTexture.StartApp(video, 0);
            Check("moving an app to another display", $"{video}:Stopped@1 {video}:Started@0 {video}:Foreground@0", TakeEvents());
            RennoviaExternalTexture.StopApp(video);
            // The second StopApp raises no event; only one Stopped is expected.
            RennoviaExternalTexture.StopApp(video);
            Check("StopApp events", $"{video}:Stopped@0", TakeEvents());
            Check("no texture after stop", "null", Describe(RennoviaExternalTexture.GetRennoviaTextureObject(video)));
            RennoviaExternalTexture.RequestAppState(video);
            Check("state after stop", video + ":Stopped", state);

            RennoviaExternalTexture.StartApp(absent, 0);
            Check("starting a missing package", $"{absent}:Uninstalled@0", TakeEvents());
            // Displays are numbered from 0, so an index equal to the count is out of range.
            RennoviaExternalTexture.StartApp(maps, displays);
            Check("starting on a display that does not exist", $"{maps}:Unknown@{displays}", TakeEvents());

            Console.WriteLine($"{passed} passed, {failed} failed");
            return failed == 0 ? 0 : 1;
        }

        /// <summary>
        /// Returns the value as text, or the thrown exception's type name, so the result can go to
        /// Check as a string.
        /// </summary>
        static string Try(Func<int> read)
        {
            try
            {
                return read().ToString();
            }
            catch (Exception e)
            {
                return e.GetType().Name;
            }
        }
    }
}
