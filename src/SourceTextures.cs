/*
 * Loads Source material (.vmt) and texture (.vtf) files through SourceFS and turns them into
 * parsed key sets and Unity textures. LoadVmt tokenizes a material, keeps its shader name and the
 * first value of each key, and for patch materials merges the patch's keys over the included
 * material. LoadVtf and LoadVtfGolden read a VTF header and locate every mip. Block-compressed
 * data is then uploaded as it is, or the chosen mip is decoded to pixels through Decode and the
 * DXT block helpers. Both caches keep failed loads as null, and the static goldMode flag changes
 * ReadVtf's output only while LoadVtfGolden runs it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LethalFazbear
{
    /// <summary>
    /// Source .vmt/.vtf → Texture2D. Files are read through SourceFS; results are cached.
    /// PATCH materials are resolved into the material they include, with their own keys applied on top.
    /// </summary>
    internal static class SourceTextures
    {
        const int FMT_RGBA8888 = 0, FMT_ABGR8888 = 1, FMT_RGB888 = 2, FMT_BGR888 = 3,
                  FMT_BGRA8888 = 12, FMT_DXT1 = 13, FMT_DXT3 = 14, FMT_DXT5 = 15,
                  FMT_BGRX8888 = 16, FMT_DXT1A = 20;

        /// <summary>
        /// Keyed by texture path plus a suffix for the normal or gold variant, so one file can be
        /// cached in up to three forms; lookups ignore case.
        /// </summary>
        static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only top-level loads are stored here; a null entry marks a material that couldn't be
        /// read.
        /// </summary>
        static readonly Dictionary<string, Vmt> vmtCache = new Dictionary<string, Vmt>(StringComparer.OrdinalIgnoreCase);

        public class Vmt
        {
            public string shader = "";
            public readonly Dictionary<string, string> keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Returns null for a missing key rather than throwing.
            /// </summary>
            public string Get(string k) => keys.TryGetValue(k, out var v) ? v : null;
        }

        public static Vmt LoadVmt(string materialPath, int depth = 0)
        {
            materialPath = materialPath.Replace('\\', '/');
            if (materialPath.EndsWith(".vmt", StringComparison.OrdinalIgnoreCase))
                materialPath = materialPath.Substring(0, materialPath.Length - 4);
            // Nested includes bypass the cache, so the base material merged below is a fresh
            // object and no cached entry is altered by the merge.
            if (depth == 0 && vmtCache.TryGetValue(materialPath, out var hit)) return hit;
            // Include chains deeper than three levels read nothing and end as null.
            var data = depth <= 3 ? SourceFS.Read("materials/" + materialPath + ".vmt") : null;
            if (data == null) { if (depth == 0) vmtCache[materialPath] = null; return null; }
            var vmt = new Vmt();
            var tokens = Tokenize(System.Text.Encoding.UTF8.GetString(data));
            int i = 0;
            if (tokens.Count > 0) vmt.shader = tokens[i++].ToLowerInvariant();
            while (i < tokens.Count)
            {
                var k = tokens[i];
                // Braces are skipped rather than tracked, so keys inside nested blocks land in the
                // same flat dictionary as top-level keys.
                if (k == "{" || k == "}") { i++; continue; }
                // A token followed by a brace is a block name and is skipped alone; any other
                // token pairs with the next one, and a repeated key keeps its first value.
                if (i + 1 < tokens.Count && tokens[i + 1] != "{" && tokens[i + 1] != "}")
                { if (!vmt.keys.ContainsKey(k)) vmt.keys[k] = tokens[i + 1]; i += 2; }
                else i++;
            }
            if (vmt.shader == "patch" && vmt.Get("include") is string include)
            {
                var inc = include.Replace('\\', '/');
                // Includes may carry the materials/ prefix and the .vmt extension; both are
                // stripped so the recursive call adds each back exactly once.
                if (inc.StartsWith("materials/", StringComparison.OrdinalIgnoreCase)) inc = inc.Substring(10);
                if (inc.EndsWith(".vmt", StringComparison.OrdinalIgnoreCase)) inc = inc.Substring(0, inc.Length - 4);
                var baseVmt = LoadVmt(inc, depth + 1);
                if (baseVmt != null)
                {
                    // The patch's own keys override the included material's values.
                    foreach (var kv in vmt.keys) baseVmt.keys[kv.Key] = kv.Value;
                    vmt = baseVmt;
                }
            }
            if (depth == 0) vmtCache[materialPath] = vmt;
            return vmt;
        }

        static List<string> Tokenize(string s)
        {
            var o = new List<string>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                // A line comment runs up to the newline, which the next pass then skips as
                // whitespace.
                if (c == '/' && i + 1 < s.Length && s[i + 1] == '/') { while (i < s.Length && s[i] != '\n') i++; continue; }
                if (c == '{' || c == '}') { o.Add(c.ToString()); i++; continue; }
                if (c == '"')
                {
                    int e = s.IndexOf('"', i + 1);
                    // An unterminated quote takes the rest of the text as one token.
                    if (e < 0) e = s.Length;
                    o.Add(s.Substring(i + 1, e - i - 1));
                    i = e + 1;
                    continue;
                }
                // A bare token ends at whitespace, a brace or a quote.
                int j = i;
                while (j < s.Length && !char.IsWhiteSpace(s[j]) && s[j] != '{' && s[j] != '}' && s[j] != '"') j++;
                o.Add(s.Substring(i, j - i));
                i = j;
            }
            return o;
        }

        /// <summary>
        /// Byte size of one mip for one frame and face; −1 marks a format this class can't handle,
        /// and ReadVtf uses that as its support check. Block formats round up to whole 4×4 blocks,
        /// so a 6×6 DXT1 mip is 2×2 blocks of 8 bytes, or 32 bytes.
        /// </summary>
        static int MipBytes(int fmt, int w, int h)
        {
            w = Math.Max(1, w);
            h = Math.Max(1, h);
            switch (fmt)
            {
                case FMT_DXT1:
                case FMT_DXT1A: return Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4) * 8;
                case FMT_DXT3:
                case FMT_DXT5: return Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4) * 16;
                case FMT_RGB888:
                case FMT_BGR888: return w * h * 3;
                case FMT_RGBA8888:
                case FMT_ABGR8888:
                case FMT_BGRA8888:
                case FMT_BGRX8888: return w * h * 4;
                default: return -1;
            }
        }

        static bool goldMode;

        /// <summary>Loads a diffuse texture decoded to pixels and recoloured to a golden tint
        /// by its brightness.</summary>
        public static Texture2D LoadVtfGolden(string texturePath, int maxSize = 2048)
        {
            if (string.IsNullOrEmpty(texturePath)) return null;
            string key = texturePath + "|gold";
            if (cache.TryGetValue(key, out var hit)) return hit;
            Texture2D tex = null;
            try
            {
                string tp = texturePath.Replace('\\', '/');
                if (tp.EndsWith(".vtf", StringComparison.OrdinalIgnoreCase)) tp = tp.Substring(0, tp.Length - 4);
                var read = SourceFS.Read("materials/" + tp + ".vtf");
                // The flag is set just before ReadVtf and cleared in finally, so a throw can't
                // leave later plain loads recoloured.
                if (read != null) { goldMode = true; tex = ReadVtf(read, false, maxSize, Path.GetFileName(tp) + "_gold"); }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Couldn't recolour {texturePath}: {ex.Message}"); }
            finally { goldMode = false; }
            // Failures are cached too, so a missing or broken file is read only once.
            cache[key] = tex;
            return tex;
        }

        public static Texture2D LoadVtf(string texturePath, bool asNormal, int maxSize = 2048)
        {
            if (string.IsNullOrEmpty(texturePath)) return null;
            // Normal maps decode differently, so they get their own cache entry.
            string key = texturePath + (asNormal ? "|n" : "");
            if (cache.TryGetValue(key, out var hit)) return hit;
            Texture2D tex = null;
            try
            {
                string tp = texturePath.Replace('\\', '/');
                if (tp.EndsWith(".vtf", StringComparison.OrdinalIgnoreCase)) tp = tp.Substring(0, tp.Length - 4);
                var read = SourceFS.Read("materials/" + tp + ".vtf");
                if (read != null) tex = ReadVtf(read, asNormal, maxSize, Path.GetFileName(tp));
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Couldn't read texture {texturePath}: {ex.Message}"); }
            cache[key] = tex;
            return tex;
        }

        static Texture2D ReadVtf(byte[] b, bool asNormal, int maxSize, string name)
        {
            // Anything shorter than 64 bytes or without the signature is rejected.
            if (b.Length < 64 || b[0] != 'V' || b[1] != 'T' || b[2] != 'F') return null;
            int versionMinor = BitConverter.ToInt32(b, 8);
            int headerSize = BitConverter.ToInt32(b, 12);
            int w0 = BitConverter.ToUInt16(b, 16), h0 = BitConverter.ToUInt16(b, 18);
            uint vflags = BitConverter.ToUInt32(b, 20);
            int frames = Math.Max(1, (int)BitConverter.ToUInt16(b, 24));
            int fmt = BitConverter.ToInt32(b, 52);
            int hiresMips = b[56];
            int lowFmt = BitConverter.ToInt32(b, 57);
            int lowW = b[61], lowH = b[62];
            // When this flag bit is set, six faces are counted per frame, which multiplies every
            // mip's stride.
            int faces = (vflags & 0x00004000) != 0 ? 6 : 1;
            if (MipBytes(fmt, 1, 1) < 0) { Plugin.Log.LogWarning($"VTF {name}: unsupported format {fmt}"); return null; }

            // Newer headers list resources in 8-byte entries starting at offset 80, and the data
            // offset comes from the entry with the matching tag; without that entry the load
            // fails. Older headers put the data right after the header and the low-resolution
            // image.
            int dataOff;
            if (versionMinor >= 3)
            {
                int resCount = BitConverter.ToInt32(b, 68);
                int rOff = -1;
                for (int i = 0; i < resCount; i++)
                {
                    int o = 80 + i * 8;
                    if (b[o] == 0x30 && b[o + 1] == 0 && b[o + 2] == 0) rOff = BitConverter.ToInt32(b, o + 4);
                }
                if (rOff < 0) return null;
                dataOff = rOff;
            }
            else
            {
                int lowBytes = lowFmt == -1 || lowW == 0 ? 0 : MipBytes(lowFmt == -1 ? FMT_DXT1 : lowFmt, lowW, lowH);
                dataOff = headerSize + Math.Max(0, lowBytes);
            }

            var mipOff = new int[hiresMips];
            int p = dataOff;
            // Mips are stored smallest first, so offsets are assigned from the last mip down; a
            // 4×4 DXT1 image with three mips, one frame and one face puts the 1×1 mip at dataOff,
            // the 2×2 mip at +8 and the full mip at +16.
            for (int m = hiresMips - 1; m >= 0; m--)
            {
                mipOff[m] = p;
                p += MipBytes(fmt, w0 >> m, h0 >> m) * frames * faces;
            }

            // Block-compressed diffuse textures are uploaded as they are, with their authored mips.
            bool blockComp = fmt == FMT_DXT1 || fmt == FMT_DXT5 || fmt == FMT_DXT1A;
            if ((!asNormal && !goldMode) && blockComp && w0 % 4 == 0 && h0 % 4 == 0)
            {
                int drop = 0;
                while ((w0 >> drop) > maxSize && drop < hiresMips - 1) drop++;
                int bw = w0 >> drop, bh = h0 >> drop;
                int full = 1 + (int)Math.Floor(Math.Log(Math.Max(bw, bh), 2));
                // The authored chain is used only when it reaches 1×1 from the chosen size; a 2048
                // texture needs 12 remaining levels, otherwise only one mip is uploaded.
                bool useAuthored = hiresMips - drop >= full;
                int count = useAuthored ? full : 1;
                int total = 0; for (int m = 0; m < count; m++) total += MipBytes(fmt, bw >> m, bh >> m);
                var raw = new byte[total]; int outOff = 0;
                for (int m = 0; m < count; m++)
                {
                    int mb = MipBytes(fmt, bw >> m, bh >> m);
                    Buffer.BlockCopy(b, mipOff[m + drop], raw, outOff, mb);
                    outOff += mb;
                }
                // DXT1A data is uploaded as plain DXT1.
                var t = new Texture2D(bw, bh, fmt == FMT_DXT5 ? TextureFormat.DXT5 : TextureFormat.DXT1, useAuthored)
                { name = name };
                t.LoadRawTextureData(raw);
                t.wrapMode = TextureWrapMode.Repeat;
                t.anisoLevel = 4;
                // No mip regeneration keeps the authored mips, and making the texture unreadable
                // frees its CPU copy, so GetPixels can't read it back.
                t.Apply(false, true);
                return t;
            }

            int drop2 = 0;
            // Decoded normal maps are capped at 1024 even when maxSize is larger.
            int capSmall = asNormal ? Math.Min(maxSize, 1024) : maxSize;
            while ((w0 >> drop2) > capSmall && drop2 < hiresMips - 1) drop2++;
            int w = Math.Max(1, w0 >> drop2), h = Math.Max(1, h0 >> drop2);
            var px = Decode(b, mipOff[drop2], fmt, w, h);
            if (px == null) return null;

            if (asNormal)
                for (int i = 0; i < px.Length; i++)
                {
                    // Inverting green flips the normal's Y direction; alpha is forced opaque.
                    px[i].g = (byte)(255 - px[i].g);
                    px[i].a = 255;
                }
            if (goldMode)
                for (int i = 0; i < px.Length; i++)
                {
                    // Weighted brightness is scaled by 2.1 and mapped onto a gold ramp; mid-grey
                    // 128 gives 128/255 × 2.1 ≈ 1.05, clamped to 1, so the pixel becomes (255,
                    // 198, 56).
                    float lum = Mathf.Clamp01(((px[i].r * 0.3f + px[i].g * 0.59f + px[i].b * 0.11f) / 255f) * 2.1f);
                    px[i].r = (byte)(255 * Mathf.Clamp01(lum * 1.00f));
                    px[i].g = (byte)(255 * Mathf.Clamp01(lum * 0.78f));
                    px[i].b = (byte)(255 * Mathf.Clamp01(lum * 0.22f));
                }

            // The last argument marks normal maps as linear rather than sRGB.
            var t2 = new Texture2D(w, h, TextureFormat.RGBA32, true, asNormal) { name = name };
            t2.SetPixels32(px);
            t2.wrapMode = TextureWrapMode.Repeat;
            t2.anisoLevel = 4;
            // Unlike the block path, this path builds its mips in Apply.
            t2.Apply(true, true);
            return t2;
        }

        static Color32[] Decode(byte[] b, int o, int fmt, int w, int h)
        {
            var px = new Color32[w * h];
            switch (fmt)
            {
                case FMT_DXT1:
                case FMT_DXT1A:
                case FMT_DXT3:
                case FMT_DXT5:
                    // Each block covers 4×4 pixels; pixels that fall past the image edge in
                    // partial blocks are discarded below.
                    int bw = Math.Max(1, (w + 3) / 4), bh = Math.Max(1, (h + 3) / 4);
                    int bs = fmt == FMT_DXT1 || fmt == FMT_DXT1A ? 8 : 16;
                    var block = new Color32[16];
                    for (int by = 0; by < bh; by++)
                        for (int bx = 0; bx < bw; bx++)
                        {
                            int bo = o + (by * bw + bx) * bs;
                            if (fmt == FMT_DXT5)
                            {
                                // DXT3 and DXT5 blocks hold 8 alpha bytes before the colour half,
                                // and that colour half always uses four colours.
                                DecodeColor(b, bo + 8, block, false);
                                DecodeAlpha5(b, bo, block);
                            }
                            else if (fmt == FMT_DXT3)
                            {
                                DecodeColor(b, bo + 8, block, false);
                                for (int i = 0; i < 16; i++)
                                    block[i].a = (byte)(((b[bo + i / 2] >> ((i & 1) * 4)) & 0xF) * 17);
                            }
                            else DecodeColor(b, bo, block, true);
                            for (int py = 0; py < 4; py++)
                                for (int pxx = 0; pxx < 4; pxx++)
                                {
                                    int x = bx * 4 + pxx, y = by * 4 + py;
                                    if (x < w && y < h) px[y * w + x] = block[py * 4 + pxx];
                                }
                        }
                    break;
                case FMT_RGBA8888:
                    // The uncompressed cases only reorder channels into RGBA, and formats without
                    // alpha get 255.
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(b[o + i * 4], b[o + i * 4 + 1], b[o + i * 4 + 2], b[o + i * 4 + 3]);
                    break;
                case FMT_ABGR8888:
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(b[o + i * 4 + 3], b[o + i * 4 + 2], b[o + i * 4 + 1], b[o + i * 4]);
                    break;
                case FMT_BGRA8888:
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(b[o + i * 4 + 2], b[o + i * 4 + 1], b[o + i * 4], b[o + i * 4 + 3]);
                    break;
                case FMT_BGRX8888:
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(b[o + i * 4 + 2], b[o + i * 4 + 1], b[o + i * 4], 255);
                    break;
                case FMT_RGB888:
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(b[o + i * 3], b[o + i * 3 + 1], b[o + i * 3 + 2], 255);
                    break;
                case FMT_BGR888:
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(b[o + i * 3 + 2], b[o + i * 3 + 1], b[o + i * 3], 255);
                    break;
                default: return null;
            }
            return px;
        }

        /// <summary>
        /// Expands 5-6-5 bit fields to 0–255; for example, 0xF800 gives red 255, green 0, blue 0.
        /// </summary>
        static Color32 C565(int c) => new Color32(
            (byte)(((c >> 11) & 31) * 255 / 31),
            (byte)(((c >> 5) & 63) * 255 / 63),
            (byte)((c & 31) * 255 / 31), 255);

        static void DecodeColor(byte[] b, int o, Color32[] block, bool dxt1)
        {
            int c0 = b[o] | (b[o + 1] << 8), c1 = b[o + 2] | (b[o + 3] << 8);
            var pal = new Color32[4];
            pal[0] = C565(c0);
            pal[1] = C565(c1);
            // Four-colour mode blends at thirds; a DXT1 block with c0 ≤ c1 gets a single midpoint,
            // and index 3 becomes transparent black.
            if (c0 > c1 || !dxt1)
            {
                pal[2] = Color32.Lerp(pal[0], pal[1], 1f / 3f);
                pal[3] = Color32.Lerp(pal[0], pal[1], 2f / 3f);
            }
            else
            {
                pal[2] = Color32.Lerp(pal[0], pal[1], 0.5f);
                pal[3] = new Color32(0, 0, 0, 0);
            }
            uint bits = BitConverter.ToUInt32(b, o + 4);
            // Two bits per pixel, with pixel 0 in the lowest bits.
            for (int i = 0; i < 16; i++)
                block[i] = pal[(int)((bits >> (i * 2)) & 3)];
        }

        static void DecodeAlpha5(byte[] b, int o, Color32[] block)
        {
            int a0 = b[o], a1 = b[o + 1];
            var pal = new int[8];
            pal[0] = a0; pal[1] = a1;
            // When a0 > a1, six values are interpolated between the endpoints; otherwise four are,
            // and indices 6 and 7 are fixed at 0 and 255.
            if (a0 > a1) { for (int i = 1; i < 7; i++) pal[1 + i] = ((7 - i) * a0 + i * a1) / 7; }
            else { for (int i = 1; i < 5; i++) pal[1 + i] = ((5 - i) * a0 + i * a1) / 5; pal[6] = 0; pal[7] = 255; }
            ulong bits = 0;
            // The 48 bits of 3-bit indices after the two endpoint bytes are gathered little-endian
            // into one value.
            for (int i = 0; i < 6; i++) bits |= (ulong)b[o + 2 + i] << (8 * i);
            for (int i = 0; i < 16; i++)
                block[i].a = (byte)pal[(int)((bits >> (3 * i)) & 7)];
        }
    }
}
