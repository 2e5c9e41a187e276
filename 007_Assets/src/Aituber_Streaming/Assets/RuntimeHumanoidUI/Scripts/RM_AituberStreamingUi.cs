/*
 * Sets up idle motion on the loaded character in one of two ways: a legacy Animation playing the
 * first clip loaded from an idle FBX, optionally converted relative to the bind pose, or the
 * default AnimatorController on a humanoid Animator or a runtime-built avatar. Async loads compare
 * their captured motion version against _motionVersion after each await, so results from a
 * superseded load are dropped. Rerigging creates a cloud setup job, polls it, and on success
 * downloads, saves and reloads the refreshed character. Crossfade helpers pose the idle at its
 * first frame and run the arm pose corrector and adjuster, then freeze it or restore its time.
 * _animator, _ownedIdleClip, _idlePlayAnimation, _idleFrozenForCrossfade and bodyMotionController
 * are shared across all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 現在ロード中のキャラの待機モーションの管理、
/// AnimatorControllerモーション適用、再リギングを担うのだ。
/// </summary>
public sealed partial class RM_AituberStreamingUi : MonoBehaviour
{
    /// <summary>
    /// Chooses the object that will own the Animator: the existing humanoid Animator's object, else
    /// the preferred rig root, else targetRoot itself. The arm pose corrector is prepared before
    /// any controller is attached, so it captures the pre-animation rest pose. It stays disabled
    /// until the end, where continuous correction may switch it back on.
    /// </summary>
    private void AttachAnimatorControllerMotion(GameObject targetRoot)
    {
        // With no target or no default controller nothing is attached and _animator keeps its
        // previous value.
        if (targetRoot == null || defaultAnimatorController == null)
        {
            return;
        }

        try
        {
            Transform preferredRigRoot = FindPreferredRigRoot(targetRoot.transform);
            Animator humanoidAnimator = FindExistingHumanoidAnimator(targetRoot.transform, preferredRigRoot);
            GameObject motionOwner = humanoidAnimator != null
                ? humanoidAnimator.gameObject
                : preferredRigRoot != null
                    ? preferredRigRoot.gameObject
                    : targetRoot;
            Transform posePreparationRoot = preferredRigRoot != null
                ? preferredRigRoot
                : targetRoot.transform;
            RM_RuntimeArmPoseCorrector poseCorrector = PrepareArmPoseCorrector(motionOwner, posePreparationRoot);
            if (poseCorrector != null)
            {
                poseCorrector.enabled = false;
            }

            if (humanoidAnimator != null)
            {
                AttachUsingExistingHumanoidAnimator(humanoidAnimator);
            }
            else
            {
                // With the runtime fallback switched off, only a split-mode character with
                // appearanceRestoredVersion above 0 may still use it. A null _currentCharacter
                // makes the comparison false, so motion is skipped.
                if (!allowRuntimeHumanoidFallback)
                {
                    bool splitFbxCharacterLoaded =
                        _currentCharacter?.appearanceRestoredVersion > 0 &&
                        _currentCharacter.generationMode == "split";
                    if (!splitFbxCharacterLoaded)
                    {
                        Debug.LogWarning("[AITuberStreaming] Humanoid Avatar が見つからないため、GLB直Humanoid化は行わずモーション適用をスキップします。TriLib 2 runtime FBX importer と保存済み rigged FBX を確認してください。");
                        return;
                    }
                }

                // Other Animators under the root are disabled so that only motionOwner drives the
                // bones.
                DisableOtherAnimators(targetRoot, motionOwner);
                RM_RuntimeAnimationBinder.AttachAnimator(
                    motionOwner,
                    defaultAnimatorController,
                    false,
                    RM_RuntimeAnimationBinder.BuildOptions.MeshyRuntime);
                _animator = motionOwner.GetComponent<Animator>();
                Debug.LogWarning("[AITuberStreaming] Runtime-built Humanoid Avatar fallback を使用しています。肩/腕が崩れる場合は runtime FBX importer 経由の Humanoid Avatar を使ってください。");
            }

            if (_animator == null)
            {
                return;
            }

            if (AnimatorHasParameter(_animator, animatorSpeedParameter))
            {
                _animator.SetFloat(animatorSpeedParameter, defaultSpeedValue);
            }

            // Update(0f) evaluates the first frame at once, so the pose correction below acts on
            // an animated pose rather than on the bind pose.
            ForceStartAnimatorPlayback(_animator);
            _animator.Update(0f);

            // Continuous correction is chosen only when the controller holds more than one clip
            // and the speed parameter exists. Otherwise the corrector stays disabled and ApplyNow
            // is not called.
            bool shouldApplyCorrectionEveryFrame = ShouldUseContinuousArmPoseCorrection(
                defaultAnimatorController,
                _animator,
                animatorSpeedParameter);
            if (poseCorrector != null)
            {
                poseCorrector.enabled = shouldApplyCorrectionEveryFrame;
            }
            if (shouldApplyCorrectionEveryFrame)
            {
                poseCorrector?.ApplyNow();
            }

            LogMotionDiagnostics(targetRoot, _animator, poseCorrector, shouldApplyCorrectionEveryFrame);

            // The loop is given the current _motionVersion and stops by itself once a later load
            // changes that value.
            if (autoPreviewMotion && ShouldUsePreviewLoop(defaultAnimatorController, _animator))
            {
                StartPreviewLoopAsync(_motionVersion).Forget();
            }
        }
        catch (Exception exception)
        {
            // Any failure while attaching leaves _animator null, so later speed and crossfade
            // calls skip the Animator path.
            Debug.LogWarning($"[AITuberStreaming] 既定モーション適用に失敗: {exception.Message}");
            _animator = null;
        }
    }

    /// <summary>
    /// When body motion is disabled or no character is loaded, the controller is cleared instead of
    /// configured. Otherwise an existing component is reused before a new one is added. _animator
    /// may be null here and is passed as is.
    /// </summary>
    private void ConfigureStreamingBodyMotion()
    {
        if (!enableStreamingBodyMotion || _loadedCharacter == null)
        {
            if (bodyMotionController != null)
            {
                bodyMotionController.ClearCharacter();
            }
            return;
        }

        if (bodyMotionController == null)
        {
            bodyMotionController = GetComponent<RM_AituberStreamingBodyMotionController>();
        }
        if (bodyMotionController == null)
        {
            bodyMotionController = gameObject.AddComponent<RM_AituberStreamingBodyMotionController>();
        }

        bodyMotionController.Configure(_loadedCharacter, _animator);
        bodyMotionController.SetAmplitudeScale(
            RM_AituberBodyMode.IsBust(_currentCharacter?.bodyMode) ? bustIdleMotionScale : 1f);
        bodyMotionController.NotifyIdle();
    }

    /// <summary>
    /// Does the synchronous preparation and returns the async load's task. The humanoid Animator
    /// loses its controller and is disabled, but stays in _animator so bones can still be resolved
    /// by humanoid name. If preparation throws, a completed task is returned and _animator is null.
    /// </summary>
    private UniTask AttachIdleClipMotion(GameObject targetRoot, string idleFbxPath, int motionVersion)
    {
        try
        {
            Transform preferredRigRoot = FindPreferredRigRoot(targetRoot.transform);
            Animator humanoidAnimator = FindExistingHumanoidAnimator(targetRoot.transform, preferredRigRoot);
            if (humanoidAnimator != null)
            {
                // Controller 上のクリップが評価に介入しないよう controller を外し、
                // bone 解決用に参照だけ残す。
                humanoidAnimator.runtimeAnimatorController = null;
                humanoidAnimator.applyRootMotion = false;
                humanoidAnimator.enabled = false;
                _animator = humanoidAnimator;
            }
            else
            {
                Debug.LogWarning("[AITuberStreaming] Humanoid Avatar が見つからないためボーン解決できません。体揺れはルートの揺れのみになります。TriLib 2 runtime FBX importer と保存済み rigged FBX を確認してください。");
            }

            // リターゲット用にリグのバインド休止姿勢をレストポーズとして取り置く。
            Dictionary<Transform, RM_IdleClipRetargeter.RestPose> restPose =
                RM_IdleClipRetargeter.CaptureRestPose(targetRoot.transform);

            // The rest pose is captured before the first await, so it records the rig as it is
            // now, before the loader or the Animation component can move any bone.
            return AttachIdleClipMotionAsync(targetRoot, idleFbxPath, motionVersion, restPose);
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"[AITuberStreaming] idle アニメーション適用の準備に失敗: {exception.Message}");
            _animator = null;
            return UniTask.CompletedTask;
        }
    }

    private async UniTask AttachIdleClipMotionAsync(
        GameObject targetRoot,
        string idleFbxPath,
        int motionVersion,
        Dictionary<Transform, RM_IdleClipRetargeter.RestPose> restPose)
    {
        AnimationClip[] clips = Array.Empty<AnimationClip>();
        AnimationClip converted = null;
        try
        {
            bool bustMode = RM_AituberBodyMode.IsBust(_currentCharacter?.bodyMode);
            bool preserveHumanoidPose = retargetIdleClipToBindPose && !bustMode;
            clips = await RM_RuntimeFbxLoader.LoadAnimationClipsAsync(
                idleFbxPath,
                this.GetCancellationTokenOnDestroy(),
                targetRoot,
                preserveHumanoidPose,
                bustMode ? bustIdleMotionScale : 1f);

            // After the await a newer load may have incremented _motionVersion, or the root may
            // have been destroyed. In either case nothing is attached, and the finally block
            // destroys every loaded clip because none of them became _ownedIdleClip.
            if (motionVersion != _motionVersion || targetRoot == null)
            {
                return;
            }

            // Only the first clip is played, and any further clips are destroyed in finally.
            AnimationClip clip = clips != null && clips.Length > 0 ? clips[0] : null;
            if (clip == null)
            {
                Debug.LogWarning($"[AITuberStreaming] idle FBX から AnimationClip を取得できませんでした。Animator Controller へフォールバックします: {idleFbxPath}");
                FallbackToAnimatorControllerMotion(targetRoot);
                return;
            }

            // The clip is marked legacy because it is played by an Animation component rather than
            // an Animator.
            clip.legacy = true;

            // リターゲット有効時は、モデルのバインド休止姿勢を基準にした相対クリップへ変換して再生する。
            AnimationClip playbackClip = clip;
            // The converted clip replaces the original only when it is non-null. A failed
            // conversion logs its label, or a generic message when there is none, and falls back
            // to the raw clip.
            if (retargetIdleClipToBindPose && !preserveHumanoidPose && restPose != null && restPose.Count > 0)
            {
                float clipAmplitudeScale = bustMode ? bustIdleMotionScale : 1f;
                AnimationClip bindPoseClip = RM_IdleClipRetargeter.BuildBindPoseRelativeClip(
                    targetRoot, clip, restPose, out string label, clipAmplitudeScale);
                if (bindPoseClip != null)
                {
                    playbackClip = bindPoseClip;
                    converted = bindPoseClip;
                    Debug.Log($"[AITuberStreaming] {label}");
                }
                else if (!string.IsNullOrEmpty(label))
                {
                    Debug.LogWarning($"[AITuberStreaming] {label} 元のクリップをそのまま再生します。");
                }
                else
                {
                    Debug.LogWarning("[AITuberStreaming] idle クリップのリターゲットに失敗したため、元のクリップをそのまま再生します。");
                }
            }

            // An existing Animation on the root is reused, so a reload adds its clip under the
            // same "idle" name.
            Animation idleAnimation = targetRoot.GetComponent<Animation>();
            if (idleAnimation == null)
            {
                idleAnimation = targetRoot.AddComponent<Animation>();
            }

            idleAnimation.AddClip(playbackClip, "idle");
            idleAnimation.clip = playbackClip;
            idleAnimation.wrapMode = WrapMode.Loop;
            idleAnimation.playAutomatically = true;
            idleAnimation.Play("idle");
            // The speed is set on the "idle" state after Play, and ApplyIdleMotionSpeedToCurrent
            // and ResumeIdleAfterCrossfade later overwrite that same state.
            idleAnimation["idle"].speed = idleMotionSpeed;

            // The clip now playing becomes owned and is kept. ClearOwnedIdleClip destroys it, and
            // the finally block destroys the others. For example, if conversion succeeded,
            // clips[0] is destroyed and the converted clip is kept; if it failed, clips[0] is
            // kept.
            _ownedIdleClip = playbackClip;
            _idlePlayAnimation = idleAnimation;
            Debug.Log($"[AITuberStreaming] Idle animation clip playing: clip={playbackClip.name} length={playbackClip.length:F2}s speed={idleMotionSpeed:F2} legacy={playbackClip.legacy} retargeted={playbackClip != clip}");
        }
        catch (OperationCanceledException)
        {
            // キャラ切り替え等による取消。
        }
        catch (Exception exception)
        {
            // The controller fallback runs only if this load is still the current one and its root
            // still exists.
            Debug.LogWarning($"[AITuberStreaming] idle アニメーションの読み込みに失敗しました。Animator Controller へフォールバックします: {exception.Message}");
            if (motionVersion == _motionVersion && targetRoot != null)
            {
                FallbackToAnimatorControllerMotion(targetRoot);
            }
        }
        finally
        {
            // Runs on every exit path, including cancellation, so clips that did not become the
            // owned clip do not outlive this call.
            foreach (AnimationClip c in clips)
            {
                if (c != _ownedIdleClip)
                {
                    RM_IdleBoneBinding.DestroyClip(c);
                }
            }
            if (converted != _ownedIdleClip)
            {
                RM_IdleBoneBinding.DestroyClip(converted);
            }
        }
    }

    /// <summary>
    /// Stops playback and removes the "idle" entry before destroying the clip, then forgets both
    /// references so the next load starts from nothing.
    /// </summary>
    private void ClearOwnedIdleClip()
    {
        if (_idlePlayAnimation != null)
        {
            _idlePlayAnimation.Stop();
            _idlePlayAnimation.RemoveClip("idle");
        }

        RM_IdleBoneBinding.DestroyClip(_ownedIdleClip);
        _ownedIdleClip = null;
        _idlePlayAnimation = null;
    }

    /// <summary>
    /// Re-enables the humanoid Animator that AttachIdleClipMotion disabled before clearing the
    /// reference. AttachAnimatorControllerMotion then finds it again and gives it the default
    /// controller.
    /// </summary>
    private void FallbackToAnimatorControllerMotion(GameObject targetRoot)
    {
        if (_animator != null)
        {
            _animator.enabled = true;
        }

        _animator = null;
        AttachAnimatorControllerMotion(targetRoot);
    }

    [ContextMenu("キャラをMeshy再リギング＋待機モーション更新")]
    private void ContextMenuRerigCurrentCharacter()
    {
        // The defaults give a full "MeshyRerig" job with idleActionId -1, so on success this entry
        // also discards face caches and offers the expression rebuild.
        RerigCurrentCharacterAsync().Forget();
    }

    [ContextMenu("キャラをMeshy再リギング＋待機モーション更新 (Idle_4)")]
    private void ContextMenuRerigCurrentCharacterWithIdle4()
    {
        RerigCurrentCharacterAsync(idleActionId: MeshyIdle4ActionId).Forget();
    }

    [ContextMenu("待機モーションを Idle_4 に変更 (アニメのみ)")]
    private void ContextMenuChangeIdleToIdle4AnimationOnly()
    {
        // Animation-only jobs use kind "MeshyIdleAnimation", which leaves face caches alone and
        // shows no status or overlay.
        RerigCurrentCharacterAsync(
                idleActionId: MeshyIdle4ActionId,
                kind: "MeshyIdleAnimation",
                label: RM_Loc.T("待機モーション追加"),
                retryFailedRig: false,
                showStatus: false)
            .Forget();
    }

    [ContextMenu("待機モーションを Idle_9 に変更 (アニメのみ)")]
    private void ContextMenuChangeIdleToIdle9AnimationOnly()
    {
        RerigCurrentCharacterAsync(
                idleActionId: MeshyIdle9ActionId,
                kind: "MeshyIdleAnimation",
                label: RM_Loc.T("待機モーション追加"),
                retryFailedRig: false,
                showStatus: false)
            .Forget();
    }

    [ContextMenu("待機モーションを Idle_9 (50%速度) に変更 (アニメのみ)")]
    private void ContextMenuChangeIdleToIdle9HalfSpeedAnimationOnly()
    {
        // The half speed is applied to the clip already playing, and is kept in idleMotionSpeed so
        // the new clip also plays at 0.5 when the job finishes.
        idleMotionSpeed = 0.5f;
        ApplyIdleMotionSpeedToCurrent();
        RerigCurrentCharacterAsync(
                idleActionId: MeshyIdle9ActionId,
                kind: "MeshyIdleAnimation",
                label: RM_Loc.T("待機モーション追加"),
                retryFailedRig: false,
                showStatus: false)
            .Forget();
    }

    /// <summary>
    /// Affects only a legacy state named "idle" on the loaded character. Controller-driven motion
    /// is left untouched.
    /// </summary>
    private void ApplyIdleMotionSpeedToCurrent()
    {
        Animation idleAnimation = _loadedCharacter != null ? _loadedCharacter.GetComponent<Animation>() : null;
        if (idleAnimation != null && idleAnimation["idle"] != null)
        {
            idleAnimation["idle"].speed = idleMotionSpeed;
        }
    }

    /// <summary>
    /// 再リギングで顔の表情（口の形）の位置がずれることがあるため、
    /// モデル設定画面で標準表情を作り直すよう非モーダルな案内を出す。
    /// </summary>
    private void OfferOpenModelSetupForExpressionRebuild(RM_MeshySave.CreatedCharacter character)
    {
        if (character == null)
        {
            return;
        }

        // The accept callback stores the character as pending so the model setup scene can open
        // it.
        bool shown = Co_ModularPopupPresenter.ShowChoiceGlobal(
            RM_Loc.T("表情を作り直しますか？"),
            RM_Loc.T("リギングをやり直したため、顔の表情（口の形）の位置がずれることがあります。\nモデル設定画面でこのキャラを開くと、顔を撮り直して標準表情を作り直せます（無料）。"),
            RM_Loc.T("表情の作り直し"),
            RM_Loc.T("モデル設定画面を開く"),
            () =>
            {
                RM_MeshySave.SetPendingCreatedCharacter(character);
                // The scene manager is used only when the scene name parses to its enum and the
                // singleton exists. Otherwise Unity's SceneManager loads the scene by name.
                if (Enum.TryParse(ModelCreateSceneName, out Co_SceneManager.SceneName sceneName) &&
                    OdinSingletonMonoBehaviour<Co_SceneManager>.Instance != null)
                {
                    Co_GenerationOverlay.ShowGlobal(RM_Loc.T("読み込み中"), RM_Loc.T("モデル編集画面を読み込んでいます…"));
                    OdinSingletonMonoBehaviour<Co_SceneManager>.Instance.ChangeScene(sceneName);
                }
                else
                {
                    UnityEngine.SceneManagement.SceneManager.LoadScene(ModelCreateSceneName);
                }
            },
            RM_Loc.T("あとで"),
            null);
        Debug.Log($"[AITuberStreaming] 表情作り直しの案内 shown={shown} aituberId={character.aituberId}");
    }

    /// <summary>
    /// リギングやり直しの案内を出し、承諾されたら再リギングを実行する。
    /// </summary>
    private void OfferRigRetryIfNeeded(RM_MeshySave.CreatedCharacter character)
    {
        // Accepting the prompt runs a full rerig with retryFailedRig set and status shown, keeping
        // the current idle action (-1).
        RM_RigRetryPrompt.Show(character, () =>
        {
            RerigCurrentCharacterAsync(
                    idleActionId: -1,
                    kind: "MeshyRerig",
                    label: RM_Loc.T("リギングやり直し"),
                    retryFailedRig: true,
                    showStatus: true)
                .Forget();
        });
    }

    /// <summary>
    /// Works on a snapshot of _currentCharacter taken at the start, and matches the refreshed entry
    /// by aituberId. A null id is turned into an empty string and then rejected by the whitespace
    /// check together with non-cloud characters.
    /// </summary>
    private async UniTask RerigCurrentCharacterAsync(
        int idleActionId = -1,
        string kind = "MeshyRerig",
        string label = "待機モーション更新",
        bool retryFailedRig = false,
        bool showStatus = false)
    {
        CancellationToken ct = this.GetCancellationTokenOnDestroy();
        bool overlayShown = false;
        try
        {
            RM_MeshySave.CreatedCharacter currentCharacter = _currentCharacter;
            string currentAituberId = currentCharacter != null ? currentCharacter.aituberId : null;
            if (currentAituberId == null)
            {
                currentAituberId = string.Empty;
            }
            string aituberId = currentAituberId;
            if (currentCharacter == null || !currentCharacter.isCloudBacked || string.IsNullOrWhiteSpace(aituberId))
            {
                Debug.LogWarning("[AITuberStreaming] クラウド管理のキャラではないため再リギングできません。");
                return;
            }

            // The auth session is refreshed only when a config exists. CanUseSetupJobApi then
            // decides whether the job can be sent at all.
            RM_CloudStreamingApiConfig apiConfig = BuildSetupJobApiConfig();
            if (apiConfig != null)
            {
                await RM_CognitoAuthSession.EnsureSessionAsync(apiConfig, ct);
            }
            if (!RM_CloudAituberSetupJobService.CanUseSetupJobApi(apiConfig))
            {
                Debug.LogWarning("[AITuberStreaming] Backend セットアップジョブ API が未接続のため再リギングできません。");
                return;
            }

            var jobRequest = new RM_CloudAituberSetupJobRequest
            {
                aituberId = aituberId,
                label = label,
                kind = kind,
                idleActionId = idleActionId,
                retryFailedRig = retryFailedRig
            };

            // overlayShown records whether the overlay was opened, so the finally block hides only
            // an overlay this call showed.
            if (showStatus)
            {
                SetStatus(RM_Loc.T("リギングをやり直しています。数分かかります。"));
                SetSideStatus(RM_Loc.T("リギングやり直し中"));
                Co_GenerationOverlay.ShowGlobal(RM_Loc.T("リギングやり直し"), RM_Loc.T("リギングをやり直しています。数分かかります…"));
                overlayShown = true;
            }

            RM_CloudAituberSetupJob job = await RM_CloudAituberSetupJobService.CreateSetupJobAsync(apiConfig, jobRequest, ct);
            Debug.Log($"[AITuberStreaming] {kind} ジョブを作成しました: jobId={job.jobId} aituberId={aituberId} idleActionId={idleActionId}");

            // Meshy のリグ＋アニメは数分かかることがあるため最大 10 分まで待つ。
            float timeoutAt = Time.realtimeSinceStartup + 600f;
            // The deadline is measured in real time, while each 5-second wait uses scaled time. At
            // normal time scale that is roughly 120 polls before the timeout.
            while (Time.realtimeSinceStartup < timeoutAt)
            {
                await UniTask.Delay(TimeSpan.FromSeconds(5f), ignoreTimeScale: false, PlayerLoopTiming.Update, ct);
                job = await RM_CloudAituberSetupJobService.GetSetupJobAsync(apiConfig, job.jobId, ct);

                // A null poll result skips the status checks for that round.
                if (job != null)
                {
                    Debug.Log($"[AITuberStreaming] {kind} 進捗: {RM_CloudAituberSetupJobService.FormatProgressLabel(job)}");
                    if (overlayShown)
                    {
                        Co_GenerationOverlay.SetProgressGlobal(RM_CloudAituberSetupJobService.FormatProgressLabel(job));
                    }

                    // Status strings are compared case-insensitively, and any status other than
                    // Succeeded or Failed keeps the loop polling.
                    if (string.Equals(job.status, "Succeeded", StringComparison.OrdinalIgnoreCase))
                    {
                        List<RM_MeshySave.CreatedCharacter> characters =
                            await RM_CloudAituberCharacterService.ListCreatedCharactersAsync(apiConfig, ct);
                        RM_MeshySave.CreatedCharacter refreshed = characters?.FirstOrDefault(candidate =>
                            candidate != null && string.Equals(candidate.aituberId, aituberId, StringComparison.OrdinalIgnoreCase));
                        if (refreshed == null)
                        {
                            Debug.LogWarning($"[AITuberStreaming] 再リギング後のクラウド設定からキャラを特定できませんでした: aituberId={aituberId}");
                            return;
                        }

                        // Local files are fetched before the character is saved and reloaded, so
                        // the reload reads the new rig and idle FBX from disk.
                        await RM_CloudAituberCharacterService.EnsureLocalFilesAsync(refreshed, ct);
                        RM_MeshySave.UpsertCreatedCharacter(refreshed);

                        // Only the exact kind "MeshyRerig" counts as a rig change. Idle-animation
                        // jobs keep face caches and skip the expression prompt.
                        bool rigChanged = string.Equals(kind, "MeshyRerig", StringComparison.Ordinal);
                        if (rigChanged)
                        {
                            // Caches are discarded under both the face patch storage key and the
                            // aituberId.
                            RM_FacePatchController.DiscardLocalCachesForStorageKey(refreshed.facePatchStorageKey);
                            RM_FacePatchController.DiscardLocalCachesForStorageKey(aituberId);
                        }

                        Debug.Log($"[AITuberStreaming] 再リギング完了。キャラを再読み込みします: idleFbx={refreshed.idleFbxPath}");
                        if (overlayShown)
                        {
                            Co_GenerationOverlay.SetProgressGlobal(RM_Loc.T("モデルを読み込み直しています…"));
                        }

                        await LoadCreatedCharacterForExternalAsync(refreshed);
                        if (showStatus)
                        {
                            // A refreshed character still flagged with rigValidationFailed gets
                            // the partial-success message instead of the completion message.
                            SetStatus(refreshed.rigValidationFailed
                                ? RM_Loc.T("リギングをやり直しましたが、まだ骨の並びに問題があります。次回開いたときに再度お試しいただけます。")
                                : RM_Loc.T("リギングのやり直しが完了しました。"));
                        }

                        if (rigChanged)
                        {
                            OfferOpenModelSetupForExpressionRebuild(refreshed);
                        }
                        return;
                    }

                    if (string.Equals(job.status, "Failed", StringComparison.OrdinalIgnoreCase))
                    {
                        Debug.LogWarning($"[AITuberStreaming] {kind} ジョブが失敗しました: {job.error ?? job.message}");
                        if (showStatus)
                        {
                            SetStatus(RM_Loc.T("リギングのやり直しに失敗しました。時間をおいて再度お試しください。"));
                        }
                        return;
                    }
                }
            }
            // Reached only when the deadline passes without a terminal status; no status text is
            // set in this case.
            Debug.LogWarning($"[AITuberStreaming] {kind} ジョブがタイムアウトしました（10分）。");
        }
        catch (RM_InsufficientPointsException pointsException)
        {
            Debug.LogWarning($"[AITuberStreaming] ポイント不足のため再リギングできません: {pointsException.Message}");
        }
        catch (OperationCanceledException)
        {
            // シーン切り替えなどによる取消
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"[AITuberStreaming] 再リギングに失敗しました: {exception.Message}");
            if (showStatus)
            {
                SetStatus(RM_Loc.T("リギングのやり直しに失敗しました。時間をおいて再度お試しください。"));
            }
        }
        finally
        {
            // The overlay is hidden on every exit, including early returns and cancellation.
            if (overlayShown)
            {
                Co_GenerationOverlay.HideGlobal();
            }
        }
    }

    /// <summary>
    /// Prefers the config from the first one-click button in the scene and otherwise uses saved
    /// settings. It may return null, and the admin override is applied only to a non-null config.
    /// </summary>
    private static RM_CloudStreamingApiConfig BuildSetupJobApiConfig()
    {
        var button = FindFirstObjectByType<RM_OneClickImageToHumanoidButton>();
        RM_CloudStreamingApiConfig apiConfig = button != null
            ? button.BuildCloudApiConfig()
            : RM_CloudStreamingSettings.Load()?.BuildApiConfig();
        if (apiConfig != null)
        {
            RM_CloudAituberCharacterService.ApplyEditorAdminUserApiIfNeeded(apiConfig);
        }
        return apiConfig;
    }

    /// <summary>
    /// The imported avatar is kept and only the controller is replaced. Root motion is off, so the
    /// character stays where it was placed.
    /// </summary>
    private void AttachUsingExistingHumanoidAnimator(Animator animator)
    {
        if (animator == null)
        {
            return;
        }

        animator.runtimeAnimatorController = defaultAnimatorController;
        animator.applyRootMotion = false;
        _animator = animator;
        Debug.Log($"[AITuberStreaming] Using imported avatar: root={animator.gameObject.name}, human={animator.avatar.isHuman}, valid={animator.avatar.isValid}");
    }

    /// <summary>
    /// Returns null when the feature is off or an argument is missing. An existing corrector is
    /// reconfigured with the current blends and re-captures its rest pose from poseRoot.
    /// </summary>
    private RM_RuntimeArmPoseCorrector PrepareArmPoseCorrector(GameObject owner, Transform poseRoot)
    {
        if (!useRuntimeArmPoseCorrector || owner == null || poseRoot == null)
        {
            return null;
        }

        RM_RuntimeArmPoseCorrector corrector = owner.GetComponent<RM_RuntimeArmPoseCorrector>();
        if (corrector == null)
        {
            corrector = owner.AddComponent<RM_RuntimeArmPoseCorrector>();
        }

        corrector.Configure(shoulderCorrectionBlend, upperArmCorrectionBlend, lowerArmCorrectionBlend);
        corrector.CaptureRestPose(poseRoot);
        return corrector;
    }

    /// <summary>
    /// The adjuster is also kept in _armPoseAdjuster, which ApplyIdlePoseAdjustersNow prefers over
    /// searching the children.
    /// </summary>
    private RM_RuntimeArmPoseAdjuster PrepareArmPoseAdjuster(GameObject owner)
    {
        if (owner == null)
        {
            return null;
        }

        _armPoseAdjuster = owner.GetComponent<RM_RuntimeArmPoseAdjuster>();
        if (_armPoseAdjuster == null)
        {
            _armPoseAdjuster = owner.AddComponent<RM_RuntimeArmPoseAdjuster>();
        }

        _armPoseAdjuster.CaptureBones(owner.transform);
        ApplyArmPoseOffsets();
        return _armPoseAdjuster;
    }

    /// <summary>
    /// Returns the Animation only when it actually holds an "idle" clip, so callers can tell legacy
    /// idle from Animator idle.
    /// </summary>
    private Animation ResolveIdleLegacyAnimation()
    {
        if (_loadedCharacter == null)
        {
            return null;
        }

        Animation anim = _loadedCharacter.GetComponent<Animation>();
        return anim != null && anim.GetClip("idle") != null ? anim : null;
    }

    /// <summary>
    /// The corrector runs first and the adjuster second, so the adjuster's offsets are applied on
    /// top of the corrected pose.
    /// </summary>
    private void ApplyIdlePoseAdjustersNow()
    {
        if (_loadedCharacter == null)
        {
            return;
        }

        RM_RuntimeArmPoseCorrector corrector = _loadedCharacter.GetComponentInChildren<RM_RuntimeArmPoseCorrector>(true);
        if (corrector != null)
        {
            corrector.ApplyNow();
        }

        RM_RuntimeArmPoseAdjuster adjuster = _armPoseAdjuster != null
            ? _armPoseAdjuster
            : _loadedCharacter.GetComponentInChildren<RM_RuntimeArmPoseAdjuster>(true);
        if (adjuster != null)
        {
            adjuster.ApplyNow();
        }
    }

    /// <summary>
    /// Suspends body motion and then poses the character at time 0, through the legacy "idle" state
    /// or by replaying the Animator's current layer-0 state. Returns false when neither exists, and
    /// body motion remains suspended in that case as well.
    /// </summary>
    private bool SampleIdleAtCrossfadePose()
    {
        bodyMotionController?.SuspendForCrossfade();
        Animation idleAnim = ResolveIdleLegacyAnimation();
        AnimationState idleState = idleAnim != null ? idleAnim["idle"] : null;
        if (idleState != null)
        {
            idleState.enabled = true;
            idleState.normalizedTime = 0f;
            idleAnim.Sample();
            ApplyIdlePoseAdjustersNow();
            return true;
        }

        if (_animator != null && _animator.enabled && _animator.runtimeAnimatorController != null)
        {
            AnimatorStateInfo state = _animator.GetCurrentAnimatorStateInfo(0);
            _animator.Play(state.fullPathHash, 0, 0f);
            _animator.Update(0f);
            ApplyIdlePoseAdjustersNow();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs the action while the character holds the first-frame idle pose. With a legacy idle, the
    /// previous time and enabled flag are restored in finally and resampled, so playback continues
    /// from where it was.
    /// </summary>
    private void WithIdleAtCrossfadePose(Action action)
    {
        if (action == null)
        {
            return;
        }

        Animation idleAnim = ResolveIdleLegacyAnimation();
        AnimationState idleState = idleAnim != null ? idleAnim["idle"] : null;
        if (idleState == null)
        {
            SampleIdleAtCrossfadePose();
            action();
            bodyMotionController?.ResumeAfterCrossfade();
            return;
        }

        float previousTime = idleState.time;
        bool previousEnabled = idleState.enabled;

        try
        {
            SampleIdleAtCrossfadePose();
            action();
        }
        finally
        {
            idleState.enabled = previousEnabled;
            idleState.time = previousTime;
            idleAnim.Sample();
            bodyMotionController?.ResumeAfterCrossfade();
            ApplyIdlePoseAdjustersNow();
        }
    }

    /// <summary>
    /// Freezes by setting the legacy state speed to 0, or the Animator speed when there is no
    /// legacy idle. The flag tells ResumeIdleAfterCrossfade that there is something to undo.
    /// </summary>
    private void FreezeIdleAtCrossfadePose()
    {
        if (!SampleIdleAtCrossfadePose())
        {
            return;
        }

        Animation idleAnim = ResolveIdleLegacyAnimation();
        AnimationState idleState = idleAnim != null ? idleAnim["idle"] : null;
        if (idleState != null)
        {
            idleState.speed = 0f;
        }
        else if (_animator != null && _animator.enabled)
        {
            _animator.speed = 0f;
        }

        _idleFrozenForCrossfade = true;
    }

    private void ResumeIdleAfterCrossfade()
    {
        // Body motion resumes even when nothing was frozen, matching the suspend done by
        // SampleIdleAtCrossfadePose.
        bodyMotionController?.ResumeAfterCrossfade();

        if (!_idleFrozenForCrossfade)
        {
            return;
        }

        _idleFrozenForCrossfade = false;

        Animation idleAnim = ResolveIdleLegacyAnimation();
        AnimationState idleState = idleAnim != null ? idleAnim["idle"] : null;
        if (idleState != null)
        {
            // Resuming restores idleMotionSpeed for a legacy idle and 1 for the Animator, not any
            // speed that was set before freezing.
            idleState.speed = idleMotionSpeed;
        }
        else if (_animator != null && _animator.enabled)
        {
            _animator.speed = 1f;
        }
    }

    /// <summary>
    /// Alternates the speed parameter between 0 for idleSeconds and 1 for motionSeconds. It stops
    /// on destroy, when _animator is cleared, or when _motionVersion moves past the version it was
    /// started with.
    /// </summary>
    private async UniTaskVoid StartPreviewLoopAsync(int version)
    {
        CancellationToken ct = this.GetCancellationTokenOnDestroy();
        while (!ct.IsCancellationRequested && _animator != null && version == _motionVersion)
        {
            SetAnimatorSpeed(0f);
            await UniTask.Delay(TimeSpan.FromSeconds(idleSeconds), ignoreTimeScale: false, PlayerLoopTiming.Update, ct);
            if (ct.IsCancellationRequested || _animator == null || version != _motionVersion)
            {
                break;
            }

            SetAnimatorSpeed(1f);
            await UniTask.Delay(TimeSpan.FromSeconds(motionSeconds), ignoreTimeScale: false, PlayerLoopTiming.Update, ct);
        }
    }

    /// <summary>
    /// Writes the controller parameter, not Animator.speed, and does nothing when the parameter
    /// name is blank or missing on the Animator.
    /// </summary>
    private void SetAnimatorSpeed(float value)
    {
        if (_animator == null || string.IsNullOrWhiteSpace(animatorSpeedParameter))
        {
            return;
        }

        if (AnimatorHasParameter(_animator, animatorSpeedParameter))
        {
            _animator.SetFloat(animatorSpeedParameter, value);
        }
    }

    /// <summary>
    /// True only for a controller with more than one clip whose Animator has the configured speed
    /// parameter.
    /// </summary>
    private static bool ShouldUseContinuousArmPoseCorrection(
        RuntimeAnimatorController controller,
        Animator animator,
        string speedParameterName)
    {
        AnimationClip[] clips = controller != null ? controller.animationClips : null;
        return clips != null && clips.Length > 1 && AnimatorHasParameter(animator, speedParameterName);
    }

    /// <summary>
    /// Like the check above, but it tests the fixed parameter name "SpeedMultiplyer" instead of
    /// animatorSpeedParameter.
    /// </summary>
    private static bool ShouldUsePreviewLoop(
        RuntimeAnimatorController controller,
        Animator animator)
    {
        AnimationClip[] clips = controller != null ? controller.animationClips : null;
        return clips != null && clips.Length > 1 && AnimatorHasParameter(animator, "SpeedMultiplyer");
    }
}
