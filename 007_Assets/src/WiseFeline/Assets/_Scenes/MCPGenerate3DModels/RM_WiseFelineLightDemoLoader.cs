using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using CylaLor.WiseFeline;

/// <summary>
/// Meshy 保存済み GLB を LightDemoAgent / NavmeshBasedAIMoement の見た目部分へ差し替える。
///
/// 既存 3D オブジェクトは移動やアニメーション制御に残し、可視モデルだけを
/// runtime 読み込みした GLB に置き換える想定。
/// </summary>
public partial class RM_WiseFelineLightDemoLoader : MonoBehaviour
{
    [Header("Load")]
    [SerializeField] private bool loadOnStart = true;
    [SerializeField] private bool safeLoad = true;
    [SerializeField] private bool preferImportedModelInEditor = true;
    [SerializeField] private string editorImportedModelPath = string.Empty;
    [SerializeField] private string specificGlbPath = string.Empty;
    [SerializeField] private bool preferLastSavedPaths = true;
    [SerializeField] private bool applyToAllAgents = true;

    [Header("Placement")]
    [SerializeField] private float targetCharacterHeight = 1.55f;
    [SerializeField] private Vector3 modelLocalOffset = new Vector3(0f, -1f, 0f);
    [SerializeField] private Vector3 modelLocalEuler = Vector3.zero;
    [SerializeField] private string visualRootName = "RuntimeMeshyVisual";
    [SerializeField] [Range(0f, 1f)] private float previewArmPoseBlend = 0.3f;
    [SerializeField] private bool useRuntimeArmPoseCorrector = true;
    [SerializeField] [Range(0f, 1f)] private float shoulderCorrectionBlend = 0.12f;
    [SerializeField] [Range(0f, 1f)] private float upperArmCorrectionBlend = 0.65f;
    [SerializeField] [Range(0f, 1f)] private float lowerArmCorrectionBlend = 0.1f;

    [Header("Animation")]
    [SerializeField] private bool normalizeHumanoidBones = false;
    [SerializeField] private bool forceAPoseForPreview = false;

    [SerializeField] private RuntimeAnimatorController movementAnimatorController;
    [SerializeField] private string animatorSpeedParameter = "SpeedMultiplyer";

    [Header("Look")]
    [SerializeField] private bool transferGeneratedMaterials = true;
    [SerializeField] private bool applyFlatUnlitLook = true;

    private GameObject _templateRoot;
    private GameObject _materialSourceRoot;

    private async void Start()
    {
        if (!loadOnStart)
            return;
        await LoadAndApplyAsync();
    }

    [ContextMenu("Load Latest Meshy Model")]
    public void LoadLatestMeshyModel()
    {
        LoadAndApplyAsync().Forget();
    }

    public async UniTask LoadAndApplyAsync()
    {
        var ct = this.GetCancellationTokenOnDestroy();
        GameObject importedAsset = LoadImportedModelAssetInEditor(editorImportedModelPath);
        string glbPath = ResolveGlbPath();
        string sourceLabel = importedAsset != null ? editorImportedModelPath : glbPath;

        if (importedAsset == null && string.IsNullOrWhiteSpace(glbPath))
        {
            Debug.LogWarning("[WiseFelineLightDemo] モデルが見つかりません。editorImportedModelPath か specificGlbPath か meshy 保存フォルダを確認してください。");
            return;
        }

        await LoadTemplateAsync(importedAsset, glbPath, sourceLabel, ct);
        if (_templateRoot == null)
            return;

        var agents = FindObjectsOfType<LightDemoAgent>();
        if (agents == null || agents.Length == 0)
        {
            Debug.LogWarning("[WiseFelineLightDemo] LightDemoAgent が見つかりません。");
            return;
        }

        int appliedCount = applyToAllAgents ? agents.Length : 1;
        for (int i = 0; i < appliedCount; i++)
        {
            ApplyVisualToAgent(agents[i].gameObject);
        }

        Debug.Log($"[WiseFelineLightDemo] Applied '{Path.GetFileName(sourceLabel)}' to {appliedCount} agent(s).");
    }

