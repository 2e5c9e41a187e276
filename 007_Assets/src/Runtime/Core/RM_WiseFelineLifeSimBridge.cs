/*
 * Turns a character that is reported as ready or loaded into a life-sim agent. It builds a house,
 * a hidden floor and a NavMesh once, then swaps in a new agent prefab for each character it
 * receives. OnEnable hooks both source events to StartLifeSimWithCharacter. That call checks the
 * prefabs, runs EnsureEnvironment and bakes the NavMesh on the first run only, then calls
 * ReplaceAgent. ReplaceAgent puts the model under the agent, fits the NavMeshAgent to it, places
 * it near the house's named targets and aims the main camera.
 */
using Unity.AI.Navigation;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.AI;

public class RM_WiseFelineLifeSimBridge : MonoBehaviour
{
    private const string AgentPrefabGuid = "8340874c9353d3a4dbef1a2e79fa01c0";
    private const string HousePrefabGuid = "819f1aeb6d1c2fe429da4cc66082a90e";

    [Header("Source")]
    [SerializeField]
    private RM_OneClickImageToHumanoidButton source;
    [SerializeField]
    private RM_LoadLatestSavedGlbButton loadSource;

    [Header("Wise Feline Assets")]
    [SerializeField]
    private GameObject agentPrefab;
    [SerializeField]
    private GameObject housePrefab;
    [SerializeField]
    private RuntimeAnimatorController movementAnimatorController;
    [Header("Camera")]
    [SerializeField]
    private bool configureMainCamera = true;
    [SerializeField]
    private Vector3 cameraOffset = new Vector3(0f, 12f, -14f);
    [SerializeField]
    private Vector3 cameraEuler = new Vector3(35f, 0f, 0f);

    [Header("Environment")]
    [SerializeField]
    private Vector3 environmentPosition = Vector3.zero;
    [SerializeField]
    private Vector3 navMeshFloorSize = new Vector3(40f, 1f, 40f);

    [Header("Optional UI")]
    [SerializeField]
    private TextMeshProUGUI statusText;

    private GameObject _environmentRoot;
    private NavMeshSurface _navMeshSurface;
    private GameObject _houseInstance;
    private GameObject _agentInstance;
    private GameObject _navMeshFloor;
    private GameObject _bedTarget;
    private GameObject _wcTarget;
    private GameObject _fridgeTarget;
    private GameObject _tvTarget;
    private bool _navMeshBuilt;

    /// <summary>
    /// Sources that are not assigned in the Inspector are found in the scene. Both events go to the
    /// same handler, so a generated character and a loaded one take the same path.
    /// </summary>
    private void OnEnable()
    {
        if (source == null)
            source = FindObjectOfType<RM_OneClickImageToHumanoidButton>();
        if (loadSource == null)
            loadSource = FindObjectOfType<RM_LoadLatestSavedGlbButton>();
        if (source != null)
            source.CharacterReady += HandleCharacterReady;
        if (loadSource != null)
            loadSource.CharacterLoaded += HandleCharacterReady;
    }

    /// <summary>
    /// Unsubscribes the handlers that OnEnable added, so a disabled bridge stops reacting to
    /// characters.
    /// </summary>
    private void OnDisable()
    {
        if (source != null)
            source.CharacterReady -= HandleCharacterReady;
        if (loadSource != null)
            loadSource.CharacterLoaded -= HandleCharacterReady;
    }

    private void HandleCharacterReady(GameObject characterRoot)
    {
        StartLifeSimWithCharacter(characterRoot);
    }

    /// <summary>
    /// Can also be called directly. The environment and the NavMesh are kept between calls, and
    /// only the agent is replaced.
    /// </summary>
    public void StartLifeSimWithCharacter(GameObject characterRoot)
    {
        if (characterRoot == null)
            return;

        if (!ValidateConfiguration())
            return;

        EnsureEnvironment();
        // The flag keeps later characters from rebaking. The NavMesh built for the first character
        // is reused.
        if (!_navMeshBuilt)
        {
            BuildNavMesh();
            _navMeshBuilt = true;
        }

        ReplaceAgent(characterRoot);
    }

