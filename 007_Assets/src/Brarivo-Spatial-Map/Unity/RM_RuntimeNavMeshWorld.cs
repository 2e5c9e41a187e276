/*
 * Builds one runtime NavMesh for a procedurally generated building scene, on demand. RebuildNow
 * drives the whole sequence. It configures the NavMeshSurface and a hidden ground cube and
 * disables every other surface. It then places temporary box-collider bridges across door segments
 * and marks roofs, ceilings, room boxes and door meshes as ignored. Next it bakes, turns the
 * bridge colliders off, adds NavMeshLinks across the same doors and warps agents onto the new
 * mesh. Door positions come from each FloorController's opening spaces, with ProceduralOpening
 * transforms used only when that path yields nothing.
 */
using System.Collections.Generic;
using Exoa.Designer;
using Exoa.Designer.DataModel;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Runtime NavMesh world for Brarivo-Spatial-Maps.
/// - Excludes Exoa roofs, ceilings, room boxes and door meshes from the NavMesh build.
/// - Keeps an invisible walkable ground slab as a fallback.
/// - Adds doorway bridges and doorway NavMesh links at ProceduralOpening/Door pieces.
/// </summary>
public class RM_RuntimeNavMeshWorld : MonoBehaviour
{
    /// <summary>
    /// These values are copied onto the NavMeshSurface by EnsureRuntimeSurface on every Initialize,
    /// so Inspector edits take effect at the next rebuild.
    /// </summary>
    [Header("Runtime NavMesh")]
    [SerializeField] private bool enableRuntimeNavMesh = true;
    [SerializeField] private bool disableOtherSceneSurfaces = true;
    [SerializeField] private int agentTypeId = 0;
    /// <summary>
    /// No initializer: stays at its enum's zero value unless set in the Inspector.
    /// </summary>
    [SerializeField] private CollectObjects collectObjects;
    /// <summary>
    /// With PhysicsColliders the hidden ground and the doorway bridges are picked up through their
    /// colliders. Bridges have no renderer at all, so under render-mesh collection they would add
    /// nothing.
    /// </summary>
    [SerializeField] private NavMeshCollectGeometry useGeometry = NavMeshCollectGeometry.PhysicsColliders;
    /// <summary>
    /// ~0 selects every layer. Bridges are created on the default layer, so narrowing this mask can
    /// drop them from the bake.
    /// </summary>
    [SerializeField] private LayerMask layerMask = ~0;
    [SerializeField] private bool overrideTileSize;
    [SerializeField] private int tileSize = 256;
    [SerializeField] private bool overrideVoxelSize;
    /// <summary>
    /// 1/6 is about 0.167 world units per voxel, used only when overrideVoxelSize is set.
    /// </summary>
    [SerializeField] private float voxelSize = 1f / 6f;
    [SerializeField] private float minRegionArea = 2f;
    [SerializeField] private bool ignoreNavMeshAgent = true;
    [SerializeField] private bool ignoreNavMeshObstacle = true;

    /// <summary>
    /// The ground is a unit cube primitive scaled to hiddenGroundSize. With the defaults its top
    /// face sits at local y = -0.5 + 0.5 = 0, a 120 by 120 slab under the building.
    /// </summary>
    [Header("Fallback Ground")]
    [SerializeField] private bool createHiddenGround = true;
    [SerializeField] private string hiddenGroundName = "RuntimeNavMeshGround";
    [SerializeField] private Vector3 hiddenGroundLocalPosition = new Vector3(0f, -0.5f, 0f);
    [SerializeField] private Vector3 hiddenGroundSize = new Vector3(120f, 1f, 120f);
    [SerializeField] private bool hideGroundRenderer = true;

    /// <summary>
    /// sampleDistance is clamped to at least 0.5 when searching for a NavMesh point near each
    /// agent.
    /// </summary>
    [Header("Agent Recovery")]
    [SerializeField] private bool warpAgentsAfterBuild = true;
    [SerializeField] private float sampleDistance = 12f;

