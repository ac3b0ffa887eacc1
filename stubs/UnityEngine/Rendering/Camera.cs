// Engine stand-in (stubs/): plain headless replacement for the engine's camera, lights, materials and shaders (they hold what was set); not the engine's code.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Directional = 1, Point }
    public enum LightShadows { None, Soft = 2 }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        // The player loop calls this after the frame's OnGUI with Camera.main.
        public static CameraCallback onPostRender;

        float _fieldOfView = 60f, _near = 0.3f, _far = 1000f;

        public float fieldOfView { get => _fieldOfView; set => _fieldOfView = value; }
        public float nearClipPlane { get => _near; set => _near = value; }
        public float farClipPlane { get => _far; set => _far = value; }

        // The first enabled camera on an active object tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>())
                    if (c.enabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        // Nothing draws headless, so command buffers are not kept.
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { }
    }

    public sealed class Light : Behaviour
    {
        LightType _type = LightType.Point;
        Color _color = Color.white;
        float _intensity = 1f, _range = 10f, _shadowStrength = 1f, _shadowBias = 0.05f, _shadowNormalBias = 0.4f;
        LightShadows _shadows;
        LightRenderMode _renderMode;

        public LightType type { get => _type; set => _type = value; }
        public Color color { get => _color; set => _color = value; }
        public float intensity { get => _intensity; set => _intensity = value; }
        public float range { get => _range; set => _range = value; }
        public LightShadows shadows { get => _shadows; set => _shadows = value; }
        public LightRenderMode renderMode { get => _renderMode; set => _renderMode = value; }
        public float shadowStrength { get => _shadowStrength; set => _shadowStrength = value; }
        public float shadowBias { get => _shadowBias; set => _shadowBias = value; }
        public float shadowNormalBias { get => _shadowNormalBias; set => _shadowNormalBias = value; }
    }

    // The shader files are missing art: every name gives a placeholder shader of that name.
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> _byName = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!_byName.TryGetValue(name, out Shader s) || s == null) _byName[name] = s = new Shader { name = name };
            return s;
        }

        // Nothing reads shader globals headless, so they are not kept.
        public static void SetGlobalFloat(string name, float value) { }
        public static void SetGlobalTexture(string name, Texture value) { }
    }

    // A property bag over a shader; keywords and tags are not kept, as nothing reads them.
    public class Material : Object
    {
        Dictionary<string, object> _props = new Dictionary<string, object>();

        public Shader shader { get; }
        public int renderQueue { get; set; } = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Material needs a shader.");
            this.shader = shader;
            name = shader.name;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source), "Material needs a source material.");
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            _props = new Dictionary<string, object>(source._props);
        }

        public Color color { get => _props.TryGetValue("_Color", out object c) ? (Color)c : Color.white; set => _props["_Color"] = value; }
        public Texture mainTexture { get => _props.TryGetValue("_MainTex", out object t) ? (Texture)t : null; set => _props["_MainTex"] = value; }

        public bool HasProperty(string name) => _props.ContainsKey(name);
        public void SetColor(string name, Color value) => _props[name] = value;
        public void SetFloat(string name, float value) => _props[name] = value;
        public void SetInt(string name, int value) => _props[name] = (float)value;
        public void SetVector(string name, Vector4 value) => _props[name] = value;
        public void SetTexture(string name, Texture value) => _props[name] = value;
        public void EnableKeyword(string keyword) { }
        public void DisableKeyword(string keyword) { }
        public void SetOverrideTag(string tag, string value) { }
    }

    // Renderer.SetPropertyBlock does not keep the block, so neither does the block keep its values.
    public sealed class MaterialPropertyBlock
    {
        public void SetColor(string name, Color value) { }
        public void SetFloat(string name, float value) { }
    }
}
