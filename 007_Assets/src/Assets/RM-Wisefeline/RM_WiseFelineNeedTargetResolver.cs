/*
 * Picks walkable target points for four needs (bed, WC, refrigerator, TV) and gives every active
 * LightDemoAgent the nearest one of each. RefreshAndApplyToAgents first rebuilds _targetsByKind
 * and then configures agents from it, so that map is the state the two stages share. For each
 * kind, active objects whose whole name equals the override name are used as they are. Only when
 * none exist is each furniture object with a keyword in its name given a new anchor on the NavMesh
 * beside it, under a runtime root that is cleared on every rebuild. Anchor spots are scored by
 * raycasting down to find which ProceduralRoom or ProceduralOutside lies under them.
 */
using System.Collections.Generic;
using System.Linq;
using Exoa.Designer;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// 室内の家具 prefab から、WiseFeline 用の RM_BedTarget / RM_WCTarget を再利用可能な形で解決する。
/// </summary>
public class RM_WiseFelineNeedTargetResolver : MonoBehaviour
{
    private enum NeedTargetKind
    {
        Bed,
        WC,
        Refrigerator,
        TV
    }

    /// <summary>
    /// Name of the direct child of this object that holds generated anchors; an existing child with
    /// this name is reused.
    /// </summary>
    [Header("Root")]
    [SerializeField] private string runtimeTargetRootName = "RuntimeWiseNeedTargets";

    /// <summary>
    /// anchorForwardOffset is how far past the furniture's larger horizontal half-extent each side
    /// sample is taken.
    /// </summary>
    [Header("Sampling")]
    [SerializeField] private float anchorForwardOffset = 0.55f;
    /// <summary>
    /// Lifts every sample point above the bottom of the furniture's bounds.
    /// </summary>
    [SerializeField] private float anchorHeightOffset = 0.05f;
    /// <summary>
    /// Search radius passed to NavMesh.SamplePosition; a sample with no NavMesh within this
    /// distance is dropped.
    /// </summary>
    [SerializeField] private float anchorSampleRadius = 2.5f;

    /// <summary>
    /// An override name must equal an active object's whole name, ignoring case; a blank name
    /// disables the override for that kind.
    /// </summary>
    [Header("Manual Override Names")]
    [SerializeField] private string bedOverrideName = "RM_BedTarget";
    [SerializeField] private string wcOverrideName = "RM_WCTarget";
    [SerializeField] private string refrigeratorOverrideName = "RM_RefrigeratorTarget";
    [SerializeField] private string tvOverrideName = "RM_TVTarget";

    /// <summary>
    /// Keywords are case-insensitive substrings of object names, so "tv" matches "TV_Stand"; blank
    /// entries are skipped.
    /// </summary>
    [Header("Keyword Matching")]
    [SerializeField] private string[] bedKeywords = { "bed", "futon" };
    [SerializeField] private string[] wcKeywords = { "toilet", "wc" };
    [SerializeField] private string[] refrigeratorKeywords = { "refrigerator", "fridge" };
    [SerializeField] private string[] tvKeywords = { "tv", "television" };

    /// <summary>
    /// Per-kind target lists, emptied and refilled on every rebuild; a kind with no entry counts as
    /// zero targets.
    /// </summary>
    private readonly Dictionary<NeedTargetKind, List<GameObject>> _targetsByKind = new Dictionary<NeedTargetKind, List<GameObject>>();
    private GameObject _runtimeTargetRoot;

    /// <summary>
    /// Total targets over all kinds after the last rebuild; the agent count below is set by the
    /// last apply.
    /// </summary>
    public int LastDetectedTargetCount { get; private set; }
    public int LastConfiguredAgentCount { get; private set; }

    /// <summary>
    /// Context-menu entry that runs the full refresh and discards the success flag.
    /// </summary>
    [ContextMenu("Refresh Wise Need Targets")]
    public void RefreshNeedTargets()
    {
        RefreshAndApplyToAgents();
    }

    /// <summary>
    /// Returns true when any kind has at least one target; agents are configured even when none
    /// were found, and then receive null for every kind.
    /// </summary>
    public bool RefreshAndApplyToAgents()
    {
        RebuildTargets();
        ApplyTargetsToAgents();
        return LastDetectedTargetCount > 0;
    }

