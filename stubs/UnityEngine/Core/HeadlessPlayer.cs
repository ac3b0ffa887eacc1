// Engine stand-in (stubs/): the plain headless player loop (start, frames, standard-input commands, quit); not the engine's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class HeadlessPlayer
    {
        const double FramePeriod = 1.0 / 60.0;
        static readonly List<MethodInfo> s_AfterSceneLoad = new List<MethodInfo>();

        public static bool QuitRequested { get; private set; }

        // Boot, then the commands of `input` (frames run only as they say), then free frames until the game quits.
        public static int Run(string[] args, TextReader input, params Assembly[] game)
        {
            Boot(args, game);
            bool open = true;
            while (!QuitRequested)
            {
                string line = open ? input.ReadLine() : null;
                if (line == null) { open = false; Frame(); }
                else Command(line);
            }
            return 0;
        }

        public static void Boot(string[] args, params Assembly[] game)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
            Lifecycle.Reset();
            Time.Reset();
            Input.Reset();
            Screen.Reset();
            PlayerPrefs.Reset();
            QuitRequested = Application.s_QuitPending = false;
            SceneManager.s_Pending = -1;
            Application.s_BatchMode = args != null && args.Contains("-batchmode");
            if (game.Length > 0) Application.s_Product = game[0].GetName().Name;
            var before = new List<MethodInfo>();
            s_AfterSceneLoad.Clear();
            foreach (Assembly a in game)
                foreach (Type t in a.GetTypes())
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var at = (RuntimeInitializeOnLoadMethodAttribute)Attribute.GetCustomAttribute(m, typeof(RuntimeInitializeOnLoadMethodAttribute));
                        if (at != null) (at.loadType == RuntimeInitializeLoadType.BeforeSceneLoad ? before : s_AfterSceneLoad).Add(m);
                    }
            foreach (MethodInfo m in before) Lifecycle.Invoke(m, null, null);
            SceneManager.RaiseLoaded(0);
            foreach (MethodInfo m in s_AfterSceneLoad) Lifecycle.Invoke(m, null, null);
        }

        public static void Frame()
        {
            if (QuitRequested) return;
            Time.s_Frame++;
            // Each frame advances exactly one sixtieth of a second of unscaled time, however much
            // real time has passed; the engine's player measures the real time between frames.
            Time.s_UnscaledDelta = FramePeriod;
            Time.s_Unscaled += FramePeriod;
            Time.s_Delta = Math.Min(FramePeriod * Time.timeScale, Time.maximumDeltaTime);
            Time.s_Time += Time.s_Delta;
            Lifecycle.StartPass();
            while (Time.fixedDeltaTime > 0f && Time.s_Fixed + Time.fixedDeltaTime <= Time.s_Time + 1e-9)
            {
                Time.s_Fixed += Time.fixedDeltaTime;
                Time.s_InFixed = true;
                Lifecycle.Pass(m => m.FixedUpdate);
                Guard(() => Physics.Simulate(Time.fixedDeltaTime));
                Time.s_InFixed = false;
            }
            Lifecycle.StartPass();
            Lifecycle.Pass(m => m.Update);
            Lifecycle.RunInvokes();
            Lifecycle.RunCoroutines();
            Lifecycle.Pass(m => m.LateUpdate);
            GUI.BeginFrame();
            Lifecycle.Pass(m => m.OnGUI);
            Guard(() => Camera.onPostRender?.Invoke(Camera.main));
            EndOfFrame();
            Input.EndFrame();
        }

        // Runs one step of the loop; what it throws is logged.
        static void Guard(Action step)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                Debug.LogExceptionInternal(e);
            }
        }

        // Deferred destroys, then a requested quit, then a requested scene load.
        static void EndOfFrame()
        {
            Lifecycle.ProcessDestroys();
            if (Application.s_QuitPending) DoQuit();
            if (!QuitRequested && SceneManager.s_Pending >= 0)
            {
                int index = SceneManager.s_Pending;
                SceneManager.s_Pending = -1;
                Lifecycle.DestroyAll(true);
                SceneManager.RaiseLoaded(index);
            }
        }

        static void DoQuit()
        {
            Application.s_QuitPending = false;
            if (!Application.AskWantsToQuit()) return;
            foreach (MonoBehaviour b in Registry.Sorted())
                if (!b.m_Destroyed && b.gameObject.activeInHierarchy)
                    Lifecycle.Call(b, Messages.Of(b.GetType()).OnApplicationQuit);
            Lifecycle.DestroyAll(false);
            PlayerPrefs.Save();
            QuitRequested = true;
        }

        static void Frames(int n)
        {
            for (int i = 0; i < n && !QuitRequested; i++) Frame();
        }

        // One command of the player's input table (DESIGN.md); applied between frames.
        public static void Command(string line)
        {
            string[] a = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) return;
            try
            {
                switch (a[0])
                {
                    case "wait": Frames((int)Math.Round(F(a[1]) * 60)); break;
                    case "key": Input.SetKey(Key(a[1]), true); Frames(1); Input.SetKey(Key(a[1]), false); break;
                    case "hold": Input.SetKey(Key(a[1]), true); break;
                    case "release": Input.SetKey(Key(a[1]), false); break;
                    case "mouse": Input.MoveMouse(F(a[1]), F(a[2])); break;
                    case "click":
                        int b = (int)F(a[1]);
                        Input.MoveMouse(F(a[2]), F(a[3]));
                        Input.SetButton(b, true);
                        Frames(1);
                        Input.SetButton(b, false);
                        break;
                    case "scroll": Input.s_Scroll = new Vector2(0f, F(a[1])); Frames(1); break;
                    case "touch":
                        if (Input.touchSupported)
                            Input.SetTouch((int)F(a[1]), (TouchPhase)Enum.Parse(typeof(TouchPhase), a[2], true), F(a[3]), F(a[4]));
                        break;
                    case "screen":
                        foreach (string s in GUI.LastFrame()) Debug.Write(s);
                        break;
                    case "quit":
                        Application.Quit();
                        if (!QuitRequested) DoQuit();
                        break;
                    default: Debug.Write("[player] unknown command: " + line); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                Debug.Write("[player] bad command: " + line);
            }
        }

        static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);
    }
}
