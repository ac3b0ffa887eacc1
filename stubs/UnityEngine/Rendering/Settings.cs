// Engine stand-in (stubs/): plain headless replacement for the engine's render settings, command buffers and resources (they hold what was set); not the engine's code.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Transparent = 3000 }
    public enum AmbientMode { Skybox = 0 }
    public enum CameraEvent { AfterSkybox = 6 }
    public enum BuiltinRenderTextureType { CameraTarget = 2 }

    public struct RenderTargetIdentifier
    {
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => default;
        public static implicit operator RenderTargetIdentifier(Texture tex) => default;
    }

    // Nothing is drawn headless, so commands are not kept.
    public sealed class CommandBuffer
    {
        public string name { get; set; } = "";

        public void Clear() { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) { }
    }
}

namespace UnityEngine
{
    public enum ShadowQuality { Disable, All = 2 }
    public enum ShadowResolution { Medium = 1, High }
    public enum FogMode { ExponentialSquared = 3 }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; } = 2;
        public static int pixelLightCount { get; set; } = 4;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static float ambientIntensity { get; set; } = 1f;
        public static Material skybox { get; set; }
    }

    public static class SystemInfo
    {
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public struct FrameTiming
    {
        public double cpuFrameTime, gpuFrameTime;
    }

    // There is no GPU to time: no frame timings are ever reported.
    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }

    public static class DynamicGI
    {
        public static void UpdateEnvironment() { }
    }

    // The authored assets are not in the repository, so nothing loads and callers use their built-in defaults.
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
    }
}
