// Stand-in for the engine's navigation (UnityEngine.AI): one flat walkable floor at y = 0. Agents move their
// transform straight toward the destination at `speed` every frame until they arrive.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public void ClearCorners() { corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            float d = Mathf.Abs(sourcePosition.y);
            bool found = d <= maxDistance && (areaMask & 1) != 0;
            hit = found ? new NavMeshHit { position = new Vector3(sourcePosition.x, 0, sourcePosition.z), normal = Vector3.up, distance = d, hit = true }
                        : new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
            return found;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            bool ok = SamplePosition(sourcePosition, out var from, Reach, areaMask) & SamplePosition(targetPosition, out var to, Reach, areaMask);
            path.status = ok ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            // Always two corners, the start and end snapped to the floor; the engine's path also
            // has corners where it bends around obstacles.
            path.corners = ok ? new[] { from.position, to.position } : new Vector3[0];
            return ok;
        }
        internal const float Reach = 2f;   // how far above/below the floor an agent or a target may be
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool isStopped { get; set; }
        /// <summary>
        /// Always false: SetDestination here sets the path at once, while the engine may compute a
        /// path over later frames.
        /// </summary>
        public bool pathPending => false;
        public bool hasPath { get; private set; }
        public Vector3 destination { get; private set; }
        public NavMeshPathStatus pathStatus { get; private set; } = NavMeshPathStatus.PathComplete;
        public Vector3 velocity { get; set; }
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out _, NavMesh.Reach, areaMask);
        public float remainingDistance => hasPath ? Flat(destination - transform.position).magnitude : 0f;

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            var path = new NavMeshPath();
            if (!CalculatePath(target, path)) { pathStatus = NavMeshPathStatus.PathInvalid; return false; }
            destination = path.corners[1];
            pathStatus = path.status;
            hasPath = true;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) =>
            isOnNavMesh && NavMesh.CalculatePath(transform.position, targetPosition, areaMask, path);

        public void ResetPath() { hasPath = false; velocity = Vector3.zero; }

        public bool Warp(Vector3 newPosition) { ResetPath(); transform.position = newPosition; return NavMesh.SamplePosition(newPosition, out _, NavMesh.Reach, areaMask); }

        void Update()
        {
            if (!hasPath || isStopped || !isOnNavMesh) { velocity = Vector3.zero; return; }
            var pos = transform.position;
            var goal = new Vector3(destination.x, pos.y, destination.z);
            var next = Vector3.MoveTowards(pos, goal, speed * Time.deltaTime);
            velocity = (next - pos) / Time.deltaTime;
            transform.position = next;
            if (Flat(goal - next).magnitude <= stoppingDistance + 1e-4f) { hasPath = false; velocity = Vector3.zero; }
        }
    }
}