    /// <summary>
    /// The roof, ceiling and room-box flags each gate both the component-based search and the
    /// matching name fallback in ApplyRuntimeExclusions. Door meshes have no name fallback.
    /// </summary>
    [Header("Exclusions")]
    [SerializeField] private bool excludeExoaRoofs = true;
    [SerializeField] private bool excludeExoaCeilings = true;
    [SerializeField] private bool excludeExoaRoomBoxes = true;
    [SerializeField] private bool excludeExoaDoorMeshes = true;

    /// <summary>
    /// Bridges are collider-only slabs baked into the NavMesh so walkable area continues through
    /// door gaps. The defaults give a slab 2.2 deep and 0.08 tall, centred 0.04 below the bridge
    /// origin, so its top face is flush with the origin.
    /// </summary>
    [Header("Door Bridges")]
    [SerializeField] private bool createDoorwayBridges = true;
    [SerializeField] private string doorwayBridgeRootName = "RuntimeNavMeshDoorBridges";
    [SerializeField] private float doorwayBridgeDepth = 2.2f;
    [SerializeField] private float doorwayBridgeHeight = 0.08f;
    [SerializeField] private float doorwayBridgeWidthPadding = 0.2f;
    [SerializeField] private float doorwayBridgeVerticalOffset = -0.04f;
    [SerializeField] private bool disableDoorwayBridgeCollidersAfterBuild = true;

    /// <summary>
    /// Links cross the door along local Z, from -1.2 to +1.2 with the default span, and are widened
    /// by the padding.
    /// </summary>
    [Header("Door Links")]
    [SerializeField] private bool createDoorwayLinks = true;
    [SerializeField] private string doorwayLinkRootName = "RuntimeNavMeshDoorLinks";
    [SerializeField] private float doorwayLinkSpan = 2.4f;
    [SerializeField] private float doorwayLinkWidthPadding = 0.3f;
    [SerializeField] private float doorwayLinkVerticalOffset = 0.05f;
    [SerializeField] private bool doorwayLinksBidirectional = true;

    /// <summary>
    /// Cached references to generated objects. Each Ensure method first looks up an existing child
    /// by its configured name, so helpers from earlier calls are reused rather than duplicated.
    /// </summary>
    private NavMeshSurface _runtimeSurface;
    private GameObject _hiddenGround;
    private GameObject _doorwayBridgeRoot;
    private GameObject _doorwayLinkRoot;
    /// <summary>
    /// Counts from the most recent rebuild, reset to zero at the start of each bridge or link phase
    /// and exposed through the public properties.
    /// </summary>
    private int _lastDoorwayBridgeCount;
    private int _lastDoorwayLinkCount;

    public bool IsEnabled => enableRuntimeNavMesh;
    public int LastDoorwayBridgeCount => _lastDoorwayBridgeCount;
    public int LastDoorwayLinkCount => _lastDoorwayLinkCount;

    /// <summary>
    /// Can be called repeatedly: it reuses the existing surface and ground and reapplies the
    /// current settings. RebuildNow calls it itself before every bake.
    /// </summary>
    public void Initialize()
    {
        if (!enableRuntimeNavMesh)
            return;

        EnsureRuntimeSurface();
        EnsureHiddenGround();
        DisableOtherSurfaces();
    }

    /// <summary>
    /// Returns false without baking when the feature is off or no surface exists, and true after a
    /// full bake. Bridges must exist with colliders enabled before BuildNavMesh so they are
    /// collected. Exclusions must be in place before the bake to take effect, and links are added
    /// only afterwards.
    /// </summary>
    public bool RebuildNow()
    {
        if (!enableRuntimeNavMesh)
            return false;

        Initialize();

        if (_runtimeSurface == null)
            return false;

        RebuildDoorwayBridges();

        Debug.Log($"[RuntimeNavMeshWorld] Rebuilding runtime NavMesh. Doorway bridges: {_lastDoorwayBridgeCount}");
        ApplyRuntimeExclusions();
        _runtimeSurface.BuildNavMesh();

        // Bridge colliders are needed only during collection, since the baked mesh keeps their
        // walkable area. Turning them off stops them acting as physical slabs in the door
        // openings. The next rebuild replaces them with fresh, enabled ones.
        if (disableDoorwayBridgeCollidersAfterBuild)
            SetDoorwayBridgeCollidersEnabled(false);

        RebuildDoorwayLinks();

        // Agents that stood on the previous mesh may now be off the new one; warping snaps them
        // back onto it.
        int warpedAgents = 0;
        if (warpAgentsAfterBuild)
            warpedAgents = WarpAgentsToNearestNavMesh();

        Debug.Log(
            $"[RuntimeNavMeshWorld] Runtime NavMesh rebuilt. Doorway bridges: {_lastDoorwayBridgeCount}, doorway links: {_lastDoorwayLinkCount}, warped agents: {warpedAgents}");
        return true;
    }

