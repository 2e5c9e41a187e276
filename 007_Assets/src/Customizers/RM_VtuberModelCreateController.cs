/*
 * Supports a Unity character-creation screen in three ways. It measures a loaded model to place a
 * face preview, switches generation buttons on or off from the generation controller's state and
 * the point balance, and rebuilds the runtime list of generated expressions with their lip-sync
 * mouth-shape status. Each row's regenerate callback opens ShowRegenerateExpressionConfirm; its
 * confirm choice starts StartConfirmedExpressionRegenerationAsync, which awaits
 * TryRegenerateExpressionFamilyAsync. That method holds a busy flag and a per-family lock key,
 * refreshes backend setup jobs, then either queues only the missing mouth-shape variants or
 * ignores the family's completed jobs and queues a full rebuild. Status writes go through the
 * shared _active* text targets, which SetExpressionDefaults swaps for a moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Newtonsoft.Json;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// <summary>
    /// Combines the world bounds of every renderer under root, inactive ones included, into one
    /// box. With no renderers it returns a 1×1×1 box centred one unit above the root's position.
    /// </summary>
    private static Bounds CalculateRendererBounds(GameObject root)
    {
        var renderers = root.GetComponentsInChildren<Renderer>(true);
        var found = false;
        var bounds = new Bounds(root.transform.position + Vector3.up, Vector3.one);
        foreach (var renderer in renderers)
        {
            // The first renderer replaces the fallback box instead of being encapsulated into it.
            // Otherwise the unit box above the root would always stretch the result, even when the
            // mesh lies far from that spot.
            if (!found)
            {
                bounds = renderer.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        return bounds;
    }

    /// <summary>
    /// Picks the point a face preview should aim at. It tries the humanoid head bone first, then
    /// the first transform (root included, inactive ones too) whose name contains "head" in any
    /// case. Last of all it uses the height of the combined bounds.
    /// </summary>
    private static Vector3 ResolveFacePreviewCenter(GameObject characterRoot, Bounds bounds)
    {
        var animator = characterRoot.GetComponentInChildren<Animator>();
        // GetBoneTransform is only asked for when the animator is humanoid, because generic rigs
        // have no mapped head bone.
        var head = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
        if (head == null)
        {
            head = characterRoot.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(x => x.name.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        if (head != null)
        {
            // Lifts the point above the head by 3.5% of the model height, with a floor of 0.04.
            // For a height of 1.6 that is 0.056; for a height of 1.0 it is 0.035, which is raised
            // to 0.04.
            return head.position + Vector3.up * Mathf.Max(bounds.size.y * 0.035f, 0.04f);
        }

        // With no head found, aims 28% of the height above the bounds centre. For a model 1.6 tall
        // that is 0.448 above its middle, roughly the upper chest or face.
        return bounds.center + Vector3.up * (bounds.size.y * 0.28f);
    }

    /// <summary>
    /// Recomputes every generation button for the idle state. While the input view is being picked
    /// or the controller is running, it hands off to SetGenerationButtonsRunning(true) instead, so
    /// every button is disabled.
    /// </summary>
    private void RefreshGenerationButtons()
    {
        RefreshGenerationStartLabel();
        if (_selectingInputView || generationController != null && generationController.IsRunning)
        {
            SetGenerationButtonsRunning(true);
            return;
        }

        // Reads the controller's selected-image state and caches it in _hasSelectedInputImage
        // before the grid refresh runs. The start, resume and paint rules below all use this same
        // snapshot.
        var hasSelectedImage = generationController != null && generationController.HasSelectedInputCheckpoint();
        _hasSelectedInputImage = hasSelectedImage;
        RefreshInputViewGrid(false);

        if (generateImageButton != null)
        {
            generateImageButton.interactable = HasEnoughPoints(25);
        }

        if (selectImageButton != null)
        {
            selectImageButton.interactable = true;
        }

        if (startGenerationButton != null)
        {
            // Start and resume share one rule: an input image must be selected, and then either a
            // cloud checkpoint exists or the user has at least 800 points. With a checkpoint the
            // point check is skipped entirely.
            startGenerationButton.interactable = hasSelectedImage &&
                                                 ((generationController != null && generationController.HasCloudGenerationCheckpoint()) || HasEnoughPoints(800));
        }

        if (retextureModelButton != null)
        {
            // Retexturing needs a ready and generated character. Points are checked only when
            // there is no retexture to revert, so reverting stays possible with a balance under
            // 200.
            retextureModelButton.interactable = HasCharacterReady && _hasGeneratedCharacter &&
                                                (_canRevertRetexture || HasEnoughPoints(200));
        }

        if (resumeButton != null)
        {
            resumeButton.interactable = hasSelectedImage &&
                                        ((generationController != null && generationController.HasCloudGenerationCheckpoint()) || HasEnoughPoints(800));
        }

        if (generationNextExpressionButton != null)
        {
            generationNextExpressionButton.interactable = HasCharacterReady;
        }

        RefreshModelTexturePaintOverlayButtons(false);
    }

    /// <summary>
    /// Applies the button states used while work is in progress. With isRunning true every button,
    /// the input grid and the paint overlay buttons become non-interactive. With false, each button
    /// falls back to its point or readiness condition.
    /// </summary>
    private void SetGenerationButtonsRunning(bool isRunning)
    {
        RefreshInputViewGrid(isRunning);
        RefreshGenerationStartLabel();
        if (generateImageButton != null)
        {
            generateImageButton.interactable = !isRunning;
        }

        if (selectImageButton != null)
        {
            selectImageButton.interactable = !isRunning;
        }

        if (startGenerationButton != null)
        {
            startGenerationButton.interactable = !isRunning && ((generationController != null && generationController.HasCloudGenerationCheckpoint()) ||
                                                                HasEnoughPoints(800));
        }

        if (retextureModelButton != null)
        {
            retextureModelButton.interactable = !isRunning && HasCharacterReady &&
                                                (_canRevertRetexture || HasEnoughPoints(200));
        }

        if (resumeButton != null)
        {
            resumeButton.interactable = !isRunning && ((generationController != null && generationController.HasCloudGenerationCheckpoint()) ||
                                                       HasEnoughPoints(800));
        }

        if (generationNextExpressionButton != null)
        {
            generationNextExpressionButton.interactable = !isRunning && HasCharacterReady;
        }

        RefreshModelTexturePaintOverlayButtons(isRunning);
    }

    /// <summary>
    /// Chooses the resume label when the controller holds a cloud checkpoint and the start label
    /// otherwise. Passing cost 0 with false keeps the button from showing a point cost.
    /// </summary>
    private void RefreshGenerationStartLabel()
    {
        var hasCloudCheckpoint = generationController != null && generationController.HasCloudGenerationCheckpoint();
        ApplyCostLabel(startGenerationButton,
                       hasCloudCheckpoint
                           ? RM_Loc.T("3D生成を再開")
                           : RM_Loc.T("3D生成を開始"),
                       0,
                       false);
    }

    /// <summary>
    /// Brings the generated-expression card in line with the current face patch. With no patch
    /// loaded, it shows the not-loaded text, sets the count to zero and removes every row.
    /// </summary>
    private void RefreshExpressionListState()
    {
        EnsureRuntimeGeneratedExpressionListContainer();
        var facePatch = generationController != null ? generationController.CurrentFacePatch : null;
        if (facePatch == null)
        {
            if (expressionListStateText != null)
            {
                expressionListStateText.text = RM_Loc.T("生成済み: モデル未読込");
            }

            SetExpressionListCount(0);
            ClearGeneratedExpressionRows();
            return;
        }

        var customExpressions = facePatch.GetCustomExpressions();
        var expressions = BuildGeneratedExpressionEntries(facePatch, customExpressions);
        // A null entry list counts as zero rows, so the count and the empty-state text still make
        // sense.
        var totalCount = expressions != null ? expressions.Count : 0;
        if (expressionListStateText != null)
        {
            var currentKey = string.IsNullOrWhiteSpace(facePatch.CurrentExpressionKey)
                ? RM_Loc.T("未適用")
                : facePatch.CurrentExpressionKey;
            // The recapture warning takes priority over the count text. If
            // NeedsExpressionRecapture is set, the user sees it even when expressions exist.
            expressionListStateText.text = facePatch.NeedsExpressionRecapture
                ? RM_Loc.T("顔の撮影先を修正しました。Naturalを選んで表情を生成し直してください。")
                : totalCount > 0
                    ? RM_Loc.T("生成済み: {0}件 / 現在: {1}", totalCount, currentKey)
                    : RM_Loc.T("生成済み: 0件");
        }

        SetExpressionListCount(totalCount);
        RebuildGeneratedExpressionRows(facePatch, expressions);
    }

    /// <summary>
    /// Points the shared _active* text targets at the expression-phase widgets, so SetStatus,
    /// SetProgressPercent, SetInputState and SetPreviewState write into that panel. The previous
    /// targets are restored afterwards. The save, swap, write and restore order matters: restoring
    /// early would send the defaults to whichever panel was active before.
    /// </summary>
    private void SetExpressionDefaults()
    {
        var previousStatusText = _activeStatusText;
        var previousStatusPillText = _activeStatusPillText;
        var previousProgressPercentText = _activeProgressPercentText;
        var previousInputStateText = _activeInputStateText;
        var previousPreviewStateText = _activePreviewStateText;

        _activeStatusText = expressionStatusText;
        _activeStatusPillText = expressionStatusPillText;
        _activeProgressPercentText = expressionProgressPercentText;
        _activeInputStateText = expressionInputStateText;
        _activePreviewStateText = expressionPreviewStateText;
        SetStatus(RM_Loc.T("テンプレートまたは自由記述から表情差分を作成します。"), RM_Loc.T("表情待ち"));
        SetProgressPercent(25);
        SetInputState(RM_Loc.T("テンプレート未選択"));
        SetPreviewState(RM_Loc.T("Neutral 表情をプレビュー中。生成後はここで切り替えて確認します。"));
        ResetExpressionTemplateSelection();
        RefreshExpressionListState();

        _activeStatusText = previousStatusText;
        _activeStatusPillText = previousStatusPillText;
        _activeProgressPercentText = previousProgressPercentText;
        _activeInputStateText = previousInputStateText;
        _activePreviewStateText = previousPreviewStateText;
    }

    /// <summary>
    /// Creates the runtime scroll list for generated expressions the first time it is needed. It
    /// finds the card by its exact name, including inactive objects. If the phase root or the card
    /// is missing, the container stays null and later row rebuilds only clear the list.
    /// </summary>
    private void EnsureRuntimeGeneratedExpressionListContainer()
    {
        if (_generatedExpressionListContainer != null)
        {
            return;
        }

        var card = expressionPhaseRoot != null
            ? expressionPhaseRoot.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == "GeneratedExpressionListCard")
            : null;
        if (card == null)
        {
            return;
        }

        // Hides the static placeholder rows named with the ExpressionRow_ prefix, so they don't
        // show beside the runtime rows.
        foreach (Transform child in card)
        {
            if (child.name.StartsWith("ExpressionRow_", StringComparison.Ordinal))
            {
                child.gameObject.SetActive(false);
            }
        }

        _generatedExpressionListContainer = CreateRuntimeScrollListContent("GeneratedExpressionScroll", "GeneratedExpressionRows", card, 172f);
    }

    /// <summary>
    /// Destroys every row object and empties the list. The null check skips rows Unity has already
    /// destroyed. Destroy takes effect at the end of the frame, but the list is cleared at once.
    /// </summary>
    private void ClearGeneratedExpressionRows()
    {
        foreach (var row in _generatedExpressionRows)
        {
            if (row != null)
            {
                Destroy(row);
            }
        }

        _generatedExpressionRows.Clear();
    }

    /// <summary>
    /// Rebuilds the rows from scratch on every call. An empty list shows a single placeholder row
    /// with no callbacks and no mouth-shape buttons. Entries with a null entry or a blank key are
    /// skipped.
    /// </summary>
    private void RebuildGeneratedExpressionRows(RM_FacePatchController facePatch, IReadOnlyList<RM_FaceExpressionEntry> expressions)
    {
        ClearGeneratedExpressionRows();
        if (_generatedExpressionListContainer == null || facePatch == null)
        {
            return;
        }

        if (expressions == null || expressions.Count == 0)
        {
            _generatedExpressionRows.Add(CreateGeneratedExpressionRow(
                RM_Loc.T("まだ生成済み表情はありません"),
                RM_Loc.T("テンプレートまたは自由記述から生成してください"),
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                false,
                null,
                null));
            return;
        }

        foreach (var expression in expressions)
        {
            if (expression == null || string.IsNullOrWhiteSpace(expression.key))
            {
                continue;
            }

            // These per-entry values are copied into locals, which the row callbacks below close
            // over, so each row acts on its own expression.
            var key = expression.key;
            var title = string.IsNullOrWhiteSpace(expression.label) ? key : expression.label;
            // A row counts as active when its expression is the previewed base or the one selected
            // for generation, compared without regard to case.
            var isPreview = facePatch.IsCurrentExpressionInBase(key);
            var isSelected = string.Equals(_selectedGeneratedExpressionKey, key, StringComparison.OrdinalIgnoreCase);
            var hasMissingLipSync = facePatch.HasMissingLipSyncVariants(key);
            var isActive = isPreview || isSelected;
            // Built-in expressions are never treated as streaming-disabled. Further down they also
            // get no delete callback, a null streaming state and no toggle, so their rows show no
            // such controls.
            var isStreamingDisabled = !expression.isBuiltIn && facePatch.IsExpressionDisabledInStreaming(key);
            var lipSyncSummary = BuildLipSyncStateSummary(facePatch, key);
            // The prompt text shown is the built-in label, the generic generated label when the
            // prompt is blank, or the prompt cut to 48 characters.
            var promptSummary = expression.isBuiltIn
                ? RM_Loc.T("標準表情")
                : string.IsNullOrWhiteSpace(expression.prompt)
                    ? RM_Loc.T("生成済み表情")
                    : TruncateRuntimeText(expression.prompt, 48);
            // Preview takes priority over selection. A previewed expression with missing lip-sync
            // variants gets the combined preview-and-target label. A selected but not previewed
            // one gets the target label, and any other gets none.
            var stateLabel = isPreview
                ? hasMissingLipSync
                    ? RM_Loc.T("表示中・生成対象")
                    : RM_Loc.T("プレビュー中")
                : isSelected
                    ? RM_Loc.T("生成対象")
                    : string.Empty;
            if (isStreamingDisabled)
            {
                // The streaming-off label is added after any state label with the '・' separator,
                // or stands alone when there is no state label.
                stateLabel = string.IsNullOrWhiteSpace(stateLabel)
                    ? RM_Loc.T("配信OFF")
                    : stateLabel + "・" + RM_Loc.T("配信OFF");
            }
            // The detail line is the state label, the lip-sync summary and the prompt text joined
            // by " / ". The state part is dropped when it is empty, so the line never starts with
            // a separator.
            var lipSyncDetail = string.IsNullOrWhiteSpace(stateLabel)
                ? lipSyncSummary + " / " + promptSummary
                : stateLabel + " / " + lipSyncSummary + " / " + promptSummary;
            _generatedExpressionRows.Add(CreateGeneratedExpressionRow(
                title,
                lipSyncDetail,
                () => SelectGeneratedExpression(key).Forget(),
                () => ShowRegenerateExpressionConfirm(key, title),
                expression.isBuiltIn ? null : () => DeleteGeneratedExpression(key, title),
                facePatch.LipSyncMouthShapes,
                (shapeKey) => SelectLipSyncMouthShape(key, shapeKey).Forget(),
                (shapeKey) => facePatch.IsCurrentLipSyncVariant(key, shapeKey),
                (shapeKey) => facePatch.HasLipSyncVariant(key, shapeKey) || IsLipSyncVariantSucceeded(facePatch, key, shapeKey),
                (shapeKey) => IsLipSyncVariantQueued(facePatch, key, shapeKey),
                isActive,
                expression.isBuiltIn ? (bool?)null : !isStreamingDisabled,
                expression.isBuiltIn ? null : () => ToggleExpressionStreamingEnabledAsync(key, title).Forget()));
        }
    }

    /// <summary>
    /// Summarises how many mouth-shape variants of an expression are usable. A shape counts as
    /// ready if the variant is loaded or its job succeeded, and as queued only if neither holds.
    /// For 7 shapes with 5 ready and 1 queued, it returns the "5/7 generated, 1 in progress" text.
    /// </summary>
    private string BuildLipSyncStateSummary(RM_FacePatchController facePatch, string expressionKey)
    {
        if (facePatch == null || string.IsNullOrWhiteSpace(expressionKey))
        {
            return RM_Loc.T("口形 未確認");
        }

        var total = 0;
        var readyCount = 0;
        var queuedCount = 0;
        foreach (var shape in facePatch.LipSyncMouthShapes)
        {
            if (shape == null || string.IsNullOrWhiteSpace(shape.key))
            {
                continue;
            }

            total++;
            if (facePatch.HasLipSyncVariant(expressionKey, shape.key))
            {
                readyCount++;
            }
            else if (IsLipSyncVariantSucceeded(facePatch, expressionKey, shape.key))
            {
                readyCount++;
            }
            else if (IsLipSyncVariantQueued(facePatch, expressionKey, shape.key))
            {
                queuedCount++;
            }
        }

        // Returns the unchecked text when there is no patch, a blank key, or no mouth shape with a
        // usable key.
        if (total <= 0)
        {
            return RM_Loc.T("口形 未確認");
        }

        if (readyCount >= total)
        {
            return RM_Loc.T("口形差分あり");
        }

        return queuedCount > 0
            ? RM_Loc.T("口形 {0}/{1} 生成済み / {2}件生成中", readyCount, total, queuedCount)
            : RM_Loc.T("口形 {0}/{1} 生成済み", readyCount, total);
    }

    /// <summary>
    /// Lists the trimmed mouth-shape keys to send in a backend lip-sync chain. It skips null shapes
    /// and blank keys, and drops "close" in any case unless includeClose is set. For example "
    /// close" and "A" give ["A"] when includeClose is false. A null patch gives an empty array.
    /// </summary>
    private static string[] BuildBackendLipSyncChainMouthShapes(RM_FacePatchController facePatch, bool includeClose)
    {
        return facePatch == null
            ? Array.Empty<string>()
            : facePatch.LipSyncMouthShapes
                .Where(shape => shape != null && !string.IsNullOrWhiteSpace(shape.key))
                .Select(shape => shape.key.Trim())
                .Where(key => includeClose || !string.Equals(key, "close", StringComparison.OrdinalIgnoreCase))
                .ToArray();
    }

    /// <summary>
    /// Asks for confirmation before regenerating an expression family. The key is first reduced to
    /// its lip-sync base, so picking a mouth-shape variant targets the whole family. It returns
    /// whether the popup could be shown, and the status line reports either outcome.
    /// </summary>
    private bool ShowRegenerateExpressionConfirm(string expressionKey, string title)
    {
        var facePatch = generationController != null ? generationController.CurrentFacePatch : null;
        if (facePatch == null || string.IsNullOrWhiteSpace(expressionKey))
        {
            SetStatus(RM_Loc.T("再生成する表情がありません。"), RM_Loc.T("再生成不可"));
            return false;
        }

        var baseExpressionKey = facePatch.ResolveLipSyncBaseExpressionKey(expressionKey);
        var label = string.IsNullOrWhiteSpace(title) ? baseExpressionKey : title.Trim();
        var shown = Co_ModularPopupPresenter.ShowChoiceGlobal(
            RM_Loc.T("表情を再生成しますか？"),
            RM_Loc.T("「{0}」に不足している口形差分があれば、不足分だけ生成します。\n不足がない場合は表情と閉じ/A/I/U/E/Oの口形差分を作り直します。", label),
            RM_Loc.T("再生成確認"),
            RM_Loc.T("再生成する"),
            () =>
            {
                // The confirm choice starts the regeneration without awaiting it. Errors are
                // handled inside the async method.
                StartConfirmedExpressionRegenerationAsync(baseExpressionKey, label).Forget();
            },
            RM_Loc.T("キャンセル"),
            () =>
            {
                SetStatus(RM_Loc.T("表情の再生成をキャンセルしました。"), RM_Loc.T("キャンセル"));
            });
        SetStatus(shown
                ? RM_Loc.T("表情再生成の確認を表示しました。")
                : RM_Loc.T("再生成確認ポップアップを表示できませんでした。"),
                shown
                    ? RM_Loc.T("確認待ち")
                    : RM_Loc.T("確認不可"));
        if (!shown)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Refreshes the list only when regeneration actually started. On failure,
    /// TryRegenerateExpressionFamilyAsync has already set the status and any popup.
    /// </summary>
    private async UniTask StartConfirmedExpressionRegenerationAsync(string baseExpressionKey, string label)
    {
        SetStatus(RM_Loc.T("表情の再生成を開始します。"), RM_Loc.T("再生成開始"));
        Debug.Log("[VTuberModelCreate] Expression regeneration confirmed. base=" + baseExpressionKey);
        var started = await TryRegenerateExpressionFamilyAsync(baseExpressionKey, label);
        if (started)
        {
            RefreshExpressionListState();
        }
    }

    /// <summary>
    /// Queues backend jobs to regenerate one expression and its mouth-shape variants. It returns
    /// true only if something was queued. A global busy flag and a per-family lock key stop a
    /// second request from racing the first. Both are released in the finally block on every path,
    /// including cancellation and exceptions.
    /// </summary>
    private async UniTask<bool> TryRegenerateExpressionFamilyAsync(string baseExpressionKey, string label, bool forceFullRebuild = false)
    {
        var facePatch = generationController != null ? generationController.CurrentFacePatch : null;
        if (facePatch == null || string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            SetStatus(RM_Loc.T("再生成する表情がありません。"), RM_Loc.T("再生成不可"));
            return false;
        }

        if (_expressionGenerationButtonBusy)
        {
            ShowGenerationBusyPopup(RM_Loc.T("現在、表情生成または口形差分生成の準備中です。完了を待ってからもう一度押してください。"));
            return false;
        }

        var normalizedBaseKey = facePatch.ResolveLipSyncBaseExpressionKey(baseExpressionKey);
        var lockKey = BuildExpressionGenerationLockKey("regenerate-family", normalizedBaseKey);
        // HashSet.Add returns false when the key is already there, which catches a repeat request
        // for the same family while the first is still being prepared.
        if (!_activeExpressionGenerationKeys.Add(lockKey))
        {
            ShowGenerationBusyPopup(RM_Loc.T("同じ表情の再生成準備中です。完了を待ってください。"));
            return false;
        }

        _expressionGenerationButtonBusy = true;
        SetStatus(RM_Loc.T("表情と口形差分の再生成を準備しています。"), RM_Loc.T("再生成準備"));
        Debug.Log("[VTuberModelCreate] Expression regeneration preparing. base=" + normalizedBaseKey + " forceFullRebuild=" + forceFullRebuild);
        ShowGenerationOverlay(RM_Loc.T("表情と口形差分の再生成を準備しています。"));
        try
        {
            // Setup jobs are fetched from the backend first, so the active-job check below sees
            // current backend state and not an older local copy.
            await RefreshSetupJobsFromBackendAsync();
            if (HasActiveSetupExpressionJobForBase(facePatch, normalizedBaseKey))
            {
                ShowGenerationBusyPopup(RM_Loc.T("選択中の表情は現在生成中です。完了後に再生成してください。"));
                RefreshExpressionListState();
                return false;
            }

            _selectedGeneratedExpressionKey = normalizedBaseKey;
            ClearExpressionPromptForGeneratedSelection();
            var isDefaultLipSyncBase = string.Equals(normalizedBaseKey, facePatch.DefaultLipSyncExpressionKey, StringComparison.OrdinalIgnoreCase);
            var enqueued = false;
            // Unless a full rebuild is forced, this tries a repair first. It imports succeeded
            // jobs, so finished variants are no longer counted as missing. Then, if variants are
            // still missing and the base is the default or already cached, it queues only those
            // and returns. When nothing is missing, or there is no cache, it falls through to the
            // full rebuild.
            if (!forceFullRebuild)
            {
                await TryImportSucceededExpressionJobsForBaseAsync(facePatch, normalizedBaseKey);
                if (facePatch.HasMissingLipSyncVariants(normalizedBaseKey))
                {
                    if (isDefaultLipSyncBase || facePatch.HasExpressionCache(normalizedBaseKey))
                    {
                        TrackExpressionVariantChain(facePatch, normalizedBaseKey, string.Empty);
                        var missingEnqueued = await TryEnqueueMissingCloudLipSyncVariantJobsAsync(
                            facePatch,
                            normalizedBaseKey,
                            RM_Loc.T("不足している口形差分だけをBackendキューへ追加しました。"));
                        RefreshExpressionListState();
                        SetPreviewState(missingEnqueued
                            ? RM_Loc.T("不足分の生成が完了したら、生成済み表情一覧の口形ボタンから取り込んで確認できます。")
                            : RM_Loc.T("不足口形の修復キューを追加できませんでした。"));
                        if (missingEnqueued)
                        {
                            BeginSetupJobExpressionOverlay(normalizedBaseKey, label);
                        }
                        else
                        {
                            ShowExpressionRegenerationFailedPopup();
                        }

                        return missingEnqueued;
                    }
                }
            }

            // Before a full rebuild, the family's completed jobs are marked ignored, so their
            // older results are not imported over the new ones.
            IgnoreCompletedSetupExpressionJobsForFamily(facePatch, normalizedBaseKey, "manual regenerate requested");

            if (isDefaultLipSyncBase)
            {
                TrackExpressionVariantChain(facePatch, normalizedBaseKey, string.Empty);
                // For the default base the whole mouth-shape chain is queued again, with
                // regenerateCached set so that variants already cached are included.
                enqueued = await TryEnqueueMissingCloudLipSyncVariantJobsAsync(
                    facePatch,
                    normalizedBaseKey,
                    RM_Loc.T("Natural の閉じ/A/I/U/E/OをBackendキューへ再生成として追加しました。"),
                    regenerateCached: true);
                if (enqueued)
                {
                    // The family cache is cleared only after queueing succeeds. If queueing fails,
                    // the existing images stay usable.
                    facePatch.ClearExpressionFamilyCache(normalizedBaseKey);
                    RefreshExpressionListState();
                }
            }
            else
            {
                var entry = ResolveGeneratedExpressionEntry(facePatch, normalizedBaseKey);
                if (entry == null || string.IsNullOrWhiteSpace(entry.prompt))
                {
                    SetStatus(RM_Loc.T("再生成に必要な表情プロンプトが見つかりません。"), RM_Loc.T("再生成不可"));
                    ShowExpressionRegenerationFailedPopup();
                    return false;
                }

                // A prompt that is already an edit prompt gets the preservation and quality guards
                // added locally. Any other prompt is refined asynchronously with a token tied to
                // this object's destruction; cancelling it raises OperationCanceledException,
                // which is caught below.
                var regenerationPrompt = RM_FacePatchController.IsFaceExpressionEditPrompt(entry.prompt)
                    ? AppendFaceExpressionQualityGuards(RM_FacePatchController.EnsureFacePaintPreservationPrompt(entry.prompt), entry.label)
                    : await BuildRefinedFaceExpressionEditPromptAsync(entry.prompt, this.GetCancellationTokenOnDestroy());
                if (string.IsNullOrWhiteSpace(regenerationPrompt))
                {
                    SetStatus(RM_Loc.T("再生成用プロンプトを作成できませんでした。"), RM_Loc.T("再生成不可"));
                    ShowExpressionRegenerationFailedPopup();
                    return false;
                }

                enqueued = await TryEnqueueCloudExpressionRegenerationJobAsync(
                    facePatch,
                    entry,
                    string.IsNullOrWhiteSpace(label) ? entry.label : label,
                    regenerationPrompt);
                if (enqueued)
                {
                    facePatch.ClearExpressionFamilyCache(normalizedBaseKey);
                    RefreshExpressionListState();
                }
            }

            if (!enqueued)
            {
                ShowExpressionRegenerationFailedPopup();
                SetStatus(RM_Loc.T("表情の再生成キューを追加できませんでした。Backend状態を確認してください。"), RM_Loc.T("再生成失敗"));
                return false;
            }

            SetPreviewState(RM_Loc.T("再生成が完了したら、生成済み表情一覧のプレビューまたは口形ボタンから取り込んで確認できます。"));
            BeginSetupJobExpressionOverlay(normalizedBaseKey, label);
            return true;
        }
        catch (OperationCanceledException)
        {
            SetStatus(RM_Loc.T("表情の再生成をキャンセルしました。"), RM_Loc.T("キャンセル"));
            return false;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogException(e);
            SetStatus(RM_Loc.T("表情の再生成準備に失敗しました。"), RM_Loc.T("再生成失敗"));
            ShowGenerationFailurePopup(
                RM_Loc.T("表情再生成"),
                BuildRetryFailureMessage(RM_Loc.T("表情の再生成準備に失敗しました。少し時間を置いて、もう一度再生成してください。"), e.Message));
            return false;
        }
        finally
        {
            // The overlay stays up when BeginSetupJobExpressionOverlay has started a job overlay.
            // Otherwise the preparation overlay is hidden here.
            if (_setupJobOverlayKind == SetupJobOverlayKind.None)
            {
                HideGenerationOverlay();
            }

            _expressionGenerationButtonBusy = false;
            _activeExpressionGenerationKeys.Remove(lockKey);
        }
    }

    /// <summary>
    /// Shows the retry popup with LastStatus as its detail. It returns without a popup when the
    /// last status is the point-shortage message, compared exactly after localization.
    /// </summary>
    private void ShowExpressionRegenerationFailedPopup()
    {
        if (string.Equals(LastStatus, RM_Loc.T("ポイントが不足しています。チャージ後にもう一度お試しください。"), StringComparison.Ordinal))
        {
            return;
        }

        ShowGenerationFailurePopup(
            RM_Loc.T("表情再生成"),
            BuildRetryFailureMessage(RM_Loc.T("表情の再生成を始められませんでした。"), LastStatus));
    }

    /// <summary>
    /// Finds the entry used for regeneration. The default lip-sync key gets a built-in entry made
    /// here with a fixed natural-face prompt. Any other key takes the first custom expression
    /// matching it without regard to case, or null when none matches.
    /// </summary>
    private RM_FaceExpressionEntry ResolveGeneratedExpressionEntry(RM_FacePatchController facePatch, string baseExpressionKey)
    {
        if (facePatch == null || string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return null;
        }

        if (string.Equals(baseExpressionKey, facePatch.DefaultLipSyncExpressionKey, StringComparison.OrdinalIgnoreCase))
        {
            return new RM_FaceExpressionEntry
            {
                key = facePatch.DefaultLipSyncExpressionKey,
                label = "Natural",
                prompt = "natural neutral resting face",
                isBuiltIn = true,
            };
        }

        return facePatch
            .GetCustomExpressions()
            .FirstOrDefault(x => x != null && string.Equals(x.key, baseExpressionKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Marks ignored the completed expression-image jobs for the base key and for every mouth-shape
    /// variant key made from it. This covers the whole family.
    /// </summary>
    private void IgnoreCompletedSetupExpressionJobsForFamily(RM_FacePatchController facePatch, string baseExpressionKey, string reason)
    {
        if (facePatch == null || string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return;
        }

        var normalizedBaseKey = facePatch.ResolveLipSyncBaseExpressionKey(baseExpressionKey);
        IgnoreCompletedSetupExpressionJobByKey(normalizedBaseKey, reason);
        foreach (var shape in facePatch.LipSyncMouthShapes)
        {
            if (shape == null || string.IsNullOrWhiteSpace(shape.key))
            {
                continue;
            }

            IgnoreCompletedSetupExpressionJobByKey(
                facePatch.GetLipSyncVariantExpressionKey(normalizedBaseKey, shape.key),
                reason);
        }
    }

    private void IgnoreCompletedSetupExpressionJobByKey(string expressionKey, string reason)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return;
        }

        // Selects finished ExpressionImage jobs for this exact key that are not already ignored.
        // ToArray runs the filter once against the current ignore set, before the loop starts
        // ignoring jobs.
        var completedJobs = _setupJobs.Values
            .Where(job => job != null &&
                          !_ignoredSetupJobIds.Contains(job.jobId) &&
                          !IsActiveSetupJob(job) &&
                          string.Equals(job.kind, "ExpressionImage", StringComparison.OrdinalIgnoreCase) &&
                          string.Equals(job.request?.expressionKey, expressionKey, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        foreach (var job in completedJobs)
        {
            IgnoreSetupExpressionJob(job, reason);
        }
    }
}
