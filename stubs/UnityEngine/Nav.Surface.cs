// Stand-in for Unity.AI.Navigation (the AI Navigation package): NavMeshSurface, whose BuildNavMesh gathers the
// solid colliders (or renderers) it would bake and registers the box they cover as navmesh data; NavMeshLink
// (held values); CollectObjects.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Unity.AI.Navigation
{
    public enum CollectObjects { All = 0, Volume = 1, Children = 2, MarkedWithModifier = 3 }

    public class NavMeshSurface : MonoBehaviour
    {
        static readonly List<NavMeshSurface> s_Active = new List<NavMeshSurface>();
        NavMeshDataInstance m_Instance;

        public int agentTypeID { get; set; }
        public CollectObjects collectObjects { get; set; } = CollectObjects.All;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public Vector3 center { get; set; } = new Vector3(0f, 2f, 0f);
        public LayerMask layerMask { get; set; } = ~0;
        public NavMeshCollectGeometry useGeometry { get; set; } = NavMeshCollectGeometry.RenderMeshes;
        public int defaultArea { get; set; }
        public bool ignoreNavMeshAgent { get; set; } = true;
        public bool ignoreNavMeshObstacle { get; set; } = true;
        public bool overrideTileSize { get; set; }
        public int tileSize { get; set; } = 256;
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
        public float minRegionArea { get; set; } = 2f;
        public bool buildHeightMesh { get; set; }
        public NavMeshData navMeshData { get; set; }

        public static List<NavMeshSurface> activeSurfaces { get { s_Active.RemoveAll(s => s == null); return s_Active; } }

        void OnEnable() { if (!s_Active.Contains(this)) s_Active.Add(this); AddData(); }
        void OnDisable() { RemoveData(); s_Active.Remove(this); }

        public void AddData()
        {
            if (m_Instance.valid || navMeshData == null) return;
            m_Instance = NavMesh.AddNavMeshData(navMeshData);
            m_Instance.owner = this;
        }

        public void RemoveData()
        {
            m_Instance.Remove();
            m_Instance = default;
        }

        /// <summary>
        /// In this stub, an agent type ID that NavMesh doesn't know silently falls back to the
        /// first registered settings, and the override properties (tileSize, voxelSize,
        /// minRegionArea, buildHeightMesh) are ignored; the package's NavMeshSurface instead logs a
        /// warning and copies those overrides into the settings it returns.
        /// </summary>
        public NavMeshBuildSettings GetBuildSettings()
        {
            var s = NavMesh.GetSettingsByID(agentTypeID);
            if (s.agentTypeID == -1) s = NavMesh.GetSettingsByIndex(0);
            return s;
        }

        /// <summary>
        /// No navmesh is baked here: the result is one box-shaped area plus the colliders it found,
        /// whereas the package triangulates the collected sources with NavMeshBuilder.
        /// </summary>
        public void BuildNavMesh()
        {
            RemoveData();
            var data = new NavMeshData(agentTypeID) { name = gameObject.name };
            data.m_Area = defaultArea;
            if (Collect(out var area, out var geometry)) data.SetArea(area, geometry);
            navMeshData = data;
            if (isActiveAndEnabled) AddData();
        }

        // The box the baked navmesh covers (the collected geometry, clipped to the volume) and the solid
        // colliders a sample snaps onto.
        bool Collect(out Bounds area, out List<Collider> geometry)
        {
            geometry = new List<Collider>();
            Bounds box = default;
            int mask = layerMask;
            bool volume = collectObjects == CollectObjects.Volume;
            Bounds vol = default;
            if (volume)
            {
                var q = transform.rotation;
                vol = new Obb
                {
                    c = transform.position + q * center, u0 = q * Vector3.right, u1 = q * Vector3.up, u2 = q * Vector3.forward,
                    e0 = Mathf.Abs(size.x) * 0.5f, e1 = Mathf.Abs(size.y) * 0.5f, e2 = Mathf.Abs(size.z) * 0.5f
                }.Aabb();
            }
            bool Wanted(GameObject go)
            {
                if ((mask & (1 << go.layer)) == 0) return false;
                if (collectObjects == CollectObjects.Children && !go.transform.IsChildOf(transform)) return false;
                if (ignoreNavMeshAgent && go.GetComponent<NavMeshAgent>() != null) return false;
                if (ignoreNavMeshObstacle && go.GetComponent<NavMeshObstacle>() != null) return false;
                return true;
            }

            bool have = false;
            void Add(Bounds b)
            {
                if (volume) { if (!b.Intersects(vol)) return; b.SetMinMax(Vector3.Max(b.min, vol.min), Vector3.Min(b.max, vol.max)); }
                if (!have) { box = b; have = true; } else box.Encapsulate(b);
            }

            if (useGeometry == NavMeshCollectGeometry.RenderMeshes)
                foreach (var r in Object.FindObjectsOfType<MeshRenderer>())
                    if (r.enabled && Wanted(r.gameObject)) Add(r.bounds);

            foreach (var c in Physics.AllColliders())
            {
                if ((object)c == null || !c.Live || c.isTrigger || !Wanted(c.gameObject)) continue;
                c.Prepare();
                if (volume && !c.m_World.Intersects(vol)) continue;
                if (useGeometry == NavMeshCollectGeometry.PhysicsColliders) Add(c.m_World);
                else if (!have || !c.m_World.Intersects(box)) continue;
                geometry.Add(c);
            }
            area = box;
            return have;
        }
    }

    public class NavMeshLink : MonoBehaviour
    {
        public int agentTypeID { get; set; }
        public Vector3 startPoint { get; set; } = new Vector3(0f, 0f, -2.5f);
        public Vector3 endPoint { get; set; } = new Vector3(0f, 0f, 2.5f);
        public float width { get; set; }
        public float costModifier { get; set; } = -1f;
        public bool bidirectional { get; set; } = true;
        public bool autoUpdate { get; set; }
        public int area { get; set; }
        /// <summary>
        /// Empty in this stub, so changed link values never reach the navmesh; the package's
        /// UpdateLink re-registers the link with NavMesh.
        /// </summary>
        public void UpdateLink() { }
    }
}
