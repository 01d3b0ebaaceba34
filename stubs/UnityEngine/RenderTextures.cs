// Stand-in for UnityEngine textures: Texture, Texture2D (pixels kept, row 0 at the bottom; raw data
// kept and decoded for the formats used, DXT1/DXT5 included), RenderTexture (a pixel buffer that
// Graphics.Blit fills by bilinear sampling and Texture2D.ReadPixels reads), Sprite, ImageConversion
// (PNG/JPG through StbImageSharp, PNG out through StbImageWriteSharp), Graphics and ScreenCapture (a
// blank placeholder PNG of the screen size: nothing is drawn here).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        BC4 = 26, BC5 = 27, BC6H = 24, BC7 = 25, DXT1Crunched = 28, DXT5Crunched = 29, R8 = 63, RG16 = 62,
    }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, R8 = 16, RFloat = 14, RHalf = 15, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object
    {
        protected int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => false;
        public Vector2 texelSize => new Vector2(w > 0 ? 1f / w : 0f, h > 0 ? 1f / h : 0f);
        internal virtual bool Linear => false;

        // Pixel source for Blit: bilinear sample at normalised (u, v), v = 0 at the bottom row.
        internal virtual Color Sample(float u, float v) => new Color(0f, 0f, 0f, 0f);

        internal static Color Bilinear(Color[] px, int w, int h, float u, float v, TextureWrapMode wu, TextureWrapMode wv)
        {
            if (px == null || w <= 0 || h <= 0 || px.Length < w * h) return new Color(0f, 0f, 0f, 0f);
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            int xa = Wrap(x0, w, wu), xb = Wrap(x0 + 1, w, wu), ya = Wrap(y0, h, wv), yb = Wrap(y0 + 1, h, wv);
            Color c00 = px[ya * w + xa], c10 = px[ya * w + xb], c01 = px[yb * w + xa], c11 = px[yb * w + xb];
            Color a = c00 * (1f - fx) + c10 * fx, b = c01 * (1f - fx) + c11 * fx;
            return a * (1f - fy) + b * fy;
        }

        internal static int Wrap(int i, int n, TextureWrapMode m)
        {
            switch (m)
            {
                case TextureWrapMode.Repeat: i %= n; return i < 0 ? i + n : i;
                case TextureWrapMode.Mirror:
                    {
                        int p = 2 * n; i %= p; if (i < 0) i += p;
                        return i < n ? i : p - 1 - i;
                    }
                case TextureWrapMode.MirrorOnce: if (i < 0) i = -i - 1; return Math.Min(i, n - 1);
                default: return Math.Max(0, Math.Min(n - 1, i));
            }
        }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// Pixels are held as Color32 whatever the format, so half and float data decoded from raw
        /// bytes, and colours written through SetPixel or SetPixels, are reduced to 8 bits per
        /// channel, whereas the engine keeps full precision for its float and half formats.
        /// </summary>
        Color32[] pixels;        // pixels, row 0 = bottom (null: not made yet)
        byte[] raw;              // bytes given to LoadRawTextureData (kept as given)
        bool readable = true;
        bool mipChain;
        bool linear;

        public TextureFormat format { get; private set; }
        public override int mipmapCount => mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(w, h)), 2)) : 1;
        public override bool isReadable => readable;
        internal override bool Linear => linear;
        public bool alphaIsTransparency { get; set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException($"Texture2D: invalid size {width}x{height}");
            w = width; h = height; format = textureFormat; this.mipChain = mipChain; this.linear = linear;
            wrapMode = TextureWrapMode.Repeat;
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
            : this(width, height, textureFormat, mipCount != 1, linear) { }

        static Texture2D white, black, gray;
        // Rebuilt when a reset destroyed them.
        public static Texture2D whiteTexture => white != null ? white : white = Solid("UnityWhite", new Color32(255, 255, 255, 255));
        public static Texture2D blackTexture => black != null ? black : black = Solid("UnityBlack", new Color32(0, 0, 0, 255));
        public static Texture2D grayTexture => gray != null ? gray : gray = Solid("UnityGrey", new Color32(128, 128, 128, 255));
        static Texture2D Solid(string n, Color32 c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
            var px = t.Own(); for (int i = 0; i < px.Length; i++) px[i] = c;
            return t;
        }

        void CheckReadable()
        {
            if (!readable)
                throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        }

        // A new texture's contents are undefined in the engine; here they start opaque white.
        internal Color32[] Pixels
        {
            get
            {
                if (pixels == null)
                {
                    if (raw != null) pixels = Decode(raw, format, w, h);
                    else { pixels = new Color32[w * h]; for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, 255, 255, 255); }
                }
                return pixels;
            }
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            return Pixels[Wrap(y, h, wrapModeV) * w + Wrap(x, w, wrapModeU)];
        }
        /// <summary>
        /// The mip level is ignored here and in every other mip overload below: they all read or
        /// write the full-size level 0, so GetPixels(miplevel) returns a level-0-sized array, while
        /// the engine addresses the requested mip.
        /// </summary>
        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            Own()[y * w + x] = color;
        }
        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);
        public Color GetPixelBilinear(float u, float v) { CheckReadable(); return Sample(u, v); }
        public Color GetPixelBilinear(float u, float v, int mipLevel) => GetPixelBilinear(u, v);

        public Color[] GetPixels() { CheckReadable(); var px = Pixels; var r = new Color[px.Length]; for (int i = 0; i < r.Length; i++) r[i] = px[i]; return r; }
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            var px = Pixels; var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = px[(y + j) * w + x + i];
            return r;
        }
        public Color32[] GetPixels32() { CheckReadable(); return (Color32[])Pixels.Clone(); }
        public Color32[] GetPixels32(int miplevel) => GetPixels32();

        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        public void SetPixels(Color[] colors, int miplevel)
        {
            CheckReadable();
            if (colors == null || colors.Length != w * h) throw new ArgumentException($"SetPixels: {colors?.Length ?? 0} colours for a {w}x{h} texture");
            var px = Own(); for (int i = 0; i < px.Length; i++) px[i] = colors[i];
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel = 0)
        {
            CheckReadable();
            var px = Own();
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) px[(y + j) * w + x + i] = colors[j * blockWidth + i];
        }
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            CheckReadable();
            if (colors == null || colors.Length != w * h) throw new ArgumentException($"SetPixels32: {colors?.Length ?? 0} colours for a {w}x{h} texture");
            var px = Own(); Array.Copy(colors, px, px.Length);
        }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors, int miplevel = 0)
        {
            CheckReadable();
            var px = Own();
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) px[(y + j) * w + x + i] = colors[j * blockWidth + i];
        }

        // Pixels edited from script take over from raw bytes given before.
        Color32[] Own()
        {
            var px = Pixels;
            raw = null;
            return px;
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Nothing is uploaded and no mipmaps are built: pixel edits reach Sample and Graphics.Blit
        /// as soon as SetPixel or SetPixels runs. The engine shows them on the GPU only after
        /// Apply. Only the readable check and the switch to not readable are carried out here.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (!readable) throw new UnityException($"Texture '{name}' is not readable: Apply can not be called.");
            if (makeNoLongerReadable) readable = false;
        }

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, mipChain);
        public bool Reinitialize(int width, int height, TextureFormat fmt, bool hasMipMap)
        {
            w = width; h = height; format = fmt; mipChain = hasMipMap; raw = null; pixels = null;
            return true;
        }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        public bool Resize(int width, int height, TextureFormat fmt, bool hasMipMap) => Reinitialize(width, height, fmt, hasMipMap);

        public void LoadRawTextureData(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            int need = RawSize(format, w, h);
            // The size check counts only the top level, even for a texture made with a mip chain,
            // and is skipped when RawSize gives 0. This stub therefore accepts shorter data than
            // the engine, which expects every mip level.
            if (need > 0 && data.Length < need) throw new UnityException($"LoadRawTextureData: not enough data provided (will result in overread). {data.Length} < {need}");
            raw = (byte[])data.Clone();
            pixels = null;
        }
        public byte[] GetRawTextureData()
        {
            if (raw != null) return (byte[])raw.Clone();
            // Without raw bytes the pixels are re-encoded by Encode, which has its own layout only
            // for RGB24, ARGB32, BGRA32, Alpha8, R8 and RGBAFloat. DXT, BC, half and 16-bit
            // formats come back as four RGBA bytes per pixel, not in the format's own layout as
            // the engine returns them.
            return Encode(Pixels, format);
        }

        internal void SetDecoded(Color32[] px, int width, int height, TextureFormat fmt)
        {
            w = width; h = height; format = fmt; pixels = px; raw = null;
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            var rt = RenderTexture.active;
            var px = Own();
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int j = 0; j < sh; j++)
                for (int i = 0; i < sw; i++)
                {
                    int dx = destX + i, dy = destY + j;
                    if (dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    // Without an active render texture the (blank) screen is read.
                    px[dy * w + dx] = rt != null ? rt.Read(sx + i, sy + j) : new Color(0f, 0f, 0f, 1f);
                }
        }

        internal override Color Sample(float u, float v)
        {
            var px = Pixels;
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            int xa = Wrap(x0, w, wrapModeU), xb = Wrap(x0 + 1, w, wrapModeU), ya = Wrap(y0, h, wrapModeV), yb = Wrap(y0 + 1, h, wrapModeV);
            Color c00 = px[ya * w + xa], c10 = px[ya * w + xb], c01 = px[yb * w + xa], c11 = px[yb * w + xb];
            Color a = c00 * (1f - fx) + c10 * fx, b = c01 * (1f - fx) + c11 * fx;
            return a * (1f - fy) + b * fy;
        }

        // ---- raw formats ----
        internal static int RawSize(TextureFormat f, int w, int h)
        {
            int bw = Math.Max(1, (w + 3) / 4), bh = Math.Max(1, (h + 3) / 4);
            switch (f)
            {
                case TextureFormat.DXT1: case TextureFormat.BC4: return bw * bh * 8;
                case TextureFormat.DXT5: case TextureFormat.BC5: case TextureFormat.BC7: case TextureFormat.BC6H: return bw * bh * 16;
                case TextureFormat.Alpha8: case TextureFormat.R8: return w * h;
                case TextureFormat.RGB24: return w * h * 3;
                case TextureFormat.RGBA32: case TextureFormat.ARGB32: case TextureFormat.BGRA32: case TextureFormat.RFloat: return w * h * 4;
                case TextureFormat.RGB565: case TextureFormat.ARGB4444: case TextureFormat.RGBA4444: case TextureFormat.R16: case TextureFormat.RHalf: case TextureFormat.RG16: return w * h * 2;
                case TextureFormat.RGBAHalf: return w * h * 8;
                case TextureFormat.RGBAFloat: return w * h * 16;
                default: return 0;
            }
        }

        static Color32[] Decode(byte[] b, TextureFormat f, int w, int h)
        {
            var px = new Color32[w * h];
            switch (f)
            {
                case TextureFormat.RGBA32:
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(b[i * 4], b[i * 4 + 1], b[i * 4 + 2], b[i * 4 + 3]); break;
                case TextureFormat.ARGB32:
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(b[i * 4 + 1], b[i * 4 + 2], b[i * 4 + 3], b[i * 4]); break;
                case TextureFormat.BGRA32:
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(b[i * 4 + 2], b[i * 4 + 1], b[i * 4], b[i * 4 + 3]); break;
                case TextureFormat.RGB24:
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(b[i * 3], b[i * 3 + 1], b[i * 3 + 2], 255); break;
                case TextureFormat.Alpha8:
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, b[i]); break;
                case TextureFormat.R8:
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(b[i], 0, 0, 255); break;
                case TextureFormat.RGBAHalf:
                    for (int i = 0; i < px.Length; i++)
                        px[i] = new Color(Half(b, i * 8), Half(b, i * 8 + 2), Half(b, i * 8 + 4), Half(b, i * 8 + 6)); break;
                case TextureFormat.RGBAFloat:
                    for (int i = 0; i < px.Length; i++)
                        px[i] = new Color(BitConverter.ToSingle(b, i * 16), BitConverter.ToSingle(b, i * 16 + 4), BitConverter.ToSingle(b, i * 16 + 8), BitConverter.ToSingle(b, i * 16 + 12)); break;
                case TextureFormat.DXT1:
                case TextureFormat.DXT5:
                    DecodeDxt(b, f == TextureFormat.DXT5, w, h, px); break;
                default:
                    // Formats not decoded here read as mid grey.
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(128, 128, 128, 255); break;
            }
            return px;
        }

        static float Half(byte[] b, int o)
        {
            int v = b[o] | (b[o + 1] << 8);
            int s = (v >> 15) & 1, e = (v >> 10) & 31, m = v & 1023;
            float r = e == 0 ? m / 1024f * (float)Math.Pow(2, -14) : e == 31 ? float.PositiveInfinity : (1f + m / 1024f) * (float)Math.Pow(2, e - 15);
            return s == 1 ? -r : r;
        }

        // Blocks in data order fill rows from row 0 (the bottom) up, as the engine uploads them.
        static void DecodeDxt(byte[] b, bool dxt5, int w, int h, Color32[] px)
        {
            int bw = Math.Max(1, (w + 3) / 4), bh = Math.Max(1, (h + 3) / 4), bs = dxt5 ? 16 : 8;
            var pal = new Color[4]; var alpha = new float[8];
            for (int by = 0; by < bh; by++)
                for (int bx = 0; bx < bw; bx++)
                {
                    int o = (by * bw + bx) * bs;
                    if (o + bs > b.Length) return;
                    ulong abits = 0;
                    if (dxt5)
                    {
                        float a0 = b[o] / 255f, a1 = b[o + 1] / 255f;
                        alpha[0] = a0; alpha[1] = a1;
                        if (b[o] > b[o + 1]) for (int i = 1; i < 7; i++) alpha[i + 1] = ((7 - i) * a0 + i * a1) / 7f;
                        else { for (int i = 1; i < 5; i++) alpha[i + 1] = ((5 - i) * a0 + i * a1) / 5f; alpha[6] = 0f; alpha[7] = 1f; }
                        for (int i = 0; i < 6; i++) abits |= (ulong)b[o + 2 + i] << (8 * i);
                        o += 8;
                    }
                    int c0 = b[o] | (b[o + 1] << 8), c1 = b[o + 2] | (b[o + 3] << 8);
                    pal[0] = C565(c0); pal[1] = C565(c1);
                    if (dxt5 || c0 > c1)
                    {
                        pal[2] = (pal[0] * 2f + pal[1]) * (1f / 3f); pal[3] = (pal[0] + pal[1] * 2f) * (1f / 3f);
                    }
                    else { pal[2] = (pal[0] + pal[1]) * 0.5f; pal[3] = new Color(0f, 0f, 0f, 0f); }
                    uint bits = (uint)(b[o + 4] | (b[o + 5] << 8) | (b[o + 6] << 16) | (b[o + 7] << 24));
                    for (int j = 0; j < 4; j++)
                        for (int i = 0; i < 4; i++)
                        {
                            int x = bx * 4 + i, y = by * 4 + j;
                            if (x >= w || y >= h) continue;
                            int n = j * 4 + i;
                            Color c = pal[(bits >> (2 * n)) & 3];
                            if (dxt5) c.a = alpha[(int)((abits >> (3 * n)) & 7)];
                            else if (!(c0 <= c1 && ((bits >> (2 * n)) & 3) == 3)) c.a = 1f;
                            px[y * w + x] = c;
                        }
                }
        }
        static Color C565(int c) => new Color(((c >> 11) & 31) / 31f, ((c >> 5) & 63) / 63f, (c & 31) / 31f, 1f);

        static byte B(float v) => (byte)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);
        static byte[] Encode(Color32[] p32, TextureFormat f)
        {
            var px = new Color[p32.Length]; for (int i = 0; i < px.Length; i++) px[i] = p32[i];
            switch (f)
            {
                case TextureFormat.RGB24:
                    { var r = new byte[px.Length * 3]; for (int i = 0; i < px.Length; i++) { r[i * 3] = B(px[i].r); r[i * 3 + 1] = B(px[i].g); r[i * 3 + 2] = B(px[i].b); } return r; }
                case TextureFormat.ARGB32:
                    { var r = new byte[px.Length * 4]; for (int i = 0; i < px.Length; i++) { r[i * 4] = B(px[i].a); r[i * 4 + 1] = B(px[i].r); r[i * 4 + 2] = B(px[i].g); r[i * 4 + 3] = B(px[i].b); } return r; }
                case TextureFormat.BGRA32:
                    { var r = new byte[px.Length * 4]; for (int i = 0; i < px.Length; i++) { r[i * 4] = B(px[i].b); r[i * 4 + 1] = B(px[i].g); r[i * 4 + 2] = B(px[i].r); r[i * 4 + 3] = B(px[i].a); } return r; }
                case TextureFormat.Alpha8:
                    { var r = new byte[px.Length]; for (int i = 0; i < px.Length; i++) r[i] = B(px[i].a); return r; }
                case TextureFormat.R8:
                    { var r = new byte[px.Length]; for (int i = 0; i < px.Length; i++) r[i] = B(px[i].r); return r; }
                case TextureFormat.RGBAFloat:
                    {
                        var r = new byte[px.Length * 16];
                        for (int i = 0; i < px.Length; i++)
                        {
                            BitConverter.GetBytes(px[i].r).CopyTo(r, i * 16); BitConverter.GetBytes(px[i].g).CopyTo(r, i * 16 + 4);
                            BitConverter.GetBytes(px[i].b).CopyTo(r, i * 16 + 8); BitConverter.GetBytes(px[i].a).CopyTo(r, i * 16 + 12);
                        }
                        return r;
                    }
                default:
                    { var r = new byte[px.Length * 4]; for (int i = 0; i < px.Length; i++) { r[i * 4] = B(px[i].r); r[i * 4 + 1] = B(px[i].g); r[i * 4 + 2] = B(px[i].b); r[i * 4 + 3] = B(px[i].a); } return r; }
            }
        }

        // RGBA bytes, top row first (image file order).
        internal byte[] TopDownRgba()
        {
            var px = Pixels; var r = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[(h - 1 - y) * w + x]; int o = (y * w + x) * 4;
                    r[o] = c.r; r[o + 1] = c.g; r[o + 2] = c.b; r[o + 3] = c.a;
                }
            return r;
        }
    }

    public class RenderTexture : Texture
    {
        Color[] px;
        static readonly List<RenderTexture> pool = new List<RenderTexture>();

        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            w = width; h = height; this.depth = depth; this.format = format; this.readWrite = readWrite;
            px = new Color[Math.Max(0, w * h)];
            wrapMode = TextureWrapMode.Clamp;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public RenderTextureReadWrite readWrite { get; private set; }
        public bool sRGB => readWrite != RenderTextureReadWrite.Linear && format == RenderTextureFormat.ARGB32 || readWrite == RenderTextureReadWrite.sRGB;
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }
        public bool IsCreated() => created;
        bool created;
        public bool Create() { created = true; if (px.Length != w * h) px = new Color[w * h]; return true; }
        /// <summary>
        /// Release only clears the created flag and keeps the pixel buffer, so contents survive a
        /// Release and a later Create. The engine frees the texture's memory instead.
        /// </summary>
        public void Release() { created = false; }
        public void DiscardContents() { }
        internal override bool Linear => !sRGB;

        /// <summary>
        /// antiAliasing is accepted but neither matched against pooled textures nor set on a new
        /// one, so every temporary keeps antiAliasing 1. The engine honours the argument.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
        {
            lock (pool)
                for (int i = 0; i < pool.Count; i++)
                {
                    var p = pool[i];
                    if (p != null && p.w == width && p.h == height && p.depth == depthBuffer && p.format == format && p.readWrite == readWrite)
                    {
                        pool.RemoveAt(i);
                        return p;
                    }
                }
            return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            if (active == temp) active = null;
            lock (pool) if (!pool.Contains(temp)) pool.Add(temp);
        }

        internal Color Read(int x, int y) => x < 0 || y < 0 || x >= w || y >= h ? new Color(0f, 0f, 0f, 0f) : px[y * w + x];
        internal void Write(int x, int y, Color c) => px[y * w + x] = c;
        internal override Color Sample(float u, float v) => Bilinear(px, w, h, u, v, wrapModeU, wrapModeV);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        // The pivot is given normalised (0..1 of the rect); the sprite keeps it in pixels, as the engine does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            };
        }
    }

    public static class ImageConversion
    {
        // Decodes PNG/JPG (and the other formats stb reads); the texture takes the image's size. PNG
        // comes in as RGBA32, JPG as RGB24. Image files store the top row first: row 0 here is the bottom.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            int w = img.Width, h = img.Height; var d = img.Data;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int o = ((h - 1 - y) * w + x) * 4;
                    px[y * w + x] = new Color32(d[o], d[o + 1], d[o + 2], d[o + 3]);
                }
            bool jpg = data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8;
            tex.SetDecoded(px, w, h, jpg ? TextureFormat.RGB24 : TextureFormat.RGBA32);
            if (markNonReadable) tex.Apply(true, true);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (!tex.isReadable) throw new ArgumentException($"Texture '{tex.name}' is not readable.");
            return WritePng(tex.TopDownRgba(), tex.width, tex.height);
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75)
        {
            if (!tex.isReadable) throw new ArgumentException($"Texture '{tex.name}' is not readable.");
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(tex.TopDownRgba(), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
            return ms.ToArray();
        }

        internal static byte[] WritePng(byte[] rgbaTopDown, int w, int h)
        {
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(rgbaTopDown, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
    }

    public static class Graphics
    {
        // Copies a texture into a render texture by bilinear sampling at each destination pixel's
        // centre. An sRGB source written into a linear target is linearised, as a linear-space
        // pipeline does; a null target is the screen (nothing drawn).
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            if (source is Texture2D t2 && t2.Pixels == null) return;
            bool toLinear = !source.Linear && dest.Linear;
            int w = dest.width, h = dest.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color c = source.Sample((x + 0.5f) / w, (y + 0.5f) / h);
                    if (toLinear) c = new Color(ToLinear(c.r), ToLinear(c.g), ToLinear(c.b), c.a);
                    dest.Write(x, y, c);
                }
        }
        /// <summary>
        /// The material is ignored and a plain bilinear copy is made, whereas the engine draws the
        /// source through the material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);

        static float ToLinear(float c) => c <= 0.04045f ? c / 12.92f : (float)Math.Pow((c + 0.055f) / 1.055f, 2.4f);
    }

    public static class ScreenCapture
    {
        internal static int ScreenW => Math.Max(1, Screen.width);
        internal static int ScreenH => Math.Max(1, Screen.height);

        /// <summary>
        /// Captured has no counterpart in the engine's ScreenCapture; it is raised with the file
        /// name after the PNG has been written.
        /// </summary>
        public static event Action<string> Captured;

        // Nothing is rendered here, so the shot is a blank (black, opaque) PNG of the screen size.
        public static void CaptureScreenshot(string filename, int superSize = 1)
        {
            int s = Math.Max(1, superSize), w = ScreenW * s, h = ScreenH * s;
            var rgba = new byte[w * h * 4];
            for (int i = 3; i < rgba.Length; i += 4) rgba[i] = 255;
            string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The file is written at once, during the call, whereas the engine saves the
            // screenshot only after the current frame has rendered.
            File.WriteAllBytes(filename, ImageConversion.WritePng(rgba, w, h));
            Captured?.Invoke(filename);
        }

        public static Texture2D CaptureScreenshotAsTexture(int superSize = 1)
        {
            int s = Math.Max(1, superSize);
            var t = new Texture2D(ScreenW * s, ScreenH * s, TextureFormat.RGBA32, false);
            var px = new Color[t.width * t.height];
            for (int i = 0; i < px.Length; i++) px[i] = new Color(0f, 0f, 0f, 1f);
            t.SetPixels(px);
            return t;
        }
    }
}