    private async UniTask LoadTemplateAsync(GameObject importedAsset, string glbPath, string sourceLabel, CancellationToken ct)
    {
        if (_templateRoot != null)
        {
            Destroy(_templateRoot);
            _templateRoot = null;
        }

        if (_materialSourceRoot != null)
        {
            Destroy(_materialSourceRoot);
            _materialSourceRoot = null;
        }

        GameObject loaded = null;

        if (importedAsset != null)
        {
            loaded = Instantiate(importedAsset, transform);
            if (!LooksLikeRiggedModel(loaded.transform))
            {
                Debug.LogWarning($"[WiseFelineLightDemo] Imported model '{editorImportedModelPath}' には骨階層が見つかりません。GLB 読み込みへフォールバックします。");
                Destroy(loaded);
                loaded = null;
                importedAsset = null;
                sourceLabel = glbPath;
            }
        }

        if (importedAsset == null)
        {
            loaded = safeLoad
                ? await RM_GltfRuntimeLoader.LoadLocalGlbViaGltfAssetAsync(sourceLabel, transform, ct, 120f)
                : await RM_GltfRuntimeLoader.LoadLocalGlbAsync(sourceLabel, transform, ct);
        }

        if (loaded == null)
        {
            Debug.LogWarning($"[WiseFelineLightDemo] モデル読み込み失敗: {sourceLabel}");
            return;
        }

        loaded.name = "RuntimeMeshyTemplate";
        loaded.hideFlags = HideFlags.HideInHierarchy;
        loaded.SetActive(false);
        _templateRoot = loaded;

        await LoadMaterialSourceAsync(ct);
        if (_materialSourceRoot != null)
        {
            int transferredCount = RM_MeshyMaterialTransfer.TransferNode0ToChar1(_materialSourceRoot, _templateRoot);
            if (transferredCount == 0)
            {
                transferredCount = RM_MeshyMaterialTransfer.Transfer(_materialSourceRoot, _templateRoot);
            }
            Debug.Log($"[WiseFelineLightDemo] Material transfer mapped={transferredCount}");
        }

        if (applyFlatUnlitLook)
        {
            int converted = RM_MeshyMaterialTransfer.ApplyFlatUnlitLook(_templateRoot, true);
            Debug.Log($"[WiseFelineLightDemo] Flat unlit look converted={converted}");
        }
    }

    private void ApplyVisualToAgent(GameObject agent)
    {
        if (agent == null || _templateRoot == null)
            return;

        var existing = agent.transform.Find(visualRootName);
        if (existing != null)
        {
            Destroy(existing.gameObject);
        }

        var agentRenderer = agent.GetComponent<MeshRenderer>();
        if (agentRenderer != null)
        {
            agentRenderer.enabled = false;
        }

        var visualRoot = Instantiate(_templateRoot, agent.transform);
        visualRoot.name = visualRootName;
        visualRoot.hideFlags = HideFlags.None;
        visualRoot.SetActive(true);

        visualRoot.transform.localPosition = Vector3.zero;
        visualRoot.transform.localRotation = Quaternion.Euler(modelLocalEuler);
        visualRoot.transform.localScale = Vector3.one;

        FitVisualToAgent(agent.transform, visualRoot.transform);
        TryAttachAnimator(visualRoot);

        var agentMove = agent.GetComponent<NavmeshBasedAIMoement>();
        if (agentMove != null)
        {
            agentMove.animatorSpeedParameter = movementAnimatorController != null ? animatorSpeedParameter : string.Empty;
            agentMove.RefreshAnimator();
        }
    }

    private void FitVisualToAgent(Transform agentRoot, Transform visualRoot)
    {
        Bounds bounds = CalculateRendererBounds(visualRoot);
        if (bounds.size.y <= 0.001f)
            return;

        float scale = targetCharacterHeight / bounds.size.y;
        visualRoot.localScale = Vector3.one * scale;

        bounds = CalculateRendererBounds(visualRoot);
        Vector3 centerInAgent = agentRoot.InverseTransformPoint(bounds.center);
        Vector3 bottomInAgent = agentRoot.InverseTransformPoint(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));

        visualRoot.localPosition = new Vector3(
            -centerInAgent.x,
            -bottomInAgent.y,
            -centerInAgent.z) + modelLocalOffset;