    private void RebuildTargets()
    {
        // The root must exist before clearing, and old anchors are cleared before the map is
        // refilled. Destroy takes effect at the end of the frame, so old anchors still exist
        // during this pass; IsUnderRuntimeTargetRoot keeps them (named like RM_BedTarget_0, which
        // contains "bed") from matching as furniture.
        EnsureRuntimeTargetRoot();
        ClearRuntimeTargets();
        _targetsByKind.Clear();

        RegisterTargets(NeedTargetKind.Bed, bedOverrideName, bedKeywords);
        RegisterTargets(NeedTargetKind.WC, wcOverrideName, wcKeywords);
        RegisterTargets(NeedTargetKind.Refrigerator, refrigeratorOverrideName, refrigeratorKeywords);
        RegisterTargets(NeedTargetKind.TV, tvOverrideName, tvKeywords);

        LastDetectedTargetCount = _targetsByKind.Sum(kvp => kvp.Value.Count);
        Debug.Log($"[WiseNeedTargets] Detected targets={LastDetectedTargetCount}");
    }

    private void ApplyTargetsToAgents()
    {
        // Inactive objects are included by the search and then dropped by the activeInHierarchy
        // filter, so only agents active in the hierarchy are configured.
        var agents = Object.FindObjectsByType<LightDemoAgent>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(agent => agent != null && agent.gameObject.activeInHierarchy)
            .ToArray();

        LastConfiguredAgentCount = 0;

        foreach (var agent in agents)
        {
            Vector3 agentPosition = agent.transform.position;
            // Each kind is chosen on its own by straight-line distance, so one agent may get a bed
            // in one room and a WC in another; a kind with no targets passes null.
            var bed = GetClosestTarget(NeedTargetKind.Bed, agentPosition);
            var wc = GetClosestTarget(NeedTargetKind.WC, agentPosition);
            var refrigerator = GetClosestTarget(NeedTargetKind.Refrigerator, agentPosition);
            var tv = GetClosestTarget(NeedTargetKind.TV, agentPosition);
            agent.Configure(bed, wc, refrigerator, tv);
            LastConfiguredAgentCount++;
        }

        Debug.Log($"[WiseNeedTargets] Configured agents={LastConfiguredAgentCount}, bed={GetTargetCount(NeedTargetKind.Bed)}, wc={GetTargetCount(NeedTargetKind.WC)}, refrigerator={GetTargetCount(NeedTargetKind.Refrigerator)}, tv={GetTargetCount(NeedTargetKind.TV)}");
    }

    private void RegisterTargets(NeedTargetKind kind, string overrideName, string[] keywords)
    {
        // Manual targets take precedence: once any is found, the keyword search is skipped for
        // this kind, so keyword furniture is not added alongside manual targets.
        foreach (var manualTarget in FindManualTargets(overrideName))
        {
            AddTarget(kind, manualTarget);
        }

        if (GetTargetCount(kind) > 0) return;

        foreach (var furniture in FindFurnitureCandidates(keywords))
        {
            // Furniture with no NavMesh point near any sample gets no anchor and is skipped.
            if (!TryCreateAnchorForFurniture(kind, furniture, out var anchor)) continue;
            AddTarget(kind, anchor);
        }
    }

    private IEnumerable<GameObject> FindManualTargets(string objectName)
    {
        if (string.IsNullOrWhiteSpace(objectName)) return Enumerable.Empty<GameObject>();

        return Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(tr => tr != null && tr.gameObject.activeInHierarchy && tr.name.Equals(objectName, System.StringComparison.OrdinalIgnoreCase))
            .Select(tr => tr.gameObject);
    }

    private IEnumerable<Transform> FindFurnitureCandidates(string[] keywords)
    {
        if (keywords == null || keywords.Length == 0) return Enumerable.Empty<Transform>();

        // A candidate needs a keyword in its own name and visible renderer bounds, and is dropped
        // when an ancestor also matches, so a "Bed" prefab with a child "bed_frame" yields a
        // single anchor for the outermost match.
        return Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(tr => IsFurnitureCandidate(tr, keywords))
            .Where(tr => !HasMatchingAncestor(tr, keywords))
            .Distinct();
    }

