using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalFazbear;

internal static class SourceMaterials
{
    private static MethodInfo validate;
    private static Shader lit;

    public static string DumpDir;

    private static Dictionary<string, Material> lcMats;

    public static Material ForModel(string name, List<string> cds)
    {
        SourceTextures.Vmt vmt = null;
        foreach (var c in cds)
        {
            // Directories are tried in list order and the first VMT found is used. If none is
            // found, the material is grey.
            vmt = SourceTextures.LoadVmt(c + name);
            if (vmt != null) break;
        }
        return Build("Src " + name, vmt, name, 0.38f);
    }

    private static readonly Dictionary<string, Material> world = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> dumped = new();
    public static readonly Dictionary<Material, string> BaseTexture = new();

    public static Material ForWorld(string path, out bool skip, out bool translucent)
    {
        skip = false; translucent = false;
        string k0 = path.ToLowerInvariant();
        // Tool materials are skipped before the cache lookup and are never cached.
        if (k0.StartsWith("tools/") || k0.Contains("toolsnodraw") || k0.Contains("toolsskybox") ||
            k0.Contains("toolsclip") || k0.Contains("toolstrigger"))
        { skip = true; return null; }

        // A null entry in the cache marks a material as non-visual, so a cached null means skip.
        // Transparency is read back from `_SurfaceType` because the cache does not store it.
        if (world.TryGetValue(path.ToLowerInvariant(), out var cached))
        {
            translucent = cached != null && cached.GetFloat("_SurfaceType") > 0.5f;
            skip = cached == null;
            if (DumpDir != null && cached != null && dumped.Add(path.ToLowerInvariant()))
                Dump(path.ToLowerInvariant(), SourceTextures.LoadVmt(path, 0), cached);
            return cached;
        }

        var vmt = SourceTextures.LoadVmt(path);
        if (vmt != null && (vmt.shader == "water" || vmt.shader.Contains("sky") ||
                            vmt.Get("%compilenodraw") == "1" || vmt.Get("%compileclip") == "1"))
        {
            // Caching null means a later lookup takes the skip path without loading the VMT again.
            world[path.ToLowerInvariant()] = null;  // non-visual
            skip = true; return null;
        }

        var m = Build("Map " + path, vmt, path, 0.2f);
        string key0 = path.ToLowerInvariant();
        if (DumpDir != null && dumped.Add(key0)) Dump(key0, vmt, m);
        // textureless sides → Lethal Company material
        if (m.GetTexture("_BaseColorMap") == null && !key0.Contains("glass") && !key0.Contains("window"))
        {
            // When a match is found it is cached in place of the built material and returned
            // before the double-sided setup. If there is no match, the untextured material `m`
            // continues below.
            var lc = FrightLook.For(key0, vmt) ?? LethalFallback(key0);
            if (lc != null) { world[key0] = lc; return lc; }
        }
        {
            bool glass = key0.Contains("glass") || key0.Contains("window");
            // Translucent materials that are not glass become alpha-tested opaque with a low
            // cutoff (0.08). They then write depth and sort in queue 2450 instead of blending.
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
            // Only glass or window materials are still transparent here. They return before the
            // double-sided block, so they stay single-sided unless `$nocull` set it.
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

        // Map geometry is made double-sided so that faces seen from behind are not culled.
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
            string bt = vmt?.Get("$basetexture");
            // The path is normalised before lookup, for example "Brick\Wall01.vtf" becomes
            // "materials/brick/wall01.vtf". The column shows "none" when there is no base texture
            // and "missing" when no origin is found.
            string origin = bt == null ? "none" :
                SourceFS.Origin("materials/" + bt.Replace('\\', '/').ToLowerInvariant().Replace(".vtf", "") + ".vtf") ?? "missing";
            var tex = m.GetTexture("_BaseColorMap");
            // Slashes become "__" so that the key is a flat file name.
            string prev = tex != null ? Preview(tex, Path.Combine(DumpDir, "src_" + key.Replace("/", "__") + ".png")) : "-";
            File.AppendAllText(Path.Combine(DumpDir, "fright_textures.txt"),
                key + "\t" + bt + "\t" + origin + "\t" + prev + "\t" + (tex != null ? tex.width + "x" + tex.height : "-") + "\n");
        }
        catch (Exception e) { Plugin.Log.LogWarning("texdump " + key + ": " + e.Message); }
    }

