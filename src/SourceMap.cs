/*
 * Loads a Source BSP file and turns it into Unity objects: one rendered mesh per material, one
 * double-sided collision mesh and a tree of props, plus map-space lists of lights, doors, poster
 * spots and nodes. Load gets the bytes and Parse reads the lump directory, the entity lump and the
 * vertex, edge and surfedge tables into fields that every later call indexes. Build walks the
 * world model and each brush-entity submodel, and AddFace sends every face down one path: dropped,
 * recorded as a poster, collision only, displacement, or drawn polygon. Geometry stays in map
 * units until Conv at upload time. PosterSwap and NodrawFloorMaterial are read during Build, so
 * set them before calling it, and Posters fills only while Build runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace LethalFazbear
{
    // Source BSP loader. We take the geometry, the entity lump (props + lights), and the
    // pakfile from it.
    //
    // Source units: 1 unit = 1 inch, Z-up. Unity: Y-up, meters.
    // The whole map is scaled by 0.0254.
    internal class SourceMap
    {
        /// <summary>
        /// One case-insensitive key/value dictionary per entity block of the entity lump, in file
        /// order; filled by Parse.
        /// </summary>
        public readonly List<Dictionary<string, string>> Entities = new List<Dictionary<string, string>>();
        /// <summary>
        /// Defaults of ±99999 make InWorld accept nearly everything when worldspawn has no
        /// world_mins/world_maxs keys.
        /// </summary>
        public Vector3 WorldMins = new Vector3(-99999, -99999, -99999), WorldMaxs = new Vector3(99999, 99999, 99999);
        /// <summary>
        /// Lump directory: byte offset, length and version for each of the 64 lumps, read by Parse
        /// and used by every other lookup.
        /// </summary>
        private int[] lumpOff = new int[64], lumpLen = new int[64], lumpVer = new int[64];
        /// <summary>
        /// Diagnostic counts keyed by reason and texture name, filled by Tally while faces are
        /// processed.
        /// </summary>
        public readonly Dictionary<string, int> Stats = new Dictionary<string, int>();
        /// <summary>
        /// Map-space poster placements, filled by RecordPoster during Build.
        /// </summary>
        public readonly List<PosterSpot> Posters = new List<PosterSpot>();
        /// <summary>
        /// Metres per map unit; Conv scales positions by it.
        /// </summary>
        public const float Inch = 0.0254f;

        /// <summary>
        /// Whole BSP file; all lump reads are raw offsets into this array.
        /// </summary>
        private byte[] b;
        /// <summary>
        /// Map-space vertex positions from lump 3.
        /// </summary>
        private Vector3[] verts;
        /// <summary>
        /// Signed edge indices: a negative value means the edge is walked backwards.
        /// </summary>
        private int[] surfEdges;
        /// <summary>
        /// Each row holds the two vertex indices of one edge.
        /// </summary>
        private int[,] edges;
        /// <summary>
        /// Index of the lump that holds the 56-byte face records, chosen in Parse.
        /// </summary>
        private int faceLump;
        /// <summary>
        /// Texture name (upper case) to poster key; a face whose texture is listed is recorded as a
        /// PosterSpot instead of drawn. Null disables the lookup.
        /// </summary>
        public Dictionary<string, string> PosterSwap;
        /// <summary>
        /// Distance in map units that AddFace moves polygon faces of the current submodel; Build
        /// sets it per submodel and resets it to 0 afterwards.
        /// </summary>
        private float pushOut;
        /// <summary>
        /// Lazy cache behind the Trains property.
        /// </summary>
        private HashSet<string> trains;
        /// <summary>
        /// When set, collide-only faces that face upward also get a thin visible floor drawn with
        /// this material; null turns that off.
        /// </summary>
        public Material NodrawFloorMaterial;

        /// <summary>
        /// Geometry accumulator: v, n and uv are parallel per-vertex lists and t holds triangle
        /// indices into v. The collision batch fills only v and t.
        /// </summary>
        internal class Batch
        {
            /// <summary>
            /// Vertex positions, already converted to Unity space.
            /// </summary>
            public readonly List<Vector3> v = new List<Vector3>();
            /// <summary>
            /// Per-vertex normals, parallel to v.
            /// </summary>
            public readonly List<Vector3> n = new List<Vector3>();
            /// <summary>
            /// Per-vertex texture coordinates, parallel to v.
            /// </summary>
            public readonly List<Vector2> uv = new List<Vector2>();
            /// <summary>
            /// Triangle indices into v, three per triangle.
            /// </summary>
            public readonly List<int> t = new List<int>();
        }

        /// <summary>
        /// Where a poster face sits, in map units: center of its bounding rectangle on the wall,
        /// normal facing away from solid, in-wall up vector, and size.
        /// </summary>
        public struct PosterSpot
        {
            /// <summary>
            /// Value taken from PosterSwap for the face's texture.
            /// </summary>
            public string key;
            /// <summary>
            /// Center lies on the wall; normal and up are unit vectors.
            /// </summary>
            public Vector3 center, normal, up;
            /// <summary>
            /// Extents of the face along the wall direction and along up.
            /// </summary>
            public float width, height;
        }

        // Map position/direction (Source coords) to Unity world.
        public static Vector3 Conv(Vector3 s) { return new Vector3(-s.y, s.z, s.x) * Inch; }
        /// <summary>
        /// Same axis swap as Conv without scaling, for normals and directions. Example: map up
        /// (0,0,1) becomes Unity (0,1,0).
        /// </summary>
        public static Vector3 ConvDir(Vector3 s) { return new Vector3(-s.y, s.z, s.x); }

        /// <summary>
        /// Returns null only when SourceFS.Read finds nothing; Parse throws on a file that is not a
        /// BSP, so callers must handle both.
        /// </summary>
        public static SourceMap Load(string bspPath)
        {
            // Byte reads in the file, little-endian as BitConverter gives on common platforms.
            byte[] b = SourceFS.Read(bspPath);
            if (b == null) return null;
            var m = new SourceMap { b = b };
            m.Parse();
            return m;
        }

        /// <summary>
        /// Reads a 32-bit int at byte offset o.
        /// </summary>
        private int I(int o) { return BitConverter.ToInt32(b, o); }
        // Surface-tally key: flags plus texture, so silent drops are diagnosable in the log.
        private void Tally(string k) { int n; Stats.TryGetValue(k, out n); Stats[k] = n + 1; }
        /// <summary>
        /// Reads a 32-bit float at byte offset o.
        /// </summary>
        private float F(int o) { return BitConverter.ToSingle(b, o); }
        /// <summary>
        /// Reads three consecutive floats (12 bytes) as a vector.
        /// </summary>
        private Vector3 V(int o) { return new Vector3(F(o), F(o + 4), F(o + 8)); }

        /// <summary>
        /// Must run before any other member that touches geometry, since it fills lumpOff, verts,
        /// edges, surfEdges and faceLump and mounts the embedded pak.
        /// </summary>
        private void Parse()
        {
            // A file that does not start with the VBSP magic throws instead of returning null.
            if (b[0] != 'V' || b[1] != 'B' || b[2] != 'S' || b[3] != 'P') throw new Exception("not a BSP");
            // Lump directory entries are 16 bytes each, starting at byte 8: offset, length,
            // version, then a four-byte field that is not read.
            for (int i = 0; i < 64; i++)
            {
                // Offset field of entry i.
                lumpOff[i] = I(8 + i * 16);
                // Length field of entry i.
                lumpLen[i] = I(12 + i * 16);
                // Version field; PointSolid uses lump 10's version to pick the leaf record size.
                lumpVer[i] = I(16 + i * 16);
            }

            // Entity lump is text; the regex finds each brace block without nested braces and each
            // "key" "value" pair inside it.
            string ents = Encoding.UTF8.GetString(b, lumpOff[0], lumpLen[0]);
            // One dictionary per block; a repeated key inside a block keeps its last value.
            foreach (Match em in Regex.Matches(ents, "\\{([^{}]*)\\}"))
            {
                // Case-insensitive keys, so "Origin" and "origin" hit the same entry.
                var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Captures each quoted "key" "value" pair inside the block.
                foreach (Match km in Regex.Matches(em.Groups[1].Value, "\"([^\"]*)\"\\s+\"([^\"]*)\""))
                    kv[km.Groups[1].Value] = km.Groups[2].Value;
                // Entities keeps file order; Find below returns the first worldspawn.
                Entities.Add(kv);
            }

            // Bounds are taken only when both keys exist; otherwise the wide defaults stay.
            var ws = Entities.Find(e => Get(e, "classname") == "worldspawn");
            if (ws != null && ws.ContainsKey("world_mins") && ws.ContainsKey("world_maxs"))
            {
                // Bounds drive InWorld culling of faces, props and lights.
                WorldMins = ParseVec(ws["world_mins"]);
                WorldMaxs = ParseVec(ws["world_maxs"]);
            }

            // Vertex lump is pure xyz floats.
            int nVert = lumpLen[3] / 12;
            // Each vertex is three floats, 12 bytes.
            verts = new Vector3[nVert];
            // Vertex i starts at lump offset plus 12 times i.
            for (int i = 0; i < nVert; i++) verts[i] = V(lumpOff[3] + i * 12);

            // Edges are pairs of unsigned 16-bit vertex indices, 4 bytes per edge.
            int nEdge = lumpLen[12] / 4;
            // Row i gets edge i's two vertex indices.
            edges = new int[nEdge, 2];
            for (int i = 0; i < nEdge; i++)
            {
                // First vertex index of edge i.
                edges[i, 0] = BitConverter.ToUInt16(b, lumpOff[12] + i * 4);
                // Second vertex index of edge i.
                edges[i, 1] = BitConverter.ToUInt16(b, lumpOff[12] + i * 4 + 2);
            }

            // Surfedges are signed 32-bit ints, 4 bytes each.
            int nSE = lumpLen[13] / 4;
            // Indexed by a face's firstEdge plus position.
            surfEdges = new int[nSE];
            // Read in file order.
            for (int i = 0; i < nSE; i++) surfEdges[i] = I(lumpOff[13] + i * 4);

            // Uses lump 7 for faces unless it is empty, then lump 58; both are read with the same
            // 56-byte layout.
            faceLump = lumpLen[7] > 0 ? 7 : 58;

            // The embedded pakfile is copied out so SourceFS can mount it; a mount failure is only
            // logged and loading continues without those files.
            var paklump = new byte[lumpLen[40]];
            // Copies lumpLen[40] bytes starting at lumpOff[40].
            Buffer.BlockCopy(b, lumpOff[40], paklump, 0, paklump.Length);
            // Mount errors are caught so the rest of the map still loads.
            try { SourceFS.MountPak(paklump); }
            catch (Exception e) { Plugin.Log.LogWarning("BSP pak: " + e.Message); }
        }

        /// <summary>
        /// Null-tolerant lookup: a null dictionary or a missing key both give null.
        /// </summary>
        public static string Get(Dictionary<string, string> e, string k)
        {
            // Filled by TryGetValue.
            string v;
            // The null check runs before TryGetValue.
            return e != null && e.TryGetValue(k, out v) ? v : null;
        }

        /// <summary>
        /// Parses "x y z" with invariant culture; missing or unparsable parts become 0, so "1 2"
        /// gives (1,2,0) and null or empty gives zero.
        /// </summary>
        public static Vector3 ParseVec(string s)
        {
            // Null or empty input short-circuits to zero.
            if (string.IsNullOrEmpty(s)) return Vector3.zero;
            // Empty entries are dropped, so repeated spaces do not shift parts.
            string[] p = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Part i, or 0 when absent or unparsable.
            float f(int i) { float v; return i < p.Length && float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0; }
            // Missing parts become 0.
            return new Vector3(f(0), f(1), f(2));
        }

        /// <summary>
        /// Strict box test in map units with pad added on each side; with WorldMaxs.x = 1000 and
        /// the default pad, x must be below 1096.
        /// </summary>
        public bool InWorld(Vector3 s, float pad = 96f)
        {
            // All three axes must pass.
            return s.x > WorldMins.x - pad && s.x < WorldMaxs.x + pad
                && s.y > WorldMins.y - pad && s.y < WorldMaxs.y + pad
                && s.z > WorldMins.z - pad && s.z < WorldMaxs.z + pad;
        }

        // QAngle -> Unity rotation: build the forward/up basis from pitch, yaw and roll in
        // map space, then carry it across to Unity axes.
        public static Quaternion ConvAngles(Vector3 ang)
        {
            // Angles arrive in degrees as (pitch, yaw, roll) in x, y, z.
            float pitch = ang.x * Mathf.Deg2Rad, yaw = ang.y * Mathf.Deg2Rad, roll = ang.z * Mathf.Deg2Rad;
            // Sine and cosine of pitch.
            float sp = Mathf.Sin(pitch), cp = Mathf.Cos(pitch);
            // Sine and cosine of yaw.
            float sy = Mathf.Sin(yaw), cy = Mathf.Cos(yaw);
            // Sine and cosine of roll.
            float sr = Mathf.Sin(roll), cr = Mathf.Cos(roll);
            // Pitch is negated into z, so positive pitch tilts forward downward. Example: (0,90,0)
            // gives forward (0,1,0), which ConvDir turns into Unity (-1,0,0).
            Vector3 fwd = new Vector3(cp * cy, cp * sy, -sp);
            // Right vector of the same basis; only forward and up feed LookRotation.
            Vector3 right = new Vector3(sr * sp * cy - cr * sy, sr * sp * sy + cr * cy, sr * cp);
            // With no pitch and roll this is (0,0,1), map up.
            Vector3 up = new Vector3(cr * sp * cy + sr * sy, cr * sp * sy - sr * cy, cr * cp);
            // Both axes are carried into Unity space without scaling before building the rotation.
            return Quaternion.LookRotation(ConvDir(fwd), ConvDir(up));
        }

        public struct BuildResult { public int faces, props, lights, missingProps; }

        // Per-material batches. Faces that can't resolve a material are not drawn.
        public BuildResult Build(Transform root, int layer)
        {
            // Counters start at zero and are filled as faces and props are built.
            var res = new BuildResult();
            // One batch per resolved material; each becomes one GameObject.
            var batches = new Dictionary<Material, Batch>();
            // All collision triangles go into this one batch.
            var solid = new Batch();          // collision: everything solid, one MeshCollider
            // Which bmodel slots are entity brushes (props/lights/triggers), by submodel index.
            var ents = new Dictionary<int, Dictionary<string, string>>();
            // Maps submodel index N to the entity whose model key is "*N"; if several name the
            // same index, the last wins.
            foreach (var e in Entities)
            {
                // Brush entities reference submodels as "*N".
                string mdl = Get(e, "model");
                int mi;
                // Only keys of the form "*N" with a parsable N are recorded.
                if (mdl != null && mdl.StartsWith("*") && int.TryParse(mdl.Substring(1), out mi)) ents[mi] = e;
            }
            // Each model record is 48 bytes; index 0 is the world itself.
            int nModels = lumpLen[14] / 48;

            // Index 0 is the world; higher indices are brush submodels.
            for (int mdlIdx = 0; mdlIdx < nModels; mdlIdx++)
            {
                // When false, AddFace gets a null collision batch, so the faces are drawn but do
                // not collide.
                bool visibleMat = true;
                // The world model has no entity and always gets full processing.
                if (mdlIdx > 0)
                {
                    Dictionary<string, string> ed;
                    // Submodels that no entity references are not built.
                    if (!ents.TryGetValue(mdlIdx, out ed)) continue;
                    // Missing classname becomes empty so the string tests below cannot hit null.
                    string cls = Get(ed, "classname") ?? "";
                    // Train brushes are skipped.
                    if (cls == "func_tanktrain" || cls == "func_tracktrain") continue;
                    // So are brushes parented to a train.
                    if (Trains.Contains(Get(ed, "parentname") ?? "")) continue;
                    // Logic volumes and door brushes produce no geometry here; Doors handles
                    // func_door_rotating separately.
                    if (cls.StartsWith("trigger") || cls.StartsWith("func_areaportal")
                        || cls == "func_door_rotating" || cls == "func_door"
                        || cls == "func_occluder" || cls == "func_vehicleclip"
                        || cls == "func_clip_vphysics" || cls == "func_precipitation" || cls == "func_buyzone")
                        continue;
                    // func_illusionary renders but doesn't collide.
                    if (cls == "func_illusionary") visibleMat = false;
                    // Only func_illusionary faces get the 0.75-unit push; every other submodel
                    // uses 0.
                    pushOut = cls == "func_illusionary" ? 0.75f : 0f;
                }

                // Added to each vertex of the submodel's faces.
                Vector3 entOrigin = mdlIdx > 0 ? ParseVec(Get(ents[mdlIdx], "origin")) : Vector3.zero;

                // Byte offset of this submodel's 48-byte record.
                int ms = lumpOff[14] + mdlIdx * 48;
                // First face index and face count sit at bytes 40 and 44 of the record.
                int firstFace = I(ms + 40), numFaces = I(ms + 44);
                // A func_brush that's all glass is skipped.
                if (mdlIdx > 0 && (Get(ents[mdlIdx], "classname") ?? "") == "func_brush" && AllGlass(firstFace, numFaces))
                    continue;
                // Faces of this submodel are the contiguous range starting at firstFace.
                for (int f = firstFace; f < firstFace + numFaces; f++)
                    if (AddFace(f, entOrigin, batches, visibleMat ? solid : null))
                        res.faces++;
                // Reset so the next submodel starts without a push unless it sets one.
                pushOut = 0f;
            }

            // Numbers meshes for unique names.
            int bi = 0;
            // Iterates every material batch created by AddFace.
            foreach (var kv in batches)
            {
                // Batch for this material.
                var bt = kv.Value;
                // Batches with no vertices get no object.
                if (bt.v.Count == 0) continue;
                // One object per material, named after it.
                var go = new GameObject("BSP " + kv.Key.name);
                // Renderers use the caller's layer.
                go.layer = layer;
                // Parented without keeping world position, so meshes sit in root's local space.
                go.transform.SetParent(root, false);
                // Name suffix makes each mesh unique.
                var mesh = MakeMesh(bt, "bsp" + (bi++));
                // The mesh is handed over as a shared mesh.
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                // Renderer for this material.
                var mr = go.AddComponent<MeshRenderer>();
                // One material per batch, so one submesh.
                mr.sharedMaterial = kv.Key;
                // Two-sided shadows so single-sided map faces still cast from both sides.
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;
                // Unity throws when the tag is not defined in the project; the exception is
                // ignored and the object stays untagged.
                try { go.tag = "Concrete"; } catch { }
            }

            // No collider object is made when nothing collides.
            if (solid.v.Count > 0)
            {
                // Count taken first so only the original triangles are mirrored.
                int n = solid.t.Count;
                // Each triangle is added again with two indices swapped, so every surface collides
                // from both sides; (0,1,2) also gets (0,2,1).
                for (int i = 0; i + 2 < n; i += 3) { solid.t.Add(solid.t[i]); solid.t.Add(solid.t[i + 2]); solid.t.Add(solid.t[i + 1]); }
                // One collider object for all solid faces.
                var go = new GameObject("BSP Collision");
                // Collision uses the caller's layer.
                go.layer = layer;
                // Same local space as the render meshes.
                go.transform.SetParent(root, false);
                // Collision only, no renderer.
                go.AddComponent<MeshCollider>().sharedMesh = MakeMesh(solid, "bspcol");
                // Same tag attempt as the render objects.
                try { go.tag = "Concrete"; } catch { }
            }

            // Props are added after the brush geometry.
            BuildProps(root, layer, ref res);
            // faces and props are set by now; lights stays 0.
            return res;
        }

        /// <summary>
        /// Builds a Unity mesh from a batch; normals and UVs are uploaded only when their counts
        /// match the vertex count, so the collision batch, which has neither, still works.
        /// </summary>
        internal static Mesh MakeMesh(Batch bt, string name)
        {
            // Normals come from the face planes, so just upload them.
            var m = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            // Vertices go in as already converted Unity positions.
            m.SetVertices(bt.v);
            // Uploaded only when every vertex has one.
            if (bt.n.Count == bt.v.Count) m.SetNormals(bt.n);
            // Same count rule as normals.
            if (bt.uv.Count == bt.v.Count) m.SetUVs(0, bt.uv);
            // Single submesh.
            m.SetTriangles(bt.t, 0);
            // Bounds recalculated from the vertices just set.
            m.RecalculateBounds();
            // Tangents need UVs; any failure leaves the mesh without them.
            if (bt.uv.Count == bt.v.Count) try { m.RecalculateTangents(); } catch { }
            // Caller takes ownership of the mesh.
            return m;
        }

        /// <summary>
        /// Texture name lookup: the 32-byte texdata record holds a string-table index at byte 12,
        /// lump 44 maps it to an offset, and lump 43 holds the null-terminated ASCII name there.
        /// </summary>
        private string TexName(int texdata)
        {
            // String-table index for this texdata.
            int ti = I(lumpOff[2] + texdata * 32 + 12);
            // Offset into lump 43.
            int off = I(lumpOff[44] + ti * 4);
            // Start of the name in the file.
            int st = lumpOff[43] + off, en = st;
            while (b[en] != 0) en++;
            // ASCII name without its terminator.
            return Encoding.ASCII.GetString(b, st, en - st);
        }

        /// <summary>
        /// Walks the BSP tree from node 0 down to the leaf containing p (map units) and reports
        /// whether that leaf has the solid contents bit.
        /// </summary>
        private bool PointSolid(Vector3 p)
        {
            // guard caps the walk at 8192 steps.
            int node = 0, guard = 0;
            // A negative child index marks a leaf.
            while (node >= 0 && guard++ < 8192)
            {
                // Node records are 32 bytes: plane index, then front and back child.
                int n = lumpOff[5] + node * 32;
                // Plane records are 20 bytes: normal, then distance.
                int pl = lumpOff[1] + I(n) * 20;
                // Points on the plane or in front take the front child.
                node = Vector3.Dot(V(pl), p) - F(pl + 12) >= 0f ? I(n + 4) : I(n + 8);
            }
            // Child -1 is leaf 0, -2 is leaf 1, and so on.
            int leaf = -1 - node;
            // Leaf records are 56 bytes when lump 10 has version 0, otherwise 32.
            int lsz = lumpVer[10] == 0 ? 56 : 32;
            // Byte offset of this leaf's record.
            int o = lumpOff[10] + leaf * lsz;
            // The contents field is the leaf's first int; the length check stops a read past the
            // file end.
            return o + 4 <= b.Length && (I(o) & 1) != 0;    // CONTENTS_SOLID
        }

        /// <summary>
        /// Turns a poster face into a PosterSpot in map units: centroid, outward normal, in-wall up
        /// and the face's bounding rectangle.
        /// </summary>
        private void RecordPoster(int firstEdge, int numEdges, Vector3 offset, int plane, int side, string key)
        {
            // Face corners with the submodel offset added.
            var verts = new List<Vector3>(numEdges);
            // Same surfedge walk as AddFace.
            for (int i = 0; i < numEdges; i++)
            {
                // Signed surfedge for corner i.
                int se = surfEdges[firstEdge + i];
                // Negative surfedges take the edge's second vertex.
                verts.Add(this.verts[se >= 0 ? edges[se, 0] : edges[-se, 1]] + offset);
            }
            // Plain average of the corners.
            Vector3 c = Vector3.zero;
            // Sum of corners.
            foreach (var v in verts) c += v;
            // Divided by the corner count.
            c /= verts.Count;
            // Plane normal, flipped below when side is set.
            Vector3 n = V(lumpOff[1] + plane * 20);
            // side set means the face uses the back of its plane.
            if (side != 0) n = -n;
            // Flip the normal if it points into solid.
            if (PointSolid(c + n * 2f) && !PointSolid(c - n * 2f)) n = -n;
            // Up is map +Z projected onto the wall. If the wall faces almost straight up or down,
            // map +X is used instead. A squared length under 0.01 triggers the fallback.
            Vector3 up = Vector3.ProjectOnPlane(Vector3.forward, n);
            // Fallback for near-horizontal faces.
            if (up.sqrMagnitude < 0.01f) up = Vector3.ProjectOnPlane(Vector3.right, n);
            // Unit length so dot products give distances.
            up.Normalize();
            // In-wall horizontal axis, at right angles to both normal and up.
            Vector3 wall = Vector3.Cross(n, up).normalized;
            // Running min and max of corner offsets along up (lo, hi) and along wall (vl, vh).
            float lo = float.MaxValue, hi = float.MinValue, vl = float.MaxValue, vh = float.MinValue;
            foreach (var v in verts)
            {
                // Offsets of each corner from the centroid along up and wall.
                float vu = Vector3.Dot(v - c, up), vw = Vector3.Dot(v - c, wall);
                // Vertical extent.
                lo = Mathf.Min(lo, vu); hi = Mathf.Max(hi, vu);
                // Horizontal extent.
                vl = Mathf.Min(vl, vw); vh = Mathf.Max(vh, vw);
            }
            // Re-centres on the rectangle's middle, which differs from the centroid for uneven
            // corner spreads.
            Vector3 ctr = c + up * ((lo + hi) * 0.5f) + wall * ((vl + vh) * 0.5f);
            // Several faces of one poster: keep the first.
            foreach (var p in Posters)
                if (p.key == key && (p.center - ctr).sqrMagnitude < 16f) return;
            // Size is the rectangle's extents in map units.
            Posters.Add(new PosterSpot { key = key, center = ctr, normal = n, up = up,
                width = vh - vl, height = hi - lo });
        }

        /// <summary>
        /// Targetnames of func_tanktrain and func_tracktrain entities, case-insensitive; built on
        /// first use and cached for the object's lifetime.
        /// </summary>
        private HashSet<string> Trains
        {
            get
            {
                // Built once from Entities and reused.
                if (trains != null) return trains;
                // Case-insensitive, so parentname matches ignore case.
                trains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Only the two train classes add names.
                foreach (var e in Entities)
                {
                    // Classname of this entity, empty when missing.
                    string c = Get(e, "classname") ?? "";
                    // Name other entities use to parent to it.
                    string n = Get(e, "targetname");
                    // Trains without a targetname cannot be referenced and are left out.
                    if (c == "func_tanktrain" || c == "func_tracktrain") { if (!string.IsNullOrEmpty(n)) trains.Add(n); }
                }
                // Cached set.
                return trains;
            }
        }

        // Glass is detected per submodel: true when every textured face carries a glass texture.
        private bool AllGlass(int firstFace, int numFaces)
        {
            // An empty range is never glass.
            if (numFaces <= 0) return false;
            // Same face range Build walks.
            for (int f = firstFace; f < firstFace + numFaces; f++)
            {
                // Face record for face f.
                int o = lumpOff[faceLump] + f * 56;
                // Texinfo index at byte 10 of the face record.
                short ti = BitConverter.ToInt16(b, o + 10);
                // Faces without texinfo are ignored, so a range where all faces lack texinfo also
                // returns true.
                if (ti < 0) continue;
                // Texinfo records are 72 bytes; the texdata index is at byte 68.
                int td = I(lumpOff[6] + ti * 72 + 68);
                // One non-glass texture makes the whole submodel non-glass.
                if ((TexName(td) ?? "").IndexOf("glass", StringComparison.OrdinalIgnoreCase) < 0) return false;
            }
            // Every textured face had glass in its name.
            return true;
        }

        /// <summary>
        /// Handles one face and returns true only when it was added to a draw batch; dropped,
        /// poster and collide-only faces return false and are not counted.
        /// </summary>
        private bool AddFace(int f, Vector3 offset, Dictionary<Material, Batch> batches, Batch solid)
        {
            // Face records are 56 bytes: plane (ushort), side (byte), first surfedge (int), edge
            // count, texinfo and dispinfo (shorts).
            int fo = lumpOff[faceLump] + f * 56;
            // Plane index at byte 0.
            ushort plane = BitConverter.ToUInt16(b, fo + 0);
            // Side byte at byte 2.
            byte side = b[fo + 2];
            // First surfedge at byte 4.
            int firstEdge = I(fo + 4);
            // Edge count at byte 8.
            short numEdges = BitConverter.ToInt16(b, fo + 8);
            // Texinfo index at byte 10.
            short ti = BitConverter.ToInt16(b, fo + 10);
            // Displacement index at byte 12.
            short dispInfo = BitConverter.ToInt16(b, fo + 12);
            // Faces without texinfo or with fewer than three corners are dropped uncounted.
            if (ti < 0 || numEdges < 3) return false;

            // Texinfo: two texture axes of four floats at bytes 0 and 16, flags at 64, texdata
            // index at 68.
            int tio = lumpOff[6] + ti * 72;
            // Surface flags word.
            int flags = I(tio + 64);
            // Texdata index for the name and size lookups.
            int texdata = I(tio + 68);

            // Faces with any listed flag bit produce neither geometry nor collision.
            if ((flags & (0x02 | 0x04 | 0x40 | 0x100 | 0x200)) != 0)
            {
                // The tally mask also includes 0x80, so its key shows that bit even though the
                // skip test ignores it.
                Tally("flag" + (flags & (0x02 | 0x04 | 0x40 | 0x80 | 0x100 | 0x200)).ToString("x") + " " + TexName(texdata));
                // Dropped, not counted.
                return false;
            } // SKY2D/SKY, TRIGGER, HINT, SKIP

            // Name used for poster lookup, material lookup and tallies.
            string tex = TexName(texdata);
            // Poster faces are recorded, not drawn.
            string pk = null;
            // The lookup key is the upper-cased name, so PosterSwap keys must be upper case unless
            // the dictionary ignores case.
            if (PosterSwap != null && tex != null && PosterSwap.TryGetValue(tex.ToUpperInvariant(), out pk))
            { RecordPoster(firstEdge, numEdges, offset, plane, side, pk); return false; }
            // With flag 0x80 the material lookup is skipped and the face takes the no-material
            // path.
            bool nomat = (flags & 0x80) != 0;
            // Set by ForWorld for materials it reports as translucent.
            bool translucent = false;
            // Null when the flag is set or ForWorld finds nothing.
            Material mat = nomat ? null : SourceMaterials.ForWorld(tex, out _, out translucent);
            // No-material faces can still collide but are never drawn with their own texture.
            if (nomat || mat == null)
            {
                // Faces without a material still collide when they're solid tool textures or
                // ordinary walls; tool, water and sky textures otherwise don't.
                var tl = tex.ToLowerInvariant();
                // Examples: a texture containing nodraw or clip collides through SolidTool; an
                // ordinary non-tools name collides; one containing water does not.
                bool wall = SolidTool(tex) || (!tl.StartsWith("tools") && !tl.Contains("water") && !tl.Contains("sky"));
                // Needs a collision batch (not func_illusionary) and a flat face; displacements
                // without a material are skipped.
                if (solid != null && dispInfo < 0 && wall)
                { AddCollisionOnly(firstEdge, numEdges, offset, solid); Tally("collide-only " + tex);
                  // Float a visible floor just under every collide-only top facing up.
                  if (NodrawFloorMaterial != null)
                  {
                      // Face normal with side applied; z above 0.7 means the face tilts less than
                      // about 46 degrees from straight up.
                      Vector3 pwn = V(lumpOff[1] + plane * 20); if (side != 0) pwn = -pwn;
                      // Floor is added into a draw batch while this face itself still returns
                      // false.
                      if (pwn.z > 0.7f) AddPlanarFloor(firstEdge, numEdges, offset, batches);
                  }
                }
                else Tally("skipmat " + tex);
                // Not counted as a drawn face.
                return false;
            }
            // Translucent faces are still drawn; the tally only records them.
            if (translucent) Tally("translucent " + TexName(texdata));

            // Texture s axis: xyz direction plus offset in w.
            Vector4 s = new Vector4(F(tio), F(tio + 4), F(tio + 8), F(tio + 12));
            // Texture t axis, same layout.
            Vector4 t = new Vector4(F(tio + 16), F(tio + 20), F(tio + 24), F(tio + 28));
            // Texture width from texdata byte 16, at least 1 so the division below never divides
            // by zero.
            int tw = Math.Max(1, I(lumpOff[2] + texdata * 32 + 16));
            // Height from byte 20, same floor of 1.
            int th = Math.Max(1, I(lumpOff[2] + texdata * 32 + 20));
            // Projects a map-space point onto the texture axes and divides by size; with s =
            // (1,0,0,0) and width 256, x = 128 gives u = 0.5.
            Vector2 texUV(Vector3 p) { return new Vector2((Vector3.Dot(p, (Vector3)s) + s.w) / tw, (Vector3.Dot(p, (Vector3)t) + t.w) / th); }

            // Plane normal in map space.
            Vector3 pn = V(lumpOff[1] + plane * 20);
            // Back-side faces use the reversed normal.
            if (side != 0) pn = -pn;

            // Corners in surfedge order, with the submodel offset added.
            var verts = new List<Vector3>(numEdges);
            // One corner per edge.
            for (int i = 0; i < numEdges; i++)
            {
                // Signed surfedge for corner i.
                int se = surfEdges[firstEdge + i];
                // A negative surfedge walks edge -se backwards, so its second vertex starts the
                // corner.
                int vi = se >= 0 ? edges[se, 0] : edges[-se, 1];
                // Still map units here.
                verts.Add(this.verts[vi] + offset);
            }
            // Push the face slightly away from the solid side.
            if (pushOut > 0f)
            {
                Vector3 pc = Vector3.zero; foreach (var v in verts) pc += v; pc /= verts.Count;
                // Probes 2 units either side of the centroid: if only the front is solid the face
                // moves backward, otherwise forward.
                float dir = PointSolid(pc + pn * 2f) && !PointSolid(pc - pn * 2f) ? -1f : 1f;
                // Every corner moves the same distance along the normal.
                for (int i = 0; i < verts.Count; i++) verts[i] += pn * (pushOut * dir);
            }

            // Centroid after any push, used for the bounds test.
            Vector3 cen = Vector3.zero;
            // Sum of corners.
            foreach (var v in verts) cen += v;
            // Divided by the corner count.
            cen /= verts.Count;
            // Faces whose centroid is outside the world bounds plus 96 units are dropped.
            if (!InWorld(cen))
            {
                // Counted under one key for all such faces.
                Tally("outside");
                // Dropped, not counted.
                return false;
            }

            // Batch for this material.
            Batch bt;
            // Batches are created lazily, one per material.
            if (!batches.TryGetValue(mat, out bt)) batches[mat] = bt = new Batch();

            // Only four-corner faces with a dispinfo index become displacements; others fall
            // through to the flat polygon path.
            if (dispInfo >= 0 && verts.Count == 4)
            {
                // The UV function of this face is passed along so the grid uses the same texture
                // mapping.
                AddDisplacement(dispInfo, verts, bt, solid, texUV);
                // Counted as a drawn face.
                return true;
            }

            // Normal in Unity space, used for every vertex and for the winding test.
            Vector3 n2 = ConvDir(pn).normalized;
            // True for every opaque face and for translucent faces named glass or window. Only
            // those get collision; other translucent faces are drawn but not solid.
            bool collides = !translucent || tex.IndexOf("glass", StringComparison.OrdinalIgnoreCase) >= 0
                || tex.IndexOf("window", StringComparison.OrdinalIgnoreCase) >= 0;

            // Base index of this face's vertices in the draw batch.
            int bv = bt.v.Count;
            // Adds converted position, shared normal and UV for each corner.
            foreach (var v in verts)
            {
                // Converted to Unity space and metres.
                bt.v.Add(Conv(v));
                // Flat shading: every corner gets the plane normal.
                bt.n.Add(n2);
                // UVs are computed from the unconverted map position.
                bt.uv.Add(texUV(v));
            }
            // Base index in the collision batch, read before the corners are added there.
            int sv = solid != null ? solid.v.Count : 0;
            // Collision corners are added only when the face collides, keeping the sv-based
            // indices in step.
            if (solid != null && collides) foreach (var v in verts) solid.v.Add(Conv(v));

            // Fan triangulation from corner 0: n corners give n-2 triangles.
            for (int i = 1; i + 1 < verts.Count; i++)
            {
                // Triangle fan indices.
                int i0 = 0, i1 = i, i2 = i + 1;
                // Positions already in Unity space.
                var p0 = bt.v[bv + i0]; var p1 = bt.v[bv + i1]; var p2 = bt.v[bv + i2];
                // Swaps two corners when the triangle's cross product points against the face
                // normal, so all triangles face the same way.
                if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), n2) < 0f) { int tmp = i1; i1 = i2; i2 = tmp; }
                // Draw triangle uses the same winding the check settled on.
                bt.t.Add(bv + i0); bt.t.Add(bv + i1); bt.t.Add(bv + i2);
                if (solid != null && collides)
                {
                    // Collision triangle uses the same winding as the draw triangle.
                    solid.t.Add(sv + i0); solid.t.Add(sv + i1); solid.t.Add(sv + i2);
                }
            }
            // Counted as a drawn face.
            return true;
        }

        // Visible floor just under a collide-only top, drawn with NodrawFloorMaterial.
        private void AddPlanarFloor(int firstEdge, int numEdges, Vector3 offset, Dictionary<Material, Batch> batches)
        {
            // Corners lowered 0.4 map units below the face, in map space.
            var vs = new List<Vector3>(numEdges);
            for (int i = 0; i < numEdges; i++)
            {
                // Signed surfedge for corner i.
                int se = surfEdges[firstEdge + i];
                // Same corner walk as AddFace, with the small drop added.
                vs.Add(verts[se >= 0 ? edges[se, 0] : edges[-se, 1]] + offset + new Vector3(0, 0, -0.4f));
            }
            // Sum of corners for the centroid test.
            Vector3 c = Vector3.zero; foreach (var v in vs) c += v;
            // Dropped when the centroid is outside the world bounds plus 96 units.
            if (!InWorld(c / vs.Count)) return;
            Batch bt;
            // Floor faces share one batch keyed by NodrawFloorMaterial.
            if (!batches.TryGetValue(NodrawFloorMaterial, out bt)) batches[NodrawFloorMaterial] = bt = new Batch();
            // UVs are planar in map x and y, repeating every 128 units.
            const float scale = 128f;
            // Base index for this face's vertices.
            int bv = bt.v.Count;
            // Every floor vertex gets Unity up, (0,1,0).
            Vector3 n2 = ConvDir(Vector3.forward).normalized;  // map-space up
            // Position is converted; UV uses raw map coordinates, so a corner at x = 256 has u =
            // 2.
            foreach (var v in vs) { bt.v.Add(Conv(v)); bt.n.Add(n2); bt.uv.Add(new Vector2(v.x / scale, v.y / scale)); }
            // Fan from corner 0, with the same winding check as AddFace.
            for (int i = 1; i + 1 < vs.Count; i++)
            {
                int i0 = 0, i1 = i, i2 = i + 1;
                // Swaps two corners when the triangle faces away from up.
                if (Vector3.Dot(Vector3.Cross(bt.v[bv + i1] - bt.v[bv], bt.v[bv + i2] - bt.v[bv]), n2) < 0f) { int tt = i1; i1 = i2; i2 = tt; }
                // Adds the ordered triangle.
                bt.t.Add(bv + i0); bt.t.Add(bv + i1); bt.t.Add(bv + i2);
            }
        }

        // Tool textures that stand for real collision: nodraw, clips, invisible walls,
        // light and bullet blockers.
        private static bool SolidTool(string tex)
        {
            // Matching is on the lower-cased name.
            var t = tex.ToLowerInvariant();
            // Logic and sky volumes never collide.
            if (t.Contains("trigger") || t.Contains("skybox") || t.Contains("areaportal") || t.Contains("hint")
                || t.Contains("skip") || t.Contains("occluder") || t.Contains("fog") || t.Contains("ladder")
                || t.Contains("npcclip") || t.Contains("origin")) return false;
            // The exclusion list is tested first, so a name containing npcclip is rejected even
            // though it also contains clip.
            return t.Contains("nodraw") || t.Contains("clip") || t.Contains("invisible")
                || t.Contains("blocklight") || t.Contains("blockbullets") || t.Contains("toolsblack");
        }

        // Collision twin of a skipped face: AddFace's triangle math without a draw buffer.
        private void AddCollisionOnly(int firstEdge, int numEdges, Vector3 offset, Batch solid)
        {
            // Same corner walk and offset as AddFace, with no push.
            var verts = new List<Vector3>(numEdges);
            for (int i = 0; i < numEdges; i++)
            {
                // Signed surfedge for corner i.
                int se = surfEdges[firstEdge + i];
                // Negative surfedges take the edge's second vertex.
                verts.Add(this.verts[se >= 0 ? edges[se, 0] : edges[-se, 1]] + offset);
            }
            // Sum of corners for the centroid test.
            Vector3 c = Vector3.zero; foreach (var v in verts) c += v;
            // Same bounds rule as drawn faces.
            if (!InWorld(c / verts.Count)) return;
            // Base index in the collision batch.
            int sv = solid.v.Count;
            // Converted to Unity space.
            foreach (var v in verts) solid.v.Add(Conv(v));
            // Fan order with no winding check; Build adds mirrored copies of all collision
            // triangles afterwards.
            for (int i = 1; i + 1 < verts.Count; i++)
            {
                // One fan triangle per pair of neighbouring corners.
                solid.t.Add(sv); solid.t.Add(sv + i); solid.t.Add(sv + i + 1);
            }
        }

        /// <summary>
        /// Builds a displacement as an n×n grid: corners are interpolated bilinearly, each grid
        /// point is moved along its stored direction and distance, and the grid is added to the
        /// draw batch and, when given, the collision batch.
        /// </summary>
        private void AddDisplacement(int di, List<Vector3> corners, Batch bt, Batch solid, Func<Vector3, Vector2> uvf)
        {
            // Dispinfo records are 176 bytes: start position at 0, first displacement vertex index
            // at 12, power at 20.
            int dispOff = lumpOff[26] + di * 176;
            // Start position of the grid in map space.
            Vector3 start = V(dispOff);
            // Index of this grid's first vertex in lump 33.
            int dispVertStart = I(dispOff + 12);
            // Subdivision power of the grid.
            int power = I(dispOff + 20);
            // Grid side length; power 3 gives 9×9 = 81 vertices and 128 triangles.
            int n = (1 << power) + 1;

            // The corner nearest the start position becomes quad[0], so grid rows line up with the
            // stored vertex order.
            int rot = 0; float best = float.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                // Squared distance is enough to find the nearest corner.
                float d = (corners[i] - start).sqrMagnitude;
                if (d < best) { best = d; rot = i; }
            }
            // Corners rotated to begin at the nearest one.
            var quad = new Vector3[4];
            // Keeps the face's corner order, only shifted.
            for (int i = 0; i < 4; i++) quad[i] = corners[(rot + i) % 4];

            // Base index of this grid in the draw batch.
            int bv = bt.v.Count;
            // Base index in the collision batch, or 0 when there is none.
            int sv = solid != null ? solid.v.Count : 0;
            // Displaced map-space positions, one per grid point.
            var grid = new Vector3[n * n];

            // Rows run from quad[0] toward quad[1].
            for (int r = 0; r < n; r++)
            {
                for (int c = 0; c < n; c++)
                {
                    // Column fraction u and row fraction v, each from 0 to 1.
                    float u = (float)c / (n - 1), v = (float)r / (n - 1);
                    // Point along the quad[0]-quad[1] side.
                    Vector3 lowPt = Vector3.Lerp(quad[0], quad[1], v);
                    // Point along the quad[3]-quad[2] side.
                    Vector3 highPt = Vector3.Lerp(quad[3], quad[2], v);
                    // Blend between the two side points.
                    Vector3 basePt = Vector3.Lerp(lowPt, highPt, u);
                    // Displacement vertices are 20 bytes: a direction, then a distance at byte 12.
                    int dvi = lumpOff[33] + (dispVertStart + r * n + c) * 20;
                    // Offset direction for this grid point.
                    Vector3 dn = V(dvi);
                    // Offset length.
                    float dist = F(dvi + 12);
                    // Final position is the flat point moved along the direction by the distance.
                    Vector3 p = basePt + dn * dist;
                    // Grid kept in row-major order.
                    grid[r * n + c] = p;
                    // Converted once and shared by draw and collision batches.
                    Vector3 cp = Conv(p);
                    // Same row-major order as grid.
                    bt.v.Add(cp);
                    // UVs come from the flat base point, so raised terrain keeps the flat face's
                    // texture mapping.
                    bt.uv.Add(uvf(basePt));
                    // Collision gets the same converted positions.
                    if (solid != null) solid.v.Add(cp);
                }
            }

            // Per-vertex normals from the grid neighbours.
            for (int r = 0; r < n; r++)
                for (int c = 0; c < n; c++)
                {
                    // Central differences along columns, clamped at the edges, using the converted
                    // Unity positions.
                    Vector3 du = bt.v[bv + r * n + Math.Min(n - 1, c + 1)] - bt.v[bv + r * n + Math.Max(0, c - 1)];
                    // Same along rows.
                    Vector3 dv = bt.v[bv + Math.Min(n - 1, r + 1) * n + c] - bt.v[bv + Math.Max(0, r - 1) * n + c];
                    // Normal from the two tangents.
                    Vector3 nn = Vector3.Cross(dv, du).normalized;
                    // Normals are forced to point upward in Unity space.
                    if (nn.y < 0) nn = -nn;
                    // One normal per vertex, in grid order.
                    bt.n.Add(nn);
                }

            // One cell per pair of neighbouring rows and columns.
            for (int r = 0; r < n - 1; r++)
                for (int c = 0; c < n - 1; c++)
                {
                    // Top-left index of the cell.
                    int i = r * n + c;
                    // Right, below and diagonal neighbours of index i.
                    int i1 = i + 1, i2 = i + n, i3 = i2 + 1;
                    // Two triangles per cell, each wound against the draw batch's normal at its
                    // first vertex.
                    Tri(bt, bv, i, i2, i1, null, 0);
                    // Second triangle of the cell.
                    Tri(bt, bv, i1, i2, i3, null, 0);
                    if (solid != null)
                    {
                        // The collision batch has no normals, so winding is checked against the
                        // draw batch's positions and normals.
                        Tri(solid, sv, i, i2, i1, bt, bv);
                        // Second collision triangle of the cell.
                        Tri(solid, sv, i1, i2, i3, bt, bv);
                    }
                }
        }

        /// <summary>
        /// Adds one triangle at base bi, swapping two corners when its cross product points against
        /// the reference normal at corner a.
        /// </summary>
        private static void Tri(Batch bt, int bi, int a, int b1, int c, Batch normSrc = null, int normBase = 0)
        {
            // Positions and normals come from normSrc when it is given, otherwise from bt.
            var reference = normSrc ?? bt;
            // Base index matching the reference batch.
            int refi = normSrc != null ? normBase : bi;
            // Corner positions in the reference batch.
            var p0 = reference.v[refi + a]; var p1 = reference.v[refi + b1]; var p2 = reference.v[refi + c];
            // Falls back to Unity up when the reference has no normal for corner a.
            var sn = reference.n.Count > refi + a ? reference.n[refi + a] : Vector3.up;
            // Swap when the triangle faces away from the reference normal.
            if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), sn) < 0f) { int tmp = b1; b1 = c; c = tmp; }
            // Indices are written into bt at bi, even when checked against another batch.
            bt.t.Add(bi + a); bt.t.Add(bi + b1); bt.t.Add(bi + c);
        }

        // --- Static props (sprp lump) + dynamic prop entities. ---
        private void BuildProps(Transform root, int layer, ref BuildResult res)
        {
            // All props go under one child object of root.
            var propsRoot = new GameObject("Props").transform;
            // Parented without keeping world position.
            propsRoot.SetParent(root, false);

            // Static and dynamic props are gathered first, then built in one loop.
            var list = new List<(string model, Vector3 org, Vector3 ang, int skin, bool solid, float scale)>();

            // Static props from the GameLump (lump ID "sprp").
            int gl = lumpOff[35];
            // Number of game lump entries.
            int n = I(gl);
            for (int i = 0; i < n; i++)
            {
                // Directory entries are 16 bytes: id, then flags and version as ushorts at 4 and
                // 6, then file offset and length.
                int id = I(gl + 4 + i * 16);
                // Version changes which fields the entries have.
                int version = BitConverter.ToUInt16(b, gl + 4 + i * 16 + 6);
                // Absolute file offset of this game lump.
                int fileofs = I(gl + 4 + i * 16 + 8);
                // Its length in bytes.
                int fileLen = I(gl + 4 + i * 16 + 12);
                // Only the static-prop game lump is read.
                if (id != 0x73707270) continue;   // 'sprp'

                int p = fileofs; // absolute file offset
                // Model name dictionary: count, then fixed 128-byte null-padded names.
                int nDict = I(p); p += 4;
                string[] mdls = new string[nDict];
                for (int d = 0; d < nDict; d++)
                {
                    // Scans at most 128 bytes for the terminator.
                    int q = p + d * 128, e = q;
                    while (e < q + 128 && b[e] != 0) e++;
                    // ASCII name up to the terminator.
                    mdls[d] = Encoding.ASCII.GetString(b, q, e - q);
                }
                // Skips past all names.
                p += nDict * 128;
                // Skips the leaf list: a count, then one 16-bit index per leaf.
                int nLeaf = I(p); p += 4 + nLeaf * 2;
                // Count of static prop entries.
                int nStatic = I(p); p += 4;
                // Nothing to read in this game lump.
                if (nStatic == 0) continue;
                // Entry size is the remaining length divided by the count, so each version's
                // layout works without a table; 240 bytes left for 3 props gives 80.
                int stride = (fileLen - (p - fileofs)) / nStatic;
                // One entry per static prop.
                for (int i2 = 0; i2 < nStatic; i2++)
                {
                    // Start of entry i2.
                    int e = p + i2 * stride;
                    // Origin, map units.
                    Vector3 org = V(e);
                    // Angles, degrees.
                    Vector3 ang = V(e + 12);
                    // Index into the name dictionary.
                    ushort model = BitConverter.ToUInt16(b, e + 24);
                    // Solid flag byte; nonzero means the prop collides.
                    byte solid = b[e + 30];
                    // Skin at byte 32 from version 4 on.
                    int skin = version >= 4 ? I(e + 32) : 0;
                    float scale = 1f;
                    // From version 11, with entries of at least 80 bytes, scale is read from the
                    // last 4 bytes of the entry.
                    if (version >= 11 && stride >= 80) scale = F(e + stride - 4);
                    // Out-of-range model indices are skipped; a scale of zero or below becomes 1.
                    if (model < mdls.Length) list.Add((mdls[model], org, ang, skin, solid != 0, scale <= 0 ? 1f : scale));
                }
            }

            // Dynamic prop entities.
            foreach (var e in Entities)
            {
                // Classname of this entity, empty when missing.
                string cls = Get(e, "classname") ?? "";
                // prop_dynamic*, prop_physics* and prop_static entities are included.
                if (!cls.StartsWith("prop_dynamic") && !cls.StartsWith("prop_physics") && cls != "prop_static") continue;
                // Trains and anything parented to them are left out, as in Build.
                if (Trains.Contains(Get(e, "parentname") ?? "") || Trains.Contains(Get(e, "targetname") ?? "")) continue;
                string model = Get(e, "model");
                // Brush models ("*N") are not props.
                if (string.IsNullOrEmpty(model) || model.StartsWith("*")) continue;
                int skinIdx;
                // A missing or unparsable skin becomes 0.
                int.TryParse(Get(e, "skin") ?? "0", out skinIdx);
                float scl;
                // A missing key uses "1"; an unparsable value leaves 0, which becomes 1 below.
                float.TryParse(Get(e, "modelscale") ?? "1", NumberStyles.Float, CultureInfo.InvariantCulture, out scl);
                // A missing solid key counts as solid; only "0" turns collision off.
                bool collides = (Get(e, "solid") ?? "6") != "0";
                // Position and angles stay in map units until placement.
                list.Add((model, ParseVec(Get(e, "origin")), ParseVec(Get(e, "angles")), skinIdx, collides, scl <= 0 ? 1f : scl));
            }

            // Distinct model names that could not be loaded.
            var missed = new HashSet<string>();
            int standIns = 0;
            foreach (var pr in list)
            {
                // Props are kept only within 32 units of the world bounds.
                if (!InWorld(pr.org, 32f)) continue;
                string ml = pr.model.ToLowerInvariant();
                // Skybox copies are skipped by name.
                if (ml.Contains("skybox") || ml.Contains("_sky.mdl")) continue;   // skybox3d clones
                // Null when the model cannot be loaded.
                var mod = SourceModels.Prop(pr.model);
                if (mod == null)
                {
                    if (!PropStandIns.Has(pr.model)) { missed.Add(pr.model); continue; }
                    var sgo = new GameObject(Path.GetFileNameWithoutExtension(pr.model) + " (stand-in)");
                    // Same layer as the map.
                    sgo.layer = layer;
                    // Goes under the props root.
                    sgo.transform.SetParent(propsRoot, false);
                    // Same placement as a loaded prop.
                    sgo.transform.localPosition = Conv(pr.org);
                    // Rotation from the map angles.
                    sgo.transform.localRotation = ConvAngles(pr.ang);
                    // Uniform scale from the prop entry.
                    sgo.transform.localScale = Vector3.one * pr.scale;
                    PropStandIns.Build(pr.model, sgo, layer, pr.solid);
                    // Counted as a prop.
                    res.props++; standIns++;
                    continue;
                }

                // Object named after the model file.
                var go = new GameObject(Path.GetFileNameWithoutExtension(pr.model));
                // Same layer as the map.
                go.layer = layer;
                // Goes under the props root.
                go.transform.SetParent(propsRoot, false);
                // Position converted to Unity metres.
                go.transform.localPosition = Conv(pr.org);
                // Rotation from the map angles.
                go.transform.localRotation = ConvAngles(pr.ang);
                // Uniform scale from the prop entry.
                go.transform.localScale = Vector3.one * pr.scale;

                // Parts are scanned in order.
                foreach (var part in mod.parts)
                {
                    // Parts without a mesh are passed over.
                    if (part.mesh == null) continue;
                    // Parts whose bodypart name contains eye are passed over.
                    if (part.bodypart.ToLowerInvariant().Contains("eye")) continue;   // eyeballs
                    // Child object named after the bodypart.
                    var pgo = new GameObject(part.bodypart);
                    // Same layer as the map.
                    pgo.layer = layer;
                    // Child of the prop object.
                    pgo.transform.SetParent(go.transform, false);
                    // StaticFix returns 0 for every model, so the part keeps its own orientation.
                    pgo.transform.localRotation = Quaternion.Euler(0f, StaticFix(mod), 0f);
                    // Mesh filter for the part.
                    var mf = pgo.AddComponent<MeshFilter>();
                    // Shared mesh from the loaded model.
                    mf.sharedMesh = part.mesh;
                    // Renderer for the part.
                    var mr = pgo.AddComponent<MeshRenderer>();
                    // Materials depend on the chosen skin.
                    mr.sharedMaterials = mod.PartMaterials(part, pr.skin);
                    // Parts whose bounds diagonal is 0.35 local units or less get no collider even
                    // when solid.
                    if (pr.solid && part.mesh.bounds.size.magnitude > 0.35f)
                    {
                        // Collider uses the same mesh.
                        var mc = pgo.AddComponent<MeshCollider>();
                        // Assigned as a shared mesh.
                        mc.sharedMesh = part.mesh;
                    }
                    // Stops at the first part that passes the checks above, so each prop gets
                    // exactly one part.
                    break;   // one part each
                }
                // Counted as a prop.
                res.props++;
            }

            // Counts model names, not prop instances.
            res.missingProps = missed.Count;
            if (standIns > 0) Plugin.Log.LogInfo(string.Format("Map props: {0} built as stand-ins (Half-Life 2 content not installed)", standIns));
            // Logged only when some models were missing.
            if (missed.Count > 0) Plugin.Log.LogInfo("Map props not found (skipped): " + string.Join(", ", missed));
        }

        private static float StaticFix(SourceModels.Model m)
        {
            // Yaw in degrees applied to each prop part; 0 for every model.
            return 0f;
        }

        // --- Lights. ---
        public struct MapLight
        {
            /// <summary>
            /// pos is in map units; dir is a map-space unit vector from yaw and pitch.
            /// </summary>
            public Vector3 pos, dir;
            /// <summary>
            /// Channels scaled from 0-255 to 0-1.
            /// </summary>
            public Color color;
            /// <summary>
            /// Brightness is the fourth _light value; cone is set only for spot lights.
            /// </summary>
            public float brightness, cone;
            /// <summary>
            /// True for light_environment.
            /// </summary>
            public bool environment;
        }

        /// <summary>
        /// Map-space light list for light, light_spot and light_environment entities; nothing is
        /// converted to Unity space here.
        /// </summary>
        public List<MapLight> Lights()
        {
            // Result list.
            var outp = new List<MapLight>();
            // Scans every entity.
            foreach (var e in Entities)
            {
                // Classname of this entity, empty when missing.
                string cls = Get(e, "classname") ?? "";
                // Other classes are skipped.
                if (cls != "light" && cls != "light_spot" && cls != "light_environment") continue;
                // Colour and brightness from _light.
                var col = ParseLight(Get(e, "_light"));
                // Angles as pitch, yaw, roll.
                Vector3 ang = ParseVec(Get(e, "angles"));
                // A pitch key overrides the pitch from angles when it parses.
                if (e.ContainsKey("pitch"))
                {
                    // Parse failure keeps the angles value.
                    float pch; if (float.TryParse(e["pitch"], NumberStyles.Float, CultureInfo.InvariantCulture, out pch)) ang.x = pch;
                }
                // Yaw and pitch in radians.
                float y = ang.y * Mathf.Deg2Rad, x = ang.x * Mathf.Deg2Rad;
                // Yaw 90 and pitch 0 give (0,1,0); positive pitch gives positive z.
                Vector3 dir = new Vector3(Mathf.Cos(y) * Mathf.Cos(x), Mathf.Sin(y) * Mathf.Cos(x), Mathf.Sin(x));
                // Stays 0 for non-spot lights.
                float cone = 0;
                // A missing _cone means 45; an unparsable one leaves 0.
                if (cls == "light_spot") float.TryParse(Get(e, "_cone") ?? "45", NumberStyles.Float, CultureInfo.InvariantCulture, out cone);
                // Light position in map units.
                Vector3 lp = ParseVec(Get(e, "origin"));
                // Environment lights are kept wherever they are; others must lie within the world
                // bounds plus 96 units.
                if (cls != "light_environment" && !InWorld(lp, 96f)) continue;
                // Environment flag set from the classname.
                outp.Add(new MapLight { pos = lp, dir = dir, color = col.color, brightness = col.brightness, cone = cone, environment = cls == "light_environment" });
            }
            // List order follows Entities.
            return outp;
        }

        private static (Color color, float brightness) ParseLight(string s)
        {
            // A missing string means "255 255 255 200"; missing parts take the same defaults, so
            // "255 128 0" gets brightness 200.
            string[] p = (s ?? "255 255 255 200").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Value i, or default d when missing or unparsable.
            float f(int i, float d) { float v; return i < p.Length && float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : d; }
            // Colour divided by 255; brightness passed through unchanged.
            return (new Color(f(0, 255) / 255f, f(1, 255) / 255f, f(2, 255) / 255f), f(3, 200f));
        }

        // --- Doors. ---
        public struct DoorSpot
        {
            /// <summary>
            /// Map units; center.z is the bottom of the door.
            /// </summary>
            public Vector3 center;   // map units, z at the door floor
            /// <summary>
            /// Width and height, map units.
            /// </summary>
            public float width, height;
            /// <summary>
            /// Slab direction.
            /// </summary>
            public bool alongX;      // slab runs along X, faces along Y
            /// <summary>
            /// Set on merged and paired doors.
            /// </summary>
            public bool glass;
        }

        /// <summary>
        /// Door openings in map units from func_door_rotating brushes and prop_door_rotating
        /// entities, with neighbouring leaves merged into double doors.
        /// </summary>
        public List<DoorSpot> Doors()
        {
            // Result list.
            var outp = new List<DoorSpot>();
            // Scans every entity.
            foreach (var e in Entities)
            {
                // Only rotating brush doors here; swing props are handled below.
                if (Get(e, "classname") != "func_door_rotating") continue;
                // Brush model reference.
                string mdl = Get(e, "model");
                // Parsed submodel index.
                int mi;
                // Only "*N" model references with a parsable N are used.
                if (mdl == null || !mdl.StartsWith("*") || !int.TryParse(mdl.Substring(1), out mi)) continue;
                // Submodel bounds sit at bytes 0 and 12 of the 48-byte model record.
                int ms = lumpOff[14] + mi * 48;
                // Submodel min and max corners.
                Vector3 mins = V(ms), maxs = V(ms + 12);
                // Entity origin.
                Vector3 ent = ParseVec(Get(e, "origin"));
                // Size on each axis.
                Vector3 dim = maxs - mins;
                // Bounds are offset by the entity origin.
                Vector3 center = ent + (mins + maxs) * 0.5f;
                // Height is dropped to the bottom of the bounds.
                center.z = ent.z + mins.z;
                // Slab runs along the wider horizontal axis; equal extents count as along X.
                bool alongX = dim.x >= dim.y;
                // Plain leaf door, glass not set.
                outp.Add(new DoorSpot
                {
                    center = center,
                    width = Mathf.Max(dim.x, dim.y),
                    height = dim.z,
                    alongX = alongX,
                });
            }
            // Neighbouring leaves in line merge into one double door.
            for (int i = 0; i < outp.Count; i++)
            {
                // Compares door i with every later door.
                for (int j = i + 1; j < outp.Count; j++)
                {
                    // The two candidates.
                    var a = outp[i]; var b = outp[j];
                    // Leaves must share orientation and have bottoms within 8 units.
                    if (a.alongX != b.alongX || Mathf.Abs(a.center.z - b.center.z) > 8f) continue;
                    // Offset from a to b.
                    Vector3 d = b.center - a.center;
                    // Distance along the slab.
                    float gap = a.alongX ? Mathf.Abs(d.x) : Mathf.Abs(d.y);
                    // Offset across the slab.
                    float across = a.alongX ? Mathf.Abs(d.y) : Mathf.Abs(d.x);
                    // Allowed gap is the mean width plus 16; two 48-wide leaves 48 apart pass (48
                    // ≤ 64) and merge into a 96-wide door.
                    if (across > 12f || gap > (a.width + b.width) * 0.5f + 16f) continue;
                    // Merged door replaces entry i: midpoint center, taller height.
                    outp[i] = new DoorSpot { center = (a.center + b.center) * 0.5f, width = gap + (a.width + b.width) * 0.5f,
                        height = Mathf.Max(a.height, b.height), alongX = a.alongX, glass = true };
                    // Second leaf removed from the list.
                    outp.RemoveAt(j);
                    // After j++ the scan restarts at i+1, so the merged door is tested against all
                    // remaining doors.
                    j = i;
                }
            }

            // Swinging door props, paired greedily below.
            var swingers = Entities.FindAll(e => Get(e, "classname") == "prop_door_rotating");
            // Indices already used in a pair.
            var used = new HashSet<int>();
            // Each swing door is used at most once.
            for (int i = 0; i < swingers.Count; i++)
            {
                // Already paired.
                if (used.Contains(i)) continue;
                // Origin of this leaf.
                Vector3 o = ParseVec(Get(swingers[i], "origin"));
                // Index of the partner, -1 when none.
                int mate = -1;
                for (int j = i + 1; j < swingers.Count; j++)
                    if (!used.Contains(j) && Vector3.Distance(o, ParseVec(Get(swingers[j], "origin"))) < 140f) { mate = j; break; }
                // Marked used either way.
                used.Add(i);
                // Pair found.
                if (mate >= 0)
                {
                    // Partner marked used.
                    used.Add(mate);
                    // Partner origin.
                    Vector3 o2 = ParseVec(Get(swingers[mate], "origin"));
                    // Offset between the two leaves.
                    Vector3 d = o2 - o;
                    // Orientation from the dominant horizontal axis of the offset.
                    bool along = Mathf.Abs(d.x) >= Mathf.Abs(d.y);
                    // Paired doors get a fixed 104-unit height and width equal to the hinge
                    // distance plus 8.
                    outp.Add(new DoorSpot { center = (o + o2) * 0.5f, width = d.magnitude + 8f, height = 104f, alongX = along, glass = true });
                }
                else
                {
                    // Lone leaf: slab direction from its yaw.
                    var ang = ParseVec(Get(swingers[i], "angles"));
                    // True when yaw is within about 46 degrees of 0 or 180.
                    bool along = Mathf.Abs(Mathf.Cos(ang.y * Mathf.Deg2Rad)) > 0.7f;
                    // Fixed 56 by 104 units for a single leaf.
                    outp.Add(new DoorSpot { center = o, width = 56f, height = 104f, alongX = along });
                }
            }
            // Brush doors first, then swing doors.
            return outp;
        }

        /// <summary>
        /// Bounds of submodel mi in map units, without any entity origin; false and zero vectors
        /// for an index outside the model lump.
        /// </summary>
        public bool ModelBounds(int mi, out Vector3 mins, out Vector3 maxs)
        {
            // Out parameters are set before the range check.
            mins = maxs = Vector3.zero;
            // Rejects negative indices and indices at or past the model count.
            if (mi < 0 || mi >= lumpLen[14] / 48) return false;
            // Offset of the 48-byte model record.
            int ms = lumpOff[14] + mi * 48;
            // Min and max corners.
            mins = V(ms); maxs = V(ms + 12);
            // Index was in range.
            return true;
        }

        /// <summary>
        /// Origins, in map units, of every entity whose classname equals cls exactly; info_node by
        /// default.
        /// </summary>
        public List<Vector3> Nodes(string cls = "info_node")
        {
            // Result list.
            var outp = new List<Vector3>();
            foreach (var e in Entities)
                if (Get(e, "classname") == cls) outp.Add(ParseVec(Get(e, "origin")));
            // Order follows Entities.
            return outp;
        }
    }
}
