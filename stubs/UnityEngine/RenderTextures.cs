// Stand-in for Unity's textures: CPU pixel arrays (rows bottom-up), blits, read-back and PNG files.
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, sRGB = 2 }

    public partial class Texture : Object
    {
        // Row 0 is the bottom row, as in Unity.
        internal Color32[] pixels = new Color32[0];

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal void Resize(int w, int h)
        {
            if (w <= 0 || h <= 0) throw new ArgumentException("Texture size must be positive");
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        internal void Fill(Color32 c) { Array.Fill(pixels, c); }
    }

    public partial class Texture2D : Texture
    {
        private bool readable = true;

        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored and no mip levels exist here, while Unity allocates a full mip chain
        /// when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
            format = textureFormat;
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("SetPixels32: array size does not match the texture");
            for (int i = 0; i < colors.Length; i++) pixels[i] = Store(colors[i]);
        }

        /// <summary>
        /// Empty here because the pixel array is the only copy. Unity's Apply uploads changed
        /// pixels to the GPU, and until then drawing shows the old ones.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) readable = false;
        }

        // Copies a rectangle of the active render texture to (destX, destY); both bottom-up.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var src = RenderTexture.active;
            if (src == null) throw new InvalidOperationException("ReadPixels: no active render texture");
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int rx = sx + x, ry = sy + y, dx = destX + x, dy = destY + y;
                    if (rx < 0 || ry < 0 || rx >= src.width || ry >= src.height) continue;
                    if (dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    pixels[dy * width + dx] = Store(src.pixels[ry * src.width + rx]);
                }
        }

        internal void Load(int w, int h, Color32[] bottomUp)
        {
            Resize(w, h);
            pixels = bottomUp;
            format = TextureFormat.RGBA32;
            readable = true;
        }

        // RGB24 keeps no alpha.
        private Color32 Store(Color32 c)
        {
            if (format == TextureFormat.RGB24) c.a = 255;
            return c;
        }

        private void CheckReadable()
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
        }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public int depth { get; private set; }
        public RenderTextureFormat format { get; private set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Resize(width, height);
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // Always a fresh, cleared texture here. Unity may hand back a pooled one released
            // earlier, whose contents are not guaranteed.
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null) temp.Release();
        }

        // The contents are dropped.
        public void Release() { pixels = new Color32[width * height]; }
    }

    public static partial class Graphics
    {
        // Nearest-neighbour copy that scales to the target; the target becomes active.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            // A null target does nothing in this stub, whereas Unity draws the source to the
            // screen.
            if (dest == null) return;
            int sw = source.width, sh = source.height, dw = dest.width, dh = dest.height;
            for (int y = 0; y < dh; y++)
            {
                int sy = Math.Min(sh - 1, (int)((y + 0.5f) * sh / dh));
                for (int x = 0; x < dw; x++)
                {
                    int sx = Math.Min(sw - 1, (int)((x + 0.5f) * sw / dw));
                    dest.pixels[y * dw + x] = source.pixels[sy * sw + sx];
                }
            }
            RenderTexture.active = dest;
        }
    }

    public static partial class ImageConversion
    {
        // Replaces size and pixels with the decoded image; false when the data is no image.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            StbImageSharp.ImageResult img;
            try
            {
                img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            int w = img.Width, h = img.Height;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // The file's first row is the top one.
                    int s = ((h - 1 - y) * w + x) * 4;
                    px[y * w + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            tex.Load(w, h, px);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var px = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            var data = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = px[(h - 1 - y) * w + x];
                    int d = (y * w + x) * 4;
                    data[d] = c.r; data[d + 1] = c.g; data[d + 2] = c.b; data[d + 3] = c.a;
                }
            using var ms = new MemoryStream();
            // Always four channels here, so RGB24 textures are written with an alpha of 255, while
            // Unity writes them without an alpha channel.
            new StbImageWriteSharp.ImageWriter().WritePng(data, w, h,
                StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
    }
}