    public static void DumpLethal()
    {
        // Calling with "x" matches no keyword. It fills `lcMats` and may also create the default
        // wall copy.
        LethalFallback("x");
        foreach (var kv in lcMats)
        {
            try
            {
                var tex = kv.Value.GetTexture("_BaseColorMap");
                // Textures narrower than 128 are skipped.
                if (tex == null || tex.width < 128) continue;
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
        // Every preview is scaled to 128x128 sRGB. The previous active render texture is restored
        // before the temporary one is released.
        var rt = RenderTexture.GetTemporary(128, 128, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Graphics.Blit(tex, rt);
        var prev = RenderTexture.active; RenderTexture.active = rt;
        var tx = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        tx.ReadPixels(new Rect(0, 0, 128, 128), 0, 0);
        tx.Apply(); RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
        var px = tx.GetPixels32();
        long r = 0, g = 0, b = 0;
        foreach (var p in px) { r += p.r; g += p.g; b += p.b; }
        File.WriteAllBytes(png, tx.EncodeToPNG()); Object.Destroy(tx);
        // The result is the integer mean of each channel from 0 to 255, for example "200 100 50"
        // when every pixel is (200,100,50).
        return $"{r / px.Length} {g / px.Length} {b / px.Length}";
    }

    private static readonly Dictionary<string, Material> lcCopies = new();

    // the one Lethal Company material per name — tint/scale changes go to a private copy
    public static Material LethalMaterial(string name)
    {
        if (lcMats == null) LethalFallback("x");
        return lcMats.TryGetValue(name, out var m) ? m : null;
    }

    public static Material LethalFallback(string tex)
    {
        if (lcMats == null)
        {
            lcMats = new Dictionary<string, Material>();
            // Materials named "Map " are excluded so that this mod's own materials and copies
            // never become sources. When names repeat, the first one found is kept.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && !m.name.StartsWith("Map ") &&
                    m.shader != null && m.shader.name == "HDRP/Lit" && m.HasProperty("_BaseColorMap") &&
                    m.GetTexture("_BaseColorMap") != null && !lcMats.ContainsKey(m.name))
                    lcMats[m.name] = m;
        }

        bool Has(params string[] k) { foreach (var s in k) if (tex.Contains(s)) return true; return false; }
        string[] pick;
        if (Has("checker")) pick = new[] { "CheckerFloor1", "BathroomFloor" };
        else if (Has("carpet", "rug")) pick = new[] { "FabricCarpet 1" };
        else if (Has("wood", "plank")) pick = new[] { "MansionWoodWall", "FurnitureWood", "DoorWood" };
        else if (Has("grate", "vent", "mesh", "fence")) pick = new[] { "FloorGrating", "CatwalkGrate" };
        else if (Has("treadplate", "metalfloor", "floor_metal")) pick = new[] { "InsideMainFactoryFloor", "ElevatorShaftSteel" };
        else if (Has("metal", "steel", "pipe", "rust", "iron")) pick = new[] { "DirtySmoothSteel", "ElevatorShaftSteelB", "DoorMetal" };
        else if (Has("tile")) pick = new[] { "KitchenTile", "BathroomWall", "CheckerFloor1" };
        else if (Has("brick")) pick = new[] { "InsideMainFactoryWallC", "BrickWall" };
        else if (Has("ceiling", "ceil")) pick = new[] { "ConcreteCeiling1", "InsideFactoryWallCeiling" };
        else if (Has("floor", "ground", "asphalt", "dirt")) pick = new[] { "CementFloor1", "InsideMainFactoryFloor" };
        else if (Has("concrete", "cement", "stone", "rock")) pick = new[] { "InsideMainFactoryWall", "Concrete2", "CementWall" };
        else pick = new[] { "CementWall", "InsideMainFactoryWallB", "MainFactoryHangarWall" };

        Material src = null;
        // Names are tried in order of preference. A miss leaves `src` null, so `src` is null only
        // when none of the names is loaded.
        foreach (var n in pick) if (lcMats.TryGetValue(n, out src)) break;
        if (src == null) return null;
        // Copies are keyed by source name, so keywords that resolve to the same source share one
        // copy and the original is left unchanged.
        if (lcCopies.TryGetValue(src.name, out var copy)) return copy;

        copy = new Material(src) { name = "Map LC " + src.name };
        // Tiling is doubled (2x2) on the copy.
        copy.mainTextureScale = new Vector2(2f, 2f);
        copy.SetFloat("_DoubleSidedEnable", 1);
        copy.SetFloat("_DoubleSidedNormalMode", 0);
        copy.SetFloat("_CullMode", 0);
        copy.EnableKeyword("_DOUBLESIDED_ON");
        Validate(copy);
        lcCopies[src.name] = copy;
        return copy;
    }

    private static Material Build(string name, SourceTextures.Vmt vmt, string fallbackName, float smooth)
    {
        lit ??= Shader.Find("HDRP/Lit");
        var m = new Material(lit) { name = name };
        // A missing VMT gives a plain grey material with no texture. In `ForWorld` this leads to
        // the built-in fallback.
        if (vmt == null) { m.SetColor("_BaseColor", new Color(0.45f, 0.45f, 0.45f)); return Validate(m); }

        // `$iris` is used only when there is no `$basetexture`.
        string bt = vmt.Get("$basetexture") ?? vmt.Get("$iris");
        var tex = SourceTextures.LoadVtf(bt, false, Plugin.ModelTextureSize.Value);
        // The name is recorded even if the texture failed to load.
        if (bt != null) BaseTexture[m] = bt;
        if (tex != null) { m.SetTexture("_BaseColorMap", tex); m.mainTexture = tex; }
        var col = ParseColor(vmt.Get("$color")) ?? ParseColor(vmt.Get("$color2")) ?? Color.white;
        m.SetColor("_BaseColor", col);

        string bump = vmt.Get("$bumpmap") ?? vmt.Get("$normalmap");
        // Bump maps whose name contains "flat" are ignored.
        if (!string.IsNullOrEmpty(bump) && Plugin.ModelNormalMaps.Value && !bump.ToLowerInvariant().Contains("flat"))
        {
            var nt = SourceTextures.LoadVtf(bump, true, 2048);
            if (nt != null) { m.SetTexture("_NormalMap", nt); m.SetFloat("_NormalScale", 0.8f); m.EnableKeyword("_NORMALMAP"); m.EnableKeyword("_NORMALMAP_TANGENT_SPACE"); }
        }

        bool shiny = vmt.Get("$envmap") != null || vmt.Get("$phong") == "1";
        // Shiny materials get a smoothness of at least 0.55, so a world base of 0.2 and a model
        // base of 0.38 both become 0.55.
        m.SetFloat("_Smoothness", shiny ? Mathf.Max(smooth, 0.55f) : smooth);
        m.SetFloat("_Metallic", 0f);

        string fn = fallbackName.ToLowerInvariant();
        bool selfIllum = vmt.Get("$selfillum") == "1" || vmt.shader == "unlitgeneric" || fn.Contains("glow");
        // Emission reuses the base texture, so it is skipped when that texture is missing.
        if (selfIllum && tex != null)
        {
            m.SetTexture("_EmissiveColorMap", tex);
            m.EnableKeyword("_EMISSIVE_COLOR_MAP");
            m.SetFloat("_UseEmissiveIntensity", 0);
            m.SetColor("_EmissiveColor", Color.white * (vmt.shader == "unlitgeneric" ? 5f : 10f));
        }

        bool translucent = vmt.Get("$translucent") == "1" || vmt.Get("$additive") == "1";
        bool alphaTest = vmt.Get("$alphatest") == "1";
        // Translucency wins over `$alphatest` when both are set.
        if (translucent)
        {
            m.SetFloat("_SurfaceType", 1);
            // Additive materials use blend mode 1. All others use 0.
            m.SetFloat("_BlendMode", vmt.Get("$additive") == "1" ? 1 : 0);
            m.SetFloat("_EnableBlendModePreserveSpecularLighting", 1);
            m.SetFloat("_ZWrite", 0);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = 3000;
        }
        else if (alphaTest)
        {
            m.SetFloat("_AlphaCutoffEnable", 1);
            m.SetFloat("_AlphaCutoff", 0.5f);
            m.EnableKeyword("_ALPHATEST_ON");
        }
        if (vmt.Get("$nocull") == "1") m.SetFloat("_DoubleSidedEnable", 1);

        return Validate(m);
    }

    private static Color? ParseColor(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        s = s.Trim('[', ']', '{', '}', ' ');
        var parts = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // Only the red part must parse. If green or blue fail to parse they are left at 0.
        if (parts.Length < 3) return null;
        if (!float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float r)) return null;
        float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float g);
        float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float b);
        // If any part is above 1.5, all three are treated as 0–255 values. For example, "[255 128
        // 0]" becomes (1, 0.502, 0), while "{1 0.5 0}" is kept as it is.
        if (r > 1.5f || g > 1.5f || b > 1.5f) { r /= 255f; g /= 255f; b /= 255f; }
        return new Color(r, g, b);
    }

    public static Material Validate(Material m)
    {
        // The HDRP validator is found by reflection. If it is not found, the lookup stays null and
        // runs again on the next call.
        validate ??= Type.GetType("UnityEngine.Rendering.HighDefinition.HDMaterial, Unity.RenderPipelines.HighDefinition.Runtime")
                         ?.GetMethod("ValidateMaterial", new[] { typeof(Material) });
        // Errors from validation are swallowed. The same material is returned so calls can be
        // chained.
        try { validate?.Invoke(null, new object[] { m }); } catch { }
        return m;
    }
}
