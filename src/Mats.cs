using System.Collections.Generic;
using UnityEngine;

namespace LethalFazbear
{
    /// <summary>
    /// Cached HDRP/Lit materials for the built-in rooms and models: the same key always gives the
    /// same material, so MeshKit's per-material settings and batches apply to every request.
    /// </summary>
    internal static class Mats
    {
        private static Shader lit;
        private static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();

        public static Material Color(string key, Color color, float smoothness, float metallic = 0f)
        {
            if (cache.TryGetValue(key, out var m) && m != null) return m;
            return cache[key] = Lit(key, color, null, smoothness, metallic);
        }

        // The callers' values read as HDRP smoothness (grass 0.05, tiles 0.7), so that is what the
        // last two numbers set, as in Color.
        public static Material Tex(string key, Texture2D tex, Color? tint = null, float smoothness = 0.3f, float metallic = 0f)
        {
            if (cache.TryGetValue(key, out var m) && m != null) return m;
            return cache[key] = Lit(key, tint ?? UnityEngine.Color.white, tex, smoothness, metallic);
        }

        // Emissive: the colour times the intensity, through the texture when one is given.
        public static Material Glow(string key, Color color, float intensity, Texture2D tex = null)
        {
            if (cache.TryGetValue(key, out var m) && m != null) return m;
            m = Lit(key, color, tex, 0.5f, 0f);
            if (tex != null) { m.SetTexture("_EmissiveColorMap", tex); m.EnableKeyword("_EMISSIVE_COLOR_MAP"); }
            m.SetFloat("_UseEmissiveIntensity", 0);
            m.SetColor("_EmissiveColor", color * intensity);
            return cache[key] = SourceMaterials.Validate(m);
        }

        private static Material Lit(string key, Color color, Texture2D tex, float smoothness, float metallic)
        {
            if (lit == null) lit = Shader.Find("HDRP/Lit");
            var m = new Material(lit) { name = key };
            m.SetColor("_BaseColor", color);
            if (tex != null) { m.SetTexture("_BaseColorMap", tex); m.mainTexture = tex; }
            m.SetFloat("_Smoothness", smoothness);
            m.SetFloat("_Metallic", metallic);
            m.SetColor("_EmissiveColor", UnityEngine.Color.black);
            return SourceMaterials.Validate(m);
        }
    }
}
