/*
 * Turns parsed material descriptions into HDRP Lit materials, and otherwise borrows a textured
 * material already loaded in the game. ForModel looks for a description under each candidate
 * directory and passes the first hit, or null, to Build. Build maps the description's keys onto
 * HDRP properties and keywords. LethalFallback picks a loaded material by keywords in a texture
 * name and hands out one shared double-sided copy of it. Both paths end in Validate, which asks
 * HDRP to resync keywords and passes after the properties are set by hand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace LethalFazbear
{
    internal static partial class SourceMaterials
    {
        /// <summary>
        /// Reflection handle for HDMaterial.ValidateMaterial, looked up on first use; it stays null
        /// while the HDRP type can't be found, so the lookup is retried on later calls.
        /// </summary>
        private static MethodInfo validate;
        /// <summary>
        /// HDRP/Lit shader, found once and shared by every material Build creates.
        /// </summary>
        private static Shader lit;
        /// <summary>
        /// Index by name of loaded HDRP/Lit materials that have a base color map, filled on the
        /// first LethalFallback call and never refreshed.
        /// </summary>
        private static Dictionary<string, Material> lcMats;

        /// <summary>
        /// Directories in cds are tried in order and the first one holding the description wins;
        /// with none, Build makes a plain gray material. The base smoothness passed on is 0.38.
        /// </summary>
        public static Material ForModel(string name, List<string> cds)
        {
            SourceTextures.Vmt vmt = null;
            foreach (string dir in cds)
            {
                vmt = SourceTextures.LoadVmt(dir + name, 0);
                if (vmt != null)
                    break;
            }
            return Build("Src " + name, vmt, name, 0.38f);
        }

        public static Material LethalFallback(string tex)
        {
            // Ordinal, case-sensitive substring test against tex, so a keyword only matches when
            // tex uses the same case.
            bool Has(string[] keywords)
            {
                foreach (string keyword in keywords)
                {
                    if (tex.Contains(keyword))
                        return true;
                }
                return false;
            }

            if (lcMats == null)
            {
                lcMats = new Dictionary<string, Material>();
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    // Skips materials whose names start with "Map ", so copies made below never
                    // end up in the index.
                    if (m == null || m.name.StartsWith("Map ") || m.shader == null || m.shader.name != "HDRP/Lit")
                        continue;
                    if (!m.HasProperty("_BaseColorMap") || m.GetTexture("_BaseColorMap") == null)
                        continue;
                    // Where names repeat, the first material found keeps the slot.
                    if (!lcMats.ContainsKey(m.name))
                        lcMats[m.name] = m;
                }
            }

            string[] candidates;
            // Categories are checked in order and the first match wins. For example, "wood_floor"
            // lands in wood, not floor, and "metalfloor" reaches the treadplate group before the
            // broader metal one.
            if (Has(new[] { "checker" }))
                candidates = new[] { "CheckerFloor1", "BathroomFloor" };
            else if (Has(new[] { "carpet", "rug" }))
                candidates = new[] { "FabricCarpet 1" };
            else if (Has(new[] { "wood", "plank" }))
                candidates = new[] { "MansionWoodWall", "FurnitureWood", "DoorWood" };
            else if (Has(new[] { "grate", "vent", "mesh", "fence" }))
                candidates = new[] { "FloorGrating", "CatwalkGrate" };
            else if (Has(new[] { "treadplate", "metalfloor", "floor_metal" }))
                candidates = new[] { "InsideMainFactoryFloor", "ElevatorShaftSteel" };
            else if (Has(new[] { "metal", "steel", "pipe", "rust", "iron" }))
                candidates = new[] { "DirtySmoothSteel", "ElevatorShaftSteelB", "DoorMetal" };
            else if (Has(new[] { "tile" }))
                candidates = new[] { "KitchenTile", "BathroomWall", "CheckerFloor1" };
            else if (Has(new[] { "brick" }))
                candidates = new[] { "InsideMainFactoryWallC", "BrickWall" };
            else if (Has(new[] { "ceiling", "ceil" }))
                candidates = new[] { "ConcreteCeiling1", "InsideFactoryWallCeiling" };
            else if (Has(new[] { "floor", "ground", "asphalt", "dirt" }))
                candidates = new[] { "CementFloor1", "InsideMainFactoryFloor" };
            else if (Has(new[] { "concrete", "cement", "stone", "rock" }))
                candidates = new[] { "InsideMainFactoryWall", "Concrete2", "CementWall" };
            else
                candidates = new[] { "CementWall", "InsideMainFactoryWallB", "MainFactoryHangarWall" };

            Material source = null;
            // Takes the first candidate present in the index, and returns null when none of them
            // are loaded.
            foreach (string candidate in candidates)
            {
                if (lcMats.TryGetValue(candidate, out source))
                    break;
            }
            if (source == null)
                return null;

            Material copy;
            // Copies are cached by source name, so every texture that resolves to the same source
            // shares one material.
            if (lcCopies.TryGetValue(source.name, out copy))
                return copy;

            copy = new Material(source) { name = "Map LC " + source.name };
            // Tiles the texture twice in each direction and turns off culling so both faces
            // render.
            copy.mainTextureScale = new Vector2(2f, 2f);
            copy.SetFloat("_DoubleSidedEnable", 1f);
            copy.SetFloat("_DoubleSidedNormalMode", 0f);
            copy.SetFloat("_CullMode", 0f);
            copy.EnableKeyword("_DOUBLESIDED_ON");
            Validate(copy);
            lcCopies[source.name] = copy;
            return copy;
        }

        private static Material Build(string name, SourceTextures.Vmt vmt, string fallbackName, float smooth)
        {
            if (lit == null)
                lit = Shader.Find("HDRP/Lit");

            Material mat = new Material(lit) { name = name };
            if (vmt == null)
            {
                mat.SetColor("_BaseColor", new Color(0.45f, 0.45f, 0.45f));
                return Validate(mat);
            }

            // $iris stands in when there is no $basetexture. The name is recorded in BaseTexture
            // even when the texture fails to load.
            string baseName = vmt.Get("$basetexture") ?? vmt.Get("$iris");
            Texture2D baseTex = SourceTextures.LoadVtf(baseName, false, Plugin.ModelTextureSize.Value);
            if (baseName != null)
                BaseTexture[mat] = baseName;
            if (baseTex != null)
            {
                mat.SetTexture("_BaseColorMap", baseTex);
                mat.mainTexture = baseTex;
            }

            // $color is tried first, then $color2, then white.
            Color color = ParseColor(vmt.Get("$color")) ?? ParseColor(vmt.Get("$color2")) ?? Color.white;
            mat.SetColor("_BaseColor", color);

            string bumpName = vmt.Get("$bumpmap") ?? vmt.Get("$normalmap");
            // Normal maps are used only when enabled in config, and are skipped for names
            // containing "flat".
            if (!string.IsNullOrEmpty(bumpName) && Plugin.ModelNormalMaps.Value && !bumpName.ToLowerInvariant().Contains("flat"))
            {
                Texture2D normal = SourceTextures.LoadVtf(bumpName, true, 2048);
                if (normal != null)
                {
                    mat.SetTexture("_NormalMap", normal);
                    mat.SetFloat("_NormalScale", 0.8f);
                    mat.EnableKeyword("_NORMALMAP");
                    mat.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
                }
            }

            bool shiny = vmt.Get("$envmap") != null || vmt.Get("$phong") == "1";
            // A material with $envmap or $phong 1 gets at least 0.55 smoothness; with ForModel's
            // 0.38 that gives 0.55.
            mat.SetFloat("_Smoothness", shiny ? Mathf.Max(smooth, 0.55f) : smooth);
            mat.SetFloat("_Metallic", 0f);

            string lowerName = fallbackName.ToLowerInvariant();
            // Emission reuses the base texture, so it needs one that loaded. unlitgeneric glows at
            // 5 and the other triggers at 10.
            if ((vmt.Get("$selfillum") == "1" || vmt.shader == "unlitgeneric" || lowerName.Contains("glow")) && baseTex != null)
            {
                mat.SetTexture("_EmissiveColorMap", baseTex);
                mat.EnableKeyword("_EMISSIVE_COLOR_MAP");
                mat.SetFloat("_UseEmissiveIntensity", 0f);
                mat.SetColor("_EmissiveColor", Color.white * (vmt.shader == "unlitgeneric" ? 5f : 10f));
            }

            bool transparent = vmt.Get("$translucent") == "1" || vmt.Get("$additive") == "1";
            bool alphaTest = vmt.Get("$alphatest") == "1";
            // Translucent or additive wins over alpha test, so a material with both is blended and
            // not cut out.
            if (transparent)
            {
                mat.SetFloat("_SurfaceType", 1f);
                // Additive gives blend mode 1, translucent gives 0, and the material draws in the
                // transparent queue (3000) without depth writes.
                mat.SetFloat("_BlendMode", vmt.Get("$additive") == "1" ? 1f : 0f);
                mat.SetFloat("_EnableBlendModePreserveSpecularLighting", 1f);
                mat.SetFloat("_ZWrite", 0f);
                mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                mat.renderQueue = 3000;
            }
            else if (alphaTest)
            {
                mat.SetFloat("_AlphaCutoffEnable", 1f);
                mat.SetFloat("_AlphaCutoff", 0.5f);
                mat.EnableKeyword("_ALPHATEST_ON");
            }

            if (vmt.Get("$nocull") == "1")
                mat.SetFloat("_DoubleSidedEnable", 1f);

            return Validate(mat);
        }

        /// <summary>
        /// Accepts bracketed or braced triples split by spaces, and returns null on empty input,
        /// fewer than three parts or an unparsable red.
        /// </summary>
        private static Color? ParseColor(string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;
            s = s.Trim('[', ']', '{', '}', ' ');
            string[] parts = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
                return null;

            var culture = CultureInfo.InvariantCulture;
            var style = NumberStyles.Float;
            float r;
            if (!float.TryParse(parts[0], style, culture, out r))
                return null;
            float g;
            // Green or blue that fails to parse becomes 0.
            float.TryParse(parts[1], style, culture, out g);
            float b;
            float.TryParse(parts[2], style, culture, out b);
            // Any component above 1.5 means the triple is read as 0–255. For example, "[255 128
            // 0]" becomes (1, 0.502, 0), while "{1 0.5 0}" stays as it is.
            if (r > 1.5f || g > 1.5f || b > 1.5f)
            {
                r /= 255f;
                g /= 255f;
                b /= 255f;
            }
            return new Color(r, g, b);
        }

        /// <summary>
        /// Returns the same material so callers can chain it, and it still returns when validation
        /// isn't available.
        /// </summary>
        public static Material Validate(Material m)
        {
            if (validate == null)
                validate = Type.GetType("UnityEngine.Rendering.HighDefinition.HDMaterial, Unity.RenderPipelines.HighDefinition.Runtime")?.GetMethod("ValidateMaterial", new[] { typeof(Material) });
            try
            {
                // Exceptions thrown by the validator are swallowed, so the material comes back as
                // it was set.
                validate?.Invoke(null, new object[] { m });
            }
            catch
            {
            }
            return m;
        }

        private static readonly Dictionary<string, Material> world = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Double-sided copies from LethalFallback, keyed by the name of their source material.
        /// </summary>
        private static readonly Dictionary<string, Material> lcCopies = new Dictionary<string, Material>();
        /// <summary>
        /// Base texture name for each material Build created with a $basetexture or $iris entry.
        /// </summary>
        public static readonly Dictionary<Material, string> BaseTexture = new Dictionary<Material, string>();
    }
}
