/*
 * Loads a character model under this object, scales it to a target height and stands it on the
 * ground, optionally copies materials from a second GLB, attaches an Animator and cycles a float
 * parameter between zero and a walk value. ReloadAsync drives the chain: it resolves a source,
 * destroys the previous instances, loads, fits, transfers materials, attaches the animator and
 * places the camera. The loaded root, material source and Animator live in fields that each reload
 * replaces. A version counter lets only the newest preview loop keep running. Bones for pose edits
 * and diagnostics are found by fixed lists of candidate names, compared case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Start runs ReloadAsync when loadOnStart is set, and the context-menu entries let a reload or a
/// fixed speed be triggered by hand from the Inspector.
/// </summary>
public class RM_MeshyAnimationTestHarness : MonoBehaviour
{
    [Header("Load")]
    [SerializeField] private bool loadOnStart = true;
    /// <summary>
    /// Chooses which RM_GltfRuntimeLoader call is used, both for the model and for the material
    /// source GLB.
    /// </summary>
    [SerializeField] private bool safeLoad = true;
    [SerializeField] private bool preferImportedModelInEditor = true;
    /// <summary>
    /// Passed to LoadImportedModelAssetInEditor, and used as the log label when that call yields a
    /// model.
    /// </summary>
    [SerializeField] private string editorImportedModelPath = string.Empty;
    /// <summary>
    /// Used only when it is non-blank and the file exists; otherwise resolution falls through to
    /// the saved paths and then to the newest file in the folder.
    /// </summary>
    [SerializeField] private string specificGlbPath = string.Empty;
    [SerializeField] private bool preferLastSavedPaths = true;

    [Header("Placement")]
    [SerializeField] private float targetCharacterHeight = 1.55f;
    /// <summary>
    /// Added after the model is centred and its feet are put at local y 0, so the default (0, -1,
    /// 0) puts the feet one unit below this object's origin.
    /// </summary>
    [SerializeField] private Vector3 modelLocalOffset = new Vector3(0f, -1f, 0f);
    [SerializeField] private Vector3 modelLocalEuler = Vector3.zero;
    /// <summary>
    /// Slerp factor that ApplyPreviewAPose uses, and only when forceAPoseForPreview is on: 0 leaves
    /// the arms as they are and 1 turns them fully to the target direction.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float previewArmPoseBlend = 0.30f;
    [SerializeField] private bool useRuntimeArmPoseCorrector = true;
    /// <summary>
    /// These three blends go to RM_RuntimeArmPoseCorrector.Configure in shoulder, upper-arm,
    /// lower-arm order.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float shoulderCorrectionBlend = 0.12f;
    [SerializeField, Range(0f, 1f)] private float upperArmCorrectionBlend = 0.65f;
    [SerializeField, Range(0f, 1f)] private float lowerArmCorrectionBlend = 0.10f;

    [Header("Animation")]
    [SerializeField] private bool normalizeHumanoidBones = false;
    [SerializeField] private bool forceAPoseForPreview = false;

    [SerializeField] private RuntimeAnimatorController animatorController;
    /// <summary>
    /// Must match a controller parameter exactly, with case. If it doesn't, SetAnimatorSpeed logs a
    /// warning and sets nothing.
    /// </summary>
    [SerializeField] private string animatorSpeedParameter = "SpeedMultiplyer";
    [SerializeField] private bool autoPreviewMotion = true;
    /// <summary>
    /// Each preview-loop pass holds the speed at 0 for idleSeconds and then at walkSpeedValue for
    /// walkSeconds.
    /// </summary>
    [SerializeField] private float idleSeconds = 2f;
    [SerializeField] private float walkSeconds = 3f;
    [SerializeField] private float walkSpeedValue = 1f;
    [SerializeField] private bool logPoseDiagnostics = true;
    /// <summary>
    /// Delta time of the single Animator.Update step taken at walk speed to sample the diagnostic
    /// walk frame.
    /// </summary>
    [SerializeField] private float diagnosticsWalkSampleSeconds = 0.1f;

    [Header("Look")]
    [SerializeField] private bool transferGeneratedMaterials = true;
    [SerializeField] private bool applyFlatUnlitLook = true;

    [Header("Scene Helpers")]
    [SerializeField] private bool createGroundPlane = true;
    [SerializeField] private bool configureMainCamera = true;

    /// <summary>
    /// Replaced on every successful reload; the previous instance is destroyed first.
    /// </summary>
    private GameObject _loadedRoot;
    /// <summary>
    /// Hidden copy loaded only to read materials from; kept here so the next reload can destroy it.
    /// </summary>
    private GameObject _materialSourceRoot;
    private Animator _animator;
    /// <summary>
    /// Incremented by each StartPreviewLoop call; a loop whose captured value no longer matches
    /// stops at its next check.
    /// </summary>
    private int _previewVersion;

    /// <summary>
    /// Async void lets Unity call Start as usual, while the load itself goes on over later frames.
    /// </summary>
    private async void Start()
    {
        if (!loadOnStart) return;
        await ReloadAsync();
    }

    [ContextMenu("Reload Latest GLB")]
    public void ReloadLatestGlb()
    {
        // Fire-and-forget, so the menu command returns at once while loading goes on.
        ReloadAsync().Forget();
    }

    [ContextMenu("Preview Idle")]
    public void PreviewIdle()
    {
        // A running preview loop overwrites this value when its next phase begins.
        SetAnimatorSpeed(0f);
    }

    [ContextMenu("Preview Walk")]
    public void PreviewWalk()
    {
        SetAnimatorSpeed(walkSpeedValue);
    }

    public async UniTask ReloadAsync()
    {
        // Cancelled when this component is destroyed; passed to the loaders and used by the
        // preview loop.
        var ct = this.GetCancellationTokenOnDestroy();
        var importedModel = LoadImportedModelAssetInEditor(editorImportedModelPath);
        var glbPath = ResolveGlbPath();
        var sourceLabel = importedModel != null ? editorImportedModelPath : glbPath;
        // The check comes before any destruction, so when no source is found the current preview
        // stays in place.
        if (importedModel == null && string.IsNullOrWhiteSpace(glbPath))
        {
            Debug.LogWarning("[MeshyAnimationTest] モデルが見つかりません。editorImportedModelPath か specificGlbPath か meshy 保存フォルダを確認してください。");
            return;
        }

        if (_loadedRoot != null)
        {
            Destroy(_loadedRoot);
            _loadedRoot = null;
            // Clearing _animator also ends a running preview loop at its next check, because the
            // loop requires a non-null animator.
            _animator = null;
        }
        if (_materialSourceRoot != null)
        {
            Destroy(_materialSourceRoot);
            _materialSourceRoot = null;
        }

        EnsureGroundPlane();

        if (importedModel != null)
        {
            _loadedRoot = Instantiate(importedModel, transform);
            // An imported model without skinned meshes and a recognisable root bone is discarded,
            // and the GLB path is loaded in its place.
            if (!LooksLikeRiggedModel(_loadedRoot.transform))
            {
                Debug.LogWarning($"[MeshyAnimationTest] Imported model '{editorImportedModelPath}' には骨階層が見つかりません。GLB 読み込みへフォールバックします。");
                Destroy(_loadedRoot);
                _loadedRoot = null;
                importedModel = null;
                sourceLabel = glbPath;
            }
        }

        if (importedModel == null)
        {
            _loadedRoot = safeLoad
                ? await RM_GltfRuntimeLoader.LoadLocalGlbViaGltfAssetAsync(sourceLabel, transform, ct, 120f)
                : await RM_GltfRuntimeLoader.LoadLocalGlbAsync(sourceLabel, transform, ct);
        }

        if (_loadedRoot == null)
        {
            Debug.LogWarning($"[MeshyAnimationTest] モデル読み込み失敗: {sourceLabel}");
            return;
        }

        // The transform is reset before fitting because FitLoadedModel measures world bounds and
        // overwrites scale and position.
        _loadedRoot.name = "RuntimeMeshyAnimationPreview";
        _loadedRoot.transform.localPosition = Vector3.zero;
        _loadedRoot.transform.localRotation = Quaternion.identity;
        _loadedRoot.transform.localScale = Vector3.one;

        FitLoadedModel(_loadedRoot.transform);
        // Materials are moved before the animator is attached, so the diagnostics logged during
        // attachment see the final renderers.
        await TryApplyGeneratedMaterialsAsync(_loadedRoot, ct);
        TryAttachAnimator(_loadedRoot);
        ConfigureCameraIfNeeded();
        LogLoadedModel(sourceLabel);

        if (autoPreviewMotion && _animator != null)
        {
            StartPreviewLoop().Forget();
        }
    }

    private async UniTaskVoid StartPreviewLoop()
    {
        // Taking a new version makes any earlier loop see a mismatch and exit after its current
        // delay.
        var myVersion = ++_previewVersion;
        var ct = this.GetCancellationTokenOnDestroy();

        while (!ct.IsCancellationRequested && _animator != null && myVersion == _previewVersion)
        {
            SetAnimatorSpeed(0f);
            await UniTask.Delay(TimeSpan.FromSeconds(idleSeconds), cancellationToken: ct);
            // Checked again between the two phases, so a reload or destroy during the idle wait
            // doesn't leave a stale loop setting walk speed.
            if (ct.IsCancellationRequested || _animator == null || myVersion != _previewVersion) break;

            SetAnimatorSpeed(walkSpeedValue);
            await UniTask.Delay(TimeSpan.FromSeconds(walkSeconds), cancellationToken: ct);
        }
    }

    private void SetAnimatorSpeed(float value)
    {
        // With no animator or a blank parameter name this does nothing and logs nothing.
        if (_animator == null || string.IsNullOrWhiteSpace(animatorSpeedParameter)) return;

        if (!AnimatorHasParameter(_animator, animatorSpeedParameter))
        {
            if (_animator.runtimeAnimatorController != null)
            {
                Debug.LogWarning($"[MeshyAnimationTest] Animator parameter '{animatorSpeedParameter}' not found on controller '{_animator.runtimeAnimatorController.name}'.");
            }
            return;
        }

        _animator.SetFloat(animatorSpeedParameter, value);
    }

    private void TryAttachAnimator(GameObject targetRoot)
    {
        if (animatorController == null)
        {
            Debug.LogWarning("[MeshyAnimationTest] animatorController が未設定です。");
            return;
        }

        try
        {
            // The rig root is searched first so that the Animator, the pose corrector and the pose
            // edits all work from the same transform.
            var rigRoot = FindPreferredRigRoot(targetRoot.transform);
            var poseRoot = rigRoot != null ? rigRoot : targetRoot.transform;
            // When the model already carries a valid humanoid Animator, that one is reused and
            // every step below is skipped: no corrector, no renaming, no A-pose.
            if (TryAttachUsingExistingImportedAvatar(targetRoot.transform, rigRoot))
            {
                return;
            }

            var isRigged = rigRoot != null;
            // The rest pose is captured here, before renaming and the A-pose tweak, so the
            // corrector records the model as loaded.
            var poseCorrector = PrepareArmPoseCorrector(isRigged ? rigRoot.gameObject : targetRoot, poseRoot);

            if (logPoseDiagnostics)
            {
                LogRawArmSnapshot(poseRoot, "before_adjust");
            }

            if (normalizeHumanoidBones)
            {
                NormalizeHumanoidBoneNames(targetRoot, rigRoot);
            }

            if (forceAPoseForPreview)
            {
                ApplyPreviewAPose(poseRoot, previewArmPoseBlend);

                if (logPoseDiagnostics)
                {
                    LogRawArmSnapshot(poseRoot, "after_adjust");
                }
            }

            // The Animator goes on the rig root when one was found, and on the model root when it
            // wasn't.
            var attachTarget = rigRoot != null ? rigRoot.gameObject : targetRoot;
            RM_RuntimeAnimationBinder.AttachAnimator(
                attachTarget,
                animatorController,
                false,
                RM_RuntimeAnimationBinder.BuildOptions.MeshyRuntime);

            // The Animator is read back from attachTarget itself; if none sits there, _animator
            // stays null and no preview loop starts.
            _animator = attachTarget.GetComponent<Animator>();
            if (_animator == null)
            {
                Debug.LogWarning("[MeshyAnimationTest] Animator の付与後にコンポーネントが見つかりません。");
                return;
            }

            // Update(0) evaluates the controller's first pose without advancing time, and the
            // corrector then applies its blends on top of that pose.
            _animator.Update(0f);
            poseCorrector?.ApplyNow();
            Debug.Log($"[MeshyAnimationTest] Animator attached. avatarValid={_animator.avatar != null && _animator.avatar.isValid}, avatarHuman={_animator.avatar != null && _animator.avatar.isHuman}, clips={_animator.runtimeAnimatorController.animationClips.Length}");
            if (logPoseDiagnostics)
            {
                Debug.Log(RM_RuntimeAnimationBinder.FormatArmDiagnostics(_animator, "after_attach"));

                // Samples one walk frame for the log, then returns the speed to 0 and
                // re-evaluates, so the model is left in the idle pose.
                SetAnimatorSpeed(walkSpeedValue);
                _animator.Update(diagnosticsWalkSampleSeconds);
                poseCorrector?.ApplyNow();
                Debug.Log(RM_RuntimeAnimationBinder.FormatArmDiagnostics(_animator, "walk_frame_1"));

                SetAnimatorSpeed(0f);
                _animator.Update(0f);
                poseCorrector?.ApplyNow();
            }
            else
            {
                RM_RuntimeAnimationBinder.LogArmDiagnostics(_animator);
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"[MeshyAnimationTest] Animator attach failed: {ex}");
        }
    }

    /// <summary>
    /// Works on world bounds: it scales first, measures again, then shifts so the bounds centre
    /// sits over this object's origin in x and z and the lowest point sits at local y 0, before
    /// adding the offset. For example, after scaling, a centre at harness-local (0.2, 0.8, -0.1)
    /// with a bottom at y 0.05 gives a position of (-0.2, -0.05, 0.1) + modelLocalOffset. Rotation
    /// is applied last, about the model's own origin.
    /// </summary>
    private void FitLoadedModel(Transform visualRoot)
    {
        var bounds = CalculateRendererBounds(visualRoot);
        // Skips near-zero heights, which would give a huge or infinite scale factor.
        if (bounds.size.y <= 0.001f) return;

        var scaleFactor = targetCharacterHeight / bounds.size.y;
        visualRoot.localScale = Vector3.one * scaleFactor;

        bounds = CalculateRendererBounds(visualRoot);
        // Bounds are in world space, so they are turned into this object's space, which is the
        // model's parent space after loading.
        var centerLocal = transform.InverseTransformPoint(bounds.center);
        var footLocal = transform.InverseTransformPoint(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));

        visualRoot.localPosition = new Vector3(-centerLocal.x, -footLocal.y, -centerLocal.z) + modelLocalOffset;
        visualRoot.localRotation = Quaternion.Euler(modelLocalEuler);
    }

    private void EnsureGroundPlane()
    {
        if (!createGroundPlane) return;
        // Transform.Find searches direct children only, so repeated reloads reuse the existing
        // plane.
        if (transform.Find("AnimationTestGround") != null) return;

        var plane = GameObject.CreatePrimitive(PrimitiveType.Plane);
        plane.name = "AnimationTestGround";
        plane.transform.SetParent(transform, false);
        plane.transform.localPosition = Vector3.zero;
        plane.transform.localRotation = Quaternion.identity;
        // The built-in plane is 10 by 10 units, so this scale gives a 5 by 5 ground.
        plane.transform.localScale = new Vector3(0.5f, 1f, 0.5f);
    }

    private void ConfigureCameraIfNeeded()
    {
        if (!configureMainCamera) return;
        var cam = Camera.main;
        if (cam == null) return;

        // Camera placement is in fixed world coordinates, aimed at a point 0.95 up; it does not
        // follow this object's position.
        cam.transform.position = new Vector3(0f, 1.15f, -3.25f);
        cam.transform.rotation = Quaternion.LookRotation(new Vector3(0f, 0.95f, 0f) - cam.transform.position, Vector3.up);
    }

    private void LogLoadedModel(string glbPath)
    {
        if (_loadedRoot == null) return;

        var renderers = _loadedRoot.GetComponentsInChildren<Renderer>(true);
        var transforms = _loadedRoot.GetComponentsInChildren<Transform>(true);
        // Only the first 12 transforms, in depth-first order starting at the root, go into the log
        // line.
        var hierarchy = string.Join(" > ", transforms.Take(12).Select(t => t.name));

        Debug.Log($"[MeshyAnimationTest] Loaded '{Path.GetFileName(glbPath)}' renderers={renderers.Length} transforms={transforms.Length} hierarchy={hierarchy}");
    }

    /// <summary>
    /// Returns the first usable path in priority order, or null when the folder is missing or holds
    /// no .glb file.
    /// </summary>
    private string ResolveGlbPath()
    {
        if (!string.IsNullOrWhiteSpace(specificGlbPath) && File.Exists(specificGlbPath))
        {
            return specificGlbPath;
        }

        if (preferLastSavedPaths)
        {
            var lastPaths = RM_MeshySave.GetLastPaths();
            if (lastPaths != null)
            {
                // Among the saved paths the textured file wins over the rigged one, and the rigged
                // one over the generated one.
                foreach (var path in new[] { lastPaths.texturedPath, lastPaths.riggedPath, lastPaths.genPath })
                {
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    {
                        return path;
                    }
                }
            }
        }

        var meshyDir = Path.Combine(Application.persistentDataPath, "meshy");
        if (!Directory.Exists(meshyDir)) return null;

        // The newest file by last-write time wins.
        return Directory.EnumerateFiles(meshyDir, "*.glb")
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => f.FullName)
            .FirstOrDefault();
    }

    /// <summary>
    /// Material source order differs from the model order: the generated file comes first, then the
    /// textured one, then the newest meshy_gen_*.glb in the folder.
    /// </summary>
    private string ResolveGeneratedMaterialSourcePath()
    {
        var lastPaths = RM_MeshySave.GetLastPaths();
        if (lastPaths != null)
        {
            foreach (var path in new[] { lastPaths.genPath, lastPaths.texturedPath })
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    return path;
                }
            }
        }

        var meshyDir = Path.Combine(Application.persistentDataPath, "meshy");
        if (!Directory.Exists(meshyDir)) return null;

        return Directory.EnumerateFiles(meshyDir, "meshy_gen_*.glb")
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => f.FullName)
            .FirstOrDefault();
    }

    private async UniTask TryApplyGeneratedMaterialsAsync(GameObject destinationRoot, CancellationToken ct)
    {
        if (!transferGeneratedMaterials || destinationRoot == null) return;

        var materialSourcePath = ResolveGeneratedMaterialSourcePath();
        if (string.IsNullOrWhiteSpace(materialSourcePath))
        {
            Debug.LogWarning("[MeshyAnimationTest] Generated material source not found.");
            return;
        }

        _materialSourceRoot = safeLoad
            ? await RM_GltfRuntimeLoader.LoadLocalGlbViaGltfAssetAsync(materialSourcePath, transform, ct, 120f)
            : await RM_GltfRuntimeLoader.LoadLocalGlbAsync(materialSourcePath, transform, ct);
        if (_materialSourceRoot == null) return;

        _materialSourceRoot.name = "RuntimeMeshyMaterialSource";
        // Deactivated and hidden so the copy neither renders nor clutters the hierarchy, while its
        // materials stay readable.
        _materialSourceRoot.SetActive(false);
        _materialSourceRoot.hideFlags |= HideFlags.HideInHierarchy;
        // The node-specific transfer is tried first; the general Transfer runs only when the first
        // maps nothing.
        var mappedCount = RM_MeshyMaterialTransfer.TransferNode0ToChar1(_materialSourceRoot, destinationRoot);
        if (mappedCount == 0)
        {
            mappedCount = RM_MeshyMaterialTransfer.Transfer(_materialSourceRoot, destinationRoot);
        }
        Debug.Log($"[MeshyAnimationTest] Material transfer mapped={mappedCount} source='{Path.GetFileName(materialSourcePath)}'");

        if (applyFlatUnlitLook)
        {
            var cleanedCount = RM_MeshyMaterialTransfer.ApplyFlatUnlitLook(destinationRoot, true);
            Debug.Log($"[MeshyAnimationTest] Flat unlit look converted={cleanedCount}");
        }
    }

    /// <summary>
    /// Merges the world-space bounds of all renderers, inactive ones included. With no renderers it
    /// returns a unit box at the root position, so FitLoadedModel then scales by
    /// targetCharacterHeight / 1.
    /// </summary>
    private static Bounds CalculateRendererBounds(Transform root)
    {
        var renderers = root.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0)
        {
            return new Bounds(root.position, Vector3.one);
        }

        var bounds = renderers[0].bounds;
        for (var i = 1; i < renderers.Length; i++)
        {
            bounds.Encapsulate(renderers[i].bounds);
        }

        return bounds;
    }

    /// <summary>
    /// Tries in order: a direct child named Armature, then any transform named Armature (the root
    /// included), then the first transform that has a SkinnedMeshRenderer on itself or below it.
    /// Failing all of those, it returns the first child, or the root when there are no children.
    /// </summary>
    private static Transform FindPreferredRigRoot(Transform root)
    {
        if (root == null) return null;

        for (var i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i);
            if (string.Equals(child.name, "Armature", StringComparison.OrdinalIgnoreCase))
            {
                return child;
            }
        }

        var allTransforms = root.GetComponentsInChildren<Transform>(true);
        foreach (var candidate in allTransforms)
        {
            if (string.Equals(candidate.name, "Armature", StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        foreach (var candidate in allTransforms)
        {
            if (candidate.GetComponentInChildren<SkinnedMeshRenderer>(true) != null)
            {
                return candidate;
            }
        }

        return root.childCount > 0 ? root.GetChild(0) : root;
    }

    /// <summary>
    /// Reuses a renamer already on the owner or adds one, then points it at the rig root before
    /// renaming.
    /// </summary>
    private static void NormalizeHumanoidBoneNames(GameObject owner, Transform targetRoot)
    {
        if (owner == null || targetRoot == null) return;

        var renamer = owner.GetComponent<RM_HumanoidBoneRenamer>();
        if (renamer == null)
        {
            renamer = owner.AddComponent<RM_HumanoidBoneRenamer>();
        }

        renamer.SetRoot(targetRoot);
        renamer.Configure(false, null, false);
        renamer.RenameBones(targetRoot);
    }

    /// <summary>
    /// Changes nothing unless a chest-like bone and both upper arms are found.
    /// </summary>
    private static void ApplyPreviewAPose(Transform root, float armPoseBlend)
    {
        if (root == null) return;

        var chest = FindBone(root, "UpperChest", "Chest", "Spine", "Spine01", "Spine02");
        var leftArm = FindBone(root, "LeftUpperArm", "LeftArm", "UpperArm_L", "Upper Arm_L");
        var rightArm = FindBone(root, "RightUpperArm", "RightArm", "UpperArm_R", "Upper Arm_R");

        if (chest == null || leftArm == null || rightArm == null) return;

        AlignUpperArmToAPose(leftArm, chest, true, armPoseBlend);
        AlignUpperArmToAPose(rightArm, chest, false, armPoseBlend);
    }

    /// <summary>
    /// Measures the arm direction from the upper arm to its first child, and the target from the
    /// chest axes: 0.82 to the side (minus chest.right on the left) and 0.57 down, roughly 35
    /// degrees below horizontal. Slerp with the blend picks a direction part way between the two,
    /// and the world rotation turns the arm from current to blended. With blend 0.3, the arm turns
    /// 30% of the angle between them.
    /// </summary>
    private static void AlignUpperArmToAPose(Transform upperArm, Transform chest, bool isLeft, float armPoseBlend)
    {
        if (upperArm == null || chest == null) return;
        if (armPoseBlend <= 0f) return;

        Transform child = null;
        for (var i = 0; i < upperArm.childCount; i++)
        {
            var candidate = upperArm.GetChild(i);
            if (candidate != null)
            {
                child = candidate;
                break;
            }
        }

        if (child == null) return;

        var currentDirection = (child.position - upperArm.position).normalized;
        // Stops when the child sits at the same position as the arm, where no direction can be
        // defined.
        if (currentDirection.sqrMagnitude < 0.0001f) return;

        var sideSign = isLeft ? -1f : 1f;
        var targetDirection = (chest.right * sideSign * 0.82f - chest.up * 0.57f).normalized;
        var blendedDirection = Vector3.Slerp(currentDirection, targetDirection, Mathf.Clamp01(armPoseBlend)).normalized;
        var correction = Quaternion.FromToRotation(currentDirection, blendedDirection);

        upperArm.rotation = correction * upperArm.rotation;
    }

    /// <summary>
    /// Transforms are scanned in hierarchy order with every name tried for each, so the earliest
    /// matching transform wins, not the earliest name. If "Spine" comes before "Chest" in the
    /// hierarchy, "Spine" is returned.
    /// </summary>
    private static Transform FindBone(Transform root, params string[] boneNames)
    {
        if (root == null || boneNames == null || boneNames.Length == 0) return null;

        var all = root.GetComponentsInChildren<Transform>(true);
        foreach (var transform in all)
        {
            foreach (var boneName in boneNames)
            {
                if (string.IsNullOrWhiteSpace(boneName)) continue;
                if (string.Equals(transform.name, boneName, StringComparison.OrdinalIgnoreCase))
                {
                    return transform;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Logs positions in chest space when a chest is found (root space otherwise), together with
    /// local rotations, so before and after snapshots can be compared.
    /// </summary>
    private static void LogRawArmSnapshot(Transform root, string label)
    {
        if (root == null) return;

        var chest = FindBone(root, "UpperChest", "Chest", "Spine", "Spine01", "Spine02");
        var leftShoulder = FindBone(root, "LeftShoulder", "Shoulder_L");
        var leftUpperArm = FindBone(root, "LeftUpperArm", "LeftArm", "UpperArm_L", "Upper Arm_L");
        var leftChild = FindFirstChild(leftUpperArm);
        var rightShoulder = FindBone(root, "RightShoulder", "Shoulder_R");
        var rightUpperArm = FindBone(root, "RightUpperArm", "RightArm", "UpperArm_R", "Upper Arm_R");
        var rightChild = FindFirstChild(rightUpperArm);

        Debug.Log($"[MeshyAnimationTest] Raw arm snapshot {label}: " +
                  $"chest={FormatRawBone(chest, chest, root)} | " +
                  $"L-shoulder={FormatRawBone(leftShoulder, chest, root)} | " +
                  $"L-upper={FormatRawLimb(leftUpperArm, leftChild, chest, root)} | " +
                  $"R-shoulder={FormatRawBone(rightShoulder, chest, root)} | " +
                  $"R-upper={FormatRawLimb(rightUpperArm, rightChild, chest, root)}");
    }

    private static string FormatRawBone(Transform bone, Transform chest, Transform root)
    {
        if (bone == null) return "<null>";

        var space = chest != null ? chest : root;
        var localPos = space.InverseTransformPoint(bone.position);
        var localEuler = bone.localEulerAngles;

        return $"{GetRawPath(bone, root)} pos=({localPos.x:F2},{localPos.y:F2},{localPos.z:F2}) rot=({NormalizeEuler(localEuler.x):F1},{NormalizeEuler(localEuler.y):F1},{NormalizeEuler(localEuler.z):F1})";
    }

    private static string FormatRawLimb(Transform bone, Transform child, Transform chest, Transform root)
    {
        if (bone == null) return "<null>";

        var space = chest != null ? chest : root;
        var localPos = space.InverseTransformPoint(bone.position);
        var localEuler = bone.localEulerAngles;

        var dir = "dir=<none>";
        if (child != null)
        {
            var worldDir = (child.position - bone.position).normalized;
            // The limb direction is logged in chest space, so a value such as (-0.82, -0.57, 0.00)
            // for the left arm matches the A-pose target direction.
            var localDir = space.InverseTransformDirection(worldDir);
            dir = $"dir=({localDir.x:F2},{localDir.y:F2},{localDir.z:F2})";
        }

        return $"{GetRawPath(bone, root)} pos=({localPos.x:F2},{localPos.y:F2},{localPos.z:F2}) rot=({NormalizeEuler(localEuler.x):F1},{NormalizeEuler(localEuler.y):F1},{NormalizeEuler(localEuler.z):F1}) {dir}";
    }

    private static Transform FindFirstChild(Transform parent)
    {
        if (parent == null || parent.childCount == 0) return null;
        return parent.GetChild(0);
    }

    /// <summary>
    /// Builds the name path from just below stopAtExclusive down to current. When current is
    /// stopAtExclusive itself, the list is empty and just its name is returned.
    /// </summary>
    private static string GetRawPath(Transform current, Transform stopAtExclusive)
    {
        if (current == null) return "<null>";

        var parts = new List<string>();
        var iterator = current;
        while (iterator != null && iterator != stopAtExclusive)
        {
            parts.Add(iterator.name);
            iterator = iterator.parent;
        }

        parts.Reverse();
        return parts.Count > 0 ? string.Join("/", parts) : current.name;
    }

    /// <summary>
    /// Maps an angle into -180..180 so that logged rotations read naturally: 350 becomes -10, and
    /// -190 becomes 170.
    /// </summary>
    private static float NormalizeEuler(float angle)
    {
        angle %= 360f;
        if (angle > 180f) angle -= 360f;
        if (angle < -180f) angle += 360f;
        return angle;
    }

    /// <summary>
    /// Returns null when disabled or when an input is missing; callers use null-conditional calls
    /// for that case. CaptureRestPose follows Configure.
    /// </summary>
    private RM_RuntimeArmPoseCorrector PrepareArmPoseCorrector(GameObject owner, Transform poseRoot)
    {
        if (!useRuntimeArmPoseCorrector || owner == null || poseRoot == null)
        {
            return null;
        }

        var corrector = owner.GetComponent<RM_RuntimeArmPoseCorrector>();
        if (corrector == null)
        {
            corrector = owner.AddComponent<RM_RuntimeArmPoseCorrector>();
        }

        corrector.Configure(shoulderCorrectionBlend, upperArmCorrectionBlend, lowerArmCorrectionBlend);
        corrector.CaptureRestPose(poseRoot);
        return corrector;
    }

    /// <summary>
    /// Assigns the configured controller and turns off root motion on the humanoid Animator already
    /// present. It returns true once it has taken over, so TryAttachAnimator stops there.
    /// </summary>
    private bool TryAttachUsingExistingImportedAvatar(Transform searchRoot, Transform rigRoot)
    {
        var existingAnimator = FindExistingHumanoidAnimator(searchRoot, rigRoot);
        if (existingAnimator == null)
        {
            return false;
        }

        existingAnimator.runtimeAnimatorController = animatorController;
        existingAnimator.applyRootMotion = false;

        _animator = existingAnimator;
        _animator.Update(0f);

        // The avatar can be read here without a null check, because FindExistingHumanoidAnimator
        // only returns animators whose avatar is valid and humanoid.
        Debug.Log($"[MeshyAnimationTest] Using imported avatar: root={existingAnimator.gameObject.name}, human={existingAnimator.avatar.isHuman}, valid={existingAnimator.avatar.isValid}");

        if (logPoseDiagnostics)
        {
            Debug.Log(RM_RuntimeAnimationBinder.FormatArmDiagnostics(_animator, "after_attach"));

            SetAnimatorSpeed(walkSpeedValue);
            _animator.Update(diagnosticsWalkSampleSeconds);
            Debug.Log(RM_RuntimeAnimationBinder.FormatArmDiagnostics(_animator, "walk_frame_1"));

            SetAnimatorSpeed(0f);
            _animator.Update(0f);
        }

        return true;
    }

    /// <summary>
    /// Candidates in order: the search root, the rig root, the rig root's nearest parent Animator,
    /// then any Animator below the search root. The first one with a valid humanoid avatar is
    /// returned.
    /// </summary>
    private static Animator FindExistingHumanoidAnimator(Transform searchRoot, Transform rigRoot)
    {
        if (searchRoot == null) return null;

        var candidates = new Animator[]
        {
            searchRoot.GetComponent<Animator>(),
            rigRoot != null ? rigRoot.GetComponent<Animator>() : null,
            rigRoot != null ? rigRoot.GetComponentInParent<Animator>() : null,
            searchRoot.GetComponentInChildren<Animator>(true)
        };

        foreach (var candidate in candidates)
        {
            if (candidate == null) continue;
            if (candidate.avatar == null || !candidate.avatar.isValid || !candidate.avatar.isHuman) continue;
            return candidate;
        }

        return null;
    }

    private static bool AnimatorHasParameter(Animator animator, string parameterName)
    {
        if (animator == null || string.IsNullOrWhiteSpace(parameterName)) return false;

        foreach (var param in animator.parameters)
        {
            // Ordinal comparison, so "speedmultiplyer" would not match "SpeedMultiplyer".
            if (string.Equals(param.name, parameterName, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private GameObject LoadImportedModelAssetInEditor(string assetPath)
    {
        return null;
    }

    private static string FindLatestImportedRiggedFbxAssetPathInEditor()
    {
        return null;
    }

    /// <summary>
    /// Returns true only when there is at least one SkinnedMeshRenderer, more than one transform,
    /// and some node named Armature, Hips or Pelvis, compared case-insensitively.
    /// </summary>
    private static bool LooksLikeRiggedModel(Transform root)
    {
        if (root == null) return false;

        var skinnedRenderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        if (skinnedRenderers.Length == 0) return false;

        var transforms = root.GetComponentsInChildren<Transform>(true);
        if (transforms.Length <= 1) return false;

        foreach (var candidate in transforms)
        {
            if (string.Equals(candidate.name, "Armature", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(candidate.name, "Hips", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(candidate.name, "Pelvis", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
