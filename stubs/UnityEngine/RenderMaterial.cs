// Stand-in for UnityEngine.Material and UnityEngine.Shader: a material holds its shader, its named
// properties (colours, floats, ints, vectors, textures with scale/offset), keywords, tags and pass
// switches in dictionaries; Shader.Find hands out one named shader per name.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        static readonly HashSet<string> globalKeywords = new HashSet<string>();
        static readonly Dictionary<string, object> globals = new Dictionary<string, object>();

        // The engine finds every shader name it was built with; here any name gives a shader of
        // that name (cached, so the same name gives the same shader).
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (found)
            {
                if (found.TryGetValue(name, out var s) && s != null) return s;
                s = new Shader { name = name };
                found[name] = s;
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (ids.TryGetValue(name, out int id)) return id;
                id = idNames.Count + 1; ids[name] = id; idNames.Add(name);
                return id;
            }
        }
        internal static string IdName(int id) { lock (ids) return id >= 1 && id <= idNames.Count ? idNames[id - 1] : "#" + id; }

        // The properties a shader marks as its main colour and texture: HDRP shaders use the base
        // colour map, the others _Color / _MainTex.
        internal string MainColorName => name != null && name.StartsWith("HDRP/") ? "_BaseColor" : "_Color";
        internal string MainTextureName => name != null && name.StartsWith("HDRP/") ? "_BaseColorMap" : "_MainTex";

        /// <summary>
        /// This stub always reports true, while Unity's isSupported says whether the shader can run
        /// on the current graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public int maximumLOD { get; set; } = -1;
        /// <summary>
        /// The queue is fixed at 2000 here and changes only through the internal setter, while
        /// Unity takes a shader's render queue from the queue tag its code declares.
        /// </summary>
        public int renderQueue { get; internal set; } = 2000;

        public static void EnableKeyword(string keyword) => globalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => globalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => globalKeywords.Contains(keyword);
        public static void SetGlobalFloat(string name, float value) => globals[name] = value;
        public static void SetGlobalColor(string name, Color value) => globals[name] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[name] = value;
        public static void SetGlobalTexture(string name, Texture value) => globals[name] = value;
        public static float GetGlobalFloat(string name) => globals.TryGetValue(name, out var v) && v is float f ? f : 0f;
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colorProps = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floatProps = new Dictionary<string, float>();
        readonly Dictionary<string, int> intProps = new Dictionary<string, int>();
        readonly Dictionary<string, Vector4> vectorProps = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Texture> texProps = new Dictionary<string, Texture>();
        readonly Dictionary<string, Vector2> texScale = new Dictionary<string, Vector2>();
        readonly Dictionary<string, Vector2> texOffset = new Dictionary<string, Vector2>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        HashSet<string> keywords = new HashSet<string>();
        HashSet<string> disabledPasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int queue = -1;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            CopyPropertiesFromMaterial(source);
            shader = source.shader;
            name = source.name;
        }

        public Shader shader { get; set; }

        // Instantiate copies dictionaries and lists; the sets are copied here.
        internal override void InitClone()
        {
            base.InitClone();
            keywords = new HashSet<string>(keywords);
            disabledPasses = new HashSet<string>(disabledPasses, StringComparer.OrdinalIgnoreCase);
        }

        public void CopyPropertiesFromMaterial(Material m)
        {
            foreach (var kv in m.colorProps) colorProps[kv.Key] = kv.Value;
            foreach (var kv in m.floatProps) floatProps[kv.Key] = kv.Value;
            foreach (var kv in m.intProps) intProps[kv.Key] = kv.Value;
            foreach (var kv in m.vectorProps) vectorProps[kv.Key] = kv.Value;
            foreach (var kv in m.texProps) texProps[kv.Key] = kv.Value;
            foreach (var kv in m.texScale) texScale[kv.Key] = kv.Value;
            foreach (var kv in m.texOffset) texOffset[kv.Key] = kv.Value;
            foreach (var kv in m.tags) tags[kv.Key] = kv.Value;
            keywords.Clear(); foreach (var k in m.keywords) keywords.Add(k);
            disabledPasses.Clear(); foreach (var k in m.disabledPasses) disabledPasses.Add(k);
            queue = m.queue;
            enableInstancing = m.enableInstancing;
            doubleSidedGI = m.doubleSidedGI;
            globalIlluminationFlags = m.globalIlluminationFlags;
        }

        // main properties: the shader's main colour / texture (HDRP/Lit: _BaseColor, _BaseColorMap)
        string MainColor => shader != null ? shader.MainColorName : "_Color";
        string MainTex => shader != null ? shader.MainTextureName : "_MainTex";
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(MainTex); set => SetTextureScale(MainTex, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(MainTex); set => SetTextureOffset(MainTex, value); }

        public int renderQueue { get => queue >= 0 ? queue : (shader != null ? shader.renderQueue : 2000); set => queue = value; }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        /// <summary>
        /// This stub always gives 1, while Unity gives the number of passes in the shader's active
        /// subshader.
        /// </summary>
        public int passCount => 1;

        /// <summary>
        /// This stub answers only for properties already set on this material, while Unity checks
        /// the properties the material's shader declares, even ones never set.
        /// </summary>
        public bool HasProperty(string name) =>
            colorProps.ContainsKey(name) || floatProps.ContainsKey(name) || intProps.ContainsKey(name) ||
            vectorProps.ContainsKey(name) || texProps.ContainsKey(name) || texScale.ContainsKey(name) || texOffset.ContainsKey(name);
        public bool HasProperty(int id) => HasProperty(Shader.IdName(id));
        public bool HasColor(string name) => colorProps.ContainsKey(name) || vectorProps.ContainsKey(name);
        public bool HasFloat(string name) => floatProps.ContainsKey(name) || intProps.ContainsKey(name);
        public bool HasTexture(string name) => texProps.ContainsKey(name);

        public void SetColor(string name, Color value) { colorProps[name] = value; vectorProps.Remove(name); }
        public void SetColor(int id, Color value) => SetColor(Shader.IdName(id), value);
        public Color GetColor(string name)
        {
            if (colorProps.TryGetValue(name, out var c)) return c;
            if (vectorProps.TryGetValue(name, out var v)) return new Color(v.x, v.y, v.z, v.w);
            return new Color(0f, 0f, 0f, 0f);
        }
        public Color GetColor(int id) => GetColor(Shader.IdName(id));

        public void SetVector(string name, Vector4 value) { vectorProps[name] = value; colorProps.Remove(name); }
        public void SetVector(int id, Vector4 value) => SetVector(Shader.IdName(id), value);
        public Vector4 GetVector(string name)
        {
            if (vectorProps.TryGetValue(name, out var v)) return v;
            if (colorProps.TryGetValue(name, out var c)) return new Vector4(c.r, c.g, c.b, c.a);
            return new Vector4(0f, 0f, 0f, 0f);
        }
        public Vector4 GetVector(int id) => GetVector(Shader.IdName(id));

        // Floats and ints share one slot per name, as in the engine.
        public void SetFloat(string name, float value) { floatProps[name] = value; intProps.Remove(name); }
        public void SetFloat(int id, float value) => SetFloat(Shader.IdName(id), value);
        public float GetFloat(string name) => floatProps.TryGetValue(name, out var f) ? f : intProps.TryGetValue(name, out var i) ? i : 0f;
        public float GetFloat(int id) => GetFloat(Shader.IdName(id));
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int id, int value) => SetFloat(Shader.IdName(id), value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int id) => GetInt(Shader.IdName(id));
        public void SetInteger(string name, int value) { intProps[name] = value; floatProps.Remove(name); }
        public int GetInteger(string name) => intProps.TryGetValue(name, out var i) ? i : (int)GetFloat(name);

        public void SetTexture(string name, Texture value) => texProps[name] = value;
        public void SetTexture(int id, Texture value) => SetTexture(Shader.IdName(id), value);
        public Texture GetTexture(string name) => texProps.TryGetValue(name, out var t) && t != null ? t : null;
        public Texture GetTexture(int id) => GetTexture(Shader.IdName(id));
        public void SetTextureScale(string name, Vector2 value) => texScale[name] = value;
        public Vector2 GetTextureScale(string name) => texScale.TryGetValue(name, out var v) ? v : new Vector2(1f, 1f);
        public void SetTextureOffset(string name, Vector2 value) => texOffset[name] = value;
        public Vector2 GetTextureOffset(string name) => texOffset.TryGetValue(name, out var v) ? v : new Vector2(0f, 0f);
        /// <summary>
        /// This stub lists only textures set on this material, while Unity lists the texture
        /// properties the shader declares.
        /// </summary>
        public string[] GetTexturePropertyNames() { var r = new string[texProps.Count]; texProps.Keys.CopyTo(r, 0); return r; }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public string[] shaderKeywords
        {
            get { var r = new string[keywords.Count]; keywords.CopyTo(r); return r; }
            set { keywords.Clear(); if (value != null) foreach (var k in value) keywords.Add(k); }
        }

        public void SetOverrideTag(string tag, string val) { if (string.IsNullOrEmpty(val)) tags.Remove(tag); else tags[tag] = val; }
        /// <summary>
        /// searchFallbacks is ignored, and only tags set through SetOverrideTag are found here,
        /// while Unity also reads the tags written in the shader itself.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => tags.TryGetValue(tag, out var v) ? v : defaultValue;
        public void SetShaderPassEnabled(string passName, bool enabled) { if (enabled) disabledPasses.Remove(passName); else disabledPasses.Add(passName); }
        public bool GetShaderPassEnabled(string passName) => !disabledPasses.Contains(passName);
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }
}