    /// <summary>
    /// Fails if either prefab field is empty or does not resolve to a GameObject. Nothing is built
    /// in that case, and the only report is through the status text.
    /// </summary>
    private bool ValidateConfiguration()
    {
        if (ResolvePrefabAsset(housePrefab, HousePrefabGuid, "housePrefab") == null ||
            ResolvePrefabAsset(agentPrefab, AgentPrefabGuid, "agentPrefab") == null)
        {
            SetStatus(RM_Loc.T("Wise Feline bridge: prefab 解決失敗"));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Each piece is created only while its field is null, so repeated calls reuse the existing
    /// root, house, surface and floor. The four target lookups run on every call.
    /// </summary>
    private void EnsureEnvironment()
    {
        if (_environmentRoot == null)
        {
            _environmentRoot = new GameObject("WiseFeline LifeSim");
            _environmentRoot.transform.position = environmentPosition;
        }

        if (_houseInstance == null)
        {
            _houseInstance = InstantiatePrefabRoot(housePrefab, _environmentRoot.transform, "housePrefab");
            // If the house cannot be created, the method stops before the surface, the floor and
            // the targets are set up.
            if (_houseInstance == null)
            {
                SetStatus(RM_Loc.T("Wise Feline bridge: housePrefab の生成に失敗"));
                return;
            }
            _houseInstance.name = "LifeSimHouse";
            _houseInstance.transform.localPosition = Vector3.zero;
            _houseInstance.transform.localRotation = Quaternion.identity;
            _houseInstance.transform.localScale = Vector3.one;
        }

        if (_navMeshSurface == null)
        {
            _navMeshSurface = _environmentRoot.GetComponent<NavMeshSurface>();
            if (_navMeshSurface == null)
                _navMeshSurface = _environmentRoot.AddComponent<NavMeshSurface>();

            // The surface bakes only from the colliders of the root's children, that is the house
            // and the floor. Agents and obstacles are skipped so they do not carve holes in the
            // mesh.
            _navMeshSurface.collectObjects = CollectObjects.Children;
            _navMeshSurface.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
            _navMeshSurface.ignoreNavMeshAgent = true;
            _navMeshSurface.ignoreNavMeshObstacle = true;
            _navMeshSurface.agentTypeID = 0;
            _navMeshSurface.center = new Vector3(0f, 2f, 0f);
            _navMeshSurface.size = new Vector3(40f, 10f, 40f);
        }

        if (_navMeshFloor == null)
        {
            Vector3 floorSize = navMeshFloorSize;
            // Any size that is zero or negative on any axis falls back to the default 40×1×40.
            if (floorSize.x <= 0f || floorSize.y <= 0f || floorSize.z <= 0f)
                floorSize = new Vector3(40f, 1f, 40f);

            _navMeshFloor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _navMeshFloor.name = "NavMeshFloor";
            _navMeshFloor.transform.SetParent(_environmentRoot.transform, false);
            // The cube is moved down by half of its unit height, so with a Y scale of 1 its top
            // face lies at the root's local Y of 0.
            _navMeshFloor.transform.localPosition = new Vector3(0f, -0.5f, 0f);
            _navMeshFloor.transform.localRotation = Quaternion.identity;
            _navMeshFloor.transform.localScale = floorSize;

            var floorRenderer = _navMeshFloor.GetComponent<MeshRenderer>();
            // Only the renderer is turned off. The collider stays, so the baker still sees this
            // surface as walkable ground.
            if (floorRenderer != null)
                floorRenderer.enabled = false;
        }

        // Each name is searched depth first through the house. A target that is missing stays
        // null, and GetPreferredSpawnPoint and Configure then receive null.
        _bedTarget = FindNamedObject(_houseInstance.transform, "BedFront");
        _wcTarget = FindNamedObject(_houseInstance.transform, "ToiletFront");
        _fridgeTarget = FindNamedObject(_houseInstance.transform, "FridgeFront");
        _tvTarget = FindNamedObject(_houseInstance.transform, "TvFront");
    }

    private void BuildNavMesh()
    {
        if (_navMeshSurface == null)
            return;

        _navMeshSurface.BuildNavMesh();
    }

    /// <summary>
    /// Destroy is deferred to the end of the frame, so the old agent briefly exists next to the new
    /// one.
    /// </summary>
    private void ReplaceAgent(GameObject characterRoot)
    {
        if (_agentInstance != null)
        {
            Destroy(_agentInstance);
            _agentInstance = null;
        }

        _agentInstance = InstantiatePrefabRoot(agentPrefab, _environmentRoot.transform, "agentPrefab");
        if (_agentInstance == null)
        {
            SetStatus(RM_Loc.T("Wise Feline bridge: agentPrefab の生成に失敗"));
            return;
        }

        _agentInstance.name = "RuntimeMeshyLifeAgent";
        _agentInstance.transform.localPosition = Vector3.zero;
        _agentInstance.transform.localRotation = Quaternion.identity;
        _agentInstance.transform.localScale = Vector3.one;

        // Any MeshRenderer on the agent's own root is hidden, so only the attached character is
        // drawn.
        var tinyMeshRenderer = _agentInstance.GetComponent<MeshRenderer>();
        if (tinyMeshRenderer != null)
            tinyMeshRenderer.enabled = false;

        // The model hangs under an extra RuntimeVisual node. That node can be moved to recenter
        // the model without touching the agent's own transform.
        var visualRoot = new GameObject("RuntimeVisual").transform;
        visualRoot.SetParent(_agentInstance.transform, false);

        characterRoot.transform.SetParent(visualRoot, false);
        characterRoot.transform.localPosition = Vector3.zero;
        characterRoot.transform.localRotation = Quaternion.identity;
        characterRoot.transform.localScale = Vector3.one;

        AttachAnimator(characterRoot);

        // Bounds are measured in world space while RuntimeVisual still sits at zero, then
        // converted into the agent's local space. For example, a center of (0.2, 0.9, -0.1) and a
        // bottom Y of 0.05 give (-0.2, -0.05, 0.1). That puts the feet on the agent's pivot and
        // centers the model on X and Z.
        Bounds bounds = CalculateRendererBounds(characterRoot.transform);
        Vector3 boundsCenterLocal = _agentInstance.transform.InverseTransformPoint(bounds.center);
        Vector3 boundsBottomLocal = _agentInstance.transform.InverseTransformPoint(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
        Vector3 visualLocalPosition = new Vector3(-boundsCenterLocal.x, -boundsBottomLocal.y, -boundsCenterLocal.z);
        visualRoot.localPosition = visualLocalPosition;

        var navMeshAgent = _agentInstance.GetComponent<NavMeshAgent>();
        if (navMeshAgent != null)
        {
            // The values are clamped to fit a humanoid. A model 1.0 tall gets a height of 1.4. A
            // footprint of 0.5 gives 0.09, which is raised to a radius of 0.15. A footprint of 2.0
            // gives 0.36, which is capped at 0.3.
            float height = Mathf.Clamp(bounds.size.y, 1.4f, 2.2f);
            float radius = Mathf.Clamp(Mathf.Max(bounds.size.x, bounds.size.z) * 0.18f, 0.15f, 0.3f);
            navMeshAgent.height = height;
            navMeshAgent.radius = radius;
            navMeshAgent.baseOffset = 0f;
            navMeshAgent.speed = 2.0f;
            navMeshAgent.acceleration = 8.0f;
            navMeshAgent.angularSpeed = 360f;
            navMeshAgent.stoppingDistance = 0.3f;
        }

        Vector3 spawnPoint = GetPreferredSpawnPoint();
        // Warp moves the agent onto the NavMesh position. Without it, the agent could keep its
        // previous placement rather than the new transform position.
        _agentInstance.transform.position = spawnPoint;
        if (navMeshAgent != null)
            navMeshAgent.Warp(spawnPoint);

        var agent = _agentInstance.GetComponent<LightDemoAgent>();
        if (agent != null)
            agent.Configure(_bedTarget, _wcTarget, _fridgeTarget, _tvTarget);

        var movements = _agentInstance.GetComponent<CylaLor.WiseFeline.NavmeshBasedAIMoement>();
        if (movements != null)
        {
            // The parameter name is set before RefreshAnimator, so the refresh binds to that name.
            movements.animatorSpeedParameter = "SpeedMultiplyer";
            movements.RefreshAnimator();
        }

        if (configureMainCamera)
            ConfigureMainCamera(spawnPoint);

        SetStatus(RM_Loc.T("Wise Feline ライフシム開始"));
    }

    /// <summary>
    /// When no controller is assigned, the model keeps whatever animation setup it came with. Any
    /// exception is logged as a warning and does not stop ReplaceAgent.
    /// </summary>
    private void AttachAnimator(GameObject characterRoot)
    {
        if (movementAnimatorController == null)
            return;

        try
        {
            var rigRoot = FindPreferredRigRoot(characterRoot.transform);

            // 既存アバターがあれば Animator を直接拾って流用する。
            if (TryAttachUsingExistingImportedAvatar(characterRoot.transform, rigRoot))
                return;

            // This runs only when no existing valid humanoid Animator was found. It binds to the
            // rig root if there is one, otherwise to the character root.
            RM_RuntimeAnimationBinder.AttachAnimator(
                rigRoot != null ? rigRoot.gameObject : characterRoot,
                movementAnimatorController,
                false,
                RM_RuntimeAnimationBinder.BuildOptions.MeshyRuntime);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[WiseFelineBridge] Animator attach failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Averages the positions of the targets that were found. For example, a bed at (2,0,4) and a
    /// TV at (-2,0,0) give (0,0,2). With no targets it uses environmentPosition. The result is then
    /// moved to the nearest NavMesh point within 8 units, or returned unchanged if there is none.
    /// </summary>
    private Vector3 GetPreferredSpawnPoint()
    {
        Vector3 desired = Vector3.zero;
        int validCount = 0;

        void AddTargetPosition(GameObject target)
        {
            if (target == null)
                return;
            desired += target.transform.position;
            validCount++;
        }

        AddTargetPosition(_bedTarget);
        AddTargetPosition(_wcTarget);
        AddTargetPosition(_fridgeTarget);
        AddTargetPosition(_tvTarget);

        if (validCount > 0)
            desired /= validCount;
        else
            desired = environmentPosition;

        if (NavMesh.SamplePosition(desired, out NavMeshHit hit, 8f, NavMesh.AllAreas))
            return hit.position;

        return desired;
    }

    /// <summary>
    /// For example, a spawn at (1,0,2) with the default offset puts the camera at (1,12,-12),
    /// pitched 35° down toward the agent.
    /// </summary>
    private void ConfigureMainCamera(Vector3 targetPosition)
    {
        var cam = Camera.main;
        if (cam == null)
            return;

        cam.orthographic = false;
        cam.transform.position = targetPosition + cameraOffset;
        cam.transform.rotation = Quaternion.Euler(cameraEuler);
    }

    /// <summary>
    /// Without a status label, messages are dropped. Configuration failures then leave no visible
    /// trace.
    /// </summary>
    private void SetStatus(string text)
    {
        if (statusText != null)
            statusText.text = text;
    }

    /// <summary>
    /// A depth-first search that returns the first match in child order, including the root itself.
    /// </summary>
    private static GameObject FindNamedObject(Transform root, string targetName)
    {
        if (root == null)
            return null;

        if (root.name == targetName)
            return root.gameObject;

        for (int i = 0; i < root.childCount; i++)
        {
            var found = FindNamedObject(root.GetChild(i), targetName);
            if (found != null)
                return found;
        }

        return null;
    }

    /// <summary>
    /// Inactive renderers are included. With no renderers at all, it returns a unit box at the
    /// world origin, so the offset and clamps still get defined values.
    /// </summary>
    private static Bounds CalculateRendererBounds(Transform root)
    {
        var renderers = root.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0)
            return new Bounds(Vector3.zero, Vector3.one);

        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
            bounds.Encapsulate(renderers[i].bounds);

        return bounds;
    }

    /// <summary>
    /// Replaces the controller on an Animator the model already has. Root motion is turned off so
    /// the NavMeshAgent alone moves the agent. Update(0) evaluates the new controller at once.
    /// </summary>
    private bool TryAttachUsingExistingImportedAvatar(Transform searchRoot, Transform rigRoot)
    {
        Animator root = FindExistingHumanoidAnimator(searchRoot, rigRoot);
        if (root == null)
            return false;

        root.runtimeAnimatorController = movementAnimatorController;
        root.applyRootMotion = false;
        root.Update(0f);

        Debug.Log($"[WiseFelineBridge] Using imported avatar: root={root.gameObject.name}, human={root.avatar.isHuman}, valid={root.avatar.isValid}");
        RM_RuntimeAnimationBinder.LogArmDiagnostics(root);
        return true;
    }

    /// <summary>
    /// Candidates are checked in this order: the search root, the rig root, the rig root's parents,
    /// then any descendant. The first one whose avatar is both valid and humanoid wins.
    /// </summary>
    private static Animator FindExistingHumanoidAnimator(Transform searchRoot, Transform rigRoot)
    {
        if (searchRoot == null)
            return null;

        var candidates = new Animator[]
        {
            searchRoot.GetComponent<Animator>(),
            rigRoot != null ? rigRoot.GetComponent<Animator>() : null,
            rigRoot != null ? rigRoot.GetComponentInParent<Animator>() : null,
            searchRoot.GetComponentInChildren<Animator>(true)
        };

        foreach (Animator candidate in candidates)
        {
            if (candidate == null || candidate.avatar == null)
                continue;
            if (candidate.avatar.isValid && candidate.avatar.isHuman)
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Checks direct children named Armature first, ignoring case, then any transform in the
    /// hierarchy with that name. After that it takes the first transform with a SkinnedMeshRenderer
    /// at or below it, and finally the first child or the root itself.
    /// </summary>
    private static Transform FindPreferredRigRoot(Transform root)
    {
        if (root == null)
            return null;

        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);
            if (string.Equals(child.name, "Armature", StringComparison.OrdinalIgnoreCase))
                return child;
        }

        var allTransforms = root.GetComponentsInChildren<Transform>(true);
        foreach (Transform candidate in allTransforms)
        {
            if (string.Equals(candidate.name, "Armature", StringComparison.OrdinalIgnoreCase))
                return candidate;
        }

        foreach (Transform candidate in allTransforms)
        {
            if (candidate.GetComponentInChildren<SkinnedMeshRenderer>(true) != null)
                return candidate;
        }

        return root.childCount > 0 ? root.GetChild(0) : root;
    }

    /// <summary>
    /// The label picks which constant goes to the resolver. Instantiate may return a GameObject or
    /// a Component, and both are reduced to their GameObject. Any other result is logged and
    /// destroyed, and null is returned.
    /// </summary>
    private static GameObject InstantiatePrefabRoot(GameObject prefab, Transform parent, string label)
    {
        GameObject resolved = ResolvePrefabAsset(prefab, label == "housePrefab" ? HousePrefabGuid : AgentPrefabGuid, label);
        if (resolved == null)
            return null;

        UnityEngine.Object instance = UnityEngine.Object.Instantiate(resolved, parent);
        if (instance is GameObject go)
            return go;
        if (instance is Component component)
            return component.gameObject;

        Debug.LogError($"[WiseFelineBridge] {label} instantiate returned unexpected type: {instance?.GetType().FullName ?? "null"}");
        if (instance != null)
            Destroy(instance);
        return null;
    }

    /// <summary>
    /// A null field or a reference that is not a GameObject yields null. Callers treat that as a
    /// failure.
    /// </summary>
    private static GameObject ResolvePrefabAsset(GameObject prefab, string fallbackGuid, string label)
    {
        if (prefab != null)
        {
            UnityEngine.Object asset = prefab;
            if (asset is GameObject go)
                return go;
            if (asset is Component component)
                return component.gameObject;

            Debug.LogWarning($"[WiseFelineBridge] {label} reference resolved as {asset.GetType().FullName}. Falling back to GUID lookup.");
        }
        return null;
    }
}
