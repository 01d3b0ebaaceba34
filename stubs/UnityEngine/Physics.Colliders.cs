// Stand-in for UnityEngine.PhysicsModule colliders: Collider, BoxCollider, SphereCollider, CapsuleCollider,
// MeshCollider, CharacterController, and TerrainCollider (TerrainPhysicsModule). Shapes are read from the
// transform at each query (no separate sync step), so Physics.SyncTransforms has nothing left to do.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        bool m_ColEnabled = true;
        internal Bounds m_World;

        static Collider() { Physics.Hook(); }

        public bool enabled { get => m_ColEnabled; set { m_ColEnabled = value; } }
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public Rigidbody attachedRigidbody => m_GameObject != null ? m_GameObject.GetComponentInParent<Rigidbody>() : null;

        // Unity gives empty bounds for a disabled collider or an inactive object.
        public Bounds bounds
        {
            get
            {
                if (!Live) return new Bounds(Vector3.zero, Vector3.zero);
                Prepare();
                return m_World;
            }
        }

        /// <summary>
        /// Works for every shape here, including non-convex mesh colliders, whereas Unity supports
        /// ClosestPoint only on box, sphere, capsule and convex mesh colliders.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) { Prepare(); return Closest(position); }
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Live || ray.direction.sqrMagnitude < 1e-12f) return false;
            Prepare();
            return RayHit(ray.origin, ray.direction.normalized, maxDistance, ref hitInfo);
        }

        internal bool Live => !m_Destroyed && m_ColEnabled && m_GameObject != null && m_GameObject.activeInHierarchy;

        // ---- shape interface (world space; Prepare reads the transform and rebuilds the world shape when the
        // transform or the shape's values changed) ----
        Matrix4x4 m_CacheMatrix;
        int m_CacheVer = -1;
        internal int m_ShapeVer;
        internal bool m_Fit;

        // A shape added to an object with a mesh fits itself to that mesh once, as in the engine, unless it was set
        // first: the mesh to fit to, or null.
        internal Mesh FitMesh()
        {
            if (m_Fit) return null;
            m_Fit = true; m_ShapeVer++;
            var mf = m_GameObject.GetComponent<MeshFilter>();
            return mf != null ? mf.sharedMesh : null;
        }
        internal void Prepare()
        {
            var m = transform.localToWorldMatrix;
            if (m_CacheVer == m_ShapeVer && Geo.SameMatrix(m, m_CacheMatrix)) return;
            m_CacheMatrix = m; m_CacheVer = m_ShapeVer;
            Build(m);
        }
        internal virtual void Build(Matrix4x4 m) { m_World = new Bounds(m.MultiplyPoint3x4(Vector3.zero), Vector3.zero); }
        internal virtual bool RayHit(Vector3 o, Vector3 d, float max, ref RaycastHit hit) => false;
        internal virtual Vector3 Closest(Vector3 p) => p;
        internal virtual bool HitSphere(Vector3 c, float r) => false;
        internal virtual bool HitCapsule(Vector3 a, Vector3 b, float r) => false;
        internal virtual bool HitBox(in Obb q) => false;
        // Pair test for trigger contacts; the default is the world boxes (used for mesh against mesh).
        internal virtual bool HitCollider(Collider other) => m_World.Intersects(other.m_World) && other.HitWorldBox(m_World);
        internal bool HitWorldBox(Bounds b) => HitBox(new Obb { c = b.center, u0 = Vector3.right, u1 = Vector3.up, u2 = Vector3.forward, e0 = b.extents.x, e1 = b.extents.y, e2 = b.extents.z });

        internal bool Fill(ref RaycastHit hit, Vector3 o, Vector3 d, float t, Vector3 n)
        {
            hit.m_Collider = this; hit.point = o + d * t; hit.normal = n.normalized; hit.distance = t;
            hit.triangleIndex = -1; hit.barycentricCoordinate = Vector3.zero;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 m_Center, m_Size = Vector3.one;
        internal Obb m_Box;

        public Vector3 center { get => m_Center; set { m_Center = value; m_Fit = true; m_ShapeVer++; } }
        public Vector3 size { get => m_Size; set { m_Size = value; m_Fit = true; m_ShapeVer++; } }

        // A box added to an object with a mesh takes the mesh's bounds, as in the engine.
        void Awake()
        {
            var mesh = FitMesh();
            if (mesh != null) { var b = mesh.bounds; m_Center = b.center; m_Size = b.size; }
        }

        internal override void Build(Matrix4x4 m) { m_Box = Obb.From(m, m_Center, m_Size); m_World = m_Box.Aabb(); }
        internal override bool RayHit(Vector3 o, Vector3 d, float max, ref RaycastHit hit) =>
            Geo.RayObb(o, d, m_Box, max, out var t, out var n) && Fill(ref hit, o, d, t, n);
        internal override Vector3 Closest(Vector3 p) => Geo.ClosestOnObb(p, m_Box);
        internal override bool HitSphere(Vector3 c, float r) => (Geo.ClosestOnObb(c, m_Box) - c).sqrMagnitude <= r * r;
        internal override bool HitCapsule(Vector3 a, Vector3 b, float r) { var box = m_Box; return Geo.SegmentDistance(a, b, p => Geo.ClosestOnObb(p, box)) <= r; }
        internal override bool HitBox(in Obb q) => Geo.ObbObb(m_Box, q);
        internal override bool HitCollider(Collider other) => other.HitBox(m_Box);
    }

    public class SphereCollider : Collider
    {
        Vector3 m_Center; float m_Radius = 0.5f;
        internal Vector3 m_C; internal float m_R;

        public Vector3 center { get => m_Center; set { m_Center = value; m_Fit = true; m_ShapeVer++; } }
        public float radius { get => m_Radius; set { m_Radius = value; m_Fit = true; m_ShapeVer++; } }

        void Awake()
        {
            var mesh = FitMesh();
            if (mesh != null) { var b = mesh.bounds; m_Center = b.center; m_Radius = Mathf.Max(b.extents.x, Mathf.Max(b.extents.y, b.extents.z)); }
        }

        internal override void Build(Matrix4x4 m)
        {
            m_C = m.MultiplyPoint3x4(m_Center);
            m_R = Mathf.Abs(m_Radius) * Mathf.Max(Geo.ColumnLength(m, 0), Mathf.Max(Geo.ColumnLength(m, 1), Geo.ColumnLength(m, 2)));
            m_World = new Bounds(m_C, Vector3.one * (2f * m_R));
        }
        internal override bool RayHit(Vector3 o, Vector3 d, float max, ref RaycastHit hit) =>
            Geo.RaySphere(o, d, m_C, m_R, max, out var t, out var n) && Fill(ref hit, o, d, t, n);
        internal override Vector3 Closest(Vector3 p) { var v = p - m_C; return v.sqrMagnitude <= m_R * m_R ? p : m_C + v.normalized * m_R; }
        internal override bool HitSphere(Vector3 c, float r) => (c - m_C).sqrMagnitude <= (r + m_R) * (r + m_R);
        internal override bool HitCapsule(Vector3 a, Vector3 b, float r) => (Geo.ClosestOnSegment(m_C, a, b) - m_C).sqrMagnitude <= (r + m_R) * (r + m_R);
        internal override bool HitBox(in Obb q) => (Geo.ClosestOnObb(m_C, q) - m_C).sqrMagnitude <= m_R * m_R;
        internal override bool HitCollider(Collider other) => other.HitSphere(m_C, m_R);
    }

    public class CapsuleCollider : Collider
    {
        Vector3 m_Center; float m_Radius = 0.5f, m_Height = 2f; int m_Direction = 1;
        internal Vector3 m_A, m_B; internal float m_R;

        public Vector3 center { get => m_Center; set { m_Center = value; m_Fit = true; m_ShapeVer++; } }
        public float radius { get => m_Radius; set { m_Radius = value; m_Fit = true; m_ShapeVer++; } }
        public float height { get => m_Height; set { m_Height = value; m_Fit = true; m_ShapeVer++; } }
        public int direction { get => m_Direction; set { m_Direction = value; m_Fit = true; m_ShapeVer++; } }

        void Awake()
        {
            var mesh = FitMesh();
            if (mesh != null)
            {
                var b = mesh.bounds;
                m_Center = b.center; m_Height = b.size.y; m_Radius = Mathf.Max(b.extents.x, b.extents.z);
            }
        }

        internal override void Build(Matrix4x4 m) => CapsuleWorld(m, m_Center, m_Radius, m_Height, m_Direction, out m_A, out m_B, out m_R, out m_World);

        internal static void CapsuleWorld(Matrix4x4 m, Vector3 center, float radius, float height, int dir, out Vector3 a, out Vector3 b, out float r, out Bounds world)
        {
            dir = Mathf.Clamp(dir, 0, 2);
            float s0 = Geo.ColumnLength(m, 0), s1 = Geo.ColumnLength(m, 1), s2 = Geo.ColumnLength(m, 2);
            float along = dir == 0 ? s0 : dir == 1 ? s1 : s2;
            float across = dir == 0 ? Mathf.Max(s1, s2) : dir == 1 ? Mathf.Max(s0, s2) : Mathf.Max(s0, s1);
            r = Mathf.Abs(radius) * across;
            float half = Mathf.Max(0f, Mathf.Abs(height) * along * 0.5f - r);
            Vector3 axisLocal = dir == 0 ? Vector3.right : dir == 1 ? Vector3.up : Vector3.forward;
            Vector3 c = m.MultiplyPoint3x4(center), ax = m.MultiplyVector(axisLocal);
            ax = ax.sqrMagnitude > 1e-18f ? ax.normalized : axisLocal;
            a = c - ax * half; b = c + ax * half;
            world = new Bounds(c, Vector3.zero);
            world.Encapsulate(new Bounds(a, Vector3.one * (2f * r)));
            world.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
        }

        internal override bool RayHit(Vector3 o, Vector3 d, float max, ref RaycastHit hit) =>
            Geo.RayCapsule(o, d, m_A, m_B, m_R, max, out var t, out var n) && Fill(ref hit, o, d, t, n);
        internal override Vector3 Closest(Vector3 p) { var s = Geo.ClosestOnSegment(p, m_A, m_B); var v = p - s; return v.sqrMagnitude <= m_R * m_R ? p : s + v.normalized * m_R; }
        internal override bool HitSphere(Vector3 c, float r) => (Geo.ClosestOnSegment(c, m_A, m_B) - c).sqrMagnitude <= (r + m_R) * (r + m_R);
        internal override bool HitCapsule(Vector3 a, Vector3 b, float r) => Geo.SegmentSegment(a, b, m_A, m_B) <= r + m_R;
        internal override bool HitBox(in Obb q) { var box = q; return Geo.SegmentDistance(m_A, m_B, p => Geo.ClosestOnObb(p, box)) <= m_R; }
        internal override bool HitCollider(Collider other) => other.HitCapsule(m_A, m_B, m_R);
    }

    public class MeshCollider : Collider
    {
        Mesh m_Mesh;
        TriTree m_Tree;                       // replaced, never changed, when the mesh or pose changes
        Mesh m_TreeMesh; int m_TreeVerts = -1; Matrix4x4 m_TreeMatrix;

        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_Fit = true; m_Tree = null; m_ShapeVer++; } }
        /// <summary>
        /// Only stored: every test on this collider uses the mesh's own triangles, whereas Unity
        /// uses a convex hull when it is set. Two mesh colliders are tested here by their world
        /// boxes, while Unity gives no contact between two non-convex ones.
        /// </summary>
        public bool convex { get; set; }

        // A mesh collider added next to a MeshFilter takes its mesh, as in the engine.
        void Awake()
        {
            var mesh = FitMesh();
            if (mesh != null) m_Mesh = mesh;
        }

        internal override void Build(Matrix4x4 m)
        {
            if (m_Mesh == null) { m_Tree = null; m_World = new Bounds(m.MultiplyPoint3x4(Vector3.zero), Vector3.zero); return; }
            var tree = m_Tree;
            if (tree == null || !ReferenceEquals(m_TreeMesh, m_Mesh) || m_TreeVerts != m_Mesh.vertexCount || !Geo.SameMatrix(m_TreeMatrix, m))
            {
                var verts = m_Mesh.vertices;
                var tris = m_Mesh.triangles;
                for (int i = 0; i < verts.Length; i++) verts[i] = m.MultiplyPoint3x4(verts[i]);
                tree = new TriTree(verts, tris);
                m_Tree = tree; m_TreeMesh = m_Mesh; m_TreeVerts = verts.Length; m_TreeMatrix = m;
            }
            m_World = tree.bounds;
        }

        internal override bool RayHit(Vector3 o, Vector3 d, float max, ref RaycastHit hit)
        {
            var tree = m_Tree;
            if (tree == null || !tree.Raycast(o, d, max, Physics.queriesHitBackfaces, out var t, out var tri, out var u, out var v)) return false;
            Vector3 a = tree.v[tree.tri[3 * tri]], b = tree.v[tree.tri[3 * tri + 1]], c = tree.v[tree.tri[3 * tri + 2]];
            var n = Vector3.Cross(b - a, c - a);
            if (Vector3.Dot(n, d) > 0f) n = -n;
            Fill(ref hit, o, d, t, n);
            hit.triangleIndex = tri;
            hit.barycentricCoordinate = new Vector3(1f - u - v, u, v);
            return true;
        }

        internal override Vector3 Closest(Vector3 p) => m_Tree != null ? m_Tree.Closest(p) : p;
        // Against a primitive the primitive's exact test runs over this mesh's triangles.
        internal override bool HitCollider(Collider other) =>
            other is MeshCollider || other is TerrainCollider || other.GetType() == typeof(Collider) ? base.HitCollider(other) : other.HitCollider(this);

        internal override bool HitSphere(Vector3 c, float r)
        {
            var tree = m_Tree; if (tree == null) return false;
            var e = Vector3.one * r;
            return tree.Any(c - e, c + e, (a, b, d) => (Geo.ClosestOnTri(c, a, b, d) - c).sqrMagnitude <= r * r);
        }

        internal override bool HitCapsule(Vector3 p0, Vector3 p1, float r)
        {
            var tree = m_Tree; if (tree == null) return false;
            var e = Vector3.one * r;
            return tree.Any(Vector3.Min(p0, p1) - e, Vector3.Max(p0, p1) + e,
                (a, b, d) => Geo.SegmentDistance(p0, p1, p => Geo.ClosestOnTri(p, a, b, d)) <= r);
        }

        internal override bool HitBox(in Obb q)
        {
            var tree = m_Tree; if (tree == null) return false;
            var box = q; var ab = q.Aabb();
            return tree.Any(ab.min, ab.max, (a, b, d) => Geo.TriObb(a, b, d, box));
        }
    }

    // The terrain's height field is not kept by the stand-in, so a terrain collider has no shape to hit.
    public class TerrainCollider : Collider { }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    // A vertical capsule moved by Move: it stops at walls, steps up to stepOffset, lands on floors and stops at
    // ceilings (rays against the solid colliders outside its own object).
    public class CharacterController : Collider
    {
        internal Vector3 m_A, m_B; internal float m_R;

        float m_Height = 2f, m_Radius = 0.5f; Vector3 m_Center;
        public float height { get => m_Height; set { m_Height = value; m_ShapeVer++; } }
        public float radius { get => m_Radius; set { m_Radius = value; m_ShapeVer++; } }
        public Vector3 center { get => m_Center; set { m_Center = value; m_ShapeVer++; } }
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }

        internal override void Build(Matrix4x4 m) => CapsuleCollider.CapsuleWorld(m, m_Center, m_Radius, m_Height, 1, out m_A, out m_B, out m_R, out m_World);
        internal override bool RayHit(Vector3 o, Vector3 d, float max, ref RaycastHit hit) =>
            Geo.RayCapsule(o, d, m_A, m_B, m_R, max, out var t, out var n) && Fill(ref hit, o, d, t, n);
        internal override Vector3 Closest(Vector3 p) { var s = Geo.ClosestOnSegment(p, m_A, m_B); var v = p - s; return v.sqrMagnitude <= m_R * m_R ? p : s + v.normalized * m_R; }
        internal override bool HitSphere(Vector3 c, float r) => (Geo.ClosestOnSegment(c, m_A, m_B) - c).sqrMagnitude <= (r + m_R) * (r + m_R);
        internal override bool HitCapsule(Vector3 a, Vector3 b, float r) => Geo.SegmentSegment(a, b, m_A, m_B) <= r + m_R;
        internal override bool HitBox(in Obb q) { var box = q; return Geo.SegmentDistance(m_A, m_B, p => Geo.ClosestOnObb(p, box)) <= m_R; }
        internal override bool HitCollider(Collider other) => other.HitCapsule(m_A, m_B, m_R);

        bool Cast(Vector3 from, Vector3 dir, float len, out RaycastHit hit)
        {
            var self = transform;
            return Physics.RaycastWhere(from, dir, len, c => !c.isTrigger && c != this && !c.transform.IsChildOf(self) &&
                !Physics.GetIgnoreLayerCollision(c.gameObject.layer, gameObject.layer), out hit);
        }

        public CollisionFlags Move(Vector3 motion)
        {
            var flags = CollisionFlags.None;
            if (!Live) return flags;
            var t = transform;
            Vector3 start = t.position, pos = start;
            float hgt = Mathf.Max(height, 2f * radius);
            float FeetOffset() => center.y - hgt * 0.5f;
            float walkY = Mathf.Cos(slopeLimit * Mathf.Deg2Rad) - 1e-4f;

            var flat = new Vector3(motion.x, 0f, motion.z);
            float fl = flat.magnitude;
            if (fl > 1e-6f)
            {
                Vector3 dir = flat / fl; float allowed = fl;
                float feet = pos.y + FeetOffset();
                foreach (float h in new[] { Mathf.Min(stepOffset + 0.02f, hgt * 0.5f), hgt * 0.5f, hgt - radius * 0.5f })
                {
                    var from = new Vector3(pos.x + center.x, feet + h, pos.z + center.z);
                    if (Cast(from, dir, fl + radius + skinWidth, out var hit) && hit.normal.y < walkY)
                        allowed = Mathf.Min(allowed, Mathf.Max(0f, hit.distance - radius - skinWidth));
                }
                if (allowed < fl - 1e-5f) flags |= CollisionFlags.Sides;
                // The controller stops short of the nearest steep hit, and the blocked part of the
                // motion is dropped, while Unity's controller slides along the surface it meets.
                pos += dir * allowed;
            }

            float dy = motion.y;
            float feetY = pos.y + FeetOffset();
            bool grounded = false;
            if (dy <= 0f)
            {
                var from = new Vector3(pos.x + center.x, feetY + stepOffset + 0.01f, pos.z + center.z);
                float len = stepOffset + 0.01f - dy + skinWidth;
                if (Cast(from, Vector3.down, len, out var hit) && hit.point.y >= feetY + dy - skinWidth)
                {
                    pos.y += Mathf.Max(hit.point.y, feetY + dy) - feetY;
                    grounded = true; flags |= CollisionFlags.Below;
                }
                else pos.y += dy;
            }
            else
            {
                var from = new Vector3(pos.x + center.x, feetY + hgt - 0.01f, pos.z + center.z);
                if (Cast(from, Vector3.up, dy + skinWidth + 0.01f, out var hit)) { dy = Mathf.Max(0f, hit.distance - skinWidth - 0.01f); flags |= CollisionFlags.Above; }
                pos.y += dy;
            }
            t.position = pos;
            isGrounded = grounded;
            collisionFlags = flags;
            float dt = Time.deltaTime;
            velocity = dt > 0f ? (pos - start) / dt : Vector3.zero;
            return flags;
        }
    }
}
