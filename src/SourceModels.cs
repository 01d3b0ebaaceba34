using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace LethalFazbear
{
    /// <summary>
    /// Source engine studio models (.mdl with .vvd and .vtx, versions 44-49), read through
    /// SourceFS: the bone table, one mesh per body part submodel, the materials of each skin
    /// family and, for animation models, the clips. Per character it keeps the skin model and
    /// the model whose animations move it, as the Models/* and Animations/* settings choose.
    /// </summary>
    internal static class SourceModels
    {
        private const float INCH = 0.0254f;
        private const string Bundle = "LethalFazbear.content.zip";

        /// <summary>One .mdl bone: local bind pose in Unity axes and metres.</summary>
        public struct Bone { public string name; public int parent; public Vector3 pos; public Quaternion rot; }

        /// <summary>One submodel of a body part; one submesh per .mdl mesh.</summary>
        public sealed class Part
        {
            public Mesh mesh;
            public string bodypart;
            internal string name;       // "bodypart submodel", lower case (eye variants are matched on it)
            internal int[] mats;        // skin reference of each submesh
            internal bool shown, eyes;  // default body group member / switchable eye variant
        }

        public sealed class Model
        {
            public Bone[] bones;
            public Dictionary<string, SourceClip> clips = new Dictionary<string, SourceClip>(StringComparer.OrdinalIgnoreCase);
            public readonly List<Part> parts = new List<Part>();
            internal string path;
            internal string[] textures;
            internal readonly List<string> cds = new List<string>();
            internal short[,] skins;    // [family, reference] -> texture
            internal Matrix4x4[] bindposes;
            internal float facing, bottom, height;
            internal bool clipsRead;
            private readonly Dictionary<int, Material> mats = new Dictionary<int, Material>();

            public Material[] PartMaterials(Part part, int skin) => Materials(part, skin, false);

            /// <summary>
            /// Materials are built once per texture and kept; gold ones are separate copies with a
            /// recoloured base texture.
            /// </summary>
            internal Material[] Materials(Part part, int skin, bool gold)
            {
                var res = new Material[part.mats.Length];
                int fams = skins.GetLength(0);
                if (skin < 0 || skin >= fams) skin = 0;
                for (int i = 0; i < res.Length; i++)
                {
                    int r = part.mats[i];
                    int tex = fams > 0 && r >= 0 && r < skins.GetLength(1) ? skins[skin, r] : r;
                    int key = gold ? tex + (1 << 24) : tex;
                    if (!mats.TryGetValue(key, out var m))
                    {
                        m = SourceMaterials.ForModel(tex >= 0 && tex < textures.Length ? textures[tex] : "", cds);
                        if (gold && SourceMaterials.BaseTexture.TryGetValue(m, out var bt)
                            && SourceTextures.LoadVtfGolden(bt, Plugin.ModelTextureSize.Value) is Texture2D g)
                        { m.SetTexture("_BaseColorMap", g); m.mainTexture = g; }
                        mats[key] = m;
                    }
                    res[i] = m;
                }
                return res;
            }
        }

        private static readonly Dictionary<string, Model> cache = new Dictionary<string, Model>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<CharacterId, Model> skinOf = new Dictionary<CharacterId, Model>(), animOf = new Dictionary<CharacterId, Model>();
        private static readonly HashSet<CharacterId> direct = new HashSet<CharacterId>();
        // Yellow Bear wearing another character's model: its gold skin family, or a gold recolour.
        private static int goldSkin = -1;
        private static bool goldTint, fsReady, loaded;

        // ------------------------------------------------------------------ conversions

        // Source (x forward, y left, z up) to Unity (x right, y up, z forward); same as SourceMap.Conv without the inch.
        public static Vector3 Conv(float x, float y, float z) => new Vector3(-y, z, x);

        // The same change of axes for a rotation; the axis flip is a reflection, so the vector part changes sign.
        public static Quaternion ConvQ(float x, float y, float z, float w) => new Quaternion(y, -z, -x, w);

        /// <summary>Yaw (degrees) that turns the model's bind pose to face +Z, measured once at load.</summary>
        public static float FacingFix(Model m) => m == null ? 0f : m.facing;

        // ------------------------------------------------------------------ content folders

        /// <summary>Mounts the search folders, workshop addons, game VPKs and the shipped bundle, once.</summary>
        public static void InitFS()
        {
            if (fsReady) return;
            fsReady = true;
            var folders = new List<string>(); var gmas = new List<string>(); var vpks = new List<string>();
            foreach (var f in (Plugin.ModelSearchPaths?.Value ?? "").Split(';')) AddDir(folders, f.Trim());
            if (Paths.ConfigPath != null) AddDir(folders, Path.Combine(Paths.ConfigPath, "LethalFazbearModels"));
            bool scan = Plugin.ScanInstalledGames?.Value ?? false;
            foreach (var lib in SteamLibraries())
            {
                string common = Path.Combine(lib, "steamapps", "common");
                string sfm = Path.Combine(common, "SourceFilmmaker", "game"), gm = Path.Combine(common, "GarrysMod", "garrysmod");
                AddDir(folders, Path.Combine(sfm, "usermod"));
                AddDir(folders, Path.Combine(sfm, "workshop"));
                AddDir(folders, gm);
                // addons/ holds .gma files and, from older releases, unpacked addon folders.
                AddDir(gmas, Path.Combine(gm, "addons"));
                foreach (var d in Dirs(Path.Combine(gm, "addons"))) AddDir(folders, d);
                foreach (var d in Dirs(Path.Combine(lib, "steamapps", "workshop", "content", "4000"))) AddDir(gmas, d);
                if (!scan) continue;
                // Source 1 game folders (the ones with a gameinfo.txt) and Garry's Mod's bundled HL2 content.
                foreach (var game in Dirs(common))
                    foreach (var sub in Dirs(game))
                        if (File.Exists(Path.Combine(sub, "gameinfo.txt")) || Path.GetFileName(sub).Equals("sourceengine", StringComparison.OrdinalIgnoreCase))
                            try { vpks.AddRange(Directory.GetFiles(sub, "*_dir.vpk")); } catch { }
            }
            Plugin.Log.LogDebug("Source folders: " + string.Join("; ", folders) + " | addons: " + string.Join("; ", gmas));
            SourceFS.Init(folders, gmas, vpks);
            try
            {
                string loc = typeof(Plugin).Assembly.Location;
                if (!string.IsNullOrEmpty(loc))
                {
                    int n = SourceFS.MountBundle(Path.Combine(Path.GetDirectoryName(loc), Bundle));
                    if (n > 0) Plugin.Log.LogInfo($"{Bundle}: {n} files");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning(Bundle + ": " + e.Message); }
        }

        private static void AddDir(List<string> list, string dir)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                dir = Path.GetFullPath(dir);
                if (!list.Exists(d => d.Equals(dir, StringComparison.OrdinalIgnoreCase))) list.Add(dir);
            }
            catch { }
        }

        private static string[] Dirs(string dir)
        {
            try { return Directory.Exists(dir) ? Directory.GetDirectories(dir) : new string[0]; }
            catch { return new string[0]; }
        }

        // Under Proton the game sees the Linux file system as drive Z:.
        private static string Native(string p) =>
            Path.DirectorySeparatorChar == '\\' && p.StartsWith("/") ? "Z:" + p.Replace('/', '\\') : p;

        /// <summary>
        /// Steam library roots (folders holding steamapps/): the game's own library, the usual
        /// install places on Windows, Linux (also under Proton) and macOS, and every library those
        /// list in libraryfolders.vdf.
        /// </summary>
        private static List<string> SteamLibraries()
        {
            var roots = new List<string>();
            void Root(string p)
            {
                if (!string.IsNullOrEmpty(p) && Directory.Exists(Path.Combine(Native(p), "steamapps"))) AddDir(roots, Native(p));
            }
            try
            {
                for (var d = string.IsNullOrEmpty(Paths.GameRootPath) ? null : new DirectoryInfo(Paths.GameRootPath); d != null; d = d.Parent)
                    if (d.Name.Equals("steamapps", StringComparison.OrdinalIgnoreCase)) { Root(d.Parent?.FullName); break; }
                if (Path.DirectorySeparatorChar == '\\')
                {
                    Root(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
                    Root(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam"));
                    foreach (var drive in DriveInfo.GetDrives())
                        if (drive.DriveType == DriveType.Fixed)
                            foreach (var s in new[] { "SteamLibrary", "Steam", @"Program Files (x86)\Steam", @"Games\Steam" })
                                Root(Path.Combine(drive.Name, s));
                }
                // ~/.steam/steam usually links to ~/.local/share/Steam: the first one found is enough.
                string home = Environment.GetEnvironmentVariable("HOME");
                if (!string.IsNullOrEmpty(home))
                    foreach (var s in new[] { ".local/share/Steam", ".steam/steam", ".var/app/com.valvesoftware.Steam/.local/share/Steam", "Library/Application Support/Steam" })
                        if (Directory.Exists(Path.Combine(Native(home + "/" + s), "steamapps"))) { Root(home + "/" + s); break; }
                Root(Environment.GetEnvironmentVariable("STEAM_COMPAT_CLIENT_INSTALL_PATH"));
                foreach (var r in roots.ToArray())
                    foreach (var vdf in new[] { Path.Combine(r, "steamapps", "libraryfolders.vdf"), Path.Combine(r, "config", "libraryfolders.vdf") })
                        if (File.Exists(vdf))
                            foreach (Match mt in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                                Root(mt.Groups[1].Value.Replace(@"\\", @"\"));
            }
            catch (Exception e) { Plugin.Log.LogDebug("Steam libraries: " + e.Message); }
            return roots;
        }

        // ------------------------------------------------------------------ characters

        private static string Setting(CharacterId id, bool anim) => (id switch
        {
            CharacterId.Freddy => anim ? Plugin.AnimFreddy : Plugin.ModelFreddy,
            CharacterId.Bonnie => anim ? Plugin.AnimBonnie : Plugin.ModelBonnie,
            CharacterId.Chica => anim ? Plugin.AnimChica : Plugin.ModelChica,
            CharacterId.Foxy => anim ? Plugin.AnimFoxy : Plugin.ModelFoxy,
            CharacterId.YellowBear => anim ? Plugin.AnimYellowBear : Plugin.ModelYellowBear,
            _ => anim ? Plugin.AnimExtra : Plugin.ModelSpringtrap,
        }).Value?.Trim();

        /// <summary>
        /// Loads every character's skin and animation model once. An empty Models/ path keeps the
        /// built-in figure. PillModels: the pill model is the skin and its clips drive it directly
        /// (Springtrap has no pill model: his own skin is retargeted). Retarget: the Models/ skin
        /// follows the pill clips. Procedural: the Models/ skin with the rig's own motion. A
        /// missing file falls back along that order.
        /// </summary>
        public static void LoadAll()
        {
            InitFS();
            if (loaded) return;
            loaded = true;
            if (!Plugin.UseSourceModels.Value) return;
            string style = Plugin.AnimStyle.Value?.Trim() ?? "";
            bool procedural = style.Equals("Procedural", StringComparison.OrdinalIgnoreCase);
            bool pills = !procedural && !style.Equals("Retarget", StringComparison.OrdinalIgnoreCase);
            foreach (var d in CharacterDef.All)
            {
                try
                {
                    string skinPath = Setting(d.id, false), animPath = Setting(d.id, true);
                    if (string.IsNullOrEmpty(skinPath)) continue;
                    var anim = procedural || string.IsNullOrEmpty(animPath) ? null : Load(animPath, true);
                    bool own = d.id != CharacterId.Springtrap && anim != null && anim.parts.Exists(p => p.mesh != null);
                    bool pill = pills && own;
                    var skin = pill ? anim : Load(skinPath, false);
                    if (skin != null && !skin.parts.Exists(p => p.mesh != null)) skin = null;
                    if (skin == null && own) { skin = anim; pill = true; }
                    if (skin == null) { Plugin.Log.LogInfo($"{d.name}: {skinPath} not found, built-in model"); continue; }
                    skinOf[d.id] = skin;
                    if (pill) direct.Add(d.id);
                    Plugin.Log.LogInfo($"{d.name}: {skin.path}, " + (anim == null ? "rig motion" : $"{anim.clips.Count} clips from {anim.path}" + (pill ? "" : " (retargeted)")));
                    if (anim != null)
                    {
                        animOf[d.id] = anim;
                        JumpscareClips.Add(d.id, anim);
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning($"{d.name}: model not loaded ({e.Message})"); }
            }
            // Yellow Bear on the same model as someone else wears its gold skin family, or is recoloured gold.
            if (skinOf.TryGetValue(CharacterId.YellowBear, out var yb))
                foreach (var kv in skinOf)
                    if (kv.Key != CharacterId.YellowBear && kv.Value == yb)
                    {
                        for (int f = 0; f < yb.skins.GetLength(0) && goldSkin < 0; f++)
                            for (int r = 0; r < yb.skins.GetLength(1); r++)
                            {
                                int t = yb.skins[f, r];
                                if (t >= 0 && t < yb.textures.Length && yb.textures[t].IndexOf("gold", StringComparison.OrdinalIgnoreCase) >= 0) { goldSkin = f; break; }
                            }
                        goldTint = goldSkin < 0;
                        break;
                    }
        }

        public static bool TryGet(CharacterId id, out Model m) => skinOf.TryGetValue(id, out m) && m != null;

        public static Model AnimFor(CharacterId id) => animOf.TryGetValue(id, out var m) ? m : null;

        public static bool UsesPillModel(CharacterId id) => direct.Contains(id);

        /// <summary>A static or dynamic prop model, or null when it is missing or has no mesh.</summary>
        public static Model Prop(string mdlPath)
        {
            if (string.IsNullOrEmpty(mdlPath)) return null;
            InitFS();
            var m = Load(mdlPath, false);
            return m != null && m.parts.Exists(p => p.mesh != null) ? m : null;
        }

        // ------------------------------------------------------------------ instances

        /// <summary>
        /// A skinned copy of the model under the rig root: a scale node (the model's bind height
        /// becomes `scale`), an Orient node turned by FacingFix with the feet on the floor, the
        /// .mdl bones, and one renderer per shown submodel plus the eye variants.
        /// </summary>
        public static void Attach(Model m, Rig rig, Transform t, int layer, float scale)
        {
            var root = new GameObject(Path.GetFileNameWithoutExtension(m.path) + " Skin") { layer = layer }.transform;
            root.SetParent(t, false);
            root.localScale = Vector3.one * (scale / (m.height > 0.01f ? m.height : 1f));
            var orient = new GameObject("Orient") { layer = layer }.transform;
            orient.SetParent(root, false);
            orient.localPosition = new Vector3(0f, -m.bottom, 0f);
            orient.localRotation = Quaternion.Euler(0f, FacingFix(m), 0f);
            var bones = new Transform[m.bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                var b = new GameObject(m.bones[i].name) { layer = layer }.transform;
                b.SetParent(m.bones[i].parent >= 0 ? bones[m.bones[i].parent] : orient, false);
                b.localPosition = m.bones[i].pos;
                b.localRotation = m.bones[i].rot;
                bones[i] = b;
            }
            bool yb = rig.id == CharacterId.YellowBear;
            var eyes = new List<SkinnedMeshRenderer>(); var names = new List<string>();
            foreach (var p in m.parts)
            {
                if (p.mesh == null || !(p.shown || p.eyes)) continue;
                var go = new GameObject(p.name) { layer = layer };
                go.transform.SetParent(orient, false);
                var r = go.AddComponent<SkinnedMeshRenderer>();
                r.sharedMesh = p.mesh;
                r.bones = bones;
                r.sharedMaterials = m.Materials(p, yb ? Math.Max(0, goldSkin) : 0, yb && goldTint);
                if (p.eyes) { eyes.Add(r); names.Add(p.name); }
            }
            var skin = root.gameObject.AddComponent<SourceSkin>();
            skin.Setup(rig, root, bones, m, eyes.ToArray(), names.ToArray());
            rig.skin = skin;
        }

        // ------------------------------------------------------------------ loading

        private static int I(byte[] b, int o) => BitConverter.ToInt32(b, o);
        private static float F(byte[] b, int o) => BitConverter.ToSingle(b, o);
        private static int U16(byte[] b, int o) => BitConverter.ToUInt16(b, o);

        private static string CStr(byte[] b, int o)
        {
            var e = o; while (e < b.Length && b[e] != 0) e++;
            return Encoding.ASCII.GetString(b, o, e - o);
        }

        private static Model Load(string path, bool withClips)
        {
            string key = SourceFS.Norm(path);
            if (!key.EndsWith(".mdl")) key += ".mdl";
            if (!cache.TryGetValue(key, out var m))
            {
                try { m = Parse(key); }
                catch (Exception e) { Plugin.Log.LogWarning($"{key}: {e.Message}"); m = null; }
                cache[key] = m;
            }
            if (m != null && withClips && !m.clipsRead)
            {
                m.clipsRead = true;
                ReadClips(m);
            }
            return m;
        }

        private static Model Parse(string path)
        {
            var b = SourceFS.Read(path);
            if (b == null) return null;
            int version = b.Length >= 408 ? I(b, 4) : 0;
            if (b.Length < 408 || I(b, 0) != 0x54534449 || version < 44 || version > 49) throw new InvalidDataException("not a version 44-49 studio model");
            var bones = ReadBones(b, out var bind);
            var m = new Model { path = path, bones = bones, bindposes = bind };

            m.textures = new string[Math.Max(0, I(b, 204))];
            for (int i = 0; i < m.textures.Length; i++) { int o = I(b, 208) + i * 64; m.textures[i] = CStr(b, o + I(b, o)).Replace('\\', '/'); }
            for (int i = 0, n = I(b, 212); i < n; i++)
            {
                var cd = CStr(b, I(b, I(b, 216) + i * 4)).Replace('\\', '/').TrimStart('/');
                m.cds.Add(cd.Length == 0 || cd.EndsWith("/") ? cd : cd + "/");
            }
            int nref = Math.Max(0, I(b, 220)), nfam = Math.Max(0, I(b, 224));
            m.skins = new short[nfam, nref];
            for (int f = 0; f < nfam; f++)
                for (int r = 0; r < nref; r++) m.skins[f, r] = BitConverter.ToInt16(b, I(b, 228) + (f * nref + r) * 2);

            string stem = path.Substring(0, path.Length - 4);
            var vvd = SourceFS.Read(stem + ".vvd");
            byte[] vtx = null;
            foreach (var ext in new[] { ".dx90.vtx", ".vtx", ".dx80.vtx", ".sw.vtx" })
                if ((vtx = SourceFS.Read(stem + ext)) != null) break;
            if (vvd == null || vtx == null) Plugin.Log.LogDebug($"{path}: no .vvd/.vtx, bones only");
            else if (I(vvd, 0) != 0x56534449 || I(vvd, 8) != I(b, 8) || I(vtx, 16) != I(b, 8)) Plugin.Log.LogWarning($"{path}: .vvd/.vtx do not belong to this .mdl");
            else ReadParts(m, b, vvd, vtx);

            // The shown parts' bind-pose bounds give the height and the floor.
            Bounds? box = null;
            foreach (var p in m.parts)
                if (p.shown && p.mesh != null) { var pb = p.mesh.bounds; if (box == null) box = pb; else { var u = box.Value; u.Encapsulate(pb); box = u; } }
            if (box != null) { m.bottom = box.Value.min.y; m.height = box.Value.size.y; }
            m.facing = Facing(m.bones);
            return m;
        }

        /// <summary>
        /// The bone table (216-byte records): name, parent, bind position and rotation, and
        /// poseToBone as the bind pose of the skinned meshes.
        /// </summary>
        private static Bone[] ReadBones(byte[] b, out Matrix4x4[] bind)
        {
            int n = Math.Max(0, I(b, 156)), bi = I(b, 160);
            var bones = new Bone[n];
            bind = new Matrix4x4[n];
            // Unity axis i is Source axis src[i] times sg[i] (see Conv).
            int[] src = { 1, 2, 0 }; float[] sg = { -1f, 1f, 1f };
            for (int i = 0; i < n; i++)
            {
                int o = bi + i * 216;
                bones[i] = new Bone
                {
                    name = CStr(b, o + I(b, o)),
                    parent = I(b, o + 4),
                    pos = Conv(F(b, o + 32), F(b, o + 36), F(b, o + 40)) * INCH,
                    rot = ConvQ(F(b, o + 44), F(b, o + 48), F(b, o + 52), F(b, o + 56)),
                };
                if (bones[i].parent >= i) throw new InvalidDataException($"bone {i} comes before its parent");
                var mt = Matrix4x4.identity;
                for (int r = 0; r < 3; r++)
                {
                    for (int c = 0; c < 3; c++) mt[r, c] = sg[r] * sg[c] * F(b, o + 96 + (src[r] * 4 + src[c]) * 4);
                    mt[r, 3] = sg[r] * F(b, o + 96 + (src[r] * 4 + 3) * 4) * INCH;
                }
                bind[i] = mt;
            }
            // A missing poseToBone (all zeros) falls back to the inverse of the bind pose.
            World(bones, out var wp, out var wr);
            for (int i = 0; i < n; i++)
                if (Mathf.Abs(bind[i].determinant) < 1e-4f) bind[i] = Matrix4x4.TRS(wp[i], wr[i], Vector3.one).inverse;
            return bones;
        }

        // Model-space bind pose of every bone (parents come first).
        private static void World(Bone[] bones, out Vector3[] wp, out Quaternion[] wr)
        {
            wp = new Vector3[bones.Length]; wr = new Quaternion[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                int p = bones[i].parent;
                wr[i] = p < 0 ? bones[i].rot : wr[p] * bones[i].rot;
                wp[i] = p < 0 ? bones[i].pos : wp[p] + wr[p] * bones[i].pos;
            }
        }

        /// <summary>
        /// One Part per body part submodel, .mdl order. Vertices come from the .vvd (LOD 0 after
        /// fixups), triangles from the .vtx strip groups of LOD 0; one submesh per .mdl mesh.
        /// </summary>
        private static void ReadParts(Model m, byte[] b, byte[] vvd, byte[] vtx)
        {
            int nfix = I(vvd, 48), fixOff = I(vvd, 52), vOff = I(vvd, 56);
            var ids = new List<int>();
            if (nfix == 0) for (int i = 0, n = I(vvd, 16); i < n; i++) ids.Add(i);
            for (int k = 0; k < nfix; k++)
            {
                int o = fixOff + k * 12;
                if (I(vvd, o) >= 0) for (int i = 0; i < I(vvd, o + 8); i++) ids.Add(I(vvd, o + 4) + i);
            }
            int nbp = I(b, 232);
            for (int bp = 0; bp < nbp; bp++)
            {
                int bo = I(b, 236) + bp * 16;
                string bpName = CStr(b, bo + I(b, bo));
                bool anyShown = false;
                for (int k = 0, nm = I(b, bo + 4); k < nm; k++)
                {
                    int mo = bo + I(b, bo + 12) + k * 148;
                    string name = CStr(b, mo);
                    int nmesh = I(b, mo + 72), count = I(b, mo + 80), first = I(b, mo + 84) / 48;
                    var part = new Part { bodypart = bpName, name = (bpName + " " + name).ToLowerInvariant(), mats = new int[Math.Max(0, nmesh)] };
                    part.eyes = part.name.Contains("glow") || part.name.Contains("black");
                    m.parts.Add(part);
                    // Of each body part, the first submodel that is not an eye variant is the one shown, blank or not.
                    if (!part.eyes && !anyShown) anyShown = part.shown = true;
                    if (count <= 0 || nmesh <= 0) continue;

                    var off = new int[nmesh]; var nv = new int[nmesh];
                    for (int j = 0; j < nmesh; j++)
                    {
                        int me = mo + I(b, mo + 76) + j * 116;
                        part.mats[j] = I(b, me);
                        nv[j] = I(b, me + 8);
                        off[j] = I(b, me + 12);
                    }
                    List<int>[] tris;
                    try { tris = Triangles(vtx, bp, k, off, nv, 25, 27); }
                    catch (Exception) { tris = Triangles(vtx, bp, k, off, nv, 33, 35); }

                    var pos = new Vector3[count]; var nrm = new Vector3[count]; var uv = new Vector2[count]; var bw = new BoneWeight[count];
                    int maxBone = Math.Max(0, m.bones.Length - 1);
                    for (int i = 0; i < count; i++)
                    {
                        int o = vOff + ids[first + i] * 48, nb = vvd[o + 15];
                        pos[i] = Conv(F(vvd, o + 16), F(vvd, o + 20), F(vvd, o + 24)) * INCH;
                        nrm[i] = Conv(F(vvd, o + 28), F(vvd, o + 32), F(vvd, o + 36));
                        // SourceTextures keeps the rows top first, so v is used as stored.
                        uv[i] = new Vector2(F(vvd, o + 40), F(vvd, o + 44));
                        float w0 = nb > 0 ? F(vvd, o) : 1f, w1 = nb > 1 ? F(vvd, o + 4) : 0f, w2 = nb > 2 ? F(vvd, o + 8) : 0f, s = w0 + w1 + w2;
                        if (s <= 0f) { w0 = 1f; s = 1f; }
                        bw[i] = new BoneWeight
                        {
                            boneIndex0 = Math.Min(vvd[o + 12], maxBone), weight0 = w0 / s,
                            boneIndex1 = nb > 1 ? Math.Min(vvd[o + 13], maxBone) : 0, weight1 = w1 / s,
                            boneIndex2 = nb > 2 ? Math.Min(vvd[o + 14], maxBone) : 0, weight2 = w2 / s,
                        };
                    }
                    // .vtx triangles are clockwise seen from outside, Unity's front face too; the authored
                    // normals have the final say should a compiler have written them the other way round.
                    float vote = 0f;
                    foreach (var l in tris)
                        for (int i = 0; i + 2 < l.Count; i += 3)
                            vote += Vector3.Dot(Vector3.Cross(pos[l[i + 1]] - pos[l[i]], pos[l[i + 2]] - pos[l[i]]), nrm[l[i]] + nrm[l[i + 1]] + nrm[l[i + 2]]);
                    if (vote < 0f)
                        foreach (var l in tris)
                            for (int i = 0; i + 2 < l.Count; i += 3) { int x = l[i + 1]; l[i + 1] = l[i + 2]; l[i + 2] = x; }

                    var mesh = new Mesh { name = part.name };
                    if (count > 65535) mesh.indexFormat = IndexFormat.UInt32;
                    mesh.vertices = pos;
                    mesh.normals = nrm;
                    mesh.uv = uv;
                    mesh.boneWeights = bw;
                    mesh.bindposes = m.bindposes;
                    mesh.subMeshCount = nmesh;
                    for (int j = 0; j < nmesh; j++) mesh.SetTriangles(tris[j], j);
                    mesh.RecalculateBounds();
                    mesh.RecalculateTangents();
                    part.mesh = mesh;
                }
            }
        }

        /// <summary>
        /// Triangles of one .vtx model at LOD 0, a list per mesh, as model vertex indices. Strip
        /// groups are gs bytes and strips ss bytes (25/27, or 33/35 from compilers that add
        /// topology fields); a wrong guess shows up as strips that don't add up to their group's
        /// indices, or as an index out of range, and throws.
        /// </summary>
        private static List<int>[] Triangles(byte[] vtx, int bp, int model, int[] meshOff, int[] meshVerts, int gs, int ss)
        {
            var res = new List<int>[meshOff.Length];
            for (int j = 0; j < res.Length; j++) res[j] = new List<int>();
            int bo = I(vtx, 32) + bp * 8;
            int mo = bo + I(vtx, bo + 4) + model * 8;
            int lod = mo + I(vtx, mo + 4);
            int nm = Math.Min(I(vtx, lod), res.Length), mh = lod + I(vtx, lod + 4);
            for (int j = 0; j < nm; j++)
            {
                int me = mh + j * 9, ng = I(vtx, me), g0 = me + I(vtx, me + 4);
                for (int g = 0; g < ng; g++)
                {
                    int sg = g0 + g * gs, nv = I(vtx, sg), vo = sg + I(vtx, sg + 4), ni = I(vtx, sg + 8), io = sg + I(vtx, sg + 12);
                    int ns = I(vtx, sg + 16), so = sg + I(vtx, sg + 20);
                    int V(int k)
                    {
                        int iv = k >= 0 && k < ni ? U16(vtx, io + k * 2) : -1;
                        int orig = iv >= 0 && iv < nv ? U16(vtx, vo + iv * 9 + 4) : -1;
                        if (orig < 0 || orig >= meshVerts[j]) throw new InvalidDataException("strip index out of range");
                        return meshOff[j] + orig;
                    }
                    void Tri(int a, int b, int c) { if (a != b && b != c && a != c) { res[j].Add(a); res[j].Add(b); res[j].Add(c); } }
                    if (ns <= 0)
                        for (int k = 0; k + 2 < ni; k += 3) Tri(V(k), V(k + 1), V(k + 2));
                    if (ns > 0 && Enumerable.Range(0, ns).Sum(s => I(vtx, so + s * ss)) != ni) throw new InvalidDataException("strips do not cover their strip group");
                    for (int s = 0; s < ns; s++)
                    {
                        int st = so + s * ss, n = I(vtx, st), f = I(vtx, st + 4);
                        if ((vtx[st + 18] & 2) != 0)   // triangle strip: every other triangle is flipped
                            for (int k = 0; k + 2 < n; k++)
                            {
                                if ((k & 1) == 0) Tri(V(f + k), V(f + k + 1), V(f + k + 2));
                                else Tri(V(f + k + 1), V(f + k), V(f + k + 2));
                            }
                        else
                            for (int k = 0; k + 2 < n; k += 3) Tri(V(f + k), V(f + k + 1), V(f + k + 2));
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// The model's own clips, then those of its $includemodel files, whose bones are matched
        /// to this model's by name (bones an include lacks keep their bind pose).
        /// </summary>
        private static void ReadClips(Model m)
        {
            var b = SourceFS.Read(m.path);
            if (b == null) return;
            m.clips = SourceAnim.Read(b, m.path);
            for (int i = 0, n = I(b, 336); i < n; i++)
            {
                int g = I(b, 340) + i * 8;
                string inc = CStr(b, g + I(b, g + 4)).Replace('\\', '/');
                var ib = SourceFS.Read(inc) ?? SourceFS.Read("models/" + inc);
                if (ib == null || ib.Length < 408) { Plugin.Log.LogDebug($"{m.path}: include {inc} not found"); continue; }
                var ibones = ReadBones(ib, out _);
                var map = new int[m.bones.Length];
                bool same = ibones.Length == m.bones.Length;
                for (int j = 0; j < map.Length; j++)
                {
                    map[j] = Array.FindIndex(ibones, x => x.name.Equals(m.bones[j].name, StringComparison.OrdinalIgnoreCase));
                    same &= map[j] == j;
                }
                foreach (var kv in SourceAnim.Read(ib, inc))
                {
                    if (m.clips.ContainsKey(kv.Key)) continue;
                    var c = kv.Value;
                    if (!same)
                        for (int f = 0; f < c.frames; f++)
                        {
                            var p = new Vector3[map.Length]; var r = new Quaternion[map.Length];
                            for (int j = 0; j < map.Length; j++)
                            {
                                p[j] = map[j] >= 0 ? c.pos[f][map[j]] : m.bones[j].pos;
                                r[j] = map[j] >= 0 ? c.rot[f][map[j]] : m.bones[j].rot;
                            }
                            c.pos[f] = p; c.rot[f] = r;
                        }
                    m.clips[kv.Key] = c;
                }
            }
        }

        /// <summary>
        /// Which way the bind pose faces: across the shoulders, turned toward the eyes when the
        /// model has them, snapped to a quarter turn. Without those bones, Source's +X (Unity +Z).
        /// </summary>
        private static float Facing(Bone[] bones)
        {
            int armL = -1, armR = -1, head = -1, eyeL = -1, eyeR = -1;
            World(bones, out var wp, out _);
            for (int i = 0; i < bones.Length; i++)
            {
                string s = bones[i].name.ToLowerInvariant();
                s = s.Substring(s.LastIndexOf('.') + 1);
                if (s.EndsWith("upperarm_l") || s.EndsWith("l_upperarm")) armL = i;
                else if (s.EndsWith("upperarm_r") || s.EndsWith("r_upperarm")) armR = i;
                else if (s == "bip_head" || s == "bip01_head1" || s == "bip01_head" || s == "head") head = i;
                else if (s.EndsWith("eye_l") || s.EndsWith("l_eye")) eyeL = i;
                else if (s.EndsWith("eye_r") || s.EndsWith("r_eye")) eyeR = i;
            }
            var fwd = Vector3.zero;
            if (armL >= 0 && armR >= 0)
            {
                var a = wp[armR] - wp[armL]; a.y = 0f;
                fwd = Vector3.Cross(a, Vector3.up);
            }
            if (head >= 0 && eyeL >= 0 && eyeR >= 0)
            {
                var e = (wp[eyeL] + wp[eyeR]) * 0.5f - wp[head]; e.y = 0f;
                if (e.sqrMagnitude > 1e-8f) fwd = fwd.sqrMagnitude < 1e-10f ? e : Vector3.Dot(e, fwd) < 0f ? -fwd : fwd;
            }
            if (fwd.sqrMagnitude < 1e-10f) return 0f;
            return -Mathf.Round(Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg / 90f) * 90f;
        }
    }
}
