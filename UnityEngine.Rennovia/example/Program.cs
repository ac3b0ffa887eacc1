/*
 * Starts the RENNOVIA proxy service, reads the virtual display count and subscribes to state
 * changes, then starts, stops and starts again through RennoviaExternalTexture, printing each call
 * and result. Without arguments the package is com.example.maps and the name expected to be absent
 * is com.example.absent.
 */
using System;
using UnityEngine;

namespace RennoviaExample
{
    // What a game script does with the RENNOVIA API. Runs inside the device host (stubs/rennovia):
    // rennovia-host RennoviaExample.exe [INSTALLED_PACKAGE [MISSING_PACKAGE]]
    public static class Program
    {
        public static int Main(string[] args)
        {
            string package = args.Length > 0 ? args[0] : "com.example.maps";
            string missing = args.Length > 1 ? args[1] : "com.example.absent";

            Console.WriteLine($"StartProxyService: {RennoviaExternalTexture.StartProxyService()}");
            int displays = RennoviaExternalTexture.GetVirtualDisplayCount();
            Console.WriteLine($"GetVirtualDisplayCount: {displays}");
            // The handler is attached before the StartApp calls, so any state change they raise is
            // printed.
            RennoviaExternalTexture.StateChanged += e => Console.WriteLine($"StateChanged: {e.PackageName} {e.State} on display {e.DisplayId}");

            // The last display is chosen: with 3 virtual displays this is 2, and with none it is
            // -1.
            int display = displays - 1;
            Console.WriteLine($"StartApp({package}, {display})");
            RennoviaExternalTexture.StartApp(package, display);
            Console.WriteLine($"StopApp({package})");
            RennoviaExternalTexture.StopApp(package);
            Console.WriteLine($"StartApp({missing}, 0)");
            RennoviaExternalTexture.StartApp(missing, 0);
            return 0;
        }
    }
}