        visualRoot.localRotation = Quaternion.Euler(modelLocalEuler);
    }

    private void TryAttachAnimator(GameObject visualRoot)
    {
        if (movementAnimatorController == null)
            return;

        try
        {
            var preferredRigRoot = FindPreferredRigRoot(visualRoot.transform);
            var animatorTarget = preferredRigRoot != null ? preferredRigRoot : visualRoot.transform;

            if (TryAttachUsingExistingImportedAvatar(visualRoot.transform, preferredRigRoot))
            {
                return;
            }

            var armPoseCorrector = PrepareArmPoseCorrector(
                preferredRigRoot != null ? preferredRigRoot.gameObject : visualRoot,
                animatorTarget);

            if (normalizeHumanoidBones)
            {
                NormalizeHumanoidBoneNames(visualRoot, preferredRigRoot);
            }

            if (forceAPoseForPreview)
            {
                ApplyPreviewAPose(animatorTarget, previewArmPoseBlend);
            }

            GameObject animatorOwner = preferredRigRoot != null ? preferredRigRoot.gameObject : visualRoot;
            RM_RuntimeAnimationBinder.AttachAnimator(
                animatorOwner,
                movementAnimatorController,
                applyRootMotion: false,
                RM_RuntimeAnimationBinder.BuildOptions.MeshyRuntime);
            armPoseCorrector?.ApplyNow();

            var animator = animatorOwner.GetComponent<Animator>();
            RM_RuntimeAnimationBinder.LogArmDiagnostics(animator);
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"[WiseFelineLightDemo] Animator attach failed: {ex.Message}");
        }
    }

    private string ResolveGlbPath()
    {
        if (!string.IsNullOrWhiteSpace(specificGlbPath) && File.Exists(specificGlbPath))
            return specificGlbPath;

        if (preferLastSavedPaths)
        {
            var last = RM_MeshySave.GetLastPaths();
            if (last != null)
            {
                string[] candidates =
                {
                    last.texturedPath,
                    last.riggedPath,
                    last.genPath
                };

                foreach (var candidate in candidates)
                {
                    if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                        return candidate;
                }
            }
        }

        string dir = Path.Combine(Application.persistentDataPath, "meshy");
        if (!Directory.Exists(dir))
            return null;

        return Directory.EnumerateFiles(dir, "*.glb", SearchOption.TopDirectoryOnly)
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Select(file => file.FullName)
            .FirstOrDefault();
    }

    private string ResolveGeneratedMaterialSourcePath()
    {
        var last = RM_MeshySave.GetLastPaths();
        if (last != null)
        {
            string[] candidates =
            {
                last.genPath,
                last.texturedPath
            };

            foreach (var candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                    return candidate;
            }
        }

        string dir = Path.Combine(Application.persistentDataPath, "meshy");
        if (!Directory.Exists(dir))
            return null;

        return Directory.EnumerateFiles(dir, "meshy_gen_*.glb", SearchOption.TopDirectoryOnly)
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Select(file => file.FullName)
            .FirstOrDefault();
    }

    private async UniTask LoadMaterialSourceAsync(CancellationToken ct)
    {
        if (!transferGeneratedMaterials)
            return;

        string sourcePath = ResolveGeneratedMaterialSourcePath();
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            Debug.LogWarning("[WiseFelineLightDemo] Generated material source not found.");
            return;
        }

        _materialSourceRoot = safeLoad
            ? await RM_GltfRuntimeLoader.LoadLocalGlbViaGltfAssetAsync(sourcePath, transform, ct, 120f)
            : await RM_GltfRuntimeLoader.LoadLocalGlbAsync(sourcePath, transform, ct);
        if (_materialSourceRoot == null)
            return;

        _materialSourceRoot.name = "RuntimeMeshyMaterialSource";
        _materialSourceRoot.hideFlags = HideFlags.HideInHierarchy;
        _materialSourceRoot.SetActive(false);
        Debug.Log($"[WiseFelineLightDemo] Loaded material source: {Path.GetFileName(sourcePath)}");
    }

    private static Bounds CalculateRendererBounds(Transform root)
    {
        var renderers = root.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0)
            return new Bounds(root.position, Vector3.one);

        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
        {
            bounds.Encapsulate(renderers[i].bounds);
        }

        return bounds;
    }

    private static Transform FindPreferredRigRoot(Transform root)
    {
        if (root == null)
            return null;

        for (int i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i);
            if (string.Equals(child.name, "Armature", System.StringComparison.OrdinalIgnoreCase))
                return child;
        }

        var transforms = root.GetComponentsInChildren<Transform>(true);
        foreach (var t in transforms)
        {
            if (string.Equals(t.name, "Armature", System.StringComparison.OrdinalIgnoreCase))
                return t;
        }

        foreach (var t in transforms)
        {
            if (t.GetComponentInChildren<SkinnedMeshRenderer>(true) != null)
                return t;
        }

        return root.childCount > 0 ? root.GetChild(0) : root;
    }

    private static void NormalizeHumanoidBoneNames(GameObject owner, Transform targetRoot)
    {
        if (owner == null || targetRoot == null)
            return;

        var renamer = owner.GetComponent<RM_HumanoidBoneRenamer>();
        if (renamer == null)
        {
            renamer = owner.AddComponent<RM_HumanoidBoneRenamer>();
        }

        renamer.SetRoot(targetRoot);
        renamer.Configure(false, null, false);
        renamer.RenameBones(targetRoot);
    }

    private static void ApplyPreviewAPose(Transform root, float armPoseBlend)
    {
        if (root == null)
            return;

        var chest = FindBone(root, "UpperChest", "Chest", "Spine", "Spine01", "Spine02");
        var leftUpperArm = FindBone(root, "LeftUpperArm", "LeftArm", "UpperArm_L", "Upper Arm_L");
        var rightUpperArm = FindBone(root, "RightUpperArm", "RightArm", "UpperArm_R", "Upper Arm_R");

        if (chest == null || leftUpperArm == null || rightUpperArm == null)
            return;

        AlignUpperArmToAPose(leftUpperArm, chest, true, armPoseBlend);
        AlignUpperArmToAPose(rightUpperArm, chest, false, armPoseBlend);
    }

    private static void AlignUpperArmToAPose(Transform upperArm, Transform chest, bool isLeft, float armPoseBlend)
    {
        if (upperArm == null || chest == null)
            return;
        if (armPoseBlend <= 0f)
            return;

        Transform childBone = null;
        for (int i = 0; i < upperArm.childCount; i++)
        {
            var child = upperArm.GetChild(i);
            if (child != null)
            {
                childBone = child;
                break;
            }
        }

        if (childBone == null)
            return;

        Vector3 current = (childBone.position - upperArm.position).normalized;
        if (current.sqrMagnitude < 0.0001f)
            return;

        float lateral = isLeft ? -1f : 1f;
        Vector3 target = (chest.right * lateral * 0.82f - chest.up * 0.57f).normalized;
        Vector3 blendedTarget = Vector3.Slerp(current, target, Mathf.Clamp01(armPoseBlend)).normalized;
        var correction = Quaternion.FromToRotation(current, blendedTarget);
        upperArm.rotation = correction * upperArm.rotation;
    }

    private static Transform FindBone(Transform root, params string[] boneNames)
    {
        if (root == null || boneNames == null || boneNames.Length == 0)
            return null;

        var transforms = root.GetComponentsInChildren<Transform>(true);
        foreach (var t in transforms)
        {
            foreach (var boneName in boneNames)
            {
                if (string.IsNullOrWhiteSpace(boneName))
                    continue;
                if (string.Equals(t.name, boneName, System.StringComparison.OrdinalIgnoreCase))
                    return t;
            }
        }

        return null;
    }

    private RM_RuntimeArmPoseCorrector PrepareArmPoseCorrector(GameObject owner, Transform poseRoot)
    {
        if (!useRuntimeArmPoseCorrector || owner == null || poseRoot == null)
            return null;

        var corrector = owner.GetComponent<RM_RuntimeArmPoseCorrector>();
        if (corrector == null)
        {
            corrector = owner.AddComponent<RM_RuntimeArmPoseCorrector>();
        }

        corrector.Configure(
            shoulderCorrectionBlend,
            upperArmCorrectionBlend,
            lowerArmCorrectionBlend);
        corrector.CaptureRestPose(poseRoot);
        return corrector;
    }

    private bool TryAttachUsingExistingImportedAvatar(Transform searchRoot, Transform rigRoot)
    {
        var animator = FindExistingHumanoidAnimator(searchRoot, rigRoot);
        if (animator == null)
            return false;

        animator.runtimeAnimatorController = movementAnimatorController;
        animator.applyRootMotion = false;
        animator.Update(0f);

        Debug.Log($"[WiseFelineLightDemo] Using imported avatar: root={animator.gameObject.name}, human={animator.avatar.isHuman}, valid={animator.avatar.isValid}");
        RM_RuntimeAnimationBinder.LogArmDiagnostics(animator);
        return true;
    }

    private static Animator FindExistingHumanoidAnimator(Transform searchRoot, Transform rigRoot)
    {
        if (searchRoot == null)
            return null;

        var candidates = new[]
        {
            searchRoot.GetComponent<Animator>(),
            rigRoot != null ? rigRoot.GetComponent<Animator>() : null,
            rigRoot != null ? rigRoot.GetComponentInParent<Animator>() : null,
            searchRoot.GetComponentInChildren<Animator>(true)
        };

        foreach (var animator in candidates)
        {
            if (animator != null && animator.avatar != null && animator.avatar.isValid && animator.avatar.isHuman)
            {
                return animator;
            }
        }

        return null;
    }

    private GameObject LoadImportedModelAssetInEditor(string assetPath)
    {
#if UNITY_EDITOR
        if (!preferImportedModelInEditor)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(assetPath))
        {
            if (!File.Exists(assetPath))
            {
                Debug.LogWarning($"[WiseFelineLightDemo] 指定された editorImportedModelPath が見つかりません: {assetPath}");
            }
            else
            {
                var asset = UnityEditor.AssetDatabase.LoadAssetAtPath<GameObject>(assetPath);
                if (asset != null)
                {
                    return asset;
                }

                Debug.LogWarning($"[WiseFelineLightDemo] 指定パスは GameObject として読めませんでした: {assetPath}");
                return null;
            }
        }

        string latestAssetPath = FindLatestImportedRiggedFbxAssetPathInEditor();
        if (string.IsNullOrWhiteSpace(latestAssetPath))
        {
            return null;
        }

        var latestAsset = UnityEditor.AssetDatabase.LoadAssetAtPath<GameObject>(latestAssetPath);
        if (latestAsset != null)
        {
            Debug.Log($"[WiseFelineLightDemo] 最新の imported FBX モデルを使用します: {latestAssetPath}");
            return latestAsset;
        }

        Debug.LogWarning($"[WiseFelineLightDemo] 最新 FBX 候補は見つかりましたが、GameObject として読めませんでした: {latestAssetPath}");
        return null;
