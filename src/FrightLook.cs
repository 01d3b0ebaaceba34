using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

namespace LethalFazbear;

// Paints look-alikes for Half-Life 2 textures that have no usable pixel
// data.
//
// Each known map name is linked to a procedural pattern that resembles it
// (plaster = peel, floor tile = checker, brick wall = running bond, pallet
// wood = planks...). The pattern is rendered at 256², dirtied with the
// brightness of one of Lethal's own grime materials, and the result is
// cached per map name.
internal static class FrightLook
{
    /// <summary>
    /// Pattern kinds. Each case in Pattern reads nx, ny and f in its own way.
    /// </summary>
    enum P { Plain, Speckle, Peel, TwoTone, Checker, Stripes, Planks, PlanksH,
             Tiles, TilesMissing, Bricks, Panels, Pyramid, Grate, Hazard }

    class Spec
    {
        /// <summary>
        /// a and b are the two pattern colours. grime names the Lethal material whose albedo and
        /// maps are borrowed. nx and ny are cell counts across one tile.
        /// </summary>
        public P p; public Color a, b; public string grime; public int nx = 1, ny = 1;
        /// <summary>
        /// f is a per-pattern fraction, such as the split height or the skirting height. gs is how
        /// much grime brightness is applied, from 0 (none) to 1 (full).
        /// </summary>
        public float f = 0.5f, gs = 0.55f;
    }

    // Lethal's own ghost masters, as diffuse+mask pairs.
    const string Steel = "DirtySmoothSteel", Rust = "RustedMetalSheet",
                 Cement = "Cement1", Wood = "DoorWood", Vent = "VentTunnel";
    // Second cement finish for the tile, and matching concrete floor.
    const string Tile = "Cement2", Floor = "CementFloor1";