    private bool IsFurnitureCandidate(Transform tr, string[] keywords)
    {
        if (tr == null || !tr.gameObject.activeInHierarchy) return false;
        if (IsUnderRuntimeTargetRoot(tr)) return false;
        if (!ContainsAnyKeyword(tr.name, keywords)) return false;
        return TryCalculateBounds(tr, out _);
    }

    private bool HasMatchingAncestor(Transform tr, string[] keywords)
    {
        var parent = tr.parent;
        while (parent != null)
        {
            if (ContainsAnyKeyword(parent.name, keywords) && TryCalculateBounds(parent, out _))
            {
                return true;
            }
            parent = parent.parent;
        }
        return false;
    }

    private bool TryCreateAnchorForFurniture(NeedTargetKind kind, Transform furniture, out GameObject anchor)
    {
        anchor = null;
        if (!TryCalculateBounds(furniture, out var bounds)) return false;
        if (!TryFindAnchorPosition(furniture, bounds, out Vector3 anchorPosition)) return false;

        // The index is the count before adding, so the first generated bed anchor is named
        // RM_BedTarget_0.
        anchor = new GameObject($"RM_{kind}Target_{GetTargetCount(kind)}");
        // Parenting with worldPositionStays false and then setting the world position leaves the
        // anchor exactly at anchorPosition, whatever the root's transform.
        anchor.transform.SetParent(_runtimeTargetRoot.transform, false);
        anchor.transform.position = anchorPosition;

        // The anchor faces the furniture's pivot on the horizontal plane; when the pivot is almost
        // straight above or below, the rotation is left as parenting set it.
        Vector3 lookDirection = furniture.position - anchorPosition;
        lookDirection.y = 0f;
        if (lookDirection.sqrMagnitude > 0.0001f)
        {
            anchor.transform.rotation = Quaternion.LookRotation(lookDirection.normalized, Vector3.up);
        }

        return true;
    }

    /// <summary>
    /// Tries one point past each of four sides plus the point under the center, keeping the best
    /// surface score and breaking ties by distance to the base point.
    /// </summary>
    private bool TryFindAnchorPosition(Transform furniture, Bounds bounds, out Vector3 anchorPosition)
    {
        Vector3 baseSamplePoint = new Vector3(bounds.center.x, bounds.min.y + anchorHeightOffset, bounds.center.z);
        // The larger half-extent is used on all four sides, so on the narrow axis the samples lie
        // farther from the box's faces.
        float horizontalExtent = Mathf.Max(bounds.extents.x, bounds.extents.z);
        SurfacePreference preferredSurface = ResolvePreferredSurface(furniture, bounds);

        bool foundCandidate = false;
        int bestScore = int.MinValue;
        float bestDistanceSqr = float.PositiveInfinity;
        anchorPosition = default;

        foreach (var direction in GetCandidateDirections(furniture))
        {
            // Example: bounds center (2, 0.5, 3), min.y 0 and extents x 1, z 0.4 give a base point
            // (2, 0.05, 3); with the 0.55 offset a furniture facing world +Z samples forward at
            // (2, 0.05, 4.55).
            Vector3 experimentPoint = baseSamplePoint + (direction * (horizontalExtent + anchorForwardOffset));
            if (!NavMesh.SamplePosition(experimentPoint, out NavMeshHit experimentSampled, anchorSampleRadius, NavMesh.AllAreas)) continue;

            int score = ScoreCandidateSurface(experimentSampled.position, furniture, preferredSurface);
            float distanceSqr = (experimentSampled.position - baseSamplePoint).sqrMagnitude;
            // The first sampled point is always taken; later ones win on a higher score, or on an
            // equal score when nearer.
            if (!foundCandidate || score > bestScore || (score == bestScore && distanceSqr < bestDistanceSqr))
            {
                foundCandidate = true;
                bestScore = score;
                bestDistanceSqr = distanceSqr;
                anchorPosition = experimentSampled.position;
            }
        }

        // The point under the center competes under the same rule, so it is used when it scores
        // higher, ties and lies closer, or when no side sample reached the NavMesh.
        if (NavMesh.SamplePosition(baseSamplePoint, out NavMeshHit fallbackSampled, anchorSampleRadius, NavMesh.AllAreas))
        {
            int score = ScoreCandidateSurface(fallbackSampled.position, furniture, preferredSurface);
            float distanceSqr = (fallbackSampled.position - baseSamplePoint).sqrMagnitude;
            if (!foundCandidate || score > bestScore || (score == bestScore && distanceSqr < bestDistanceSqr))
            {
                foundCandidate = true;
                bestScore = score;
                bestDistanceSqr = distanceSqr;
                anchorPosition = fallbackSampled.position;
            }
        }

        return foundCandidate;
    }