    /// <summary>
    /// Finds or adds the NavMeshSurface on this GameObject, then overwrites all its build settings
    /// from the serialized fields. Values set directly on the component are therefore replaced at
    /// each Initialize.
    /// </summary>
    private void EnsureRuntimeSurface()
    {
        if (_runtimeSurface == null)
        {
            _runtimeSurface = GetComponent<NavMeshSurface>();
            if (_runtimeSurface == null)
                _runtimeSurface = gameObject.AddComponent<NavMeshSurface>();
        }

        _runtimeSurface.agentTypeID = agentTypeId;
        _runtimeSurface.collectObjects = collectObjects;
        _runtimeSurface.useGeometry = useGeometry;
        _runtimeSurface.layerMask = layerMask;
        _runtimeSurface.ignoreNavMeshAgent = ignoreNavMeshAgent;
        _runtimeSurface.ignoreNavMeshObstacle = ignoreNavMeshObstacle;
        _runtimeSurface.overrideTileSize = overrideTileSize;
        _runtimeSurface.tileSize = tileSize;
        _runtimeSurface.overrideVoxelSize = overrideVoxelSize;
        _runtimeSurface.voxelSize = voxelSize;
        _runtimeSurface.minRegionArea = minRegionArea;
    }

    /// <summary>
    /// Finds a child named hiddenGroundName or creates a cube primitive for it, then reapplies its
    /// transform and renderer visibility. The primitive's BoxCollider is left enabled, which is
    /// what makes it walkable under collider-based collection.
    /// </summary>
    private void EnsureHiddenGround()
    {
        if (!createHiddenGround)
            return;

        if (_hiddenGround == null)
        {
            Transform existing = transform.Find(hiddenGroundName);
            _hiddenGround = existing != null ? existing.gameObject : null;
        }

        if (_hiddenGround == null)
        {
            _hiddenGround = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _hiddenGround.name = string.IsNullOrWhiteSpace(hiddenGroundName)
                ? "RuntimeNavMeshGround"
                : hiddenGroundName;
            _hiddenGround.transform.SetParent(transform, false);
        }

        _hiddenGround.transform.localPosition = hiddenGroundLocalPosition;
        _hiddenGround.transform.localRotation = Quaternion.identity;
        // SanitizeGroundSize clamps the size, e.g. (0, 0.05, 200) becomes (1, 0.1, 200).
        _hiddenGround.transform.localScale = SanitizeGroundSize(hiddenGroundSize);

        MeshRenderer renderer = _hiddenGround.GetComponent<MeshRenderer>();
        // Only rendering is toggled; the collider remains for the bake.
        if (renderer != null)
            renderer.enabled = !hideGroundRenderer;
    }

