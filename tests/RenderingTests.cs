/*
 * Writes pixels and mesh data through the engine's texture and mesh types and checks that reading
 * them back, encoding them as PNG and decoding with ImageSharp, and querying the system fonts give
 * the expected values. Texture pixel arrays are stored bottom row first.
 */
using System.Collections.Generic;
using SixLabors.ImageSharp.PixelFormats;
using UnityEngine;
using Image = SixLabors.ImageSharp.Image;
using Xunit;

namespace Program.Tests
{
    // Issue 3: the rendering members whose results the game reads back.
    public class RenderingTests
    {
        [Fact]
        public void TexturePixelsReadBackAsWritten()
        {
            var tex = new Texture2D(3, 2, TextureFormat.RGBA32, false);
            var px = new Color32[6];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32((byte)(i * 40), (byte)(255 - i), 7, (byte)(i * 50));
            tex.SetPixels32(px);
            // Pixel (2, 1) is index 1 × 3 + 2 = 5. The float colour converts to 255, 0, 128, 64,
            // because 0.5 × 255 = 127.5 rounds up and 0.25 × 255 = 63.75 rounds to 64.
            tex.SetPixel(2, 1, new Color(1f, 0f, 0.5f, 0.25f));
            tex.Apply();
            px[5] = new Color32(255, 0, 128, 64);
            Assert.Equal(px, tex.GetPixels32());
            // Pixel (1, 0) is px[1] = (40, 254, 7, 50), returned as fractions of 255.
            Assert.Equal(new Color(40 / 255f, 254 / 255f, 7 / 255f, 50 / 255f), tex.GetPixel(1, 0));
        }

        [Fact]
        public void MeshTrianglesReadBackAsWritten()
        {
            var mesh = new Mesh();
            mesh.SetVertices(new List<Vector3> { new Vector3(0, 0, 0), new Vector3(2, 0, 0), new Vector3(2, 1, 0), new Vector3(0, 1, -3) });
            mesh.subMeshCount = 2;
            mesh.SetTriangles(new List<int> { 0, 1, 2 }, 0);
            mesh.SetTriangles(new List<int> { 0, 2, 3 }, 1);
            // The triangles property joins the two submeshes' index lists in submesh order.
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, mesh.triangles);
            Assert.Equal(3u, mesh.GetIndexCount(1));
            // The bounds cover every vertex; only the fourth vertex has z = −3.
            Assert.Equal(new Vector3(0, 0, -3), mesh.bounds.min);
            Assert.Equal(new Vector3(2, 1, 0), mesh.bounds.max);
        }

        [Fact]
        public void EncodeToPngDecodesToTheSamePixels()
        {
            var tex = new Texture2D(4, 3, TextureFormat.RGBA32, false);
            var px = new Color32[12];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32((byte)(i * 20), (byte)(i * 7), (byte)(200 - i), (byte)(255 - i * 9));
            tex.SetPixels32(px);
            using (var img = Image.Load<Rgba32>(tex.EncodeToPNG()))
            {
                Assert.Equal(4, img.Width);
                Assert.Equal(3, img.Height);
                // Texture rows start at the bottom, image rows at the top.
                for (int y = 0; y < 3; y++)
                    for (int x = 0; x < 4; x++)
                    {
                        Color32 c = px[y * 4 + x];
                        // Texture row y appears as image row 2 − y in a 3-row image.
                        Assert.Equal(new Rgba32(c.r, c.g, c.b, c.a), img[x, 2 - y]);
                    }
            }
        }

        [Fact]
        public void HasCharacterFollowsTheInstalledFont()
        {
            string[] installed = Font.GetOSInstalledFontNames();
            // The test needs both fonts installed on the machine that runs it.
            Assert.Contains("WenQuanYi Micro Hei", installed);
            Assert.Contains("DejaVu Sans", installed);
            Assert.True(Font.CreateDynamicFontFromOSFont(new[] { "WenQuanYi Micro Hei" }, 32).HasCharacter('飞'));
            Assert.False(Font.CreateDynamicFontFromOSFont(new[] { "DejaVu Sans" }, 32).HasCharacter('飞'));
        }
    }
}
