// Stand-in for Unity's textures (no engine here): Texture2D, RenderTexture and Cubemap keep a Color32 pixel array; Blit and ReadPixels copy pixels for real, nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Experimental.Rendering;
namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB32 = 5, RGB24 = 3, RGBA32 = 4, DXT1 = 10, DXT5 = 12, BC7 = 25 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public class Texture : Object
    {
        internal int m_w, m_h;
        internal Color32[] m_px = new Color32[0];
        public virtual int width { get => m_w; set => Size(value, m_h); }
        public virtual int height { get => m_h; set => Size(m_w, value); }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => true;
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_SRGB;
        internal void Size(int w, int h) { m_w = Math.Max(0, w); m_h = Math.Max(0, h); m_px = new Color32[m_w * m_h]; }
        internal Color32 At(int x, int y) => m_px.Length == 0 ? default : m_px[Math.Clamp(y, 0, m_h - 1) * m_w + Math.Clamp(x, 0, m_w - 1)];
        internal void CopyScaled(Texture dst, Vector2 scale, Vector2 offset)
        {
            for (int y = 0; y < dst.m_h; y++) for (int x = 0; x < dst.m_w; x++)
                dst.m_px[y * dst.m_w + x] = At((int)(((x + 0.5f) / dst.m_w * scale.x + offset.x) * m_w), (int)(((y + 0.5f) / dst.m_h * scale.y + offset.y) * m_h));
        }
    }

    public class Texture2D : Texture
    {
        bool m_mips;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The linear flag is ignored, so graphicsFormat still reports R8G8B8A8_SRGB, whereas Unity
        /// creates a non-sRGB texture when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { Size(width, height); format = textureFormat; m_mips = mipChain; wrapMode = TextureWrapMode.Repeat; }
        public override int mipmapCount => m_mips ? 1 + (int)Math.Log2(Math.Max(1, Math.Max(m_w, m_h))) : 1;
        static Texture2D s_white, s_black;
        public static Texture2D whiteTexture => s_white ?? (s_white = Filled(Color.white, "UnityWhite"));
        public static Texture2D blackTexture => s_black ?? (s_black = Filled(Color.black, "UnityBlack"));
        static Texture2D Filled(Color c, string n) { var t = new Texture2D(4, 4) { name = n }; t.SetPixels32(Enumerable.Repeat((Color32)c, 16).ToArray()); return t; }
        int Wrap(int v, int n) => wrapMode == TextureWrapMode.Repeat ? ((v % n) + n) % n : Math.Clamp(v, 0, n - 1);
        public Color GetPixel(int x, int y) => m_px.Length == 0 ? Color.clear : (Color)m_px[Wrap(y, m_h) * m_w + Wrap(x, m_w)];
        public Color[] GetPixels() => m_px.Select(c => (Color)c).ToArray();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight) { var o = new Color[blockWidth * blockHeight]; for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) o[j * blockWidth + i] = At(x + i, y + j); return o; }
        public Color32[] GetPixels32() => (Color32[])m_px.Clone();
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_w && y < m_h) m_px[y * m_w + x] = color; }
        public void SetPixels(Color[] colors) { for (int i = 0; i < m_px.Length && i < colors.Length; i++) m_px[i] = colors[i]; }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors) { for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]); }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < m_px.Length && i < colors.Length; i++) m_px[i] = colors[i]; }
        /// <summary>
        /// Empty: pixel writes already show up in reads here, while Unity needs Apply to upload
        /// them to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public void Compress(bool highQuality) { }
        public bool Resize(int width, int height) { Size(width, height); return true; }
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        /// <summary>
        /// With no active render texture the block is filled with transparent black, whereas Unity
        /// reads from the screen; recalculateMipMaps is ignored.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var src = RenderTexture.active;
            for (int j = 0; j < (int)source.height; j++) for (int i = 0; i < (int)source.width; i++)
                if (destX + i < m_w && destY + j < m_h) m_px[(destY + j) * m_w + destX + i] = src != null ? src.At((int)source.x + i, (int)source.y + j) : default;
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_pool = new List<RenderTexture>();
        bool m_pooled;
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) { Size(width, height); this.depth = depth; this.format = format; sRGB = readWrite == RenderTextureReadWrite.sRGB; wrapMode = TextureWrapMode.Clamp; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool sRGB { get; private set; }
        public bool Create() => true;
        public void Release() { }
        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var rt = s_pool.FirstOrDefault(r => r.m_w == width && r.m_h == height && r.format == format && r);
            // A reused texture is zeroed here, while Unity makes no promise about the contents of
            // a temporary texture.
            if (rt != null) { s_pool.Remove(rt); Array.Clear(rt.m_px); } else rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
            rt.m_pooled = true; return rt;
        }
        /// <summary>
        /// Released textures stay in the pool for the life of the process, whereas Unity destroys
        /// temporaries that go unused for a few frames.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && temp.m_pooled) { temp.m_pooled = false; s_pool.Add(temp); } }
    }

    public enum CubemapFace { Unknown = -1, PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }

    // The six faces lie one above the other in the pixel array.
    public class Cubemap : Texture
    {
        public Cubemap(int width, TextureFormat format, bool mipChain) { Size(width, width * 6); m_h = width; }
        public void SetPixels(Color[] colors, CubemapFace face) { int n = m_w * m_w; for (int i = 0; i < n && i < colors.Length; i++) m_px[(int)face * n + i] = colors[i]; }
        public void Apply() { }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// Only a PNG header is read: the texture takes its width and height, but every pixel stays
        /// transparent black, and JPEG data gives false, while Unity decodes both formats.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.Resize((data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19], (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23]);
            return true;
        }
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = h - 1; y >= 0; y--) { z.WriteByte(0); for (int x = 0; x < w; x++) { var c = tex.m_px[y * w + x]; z.Write(new[] { c.r, c.g, c.b, c.a }); } }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", Be(w).Concat(Be(h)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        static byte[] Be(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        static void Chunk(Stream s, string type, byte[] data)
        {
            var td = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(Be(data.Length)); s.Write(td); s.Write(Be((int)Crc(td)));
        }
        static uint Crc(byte[] b) { uint c = 0xFFFFFFFF; foreach (var x in b) { c ^= x; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; } return c ^ 0xFFFFFFFF; }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { var d = dest ?? RenderTexture.active; if (source != null && d != null) source.CopyScaled(d, scale, offset); }
        /// <summary>
        /// The material is ignored and a plain copy is made, where Unity would run the material's
        /// shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
    }

    // Nothing is drawn here, so a screenshot is a blank (black) picture of the screen's size.
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() { var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false); t.SetPixels32(Enumerable.Repeat(new Color32(0, 0, 0, 255), t.width * t.height).ToArray()); return t; }
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Always Linear, unlike Unity, which reports the color space chosen for the project.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4 }
    public static class GraphicsFormatUtility
    {
        public static bool IsSRGBFormat(GraphicsFormat format) => format == GraphicsFormat.R8G8B8A8_SRGB;
    }
}