    /// <summary>
    /// Side length of every look-alike and of the sampled grime, so grit lines up one-to-one with
    /// the look-alike's pixels.
    /// </summary>
    const int N = 256;
    /// <summary>
    /// Keys are lower-case base-texture file names as For leaves them after normalising.
    /// </summary>
    static readonly Dictionary<string, Spec> specs = new()
    {
        ["metalwall030a"]         = S(P.Speckle, C(96, 87, 81), C(70, 58, 50), Rust),           // rusty corrugate
        ["metalhull003a"]         = S(P.Speckle, C(55, 53, 50), C(28, 27, 25), Steel),
        ["plasterceiling003a"]    = S(P.Peel, C(206, 206, 209), C(165, 163, 158), Cement, gs: .35f), // cracked plaster
        ["woodfloor005a"]         = S(P.Planks, C(108, 97, 85), C(55, 48, 42), Wood, 6),         // plywood
        ["metalcrate002d"]        = S(P.Peel, C(110, 92, 75), C(120, 140, 138), Rust),           // worn paint
        ["woodcrate003d"]         = S(P.Panels, C(155, 143, 120), C(105, 95, 80), Wood),         // wood crate
        ["woodcrate003a"]         = S(P.Panels, C(150, 140, 118), C(105, 95, 80), Wood, 2),
        ["metalwall060a"]         = S(P.Panels, C(62, 60, 55), C(32, 31, 29), Steel, 2),         // ribbed plate
        ["metaldoor037a"]         = S(P.Panels, C(42, 45, 52), C(22, 23, 27), Steel),            // quartered door
        ["metalwall005b"]         = S(P.Tiles, C(96, 95, 91), C(62, 62, 60), Steel, 2),          // grated plate
        ["metalstainless01"]      = S(P.Plain, C(100, 104, 105), C(80, 84, 85), Steel),
        ["metalwall074a"]         = S(P.Peel, C(68, 64, 54), C(112, 62, 42), Rust),              // peeling paint
        ["wallpaper002a"]         = S(P.Stripes, C(128, 136, 158), C(84, 90, 108), Cement, 16, f: .07f, gs: .35f),
        ["wallpaper003a"]         = S(P.Stripes, C(176, 180, 112), C(122, 124, 82), Cement, 14, f: .07f, gs: .35f),
        ["wallpaper005a"]         = S(P.Peel, C(184, 196, 186), C(150, 150, 140), Cement, gs: .35f),
        ["metaldoor003a"]         = S(P.Panels, C(82, 82, 72), C(48, 48, 42), Steel),            // small door panels
        ["metalpipe003a"]         = S(P.Speckle, C(82, 70, 62), C(50, 42, 38), Rust),            // rusty pipe
        ["metalpipe002a"]         = S(P.Speckle, C(118, 98, 82), C(78, 58, 48), Rust),
        ["metalhull010b"]         = S(P.Speckle, C(184, 184, 182), C(150, 150, 150), Steel, gs: .35f), // white ridgeline
        ["metallockers003b"]      = S(P.TwoTone, C(96, 126, 142), C(46, 80, 102), Steel, f: .30f), // locker lower
        ["plasterwall009d"]       = S(P.Speckle, C(62, 67, 64), C(32, 35, 33), Cement),          // concrete on metal
        ["plasterwall036a"]       = S(P.Peel, C(146, 88, 78), C(110, 70, 62), Cement),           // red plaster
        ["tilefloor001a"]         = S(P.Checker, C(186, 164, 122), C(34, 32, 30), Floor, 4, gs: .4f),
        ["tilefloor001b"]         = S(P.Checker, C(186, 164, 122), C(34, 32, 30), Floor, 4, gs: .4f),
        ["plasterwall046c"]       = S(P.Speckle, C(202, 192, 168), C(170, 160, 136), Cement, gs: .35f),
        ["plasterwall018e"]       = S(P.Peel, C(172, 42, 42), C(204, 192, 172), Cement),
        ["plasterwall030c"]       = S(P.TwoTone, C(112, 56, 42), C(198, 172, 122), Cement, f: .62f),
        ["woodwall009a"]          = S(P.Planks, C(124, 110, 94), C(78, 68, 58), Wood, 10),       // interior panelling
        ["woodwall003a"]          = S(P.Speckle, C(188, 180, 172), C(160, 150, 140), Wood, gs: .4f),
        ["metalwall013a"]         = S(P.Planks, C(128, 66, 58), C(90, 45, 40), Rust, 3),         // rusty planking
        ["metalbarrel001a"]       = S(P.PlanksH, C(62, 60, 42), C(20, 20, 15), Rust, 3),         // rusted drum ends
        ["metalcomputerpanel001a"]= S(P.Panels, C(74, 76, 80), C(28, 28, 30), Steel, 3, 2),      // monitor bank
        ["metalwall054b"]         = S(P.Panels, C(102, 98, 90), C(58, 56, 52), Steel, 2),
        ["plasterwall045a"]       = S(P.Speckle, C(178, 165, 128), C(150, 136, 100), Cement, gs: .4f), // tan plaster, subtle
        ["woodstair002c"]         = S(P.PlanksH, C(88, 66, 54), C(50, 38, 30), Wood, 2),
        ["woodwall045a"]          = S(P.Planks, C(186, 52, 46), C(206, 200, 188), Wood, 5),      // red+white panels
        ["metalhull010c"]         = S(P.TwoTone, C(122, 122, 122), C(206, 206, 206), Steel, f: .22f, gs: .35f),
        ["metalwall045a"]         = S(P.Pyramid, C(108, 112, 109), C(70, 74, 72), Steel, 2, gs: .45f),
        ["metalgrate013a"]        = S(P.Grate, C(18, 18, 18), C(115, 115, 115), Steel, 16),
        ["concretewall038d"]      = S(P.Bricks, C(128, 128, 126), C(92, 92, 90), Cement, 2, 8), // brick wall
        ["tilefloor012a"]         = S(P.Tiles, C(182, 180, 177), C(138, 136, 133), Tile, 8, gs: .35f),
        ["tilewall009d"]          = S(P.TilesMissing, C(204, 198, 182), C(150, 145, 130), Tile, 6, 12, gs: .35f),
        ["tilefloor012b"]         = S(P.TilesMissing, C(176, 174, 171), C(132, 130, 127), Tile, 6, gs: .35f),
        ["metalceiling005a"]      = S(P.Peel, C(164, 167, 171), C(108, 108, 110), Steel, gs: .45f),
        ["concreteceiling004a"]   = S(P.Speckle, C(68, 66, 58), C(36, 34, 30), Cement),
        ["metaldoor052a"]         = S(P.Panels, C(96, 93, 88), C(55, 52, 48), Steel, 1, 3),      // louvred panels
        ["metalgrate001a"]        = S(P.Grate, C(36, 36, 36), C(82, 82, 82), Steel, 32),         // lift-door grille
        ["tilefloor003a"]         = S(P.Tiles, C(178, 126, 86), C(218, 172, 122), Floor, 6, gs: .35f), // cork board
        ["concretefloor008a"]     = S(P.Speckle, C(100, 96, 85), C(74, 71, 63), Floor),
        ["hazardstrip001a"]       = S(P.Hazard, C(232, 182, 40), C(30, 30, 40), Steel, 2, gs: .3f), // yellow/black hazard stripe
        ["metalhull002a"]         = S(P.Speckle, C(212, 209, 202), C(176, 172, 166), Steel, gs: .35f),
        ["metalfloor002a"]        = S(P.Speckle, C(96, 89, 83), C(64, 59, 54), Steel),
        ["concretewall019a"]      = S(P.Bricks, C(130, 127, 117), C(94, 91, 84), Cement, 2, 6),
        ["concreteceiling001a"]   = S(P.Speckle, C(140, 140, 137), C(100, 100, 98), Cement),
        ["dev_measuregeneric01"]  = S(P.Tiles, C(226, 128, 10), C(196, 108, 8), Steel, 2, gs: .15f),
        ["dev_measuregeneric01b"] = S(P.Tiles, C(96, 95, 93), C(70, 70, 70), Steel, 2, gs: .15f),
        ["red"]                   = S(P.Plain, C(190, 18, 18), C(150, 10, 10), Steel, gs: .1f),
        ["metalwall076a"]         = S(P.Speckle, C(44, 50, 58), C(24, 27, 33), Steel),
        ["lighthouse_platform"]   = S(P.Speckle, C(62, 84, 88), C(40, 55, 58), Rust),
        ["dev_lowerwallmetal01d"] = S(P.Speckle, C(166, 168, 153), C(140, 140, 125), Steel, gs: .4f),
        ["metalduct004a"]         = S(P.Pyramid, C(170, 172, 173), C(130, 132, 133), Vent, gs: .35f),
        ["rubberfloor009a"]       = S(P.Speckle, C(94, 101, 98), C(72, 62, 52), Floor),
    };

