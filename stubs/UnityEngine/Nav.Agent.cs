// Stand-in for UnityEngine.AI.NavMeshAgent (AIModule): it walks its path (a straight line from NavMesh.CalculatePath)
// at `speed` each frame in Update, stops within stoppingDistance or at a carving obstacle, and turns toward its
// travel at angularSpeed. isOnNavMesh holds while its position samples onto built navmesh data.
using System;

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        /// <summary>
        /// Nothing in this stub reads acceleration, autoBraking, autoRepath or the avoidance
        /// settings: Update moves at full speed from the first frame and halts at once, where Unity
        /// speeds up and brakes.
        /// </summary>
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool autoRepath { get; set; } = true;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public int agentTypeID { get; set; }
        public int avoidancePriority { get; set; } = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool updateUpAxis { get; set; } = true;
        public bool isStopped { get; set; }
        /// <summary>
        /// A value set here lasts only until the next Update, which recomputes velocity from the
        /// distance actually moved, whereas Unity drives the agent with an assigned velocity.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 desiredVelocity { get; private set; }

        readonly NavMeshPath m_Path = new NavMeshPath();
        int m_Next;
        bool m_HasPath;
        Vector3 m_Dest, m_Sim;
        bool m_SimSet;
        float m_Remaining;

        // Where the agent stands on the navmesh (its transform minus baseOffset, or its own simulated position
        // while updatePosition is off).
        Vector3 NavPos
        {
            get
            {
                if (updatePosition || !m_SimSet) return transform.position - Vector3.up * baseOffset;
                return m_Sim;
            }
            set
            {
                m_Sim = value; m_SimSet = true;
                if (updatePosition) transform.position = value + Vector3.up * baseOffset;
            }
        }

        float PlaceRange => Mathf.Max(height, 1f);

        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.Sample(NavPos, PlaceRange, areaMask, out _);
        /// <summary>
        /// Off-mesh links are never traversed in this stub, so this is always false and
        /// CompleteOffMeshLink does nothing.
        /// </summary>
        public bool isOnOffMeshLink => false;
        public bool hasPath => m_HasPath;
        /// <summary>
        /// Always false because SetDestination and SetPath finish the path at once, whereas Unity
        /// can compute it over later frames and report it pending meanwhile.
        /// </summary>
        public bool pathPending => false;
        public bool isPathStale => false;
        public NavMeshPathStatus pathStatus => m_Path.status;
        public float remainingDistance => m_HasPath ? Remaining(NavPos) : m_Remaining;
        public Vector3 steeringTarget => m_HasPath && m_Next < m_Path.m_Corners.Length ? m_Path.m_Corners[m_Next] : NavPos;
        public Vector3 nextPosition { get => NavPos; set => NavPos = value; }
        public Vector3 destination
        {
            get => m_Path.m_Corners.Length > 0 && m_HasPath ? m_Path.m_Corners[m_Path.m_Corners.Length - 1] : m_Dest;
            set => SetDestination(value);
        }
        public NavMeshPath path
        {
            get { var p = new NavMeshPath(); p.Set(m_Path.status, (Vector3[])m_Path.m_Corners.Clone()); return p; }
            set => SetPath(value);
        }

        public bool SetDestination(Vector3 target)
        {
            m_Dest = target;
            if (!isOnNavMesh) { Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh."); return false; }
            var p = new NavMeshPath();
            if (!NavMesh.CalculatePath(NavPos, target, areaMask, p)) return false;
            return SetPath(p);
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            if (!isOnNavMesh) { path.Set(NavMeshPathStatus.PathInvalid); return false; }
            return NavMesh.CalculatePath(NavPos, targetPosition, areaMask, path);
        }

        public bool SetPath(NavMeshPath path)
        {
            if (path == null || path.m_Corners.Length == 0 || path.status == NavMeshPathStatus.PathInvalid) { ResetPath(); return false; }
            m_Path.Set(path.status, (Vector3[])path.m_Corners.Clone());
            m_Next = m_Path.m_Corners.Length > 1 ? 1 : 0;
            m_HasPath = true;
            m_Remaining = Remaining(NavPos);
            if (m_Remaining <= Mathf.Max(stoppingDistance, 1e-3f)) m_HasPath = false;
            return true;
        }

        public void ResetPath()
        {
            m_HasPath = false;
            m_Path.ClearCorners();
            m_Remaining = 0f;
        }

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.Sample(newPosition, PlaceRange, areaMask, out var hit)) return false;
            NavPos = hit.position;
            ResetPath();
            velocity = Vector3.zero; desiredVelocity = Vector3.zero;
            return true;
        }

        public void Move(Vector3 offset) => NavPos = NavPos + offset;
        public void CompleteOffMeshLink() { }

        float Remaining(Vector3 from)
        {
            var c = m_Path.m_Corners;
            float sum = 0f; Vector3 at = from;
            for (int i = m_Next; i < c.Length; i++) { sum += Vector3.Distance(at, c[i]); at = c[i]; }
            return sum;
        }

        void OnDisable()
        {
            ResetPath();
            velocity = Vector3.zero; desiredVelocity = Vector3.zero;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            Vector3 start = NavPos;
            if (!m_HasPath || isStopped || dt <= 0f)
            {
                velocity = Vector3.zero; desiredVelocity = Vector3.zero;
                if (!updatePosition) m_Sim = start;
                return;
            }
            var c = m_Path.m_Corners;
            float go = Mathf.Min(Mathf.Max(0f, speed) * dt, Mathf.Max(0f, Remaining(start) - stoppingDistance));
            Vector3 pos = start;
            while (go > 1e-6f && m_Next < c.Length)
            {
                Vector3 seg = c[m_Next] - pos; float len = seg.magnitude;
                if (len <= go) { pos = c[m_Next]; go -= len; if (m_Next < c.Length - 1) m_Next++; else break; }
                else { pos += seg / len * go; go = 0f; }
            }
            bool blocked = NavMesh.FirstObstacle(start, pos, gameObject, out var stop);
            if (blocked) pos = stop;

            Vector3 moved = pos - start;
            velocity = moved / dt;
            Vector3 toward = steeringTarget - start;
            desiredVelocity = toward.sqrMagnitude > 1e-10f ? toward.normalized * speed : Vector3.zero;
            NavPos = pos;

            var flat = new Vector3(moved.x, 0f, moved.z);
            if (updateRotation && flat.sqrMagnitude > 1e-10f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);

            m_Remaining = Remaining(pos);
            if (blocked) { m_Path.Set(NavMeshPathStatus.PathPartial, pos); m_HasPath = false; }
            else if (m_Remaining <= Mathf.Max(stoppingDistance, 1e-3f)) m_HasPath = false;
        }
    }
}
