using UnityEngine;
using UnityEngine.SceneManagement;

namespace AirFight
{
    /// <summary>
    /// The game's start. The engine scene and the aircraft prefabs are not in the repository, so
    /// every load of scene 0 (the first one and each reload after a match) builds it here: the
    /// airframe templates, the main camera, the world, the HUD and the GameManager that joins them.
    /// </summary>
    public static class GameStart
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Hook()
        {
            // Removed first, so a second boot in the same process does not build the scene twice.
            SceneManager.sceneLoaded -= Build;
            SceneManager.sceneLoaded += Build;
        }

        static void Build(Scene scene, LoadSceneMode mode)
        {
            // The templates sit under an inactive holder: they never run and are never found, and
            // Instantiate still gives active copies. The holder goes with the scene on a reload.
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            GameObject[] planes = PlaceholderAirframes.Build(holder.transform);

            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            // The two airfields are 10.6 km apart and the fog thins out over tens of kilometres.
            cam.AddComponent<Camera>().farClipPlane = 100000f;
            cam.AddComponent<AudioListener>();
            var chase = cam.AddComponent<ChaseCamera>();
            cam.AddComponent<PostFx>();
            cam.AddComponent<HeatHazeGrab>();
            cam.AddComponent<PerfOverlay>();

            new GameObject("FrameClock").AddComponent<FrameClock>();
            new GameObject("World").AddComponent<WorldBuilder>();
            var gm = new GameObject("GameManager").AddComponent<GameManager>();
            gm.chaseCam = chase;
            gm.p40Prefab = planes[0];
            gm.bf109Prefab = planes[1];
            gm.mig21Prefab = planes[2];
            gm.miragePrefab = planes[3];
            gm.phantomPrefab = planes[4];
            new GameObject("Hud").AddComponent<Hud>();
        }
    }
}