    /// <summary>
    /// Per-name cache that also holds null for names whose build failed.
    /// </summary>
    static readonly Dictionary<string, Material> made = new();

    /// <summary>
    /// Channels are given as 0..255.
    /// </summary>
    static Color C(int r, int g, int b) => new(r / 255f, g / 255f, b / 255f);
    /// <summary>
    /// Grid patterns given only nx get a square grid: S(P.Checker, ..., 4) is 4×4. An explicit ny,
    /// as in (6, 12), is kept.
    /// </summary>
    static Spec S(P p, Color a, Color b, string grime, int nx = 1, int ny = 1,
                  float f = .5f, float gs = .55f)
        => new() { p = p, a = a, b = b, grime = grime, nx = nx,
                   ny = ny == 1 && nx > 1 && p is P.Checker or P.Tiles or P.TilesMissing or P.Panels or P.Pyramid or P.Grate ? nx : ny,
                   f = f, gs = gs };

    public static Material For(string key, SourceTextures.Vmt vmt)
    {
        // "Metal\MetalWall030a.vtf" ends up as "metalwall030a". Swapping backslashes first makes
        // GetFileName strip the folders on any platform.
        string raw = vmt?.Get("$basetexture") ?? key;
        raw = Path.GetFileName(raw.Replace('\\', '/')).ToLowerInvariant();
        if (raw.EndsWith(".vtf")) raw = raw[..^4];
        // HDRI planes, sky cubemap faces and rotated decals carry an _x_y_z
        // suffix; strip it so they share the base map's look-alike.
        raw = cubemapSuffix.Replace(raw, "");
        // "citadel_metalwall060a" shares the look of "metalwall060a".
        if (raw.StartsWith("citadel_")) raw = raw[8..];
        // Unknown names return before the cache lookup, so they are never stored.
        if (!specs.TryGetValue(raw, out Spec s)) return null;
        if (made.TryGetValue(raw, out Material cached)) return cached;
        Material result = null;
        try
        {
            result = Make(raw, s);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Couldn't make a look-alike for " + raw + ": " + e.Message);
        }
        // A failed build is cached as null, so it isn't retried and warns only once.
        made[raw] = result;
        return result;
    }

