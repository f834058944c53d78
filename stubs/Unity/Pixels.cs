// Stand-in for the engine (Unity): textures that hold their pixels (row 0 at the bottom, as the engine's),
// render textures, a bilinear Blit, real PNG bytes through BigGustave, sprites and a blank screenshot.
using System;
using BigGustave;

namespace UnityEngine
{
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, sRGB = 2 }

    public class Texture : Object
    {
        internal Color[] pixels;
        internal int w, h;
        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int width, int height)
        {
            w = width;
            h = height;
            pixels = new Color[width * height];
        }

        // Bilinear sample at uv with clamped edges.
        internal Color Sample(float u, float v)
        {
            // filterMode and wrapMode are not consulted, so this always blends and clamps, where
            // the engine's point filter or repeat wrap would not.
            float fx = u * w - 0.5f, fy = v * h - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color P(int x, int y) => pixels[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
            return Color.Lerp(Color.Lerp(P(x0, y0), P(x0 + 1, y0), tx), Color.Lerp(P(x0, y0 + 1), P(x0 + 1, y0 + 1), tx), ty);
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        // Out-of-range coordinates clamp or repeat by wrapMode, as the engine's.
        private int Index(int x, int y)
        {
            int Wrap(int v, int n) => wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(v, 0, n - 1) : (v % n + n) % n;
            return Wrap(y, h) * w + Wrap(x, w);
        }

        public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = color;
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, pixels.Length);

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (var j = 0; j < blockHeight; j++) Array.Copy(pixels, (y + j) * w + x, block, j * blockWidth, blockWidth);
            return block;
        }

        /// <summary>
        /// Only the flag changes here. The pixels stay readable, and Blit sees SetPixel changes
        /// without Apply, whereas the engine's GetPixels throws on a non-readable texture and its
        /// GPU copy needs Apply first.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => isReadable &= !makeNoLongerReadable;

        // Reads from RenderTexture.active; with none it reads the screen, which is blank here.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var src = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y;
            for (var j = 0; j < (int)source.height; j++)
                for (var i = 0; i < (int)source.width; i++)
                {
                    int x = sx + i, y = sy + j;
                    var inside = src != null && x >= 0 && y >= 0 && x < src.w && y < src.h;
                    pixels[(destY + j) * w + destX + i] = inside ? src.pixels[y * src.w + x] : default;
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { Resize(width, height); }
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static class Graphics
    {
        // Scales the source into the destination with bilinear filtering.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // The engine's Blit leaves dest as RenderTexture.active; this one leaves active as it
            // was.
            for (var y = 0; y < dest.h; y++)
                for (var x = 0; x < dest.w; x++)
                    dest.pixels[y * dest.w + x] = source.Sample((x + 0.5f) / dest.w, (y + 0.5f) / dest.h);
        }
    }

    public static class ImageConversion
    {
        private static byte B(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);

        // PNG rows run top-down, texture rows bottom-up.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var png = PngBuilder.Create(tex.w, tex.h, true);
            for (var y = 0; y < tex.h; y++)
                for (var x = 0; x < tex.w; x++)
                {
                    var c = tex.pixels[y * tex.w + x];
                    png.SetPixel(new Pixel(B(c.r), B(c.g), B(c.b), B(c.a), false), x, tex.h - 1 - y);
                }
            return png.Save();
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        // Resizes the texture to the image; false, and the texture untouched, if the bytes are not a PNG.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            Png png;
            // Only PNG decodes here, while the engine's also takes JPG, and markNonReadable is
            // ignored.
            try { png = Png.Open(data); }
            catch (Exception) { return false; }
            tex.Resize(png.Width, png.Height);
            for (var y = 0; y < png.Height; y++)
                for (var x = 0; x < png.Width; x++)
                {
                    var p = png.GetPixel(x, png.Height - 1 - y);
                    tex.pixels[y * png.Width + x] = new Color(p.R / 255f, p.G / 255f, p.B / 255f, p.A / 255f);
                }
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect };
    }

    public static class ScreenCapture
    {
        // Nothing renders, so the screenshot is blank.
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
    }
}
