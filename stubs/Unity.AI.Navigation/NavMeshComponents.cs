// Stand-in for the AI Navigation package (com.unity.ai.navigation): NavMeshSurface builds a plain NavMesh, the top
// faces of the physics colliders it collects (all, or those under it; NavMesh.SamplePosition answers from them);
// modifiers keep objects out of the build; links keep their settings (no paths are planned).
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using UnityEngine.AI;

namespace Unity.AI.Navigation
{
    public enum CollectObjects { All = 0, Children = 2 }

    public class NavMeshSurface : MonoBehaviour
    {
        private readonly List<(Vector3 min, Vector3 max)> walkable = new List<(Vector3 min, Vector3 max)>();

        public int agentTypeID { get; set; }
        public CollectObjects collectObjects { get; set; }

        /// <summary>The box (in the surface's space) a volume collection would take: kept.</summary>
        public Vector3 center { get; set; } = new Vector3(0f, 2f, 0f);
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public NavMeshCollectGeometry useGeometry { get; set; }
        public LayerMask layerMask { get; set; } = ~0;
        public bool ignoreNavMeshAgent { get; set; } = true;
        public bool ignoreNavMeshObstacle { get; set; } = true;
        public bool overrideTileSize { get; set; }
        public int tileSize { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
        public float minRegionArea { get; set; }

        /// <summary>What was built: world boxes whose tops are walked on (while this surface is enabled).</summary>
        internal IReadOnlyList<(Vector3 min, Vector3 max)> Walkable => walkable;

        /// <summary>Collects every active, enabled, non-trigger collider in the layer mask, except those an enabled
        /// NavMeshModifier leaves out and (ignoreNavMeshAgent) those of agents, whatever useGeometry says.</summary>
        public void BuildNavMesh()
        {
            walkable.Clear();
            foreach (Collider collider in Engine.FindObjects(typeof(Collider), false))
            {
                if (!collider.enabled || collider.isTrigger || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (ignoreNavMeshAgent && collider.GetComponentInParent<NavMeshAgent>() != null) continue;
                if (collectObjects == CollectObjects.Children && !collider.transform.IsChildOf(transform)) continue;
                if (NavMeshModifier.IgnoresFromBuild(collider.transform)) continue;
                Vector3 center = collider.WorldCenter, half = collider.HalfExtents;
                walkable.Add((center - half, center + half));
            }
        }

        public void RemoveData() => walkable.Clear();
    }

    public class NavMeshModifier : MonoBehaviour
    {
        public bool ignoreFromBuild { get; set; }
        public bool overrideArea { get; set; }
        public bool applyToChildren { get; set; } = true;

        /// <summary>What the nearest enabled modifier on the object, or above it with applyToChildren, says.</summary>
        internal static bool IgnoresFromBuild(Transform target)
        {
            for (var t = target; t != null; t = t.parent)
            {
                var modifier = t.GetComponent<NavMeshModifier>();
                if (modifier != null && modifier.enabled && (t == target || modifier.applyToChildren))
                {
                    return modifier.ignoreFromBuild;
                }
            }
            return false;
        }
    }

    public class NavMeshLink : MonoBehaviour
    {
        public int agentTypeID { get; set; }
        public Vector3 startPoint { get; set; }
        public Vector3 endPoint { get; set; }
        public float width { get; set; }
        public bool bidirectional { get; set; }
        public float costModifier { get; set; }
        public bool autoUpdate { get; set; }

        /// <summary>Applies changed settings: nothing to do, as no paths are planned.</summary>
        public void UpdateLink() { }
    }
}
