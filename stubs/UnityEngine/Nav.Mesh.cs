// Stand-in for UnityEngine.AI (AIModule): NavMesh queries over the built navmesh data, NavMeshHit, NavMeshPath,
// agent type settings, NavMeshData, NavMeshObstacle, OffMeshLink and the enums. A built area is the box its
// geometry covers; SamplePosition snaps a point in it down onto that geometry (a ray), CalculatePath answers a
// straight line, cut short where it enters a carving obstacle.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }
    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance = 0, LowQualityObstacleAvoidance = 1, MedQualityObstacleAvoidance = 2,
        GoodQualityObstacleAvoidance = 3, HighQualityObstacleAvoidance = 4
    }
    public enum NavMeshCollectGeometry { RenderMeshes = 0, PhysicsColliders = 1 }
    public enum NavMeshObstacleShape { Capsule = 0, Box = 1 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
        public float minRegionArea { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
        public bool overrideTileSize { get; set; }
        public int tileSize { get; set; }
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
        public int[] areas;
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] m_Corners = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners => (Vector3[])m_Corners.Clone();
        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = Math.Min(results.Length, m_Corners.Length);
            Array.Copy(m_Corners, results, n);
            return n;
        }
        public void ClearCorners() => m_Corners = new Vector3[0];
        internal void Set(NavMeshPathStatus s, params Vector3[] c) { status = s; m_Corners = c; }
    }

    // Baked navigation data: the world box it covers, its area and agent type, and the solid colliders it was
    // built from (kept in an XZ grid so a sample only rays against the ones under it).
    public sealed class NavMeshData : Object
    {
        internal int m_AgentTypeID, m_Area;
        internal Bounds m_Bounds;
        internal bool m_HasArea;
        internal Collider[] m_Geometry = new Collider[0];
        readonly Dictionary<(int, int), List<Collider>> m_Grid = new Dictionary<(int, int), List<Collider>>();
        readonly List<Collider> m_Big = new List<Collider>();
        const float Cell = 4f;

        public NavMeshData() { }
        public NavMeshData(int agentTypeID) { m_AgentTypeID = agentTypeID; }
        public Bounds sourceBounds => m_Bounds;

        internal void SetArea(Bounds area, List<Collider> geometry)
        {
            m_Bounds = area; m_HasArea = true;
            m_Geometry = geometry.ToArray();
            m_Grid.Clear(); m_Big.Clear();
            foreach (var c in m_Geometry)
            {
                var b = c.m_World;
                int x0 = Mathf.FloorToInt(b.min.x / Cell), x1 = Mathf.FloorToInt(b.max.x / Cell);
                int z0 = Mathf.FloorToInt(b.min.z / Cell), z1 = Mathf.FloorToInt(b.max.z / Cell);
                if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > 64) { m_Big.Add(c); continue; }
                for (int x = x0; x <= x1; x++)
                    for (int z = z0; z <= z1; z++)
                    {
                        if (!m_Grid.TryGetValue((x, z), out var l)) m_Grid[(x, z)] = l = new List<Collider>();
                        l.Add(c);
                    }
            }
        }

        internal IEnumerable<Collider> Under(Vector3 p)
        {
            if (m_Grid.TryGetValue((Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.z / Cell)), out var l))
                foreach (var c in l) yield return c;
            foreach (var c in m_Big) yield return c;
        }
    }

    public struct NavMeshDataInstance
    {
        internal int m_Id;
        public bool valid => NavMesh.IsLive(m_Id);
        public Object owner
        {
            get => NavMesh.OwnerOf(m_Id);
            set => NavMesh.SetOwner(m_Id, value);
        }
        public void Remove() => NavMesh.RemoveNavMeshData(this);
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        sealed class Entry { public int id; public NavMeshData data; public Object owner; }
        static readonly List<Entry> s_Entries = new List<Entry>();
        static int s_NextId;
        static readonly List<NavMeshBuildSettings> s_Settings = new List<NavMeshBuildSettings>
        {
            new NavMeshBuildSettings { agentTypeID = 0, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f, minRegionArea = 2f, voxelSize = 0.1666667f, tileSize = 256 }
        };
        static int s_NextAgentType = 1;

        // How far from a path end a point may lie and still count as on the navmesh.
        internal const float QueryExtent = 2f;

        // ---- data ----
        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData == null) return default;
            var e = new Entry { id = ++s_NextId, data = navMeshData };
            s_Entries.Add(e);
            return new NavMeshDataInstance { m_Id = e.id };
        }
        public static void RemoveNavMeshData(NavMeshDataInstance handle) => s_Entries.RemoveAll(e => e.id == handle.m_Id);
        public static void RemoveAllNavMeshData() => s_Entries.Clear();

        internal static bool IsLive(int id) { foreach (var e in Live()) if (e.id == id) return true; return false; }
        internal static Object OwnerOf(int id) { foreach (var e in s_Entries) if (e.id == id) return e.owner; return null; }
        internal static void SetOwner(int id, Object owner) { foreach (var e in s_Entries) if (e.id == id) e.owner = owner; }

        // Entries whose data or owner was destroyed are dropped (e.g. after StubEngine.Reset).
        static List<Entry> Live()
        {
            s_Entries.RemoveAll(e => e.data == null || ((object)e.owner != null && e.owner == null));
            return s_Entries;
        }

        // ---- agent types ----
        public static int GetSettingsCount() => s_Settings.Count;
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => s_Settings[index];
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID)
        {
            foreach (var s in s_Settings) if (s.agentTypeID == agentTypeID) return s;
            return new NavMeshBuildSettings { agentTypeID = -1 };
        }
        public static NavMeshBuildSettings CreateSettings()
        {
            var s = s_Settings[0];
            s.agentTypeID = s_NextAgentType++;
            s_Settings.Add(s);
            return s;
        }
        public static void RemoveSettings(int agentTypeID) { if (agentTypeID != 0) s_Settings.RemoveAll(s => s.agentTypeID == agentTypeID); }

        // ---- queries ----
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) =>
            Sample(sourcePosition, maxDistance, areaMask, out hit);

        /// <summary>
        /// Unity searches the baked polygons, but here a point qualifies when it lies near an
        /// area's box and the result is within maxDist. When no walkable floor is found, the bare
        /// box point is used with normal up, so sampling can succeed over empty space. The 1e-3
        /// rank penalty only makes a real floor in another area win over it.
        /// </summary>
        internal static bool Sample(Vector3 p, float maxDist, int areaMask, out NavMeshHit hit)
        {
            hit = new NavMeshHit { position = Vector3.positiveInfinity, normal = Vector3.zero, distance = float.PositiveInfinity };
            if (!(maxDist >= 0f) || float.IsNaN(p.x) || float.IsInfinity(p.x) || float.IsInfinity(p.y) || float.IsInfinity(p.z)) return false;
            bool found = false;
            float bestRank = float.MaxValue;
            foreach (var e in Live())
            {
                var d = e.data;
                if (!d.m_HasArea || (areaMask & (1 << d.m_Area)) == 0) continue;
                var grown = d.m_Bounds; grown.Expand(2f * maxDist);
                if (!grown.Contains(p)) continue;
                Vector3 q = d.m_Bounds.ClosestPoint(p), pos = q, n = Vector3.up;
                bool floor = Floor(d, q, p, maxDist, out var fp, out var fn);
                if (floor) { pos = fp; n = fn; }
                float dist = (pos - p).magnitude, rank = dist + (floor ? 0f : 1e-3f);
                if (dist > maxDist + 1e-4f || rank >= bestRank) continue;
                bestRank = rank;
                hit = new NavMeshHit { position = pos, normal = n, distance = dist, mask = 1 << d.m_Area, hit = true };
                found = true;
            }
            return found;
        }

        // The walkable surface (a hit facing up within the slope limit) nearest p on the vertical line through q.
        static bool Floor(NavMeshData d, Vector3 q, Vector3 p, float maxDist, out Vector3 point, out Vector3 normal)
        {
            point = q; normal = Vector3.up;
            if (d.m_Geometry.Length == 0) return false;
            float slope = GetSettingsByID(d.m_AgentTypeID).agentSlope;
            float walk = Mathf.Cos((slope > 0f ? slope : 45f) * Mathf.Deg2Rad) - 1e-4f;
            var cands = new List<Collider>(d.Under(q));
            Func<Collider, bool> solid = c => !c.isTrigger;
            Vector3 from = new Vector3(q.x, q.y + maxDist, q.z);
            float left = 2f * maxDist, best = float.MaxValue;
            bool any = false;
            for (int i = 0; i < 16 && left > 0f; i++)
            {
                if (!Physics.RaycastIn(cands, from, Vector3.down, left, solid, out var h)) break;
                if (h.normal.y >= walk)
                {
                    float dd = (h.point - p).sqrMagnitude;
                    if (dd < best) { best = dd; point = h.point; normal = h.normal; any = true; }
                }
                left -= from.y - h.point.y + 0.01f;
                from = h.point + Vector3.down * 0.01f;
            }
            return any;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            // Once the start samples within QueryExtent this always returns true with two corners,
            // even across walls or gaps between them, which Unity would route around or report as
            // partial or invalid.
            if (!Sample(sourcePosition, QueryExtent, areaMask, out var a)) { path.Set(NavMeshPathStatus.PathInvalid); return false; }
            Vector3 end; var status = NavMeshPathStatus.PathComplete;
            if (Sample(targetPosition, QueryExtent, areaMask, out var b)) end = b.position;
            else
            {
                // Unreachable target: the path stops at the point of the navmesh nearest it.
                status = NavMeshPathStatus.PathPartial;
                end = a.position;
                float bd = float.MaxValue;
                foreach (var e in Live())
                {
                    if (!e.data.m_HasArea || (areaMask & (1 << e.data.m_Area)) == 0) continue;
                    var c = e.data.m_Bounds.ClosestPoint(targetPosition);
                    if ((c - targetPosition).sqrMagnitude < bd && Sample(c, QueryExtent, areaMask, out var ch)) { bd = (c - targetPosition).sqrMagnitude; end = ch.position; }
                }
            }
            if (FirstObstacle(a.position, end, null, out var stop)) { end = stop; status = NavMeshPathStatus.PathPartial; }
            path.Set(status, a.position, end);
            return true;
        }

        // Straight trace over the navmesh: true (and where) when a carving obstacle or the navmesh's edge stops it.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            // Only carving obstacles and the box edge stop this trace; walls, holes and the real
            // navmesh border, which stop Unity's Raycast, are not seen.
            if (!Sample(sourcePosition, QueryExtent, areaMask, out var a)) { hit = new NavMeshHit { position = sourcePosition, hit = true }; return true; }
            if (FirstObstacle(a.position, targetPosition, null, out var stop))
            {
                hit = new NavMeshHit { position = stop, normal = (a.position - stop).normalized, distance = (stop - a.position).magnitude, mask = a.mask, hit = true };
                return true;
            }
            if (Sample(targetPosition, 0.5f, areaMask, out var b))
            {
                hit = new NavMeshHit { position = b.position, normal = Vector3.zero, distance = (b.position - a.position).magnitude, mask = b.mask, hit = false };
                return false;
            }
            Vector3 edge = a.position;
            foreach (var e in Live()) if (e.data.m_HasArea && e.data.m_Bounds.Contains(a.position)) edge = e.data.m_Bounds.ClosestPoint(targetPosition);
            hit = new NavMeshHit { position = edge, normal = (a.position - edge).normalized, distance = (edge - a.position).magnitude, mask = a.mask, hit = true };
            return true;
        }

        // One quad per built area, at the bottom of its box.
        public static NavMeshTriangulation CalculateTriangulation()
        {
            // Unity returns the baked triangles; here the quad sits flat at the box bottom and
            // ignores the floor heights that sampling finds.
            var v = new List<Vector3>(); var idx = new List<int>(); var areas = new List<int>();
            foreach (var e in Live())
            {
                if (!e.data.m_HasArea) continue;
                var b = e.data.m_Bounds; int k = v.Count;
                v.Add(new Vector3(b.min.x, b.min.y, b.min.z)); v.Add(new Vector3(b.min.x, b.min.y, b.max.z));
                v.Add(new Vector3(b.max.x, b.min.y, b.max.z)); v.Add(new Vector3(b.max.x, b.min.y, b.min.z));
                idx.AddRange(new[] { k, k + 1, k + 2, k, k + 2, k + 3 });
                areas.Add(e.data.m_Area); areas.Add(e.data.m_Area);
            }
            return new NavMeshTriangulation { vertices = v.ToArray(), indices = idx.ToArray(), areas = areas.ToArray() };
        }

        // Where the segment a-b first enters an enabled carving obstacle (stopping a little before it).
        internal static bool FirstObstacle(Vector3 a, Vector3 b, GameObject self, out Vector3 stop)
        {
            stop = b;
            Vector3 d = b - a; float len = d.magnitude;
            if (len < 1e-5f) return false;
            d /= len;
            float best = float.MaxValue;
            foreach (var o in Object.FindObjectsOfType<NavMeshObstacle>())
            {
                if (!o.isActiveAndEnabled || !o.carving || (self != null && o.gameObject == self)) continue;
                if (o.Cut(a, d, len, out var t) && t < best) best = t;
            }
            if (best == float.MaxValue) return false;
            stop = a + d * Mathf.Max(0f, best - 0.05f);
            return true;
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public bool carving { get; set; }
        /// <summary>
        /// carveOnlyStationary, carvingMoveThreshold and carvingTimeToStationary are ignored: a
        /// carving obstacle cuts paths at once even while moving, and a non-carving one affects
        /// nothing here, unlike Unity, where agents still steer around it.
        /// </summary>
        public bool carveOnlyStationary { get; set; } = true;
        public float carvingMoveThreshold { get; set; } = 0.1f;
        public float carvingTimeToStationary { get; set; } = 0.5f;
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public float radius { get => size.x * 0.5f; set => size = new Vector3(value * 2f, size.y, value * 2f); }
        public float height { get => size.y; set => size = new Vector3(size.x, value, size.z); }
        public Vector3 velocity { get; set; }

        internal bool Cut(Vector3 a, Vector3 d, float len, out float t)
        {
            var m = transform.localToWorldMatrix;
            if (shape == NavMeshObstacleShape.Box) return Geo.RayObb(a, d, Obb.From(m, center, size), len, out t, out _);
            CapsuleCollider.CapsuleWorld(m, center, radius, height, 1, out var p0, out var p1, out var r, out _);
            return Geo.RayCapsule(a, d, p0, p1, r, len, out t, out _);
        }
    }

    public class OffMeshLink : Behaviour
    {
        public bool activated { get; set; } = true;
        public bool biDirectional { get; set; } = true;
        public bool autoUpdatePositions { get; set; }
        public float costOverride { get; set; } = -1f;
        public int area { get; set; }
        /// <summary>
        /// Links do nothing in this stub: occupied is always false, UpdatePositions is empty and no
        /// agent ever crosses a link.
        /// </summary>
        public bool occupied => false;
        public Transform startTransform { get; set; }
        public Transform endTransform { get; set; }
        public void UpdatePositions() { }
    }
}
