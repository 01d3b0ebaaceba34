using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace LethalFazbear.Tests
{
    // A minimal Source studio model written in code: .mdl (v48), .vvd (v4) and .dx90.vtx (v7). A box (8 corners,
    // 12 triangles) whose lower half is weighted to the first bone and upper half to the last; one texture; one
    // local animation "idle" of 4 frames at 10 fps that turns the last bone about Source z by 0, Turn, 2 Turn, and
    // holds 2 Turn (3 run-length values stored for 4 frames). Bones have no bind rotation. blankFirst: the body part
    // holds a blank submodel before the box; twoStrips: the .vtx has the newer layout (33-byte strip group and 35-byte
    // strip headers) with the box's triangles in two strips.
    internal static class ModelFiles
    {
        public struct Bone { public string name; public int parent; public float x, y, z; }   // position: Source inches, parent-relative
        public static Bone B(string name, int parent, float x, float y, float z) => new Bone { name = name, parent = parent, x = x, y = y, z = z };
        public static readonly Bone[] Pill = { B("bip_pelvis", -1, 0, 0, 40), B("bip_head", 0, 0, 0, 30) };
        public const float Turn = 0.5f;
        const int Sum = 0x7E57;

        // The three files of `rel` (a path without extension) as (path, bytes).
        public static (string path, byte[] data)[] Model(string rel, Bone[] bones = null, bool blankFirst = false, bool twoStrips = false)
        {
            bones ??= Pill;
            return new[] { (rel + ".mdl", Mdl(rel + ".mdl", bones, blankFirst)), (rel + ".vvd", Vvd(bones.Length)), (rel + ".dx90.vtx", Vtx(blankFirst, twoStrips)) };
        }

        public static SourceFiles.Content Put(this SourceFiles.Content c, (string path, byte[] data)[] files)
        {
            foreach (var f in files) c.Put(f.path, f.data);
            return c;
        }

        sealed class Buf
        {
            public readonly List<byte> b = new List<byte>();
            public int Pos => b.Count;
            public Buf Pad(int n) { for (int i = 0; i < n; i++) b.Add(0); return this; }
            public void I(int v) => b.AddRange(BitConverter.GetBytes(v));
            public void S(int v) => b.AddRange(BitConverter.GetBytes((short)v));
            public void F(float v) => b.AddRange(BitConverter.GetBytes(v));
            public void Set(int at, int v) { var x = BitConverter.GetBytes(v); for (int i = 0; i < 4; i++) b[at + i] = x[i]; }
            public void SetF(int at, float v) => Set(at, BitConverter.SingleToInt32Bits(v));
            public void Str(string s) { b.AddRange(Encoding.ASCII.GetBytes(s)); b.Add(0); }
        }

        static bool Top(int corner) => (corner & 4) != 0;
        static (float x, float y, float z) Corner(int i) => ((i & 1) != 0 ? 10 : -10, (i & 2) != 0 ? 10 : -10, (i & 4) != 0 ? 70 : 0);

        static byte[] Mdl(string name, Bone[] bones, bool blankFirst)
        {
            var m = new Buf().Pad(408);
            var strings = new List<(int field, int rel, string s)>();
            m.b[0] = (byte)'I'; m.b[1] = (byte)'D'; m.b[2] = (byte)'S'; m.b[3] = (byte)'T';
            m.Set(4, 48); m.Set(8, Sum);
            int n = bones.Length;
            m.Set(156, n); m.Set(160, m.Pos);
            var wx = new float[n]; var wy = new float[n]; var wz = new float[n];
            for (int i = 0; i < n; i++)
            {
                var bn = bones[i]; int p = bn.parent, r = m.Pos;
                wx[i] = bn.x + (p < 0 ? 0 : wx[p]); wy[i] = bn.y + (p < 0 ? 0 : wy[p]); wz[i] = bn.z + (p < 0 ? 0 : wz[p]);
                strings.Add((r, r, bn.name));
                m.I(0); m.I(p);
                for (int k = 0; k < 6; k++) m.I(-1);
                m.F(bn.x); m.F(bn.y); m.F(bn.z); m.F(0); m.F(0); m.F(0); m.F(1);   // pos, quaternion
                m.Pad(12); m.F(1); m.F(1); m.F(1);                                 // euler, posscale
                m.F(1); m.F(1); m.F(Turn / 200f);                                  // rotscale
                float[] t = { -wx[i], -wy[i], -wz[i] };
                for (int row = 0; row < 3; row++) { for (int c = 0; c < 3; c++) m.F(row == c ? 1 : 0); m.F(t[row]); }   // poseToBone
                m.Pad(216 - (m.Pos - r));
            }
            // "idle": one record, the last bone, ANIMROT with only a z channel.
            m.Set(180, 1); m.Set(184, m.Pos);
            int d = m.Pos;
            m.Pad(100);
            m.Set(d, -d); strings.Add((d + 4, d, "@idle")); m.SetF(d + 8, 10f); m.Set(d + 16, 4); m.Set(d + 56, 100);
            m.b.Add((byte)(n - 1)); m.b.Add(0x08); m.S(0);
            m.S(0); m.S(0); m.S(6);
            m.b.Add(3); m.b.Add(4); m.S(0); m.S(200); m.S(400);
            // One body part, one submodel (after the blank one), one mesh of 8 vertices.
            m.Set(232, 1); m.Set(236, m.Pos);
            int bp = m.Pos; m.Pad(16);
            strings.Add((bp, bp, "body")); m.Set(bp + 4, blankFirst ? 2 : 1); m.Set(bp + 8, 1); m.Set(bp + 12, m.Pos - bp);
            if (blankFirst) m.Pad(148);
            int mo = m.Pos; m.Pad(148);
            for (int i = 0; i < 3; i++) m.b[mo + i] = (byte)"box"[i];
            m.Set(mo + 72, 1); m.Set(mo + 76, m.Pos - mo); m.Set(mo + 80, 8);
            int me = m.Pos; m.Pad(116);
            m.Set(me + 4, mo - me); m.Set(me + 8, 8);
            // The texture, its $cdmaterials folder and one skin family.
            m.Set(204, 1); m.Set(208, m.Pos);
            strings.Add((m.Pos, m.Pos, "skin")); m.Pad(64);
            m.Set(212, 1); m.Set(216, m.Pos); strings.Add((m.Pos, 0, "models/t6/")); m.I(0);
            m.Set(220, 1); m.Set(224, 1); m.Set(228, m.Pos); m.S(0);
            foreach (var (field, rel, s) in strings) { m.Set(field, m.Pos - rel); m.Str(s); }
            m.Set(76, m.Pos);
            return m.b.ToArray();
        }

        static byte[] Vvd(int bones)
        {
            var v = new Buf();
            v.b.AddRange(Encoding.ASCII.GetBytes("IDSV")); v.I(4); v.I(Sum); v.I(1); v.I(8);
            v.Pad(64 - v.Pos); v.Set(56, 64);
            for (int i = 0; i < 8; i++)
            {
                var (x, y, z) = Corner(i);
                v.F(1); v.F(0); v.F(0); v.b.Add((byte)(Top(i) ? bones - 1 : 0)); v.b.Add(0); v.b.Add(0); v.b.Add(1);
                v.F(x); v.F(y); v.F(z); v.F(x / 10); v.F(y / 10); v.F(z > 0 ? 1 : -1); v.F(i & 1); v.F(i >> 2);
            }
            return v.b.ToArray();
        }

        static byte[] Vtx(bool blankFirst, bool twoStrips)
        {
            int[] quads = { 0, 2, 6, 4, 1, 5, 7, 3, 0, 4, 5, 1, 2, 3, 7, 6, 0, 1, 3, 2, 4, 6, 7, 5 };
            var x = new Buf();
            x.I(7); x.I(24); x.S(3); x.S(9); x.I(3); x.I(Sum); x.I(1); x.I(0); x.I(1); x.I(36);
            x.I(blankFirst ? 2 : 1); x.I(8);               // body part: 1 model, after the blank one's
            if (blankFirst) { x.I(0); x.I(0); }
            x.I(1); x.I(8);              // model: 1 LOD
            x.I(1); x.I(12); x.F(0);     // LOD: 1 mesh
            x.I(1); x.I(9); x.b.Add(0);  // mesh: 1 strip group, no strips (an indexed triangle list) or two triangle-list strips
            int g = x.Pos; x.Pad(twoStrips ? 33 : 25);
            x.Set(g, 8);
            if (twoStrips)
            {
                x.Set(g + 16, 2); x.Set(g + 20, x.Pos - g);
                for (int s = 0; s < 2; s++) { int st = x.Pos; x.Pad(35); x.Set(st, 18); x.Set(st + 4, 18 * s); x.b[st + 18] = 1; }
            }
            x.Set(g + 4, x.Pos - g);
            for (int i = 0; i < 8; i++) { x.b.Add(0); x.b.Add(1); x.b.Add(2); x.b.Add(1); x.S(i); x.Pad(3); }
            x.Set(g + 8, 36); x.Set(g + 12, x.Pos - g);
            for (int q = 0; q < 24; q += 4) foreach (int k in new[] { 0, 1, 2, 0, 2, 3 }) x.S(quads[q + k]);
            return x.b.ToArray();
        }

        // The model loader runs once per game launch (SourceFS.Init, SourceModels.InitFS and LoadAll keep a flag and
        // caches), and the test process is one launch for every test. This puts them back as a new launch finds
        // them; fs: the content folders are mounted again too.
        public static void Relaunch(bool fs)
        {
            void Set(Type t, string f, object v) => t.GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, v);
            void Clear(Type t, string f) => ((IDictionary)t.GetField(f, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))?.Clear();
            var sm = typeof(SourceModels);
            Set(sm, "loaded", false); Set(sm, "goldSkin", -1); Set(sm, "goldTint", false);
            Clear(sm, "cache"); Clear(sm, "skinOf"); Clear(sm, "animOf");
            ((HashSet<CharacterId>)sm.GetField("direct", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            if (fs) TestHost.ForgetSourceContent();
        }
    }
}