    /// <summary>
    /// Destroys the previous bridges, then creates one per distinct door segment. FloorController
    /// data is tried first across all controllers. The ProceduralOpening scan runs only when that
    /// produced zero bridges, so the two sources are never mixed in one rebuild.
    /// </summary>
    private void RebuildDoorwayBridges()
    {
        ClearDoorwayBridges();
        _lastDoorwayBridgeCount = 0;
        if (!createDoorwayBridges)
            return;

        EnsureDoorwayBridgeRoot();
        // One key set spans every controller in this rebuild, so a door segment reported twice
        // yields a single bridge.
        HashSet<string> createdBridgeKeys = new HashSet<string>();

        FloorController[] floorControllers = Object.FindObjectsByType<FloorController>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        for (int i = 0; i < floorControllers.Length; i++)
        {
            _lastDoorwayBridgeCount += CreateDoorwayBridgesFromFloorController(floorControllers[i], createdBridgeKeys);
        }

        if (_lastDoorwayBridgeCount > 0)
            return;

        ProceduralOpening[] openings = Object.FindObjectsByType<ProceduralOpening>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        for (int i = 0; i < openings.Length; i++)
        {
            ProceduralOpening opening = openings[i];
            if (!ShouldCreateDoorwayBridge(opening))
                continue;

            // The fallback uses the opening transform directly. Its key rounds x, z and width to
            // two decimals, so openings at x = 1.004 and x = 1.001 both key as 1.00 and share one
            // bridge.
            if (TryCreateDoorwayBridge(
                opening.transform.position,
                opening.transform.rotation,
                opening.width,
                $"opening:{opening.transform.position.x:F2}:{opening.transform.position.z:F2}:{opening.width:F2}",
                createdBridgeKeys))
            {
                _lastDoorwayBridgeCount++;
            }
        }
    }

