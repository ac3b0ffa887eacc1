// Engine stand-in (stubs/): plain headless replacement for the engine's Application, Time, Debug and SceneManager; not the engine's code.
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13,
    }

    public static class Application
    {
        internal static string s_Product = "Player";
        internal static bool s_BatchMode, s_QuitPending;

        public static event Func<bool> wantsToQuit;

        /// <summary>
        /// Any OS other than Windows or macOS reports LinuxPlayer here; the engine's
        /// RuntimePlatform has many more values.
        /// </summary>
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public static bool isBatchMode => s_BatchMode;
        /// <summary>
        /// Fixed at true in this stub, unlike the engine, where it follows whether the player
        /// window has focus.
        /// </summary>
        public static bool isFocused => true;
        public static bool isMobilePlatform => false;
        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        // Beside the working directory, as a player's "<name>_Data" folder sits beside the player.
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), s_Product + "_Data");

        public static string persistentDataPath
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("HOME");
                if (string.IsNullOrEmpty(home)) home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // The company folder is fixed as DefaultCompany here; the engine puts the
                // project's company name in this path.
                string dir = Path.Combine(home, ".config", "unity3d", "DefaultCompany", s_Product);
                try { Directory.CreateDirectory(dir); } catch (Exception) { }
                return dir;
            }
        }

        // Carried out at the end of the frame (HeadlessPlayer).
        public static void Quit() => s_QuitPending = true;

        internal static bool AskWantsToQuit()
        {
            Func<bool> handlers = wantsToQuit;
            if (handlers == null) return true;
            bool ok = true;
            foreach (Func<bool> h in handlers.GetInvocationList())
            {
                try { ok &= h(); }
                catch (Exception e) { Debug.LogExceptionInternal(e); }
            }
            return ok;
        }
    }

    public static class Time
    {
        // Scaled time of the frame, unscaled time, fixed time; kept in double so long runs do not drift.
        internal static double s_Time, s_Unscaled, s_Fixed, s_Delta, s_UnscaledDelta;
        internal static bool s_InFixed;
        internal static int s_Frame;
        static readonly System.Diagnostics.Stopwatch s_Clock = System.Diagnostics.Stopwatch.StartNew();

        public static float time => (float)(s_InFixed ? s_Fixed : s_Time);
        public static float deltaTime => s_InFixed ? fixedDeltaTime : (float)s_Delta;
        public static float unscaledTime => (float)s_Unscaled;
        public static float unscaledDeltaTime => (float)s_UnscaledDelta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => s_Frame;
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;

        internal static void Reset()
        {
            s_Time = s_Unscaled = s_Fixed = s_Delta = s_UnscaledDelta = 0;
            s_Frame = 0;
            s_InFixed = false;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            maximumDeltaTime = 1f / 3f;
        }
    }

    public static class Debug
    {
        static readonly object s_Lock = new object();

        /// <summary>
        /// Log and LogWarning write the same bare text to standard output here; the engine records
        /// a warning under its own log type.
        /// </summary>
        public static void Log(object message) => Write(message?.ToString() ?? "Null");

        public static void LogWarning(object message) => Write(message?.ToString() ?? "Null");

        internal static void LogExceptionInternal(Exception e) => Write(e.ToString());

        internal static void Write(string line)
        {
            lock (s_Lock) Console.Out.WriteLine(line);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
    }

    public struct Scene
    {
        internal Scene(int index) { buildIndex = index; }

        public int buildIndex { get; }
    }

    public static class SceneManager
    {
        internal static int s_Pending = -1;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        // Carried out at the end of the frame (HeadlessPlayer).
        public static void LoadScene(int sceneBuildIndex) => s_Pending = sceneBuildIndex;

        internal static void RaiseLoaded(int index)
        {
            if (sceneLoaded == null) return;
            foreach (UnityAction<Scene, LoadSceneMode> h in sceneLoaded.GetInvocationList())
            {
                try { h(new Scene(index), LoadSceneMode.Single); }
                catch (Exception e) { Debug.LogExceptionInternal(e); }
            }
        }
    }
}
