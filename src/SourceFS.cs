/*
 * Serves Source engine asset bytes by relative path from loose folders, zip bundles, a map pak and
 * indexed .gma and VPK archives, all held in static state. Init builds the folder list once and
 * fills one shared index from the archive tables, and MountBundle and MountPak add or replace
 * content around it. Every public lookup first runs the path through Norm. It then checks the
 * source list in order, then the pak pool, then the index. Reads from the index open the archive
 * file and seek to the stored byte range. Reads from sources and the index can also be copied out
 * through Record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace LethalFazbear
{
    /// <summary>
    /// Read-only virtual filesystem over Source engine content. Sources are indexed once and never
    /// unpacked into the plugin folder:
    ///   folder   : directory of loose files
    ///   gmaFolder: folder of Garry's Mod workshop .gma addons; every file is indexed by its
    ///              byte range inside the .gma, no extraction
    ///   vpk      : Valve VPK v1/v2 directory files; _XXX.vpk archives and preload data read in place
    /// Lookup order: folder sources and mounted bundles, then the map pak, then indexed packs
    /// (the first indexed pack holding a path wins).
    /// </summary>
    internal static class SourceFS
    {
        /// <summary>
        /// Location of one indexed file: the archive path, the byte offset and length there, and
        /// any preload bytes that Read puts in front of the archive bytes.
        /// </summary>
        private struct Entry { public string file; public long off; public int size; public byte[] preload; }

        /// <summary>
        /// Path index built from .gma and VPK tables; a path keeps the first entry indexed for it,
        /// because later packs never overwrite it.
        /// </summary>
        private static readonly Dictionary<string, Entry> packed = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        // map pak files (zip bytes from MountPak) win over packed files
        private static readonly Dictionary<string, byte[]> pak = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lookup order for Read, Exists and Origin: bundles go to the front through MountBundle,
        /// and folders from Init are appended after any bundles already mounted.
        /// </summary>
        private static readonly List<ISource> dirs = new List<ISource>();
        private static bool ready;

        /// <summary>Mount a custom asset bundle (zip of sound/models/...) ahead of the default sources; returns entry count.</summary>
        public static int MountBundle(string zipPath)
        {
            if (!File.Exists(zipPath)) return 0;
            var src = new ZipSource(zipPath);
            // Inserting at index 0 makes the most recently mounted bundle win over earlier bundles
            // and all folders.
            dirs.Insert(0, src);
            return src.Count;
        }

        /// <summary>Optional: when set, every distinct asset read from a source or pack is listed under RecordDir and, if RecordFilter keeps it, copied there mirroring its path.</summary>
        public static string RecordDir;
        /// <summary>Decides per asset whether recording keeps it: (rel path, "dir:" root, "bundle" or "pack:" file) → keep.</summary>
        public static Func<string, string, bool> RecordFilter;
        /// <summary>
        /// Paths already recorded, so each path is listed and copied at most once, whichever source
        /// served it first.
        /// </summary>
        private static readonly HashSet<string> recorded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static void Record(string rel, string source, byte[] data)
        {
            // Add returns false for a repeated path, so a second read of the same asset writes
            // nothing.
            if (RecordDir == null || data == null || !recorded.Add(rel)) return;
            try
            {
                bool keep = RecordFilter != null && RecordFilter(rel, source);
                // The manifest line is written before the copy so a failed copy still shows up in it.
                File.AppendAllText(Path.Combine(RecordDir, "_files.txt"), (keep ? "KEEP " : "SKIP ") + rel + " <- " + source + "\n");
                if (!keep) return;
                string dst = Path.Combine(RecordDir, rel.Replace('/', Path.DirectorySeparatorChar));
                // Skips paths such as "../x" that would resolve outside RecordDir after combining.
                if (!IsUnder(RecordDir, dst)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                File.WriteAllBytes(dst, data);
            }
            catch { }
        }

        /// <summary>
        /// For example "\Sound\Door.WAV" becomes "sound/door.wav", the key form every dictionary
        /// and source lookup expects.
        /// </summary>
        public static string Norm(string rel) { return rel.Replace('\\', '/').TrimStart('/').ToLowerInvariant(); }

        private static bool IsUnder(string root, string path)
        {
            try
            {
                string baseDir = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
                // The trailing separator stops a sibling such as "C:\data2\x" from matching the
                // root "C:\data".
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())) baseDir += Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public static void Init(IList<string> folders, IList<string> gmaFolders, IList<string> vpks)
        {
            // Only the first call does anything; later calls are ignored even with different
            // lists.
            if (ready) return; ready = true;
            var t0 = DateTime.Now;
            foreach (string f in folders) dirs.Add(new DirSource(f));
            int gmas = 0;
            foreach (string g in gmaFolders)
            {
                if (!Directory.Exists(g)) continue;
                foreach (string f in Directory.GetFiles(g, "*.gma"))
                { try { IndexGma(f); gmas++; } catch (Exception e) { Plugin.Log.LogDebug("gma " + f + ": " + e.Message); } }
            }
            int vpkCount = 0;
            foreach (string v in vpks)
            {
                if (!File.Exists(v)) continue;
                try { IndexVpk(v); vpkCount++; } catch (Exception e) { Plugin.Log.LogWarning("vpk " + v + ": " + e.Message); }
            }
            // The file count covers only indexed .gma and VPK entries; loose folder files are not
            // counted.
            Plugin.Log.LogInfo($"Source content: {dirs.Count} folders, {gmas} workshop addons, {vpkCount} vpks, {packed.Count} files ({(DateTime.Now - t0).TotalMilliseconds:F0} ms)");
        }

        public static bool Exists(string rel)
        {
            rel = Norm(rel);
            // Follows the same order as Read, so Exists is true exactly when Read would find some
            // source.
            foreach (var d in dirs) if (d.Has(rel)) return true;
            return pak.ContainsKey(rel) || packed.ContainsKey(rel);
        }

        public static byte[] Read(string rel)
        {
            rel = Norm(rel);
            // Folder and bundle reads are recorded with their origin; pak bytes below are returned
            // without recording.
            foreach (var d in dirs) { var b = d.Read(rel); if (b != null) { Record(rel, d is DirSource ds ? "dir:" + ds.Root : "bundle", b); return b; } }
            if (pak.TryGetValue(rel, out var pb)) return pb;
            if (packed.TryGetValue(rel, out var e))
            {
                // The result is the preload bytes followed by the archive bytes; with 16 preload
                // bytes and a size of 100, it holds 116 bytes, and the archive bytes start at
                // index 16.
                var data = new byte[(e.preload != null ? e.preload.Length : 0) + e.size];
                if (e.preload != null) Buffer.BlockCopy(e.preload, 0, data, 0, e.preload.Length);
                if (e.size > 0)
                    using (var fs = new FileStream(e.file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        fs.Seek(e.off, SeekOrigin.Begin);
                        int o = e.preload != null ? e.preload.Length : 0, left = e.size;
                        // Read may return fewer bytes than asked, so it loops until the range is
                        // filled or the stream ends.
                        while (left > 0) { int n = fs.Read(data, o, left); if (n <= 0) break; o += n; left -= n; }
                    }
                Record(rel, "pack:" + e.file, data);
                return data;
            }
            return null;
        }

        /// <summary>Where Read would take a file from ("dir:" root, "bundle", "pak" or "pack:" file), or null.</summary>
        public static string Origin(string rel)
        {
            rel = Norm(rel);
            // Reports the same source Read would pick, in the same order.
            foreach (var d in dirs) if (d.Has(rel)) return d is DirSource ds ? "dir:" + ds.Root : "bundle";
            if (pak.ContainsKey(rel)) return "pak";
            return packed.TryGetValue(rel, out var e) ? "pack:" + e.file : null;
        }

        /// <summary>Always null: loose files in folder sources are served as bytes through Read.</summary>
        public static string RealPath(string rel)
        {
            rel = Norm(rel);
            foreach (var d in dirs) if (d is DirSource ds && ds.Has(rel)) return null; // loose file (read then returns bytes)
            return null;
        }

        /// <summary>Load a map pak zip: its entries replace the previous map pak's pool (embedded materials).</summary>
        public static void MountPak(byte[] zipBytes)
        {
            // The pool is cleared first, so a null or too-short argument still removes the
            // previous map's files.
            pak.Clear();
            // Anything under 22 bytes cannot hold the end record every zip archive needs.
            if (zipBytes == null || zipBytes.Length < 22) return;
            using (var zip = new ZipArchive(new MemoryStream(zipBytes), ZipArchiveMode.Read))
                foreach (var e in zip.Entries)
                {
                    // Empty entries, including directory entries, are not stored.
                    if (e.Length == 0) continue;
                    using (var es = e.Open()) using (var ms = new MemoryStream()) { es.CopyTo(ms); pak[Norm(e.FullName)] = ms.ToArray(); }
                }
        }

        // ---------------------------------------------------------------- gma indexing
        // The gma stores its files uncompressed, so its table of contents maps each file to a
        // byte range of the .gma itself.
        private static void IndexGma(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new BinaryReader(fs))
            {
                // Files without the "GMAD" header are left unindexed without error.
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "GMAD") return;
                byte ver = r.ReadByte();
                r.ReadUInt64(); r.ReadUInt64(); // steamid, timestamp
                // Format versions above 1 carry a list of strings ending in an empty one, which is
                // skipped.
                if (ver > 1) while (ReadStr(r).Length > 0) { }
                ReadStr(r); ReadStr(r); ReadStr(r); // addon name, description, author
                r.ReadInt32(); // addon version
                var files = new List<(string p, long sz)>(); // (path, size) per file; the list ends at file number 0
                // Each record is a nonzero number, the path, a 64-bit size and a 32-bit value that
                // is skipped; a number of 0 ends the list.
                while (r.ReadUInt32() != 0) { string full = ReadStr(r); long sz = r.ReadInt64(); r.ReadUInt32(); files.Add((full, sz)); }
                long off = fs.Position; // the addon's data section starts here; contents pack back to back in listed order
                foreach ((string full, long sz) in files)
                {
                    string n = Norm(full);
                    // The offset still advances by sz when a path is already taken, so later files
                    // keep correct positions.
                    if (!packed.ContainsKey(n)) packed[n] = new Entry { file = path, off = off, size = (int)sz };
                    off += sz;
                }
            }
        }

        private static string ReadStr(BinaryReader r)
        {
            var bytes = new List<byte>();
            byte b;
            while ((b = r.ReadByte()) != 0) bytes.Add(b);
            // Reads bytes up to a zero terminator and decodes them as UTF-8; it throws at end of
            // stream, which Init catches.
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        // ---------------------------------------------------------------- vpk indexing
        private static void IndexVpk(string dirPath)
        {
            byte[] b = File.ReadAllBytes(dirPath);
            // Files whose first four bytes do not match the expected signature are skipped.
            if (BitConverter.ToUInt32(b, 0) != 0x55AA1234u) return;
            uint ver = BitConverter.ToUInt32(b, 4);
            int treeSize = BitConverter.ToInt32(b, 8);
            // The tree starts after a 12-byte header for version 1 and a 28-byte header otherwise.
            int p = ver == 1u ? 12 : 28;

            // Reads a zero-terminated ASCII string at p and moves p past the terminator, so each
            // call consumes the next field.
            string Str() { int a = p; while (b[p] != 0) p++; var s = Encoding.ASCII.GetString(b, a, p - a); p++; return s; }

            // With version 2 and a tree size of 1000, the tree ends at byte 1028.
            int treeEnd = p + treeSize;
            // Strips the "_dir.vpk" suffix, so "pak01_dir.vpk" with archive 3 maps to
            // "pak01_003.vpk".
            string basePath = dirPath.Substring(0, dirPath.Length - "_dir.vpk".Length);
            // The tree nests three levels, extension, then directory, then file name, and each
            // level ends with an empty string.
            while (p < treeEnd)
            {
                string ext = Str();
                if (ext.Length == 0) break;
                while (true)
                {
                    string dir = Str(); if (dir.Length == 0) break;
                    while (true)
                    {
                        string name = Str(); if (name.Length == 0) break;
                        p += 4; // crc
                        ushort preload = BitConverter.ToUInt16(b, p); p += 2;
                        ushort archive = BitConverter.ToUInt16(b, p); p += 2;
                        uint off = BitConverter.ToUInt32(b, p); p += 4;
                        // Moves past the four-byte length and two more bytes that the index does
                        // not use.
                        uint len = BitConverter.ToUInt32(b, p); p += 6;
                        byte[] pre = null;
                        if (preload > 0)
                        {
                            pre = new byte[preload];
                            Buffer.BlockCopy(b, p, pre, 0, preload);
                            p += preload;
                        }
                        // A single space stands for no directory or no extension: directory " ",
                        // name "readme", extension "txt" gives "readme.txt".
                        string rel = Norm((dir == " " ? "" : dir + "/") + name + (ext == " " ? "" : "." + ext));
                        if (!packed.ContainsKey(rel))
                        {
                            string arc = archive == 0x7FFF ? dirPath : $"{basePath}_{archive:D3}.vpk";
                            // For archive 0x7FFF the data sits in the directory file after the
                            // tree, so an offset of 50 with the tree ending at 1028 gives 1078.
                            long loff = archive == 0x7FFF ? treeEnd + off : off;
                            packed[rel] = new Entry { file = arc, off = loff, size = (int)len, preload = pre };
                        }
                    }
                }
            }
        }

        // ---------------------------------------------------------------- sources
        private interface ISource { bool Has(string rel); byte[] Read(string rel); }

        private class DirSource : ISource
        {
            private readonly string root;
            public string Root { get { return root; } }
            public DirSource(string r) { root = r; }
            /// <summary>
            /// Combining root and rel, then checking that the result stays under root, stops paths
            /// that climb out of the folder.
            /// </summary>
            public bool Has(string rel) { string p = Path.Combine(root, rel); return IsUnder(root, p) && File.Exists(p); }
            public byte[] Read(string rel) { string p = Path.Combine(root, rel); return IsUnder(root, p) && File.Exists(p) ? File.ReadAllBytes(p) : null; }
        }

        private class ZipSource : ISource
        {
            private readonly ZipArchive zip;
            private readonly Dictionary<string, ZipArchiveEntry> map = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            public ZipSource(string path)
            {
                // The file stream stays open for the archive's lifetime, because entries are
                // opened from it on every Read.
                zip = new ZipArchive(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), ZipArchiveMode.Read);
                // Keys are normalized paths, so two entries differing only in case or slash style
                // keep the later one.
                foreach (var e in zip.Entries) if (e.Length > 0) map[Norm(e.FullName)] = e;
            }
            public int Count { get { return map.Count; } }
            public bool Has(string rel) { return map.ContainsKey(rel); }
            public byte[] Read(string rel)
            {
                if (!map.TryGetValue(rel, out var e)) return null;
                // Entries share one underlying stream, so reads are serialized on the archive.
                lock (zip) using (var es = e.Open())
                using (var ms = new MemoryStream((int)e.Length)) { es.CopyTo(ms); return ms.ToArray(); }
            }
        }
    }
}