    private static IEnumerable<Vector3> GetCandidateDirections(Transform furniture)
    {
        // Directions come from the furniture's own axes flattened to the ground; if an axis is
        // vertical, the matching world axis is used instead.
        Vector3 forward = Flatten(furniture.forward);
        Vector3 right = Flatten(furniture.right);

        if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
        if (right.sqrMagnitude < 0.0001f) right = Vector3.right;

        yield return forward;
        yield return -forward;
        yield return right;
        yield return -right;
    }

    private void AddTarget(NeedTargetKind kind, GameObject target)
    {
        // Null targets and duplicates are ignored, and the list for a kind is created on first
        // use.
        if (target == null) return;
        if (!_targetsByKind.TryGetValue(kind, out var list))
        {
            list = new List<GameObject>();
            _targetsByKind[kind] = list;
        }

        if (!list.Contains(target))
        {
            list.Add(target);
        }
    }

    private GameObject GetClosestTarget(NeedTargetKind kind, Vector3 agentPosition)
    {
        // Destroyed entries compare equal to null in Unity and are skipped; squared distances give
        // the same order as real ones.
        if (!_targetsByKind.TryGetValue(kind, out var list) || list.Count == 0) return null;

        GameObject best = null;
        float bestDistance = float.PositiveInfinity;
        foreach (var candidate in list)
        {
            if (candidate == null) continue;
            float distance = (candidate.transform.position - agentPosition).sqrMagnitude;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = candidate;
            }
        }

