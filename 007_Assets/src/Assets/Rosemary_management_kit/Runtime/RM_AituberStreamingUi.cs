/*
 * Loads the pending saved character into the streaming view and prepares it for lip sync.
 * LoadCharacterAsync removes the previous model and loads a runtime FBX, falling back to a GLB. It
 * keeps every renderer hidden while it transfers materials, fits the model, builds the face patch
 * and attaches motion, then shows the model and raises CharacterLoaded. Face patch setup picks a
 * cache storage key by checking directories for six natural lip-sync expressions. It then waits
 * for the patch to finish warming, restores cloud expressions and preloads expression families.
 * The async steps share _loadedCharacter, _currentFacePatch, _currentCharacter and
 * _materialSourceRoot, and after each await they check that the face patch is still the current
 * one, so work for a replaced patch is dropped.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public sealed partial class RM_AituberStreamingUi : MonoBehaviour
{
    /// <summary>
    /// Returns true only when the load finishes. It returns false when no character is pending,
    /// when the load is cancelled and when it fails, and it sets both status texts on each of these
    /// paths.
    /// </summary>
    private async UniTask<bool> LoadPendingCharacterCoreAsync(bool clearPendingAfterLoad)
    {
        RM_MeshySave.EnsureUserDataReady();
        RM_MeshySave.CreatedCharacter character = RM_MeshySave.GetPendingCreatedCharacter();
        // This early return happens before the try block, so the overlay is hidden here directly,
        // and the pending selection is never cleared.
        if (character == null)
        {
            Co_GenerationOverlay.HideGlobal();
            SetStatus(RM_Loc.T("配信するキャラが選択されていません。トップ画面から保存済みキャラを選んでください。"));
            SetSideStatus(RM_Loc.T("モデル未選択"));
            return false;
        }

        // The title is built before loading starts, so it also shows when the load later fails.
        BuildCharacterTitle(character);
        try
        {
            await LoadCreatedCharacterForExternalAsync(character);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught ahead of the general handler, so it is reported as a cancel
            // and not logged as an exception.
            SetStatus(RM_Loc.T("配信キャラの読み込みをキャンセルしました。"));
            SetSideStatus(RM_Loc.T("キャンセル"));
            return false;
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            SetStatus(RM_Loc.T("配信キャラの読み込みに失敗しました: {0}", ex.Message));
            SetSideStatus(RM_Loc.T("ロード失敗"));
            return false;
        }
        finally
        {
            Co_GenerationOverlay.HideGlobal();
            // Because this runs in finally, a failed or cancelled load also clears the pending
            // selection when the caller asks for it.
            if (clearPendingAfterLoad)
            {
                RM_MeshySave.ClearPendingCreatedCharacter();
            }
        }
    }

    /// <summary>
    /// _isCharacterLoading is set and external preview rendering is turned off for the whole load.
    /// readyToShow becomes true only after every step succeeds. If any step throws, the finally
    /// block clears the loading flag, the new model stays hidden, no event is raised, and the
    /// exception goes to the caller.
    /// </summary>
    private async UniTask LoadCharacterAsync(RM_MeshySave.CreatedCharacter character, string modelPath)
    {
        // Webcam capture lets go of the old character before that object is destroyed below.
        GetComponent<RM_WebcamMotionCapture>()?.ReleaseCharacter();
        _isCharacterLoading = true;
        SetExternalPreviewRenderingEnabled(false);
        var readyToShow = false;

        try
        {
            // The body motion controller is cleared before Destroy, and the cached frame info is
            // marked stale, so framing is measured again for the new model.
            if (_loadedCharacter != null)
            {
                if (bodyMotionController != null)
                {
                    bodyMotionController.ClearCharacter();
                }
                Destroy(_loadedCharacter);
                _loadedCharacter = null;
                _currentFacePatch = null;
                _hasCachedCharacterFrameInfo = false;
            }

            // A hidden material source left over from the previous load is destroyed here, so only
            // one source exists at a time.
            if (_materialSourceRoot != null)
            {
                Destroy(_materialSourceRoot);
                _materialSourceRoot = null;
            }

            Transform parent = characterRoot != null ? characterRoot : transform;

            // A runtime FBX is tried first. The GLB path is used only when no FBX path resolves or
            // the FBX loader returns null. With a null character the cut-plane fraction is 0.
            string fbxPath = ResolveRuntimeFbxPath(character);
            if (!string.IsNullOrWhiteSpace(fbxPath))
            {
                SetSideStatus(RM_Loc.T("Runtime FBX ロード中"));
                _loadedCharacter = await RM_RuntimeFbxLoader.LoadHumanoidFbxAsync(
                    fbxPath, parent, this.GetCancellationTokenOnDestroy(), character?.rigStubCutPlaneFraction ?? 0f);
                if (_loadedCharacter != null)
                    Debug.Log($"[AITuberStreaming] Using runtime FBX path: {fbxPath}");
            }

            if (_loadedCharacter == null)
            {
                if (!string.IsNullOrWhiteSpace(fbxPath))
                    Debug.LogWarning("[AITuberStreaming] Runtime FBX の読み込みに失敗したため、GLB表示へフォールバックします。");
                // A missing or blank GLB path throws FileNotFoundException, which leaves through
                // the finally block without showing anything.
                if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
                {
                    throw new FileNotFoundException(RM_Loc.T("GLBモデルファイルが見つかりません。"), modelPath ?? string.Empty);
                }

                // safeLoad chooses the GltfAsset-based loader, which takes an extra 120f argument.
                // The material source load below passes 20f to the same call.
                if (safeLoad)
                {
                    _loadedCharacter = await RM_GltfRuntimeLoader.LoadLocalGlbViaGltfAssetAsync(
                        modelPath,
                        parent,
                        this.GetCancellationTokenOnDestroy(),
                        120f);
                }
                else
                {
                    _loadedCharacter = await RM_GltfRuntimeLoader.LoadLocalGlbAsync(
                        modelPath,
                        parent,
                        this.GetCancellationTokenOnDestroy());
                }
            }

            if (_loadedCharacter == null)
            {
                throw new InvalidOperationException(RM_Loc.T("GLBロード結果が空です。"));
            }

            // The loader's own object name is kept before the rename because it is the second
            // storage-key candidate for the face patch cache.
            string originalName = _loadedCharacter.name;
            string facePatchStorageKey = ResolveFacePatchStorageKey(character, originalName);
            _loadedCharacter.name = BuildLoadedCharacterObjectName(character);
            _loadedCharacter.transform.localPosition = Vector3.zero;
            _loadedCharacter.transform.localRotation = Quaternion.Euler(0f, modelYaw, 0f);
            _loadedCharacter.transform.localScale = Vector3.one;
            // Renderers stay hidden during material transfer, fitting and face patch setup, so no
            // half-prepared model is drawn.
            SetRenderersEnabled(_loadedCharacter, false);

            try
            {
                // A failed material transfer is only logged, and the model keeps its own
                // materials. Cancellation is rethrown so the whole load stops.
                await TryApplyGeneratedMaterialsAsync(character, _loadedCharacter);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[AITuberStreaming] マテリアル転送をスキップします: {ex.Message}");
            }

            FitLoadedModel(_loadedCharacter.transform);
            ApplyHeadWeightStabilization(_loadedCharacter);
            await EnsureLoadedCharacterFacePatchAsync(_loadedCharacter, facePatchStorageKey);
            // The motion task is started here but awaited only later, so idle clip loading runs
            // alongside lip sync and camera setup.
            var motionApplied = AttachDefaultMotion(_loadedCharacter);
            ConfigureStreamingBodyMotion();
            // Waiting until PostLateUpdate lets one frame of animation and transforms run before
            // the lip-sync hookup and camera reframing.
            await UniTask.Yield(PlayerLoopTiming.PostLateUpdate, this.GetCancellationTokenOnDestroy());
            // The driver gets the patch and its base expression, and the closed-mouth variant of
            // that base is applied at once, so the face starts with its mouth closed.
            if (microphoneLipSyncDriver != null && _currentFacePatch != null)
            {
                microphoneLipSyncDriver.SetFacePatch(_currentFacePatch);
                microphoneLipSyncDriver.SetBaseExpressionKey(_currentFacePatch.DefaultLipSyncExpressionKey);
                _currentFacePatch.TryApplyCachedExpressionImmediately(_currentFacePatch.GetLipSyncCloseExpressionKey(_currentFacePatch.DefaultLipSyncExpressionKey));
            }
            ReframePreviewCamera();
            // Tuning values are stored after the reframe, so they hold the framing for the new
            // model.
            StorePreviewTuningValues();
            await motionApplied;
            // A second late-update yield after motion is attached lets the first posed frame
            // finish before the renderers are shown.
            await UniTask.Yield(PlayerLoopTiming.PostLateUpdate, this.GetCancellationTokenOnDestroy());
            readyToShow = true;
        }
        finally
        {
            _isCharacterLoading = false;
            if (readyToShow && _loadedCharacter != null)
            {
                SetRenderersEnabled(_loadedCharacter, true);
                // Preview rendering turned off at the start comes back only outside the external
                // preview context and when the scene is not loaded as an additive preview.
                if (!_isExternalPreviewContext && !IsLoadedAsAdditivePreview())
                {
                    SetExternalPreviewRenderingEnabled(true);
                }
                CharacterLoaded?.Invoke(_loadedCharacter, CurrentFacePatch);
            }
        }
    }

    /// <summary>
    /// Copies textured materials from the generated model file (character.gen) onto the loaded
    /// character. It does nothing when transfer is off or an argument is null. A character with
    /// appearanceRestoredVersion above 0 gets only the optional flat unlit look. The source is
    /// loaded under characterRoot as a hidden object and kept in _materialSourceRoot until the next
    /// load destroys it.
    /// </summary>
    private async UniTask TryApplyGeneratedMaterialsAsync(RM_MeshySave.CreatedCharacter character, GameObject destinationRoot)
    {
        if (!transferGeneratedMaterials ||
            character == null ||
            destinationRoot == null)
        {
            return;
        }

        if (character.appearanceRestoredVersion > 0)
        {
            if (applyFlatUnlitLook)
                RM_MeshyMaterialTransfer.ApplyFlatUnlitLook(destinationRoot, true);
            return;
        }

        // The generated file must exist on disk, otherwise no transfer happens.
        string sourcePath = !string.IsNullOrWhiteSpace(character.gen) && File.Exists(character.gen)
            ? character.gen
            : string.Empty;
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return;
        }

        // As with the character itself, the runtime FBX loader is tried first, and the GLB loaders
        // are used only if it returns null.
        _materialSourceRoot = await RM_RuntimeFbxLoader.LoadModelAsync(
            sourcePath,
            characterRoot,
            this.GetCancellationTokenOnDestroy());
        if (_materialSourceRoot == null)
        {
            _materialSourceRoot = safeLoad
                ? await RM_GltfRuntimeLoader.LoadLocalGlbViaGltfAssetAsync(
                    sourcePath,
                    characterRoot,
                    this.GetCancellationTokenOnDestroy(),
                    20f)
                : await RM_GltfRuntimeLoader.LoadLocalGlbAsync(sourcePath, characterRoot, this.GetCancellationTokenOnDestroy());
        }

        if (_materialSourceRoot == null)
        {
            Debug.LogWarning("[AITuberStreaming] マテリアル転送元 GLB を読み込めなかったため、FBX 側のマテリアルのまま続行します。");
            return;
        }

        _materialSourceRoot.name = "StreamingMaterialSource";
        SetRenderersEnabled(_materialSourceRoot, false);
        // The source object is hidden in both the scene and the hierarchy, but it is still a live
        // object under characterRoot.
        _materialSourceRoot.hideFlags |= HideFlags.HideInHierarchy;

        // Textures may arrive after the object exists, so this polls until at least one textured
        // transfer material appears. A result of 0 means none appeared before the wait ended.
        int texturedSourceCount = await WaitForTexturedTransferMaterialsAsync(
            _materialSourceRoot,
            UpperBodyHorizontalBiasMax);
        if (texturedSourceCount <= 0)
        {
            Debug.LogWarning("[AITuberStreaming] マテリアル転送元に有効なテクスチャ付きマテリアルがないため、白マテリアル転送をスキップします。");
            return;
        }

        // The node-to-node mapping is tried first. The general Transfer runs only when that
        // mapping matched nothing.
        int mappedCount = RM_MeshyMaterialTransfer.TransferNode0ToChar1(_materialSourceRoot, destinationRoot);
        if (mappedCount == 0)
        {
            mappedCount = RM_MeshyMaterialTransfer.Transfer(_materialSourceRoot, destinationRoot);
        }

        if (applyFlatUnlitLook)
        {
            RM_MeshyMaterialTransfer.ApplyFlatUnlitLook(destinationRoot, true);
        }

        // The rim light is applied after the optional flat look.
        RM_MeshyMaterialTransfer.ApplyRimLightIfMarked(destinationRoot);
        Debug.Log($"[AITuberStreaming] Material transfer mapped={mappedCount} texturedMaterials={texturedSourceCount}");
    }

    /// <summary>
    /// Returns the cached patch while it is active and enabled. Otherwise it searches the children,
    /// including inactive ones, takes the first patch that is active and enabled, and caches it.
    /// The result is null when there is no character or no such patch.
    /// </summary>
    private RM_FacePatchController ResolveCurrentFacePatch()
    {
        if (_currentFacePatch != null && _currentFacePatch.isActiveAndEnabled)
        {
            return _currentFacePatch;
        }

        if (_loadedCharacter == null)
        {
            _currentFacePatch = null;
            return null;
        }

        _currentFacePatch = _loadedCharacter.GetComponentsInChildren<RM_FacePatchController>(true)
            .FirstOrDefault(facePatch => facePatch != null && facePatch.isActiveAndEnabled);
        return _currentFacePatch;
    }

    /// <summary>
    /// _currentFacePatch is cleared first, so nothing uses the old patch during setup. An existing
    /// patch on the root is preferred, then one on any child, and otherwise one is added. If
    /// initialization fails, a patch added here is destroyed, an existing patch is only disabled,
    /// and the method returns null. On success it waits for warming, restores cloud expressions,
    /// syncs disabled keys and preloads expressions, in that order.
    /// </summary>
    private async UniTask<RM_FacePatchController> EnsureLoadedCharacterFacePatchAsync(
        GameObject loadedCharacter,
        string storageKeyOverride)
    {
        _currentFacePatch = null;
        if (!createFacePatchForLipSync || loadedCharacter == null)
        {
            return ResolveCurrentFacePatch();
        }

        var facePatch = loadedCharacter.GetComponent<RM_FacePatchController>();
        bool createdNow = false;
        if (facePatch == null)
        {
            facePatch = loadedCharacter.GetComponentInChildren<RM_FacePatchController>(true);
        }

        if (facePatch == null)
        {
            facePatch = loadedCharacter.AddComponent<RM_FacePatchController>();
            createdNow = true;
        }

        facePatch.enabled = true;
        facePatch.SetStatusSink(SetStatus);
        facePatch.AllowProjectionBake = true;
        facePatch.ExpressionRegenerationCutoffIso = _currentCharacter?.expressionRegenerationMarkedAtIso;

        // The expression owner follows the same rule as the cloud restore: bundled presets use the
        // seeder's owner id and other characters use aituberId. The cache is not validated, but
        // existing expressions are warmed.
        if (!facePatch.Initialize(
                loadedCharacter,
                loadedCharacter.transform,
                facePatchSettings,
                storageKeyOverride,
                validateExistingCache: false,
                warmExistingExpressionCache: true,
                sourceAituberId: _currentCharacter?.isBundledPreset == true
                    ? RM_PresetCharacterSeeder.ResolveExpressionOwnerId(_currentCharacter)
                    : _currentCharacter?.aituberId,
                bustMode: RM_AituberBodyMode.IsBust(_currentCharacter?.bodyMode)))
        {
            Debug.LogWarning("[AITuberStreaming] FacePatch の初期化に失敗したため、配信チャットの lip sync を無効扱いにします。");
            if (createdNow)
            {
                Destroy(facePatch);
            }
            else
            {
                facePatch.enabled = false;
            }

            _currentFacePatch = null;
            return null;
        }

        _currentFacePatch = facePatch;
        if (logLipSyncDiagnostics)
        {
            Debug.Log($"[AITuberLipSync] FacePatch ready. storageKey={storageKeyOverride} debugLog={facePatch.DebugLogPath}");
        }
        await WaitForFacePatchForegroundWarmingAsync(facePatch);
        await RestoreCloudExpressionsAsync(facePatch);
        // Disabled keys are copied only when the character has them marked as configured.
        // Otherwise the patch keeps its own setting.
        if (_currentCharacter != null && _currentCharacter.disabledExpressionKeysConfigured)
        {
            facePatch.SyncDisabledExpressionKeysFromCharacter(_currentCharacter.disabledExpressionKeys);
        }
        bool initialPreloadSucceeded = await PreloadStreamingLipSyncExpressionsAsync(facePatch);
        if (logLipSyncDiagnostics)
        {
            Debug.Log($"[AITuberLipSync] initial expression preload completed base={facePatch.DefaultLipSyncExpressionKey} success={initialPreloadSucceeded}");
        }
        return _currentFacePatch;
    }

    /// <summary>
    /// Returns without work when there is no owner or the API config cannot be used. The linked
    /// token cancels when either this component or the face patch is destroyed. After the network
    /// call, a response is dropped if the patch or the character changed in the meantime. Errors
    /// other than cancellation are logged by type name only and swallowed.
    /// </summary>
    private async UniTask RestoreCloudExpressionsAsync(RM_FacePatchController facePatch)
    {
        RM_MeshySave.CreatedCharacter character = _currentCharacter;
        string owner = character?.isBundledPreset == true
            ? RM_PresetCharacterSeeder.ResolveExpressionOwnerId(character)
            : character?.aituberId;
        RM_CloudStreamingApiConfig config = BuildSetupJobApiConfig();
        if (string.IsNullOrWhiteSpace(owner) || !RM_CloudAituberSetupJobService.CanUseSetupJobApi(config))
        {
            return;
        }

        // The using declaration disposes the linked source when the method returns.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            this.GetCancellationTokenOnDestroy(),
            facePatch.GetCancellationTokenOnDestroy());
        CancellationToken ct = cancellation.Token;
        try
        {
            RM_CloudAituberSetupJobListResponse response = await RM_CloudAituberSetupJobService.ListSetupJobsAsync(config, owner, ct);
            ct.ThrowIfCancellationRequested();
            if (facePatch == null || facePatch != _currentFacePatch || character != _currentCharacter)
            {
                return;
            }

            var catalog = new RM_CloudExpressionCatalog(facePatch, owner, response?.jobs);
            int linked = catalog.RestoreMetadata();
            // The catalog is stored before the mouth shapes are imported, so it is kept even if
            // the import later throws.
            _cloudExpressions = catalog;
            if (linked > 0)
            {
                Debug.Log($"[CloudExpression] catalog_restored count={linked}");
            }
            await catalog.ImportMouthShapesAsync(
                facePatch.DefaultLipSyncExpressionKey,
                facePatch.LipSyncMouthShapes.Select(shape => shape.key),
                ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CloudExpression] restore_failed type={ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Checks every Update for up to 5 seconds of real time while the patch is initializing, has a
    /// patch texture or is tracking. For example, if it stops being busy at 1.2 s the method
    /// returns then, and if it is still busy at 5 s the loop ends and setup continues anyway.
    /// Destruction during a yield throws OperationCanceledException.
    /// </summary>
    private async UniTask WaitForFacePatchForegroundWarmingAsync(RM_FacePatchController facePatch)
    {
        const float timeoutSeconds = 5.0f;
        var startedAt = Time.realtimeSinceStartup;
        while (facePatch != null &&
               !destroyCancellationToken.IsCancellationRequested &&
               Time.realtimeSinceStartup - startedAt < timeoutSeconds)
        {
            bool initializing = facePatch.IsInitializing;
            // Diagnostics are logged only after 0.25 s of waiting, so short waits do not fill the
            // log.
            bool shouldTraceTiming = Time.realtimeSinceStartup - startedAt >= 0.25f;
            bool generationBusy = initializing || facePatch.HasPatchTexture() || facePatch.IsTracking;
            if (!generationBusy)
            {
                return;
            }
            // Each frame spent waiting tells the action performer that a manual operation is going
            // on.
            _loadedCharacter?.GetComponent<RM_PlayerActionPerformer>()?.NotifyAituberManualOperation();

            if (microphoneLipSyncDriver != null)
            {
                if (shouldTraceTiming)
                {
                    LogLipSyncDiagnostic($"[AITuberLipSync] waiting for active Face Patch generation. initialized={initializing} hasPatch={facePatch.HasPatchTexture()} tracking={facePatch.IsTracking}");
                }
            }

            await UniTask.Yield(PlayerLoopTiming.Update, destroyCancellationToken);
        }
    }

    /// <summary>
    /// Returns only whether the base family loaded. It clears the list of recent families and sets
    /// the retained patch. After the base family, it loads the priority mouth variants of other
    /// families from the catalog and skips any entry that maps to the base family, compared without
    /// case. It stops once two families are retained.
    /// </summary>
    private async UniTask<bool> PreloadStreamingLipSyncExpressionsAsync(RM_FacePatchController facePatch)
    {
        if (facePatch == null || facePatch != _currentFacePatch)
        {
            LogLipSyncWarning("[AITuberLipSync] initial preload skipped: FacePatch がありません。");
            return false;
        }

        _recentExpressionFamilies.Clear();
        _retainedExpressionFacePatch = facePatch;
        string baseExpressionKey = facePatch.DefaultLipSyncExpressionKey;
        if (logLipSyncDiagnostics)
        {
            Debug.Log($"[AITuberLipSync] initial preload start base={baseExpressionKey} debugLog={facePatch.DebugLogPath}");
        }
        bool loaded = await facePatch.PreloadExpressionFamilyAsync(
            baseExpressionKey,
            this.GetCancellationTokenOnDestroy());
        // After each await the patch may have been replaced or destroyed, so the result is thrown
        // away unless the patch is still current.
        if (facePatch == null || facePatch != _currentFacePatch)
        {
            return false;
        }

        if (!loaded)
        {
            LogLipSyncWarning($"[AITuberLipSync] initial preload incomplete base={baseExpressionKey}. 配信モードでは生成せず、そのまま継続します。");
        }

        foreach (var catalogEntry in facePatch.GetAvailableExpressionCatalogEntries())
        {
            string family = facePatch.ResolveLipSyncBaseExpressionKey(catalogEntry.Item1);
            if (string.Equals(family, baseExpressionKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (_recentExpressionFamilies.Count >= 2)
            {
                break;
            }

            // A family is retained only when at least one of its variants actually loaded.
            int lazyLoaded = await facePatch.LoadSpecificLipSyncVariantsAsync(
                family,
                PriorityLazyLoadMouthKeys,
                this.GetCancellationTokenOnDestroy());
            if (facePatch == null || facePatch != _currentFacePatch)
            {
                return false;
            }

            if (lazyLoaded > 0)
            {
                RetainRecentExpression(facePatch, family);
            }
        }

        if (logLipSyncDiagnostics)
        {
            Debug.Log($"[AITuberLipSync] initial preload done loaded={loaded} retained={_recentExpressionFamilies.Count}");
        }
        return loaded;
    }

    /// <summary>
    /// Tries the candidates in order and returns the first one whose cleaned-up directory under
    /// persistentDataPath/meshy/facepatch_v6 holds all six natural lip-sync caches. If none does,
    /// it returns the first non-empty key from a shorter list without the "(Clone)" forms, or the
    /// first such key if all are empty, and logs a warning listing up to 12 complete caches.
    /// </summary>
    private static string ResolveFacePatchStorageKey(
        RM_MeshySave.CreatedCharacter character,
        string loadedCharacterOriginalName)
    {
        foreach (string candidate in EnumerateFacePatchStorageKeyCandidates(character, loadedCharacterOriginalName))
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            string storageDirectory = Path.Combine(
                Application.persistentDataPath,
                "meshy",
                "facepatch_v6",
                RM_RuntimeImageIO.SanitizeFileStem(candidate));
            bool hasLipSync = HasLipSyncCache(storageDirectory);
            LogLipSyncDiagnostic($"[AITuberLipSync] storage candidate key={candidate} hasNaturalLipSync={hasLipSync} dir={storageDirectory}");
            if (hasLipSync)
            {
                LogLipSyncDiagnostic($"[AITuberLipSync] storage selected key={candidate} dir={storageDirectory}");
                return candidate;
            }
        }

        string fallbackKey = FirstNonEmpty(
            character?.facePatchStorageKey,
            loadedCharacterOriginalName,
            BuildModelStorageKey(character?.rigged, "_GltfAsset"),
            BuildModelStorageKey(character?.rigged, string.Empty),
            BuildModelStorageKey(character?.merged, "_GltfAsset"),
            BuildModelStorageKey(character?.gen, "_GltfAsset"));
        LogLipSyncWarning($"[AITuberLipSync] no complete natural lip sync cache found. fallbackStorageKey={fallbackKey} availableCompleteCaches={BuildAvailableLipSyncCacheList()}");
        return fallbackKey;
    }

    /// <summary>
    /// This checks the static _logLipSyncDiagnostics flag, which is separate from the instance
    /// logLipSyncDiagnostics used elsewhere, so the static helpers can call it.
    /// </summary>
    private static void LogLipSyncDiagnostic(string message)
    {
        if (!_logLipSyncDiagnostics)
        {
            return;
        }
        Debug.Log(message);
    }

    private static void LogLipSyncWarning(string message)
    {
        Debug.LogWarning(message);
    }

    /// <summary>
    /// The yield order sets the priority. For a rigged path like "x/hero.glb" the rigged candidates
    /// are "hero_GltfAsset", "hero(Clone)" and "hero". Null entries are yielded and then skipped by
    /// the caller.
    /// </summary>
    private static IEnumerable<string> EnumerateFacePatchStorageKeyCandidates(
        RM_MeshySave.CreatedCharacter character,
        string loadedCharacterOriginalName)
    {
        yield return character?.facePatchStorageKey;
        yield return loadedCharacterOriginalName;
        yield return BuildModelStorageKey(character?.rigged, "_GltfAsset");
        yield return BuildModelStorageKey(character?.rigged, "(Clone)");
        yield return BuildModelStorageKey(character?.rigged, string.Empty);
        yield return BuildModelStorageKey(character?.merged, "_GltfAsset");
        yield return BuildModelStorageKey(character?.merged, "(Clone)");
        yield return BuildModelStorageKey(character?.merged, string.Empty);
        yield return BuildModelStorageKey(character?.gen, "_GltfAsset");
        yield return BuildModelStorageKey(character?.gen, "(Clone)");
        yield return BuildModelStorageKey(character?.gen, string.Empty);
    }

    /// <summary>
    /// For example, "models/hero.fbx" with "_GltfAsset" gives "hero_GltfAsset". A blank path or an
    /// empty file stem gives an empty string.
    /// </summary>
    private static string BuildModelStorageKey(string modelPath, string suffix)
    {
        if (string.IsNullOrWhiteSpace(modelPath))
        {
            return string.Empty;
        }

        string stem = Path.GetFileNameWithoutExtension(modelPath);
        if (!string.IsNullOrWhiteSpace(stem))
        {
            return stem + suffix;
        }

        return string.Empty;
    }

    /// <summary>
    /// A cache counts as complete only when it has the closed mouth and all five vowel shapes a, i,
    /// u, e and o. The &amp;&amp; chain stops at the first one that is missing.
    /// </summary>
    private static bool HasLipSyncCache(string storageDirectory)
    {
        if (string.IsNullOrWhiteSpace(storageDirectory) || !Directory.Exists(storageDirectory))
        {
            return false;
        }

        return HasLipSyncCacheFile(storageDirectory, "natural__close")
            && HasLipSyncCacheFile(storageDirectory, "natural__a")
            && HasLipSyncCacheFile(storageDirectory, "natural__i")
            && HasLipSyncCacheFile(storageDirectory, "natural__u")
            && HasLipSyncCacheFile(storageDirectory, "natural__e")
            && HasLipSyncCacheFile(storageDirectory, "natural__o");
    }

    private static bool HasLipSyncCacheFile(string storageDirectory, string key)
    {
        return RM_FacePatchController.HasUsableExpressionCacheFile(storageDirectory, key);
    }

    /// <summary>
    /// Builds a text for diagnostics only. It returns marker texts for a missing root, no complete
    /// caches or an error, and catches exceptions so that listing the directories cannot break key
    /// resolution.
    /// </summary>
    private static string BuildAvailableLipSyncCacheList()
    {
        string root = Path.Combine(Application.persistentDataPath, "meshy", "facepatch_v6");
        if (!Directory.Exists(root))
        {
            return "<root-missing>";
        }

        try
        {
            var names = Directory.GetDirectories(root)
                .Where(HasLipSyncCache)
                .Select(Path.GetFileName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Take(12)
                .ToArray();
            return names.Length > 0 ? string.Join(", ", names) : "<none>";
        }
        catch (Exception ex)
        {
            return "<error:" + ex.Message + ">";
        }
    }

    /// <summary>
    /// Prefers _currentCharacterKey, falls back to a key built from the character, and cleans the
    /// key up for use as a name. With no key the name is the bare prefix.
    /// </summary>
    private string BuildLoadedCharacterObjectName(RM_MeshySave.CreatedCharacter character)
    {
        string sourceKey = !string.IsNullOrWhiteSpace(_currentCharacterKey)
            ? _currentCharacterKey
            : RM_MeshySave.BuildCreatedCharacterKey(character);
        if (string.IsNullOrWhiteSpace(sourceKey))
        {
            return "StreamingCharacter";
        }

        return "StreamingCharacter_" + RM_RuntimeImageIO.SanitizeFileStem(sourceKey);
    }

    /// <summary>
    /// Returns the count as soon as it is above 0. It returns 0 for a null or destroyed root, on
    /// timeout and on cancellation. SuppressCancellationThrow means a cancel ends the loop through
    /// the token check instead of throwing. Real time is used, so the timeout ignores timeScale.
    /// </summary>
    private async UniTask<int> WaitForTexturedTransferMaterialsAsync(GameObject root, float timeoutSeconds)
    {
        if (root == null)
        {
            return 0;
        }

        float startTime = Time.realtimeSinceStartup;
        CancellationToken ct = this.GetCancellationTokenOnDestroy();
        while (root != null && !ct.IsCancellationRequested)
        {
            int count = RM_MeshyMaterialTransfer.CountTexturedTransferMaterials(root);
            if (count > 0)
            {
                return count;
            }

            if (Time.realtimeSinceStartup - startTime >= timeoutSeconds)
            {
                return 0;
            }

            await UniTask.Yield(PlayerLoopTiming.Update, ct).SuppressCancellationThrow();
        }

        return 0;
    }

    private void SetRenderersEnabled(GameObject root, bool enabled)
    {
        if (root == null)
        {
            return;
        }

        // When showing the model, the face patch renderer is skipped and RefreshPatchVisibility
        // decides it afterward. When hiding, patchRenderer is null, so every renderer is turned
        // off, the patch included.
        Renderer patchRenderer = enabled && _currentFacePatch != null ? _currentFacePatch.PatchRenderer : null;

        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || renderer == patchRenderer)
            {
                continue;
            }
            renderer.enabled = enabled;
        }

        if (enabled)
        {
            _currentFacePatch?.RefreshPatchVisibility();
        }
    }

    /// <summary>
    /// Clears the animator and any owned idle clip, and increases _motionVersion, which is passed
    /// on to AttachIdleClipMotion. With an idle FBX path, the task for the async clip attachment is
    /// returned. Otherwise an animator controller is attached at once and a completed task is
    /// returned. A null target returns a completed task after the clearing.
    /// </summary>
    private UniTask AttachDefaultMotion(GameObject targetRoot)
    {
        _animator = null;
        _motionVersion++;
        ClearOwnedIdleClip();
        if (targetRoot == null)
        {
            return UniTask.CompletedTask;
        }

        PrepareArmPoseAdjuster(targetRoot);

        string idleFbxPath = ResolveIdleFbxPath(_currentCharacter);
        if (!string.IsNullOrWhiteSpace(idleFbxPath))
        {
            return AttachIdleClipMotion(targetRoot, idleFbxPath, _motionVersion);
        }

        AttachAnimatorControllerMotion(targetRoot);
        return UniTask.CompletedTask;
    }
}
