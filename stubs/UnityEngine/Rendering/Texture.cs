// Engine stand-in (stubs/): plain headless replacement for the engine's textures and images; not the engine's code.
using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace UnityEngine
{
    /// <summary>
    /// Keeps textures as arrays of 8-bit RGBA pixels. SetPixel and SetPixels clamp and round into
    /// these arrays, and GetPixel, GetPixels32 and EncodeToPNG read them; every pixel method first
    /// checks that the texture is still readable. Render textures, blits and screen capture keep
    /// sizes only or write placeholder output.
    /// </summary>
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Bilinear = 1 }
    public enum RenderTextureFormat { Default = 7, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default }

    public class Texture : Object
    {
        internal int _width, _height;
        public virtual int width => _width;
        public virtual int height => _height;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    // Pixels kept as 8-bit RGBA, row 0 at the bottom; RGB24 keeps alpha at 255.
    public sealed class Texture2D : Texture
    {
        internal Color32[] _px;
        bool _readable = true;
        static Texture2D _white;

        public TextureFormat format { get; }
        public bool isReadable => _readable;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture size must be positive.");
            _width = width; _height = height; format = textureFormat;
            _px = new Color32[width * height];
            if (textureFormat == TextureFormat.RGB24) for (int i = 0; i < _px.Length; i++) _px[i].a = 255;
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < _white._px.Length; i++) _white._px[i] = new Color32(255, 255, 255, 255);
                }
                return _white;
            }
        }

        internal void CheckReadable()
        {
            if (!_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        }

        static byte Q(float v) => (byte)Math.Round((v < 0f ? 0f : v > 1f ? 1f : v) * 255f);

        Color32 Quantize(Color c) => new Color32(Q(c.r), Q(c.g), Q(c.b), format == TextureFormat.RGB24 ? (byte)255 : Q(c.a));

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x >= 0 && y >= 0 && x < _width && y < _height) _px[y * _width + x] = Quantize(color);
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != _px.Length) throw new ArgumentException("SetPixels needs width*height colours.");
            for (int i = 0; i < _px.Length; i++) _px[i] = Quantize(colors[i]);
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != _px.Length) throw new ArgumentException("SetPixels32 needs width*height colours.");
            for (int i = 0; i < _px.Length; i++)
                _px[i] = format == TextureFormat.RGB24 ? new Color32(colors[i].r, colors[i].g, colors[i].b, 255) : colors[i];
        }

        // Coordinates outside the texture wrap or clamp by wrapMode.
        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            x = Wrap(x, _width); y = Wrap(y, _height);
            Color32 c = _px[y * _width + x];
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }

        int Wrap(int i, int n) => wrapMode == TextureWrapMode.Repeat ? ((i % n) + n) % n : i < 0 ? 0 : i >= n ? n - 1 : i;

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])_px.Clone();
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable) _readable = false;
        }
    }

    public static class ImageConversion
    {
        // 8-bit RGBA PNG, top row first as PNG wants.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            tex.CheckReadable();
            int w = tex.width, h = tex.height;
            using (var img = new Image<Rgba32>(w, h))
            {
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        Color32 c = tex._px[y * w + x];
                        img[x, h - 1 - y] = new Rgba32(c.r, c.g, c.b, c.a);
                    }
                using (var ms = new MemoryStream())
                {
                    img.SaveAsPng(ms);
                    return ms.ToArray();
                }
            }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTextureFormat format { get; }
        public bool useMipMap { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default,
                             RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            _width = width; _height = height; this.format = format;
        }

        /// <summary>
        /// Create reports success with nothing allocated, whereas Unity allocates the texture on
        /// the GPU.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
        /// <summary>
        /// Unlike Unity, which hands back textures from a pool it reuses, this stub makes a new
        /// RenderTexture on every call, and ReleaseTemporary does nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    // Nothing is drawn headless.
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
    }

    public static class ScreenCapture
    {
        // The renderer is not rebuilt: the shot is a blank (black) PNG of the screen's size.
        public static void CaptureScreenshot(string filename)
        {
            try
            {
                // The file is written at once, whereas Unity writes it only after the frame has
                // rendered.
                using (var img = new Image<Rgba32>(Math.Max(1, Screen.width), Math.Max(1, Screen.height), new Rgba32(0, 0, 0, 255)))
                    img.SaveAsPng(filename);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning("CaptureScreenshot: " + e.Message);
            }
        }
    }
}