#else
        return null;
#endif
    }

    private static string FindLatestImportedRiggedFbxAssetPathInEditor()
    {
#if UNITY_EDITOR
        string importRoot = $"Assets/{RM_RiggingJobs.FbxImportSubFolder}";
        string absoluteRoot = Path.Combine(Application.dataPath, RM_RiggingJobs.FbxImportSubFolder);
        if (!Directory.Exists(absoluteRoot))
        {
            return null;
        }

        var savedPaths = RM_MeshySave.GetLastPaths();

        var fbxFiles = Directory.EnumerateFiles(absoluteRoot, "*.fbx", SearchOption.TopDirectoryOnly)
            .Select(path => new FileInfo(path))
            .ToArray();
        if (fbxFiles.Length == 0)
        {
            return null;
        }

        var preferredOrder = new[]
        {
            savedPaths?.riggedPath,
            savedPaths?.texturedPath,
            savedPaths?.genPath
        };

        foreach (var preferredPath in preferredOrder)
        {
            if (TryResolveImportedAssetPathInImportRoot(importRoot, absoluteRoot, preferredPath, out var resolvedPreferredPath))
            {
                return resolvedPreferredPath;
            }
        }

        var selected = fbxFiles
            .OrderByDescending(file => file.Name.Contains("rigged", System.StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(file => file.Name.Contains("textured", System.StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(file => file.Name.Contains("node0", System.StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(file => file.Length)
            .ThenByDescending(file => file.LastWriteTimeUtc)
            .First();
        return $"{importRoot}/{selected.Name}".Replace('\\', '/');
#else
        return null;
#endif
    }

    private static bool LooksLikeRiggedModel(Transform root)
    {
        if (root == null)
            return false;

        var skinned = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        if (skinned == null || skinned.Length == 0)
            return false;

        var transforms = root.GetComponentsInChildren<Transform>(true);
        if (transforms == null || transforms.Length <= 1)
            return false;

        foreach (var t in transforms)
        {
            if (string.Equals(t.name, "Armature", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t.name, "Hips", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t.name, "Pelvis", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
