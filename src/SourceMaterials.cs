/*
 * Turns Source material paths into Unity materials for map geometry and caches each result in the
 * shared world dictionary under its lowercase path. ForWorld drops tool and non-visual materials
 * and builds the rest with Build. Textureless non-glass surfaces are swapped for a FrightLook or
 * LethalFallback material, non-glass transparency becomes alpha cutout, glass stays translucent,
 * and everything else is made double-sided. When DumpDir is set, Dump and DumpLethal use Preview
 * to write PNG previews and tab-separated rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalFazbear;

internal static partial class SourceMaterials
{
    /// <summary>
    /// Null turns all dumping off; otherwise it is the folder that receives the previews and text
    /// logs.
    /// </summary>
    public static string DumpDir;

    /// <summary>
    /// Lowercase keys already dumped, so each material is logged once across calls.
    /// </summary>
    private static readonly HashSet<string> dumped = new();

    public static Material ForWorld(string path, out bool skip, out bool translucent)
    {
        skip = false; translucent = false;
        string key = path.ToLowerInvariant();
        // Tool materials return before the cache lookup, so they are never stored in world.
        if (key.StartsWith("tools/") || key.Contains("toolsnodraw") || key.Contains("toolsskybox") ||
            key.Contains("toolsclip") || key.Contains("toolstrigger"))
        { skip = true; return null; }

        if (world.TryGetValue(path.ToLowerInvariant(), out var cached))
        {
            // A cached null marks an earlier non-visual verdict, so it reports skip; _SurfaceType
            // above 0.5 means transparent.
            translucent = cached != null && cached.GetFloat("_SurfaceType") > 0.5f;
            skip = cached == null;
            if (DumpDir != null && cached != null && dumped.Add(path.ToLowerInvariant()))
                Dump(path.ToLowerInvariant(), SourceTextures.LoadVmt(path, 0), cached);
            return cached;
        }

        var vmt = SourceTextures.LoadVmt(path);
        // These are stored as null so later calls for the same path take the cached skip branch.
        if (vmt != null && (vmt.shader == "water" || vmt.shader.Contains("sky") ||
                            vmt.Get("%compilenodraw") == "1" || vmt.Get("%compileclip") == "1"))
        {
            world[path.ToLowerInvariant()] = null;  // non-visual
            skip = true; return null;
        }

        var m = Build("Map " + path, vmt, path, 0.2f);
        if (DumpDir != null && dumped.Add(key)) Dump(key, vmt, m);
        // textureless sides → Lethal Company material
        if (m.GetTexture("_BaseColorMap") == null && !key.Contains("glass") && !key.Contains("window"))
        {
            // The fallback is cached under key, so later calls return it from world with
            // translucent read from its own _SurfaceType.
            var lc = FrightLook.For(key, vmt) ?? LethalFallback(key);
            if (lc != null) { world[key] = lc; return lc; }
        }
        {
            bool glass = key.Contains("glass") || key.Contains("window");
            // Non-glass transparency becomes alpha-tested opaque: depth writes on, a 0.08 cutoff
            // and queue 2450.
            if (m.GetFloat("_SurfaceType") > 0.5f && !glass)
            {
                m.SetFloat("_SurfaceType", 0);
                m.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.SetFloat("_ZWrite", 1);
                m.SetFloat("_AlphaCutoffEnable", 1);
                m.SetFloat("_AlphaCutoff", 0.08f);
                m.EnableKeyword("_ALPHATEST_ON");
                m.renderQueue = 2450;
                Validate(m);
            }
            // Only glass or window paths still transparent reach here; they return with alpha 0.3
            // and high smoothness, skipping the double-sided setup below.
            if (m.GetFloat("_SurfaceType") > 0.5f)
            {
                var bc = m.GetColor("_BaseColor");
                bc.a = 0.3f;
                m.SetColor("_BaseColor", bc);            // keep the transmittance tint
                m.SetFloat("_Smoothness", 0.92f);
                world[path.ToLowerInvariant()] = m;
                translucent = true;
                return m;
            }
        }

        // Remaining materials render both faces with culling off.
        m.SetFloat("_DoubleSidedEnable", 1);
        m.SetFloat("_DoubleSidedNormalMode", 0);
        m.SetFloat("_CullMode", 0);
        m.EnableKeyword("_DOUBLESIDED_ON");
        Validate(m);
        world[path.ToLowerInvariant()] = m;
        translucent = m.GetFloat("_SurfaceType") > 0.5f;
        return m;
    }

    private static void Dump(string key, SourceTextures.Vmt vmt, Material m)
    {
        try
        {
            // Any failure here is only logged, so dumping never stops material loading.
            string bt = vmt?.Get("$basetexture");
            string origin = bt == null ? "none" :
                SourceFS.Origin("materials/" + bt.Replace('\\', '/').ToLowerInvariant().Replace(".vtf", "") + ".vtf") ?? "missing";
            var tex = m.GetTexture("_BaseColorMap");
            // Slashes become "__" so every preview sits directly in DumpDir.
            string prev = tex != null ? Preview(tex, Path.Combine(DumpDir, "src_" + key.Replace("/", "__") + ".png")) : "-";
            File.AppendAllText(Path.Combine(DumpDir, "fright_textures.txt"),
                key + "\t" + bt + "\t" + origin + "\t" + prev + "\t" + (tex != null ? tex.width + "x" + tex.height : "-") + "\n");
        }
        catch (Exception e) { Plugin.Log.LogWarning("texdump " + key + ": " + e.Message); }
    }

    public static void DumpLethal()
    {
        // Called only to make sure lcMats is filled; its return value is ignored.
        LethalFallback("x");
        foreach (var kv in lcMats)
        {
            try
            {
                var tex = kv.Value.GetTexture("_BaseColorMap");
                // Textures narrower than 128 pixels are skipped.
                if (tex == null || tex.width < 128) continue;
                // Characters not allowed in file names become underscores, e.g. "a:b" gives "a_b".
                string safe = string.Join("_", kv.Key.Split(Path.GetInvalidFileNameChars()));
                string prev = Preview(tex, Path.Combine(DumpDir, "lc_" + safe + ".png"));
                var tint = kv.Value.GetColor("_BaseColor");
                File.AppendAllText(Path.Combine(DumpDir, "lc_textures.txt"),
                    $"{kv.Key}\t{tex.name}\t{prev}\t{tex.width}x{tex.height}\ttint {tint.r:F2} {tint.g:F2} {tint.b:F2}\tscale {kv.Value.mainTextureScale.x:F2}\n");
            }
            catch { }
        }
    }

    private static string Preview(Texture tex, string png)
    {
        // Any source size is scaled into a 128x128 sRGB temporary target.
        var rt = RenderTexture.GetTemporary(128, 128, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Graphics.Blit(tex, rt);
        // The previous active target is restored after the readback.
        var prev = RenderTexture.active; RenderTexture.active = rt;
        var tx = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        tx.ReadPixels(new Rect(0, 0, 128, 128), 0, 0);
        tx.Apply(); RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
        var px = tx.GetPixels32();
        long r = 0, g = 0, b = 0;
        foreach (var p in px) { r += p.r; g += p.g; b += p.b; }
        File.WriteAllBytes(png, tx.EncodeToPNG()); Object.Destroy(tx);
        // Returns the integer per-channel average in 0–255, e.g. "128 64 32".
        return $"{r / px.Length} {g / px.Length} {b / px.Length}";
    }

    // the one Lethal Company material per name — tint/scale changes go to a private copy
    public static Material LethalMaterial(string name)
    {
        // Fills lcMats on first use.
        if (lcMats == null) LethalFallback("x");
        return lcMats.TryGetValue(name, out var m) ? m : null;
    }
}
