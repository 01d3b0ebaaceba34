using System.Collections.Generic;
using UnityEngine;

namespace LethalFazbear
{
    /// <summary>
    /// Collects boxes and cylinders (in the root's local space) per material and turns them into
    /// one mesh per material at Build, with a collider per footstep tag for the solid pieces.
    /// UVs are in metres from the local coordinates, so textures tile evenly across pieces.
    /// </summary>
    internal class MeshKit
    {
        private readonly Dictionary<Material, SourceMap.Batch> batches = new Dictionary<Material, SourceMap.Batch>();
        private readonly Dictionary<string, SourceMap.Batch> solids = new Dictionary<string, SourceMap.Batch>();
        private readonly Dictionary<Material, Vector2> uvSize = new Dictionary<Material, Vector2>();
        private readonly Dictionary<Material, string> tags = new Dictionary<Material, string>();

        // One texture repeat every uSize metres across and vSize metres up.
        public void SetUV(Material m, float uSize, float vSize) { uvSize[m] = new Vector2(uSize, vSize); }

        // The tag of the collider that this material's solid pieces get (footstep sounds).
        public void SetTag(Material m, string tag) { tags[m] = tag; }

        public void BoxMinMax(Vector3 min, Vector3 max, Material m, bool solid = true)
        {
            Box((min + max) * 0.5f, max - min, m, solid, Quaternion.identity);
        }

        // A box by its centre and full size, turned about its centre.
        public void Box(Vector3 center, Vector3 size, Material m, bool solid, Quaternion rotation)
        {
            Vector3 e = size * 0.5f;
            for (int axis = 0; axis < 3; axis++)
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    // The face's normal, and the two axes across it, in the box's own frame.
                    Vector3 n = Axis(axis) * sign, a = Axis((axis + 1) % 3), b = Axis((axis + 2) % 3);
                    Vector3 c = Vector3.Scale(n, e);
                    Vector3 da = Vector3.Scale(a, e), db = Vector3.Scale(b, e);
                    var quad = new[] { c - da - db, c + da - db, c + da + db, c - da + db };
                    var local = new Vector3[4];
                    var world = new Vector3[4];
                    for (int i = 0; i < 4; i++) { local[i] = center + quad[i]; world[i] = center + rotation * quad[i]; }
                    Quad(world, local, rotation * n, n, m, solid);
                }
        }

        // An upright prism standing on baseCenter.
        public void Cylinder(Vector3 baseCenter, float radius, float height, Material m, bool solid, int sides)
        {
            Vector3 top = baseCenter + Vector3.up * height;
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2f / sides, a1 = (i + 1) * Mathf.PI * 2f / sides;
                Vector3 r0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)), r1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
                var side = new[] { baseCenter + r0 * radius, baseCenter + r1 * radius, top + r1 * radius, top + r0 * radius };
                // Sides unroll around the circumference: u is the arc length, v the height.
                var uv = new[] { new Vector3(a0 * radius, baseCenter.y, 0f), new Vector3(a1 * radius, baseCenter.y, 0f),
                                 new Vector3(a1 * radius, top.y, 0f), new Vector3(a0 * radius, top.y, 0f) };
                Add(side, uv, new[] { r0, r1, r1, r0 }, Vector3.forward, m, solid);
                Add(new[] { baseCenter, baseCenter + r1 * radius, baseCenter + r0 * radius }, null, null, Vector3.down, m, solid);
                Add(new[] { top, top + r0 * radius, top + r1 * radius }, null, null, Vector3.up, m, solid);
            }
        }

        public void Build(Transform root, int layer, string name)
        {
            int i = 0;
            foreach (var kv in batches)
            {
                if (kv.Value.v.Count == 0) continue;
                var go = new GameObject(name + " " + kv.Key.name) { layer = layer };
                go.transform.SetParent(root, false);
                go.AddComponent<MeshFilter>().sharedMesh = SourceMap.MakeMesh(kv.Value, name + (i++));
                go.AddComponent<MeshRenderer>().sharedMaterial = kv.Key;
            }
            // The colliders exist as soon as Build returns, for the NavMesh bake that follows.
            foreach (var kv in solids)
            {
                var go = new GameObject(name + " Collision " + kv.Key) { layer = layer };
                go.transform.SetParent(root, false);
                go.AddComponent<MeshCollider>().sharedMesh = SourceMap.MakeMesh(kv.Value, name + "col" + (i++));
                try { go.tag = kv.Key; } catch { }
            }
            batches.Clear();
            solids.Clear();
        }

        private static Vector3 Axis(int i) { return i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward; }

        // Texture coordinates come from the unturned position on the plane the face lies in.
        private void Quad(Vector3[] world, Vector3[] local, Vector3 normal, Vector3 localNormal, Material m, bool solid)
        {
            var uv = new Vector3[4];
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = local[i];
                uv[i] = Mathf.Abs(localNormal.y) > 0.5f ? new Vector3(p.x, p.z, 0f)
                      : Mathf.Abs(localNormal.x) > 0.5f ? new Vector3(p.z, p.y, 0f) : new Vector3(p.x, p.y, 0f);
            }
            Add(world, uv, new[] { normal, normal, normal, normal }, normal, m, solid);
        }

        // Adds a triangle or quad, wound so that it faces `facing`; uvMetres null = planar from
        // the positions.
        private void Add(Vector3[] p, Vector3[] uvMetres, Vector3[] normals, Vector3 facing, Material m, bool solid)
        {
            if (!batches.TryGetValue(m, out var bt)) batches[m] = bt = new SourceMap.Batch();
            Vector2 size = uvSize.TryGetValue(m, out var s) ? s : Vector2.one;
            bool flip = Vector3.Dot(Vector3.Cross(p[1] - p[0], p[2] - p[0]), normals != null ? normals[0] + normals[1] : facing) < 0f;
            Vector3 n = Vector3.Cross(p[1] - p[0], p[2] - p[0]).normalized * (flip ? -1f : 1f);
            int b0 = bt.v.Count;
            for (int i = 0; i < p.Length; i++)
            {
                bt.v.Add(p[i]);
                bt.n.Add(normals != null ? normals[i] : n);
                Vector3 u = uvMetres != null ? uvMetres[i] : new Vector3(p[i].x, p[i].z, 0f);
                bt.uv.Add(new Vector2(u.x / size.x, u.y / size.y));
            }
            Triangles(bt.t, b0, p.Length, flip);
            if (!solid) return;
            string tag = tags.TryGetValue(m, out var tg) ? tg : "Untagged";
            if (!solids.TryGetValue(tag, out var col)) solids[tag] = col = new SourceMap.Batch();
            int c0 = col.v.Count;
            col.v.AddRange(p);
            Triangles(col.t, c0, p.Length, flip);
        }

        private static void Triangles(List<int> t, int b, int count, bool flip)
        {
            for (int i = 1; i + 1 < count; i++)
            {
                t.Add(b);
                t.Add(b + (flip ? i + 1 : i));
                t.Add(b + (flip ? i : i + 1));
            }
        }
    }
}
