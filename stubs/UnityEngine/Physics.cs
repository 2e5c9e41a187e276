// Stand-in for UnityEngine's physics (Unity engine): colliders as spheres, axis-aligned boxes and triangle meshes,
// raycasts against them (on a mesh: the triangle hit and its texture coordinate), and trigger events: each frame, a
// trigger overlapping another collider, where one of the two has a Rigidbody, sends OnTriggerEnter / OnTriggerExit to
// both objects (and to their rigidbodies' objects). No forces, no collisions.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        internal virtual Vector3 WorldCenter => transform.TransformPoint(center);
        internal abstract Vector3 HalfExtents { get; }
        internal abstract bool Raycast(Ray ray, out RaycastHit hit);

        /// <summary>A hit on this collider at that distance along the ray (no triangle).</summary>
        internal RaycastHit HitAt(Ray ray, float distance) =>
            new RaycastHit { collider = this, distance = distance, point = ray.GetPoint(distance), triangleIndex = -1 };
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;

        internal float WorldRadius
        {
            get
            {
                var s = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }

        internal override Vector3 HalfExtents => Vector3.one * WorldRadius;

        internal override bool Raycast(Ray ray, out RaycastHit hit)
        {
            var toCenter = WorldCenter - ray.origin;
            var along = Vector3.Dot(toCenter, ray.direction);
            var square = WorldRadius * WorldRadius - (toCenter.sqrMagnitude - along * along);
            var distance = along - Mathf.Sqrt(Mathf.Max(square, 0f));
            if (distance < 0f) distance = along + Mathf.Sqrt(Mathf.Max(square, 0f));
            hit = HitAt(ray, distance);
            return square >= 0f && distance >= 0f;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;

        internal override Vector3 HalfExtents
        {
            get
            {
                var s = transform.lossyScale;
                return new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f;
            }
        }

        internal override bool Raycast(Ray ray, out RaycastHit hit)
        {
            Vector3 min = WorldCenter - HalfExtents, max = WorldCenter + HalfExtents;
            float near = 0f, far = float.MaxValue;
            hit = default;
            for (var axis = 0; axis < 3; axis++)
            {
                float o = Axis(ray.origin, axis), d = Axis(ray.direction, axis), lo = Axis(min, axis), hi = Axis(max, axis);
                if (Mathf.Abs(d) < 1e-8f)
                {
                    if (o < lo || o > hi) return false;
                    continue;
                }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                near = Mathf.Max(near, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
                if (near > far) return false;
            }
            hit = HitAt(ray, near);
            return true;
        }

        internal static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
    }

    /// <summary>A collider made of its mesh's triangles (convex or not, the triangles are what a ray meets).</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        private Bounds WorldBounds
        {
            get
            {
                var box = sharedMesh == null ? default : sharedMesh.bounds;
                Vector3 min = box.min, max = box.max;
                var toWorld = transform.localToWorldMatrix;
                var world = new Bounds(toWorld.MultiplyPoint3x4(box.center), Vector3.zero);
                for (var i = 0; i < 8; i++)
                {
                    world.Encapsulate(toWorld.MultiplyPoint3x4(
                        new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
                }
                return world;
            }
        }

        internal override Vector3 WorldCenter => WorldBounds.center;
        internal override Vector3 HalfExtents => WorldBounds.extents;

        /// <summary>The nearest triangle the ray meets (front faces only unless Physics.queriesHitBackfaces), with its
        /// index in the mesh's triangles and the texture coordinate (first UV set) at the point.</summary>
        internal override bool Raycast(Ray ray, out RaycastHit hit)
        {
            hit = default;
            if (sharedMesh == null) return false;
            var toWorld = transform.localToWorldMatrix;
            var world = sharedMesh.vertices.Select(toWorld.MultiplyPoint3x4).ToArray();
            var indices = sharedMesh.triangles;
            var uv = sharedMesh.uv;
            var found = false;
            for (var t = 0; t + 2 < indices.Length; t += 3)
            {
                Vector3 a = world[indices[t]], b = world[indices[t + 1]], c = world[indices[t + 2]];
                Vector3 ab = b - a, ac = c - a, p = Vector3.Cross(ray.direction, ac);
                var det = Vector3.Dot(ab, p);
                // det = -Dot(direction, Cross(ab, ac)): Unity's front faces wind clockwise, their normal Cross(ab, ac)
                // faces the viewer, so det > 0 on a front face.
                if (Mathf.Abs(det) < 1e-12f || det < 0f && !Physics.queriesHitBackfaces) continue;
                var s = ray.origin - a;
                var u = Vector3.Dot(s, p) / det;
                var q = Vector3.Cross(s, ab);
                var v = Vector3.Dot(ray.direction, q) / det;
                var distance = Vector3.Dot(ac, q) / det;
                if (u < 0f || v < 0f || u + v > 1f || distance < 0f || found && distance >= hit.distance) continue;
                hit = HitAt(ray, distance);
                hit.triangleIndex = t / 3;
                hit.textureCoord = uv.Length == 0 ? Vector2.zero
                    : uv[indices[t]] * (1f - u - v) + uv[indices[t + 1]] * u + uv[indices[t + 2]] * v;
                found = true;
            }
            return found;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider?.transform;

        /// <summary>The triangle hit on a MeshCollider (its index in the mesh's triangles / 3), else -1.</summary>
        public int triangleIndex { get; internal set; }

        /// <summary>The UV coordinate at the point hit on a MeshCollider.</summary>
        public Vector2 textureCoord { get; internal set; }
    }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    public static class Physics
    {
        private static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        private static List<Collider> LiveColliders =>
            Engine.FindObjects(typeof(Collider), false).Cast<Collider>().Where(c => c.enabled).ToList();

        /// <summary>Whether rays meet the back faces of mesh colliders.</summary>
        public static bool queriesHitBackfaces { get; set; }

        /// <summary>Colliders read their transforms when queried: nothing to bring up to date.</summary>
        public static void SyncTransforms() { }

        /// <summary>The nearest collider in the layer mask (all but layer 2, Ignore Raycast, by default) that the ray
        /// meets within maxDistance; triggers count unless told to be ignored.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = ~(1 << 2),
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var found = false;
            foreach (var collider in LiveColliders)
            {
                var ignored = collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore;
                if (ignored || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (!collider.Raycast(ray, out var hit) || hit.distance > maxDistance) continue;
                if (found && hit.distance >= hitInfo.distance) continue;
                hitInfo = hit;
                found = true;
            }
            return found;
        }

        /// <summary>Every collider in the layer mask that the ray meets within maxDistance, triggers left out.</summary>
        public static RaycastHit[] RaycastAll(
            Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (var collider in LiveColliders)
            {
                if (collider.isTrigger || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.Raycast(ray, out var hit) && hit.distance <= maxDistance) hits.Add(hit);
            }
            return hits.ToArray();
        }

        /// <summary>Finds the trigger pairs that began or ended touching since the last frame and sends their messages.</summary>
        internal static void Step()
        {
            var colliders = LiveColliders;
            var now = new HashSet<(Collider, Collider)>();
            for (var i = 0; i < colliders.Count; i++)
            {
                for (var j = i + 1; j < colliders.Count; j++)
                {
                    Collider a = colliders[i], b = colliders[j];
                    Rigidbody bodyA = a.attachedRigidbody, bodyB = b.attachedRigidbody;
                    if (!a.isTrigger && !b.isTrigger || bodyA == null && bodyB == null || bodyA != null && bodyA == bodyB) continue;
                    if (Overlaps(a, b)) now.Add(a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a));
                }
            }
            var entered = now.Where(p => !touching.Contains(p)).ToList();
            var left = touching.Where(p => !now.Contains(p) && p.Item1 && p.Item2).ToList();
            touching = now;
            foreach (var (a, b) in entered) SendPair(a, b, "OnTriggerEnter");
            foreach (var (a, b) in left) SendPair(a, b, "OnTriggerExit");
        }

        private static bool Overlaps(Collider a, Collider b)
        {
            if (a is SphereCollider sa && b is SphereCollider sb)
            {
                var reach = sa.WorldRadius + sb.WorldRadius;
                return (sa.WorldCenter - sb.WorldCenter).sqrMagnitude <= reach * reach;
            }
            if (a is SphereCollider sphere || b is SphereCollider)
            {
                sphere = a as SphereCollider ?? (SphereCollider)b;
                var box = sphere == a ? b : a;
                var c = sphere.WorldCenter;
                Vector3 min = box.WorldCenter - box.HalfExtents, max = box.WorldCenter + box.HalfExtents;
                var closest = new Vector3(Mathf.Clamp(c.x, min.x, max.x), Mathf.Clamp(c.y, min.y, max.y), Mathf.Clamp(c.z, min.z, max.z));
                return (closest - c).sqrMagnitude <= sphere.WorldRadius * sphere.WorldRadius;
            }
            var gap = a.WorldCenter - b.WorldCenter;
            var reachBox = a.HalfExtents + b.HalfExtents;
            return Mathf.Abs(gap.x) <= reachBox.x && Mathf.Abs(gap.y) <= reachBox.y && Mathf.Abs(gap.z) <= reachBox.z;
        }

        private static void SendPair(Collider a, Collider b, string message)
        {
            Send(a, b, message);
            Send(b, a, message);
        }

        private static void Send(Collider self, Collider other, string message)
        {
            if (!self || !other) return;
            var receivers = new[] { self.gameObject, self.attachedRigidbody?.gameObject }.Where(g => g != null).Distinct();
            foreach (var mb in receivers.SelectMany(g => g.GetComponents<MonoBehaviour>()).ToList()) Engine.SendMessage(mb, message, typeof(Collider), other);
        }
    }
}
