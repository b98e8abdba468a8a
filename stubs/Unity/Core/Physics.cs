// Stand-in for Unity's physics types (no physics engine here): colliders and bodies hold values; raycasts and sphere casts test the colliders (boxes by bounds), other casts hit nothing; overlaps are plain distance checks.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default; var b = bounds;
            if (!enabled || !b.IntersectRay(ray, out float d) || d > maxDistance) return false;
            Vector3 p = ray.origin + ray.direction * d, q = p - b.center, e = Vector3.Max(b.extents, Vector3.one * 1e-5f);
            float ax = Mathf.Abs(q.x) / e.x, ay = Mathf.Abs(q.y) / e.y, az = Mathf.Abs(q.z) / e.z;
            Vector3 n = ax >= ay && ax >= az ? new Vector3(Mathf.Sign(q.x), 0, 0) : ay >= az ? new Vector3(0, Mathf.Sign(q.y), 0) : new Vector3(0, 0, Mathf.Sign(q.z));
            hitInfo = new RaycastHit { point = p, normal = n, distance = d, collider = this }; return true;
        }
    }
    public class BoxCollider : Collider { public Vector3 center { get; set; } public Vector3 size { get; set; } = Vector3.one; public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale)); }
    /// <summary>
    /// The radius is scaled by lossyScale.x alone in this stub, while Unity scales it by the
    /// largest absolute scale component.
    /// </summary>
    public class SphereCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * radius * transform.lossyScale.x)); }
    /// <summary>
    /// This stub ignores the transform's scale and always takes Y as the long axis, while Unity
    /// scales the capsule and lets it lie along any axis.
    /// </summary>
    public class CapsuleCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; public override Bounds bounds => new Bounds(transform.TransformPoint(center), new Vector3(2f * radius, height, 2f * radius)); }
    public class MeshCollider : Collider { public bool convex { get; set; } }

    public class Cloth : Component { public bool enabled { get; set; } = true; public void ClearTransformMotion() { } }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The transform moves at once in this stub, while Unity applies the move during the next
        /// physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        /// <summary>
        /// This stub always returns false, while Unity returns true once the body has come to rest.
        /// </summary>
        public bool IsSleeping() => false;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        /// <summary>
        /// This stub does nothing here, while Unity stops the two colliders from touching in the
        /// simulation.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        /// <summary>
        /// Triggers are hit only with Collide in this stub. Unity's UseGlobal follows
        /// Physics.queriesHitTriggers, which hits triggers by default.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default; bool any = false; var ray = new Ray(origin, direction);
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if ((layerMask & (1 << c.gameObject.layer)) != 0 && (!c.isTrigger || q == QueryTriggerInteraction.Collide) && c.Raycast(ray, out var h, maxDistance) && (!any || h.distance < hitInfo.distance)) { hitInfo = h; any = true; }
            return any;
        }
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        /// <summary>
        /// This stub always returns an empty array, even where Raycast would hit, while Unity
        /// returns every collider the ray crosses.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => new RaycastHit[0];
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => 0;
        /// <summary>
        /// This stub never reports a hit, while Unity casts between the two points.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => false;
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { hitInfo = default; return false; }
        /// <summary>
        /// This stub always reports a miss, while Unity sweeps the sphere through the colliders.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { hitInfo = default; return false; }
        // A sphere swept along the ray hits each collider whose bounds, grown by the radius, the ray crosses.
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0; var ray = new Ray(origin, direction);
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (n >= results.Length) break;
                var b = c.bounds; b.Expand(2f * radius);
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && q != QueryTriggerInteraction.Collide) || !b.IntersectRay(ray, out float d) || d > maxDistance) continue;
                results[n++] = new RaycastHit { point = c.ClosestPoint(ray.origin + ray.direction * d), normal = -ray.direction, distance = d, collider = c };
            }
            return n;
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSphere(position, radius, layerMask, q).Length > 0;
        /// <summary>
        /// This stub always returns false, while Unity tests the capsule against the colliders.
        /// </summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => false;
        /// <summary>
        /// Only each collider's transform position is tested in this stub, and q is ignored, so
        /// triggers are always included. Unity tests collider shapes and obeys the trigger option.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && (c.transform.position - position).sqrMagnitude <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        { var all = OverlapSphere(position, radius, layerMask, q); int n = Math.Min(all.Length, results.Length); Array.Copy(all, results, n); return n; }
        /// <summary>
        /// orientation and q are ignored in this stub, and only collider positions are tested,
        /// while Unity tests rotated boxes against collider shapes.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && new Bounds(center, halfExtents * 2f).Contains(c.transform.position)).ToArray();
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        { var all = OverlapBox(center, halfExtents, orientation, layerMask, q); int n = Math.Min(all.Length, results.Length); Array.Copy(all, results, n); return n; }
    }
}
