// Stand-in for the engine's physics (UnityEngine): colliders with world axis-aligned bounds, a rigidbody that
// holds its state, and queries (rays, sphere casts, overlaps, penetration) tested against those bounds.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>
    /// Only collider, distance and point; the engine's hit also has a normal, among other members.
    /// </summary>
    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 point { get; set; }
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }
        /// <summary>
        /// Ignores the transform's scale; the engine's collider bounds grow and shrink with the
        /// scale.
        /// </summary>
        public Bounds bounds => BoundsAt(transform.position, transform.rotation);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal abstract Vector3 LocalExtents { get; }
        // world AABB of the shape when the object stands at pos/rot (scale 1)
        internal Bounds BoundsAt(Vector3 pos, Quaternion rot)
        {
            Vector3 e = LocalExtents, a = rot * Vector3.right, b = rot * Vector3.up, c = rot * Vector3.forward;
            var ext = new Vector3(
                Mathf.Abs(a.x) * e.x + Mathf.Abs(b.x) * e.y + Mathf.Abs(c.x) * e.z,
                Mathf.Abs(a.y) * e.x + Mathf.Abs(b.y) * e.y + Mathf.Abs(c.y) * e.z,
                Mathf.Abs(a.z) * e.x + Mathf.Abs(b.z) * e.y + Mathf.Abs(c.z) * e.z);
            return new Bounds(pos + rot * center, ext * 2f);
        }
        /// <summary>
        /// Uses the world axis-aligned bounds, so for a rotated box or a capsule the point differs
        /// from the engine's, which follows the collider's own shape.
        /// </summary>
        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3 LocalExtents => size * 0.5f;
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        internal override Vector3 LocalExtents => Vector3.one * radius;
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = transform.TransformPoint(center), d = position - c;
            return d.magnitude <= radius ? position : c + d.normalized * radius;
        }
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Vector3 LocalExtents
        {
            get { var e = Vector3.one * radius; e[direction] = Mathf.Max(radius, height * 0.5f); return e; }
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        /// <summary>
        /// Only stored: nothing moves the body by it, whereas the engine's simulation does for a
        /// non-kinematic body.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4, AllLayers = ~0, IgnoreRaycastLayer = 4;

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore))
                    yield return c;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            var ray = new Ray(origin, direction);
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                var b = c.bounds;
                if (!b.Contains(origin) && b.IntersectRay(ray, out float d) && d <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = d, point = ray.GetPoint(d) });
            }
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (var h in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }

        // the sphere's path is tested against each box grown by the radius; a box already reached reports distance 0
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            var ray = new Ray(origin, direction);
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                var b = c.bounds;
                // Gives the box's closest point as the hit point; the engine also reports distance
                // zero for a sweep that starts overlapping, but returns a zero point.
                if (b.SqrDistance(origin) <= radius * radius) { hits.Add(new RaycastHit { collider = c, distance = 0, point = b.ClosestPoint(origin) }); continue; }
                var grown = b;
                grown.Expand(radius * 2f);
                if (grown.IntersectRay(ray, out float d) && d <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = d, point = b.ClosestPoint(ray.GetPoint(d)) });
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (c.bounds.SqrDistance(position) <= radius * radius) found.Add(c);
            return found.ToArray();
        }

        // direction and distance to move `a` (at posA/rotA) out of `b` (at posB/rotB); spheres exact against boxes
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0;
            Bounds a = colliderA.BoundsAt(positionA, rotationA), b = colliderB.BoundsAt(positionB, rotationB);
            if (colliderA is SphereCollider s && !b.Contains(a.center))
            {
                var closest = b.ClosestPoint(a.center);
                float d = Vector3.Distance(a.center, closest);
                if (d >= s.radius) return false;
                direction = (a.center - closest) / d; distance = s.radius - d;
                return true;
            }
            float best = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float overlap = Mathf.Min(a.max[i], b.max[i]) - Mathf.Max(a.min[i], b.min[i]);
                if (overlap <= 0) return false;
                if (overlap < best)
                {
                    best = overlap;
                    direction = Vector3.zero;
                    direction[i] = a.center[i] >= b.center[i] ? 1 : -1;
                }
            }
            distance = best;
            return true;
        }
    }
}
