// Stand-in for UnityEngine.Physics (UnityEngine.PhysicsModule): ray, line and overlap queries answered brute force
// against the enabled colliders of active objects, RaycastHit, QueryTriggerInteraction, the layer collision
// matrix, and trigger contacts (OnTriggerEnter/Stay/Exit) worked out once per frame before Update.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Vector3 barycentricCoordinate { get; set; }
        public int triangleIndex { get; internal set; }
        public Collider collider => m_Collider;
        /// <summary>
        /// Always gives the collider's own transform, even when the collider is attached to a
        /// Rigidbody on another object; in this stub that differs from Unity, which returns the
        /// Rigidbody's transform when there is one.
        /// </summary>
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesHitBackfaces { get; set; }
        public static bool autoSyncTransforms { get; set; }
        // When false, trigger contacts are only worked out by explicit Simulate calls.
        public static bool autoSimulation { get; set; } = true;

        // Collider shapes are read from their transforms at every query, so there is nothing to sync.
        public static void SyncTransforms() { }

        static readonly bool[] s_IgnoreLayers = new bool[32 * 32];
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            s_IgnoreLayers[(layer1 & 31) * 32 + (layer2 & 31)] = ignore;
            s_IgnoreLayers[(layer2 & 31) * 32 + (layer1 & 31)] = ignore;
        }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => s_IgnoreLayers[(layer1 & 31) * 32 + (layer2 & 31)];

        // ---- candidates ----
        internal static Collider[] AllColliders() => Object.FindObjectsOfType<Collider>();

        static bool HitsTriggers(QueryTriggerInteraction q) => q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);

        internal static Func<Collider, bool> Filter(int layerMask, QueryTriggerInteraction q)
        {
            bool trig = HitsTriggers(q);
            return c => (trig || !c.isTrigger) && (layerMask & (1 << c.gameObject.layer)) != 0;
        }

        // Every hit along the ray (d normalised inside) from the given colliders that pass accept.
        internal static void CastAll(IEnumerable<Collider> cols, Vector3 o, Vector3 d, float max, Func<Collider, bool> accept, List<RaycastHit> into, bool nearestOnly)
        {
            if (d.sqrMagnitude < 1e-18f || !(max >= 0f)) return;
            d = d.normalized;
            Vector3 inv = Geo.Inverse(d);
            float best = max;
            var pad = new Vector3(1e-4f, 1e-4f, 1e-4f);
            foreach (var c in cols)
            {
                if ((object)c == null || !c.Live || !accept(c)) continue;
                c.Prepare();
                Vector3 bc = c.m_World.center, be = c.m_World.extents + pad;
                if (!Geo.RayAabb(o, inv, bc - be, bc + be, nearestOnly ? best : max)) continue;
                var h = new RaycastHit();
                if (!c.RayHit(o, d, nearestOnly ? best : max, ref h)) continue;
                if (nearestOnly) { if (into.Count == 0 || h.distance < into[0].distance) { into.Clear(); into.Add(h); best = h.distance; } }
                else into.Add(h);
            }
        }

        internal static bool RaycastIn(IEnumerable<Collider> cols, Vector3 o, Vector3 d, float max, Func<Collider, bool> accept, out RaycastHit hit)
        {
            var l = new List<RaycastHit>(1);
            CastAll(cols, o, d, max, accept, l, true);
            hit = l.Count > 0 ? l[0] : default;
            return l.Count > 0;
        }

        internal static bool RaycastWhere(Vector3 o, Vector3 d, float max, Func<Collider, bool> accept, out RaycastHit hit) =>
            RaycastIn(AllColliders(), o, d, max, accept, out hit);

        // ---- rays ----
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastIn(AllColliders(), origin, direction, maxDistance, Filter(layerMask, queryTriggerInteraction), out hitInfo);

        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var l = new List<RaycastHit>();
            CastAll(AllColliders(), origin, direction, maxDistance, Filter(layerMask, queryTriggerInteraction), l, false);
            return l.ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // ---- overlaps ----
        static List<Collider> Overlapping(Bounds region, int layerMask, QueryTriggerInteraction q, Func<Collider, bool> test, bool firstOnly)
        {
            var r = new List<Collider>();
            var accept = Filter(layerMask, q);
            foreach (var c in AllColliders())
            {
                if ((object)c == null || !c.Live || !accept(c)) continue;
                c.Prepare();
                if (!c.m_World.Intersects(region) || !test(c)) continue;
                r.Add(c);
                if (firstOnly) break;
            }
            return r;
        }

        static Bounds SphereRegion(Vector3 p, float r) => new Bounds(p, Vector3.one * (2f * r));
        static Bounds CapsuleRegion(Vector3 a, Vector3 b, float r) { var g = new Bounds(a, Vector3.one * (2f * r)); g.Encapsulate(new Bounds(b, Vector3.one * (2f * r))); return g; }
        static Obb BoxOf(Vector3 center, Vector3 halfExtents, Quaternion orientation) => new Obb
        {
            c = center, u0 = orientation * Vector3.right, u1 = orientation * Vector3.up, u2 = orientation * Vector3.forward,
            e0 = Mathf.Abs(halfExtents.x), e1 = Mathf.Abs(halfExtents.y), e2 = Mathf.Abs(halfExtents.z)
        };

        static int Copy(List<Collider> l, Collider[] results) { int n = Math.Min(l.Count, results.Length); for (int i = 0; i < n; i++) results[i] = l[i]; return n; }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(SphereRegion(position, radius), layerMask, queryTriggerInteraction, c => c.HitSphere(position, radius), true).Count > 0;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(SphereRegion(position, radius), layerMask, queryTriggerInteraction, c => c.HitSphere(position, radius), false).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Copy(Overlapping(SphereRegion(position, radius), layerMask, queryTriggerInteraction, c => c.HitSphere(position, radius), false), results);

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(CapsuleRegion(start, end, radius), layerMask, queryTriggerInteraction, c => c.HitCapsule(start, end, radius), true).Count > 0;

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(CapsuleRegion(point0, point1, radius), layerMask, queryTriggerInteraction, c => c.HitCapsule(point0, point1, radius), false).ToArray();

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Copy(Overlapping(CapsuleRegion(point0, point1, radius), layerMask, queryTriggerInteraction, c => c.HitCapsule(point0, point1, radius), false), results);

        public static bool CheckBox(Vector3 center, Vector3 halfExtents) => CheckBox(center, halfExtents, Quaternion.identity);
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var q = BoxOf(center, halfExtents, orientation);
            return Overlapping(q.Aabb(), layerMask, queryTriggerInteraction, c => c.HitBox(q), true).Count > 0;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var q = BoxOf(center, halfExtents, orientation);
            return Overlapping(q.Aabb(), layerMask, queryTriggerInteraction, c => c.HitBox(q), false).ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results) => OverlapBoxNonAlloc(center, halfExtents, results, Quaternion.identity);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Copy(new List<Collider>(OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction)), results);

        // ---- trigger contacts ----
        static bool s_Hooked;
        static HashSet<(Collider, Collider)> s_Contacts = new HashSet<(Collider, Collider)>();

        internal static void Hook()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            // Runs one step per rendered frame, with the frame's deltaTime, before Update; Unity
            // instead steps physics at the fixed timestep (Time.fixedDeltaTime), which can mean
            // zero or several steps in one frame.
            StubEngine.BeforeFrame += () => { if (autoSimulation) Simulate(Time.deltaTime); };
        }

        // One physics step: works out which trigger pairs touch (a pair counts when one side is a trigger and one
        // side has a Rigidbody or is a CharacterController) and sends OnTriggerEnter/Stay/Exit to the scripts of both
        // objects (and of the objects holding their Rigidbodies). Bodies are not moved.
        public static void Simulate(float step)
        {
            // The step argument is never read here, so the length of the step has no effect; in
            // Unity, step sets how far the simulation advances.
            var live = new List<Collider>();
            bool anyTrigger = false;
            foreach (var c in AllColliders()) if ((object)c != null && c.Live) { live.Add(c); anyTrigger |= c.isTrigger; }
            if (!anyTrigger && s_Contacts.Count == 0) return;
            foreach (var c in live) c.Prepare();
            var body = new Dictionary<Collider, Rigidbody>();
            bool HasBody(Collider c) => body[c] != null || c is CharacterController;
            foreach (var c in live) body[c] = c.attachedRigidbody;

            var now = new HashSet<(Collider, Collider)>();
            foreach (var t in live)
            {
                if (!t.isTrigger) continue;
                foreach (var c in live)
                {
                    if (ReferenceEquals(c, t) || (c.isTrigger && c.m_InstanceID < t.m_InstanceID)) continue;
                    if (!t.m_World.Intersects(c.m_World)) continue;
                    if (!HasBody(t) && !HasBody(c)) continue;
                    if (body[t] != null && ReferenceEquals(body[t], body[c])) continue;
                    if (GetIgnoreLayerCollision(t.gameObject.layer, c.gameObject.layer)) continue;
                    if (!t.HitCollider(c)) continue;
                    now.Add(t.m_InstanceID < c.m_InstanceID ? (t, c) : (c, t));
                }
            }
            var before = s_Contacts;
            s_Contacts = now;
            foreach (var p in now) Notify(before.Contains(p) ? "OnTriggerStay" : "OnTriggerEnter", p.Item1, p.Item2, body);
            foreach (var p in before)
                if (!now.Contains(p) && p.Item1 != null && p.Item2 != null) Notify("OnTriggerExit", p.Item1, p.Item2, null);
        }

        static void Notify(string message, Collider a, Collider b, Dictionary<Collider, Rigidbody> body)
        {
            Send(message, a, b, body); Send(message, b, a, body);
        }

        static void Send(string message, Collider self, Collider other, Dictionary<Collider, Rigidbody> body)
        {
            if (self == null || other == null) return;
            var go = self.gameObject;
            Rigidbody rb = body != null && body.TryGetValue(self, out var r) ? r : self.attachedRigidbody;
            foreach (var mb in go.GetComponents<MonoBehaviour>()) StubEngine.SendMessage(mb, message, other);
            if (rb != null && rb.gameObject != go)
                foreach (var mb in rb.gameObject.GetComponents<MonoBehaviour>()) StubEngine.SendMessage(mb, message, other);
        }
    }
}