    // Cubemap/HDRI faces are "<name>_<x>_<y>_<z>" — digits only at the end.
    static readonly Regex cubemapSuffix = new(@"_-?\d+_-?\d+_-?\d+$");

    static Material Make(string name, Spec s)
    {
        // If none of the three grime materials exists, grit stays null and the map is built on
        // plain HDRP/Lit.
        Material mat = SourceMaterials.LethalMaterial(s.grime)
                    ?? SourceMaterials.LethalMaterial(Steel)
                    ?? SourceMaterials.LethalMaterial(Cement);
        float[] grit = mat != null ? Luminance(mat.GetTexture("_BaseColorMap")) : null;
        // Masking keeps the seed in 0..65535, so the small offsets added later stay positive.
        int seed = name.GetHashCode() & 0xFFFF;

        var px = new Color32[N * N];
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                // Sample at pixel centres.
                float u = (x + .5f) / N, v = (y + .5f) / N;
                Color c = Pattern(s, u, v, x, y, seed);
                // Broad blotches vary brightness between 86% and 108%.
                float blotch = Mathf.Lerp(.86f, 1.08f, Fbm(x, y, 8, seed + 7));
                // Grime brightness is clamped to 0.55..1.45 and then blended in by gs. With grit
                // 1.45 and gs 0.55, dirt is 1 + 0.45 × 0.55 ≈ 1.25.
                float dirt = grit != null ? Mathf.Lerp(1f, Mathf.Clamp(grit[y * N + x], .55f, 1.45f), s.gs) : 1f;
                c *= blotch * dirt;
                // Blotch and dirt can push channels past 1, so clamp. Alpha is always opaque.
                px[y * N + x] = new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), 1f);
            }

        // The last argument false makes this an sRGB texture, matching colours authored in sRGB.
        // Repeat wrap relies on every pattern tiling at N.
        var tex = new Texture2D(N, N, TextureFormat.RGBA32, true, false)
            { name = "FrightLook " + name, wrapMode = TextureWrapMode.Repeat,
              filterMode = FilterMode.Trilinear, anisoLevel = 4 };
        tex.SetPixels32(px);
        // Frees the CPU copy. The pixels can't be read back afterwards.
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);

        Material m;
        if (mat != null)
        {
            // A copy of the grime material keeps its normal and mask maps and shader settings.
            // Only the albedo is replaced below.
            m = new Material(mat) { name = "Map Look " + name };
            // The grime's normal map tiles twice across the look-alike.
            m.SetTextureScale("_NormalMap", Vector2.one * 2f);
        }
        else
        {
            m = new Material(Shader.Find("HDRP/Lit")) { name = "Map Look " + name };
        }
        m.SetTexture("_BaseColorMap", tex);
        m.mainTexture = tex;
        // Clear any tiling or offset carried over from the grime material, so the look-alike maps
        // once per UV unit.
        m.mainTextureScale = Vector2.one;
        m.mainTextureOffset = Vector2.zero;
        // White, so the copied material's base colour doesn't tint the look-alike.
        m.SetColor("_BaseColor", Color.white);
        // Double-sided with culling off. HDRP also needs the keyword, not just the float
        // properties.
        m.SetFloat("_DoubleSidedEnable", 1);
        m.SetFloat("_DoubleSidedNormalMode", 0);
        m.SetFloat("_CullMode", 0);
        m.EnableKeyword("_DOUBLESIDED_ON");
        return SourceMaterials.Validate(m);
    }

    // ---- pattern builders: each maps a 0..1 UV to a colour ----

    static Color Pattern(Spec s, float u, float v, int x, int y, int seed)
    {
        Color a = s.a, b = s.b;
        switch (s.p)
        {
            case P.Plain:
                return a;

            case P.Speckle:
                // The blend weight tops out at 0.8 + 0.12, so colour b is never reached exactly.
                // The Hash term adds per-pixel grain.
                return Color.Lerp(a, b, Smooth(.42f, .78f, Fbm(x, y, 16, seed)) * .8f
                                      + Hash(x, y, seed) * .12f);

            // The narrow 0.58..0.64 band gives crisp patch edges. b shows where the noise rises
            // above about 0.6.
            case P.Peel:
            {
                // a coat scuffed through in small patches over a second layer
                return Color.Lerp(a, b, Smooth(.58f, .64f, Fbm(x, y, 8, seed)));
            }

            case P.TwoTone:
            {
                // a straight split across the wall with a thin dark seam and
                // only a faint meander within each half
                float split = 1f - s.f;                 // split height (fraction from the bottom)
                // A seam half-width of 0.008 is about 2 pixels either side at N = 256.
                if (Mathf.Abs(v - split) < .008f) return Color.Lerp(a, b, .5f) * .55f;
                // a lies above the split and b below it. With f = 0.30 the split sits at v = 0.70.
                Color t = v > split ? a : b;
                return Color.Lerp(t, t * .8f,
                       Smooth(.60f, .68f, Fbm(x, y, 8, seed))); // very soft meander: the straight cut wins
            }

            case P.Checker: // floor tile
            {
                // With nx = 4, each cell is 64 px and the grout is about 0.8 px on each side of
                // every edge.
                if (Grout(u, v, s.nx, s.ny, .025f)) return Color.Lerp(a, b, .5f) * .7f;
                // Cell parity alternates the two colours.
                bool dark = ((int)(u * s.nx) + (int)(v * s.ny)) % 2 == 1;
                return (dark ? b : a) * Mathf.Lerp(.92f, 1.06f, CellHash(u, v, s.nx, s.ny, seed));
            }

            case P.Stripes: // wallpaper columns
            {
                // f is the skirting height from the bottom; 0.07 is about 18 px.
                if (v < s.f) return b * .75f;                   // dark skirting band at the floor
                // nx counts a-and-b pairs. nx = 16 gives 32 columns of 8 px each.
                bool wide = (int)(u * s.nx * 2) % 2 == 0;
                return wide ? a : b;
            }

            case P.Planks: // parquet; s.p selects the orientation
            case P.PlanksH:
            {
                // each plank gets its own tone, with grain stretched along it
                float along = s.p == P.Planks ? u : v;
                // Planks splits along u into boards standing side by side. PlanksH splits along v
                // into stacked boards.
                int row = (int)(along * s.nx);
                // The first 4% of each board is the dark gap.
                bool gap = along * s.nx - row < .04f;
                if (gap) return b;
                float tone = Mathf.Lerp(.82f, 1.12f, Hash(row, 3, seed));
                // Grain is stretched 16× along the board. The coordinate along it spans one noise
                // period over the tile, so the grain wraps with the texture.
                float grain = Mathf.Lerp(.9f, 1.05f, Fbm(s.p == P.Planks ? x * 16 : x,
                                                        s.p == P.Planks ? y : y * 16, 4, seed + row));
                return a * tone * grain;
            }

            case P.Tiles:
            case P.TilesMissing:
            {
                // wide grout around each tile, with a few cells chipped to
                // bare concrete when tiles are missing
                if (Grout(u, v, s.nx, s.ny, .05f)) return b;
                float cell = CellHash(u, v, s.nx, s.ny, seed);
                // About 10% of cells become bare grey concrete, whatever colours the spec gives.
                if (s.p == P.TilesMissing && cell < .10f) return C(48, 47, 45);
                return a * Mathf.Lerp(.93f, 1.05f, cell);
            }

            case P.Bricks: // running bond
            {
                int row = (int)(v * s.ny);
                // Odd rows shift by half a brick. With nx = 2 that is 0.25 of the tile.
                float uOff = u + (row % 2 == 1 ? .5f / s.nx : 0f);
                // Wrap back into 0..1 so shifted bricks still tile at the texture edge.
                uOff -= Mathf.Floor(uOff);
                if (Grout(uOff, v, s.nx, s.ny, .035f)) return b;
                return a * Mathf.Lerp(.9f, 1.06f, CellHash(uOff, v, s.nx, s.ny, seed));
            }

            case P.Panels: // recessed panels
            {
                float cu = u * s.nx, cv = v * s.ny;
                float fu = cu - Mathf.Floor(cu), fv = cv - Mathf.Floor(cv);
                // Distance to the nearest cell edge, as a fraction of the cell.
                float edge = Mathf.Min(Mathf.Min(fu, 1 - fu), Mathf.Min(fv, 1 - fv));
                if (edge < .025f) return b;
                // A bevel ring just inside the border, lit ×1.15 or shaded ×0.8 by quadrant to
                // fake relief.
                if (edge < .05f) return a * (fu < .5f || fv > .5f ? 1.15f : .8f);
                // small inlays
                float du = Mathf.Min(fu, 1 - fu), dv = Mathf.Min(fv, 1 - fv);
                // Small squares inset 0.08 from both edges, one near each corner of a cell.
                if (Mathf.Abs(du - .08f) < .015f && Mathf.Abs(dv - .08f) < .015f)
                    return a * 1.25f;
                return a;
            }

            case P.Pyramid: // north/east/south/west panels per cell
            {
                float fu = u * s.nx, fv = v * s.ny;
                // Offsets from the cell centre, in -0.5..0.5. The larger axis picks which of the
                // four faces a pixel lies on.
                float cu = fu - Mathf.Floor(fu) - .5f;
                float cv = fv - Mathf.Floor(fv) - .5f;
                float face = Mathf.Abs(cu) > Mathf.Abs(cv)
                    ? (cu < 0 ? 1.12f : .86f)       // west lit, east shadow
                    : (cv > 0 ? 1.18f : .8f);       // north bright, south shadow
                // Where |cu| ≈ |cv| two faces meet, so darken slightly along the diagonals.
                if (Mathf.Abs(Mathf.Abs(cu) - Mathf.Abs(cv)) < .006f) face *= .92f; // diagonal seam
                // Only the outer 1% of each side becomes the border.
                if (Mathf.Max(Mathf.Abs(cu), Mathf.Abs(cv)) > .49f) return b; // panel border
                return a * face;
            }

            case P.Grate: // bars with open squares between
            {
                // A wide grout band forms the bars. With nx = 16, cells are 16 px and bars are
                // about 2.2 px.
                bool bar = Grout(u, v, s.nx, s.ny, .14f);
                return bar ? b : a;
            }

            case P.Hazard: // diagonal yellow/black stripes
            {
                // Moving one tile in u shifts the band index by 2 × nx, an even number, so the
                // stripes tile seamlessly.
                int band = (int)Mathf.Floor((u + v) * s.nx * 2f);
                return (band % 2 == 0) ? a : b;
            }

            default:
                return a;
        }
    }

    // ---- helpers ----

    // True inside the grout band (total width w) along each cell edge.
    static bool Grout(float u, float v, int nx, int ny, float w)
    {
        // Each cell carries half of w at both its edges, so two neighbours together make a band of
        // width w.
        float fu = u * nx - Mathf.Floor(u * nx);
        float fv = v * ny - Mathf.Floor(v * ny);
        float half = w * .5f;
        return fu < half || fu > 1f - half || fv < half || fv > 1f - half;
    }

    static float CellHash(float u, float v, int nx, int ny, int seed)
        => Hash((int)(u * nx), (int)(v * ny), seed + 99);

    static float Smooth(float a, float b, float t)
    {
        // Callers must pass a < b, or the division goes to infinity.
        t = Mathf.Clamp01((t - a) / (b - a));
        return t * t * (3f - 2f * t);
    }

    // Integer hash to 0..1.
    static float Hash(int x, int y, int seed)
    {
        // Products wrap silently in the default unchecked context. The wrapping is part of the
        // mix.
        int h = x * 374761393 + y * 668265263 + seed * int.MaxValue;
        h = (h ^ (int)((uint)h >> 13)) * 1274126177;
        h ^= (int)((uint)h >> 16);
        // 16777215 is 2^24 - 1, so both 0 and 1 are reachable.
        return (h & 0xFFFFFF) / 16777215f;
    }

    // Value noise that wraps every N pixels, with `period` cells across.
    static float Noise(float px, float py, int period, int seed)
    {
        // Handles negative indices and ix + 1 == period, so the lattice wraps and the noise tiles
        // every N pixels.
        int Wrap(int i) => (i % period + period) % period;

        // period lattice cells span the N pixels.
        float fx = px / N * period, fy = py / N * period;
        int ix = (int)Mathf.Floor(fx), iy = (int)Mathf.Floor(fy);
        float tx = fx - ix, ty = fy - iy;
        tx = tx * tx * (3f - 2f * tx);
        ty = ty * ty * (3f - 2f * ty);
        float c00 = Hash(Wrap(ix), Wrap(iy), seed);
        float c10 = Hash(Wrap(ix + 1), Wrap(iy), seed);
        float c01 = Hash(Wrap(ix), Wrap(iy + 1), seed);
        float c11 = Hash(Wrap(ix + 1), Wrap(iy + 1), seed);
        return Mathf.Lerp(Mathf.Lerp(c00, c10, tx), Mathf.Lerp(c01, c11, tx), ty);
    }

    // Four octaves of tiling noise, normalised to 0..1.
    static float Fbm(float x, float y, int period, int seed)
    {
        float sum = 0f, amp = .5f, norm = 0f;
        for (int o = 0; o < 4; o++)
        {
            // Periods 16, 32, 64, 128 at amplitudes 0.5, 0.25, 0.125, 0.0625 when called with
            // period 16.
            sum += Noise(x, y, period << o, seed + o * 31) * amp;
            norm += amp;
            amp *= .5f;
        }
        // The weights sum to 0.9375, so dividing brings the result back to 0..1.
        return sum / norm;
    }

    // The grime albedo's brightness at N×N, scaled to a mean of 1; null for
    // a missing or near-black texture.
    static float[] Luminance(Texture tex)
    {
        if (tex == null) return null;
        // Blit rescales any source size to N×N, so grit can be indexed like the look-alike's
        // pixels.
        RenderTexture rt = RenderTexture.GetTemporary(N, N, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        Graphics.Blit(tex, rt);
        // ReadPixels reads the active target. The previous one is restored afterwards.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        var read = new Texture2D(N, N, TextureFormat.RGBA32, false, true);
        read.ReadPixels(new Rect(0f, 0f, N, N), 0, 0);
        read.Apply();
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        Color32[] px = read.GetPixels32();
        UnityEngine.Object.Destroy(read);

        var lum = new float[N * N];
        float mean = 0f;
        for (int i = 0; i < px.Length; i++)
        {
            // Rec. 601 weights on bytes, so values run from 0 to 255.
            lum[i] = .3f * px[i].r + .59f * px[i].g + .11f * px[i].b;
            mean += lum[i];
        }
        mean /= lum.Length;
        // A mean below 1 is a near-black map, which would blow up the division.
        if (mean < 1f) return null;
        // After this the mean is 1, so dirt brightens and darkens about evenly.
        for (int i = 0; i < lum.Length; i++) lum[i] /= mean;
        return lum;
    }
}