    /// <summary>
    /// Adds an ignore-from-build NavMeshModifier to roof, ceiling, room-box and door geometry so
    /// none of it, children included, is collected by the bake. The modifiers stay on those objects
    /// after the bake.
    /// </summary>
    private void ApplyRuntimeExclusions()
    {
        if (excludeExoaRoofs)
        {
            ProceduralRoofTop[] roofTops = Object.FindObjectsByType<ProceduralRoofTop>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            for (int i = 0; i < roofTops.Length; i++)
            {
                if (roofTops[i] != null && roofTops[i].roofMf != null)
                    MarkIgnoredFromBuild(roofTops[i].roofMf.gameObject);
            }

            BuildingMaterialController[] materials = Object.FindObjectsByType<BuildingMaterialController>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != null && materials[i].roof != null)
                    MarkIgnoredFromBuild(materials[i].roof.gameObject);
            }
        }

        ProceduralRoom[] rooms = Object.FindObjectsByType<ProceduralRoom>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        for (int i = 0; i < rooms.Length; i++)
        {
            ProceduralRoom room = rooms[i];
            if (room == null)
                continue;

            if (excludeExoaCeilings && room.ceiling != null)
                MarkIgnoredFromBuild(room.ceiling.gameObject);

            if (excludeExoaRoomBoxes && room.roomBox != null)
                MarkIgnoredFromBuild(room.roomBox.gameObject);
        }

        if (excludeExoaDoorMeshes)
        {
            ProceduralOpening[] openings = Object.FindObjectsByType<ProceduralOpening>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            for (int i = 0; i < openings.Length; i++)
            {
                ProceduralOpening opening = openings[i];
                if (opening == null)
                    continue;

                if (opening.doorMf != null)
                    MarkIgnoredFromBuild(opening.doorMf.gameObject);
                if (opening.glassMf != null)
                    MarkIgnoredFromBuild(opening.glassMf.gameObject);
                if (opening.handleMf != null)
                    MarkIgnoredFromBuild(opening.handleMf.gameObject);
            }
        }

        // These name fallbacks catch objects with exactly these names that the component fields
        // did not reach. Each call scans every Transform in the scene, inactive ones included.
        ApplyNameFallback("Roof", excludeExoaRoofs);
        ApplyNameFallback("Ceiling", excludeExoaCeilings);
        ApplyNameFallback("RoomBox", excludeExoaRoomBoxes);
    }

    /// <summary>
    /// Matches names exactly and case-sensitively, so an object named "Roof (1)" is not excluded.
    /// </summary>
    private void ApplyNameFallback(string objectName, bool enabled)
    {
        if (!enabled || string.IsNullOrWhiteSpace(objectName))
            return;

        Transform[] transforms = Object.FindObjectsByType<Transform>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        for (int i = 0; i < transforms.Length; i++)
        {
            Transform t = transforms[i];
            if (t != null && t.name == objectName)
                MarkIgnoredFromBuild(t.gameObject);
        }
    }

    /// <summary>
    /// Reuses an existing modifier or adds one. The hidden ground is never marked, so a name match
    /// cannot remove the fallback floor. applyToChildren extends the exclusion to the whole
    /// subtree, and overrideArea is cleared because the object is dropped rather than relabelled.
    /// </summary>
    private void MarkIgnoredFromBuild(GameObject target)
    {
        if (target == null || target == _hiddenGround)
            return;

        NavMeshModifier modifier = target.GetComponent<NavMeshModifier>();
        if (modifier == null)
            modifier = target.AddComponent<NavMeshModifier>();

        modifier.ignoreFromBuild = true;
        modifier.overrideArea = false;
        modifier.applyToChildren = true;
    }

    /// <summary>
    /// Finds or creates the child root that holds the bridges, then reactivates it so the bridges
    /// under it are live for collection.
    /// </summary>
    private void EnsureDoorwayBridgeRoot()
    {
        if (_doorwayBridgeRoot == null)
        {
            Transform existing = transform.Find(doorwayBridgeRootName);
            _doorwayBridgeRoot = existing != null ? existing.gameObject : null;
        }

        if (_doorwayBridgeRoot == null)
        {
            _doorwayBridgeRoot = new GameObject(string.IsNullOrWhiteSpace(doorwayBridgeRootName)
                ? "RuntimeNavMeshDoorBridges"
                : doorwayBridgeRootName);
            _doorwayBridgeRoot.transform.SetParent(transform, false);
        }

        _doorwayBridgeRoot.SetActive(true);
    }

    /// <summary>
    /// Mirrors EnsureDoorwayBridgeRoot for the container that holds the link objects.
    /// </summary>
    private void EnsureDoorwayLinkRoot()
    {
        if (_doorwayLinkRoot == null)
        {
            Transform existing = transform.Find(doorwayLinkRootName);
            _doorwayLinkRoot = existing != null ? existing.gameObject : null;
        }

        if (_doorwayLinkRoot == null)
        {
            _doorwayLinkRoot = new GameObject(string.IsNullOrWhiteSpace(doorwayLinkRootName)
                ? "RuntimeNavMeshDoorLinks"
                : doorwayLinkRootName);
            _doorwayLinkRoot.transform.SetParent(transform, false);
        }

        _doorwayLinkRoot.SetActive(true);
    }

    /// <summary>
    /// Walks the children from last to first. Each child is deactivated before Destroy because
    /// Destroy only takes effect at the end of the frame. Deactivating removes the old bridge from
    /// the scene at once, before the bake that follows in the same RebuildNow call.
    /// </summary>
    private void ClearDoorwayBridges()
    {
        if (_doorwayBridgeRoot == null)
            return;

        for (int i = _doorwayBridgeRoot.transform.childCount - 1; i >= 0; i--)
        {
            Transform child = _doorwayBridgeRoot.transform.GetChild(i);
            if (child == null)
                continue;

            child.gameObject.SetActive(false);
            Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// Same teardown for links: deactivation disables each NavMeshLink immediately rather than at
    /// the end of the frame.
    /// </summary>
    private void ClearDoorwayLinks()
    {
        if (_doorwayLinkRoot == null)
            return;

        for (int i = _doorwayLinkRoot.transform.childCount - 1; i >= 0; i--)
        {
            Transform child = _doorwayLinkRoot.transform.GetChild(i);
            if (child == null)
                continue;

            child.gameObject.SetActive(false);
            Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// Shared filter for the ProceduralOpening fallback of both bridges and links. Only active Door
    /// openings wider than 0.05 qualify, so other opening types and near-zero widths are skipped.
    /// </summary>
    private bool ShouldCreateDoorwayBridge(ProceduralOpening opening)
    {
        return opening != null
            && opening.gameObject.activeInHierarchy
            && opening.type == FloorMapItemType.Door
            && opening.width > 0.05f;
    }

    /// <summary>
    /// Turns each door opening space of the controller's level into one bridge per segment.
    /// Inactive controllers are included. A segment pairs normalizedPositions[i] with
    /// directions[i]; extra entries in the longer list are ignored, and directions with no
    /// horizontal component are skipped.
    /// </summary>
    private int CreateDoorwayBridgesFromFloorController(FloorController floorController, HashSet<string> createdBridgeKeys)
    {
        if (floorController == null)
            return 0;

        Exoa.Designer.Grid grid = floorController.GetGrid();
        FloorMapLevel levelData = floorController.LevelData;
        if (grid == null || levelData.spaces == null || levelData.spaces.Count == 0)
            return 0;

        int createdCount = 0;
        List<FloorMapItem> allSpaces = levelData.GetAllOpeningSpaces();
        for (int i = 0; i < allSpaces.Count; i++)
        {
            FloorMapItem space = allSpaces[i];
            if (space.GetItemType(null) != FloorMapItemType.Door)
                continue;
            if (space.width <= 0.05f)
                continue;
            if (space.normalizedPositions == null || space.directions == null)
                continue;

            int segmentCount = Mathf.Min(space.normalizedPositions.Count, space.directions.Count);
            for (int seg = 0; seg < segmentCount; seg++)
            {
                Vector3 direction = space.directions[seg];
                direction.y = 0f;
                if (direction.sqrMagnitude < 0.0001f)
                    continue;
                direction.Normalize();

                Vector2 normalized = new Vector2(space.normalizedPositions[seg].x, space.normalizedPositions[seg].y);
                // The centre lies half the door width along the segment direction from the grid
                // point, then drops to y = 0. Example: grid point (2, 0, 4), direction (1, 0, 0)
                // and width 1 give centre (2.5, 0, 4).
                Vector3 center = grid.GetWorldPosition(normalized) + direction * space.width * 0.5f;
                center.y = 0f;
                // LookRotation aims local Z along the segment, and the extra 90-degree yaw swings
                // it across the wall. Local X then runs along the door width and local Z crosses
                // it; for direction +X the result is yaw 180.
                Quaternion rotation = Quaternion.Euler(0f, 90f, 0f) * Quaternion.LookRotation(direction, Vector3.up);

                // The key includes the direction, so a segment with the reverse direction produces
                // a different key and its own bridge.
                string bridgeKey = $"door:{center.x:F2}:{center.z:F2}:{direction.x:F2}:{direction.z:F2}:{space.width:F2}";
                if (TryCreateDoorwayBridge(center, rotation, space.width, bridgeKey, createdBridgeKeys))
                    createdCount++;
            }
        }

        return createdCount;
    }

    /// <summary>
    /// Returns false only for a key already used in this rebuild; a null key set turns
    /// de-duplication off. Requires EnsureDoorwayBridgeRoot to have run. The collider is clamped to
    /// at least 0.2 wide, 0.02 tall and 0.4 deep; with the defaults a 1-wide door gives 1.2 x 0.08
    /// x 2.2.
    /// </summary>
    private bool TryCreateDoorwayBridge(Vector3 center, Quaternion rotation, float width, string uniqueKey, HashSet<string> createdBridgeKeys)
    {
        if (createdBridgeKeys != null && !createdBridgeKeys.Add(uniqueKey))
            return false;

        // After a successful Add the count already includes this key, so names run DoorBridge_1,
        // DoorBridge_2 and so on.
        GameObject bridge = new GameObject($"DoorBridge_{createdBridgeKeys?.Count ?? 0}");
        bridge.transform.SetParent(_doorwayBridgeRoot.transform, false);
        bridge.transform.SetPositionAndRotation(center, rotation);

        BoxCollider collider = bridge.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, doorwayBridgeVerticalOffset, 0f);
        collider.size = new Vector3(
            Mathf.Max(0.2f, width + doorwayBridgeWidthPadding),
            Mathf.Max(0.02f, doorwayBridgeHeight),
            Mathf.Max(0.4f, doorwayBridgeDepth));

        return true;
    }

    /// <summary>
    /// Runs after the bake and mirrors RebuildDoorwayBridges. FloorController door segments come
    /// first, with the ProceduralOpening fallback only when none were produced, and links use their
    /// own key set.
    /// </summary>
    private void RebuildDoorwayLinks()
    {
        ClearDoorwayLinks();
        _lastDoorwayLinkCount = 0;
        if (!createDoorwayLinks)
            return;

        EnsureDoorwayLinkRoot();
        HashSet<string> createdLinkKeys = new HashSet<string>();

        FloorController[] floorControllers = Object.FindObjectsByType<FloorController>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        for (int i = 0; i < floorControllers.Length; i++)
        {
            _lastDoorwayLinkCount += CreateDoorwayLinksFromFloorController(floorControllers[i], createdLinkKeys);
        }

        if (_lastDoorwayLinkCount > 0)
            return;

        ProceduralOpening[] openings = Object.FindObjectsByType<ProceduralOpening>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        for (int i = 0; i < openings.Length; i++)
        {
            ProceduralOpening opening = openings[i];
            if (!ShouldCreateDoorwayBridge(opening))
                continue;

            if (TryCreateDoorwayLink(
                opening.transform.position,
                opening.transform.rotation,
                opening.width,
                $"opening:{opening.transform.position.x:F2}:{opening.transform.position.z:F2}:{opening.width:F2}",
                createdLinkKeys))
            {
                _lastDoorwayLinkCount++;
            }
        }
    }

    /// <summary>
    /// Uses the same segment filtering and placement math as
    /// CreateDoorwayBridgesFromFloorController, so each link shares its bridge's position and
    /// orientation.
    /// </summary>
    private int CreateDoorwayLinksFromFloorController(FloorController floorController, HashSet<string> createdLinkKeys)
    {
        if (floorController == null)
            return 0;

        Exoa.Designer.Grid grid = floorController.GetGrid();
        FloorMapLevel levelData = floorController.LevelData;
        if (grid == null || levelData.spaces == null || levelData.spaces.Count == 0)
            return 0;

        int createdCount = 0;
        List<FloorMapItem> allSpaces = levelData.GetAllOpeningSpaces();
        for (int i = 0; i < allSpaces.Count; i++)
        {
            FloorMapItem space = allSpaces[i];
            if (space.GetItemType(null) != FloorMapItemType.Door)
                continue;
            if (space.width <= 0.05f)
                continue;
            if (space.normalizedPositions == null || space.directions == null)
                continue;

            int segmentCount = Mathf.Min(space.normalizedPositions.Count, space.directions.Count);
            for (int seg = 0; seg < segmentCount; seg++)
            {
                Vector3 direction = space.directions[seg];
                direction.y = 0f;
                if (direction.sqrMagnitude < 0.0001f)
                    continue;
                direction.Normalize();

                Vector2 normalized = new Vector2(space.normalizedPositions[seg].x, space.normalizedPositions[seg].y);
                Vector3 center = grid.GetWorldPosition(normalized) + direction * space.width * 0.5f;
                center.y = 0f;
                Quaternion rotation = Quaternion.Euler(0f, 90f, 0f) * Quaternion.LookRotation(direction, Vector3.up);

                string linkKey = $"door:{center.x:F2}:{center.z:F2}:{direction.x:F2}:{direction.z:F2}:{space.width:F2}";
                if (TryCreateDoorwayLink(center, rotation, space.width, linkKey, createdLinkKeys))
                    createdCount++;
            }
        }

        return createdCount;
    }

    /// <summary>
    /// Creates a NavMeshLink crossing the door along local Z. Width example: a 1-wide door with the
    /// default padding gives 1.3, and the width is never below 0.2.
    /// </summary>
    private bool TryCreateDoorwayLink(Vector3 center, Quaternion rotation, float width, string uniqueKey, HashSet<string> createdLinkKeys)
    {
        if (createdLinkKeys != null && !createdLinkKeys.Add(uniqueKey))
            return false;

        GameObject linkObject = new GameObject($"DoorLink_{createdLinkKeys?.Count ?? 0}");
        linkObject.transform.SetParent(_doorwayLinkRoot.transform, false);
        linkObject.transform.SetPositionAndRotation(center, rotation);

        NavMeshLink link = linkObject.AddComponent<NavMeshLink>();
        link.agentTypeID = agentTypeId;
        link.startPoint = new Vector3(0f, doorwayLinkVerticalOffset, -doorwayLinkSpan * 0.5f);
        link.endPoint = new Vector3(0f, doorwayLinkVerticalOffset, doorwayLinkSpan * 0.5f);
        link.width = Mathf.Max(0.2f, width + doorwayLinkWidthPadding);
        link.bidirectional = doorwayLinksBidirectional;
        // A negative costModifier makes the link use its area's cost instead of an override.
        link.costModifier = -1f;
        // autoUpdate is off because the link is placed once. UpdateLink applies the endpoints and
        // width at the current transform right away.
        link.autoUpdate = false;
        link.UpdateLink();

        return true;
    }

    /// <summary>
    /// Toggles every bridge collider, inactive ones included; RebuildNow uses it to switch them off
    /// after the bake.
    /// </summary>
    private void SetDoorwayBridgeCollidersEnabled(bool enabled)
    {
        if (_doorwayBridgeRoot == null)
            return;

        BoxCollider[] colliders = _doorwayBridgeRoot.GetComponentsInChildren<BoxCollider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            if (colliders[i] != null)
                colliders[i].enabled = enabled;
        }
    }

    /// <summary>
    /// Removes baked data from every other NavMeshSurface and disables it, so after Initialize only
    /// the runtime surface contributes NavMesh.
    /// </summary>
    private void DisableOtherSurfaces()
    {
        if (!disableOtherSceneSurfaces)
            return;

        NavMeshSurface[] surfaces = Object.FindObjectsByType<NavMeshSurface>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        for (int i = 0; i < surfaces.Length; i++)
        {
            NavMeshSurface surface = surfaces[i];
            if (surface == null)
                continue;
            if (surface == _runtimeSurface)
                continue;

            surface.RemoveData();
            surface.enabled = false;
        }
    }

    /// <summary>
    /// Only active, enabled agents are moved. Each is sampled near its own position first. If
    /// nothing is in range, the world position of hiddenGroundLocalPosition is tried, and the agent
    /// is left alone when that fails too. ResetPath drops any path planned on the old mesh, and the
    /// return value counts successful warps.
    /// </summary>
    private int WarpAgentsToNearestNavMesh()
    {
        int warped = 0;
        NavMeshAgent[] agents = Object.FindObjectsByType<NavMeshAgent>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        for (int i = 0; i < agents.Length; i++)
        {
            NavMeshAgent agent = agents[i];
            if (agent == null || !agent.gameObject.activeInHierarchy || !agent.enabled)
                continue;

            if (!TryFindNearestNavMeshPosition(agent.transform.position, out NavMeshHit hit))
            {
                Vector3 hiddenGroundTarget = transform.TransformPoint(hiddenGroundLocalPosition);
                if (!TryFindNearestNavMeshPosition(hiddenGroundTarget, out hit))
                    continue;
            }

            if (agent.Warp(hit.position))
            {
                agent.ResetPath();
                warped++;
            }
        }

        return warped;
    }

    private bool TryFindNearestNavMeshPosition(Vector3 position, out NavMeshHit hit)
    {
        // Searches all areas within sampleDistance, but never less than 0.5.
        return NavMesh.SamplePosition(position, out hit, Mathf.Max(0.5f, sampleDistance), NavMesh.AllAreas);
    }

    /// <summary>
    /// Keeps the ground cube at least 1 wide and deep and 0.1 thick, so zero or negative Inspector
    /// values still give the cube a non-degenerate collider.
    /// </summary>
    private static Vector3 SanitizeGroundSize(Vector3 requestedSize)
    {
        return new Vector3(
            Mathf.Max(1f, requestedSize.x),
            Mathf.Max(0.1f, requestedSize.y),
            Mathf.Max(1f, requestedSize.z));
    }
}
