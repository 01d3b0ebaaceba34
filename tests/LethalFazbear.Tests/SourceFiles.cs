using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace LethalFazbear.Tests
{
    // Test data in Source formats, written in code (a BSP v20 with the lumps SourceMap reads, a VPK v1 and a GMA),
    // and the content folder the plug-in mounts.
    internal static class SourceFiles
    {
        // BepInEx/config/LethalFazbearModels, one of SourceModels.InitFS's folders. InitFS (through SourceFS.Init)
        // runs once per process, at the first game boot, and mounts the folder only if it exists then, so it is
        // made when the test assembly loads, as a player would have it before starting the game. Folder sources
        // are read at lookup time: files put there later are found.
        public static string Folder => Path.Combine(TestHost.Root, "config", "LethalFazbearModels");

        [ModuleInitializer]
        internal static void MakeFolder() => Directory.CreateDirectory(Folder);

        // Writes a file under the content folder; dispose to remove everything written through it.
        public sealed class Content : IDisposable
        {
            readonly List<string> files = new List<string>();
            public Content Put(string rel, byte[] data)
            {
                string p = Path.Combine(Folder, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllBytes(p, data);
                files.Add(p);
                return this;
            }
            public void Dispose() { foreach (var f in files) File.Delete(f); }
        }

        // A flat-coloured PNG (through the Texture2D stand-in's encoder).
        public static byte[] Png(int w, int h, Color32 c)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = c;
            t.SetPixels32(px);
            t.Apply();
            return t.EncodeToPNG();
        }

        // ------------------------------------------------------------------ BSP (VBSP version 20)

        // Map units (inches, Z up). Faces go to the world model; brush models (for "*N") are bounds only; one node
        // whose plane every point lies in front of, over an empty leaf, so nothing counts as solid.
        public sealed class Bsp
        {
            readonly List<Vector3> verts = new List<Vector3>();
            readonly List<(Vector3 n, float d)> planes = new List<(Vector3, float)> { (Vector3.forward, -100000f) };
            readonly List<(int plane, int firstEdge, int numEdges, int texinfo)> faces = new List<(int, int, int, int)>();
            readonly List<(int a, int b)> edges = new List<(int, int)> { (0, 0) };
            readonly List<int> surfEdges = new List<int>();
            readonly List<string> textures = new List<string>();
            readonly List<(Vector3 min, Vector3 max)> models = new List<(Vector3, Vector3)> { default };
            readonly List<(string model, Vector3 origin, float yaw)> props = new List<(string, Vector3, float)>();
            readonly StringBuilder ents = new StringBuilder();
            // Files packed into the map (lump 40, a zip), served by SourceFS while the map is loaded.
            public readonly Dictionary<string, byte[]> Pak = new Dictionary<string, byte[]>();

            public Bsp(params string[] worldspawn) => Entity(Pairs("classname", "worldspawn", worldspawn));

            static string[] Pairs(string k, string v, string[] rest)
            {
                var l = new List<string> { k, v };
                l.AddRange(rest);
                return l.ToArray();
            }

            public Bsp Entity(params string[] kv)
            {
                ents.Append("{\n");
                for (int i = 0; i + 1 < kv.Length; i += 2) ents.Append('"').Append(kv[i]).Append("\" \"").Append(kv[i + 1]).Append("\"\n");
                ents.Append("}\n");
                return this;
            }

            // A brush model with these bounds and no faces; its number goes into an entity's "model" as "*N".
            public int Model(Vector3 min, Vector3 max) { models.Add((min, max)); return models.Count - 1; }

            public Bsp Prop(string mdl, Vector3 origin, float yaw = 0f) { props.Add((mdl, origin, yaw)); return this; }

            // A convex polygon; it faces the side from which its corners run counter-clockwise.
            public Bsp Face(string tex, params Vector3[] p)
            {
                Vector3 n = Vector3.Cross(p[1] - p[0], p[2] - p[0]).normalized;
                planes.Add((n, Vector3.Dot(n, p[0])));
                int ti = textures.IndexOf(tex);
                if (ti < 0) { textures.Add(tex); ti = textures.Count - 1; }
                faces.Add((planes.Count - 1, surfEdges.Count, p.Length, ti));
                int v0 = verts.Count;
                verts.AddRange(p);
                for (int i = 0; i < p.Length; i++) { edges.Add((v0 + i, v0 + (i + 1) % p.Length)); surfEdges.Add(edges.Count - 1); }
                return this;
            }

            // The six outward faces of an axis-aligned box.
            public Bsp Box(Vector3 a, Vector3 b, string tex)
            {
                Vector3 P(int i) => new Vector3((i & 1) == 0 ? a.x : b.x, (i & 2) == 0 ? a.y : b.y, (i & 4) == 0 ? a.z : b.z);
                Face(tex, P(0), P(2), P(3), P(1)); Face(tex, P(4), P(5), P(7), P(6));   // bottom, top
                Face(tex, P(0), P(1), P(5), P(4)); Face(tex, P(2), P(6), P(7), P(3));   // -y, +y
                Face(tex, P(0), P(4), P(6), P(2)); Face(tex, P(1), P(3), P(7), P(5));   // -x, +x
                return this;
            }

            public byte[] Bytes()
            {
                var lumps = new Dictionary<int, (byte[] data, int ver)>();
                byte[] L(Action<BinaryWriter> write) { var ms = new MemoryStream(); using (var w = new BinaryWriter(ms)) write(w); return ms.ToArray(); }
                void V(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }

                lumps[0] = (Encoding.ASCII.GetBytes(ents + "\0"), 0);
                lumps[1] = (L(w => { foreach (var p in planes) { V(w, p.n); w.Write(p.d); w.Write(0); } }), 0);
                lumps[2] = (L(w => { for (int i = 0; i < textures.Count; i++) { V(w, Vector3.one * 0.5f); w.Write(i); w.Write(64); w.Write(64); w.Write(64); w.Write(64); } }), 0);
                lumps[3] = (L(w => { foreach (var v in verts) V(w, v); }), 0);
                lumps[5] = (L(w => { w.Write(0); w.Write(-1); w.Write(-2); w.Write(new byte[20]); }), 0);
                lumps[6] = (L(w => { for (int i = 0; i < textures.Count; i++) { w.Write(1f); w.Write(0f); w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f); w.Write(0f); w.Write(0f); w.Write(new byte[32]); w.Write(0); w.Write(i); } }), 0);
                lumps[7] = (L(w =>
                {
                    foreach (var f in faces)
                    {
                        w.Write((ushort)f.plane); w.Write((byte)0); w.Write((byte)0); w.Write(f.firstEdge); w.Write((short)f.numEdges);
                        w.Write((short)f.texinfo); w.Write((short)-1); w.Write((short)-1); w.Write(new byte[40]);
                    }
                }), 0);
                lumps[10] = (L(w => { w.Write(0); w.Write(new byte[28]); w.Write(1); w.Write(new byte[28]); }), 1);
                lumps[12] = (L(w => { foreach (var e in edges) { w.Write((ushort)e.a); w.Write((ushort)e.b); } }), 0);
                lumps[13] = (L(w => { foreach (var s in surfEdges) w.Write(s); }), 0);
                Vector3 lo = Vector3.one * 1e9f, hi = -lo;
                foreach (var v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
                models[0] = (lo, hi);
                lumps[14] = (L(w =>
                {
                    for (int i = 0; i < models.Count; i++)
                    { V(w, models[i].min); V(w, models[i].max); V(w, Vector3.zero); w.Write(0); w.Write(0); w.Write(i == 0 ? faces.Count : 0); }
                }), 0);
                var names = new List<string>();
                foreach (var p in props) if (!names.Contains(p.model)) names.Add(p.model);
                // The game lump holds "sprp" (version 10, 76-byte records); its offset is absolute, patched below.
                byte[] sprp = L(w =>
                {
                    w.Write(names.Count);
                    foreach (var nm in names) { var b = new byte[128]; Encoding.ASCII.GetBytes(nm, 0, nm.Length, b, 0); w.Write(b); }
                    w.Write(0);
                    w.Write(props.Count);
                    foreach (var p in props)
                    {
                        V(w, p.origin); V(w, new Vector3(0, p.yaw, 0)); w.Write((ushort)names.IndexOf(p.model));
                        w.Write(new byte[4]); w.Write((byte)6); w.Write((byte)0); w.Write(0); w.Write(new byte[40]);
                    }
                });
                var strs = new StringBuilder(); var offs = new List<int>();
                foreach (var t in textures) { offs.Add(strs.Length); strs.Append(t).Append('\0'); }
                lumps[43] = (Encoding.ASCII.GetBytes(strs.ToString()), 0);
                lumps[44] = (L(w => { foreach (var o in offs) w.Write(o); }), 0);
                lumps[35] = (new byte[props.Count > 0 ? 20 : 4], 0);
                if (Pak.Count > 0) lumps[40] = (Zip(Pak), 0);

                var file = new MemoryStream();
                var bw = new BinaryWriter(file);
                bw.Write(Encoding.ASCII.GetBytes("VBSP")); bw.Write(20);
                bw.Write(new byte[64 * 16 + 4]);
                var at = new Dictionary<int, int>();
                foreach (var kv in lumps)
                {
                    while (file.Length % 4 != 0) bw.Write((byte)0);
                    at[kv.Key] = (int)file.Length;
                    bw.Write(kv.Value.data);
                }
                int sprpAt = (int)file.Length;
                if (props.Count > 0) bw.Write(sprp);
                void At(int pos, int value) { file.Position = pos; bw.Write(value); file.Position = file.Length; }
                foreach (var kv in lumps)
                {
                    At(8 + kv.Key * 16, at[kv.Key]); At(12 + kv.Key * 16, kv.Value.data.Length); At(16 + kv.Key * 16, kv.Value.ver);
                }
                if (props.Count > 0)
                {
                    int g = at[35];
                    At(g, 1); At(g + 4, 0x73707270); file.Position = g + 10; bw.Write((ushort)10); file.Position = file.Length;
                    At(g + 12, sprpAt); At(g + 16, sprp.Length);
                }
                bw.Flush();
                return file.ToArray();
            }
        }

        public static byte[] Zip(Dictionary<string, byte[]> files)
        {
            var ms = new MemoryStream();
            using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
                foreach (var f in files)
                    using (var s = zip.CreateEntry(f.Key).Open()) s.Write(f.Value, 0, f.Value.Length);
            return ms.ToArray();
        }

        // A VTF 7.2 texture, RGBA8888, one mip, flat colour.
        public static byte[] Vtf(int w, int h, Color32 c)
        {
            var ms = new MemoryStream(); var o = new BinaryWriter(ms);
            o.Write(Encoding.ASCII.GetBytes("VTF\0")); o.Write(7); o.Write(2); o.Write(80);
            o.Write((ushort)w); o.Write((ushort)h); o.Write(0u); o.Write((ushort)1); o.Write((ushort)0); o.Write(0);
            o.Write(new byte[12]); o.Write(0); o.Write(1f); o.Write(0); o.Write((byte)1); o.Write(-1); o.Write((byte)0); o.Write((byte)0);
            o.Write((ushort)1); o.Write(new byte[80 - 65]);
            for (int i = 0; i < w * h; i++) { o.Write(c.r); o.Write(c.g); o.Write(c.b); o.Write(c.a); }
            return ms.ToArray();
        }

        // ------------------------------------------------------------------ VPK v1 and GMA

        // A VPK v1 directory file (name ending _dir.vpk) holding the files in its preload data.
        public static byte[] Vpk(params (string path, byte[] data)[] files)
        {
            var tree = new MemoryStream(); var w = new BinaryWriter(tree);
            void S(string s) { w.Write(Encoding.ASCII.GetBytes(s)); w.Write((byte)0); }
            foreach (var f in files)
            {
                string dir = Path.GetDirectoryName(f.path).Replace('\\', '/'), ext = Path.GetExtension(f.path).TrimStart('.');
                S(ext.Length > 0 ? ext : " "); S(dir.Length > 0 ? dir : " "); S(Path.GetFileNameWithoutExtension(f.path));
                w.Write(0u); w.Write((ushort)f.data.Length); w.Write((ushort)0x7FFF); w.Write(0u); w.Write(0u); w.Write((ushort)0xFFFF);
                w.Write(f.data);
                S(""); S("");
            }
            S("");
            var all = new MemoryStream(); var o = new BinaryWriter(all);
            o.Write(0x55AA1234u); o.Write(1u); o.Write((int)tree.Length); o.Write(tree.ToArray());
            return all.ToArray();
        }

        // A Garry's Mod addon (.gma, version 3).
        public static byte[] Gma(params (string path, byte[] data)[] files)
        {
            var ms = new MemoryStream(); var w = new BinaryWriter(ms);
            void S(string s) { w.Write(Encoding.ASCII.GetBytes(s)); w.Write((byte)0); }
            w.Write(Encoding.ASCII.GetBytes("GMAD")); w.Write((byte)3); w.Write(0L); w.Write(0L);
            S(""); S("test"); S(""); S(""); w.Write(1);
            uint n = 1;
            foreach (var f in files) { w.Write(n++); S(f.path); w.Write((long)f.data.Length); w.Write(0u); }
            w.Write(0u);
            foreach (var f in files) w.Write(f.data);
            w.Write(0u);
            return ms.ToArray();
        }
    }
}
