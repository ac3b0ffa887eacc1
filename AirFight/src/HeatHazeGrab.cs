/*
 * Keeps one reduced-size copy of the camera image for heat-haze shaders, and copies it only in
 * frames where something asked for it. Request stamps the current frame number. LateUpdate first
 * resizes the texture if the screen changed. It then rebuilds the command buffer with a blit only
 * when the stamp matches this frame, and clears the stamp. Requests must therefore arrive each
 * frame before this LateUpdate runs. _HazeGrab and _HazeReady are published as shader globals. The
 * buffer is attached to the camera after the skybox and detached on destroy.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace AirFight
{
    /// <summary>
    /// Shared quarter-resolution scene grab for heat-haze shaders. A command buffer on the camera
    /// copies the camera target into _HazeGrab after the skybox, but only on frames where some
    /// consumer called Request(). _HazeReady tells the shaders whether the grab is valid.
    /// </summary>
    public class HeatHazeGrab : MonoBehaviour
    {
        /// <summary>
        /// This is the instance that most recently ran Awake or ProbeInstall, and Request reaches
        /// only this one.
        /// </summary>
        public static HeatHazeGrab I;
        public static bool Enabled = true;

        /// <summary>
        /// A 1920x1080 screen grabs at 480x270, so CostFraction reports 16.
        /// </summary>
        const int Div = 4;

        CommandBuffer _cb;
        RenderTexture _rt;
        Camera _cam;
        /// <summary>
        /// This holds the frame number of the latest Request, or -1 once LateUpdate has consumed
        /// it.
        /// </summary>
        int _wantFrame = -1;
        /// <summary>
        /// This holds the frame in which the texture was last created, so _HazeReady stays 0 during
        /// that frame.
        /// </summary>
        int _rebuildFrame = -1;

        public int GrabWidth { get { return _rt != null ? _rt.width : 0; } }
        public int GrabHeight { get { return _rt != null ? _rt.height : 0; } }
        public bool BufferInstalled { get { return _cb != null && _cam != null; } }
        public bool GrabbingThisFrame { get; private set; }
        // Pixel count of the full screen per grabbed pixel.
        public float CostFraction { get { return Div * Div; } }

        public static void Request()
        {
            HeatHazeGrab g = I;
            if (g == null || !Enabled) return;
            g._wantFrame = Time.frameCount;
        }

        void Awake()
        {
            I = this;
            Camera cam = GetComponent<Camera>();
            if (cam == null) cam = Camera.main;
            Install(cam);
        }

        /// <summary>
        /// This does the same work as Awake. Once a buffer exists, Install returns early, so
        /// calling it again only re-points I.
        /// </summary>
        public void ProbeInstall()
        {
            I = this;
            Camera cam = GetComponent<Camera>();
            if (cam == null) cam = Camera.main;
            Install(cam);
        }

        void Install(Camera cam)
        {
            // A missing camera leaves nothing installed, and every later method then returns
            // early.
            if (cam == null || _cb != null) return;
            _cam = cam;
            _cb = new CommandBuffer { name = "HeatHazeGrab" };
            cam.AddCommandBuffer(CameraEvent.AfterSkybox, _cb);
            Rebuild();
        }

        // (Re)creates the grab texture when the screen size changed.
        public void Rebuild()
        {
            if (_cb == null) return;
            // The minimums apply on tiny screens, so 80x40 gives 24x16 rather than 20x10.
            int w = Mathf.Max(24, Screen.width / Div);
            int h = Mathf.Max(16, Screen.height / Div);
            // When the size is unchanged, both the texture and the buffer contents are kept.
            if (_rt != null && _rt.width == w && _rt.height == h) return;

            // The buffer is cleared first so no recorded blit still targets the texture that is
            // about to be released.
            _cb.Clear();
            if (_rt != null)
            {
                _rt.Release();
                Destroy(_rt);
                _rt = null;
            }
            RenderTextureFormat fmt = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.DefaultHDR)
                ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default;
            _rt = new RenderTexture(w, h, 0, fmt, RenderTextureReadWrite.Default) { name = "HazeGrab" };
            _rt.filterMode = FilterMode.Bilinear;
            _rt.wrapMode = TextureWrapMode.Clamp;
            _rt.useMipMap = false;
            _rt.hideFlags = HideFlags.HideAndDontSave;
            _rt.Create();
            Shader.SetGlobalTexture("_HazeGrab", _rt);
            Shader.SetGlobalFloat("_HazeReady", 0f);
            _rebuildFrame = Time.frameCount;
        }

        void LateUpdate()
        {
            if (_cb == null) return;
            Rebuild();
            bool grab = Enabled && _wantFrame == Time.frameCount && _rt != null;
            GrabbingThisFrame = grab;
            // The buffer is emptied every frame, so the blit runs only in frames that were
            // requested.
            _cb.Clear();
            if (grab)
            {
                _cb.Blit(BuiltinRenderTextureType.CameraTarget, _rt);
                _cb.SetGlobalTexture("_HazeGrab", _rt);
            }
            // This consumes the request. A Request made later in this same frame is lost.
            _wantFrame = -1;
            Shader.SetGlobalTexture("_HazeGrab", _rt);
            // a freshly created texture holds no grab yet
            Shader.SetGlobalFloat("_HazeReady", grab && Time.frameCount > _rebuildFrame ? 1f : 0f);
        }

        void OnDisable()
        {
            if (_cb == null) return;
            // LateUpdate stops running while the component is disabled, so the attached buffer is
            // emptied here to stop the last blit from repeating.
            _cb.Clear();
            GrabbingThisFrame = false;
            Shader.SetGlobalFloat("_HazeReady", 0f);
        }

        void OnDestroy()
        {
            if (_cb != null && _cam != null) _cam.RemoveCommandBuffer(CameraEvent.AfterSkybox, _cb);
            _cb = null;
            if (_rt != null)
            {
                _rt.Release();
                Destroy(_rt);
                _rt = null;
            }
            if (I == this) I = null;
        }
    }
}
