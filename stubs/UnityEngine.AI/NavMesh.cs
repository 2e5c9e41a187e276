// Stand-in for UnityEngine.AI.NavMesh (Unity engine): the NavMesh is what the enabled NavMeshSurfaces built (AI
// Navigation stand-in), the top faces of the colliders they collected. There are no areas: every face is walkable.
using System.Linq;
using StandIn;
using Unity.AI.Navigation;

namespace UnityEngine.AI
{
    public enum NavMeshCollectGeometry { PhysicsColliders = 1 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The nearest point on a built face within maxDistance of sourcePosition; false when none is.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            var best = maxDistance;
            var surfaces = Engine.FindObjects(typeof(NavMeshSurface), false).Cast<NavMeshSurface>().Where(s => s.enabled);
            foreach (var (min, max) in surfaces.SelectMany(s => s.Walkable))
            {
                var point = new Vector3(
                    Mathf.Clamp(sourcePosition.x, min.x, max.x), max.y, Mathf.Clamp(sourcePosition.z, min.z, max.z));
                var distance = Vector3.Distance(point, sourcePosition);
                if (distance > best) continue;
                best = distance;
                hit = new NavMeshHit { position = point, hit = true };
            }
            return hit.hit;
        }
    }
}
