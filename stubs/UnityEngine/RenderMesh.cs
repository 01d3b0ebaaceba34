// Stand-in for UnityEngine.Mesh (with MeshTopology, BoneWeight, CombineInstance, MeshFilter and
// UnityEngine.Rendering.IndexFormat): holds vertex data and index lists per submesh; normals, bounds,
// tangents and combining are computed for real.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Vector4[] tans = new Vector4[0];
        Color[] cols = new Color[0];
        readonly Vector4[][] uvs = new Vector4[8][];
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] binds = new Matrix4x4[0];
        readonly List<int[]> subIdx = new List<int[]> { new int[0] };
        readonly List<MeshTopology> subTopo = new List<MeshTopology> { MeshTopology.Triangles };
        internal readonly List<BlendShape> shapes = new List<BlendShape>();
        Bounds bnds;
        Rendering.IndexFormat idxFormat = Rendering.IndexFormat.UInt16;

        internal sealed class BlendShape
        {
            public string name;
            public readonly List<(float weight, Vector3[] dv, Vector3[] dn, Vector3[] dt)> frames = new();
        }

        public Mesh() { for (int i = 0; i < 8; i++) uvs[i] = new Vector4[0]; }

        // Uncopied views for the other stand-ins (skinning, colliders).
        internal Vector3[] Verts => verts;
        internal Vector3[] Norms => norms;
        internal BoneWeight[] Weights => weights;
        internal Matrix4x4[] Binds => binds;

        public bool isReadable { get; private set; } = true;
        public int vertexCount => verts.Length;
        public Rendering.IndexFormat indexFormat { get => idxFormat; set => idxFormat = value; }
        public Bounds bounds { get => bnds; set => bnds = value; }

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set
            {
                value ??= new Vector3[0];
                if (value.Length > 65535 && idxFormat == Rendering.IndexFormat.UInt16)
                {
                    Debug.LogError($"Mesh.vertices is too large. A mesh may not have more than 65535 vertices when using the 16 bit index format ({name}).");
                    return;
                }
                verts = (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])tans.Clone(); set => tans = value == null ? new Vector4[0] : (Vector4[])value.Clone(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = value == null ? new Color[0] : (Color[])value.Clone(); }
        public Color32[] colors32
        {
            get { var r = new Color32[cols.Length]; for (int i = 0; i < r.Length; i++) r[i] = cols[i]; return r; }
            set { cols = new Color[value?.Length ?? 0]; for (int i = 0; i < cols.Length; i++) cols[i] = value[i]; }
        }
        public Vector2[] uv { get => GetUV2(0); set => SetUV2(0, value); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUV2(1, value); }
        public Vector2[] uv3 { get => GetUV2(2); set => SetUV2(2, value); }
        public Vector2[] uv4 { get => GetUV2(3); set => SetUV2(3, value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = value == null ? new BoneWeight[0] : (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }

        Vector2[] GetUV2(int ch)
        {
            var s = uvs[ch]; var r = new Vector2[s.Length];
            for (int i = 0; i < s.Length; i++) r[i] = new Vector2(s[i].x, s[i].y);
            return r;
        }
        void SetUV2(int ch, IList<Vector2> v)
        {
            var r = new Vector4[v?.Count ?? 0];
            for (int i = 0; i < r.Length; i++) r[i] = new Vector4(v[i].x, v[i].y, 0f, 0f);
            uvs[ch] = r;
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int s = 0; s < subIdx.Count; s++) if (subTopo[s] == MeshTopology.Triangles) all.AddRange(subIdx[s]);
                return all.ToArray();
            }
            set
            {
                if (!IndicesFit(value)) return;
                subIdx.Clear(); subTopo.Clear();
                subIdx.Add(value == null ? new int[0] : (int[])value.Clone()); subTopo.Add(MeshTopology.Triangles);
                RecalculateBounds();
            }
        }

        // As in the engine, indices past the vertices are refused with an error.
        bool IndicesFit(int[] a)
        {
            if (a != null)
                foreach (int i in a)
                    if (i < 0 || i >= verts.Length)
                    {
                        Debug.LogError($"Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: {a.Length}, VertexCount: {verts.Length} ({name})");
                        return false;
                    }
            return true;
        }

        public int subMeshCount
        {
            get => subIdx.Count;
            set
            {
                value = Math.Max(0, value);
                while (subIdx.Count > value) { subIdx.RemoveAt(subIdx.Count - 1); subTopo.RemoveAt(subTopo.Count - 1); }
                while (subIdx.Count < value) { subIdx.Add(new int[0]); subTopo.Add(MeshTopology.Triangles); }
            }
        }

        // vertices
        public void SetVertices(List<Vector3> v) => vertices = v?.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(verts); }
        public void SetNormals(List<Vector3> v) => normals = v?.ToArray();
        public void SetNormals(Vector3[] v) => normals = v;
        public void GetNormals(List<Vector3> into) { into.Clear(); into.AddRange(norms); }
        public void SetTangents(List<Vector4> v) => tangents = v?.ToArray();
        public void SetTangents(Vector4[] v) => tangents = v;
        public void GetTangents(List<Vector4> into) { into.Clear(); into.AddRange(tans); }
        public void SetColors(List<Color> v) => colors = v?.ToArray();
        public void SetColors(Color[] v) => colors = v;
        public void SetColors(List<Color32> v) => colors32 = v?.ToArray();
        public void SetColors(Color32[] v) => colors32 = v;
        public void GetColors(List<Color> into) { into.Clear(); into.AddRange(cols); }
        public void SetBoneWeights(BoneWeight[] w) => boneWeights = w;

        // uv channels (0..7)
        public void SetUVs(int channel, List<Vector2> v) => SetUV2(channel, v);
        public void SetUVs(int channel, Vector2[] v) => SetUV2(channel, v);
        public void SetUVs(int channel, List<Vector3> v)
        {
            var r = new Vector4[v?.Count ?? 0];
            for (int i = 0; i < r.Length; i++) r[i] = new Vector4(v[i].x, v[i].y, v[i].z, 0f);
            uvs[channel] = r;
        }
        public void SetUVs(int channel, List<Vector4> v) => uvs[channel] = v == null ? new Vector4[0] : v.ToArray();
        public void SetUVs(int channel, Vector4[] v) => uvs[channel] = v == null ? new Vector4[0] : (Vector4[])v.Clone();
        public void GetUVs(int channel, List<Vector2> into) { into.Clear(); into.AddRange(GetUV2(channel)); }
        public void GetUVs(int channel, List<Vector4> into) { into.Clear(); into.AddRange(uvs[channel]); }

        // indices
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(tris, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(tris?.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetIndices(List<int> idx, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(idx?.ToArray(), topology, submesh, calculateBounds, baseVertex);
        public void SetIndices(int[] idx, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= subIdx.Count)
            {
                Debug.LogError($"Failed setting triangles. Submesh index is out of bounds ({name}).");
                return;
            }
            var a = idx == null ? new int[0] : (int[])idx.Clone();
            if (baseVertex != 0) for (int i = 0; i < a.Length; i++) a[i] += baseVertex;
            if (!IndicesFit(a)) return;
            subIdx[submesh] = a; subTopo[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => subTopo[submesh] == MeshTopology.Triangles ? (int[])subIdx[submesh].Clone() : new int[0];
        public void GetTriangles(List<int> into, int submesh) { into.Clear(); into.AddRange(GetTriangles(submesh)); }
        public int[] GetIndices(int submesh) => (int[])subIdx[submesh].Clone();
        public void GetIndices(List<int> into, int submesh) { into.Clear(); into.AddRange(subIdx[submesh]); }
        public MeshTopology GetTopology(int submesh) => subTopo[submesh];
        public uint GetIndexCount(int submesh) => (uint)subIdx[submesh].Length;

        /// <summary>
        /// keepVertexLayout is ignored here, while Unity, when it is false, also resets the vertex
        /// attribute layout to its default.
        /// </summary>
        public void Clear(bool keepVertexLayout = true)
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tans = new Vector4[0]; cols = new Color[0];
            for (int i = 0; i < 8; i++) uvs[i] = new Vector4[0];
            weights = new BoneWeight[0];
            for (int s = 0; s < subIdx.Count; s++) subIdx[s] = new int[0];
            shapes.Clear();
            bnds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bnds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 mn = verts[0], mx = verts[0];
            foreach (var v in verts)
            {
                mn = new Vector3(Math.Min(mn.x, v.x), Math.Min(mn.y, v.y), Math.Min(mn.z, v.z));
                mx = new Vector3(Math.Max(mx.x, v.x), Math.Max(mx.y, v.y), Math.Max(mx.z, v.z));
            }
            bnds = new Bounds((mn + mx) * 0.5f, mx - mn);
        }

        IEnumerable<(int a, int b, int c)> AllTriangles()
        {
            for (int s = 0; s < subIdx.Count; s++)
            {
                var ix = subIdx[s];
                if (subTopo[s] == MeshTopology.Triangles)
                    for (int i = 0; i + 2 < ix.Length; i += 3) yield return (ix[i], ix[i + 1], ix[i + 2]);
                else if (subTopo[s] == MeshTopology.Quads)
                    for (int i = 0; i + 3 < ix.Length; i += 4)
                    { yield return (ix[i], ix[i + 1], ix[i + 2]); yield return (ix[i], ix[i + 2], ix[i + 3]); }
            }
        }

        // Face normals weighted by triangle area (the cross product's length), summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var (a, b, c) in AllTriangles())
            {
                Vector3 f = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++)
            {
                float len = n[i].magnitude;
                n[i] = len > 1e-20f ? n[i] / len : Vector3.zero;
            }
            norms = n;
        }

        public void RecalculateTangents()
        {
            int nv = verts.Length;
            var uv0 = uvs[0];
            var tan1 = new Vector3[nv]; var tan2 = new Vector3[nv];
            if (uv0.Length == nv)
                foreach (var (a, b, c) in AllTriangles())
                {
                    Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                    float s1 = uv0[b].x - uv0[a].x, s2 = uv0[c].x - uv0[a].x;
                    float t1 = uv0[b].y - uv0[a].y, t2 = uv0[c].y - uv0[a].y;
                    float d = s1 * t2 - s2 * t1;
                    if (Math.Abs(d) < 1e-20f) continue;
                    float r = 1f / d;
                    Vector3 sdir = (e1 * t2 - e2 * t1) * r, tdir = (e2 * s1 - e1 * s2) * r;
                    tan1[a] += sdir; tan1[b] += sdir; tan1[c] += sdir;
                    tan2[a] += tdir; tan2[b] += tdir; tan2[c] += tdir;
                }
            var t = new Vector4[nv];
            for (int i = 0; i < nv; i++)
            {
                Vector3 nn = i < norms.Length ? norms[i] : Vector3.up;
                Vector3 tt = tan1[i] - nn * Vector3.Dot(nn, tan1[i]);
                if (tt.sqrMagnitude < 1e-20f)
                {
                    tt = Vector3.Cross(nn, Math.Abs(nn.y) < 0.99f ? Vector3.up : Vector3.right);
                    if (tt.sqrMagnitude < 1e-20f) tt = Vector3.right;
                }
                tt = tt.normalized;
                float w = Vector3.Dot(Vector3.Cross(nn, tt), tan2[i]) < 0f ? -1f : 1f;
                t[i] = new Vector4(tt.x, tt.y, tt.z, w);
            }
            tans = t;
        }

        /// <summary>
        /// This stub only clears isReadable and keeps every array readable afterwards, while Unity
        /// uploads the data to the GPU and frees its CPU copy, after which the vertex data can no
        /// longer be read from script.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
        public void MarkDynamic() { }
        /// <summary>
        /// This does nothing in this stub, while Unity reorders the mesh's vertices and indices for
        /// better GPU cache use, which can change the order of vertices and indices that reads
        /// return.
        /// </summary>
        public void Optimize() { }

        // blend shapes
        public int blendShapeCount => shapes.Count;
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var s = shapes.Find(x => x.name == shapeName);
            if (s == null) { s = new BlendShape { name = shapeName }; shapes.Add(s); }
            s.frames.Add((frameWeight, deltaVertices == null ? null : (Vector3[])deltaVertices.Clone(),
                deltaNormals == null ? null : (Vector3[])deltaNormals.Clone(), deltaTangents == null ? null : (Vector3[])deltaTangents.Clone()));
        }
        public string GetBlendShapeName(int shapeIndex) => shapes[shapeIndex].name;
        public int GetBlendShapeIndex(string blendShapeName) => shapes.FindIndex(x => x.name == blendShapeName);
        public int GetBlendShapeFrameCount(int shapeIndex) => shapes[shapeIndex].frames.Count;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => shapes[shapeIndex].frames[frameIndex].weight;
        public void ClearBlendShapes() => shapes.Clear();

        internal void CopyFrom(Mesh o)
        {
            idxFormat = o.idxFormat;
            verts = (Vector3[])o.verts.Clone(); norms = (Vector3[])o.norms.Clone(); tans = (Vector4[])o.tans.Clone();
            cols = (Color[])o.cols.Clone();
            for (int i = 0; i < 8; i++) uvs[i] = (Vector4[])o.uvs[i].Clone();
            weights = (BoneWeight[])o.weights.Clone(); binds = (Matrix4x4[])o.binds.Clone();
            subIdx.Clear(); subTopo.Clear();
            foreach (var s in o.subIdx) subIdx.Add((int[])s.Clone());
            subTopo.AddRange(o.subTopo);
            shapes.Clear();
            foreach (var s in o.shapes)
            {
                var c = new BlendShape { name = s.name };
                c.frames.AddRange(s.frames);
                shapes.Add(c);
            }
            bnds = o.bnds;
        }

        // Real combine: vertices (and normals/tangents) put through each instance's matrix, indices
        // offset; one submesh per instance unless merged.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true, bool hasLightmapData = false)
        {
            // hasLightmapData is never read in this stub, while Unity, when it is true, applies
            // each instance's lightmap scale and offset to the second UV set.
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<Vector4>(); var c = new List<Color>();
            var u = new List<Vector4>[8]; for (int i = 0; i < 8; i++) u[i] = new List<Vector4>();
            var subs = new List<int[]>();
            bool allN = true, allT = true, allC = true; var allU = new bool[8]; for (int i = 0; i < 8; i++) allU[i] = true;
            var merged = new List<int>();
            foreach (var ci in combine)
            {
                var m = ci.mesh;
                if (m == null) continue;
                int baseV = v.Count;
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                Matrix4x4 nmat = mat.inverse.transpose;
                foreach (var p in m.verts) v.Add(mat.MultiplyPoint3x4(p));
                if (m.norms.Length == m.verts.Length) foreach (var p in m.norms) n.Add(nmat.MultiplyVector(p).normalized); else allN = false;
                if (m.tans.Length == m.verts.Length)
                    foreach (var p in m.tans) { var d = mat.MultiplyVector(new Vector3(p.x, p.y, p.z)).normalized; t.Add(new Vector4(d.x, d.y, d.z, p.w)); }
                else allT = false;
                if (m.cols.Length == m.verts.Length) c.AddRange(m.cols); else allC = false;
                for (int i = 0; i < 8; i++) if (m.uvs[i].Length == m.verts.Length) u[i].AddRange(m.uvs[i]); else allU[i] = false;
                int si = Math.Max(0, Math.Min(ci.subMeshIndex, m.subIdx.Count - 1));
                var src = m.subIdx.Count > 0 ? m.subIdx[si] : new int[0];
                var dst = new int[src.Length];
                for (int i = 0; i < src.Length; i++) dst[i] = src[i] + baseV;
                if (mergeSubMeshes) merged.AddRange(dst); else subs.Add(dst);
            }
            if (mergeSubMeshes) subs.Add(merged.ToArray());
            if (v.Count > 65535 && idxFormat == Rendering.IndexFormat.UInt16)
                Debug.LogWarning($"Mesh.CombineMeshes: {v.Count} vertices exceed the 16 bit index format ({name}).");
            verts = v.ToArray();
            norms = allN ? n.ToArray() : new Vector3[0];
            tans = allT ? t.ToArray() : new Vector4[0];
            cols = allC ? c.ToArray() : new Color[0];
            for (int i = 0; i < 8; i++) uvs[i] = allU[i] ? u[i].ToArray() : new Vector4[0];
            weights = new BoneWeight[0]; binds = new Matrix4x4[0]; shapes.Clear();
            subIdx.Clear(); subTopo.Clear();
            foreach (var s in subs) { subIdx.Add(s); subTopo.Add(MeshTopology.Triangles); }
            RecalculateBounds();
        }
    }

    public class MeshFilter : Component
    {
        Mesh shared;
        bool owned;
        public Mesh sharedMesh { get => shared; set { shared = value; owned = false; } }
        // As in the engine, reading .mesh makes a per-filter copy the first time.
        public Mesh mesh
        {
            get
            {
                if (shared == null) return null;
                if (!owned)
                {
                    var c = new Mesh { name = shared.name + " Instance" };
                    c.CopyFrom(shared);
                    shared = c; owned = true;
                }
                return shared;
            }
            set { shared = value; owned = value != null; }
        }
    }
}