        return best;
    }

    private int GetTargetCount(NeedTargetKind kind)
    {
        return _targetsByKind.TryGetValue(kind, out var list) ? list.Count : 0;
    }

    private void EnsureRuntimeTargetRoot()
    {
        // A cached root is reused; otherwise a direct child with the configured name is adopted
        // before a new one is created.
        if (_runtimeTargetRoot == null)
        {
            var existing = transform.Find(runtimeTargetRootName);
            _runtimeTargetRoot = existing != null ? existing.gameObject : null;
        }

        if (_runtimeTargetRoot == null)
        {
            // A blank configured name falls back to RuntimeWiseNeedTargets for the new root, while
            // the lookup above still uses the blank name.
            _runtimeTargetRoot = new GameObject(string.IsNullOrWhiteSpace(runtimeTargetRootName) ? "RuntimeWiseNeedTargets" : runtimeTargetRootName);
            _runtimeTargetRoot.transform.SetParent(transform, false);
        }
    }

    private void ClearRuntimeTargets()
    {
        if (_runtimeTargetRoot == null) return;

        for (int i = _runtimeTargetRoot.transform.childCount - 1; i >= 0; i--)
        {
            var child = _runtimeTargetRoot.transform.GetChild(i);
            if (child == null) continue;
            Destroy(child.gameObject);
        }
    }

    private bool IsUnderRuntimeTargetRoot(Transform tr)
    {
        if (_runtimeTargetRoot == null || tr == null) return false;
        return tr == _runtimeTargetRoot.transform || tr.IsChildOf(_runtimeTargetRoot.transform);
    }

    private static bool ContainsAnyKeyword(string name, string[] keywords)
    {
        if (string.IsNullOrWhiteSpace(name) || keywords == null) return false;

        // Both sides are lowered, so the match ignores case; blank keywords are skipped because an
        // empty substring matches every name.
        string lowered = name.ToLowerInvariant();
        for (int i = 0; i < keywords.Length; i++)
        {
            string keyword = keywords[i];
            if (string.IsNullOrWhiteSpace(keyword)) continue;
            if (lowered.Contains(keyword.ToLowerInvariant())) return true;
        }

        return false;
    }

    private static bool TryCalculateBounds(Transform target, out Bounds bounds)
    {
        // Inactive children are fetched and then filtered out, so only enabled renderers active in
        // the hierarchy add to the world-space box.
        var renderers = target.GetComponentsInChildren<Renderer>(true)
            .Where(renderer => renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy)
            .ToArray();

        if (renderers.Length == 0)
        {
            bounds = default;
            return false;
        }

        bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
        {
            bounds.Encapsulate(renderers[i].bounds);
        }

        // A box of near-zero size counts as no bounds.
        return bounds.size.sqrMagnitude > 0.0001f;
    }

    private static Vector3 Flatten(Vector3 value)
    {
        value.y = 0f;
        // Returns zero for vertical or zero input, which GetCandidateDirections replaces with a
        // world axis.
        return value.sqrMagnitude > 0.0001f ? value.normalized : Vector3.zero;
    }

    /// <summary>
    /// Result of a downward ray: ResolveSurfaceAtWorldPoint sets room or outside, not both, and
    /// default means neither was found.
    /// </summary>
    private struct SurfacePreference
    {
        public ProceduralRoom room;
        public ProceduralOutside outside;
    }

    private SurfacePreference ResolvePreferredSurface(Transform furniture, Bounds bounds)
    {
        // The ray starts one unit above the furniture's top so everything beneath is hit; the
        // furniture's own colliders are skipped during resolution.
        Vector3 furnitureTopPoint = new Vector3(bounds.center.x, bounds.max.y + 1f, bounds.center.z);
        return ResolveSurfaceAtWorldPoint(furnitureTopPoint, furniture);
    }

    /// <summary>
    /// Example: furniture standing in room A scores 100 for a point in A, 60 in another room, 10
    /// outside and 0 over nothing; with no preference, any room scores 50 and outside 25.
    /// </summary>
    private int ScoreCandidateSurface(Vector3 position, Transform furniture, SurfacePreference preferredSurface)
    {
        SurfacePreference candidateSurface = ResolveSurfaceAtWorldPoint(position + Vector3.up * 1f, furniture);

        if (preferredSurface.room != null)
        {
            if (candidateSurface.room == preferredSurface.room) return 100;
            if (candidateSurface.room != null) return 60;
            if (candidateSurface.outside != null) return 10;
            return 0;
        }

        if (preferredSurface.outside != null)
        {
            if (candidateSurface.outside == preferredSurface.outside) return 100;
            if (candidateSurface.outside != null) return 60;
            if (candidateSurface.room != null) return 10;
            return 0;
        }

        if (candidateSurface.room != null) return 50;
        if (candidateSurface.outside != null) return 25;
        return 0;
    }

    private SurfacePreference ResolveSurfaceAtWorldPoint(Vector3 origin, Transform furniture)
    {
        // Casts against all layers and ignores triggers; RaycastAll returns hits in no set order,
        // so they are sorted nearest first. Hits on the furniture or on objects under neither a
        // room nor an outside are passed over, and a room is checked before an outside on the same
        // hit.
        var hits = Physics.RaycastAll(origin, Vector3.down, 10f, ~0, QueryTriggerInteraction.Ignore);
        if (hits == null || hits.Length == 0)
        {
            return default;
        }

        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

        foreach (var hit in hits)
        {
            if (hit.collider == null) continue;

            Transform hitTransform = hit.collider.transform;
            if (furniture != null && (hitTransform == furniture || hitTransform.IsChildOf(furniture)))
            {
                continue;
            }

            var room = hitTransform.GetComponentInParent<ProceduralRoom>();
            if (room != null)
            {
                return new SurfacePreference { room = room, outside = null };
            }

            var outside = hitTransform.GetComponentInParent<ProceduralOutside>();
            if (outside != null)
            {
                return new SurfacePreference { room = null, outside = outside };
            }
        }

        return default;
    }
}
