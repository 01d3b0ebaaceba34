// Stand-in for UnityEngine.PrimitiveType and GameObject.CreatePrimitive: builds real cube, sphere,
// capsule, cylinder, plane and quad meshes (the engine's sizes: unit cube, 0.5 radius sphere, capsule and
// cylinder 2 tall, 10 x 10 plane, 1 x 1 quad facing -Z) with a MeshFilter, a MeshRenderer and the
// matching collider.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh is generated by the Builder below at the resolutions listed in
            // PrimitiveMeshes.Get, not taken from the engine's built-in resources, so vertex
            // counts, UV layout and triangle order need not match the engine's primitive meshes.
            var mesh = PrimitiveMeshes.Get(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = PrimitiveMeshes.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube:
                    { var c = go.AddComponent<BoxCollider>(); c.center = Vector3.zero; c.size = Vector3.one; break; }
                case PrimitiveType.Sphere:
                    { var c = go.AddComponent<SphereCollider>(); c.center = Vector3.zero; c.radius = 0.5f; break; }
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    { var c = go.AddComponent<CapsuleCollider>(); c.center = Vector3.zero; c.radius = 0.5f; c.height = 2f; break; }
                default:
                    { var c = go.AddComponent<MeshCollider>(); c.sharedMesh = mesh; break; }
            }
            return go;
        }
    }

    internal static class PrimitiveMeshes
    {
        static readonly Dictionary<PrimitiveType, Mesh> cache = new Dictionary<PrimitiveType, Mesh>();
        static Material defaultMat;

        internal static Material DefaultMaterial
        {
            get
            {
                if (defaultMat == null) defaultMat = new Material(Shader.Find("HDRP/Lit")) { name = "Default-Material" };
                return defaultMat;
            }
        }

        // One shared mesh per type, as the engine's built-in resources are.
        internal static Mesh Get(PrimitiveType t)
        {
            lock (cache)
            {
                if (cache.TryGetValue(t, out var m) && m != null) return m;
                var b = new Builder();
                switch (t)
                {
                    case PrimitiveType.Cube: b.Cube(); break;
                    case PrimitiveType.Sphere: b.Sphere(0.5f, 24, 16); break;
                    case PrimitiveType.Capsule: b.Capsule(0.5f, 2f, 24, 8); break;
                    case PrimitiveType.Cylinder: b.Cylinder(0.5f, 2f, 24); break;
                    case PrimitiveType.Plane: b.Plane(10f, 10); break;
                    default: b.Quad(); break;
                }
                m = b.Build(t.ToString());
                cache[t] = m;
                return m;
            }
        }

        sealed class Builder
        {
            readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int> tri = new List<int>();

            int Add(Vector3 p, Vector3 nn, Vector2 t) { v.Add(p); n.Add(nn); uv.Add(t); return v.Count - 1; }

            // Front faces wind clockwise seen from outside, so Cross(b - a, c - a) points along the
            // outward normal; the order is fixed here against the vertices' normals.
            void Tri(int a, int b, int c)
            {
                Vector3 f = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                if (f.sqrMagnitude < 1e-14f) return;
                if (Vector3.Dot(f, n[a] + n[b] + n[c]) < 0f) { tri.Add(a); tri.Add(c); tri.Add(b); }
                else { tri.Add(a); tri.Add(b); tri.Add(c); }
            }

            internal Mesh Build(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv);
                m.SetTriangles(tri, 0);
                m.RecalculateBounds();
                m.RecalculateTangents();
                return m;
            }

            internal void Quad()
            {
                var nn = new Vector3(0f, 0f, -1f);
                int a = Add(new Vector3(-0.5f, -0.5f, 0f), nn, new Vector2(0f, 0f));
                int b = Add(new Vector3(0.5f, -0.5f, 0f), nn, new Vector2(1f, 0f));
                int c = Add(new Vector3(-0.5f, 0.5f, 0f), nn, new Vector2(0f, 1f));
                int d = Add(new Vector3(0.5f, 0.5f, 0f), nn, new Vector2(1f, 1f));
                Tri(a, d, b); Tri(d, a, c);
            }

            internal void Plane(float size, int cells)
            {
                int row = cells + 1;
                for (int j = 0; j <= cells; j++)
                    for (int i = 0; i <= cells; i++)
                    {
                        float x = size * 0.5f - size * i / cells, z = size * 0.5f - size * j / cells;
                        Add(new Vector3(x, 0f, z), Vector3.up, new Vector2((float)i / cells, (float)j / cells));
                    }
                for (int j = 0; j < cells; j++)
                    for (int i = 0; i < cells; i++)
                    {
                        int a = j * row + i, b = a + 1, c = a + row, d = c + 1;
                        Tri(a, b, d); Tri(a, d, c);
                    }
            }

            internal void Cube()
            {
                Vector3[] axes = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
                foreach (var nn in axes)
                {
                    // Two axes spanning the face.
                    Vector3 u = Math.Abs(nn.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, nn);
                    Vector3 w = Vector3.Cross(nn, u);
                    Vector3 c = nn * 0.5f;
                    int a = Add(c - u * 0.5f - w * 0.5f, nn, new Vector2(0f, 0f));
                    int b = Add(c + u * 0.5f - w * 0.5f, nn, new Vector2(1f, 0f));
                    int d = Add(c + u * 0.5f + w * 0.5f, nn, new Vector2(1f, 1f));
                    int e = Add(c - u * 0.5f + w * 0.5f, nn, new Vector2(0f, 1f));
                    Tri(a, b, d); Tri(a, d, e);
                }
            }

            // Latitude rings from the south pole (-Y) to the north pole, each with a seam vertex.
            internal void Sphere(float r, int lon, int lat)
            {
                int start = v.Count;
                for (int j = 0; j <= lat; j++)
                {
                    double th = Math.PI * j / lat - Math.PI / 2;
                    for (int i = 0; i <= lon; i++)
                    {
                        double ph = 2 * Math.PI * i / lon;
                        var d = new Vector3((float)(Math.Cos(th) * Math.Cos(ph)), (float)Math.Sin(th), (float)(Math.Cos(th) * Math.Sin(ph)));
                        Add(d * r, d, new Vector2((float)i / lon, (float)j / lat));
                    }
                }
                Grid(start, lon, lat);
            }

            void Grid(int start, int lon, int rows)
            {
                int row = lon + 1;
                for (int j = 0; j < rows; j++)
                    for (int i = 0; i < lon; i++)
                    {
                        int a = start + j * row + i, b = a + 1, c = a + row, d = c + 1;
                        Tri(a, b, d); Tri(a, d, c);
                    }
            }

            // Two hemispheres of radius r whose centres sit at ±(height/2 - r), joined by the side.
            internal void Capsule(float r, float height, int lon, int capRings)
            {
                float half = height * 0.5f - r;
                int start = v.Count, rows = 0;
                for (int j = 0; j <= capRings; j++, rows++) Ring(-Math.PI / 2 + (Math.PI / 2) * j / capRings, -half);
                for (int j = 0; j <= capRings; j++, rows++) Ring((Math.PI / 2) * j / capRings, half);
                Grid(start, lon, rows - 1);

                void Ring(double th, float yOff)
                {
                    for (int i = 0; i <= lon; i++)
                    {
                        double ph = 2 * Math.PI * i / lon;
                        var d = new Vector3((float)(Math.Cos(th) * Math.Cos(ph)), (float)Math.Sin(th), (float)(Math.Cos(th) * Math.Sin(ph)));
                        var p = d * r + new Vector3(0f, yOff, 0f);
                        Add(p, d, new Vector2((float)i / lon, (p.y + height * 0.5f) / height));
                    }
                }
            }

            internal void Cylinder(float r, float height, int lon)
            {
                float h = height * 0.5f;
                int start = v.Count;
                for (int j = 0; j <= 1; j++)
                    for (int i = 0; i <= lon; i++)
                    {
                        double ph = 2 * Math.PI * i / lon;
                        var d = new Vector3((float)Math.Cos(ph), 0f, (float)Math.Sin(ph));
                        Add(d * r + new Vector3(0f, j == 0 ? -h : h, 0f), d, new Vector2((float)i / lon, j));
                    }
                Grid(start, lon, 1);
                for (int s = -1; s <= 1; s += 2)
                {
                    var nn = new Vector3(0f, s, 0f);
                    int c = Add(new Vector3(0f, s * h, 0f), nn, new Vector2(0.5f, 0.5f));
                    int first = v.Count;
                    for (int i = 0; i <= lon; i++)
                    {
                        double ph = 2 * Math.PI * i / lon;
                        float x = (float)Math.Cos(ph), z = (float)Math.Sin(ph);
                        Add(new Vector3(x * r, s * h, z * r), nn, new Vector2(0.5f + x * 0.5f, 0.5f + z * 0.5f));
                    }
                    for (int i = 0; i < lon; i++) Tri(c, first + i, first + i + 1);
                }
            }
        }
    }
}
