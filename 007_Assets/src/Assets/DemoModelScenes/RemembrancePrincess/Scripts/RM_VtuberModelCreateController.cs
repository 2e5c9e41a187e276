/*
 * Handles the generated-expression part of model creation: queuing backend regeneration jobs,
 * reporting lip-sync variant job state, building the expression list UI and previewing a chosen
 * expression. Regeneration first checks that the setup-job API can be used and prepares a Neutral
 * source image on disk. It then creates the job, registers it, records it as the start of a
 * variant chain and starts polling. List rows get callbacks and predicates from the caller, and
 * mouth-shape buttons use those predicates to pick their look and whether they can be clicked.
 * Selecting an expression imports missing results from succeeded jobs, shows the best cached key
 * and evicts the previously previewed family.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Application = UnityEngine.Application;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// <summary>
    /// Returns true only when the job was created and registered. Every failed precondition or
    /// caught exception sets a status message and returns false, so callers only need the flag.
    /// </summary>
    private async UniTask<bool> TryEnqueueCloudExpressionRegenerationJobAsync(
        RM_FacePatchController facePatch,
        RM_FaceExpressionEntry entry,
        string label,
        string requestPrompt)
    {
        // One config object is built here and reused for the availability check, the timeout, the
        // Neutral image step and the job call, so they all target the same backend settings.
        RM_CloudStreamingApiConfig apiConfig = BuildSetupJobApiConfig();
        if (!RM_CloudAituberSetupJobService.CanUseSetupJobApi(apiConfig))
        {
            SetStatus(RM_Loc.T("Backend セットアップジョブ API が未接続です。表情はサーバー管理のため再生成できません。"), RM_Loc.T("Backend未接続"));
            return false;
        }

        // The timeout comes from the same config and is passed only to the enqueue wrapper below,
        // not to the Neutral image step.
        float timeoutSec = ResolveSetupJobPreparationTimeoutSec(apiConfig);
        SetStatus(RM_Loc.T("表情再生成の元になるNeutral顔画像を準備しています。"), RM_Loc.T("再生成準備"));
        string neutralPath = await ResolveNeutralSourceImageFileForSetupJobAsync(
            facePatch,
            apiConfig,
            RM_Loc.T("Neutral顔画像の保存"));
        // A blank path and a path with no file both stop here, because the job call below gets
        // this path and an image region computed from it.
        if (string.IsNullOrWhiteSpace(neutralPath) || !System.IO.File.Exists(neutralPath))
        {
            SetStatus(RM_Loc.T("再生成用のNeutral顔画像を保存できませんでした。"), RM_Loc.T("再生成不可"));
            return false;
        }

        try
        {
            // A blank label falls back to the entry's own label, and any other label is trimmed.
            // For example "  Smile " becomes "Smile", while "   " becomes entry.label.
            string resolvedLabel = string.IsNullOrWhiteSpace(label) ? entry.label : label.Trim();
            Debug.Log($"[VTuberModelCreate] enqueue expression regeneration key={entry.key} label={resolvedLabel} prompt={NormalizeExpressionPrompt(requestPrompt)}");
            // The lambda gets its cancellation token from the wrapper, which also gets the step
            // label and timeoutSec. entry.key is passed twice, in the third and ninth argument
            // positions.
            RM_CloudAituberSetupJob job = await RunSetupPreparationWithTimeoutAsync(
                token => RM_CloudAituberSetupJobService.CreateExpressionImageJobAsync(
                    apiConfig,
                    ResolveCurrentAituberId(),
                    entry.key,
                    resolvedLabel,
                    requestPrompt,
                    neutralPath,
                    facePatch.CreateExpressionImageRegion(neutralPath),
                    token,
                    entry.key,
                    string.Empty,
                    BuildBackendLipSyncChainMouthShapes(facePatch, true)),
                RM_Loc.T("Backend表情再生成キュー追加"),
                timeoutSec);
            // The job is registered and linked to entry.key's variant chain before polling starts,
            // so both records exist by the time polling runs.
            RegisterSetupJob(job);
            TrackExpressionVariantChain(facePatch, entry.key, job.jobId);
            SetStatus(RM_Loc.T("表情の再生成をBackendキューに追加しました。完了後、閉じ/A/I/U/E/Oを順番に再生成します。"), RM_Loc.T("再生成キュー"));
            StartSetupJobPolling();
            return true;
        }
        catch (RM_InsufficientPointsException exception)
        {
            // This must come before the general catch so the points shortfall gets its own status
            // and the wallet guide, and is not reported as a generic failure.
            Debug.LogWarning($"[VTuberModelCreate] Cloud expression regeneration enqueue rejected (insufficient points): {exception.Message}");
            SetStatus(RM_Loc.T("ポイントが不足しています。チャージ後にもう一度お試しください。"), RM_Loc.T("ポイント不足"));
            RM_PointWallet.ShowInsufficientPointsGuide(exception);
            return false;
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"[VTuberModelCreate] Cloud expression regeneration enqueue failed: {exception.Message}");
            // An outdated-service exception shows its own message to the user, and every other
            // failure shows the generic enqueue-failed text.
            SetStatus(exception is RM_ExpressionServiceOutdatedException
                    ? exception.Message
                    : RM_Loc.T("Backend 表情再生成キューの追加に失敗しました。"),
                RM_Loc.T("再生成失敗"));
            return false;
        }
    }

    /// <summary>
    /// Returns false for a null patch or a blank key. Otherwise it maps the pair to the variant's
    /// expression key and reports whether that variant's setup job is active.
    /// </summary>
    private bool IsLipSyncVariantQueued(RM_FacePatchController facePatch, string expressionKey, string mouthShapeKey)
    {
        if (facePatch == null || string.IsNullOrWhiteSpace(expressionKey) || string.IsNullOrWhiteSpace(mouthShapeKey))
        {
            return false;
        }

        string variantKey = facePatch.GetLipSyncVariantExpressionKey(expressionKey, mouthShapeKey);
        return IsActiveSetupJob(FindSetupExpressionJob(variantKey));
    }

    /// <summary>
    /// Uses the same guards and variant-key mapping as the queued check, but asks whether a
    /// succeeded job exists for the variant.
    /// </summary>
    private bool IsLipSyncVariantSucceeded(RM_FacePatchController facePatch, string expressionKey, string mouthShapeKey)
    {
        if (facePatch == null || string.IsNullOrWhiteSpace(expressionKey) || string.IsNullOrWhiteSpace(mouthShapeKey))
        {
            return false;
        }

        string variantKey = facePatch.GetLipSyncVariantExpressionKey(expressionKey, mouthShapeKey);
        return IsSucceededSetupExpressionJob(variantKey);
    }

    /// <summary>
    /// Looks the key up through the succeeded-job finder, then checks the found job's state.
    /// </summary>
    private bool IsSucceededSetupExpressionJob(string expressionKey)
    {
        return IsSucceededSetupJob(FindSucceededSetupExpressionJob(expressionKey));
    }

    /// <summary>
    /// The built-in Natural entry comes first, but only when the patch has a non-blank default
    /// lip-sync key. Custom entries follow in order, with null or blank-key items dropped and
    /// duplicates kept. For example, a default key "a" with customs [null, {key ""}, {key "b"}]
    /// gives ["a", "b"]. With no patch and null customs the result is an empty list.
    /// </summary>
    private static IReadOnlyList<RM_FaceExpressionEntry> BuildGeneratedExpressionEntries(
        RM_FacePatchController facePatch,
        IReadOnlyList<RM_FaceExpressionEntry> customExpressions)
    {
        List<RM_FaceExpressionEntry> entries = new List<RM_FaceExpressionEntry>();
        if (facePatch != null && !string.IsNullOrWhiteSpace(facePatch.DefaultLipSyncExpressionKey))
        {
            entries.Add(new RM_FaceExpressionEntry
            {
                key = facePatch.DefaultLipSyncExpressionKey,
                label = "Natural",
                prompt = "natural neutral resting face",
                isBuiltIn = true
            });
        }

        if (customExpressions != null)
        {
            entries.AddRange(customExpressions.Where(x => x != null && !string.IsNullOrWhiteSpace(x.key)));
        }

        return entries;
    }

    /// <summary>
    /// Each call searches all descendants of the phase root, inactive ones included, for the card
    /// by name and then for its "Count" label. If any link in that chain is missing, nothing
    /// happens.
    /// </summary>
    private void SetExpressionListCount(int count)
    {
        Transform card = expressionPhaseRoot != null
            ? expressionPhaseRoot.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(x => x.name == "GeneratedExpressionListCard")
            : null;
        TMP_Text countLabel = card != null
            ? card.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(x => x.name == "Count")
            : null;
        if (countLabel != null)
        {
            countLabel.text = RM_Loc.T("{0}件", count);
        }
    }

    /// <summary>
    /// Builds one list row under the generated-expression container and returns it. Button
    /// callbacks that are null leave out their button. A streaming value plus a toggle callback
    /// selects the stacked two-row action layout, and otherwise the buttons sit inline.
    /// </summary>
    private GameObject CreateGeneratedExpressionRow(
        string title,
        string detail,
        Action onPreview,
        Action onRegenerate,
        Action onDelete,
        IReadOnlyList<RM_FaceLipSyncMouthShape> mouthShapes,
        Action<string> onMouthShape,
        Func<string, bool> isMouthShapeActive,
        Func<string, bool> isMouthShapeAvailable,
        Func<string, bool> isMouthShapeQueued,
        bool previewing,
        bool? streamingEnabled = null,
        Action onToggleStreamingEnabled = null)
    {
        // The row counts as cloud-only only when streaming is explicitly false: null gives false,
        // true gives false, and false gives true, which switches to the grey background and title
        // colors.
        bool cloudExpression = streamingEnabled.HasValue && !streamingEnabled.Value;
        GameObject row = new("RuntimeExpressionRow_" + SanitizeRuntimeObjectName(title),
            typeof(RectTransform), typeof(Image), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
        row.transform.SetParent(_generatedExpressionListContainer, false);
        // The taller height is used exactly when mouth buttons will be drawn, since
        // CreateLipSyncMouthButtons returns early when shapes or the click callback is null.
        row.GetComponent<LayoutElement>().preferredHeight = mouthShapes != null && onMouthShape != null ? 84f : VideoUsageTextInputHeight;
        Image rowBackground = row.GetComponent<Image>();
        rowBackground.sprite = FindRuntimeRoundRectSprite(_generatedExpressionListContainer);
        // Sliced mode is used only when a rounded sprite was found; without a sprite the image
        // falls back to Simple.
        rowBackground.type = rowBackground.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        rowBackground.color = cloudExpression
            ? new Color32(239, 242, 245, 255)
            : new Color32(248, 250, 250, 255);

        HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
        layout.padding = new RectOffset(12, 12, 6, 6);
        layout.spacing = 8f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        layout.childAlignment = TextAnchor.MiddleLeft;

        GameObject textColumn = new("TextColumn",
            typeof(RectTransform), typeof(LayoutElement), typeof(VerticalLayoutGroup));
        textColumn.transform.SetParent(row.transform, false);
        // A flexible width of 1 lets the text column take the leftover width, which pushes the
        // action buttons to the right edge.
        textColumn.GetComponent<LayoutElement>().flexibleWidth = 1f;
        VerticalLayoutGroup textColumnLayout = textColumn.GetComponent<VerticalLayoutGroup>();
        textColumnLayout.spacing = 1f;
        textColumnLayout.childControlWidth = true;
        textColumnLayout.childControlHeight = true;
        textColumnLayout.childForceExpandWidth = true;
        textColumnLayout.childForceExpandHeight = false;
        TMP_Text titleLabel = CreateRuntimeText(
            "Title",
            textColumn.transform,
            title,
            15f,
            cloudExpression ? new Color32(102, 108, 116, 255) : new Color32(33, 36, 41, 255),
            FontStyles.Bold);
        // No wrapping plus an ellipsis keeps long titles and details from growing the row beyond
        // its preferred height.
        titleLabel.textWrappingMode = TextWrappingModes.NoWrap;
        titleLabel.overflowMode = TextOverflowModes.Ellipsis;
        TMP_Text detailLabel = CreateRuntimeText(
            "Detail",
            textColumn.transform,
            detail,
            11f,
            new Color32(92, 96, 104, 255),
            FontStyles.Normal);
        detailLabel.textWrappingMode = TextWrappingModes.NoWrap;
        detailLabel.overflowMode = TextOverflowModes.Ellipsis;

        // The mouth-shape buttons go inside the text column, below the detail line.
        CreateLipSyncMouthButtons(
            textColumn.transform,
            mouthShapes,
            onMouthShape,
            isMouthShapeActive,
            isMouthShapeAvailable,
            isMouthShapeQueued);

        // Both a toggle callback and a streaming value are needed for the stacked layout. Without
        // both, the else branch places the buttons directly in the row with different size
        // arguments.
        if (onToggleStreamingEnabled != null && streamingEnabled.HasValue)
        {
            GameObject actionOuter = new("ActionsColumn",
                typeof(RectTransform), typeof(LayoutElement), typeof(VerticalLayoutGroup));
            actionOuter.transform.SetParent(row.transform, false);
            VerticalLayoutGroup outerLayout = actionOuter.GetComponent<VerticalLayoutGroup>();
            outerLayout.spacing = 4f;
            outerLayout.childControlWidth = true;
            outerLayout.childControlHeight = true;
            outerLayout.childForceExpandWidth = false;
            outerLayout.childForceExpandHeight = false;
            outerLayout.childAlignment = TextAnchor.MiddleRight;

            GameObject topRow = new("TopRow",
                typeof(RectTransform), typeof(HorizontalLayoutGroup));
            topRow.transform.SetParent(actionOuter.transform, false);
            HorizontalLayoutGroup topLayout = topRow.GetComponent<HorizontalLayoutGroup>();
            topLayout.spacing = 4f;
            topLayout.childControlWidth = true;
            topLayout.childControlHeight = true;
            topLayout.childForceExpandWidth = false;
            topLayout.childForceExpandHeight = false;
            if (onPreview != null)
            {
                CreateRuntimeSmallButton("PreviewButton", RM_Loc.T("プレビュー"), topRow.transform,
                    previewing ? new Color32(53, 145, 129, 255) : new Color32(238, 243, 241, 255),
                    previewing ? Color.white : new Color32(37, 113, 101, 255),
                    onPreview,
                    84f,
                    FoldoutIndicatorFontSize);
            }

            // The raw streaming value drives the toggle label and colors, while the row tint above
            // uses its negation.
            bool cloudOn = streamingEnabled.Value;
            CreateRuntimeSmallButton("StreamingToggleButton",
                cloudOn ? RM_Loc.T("配信: ON") : RM_Loc.T("配信: OFF"),
                topRow.transform,
                cloudOn ? new Color32(223, 242, 238, 255) : new Color32(223, 227, 232, 255),
                cloudOn ? new Color32(31, 108, 95, 255) : new Color32(96, 102, 110, 255),
                onToggleStreamingEnabled,
                84f,
                FoldoutIndicatorFontSize);

            GameObject bottomRow = new("BottomRow",
                typeof(RectTransform), typeof(HorizontalLayoutGroup));
            bottomRow.transform.SetParent(actionOuter.transform, false);
            HorizontalLayoutGroup bottomLayout = bottomRow.GetComponent<HorizontalLayoutGroup>();
            bottomLayout.spacing = 4f;
            bottomLayout.childControlWidth = true;
            bottomLayout.childControlHeight = true;
            bottomLayout.childForceExpandWidth = false;
            bottomLayout.childForceExpandHeight = false;
            // Regenerate and Delete share the same colors and are each added only when their
            // callback is given.
            if (onRegenerate != null)
            {
                CreateRuntimeSmallButton("RegenerateButton", RM_Loc.T("再生成"), bottomRow.transform,
                    new Color(.84f, .4f, .33f, .13f),
                    new Color32(215, 103, 83, 255),
                    onRegenerate,
                    84f,
                    FoldoutIndicatorFontSize);
            }

            if (onDelete != null)
            {
                CreateRuntimeSmallButton("DeleteButton", RM_Loc.T("削除"), bottomRow.transform,
                    new Color(.84f, .4f, .33f, .13f),
                    new Color32(215, 103, 83, 255),
                    onDelete,
                    84f,
                    FoldoutIndicatorFontSize);
            }
        }
        else
        {
            // In the inline layout, each button gets its own width argument and a fixed 36 as the
            // last argument.
            if (onPreview != null)
            {
                CreateRuntimeSmallButton("PreviewButton", RM_Loc.T("プレビュー"), row.transform,
                    previewing ? new Color32(53, 145, 129, 255) : new Color32(238, 243, 241, 255),
                    previewing ? Color.white : new Color32(37, 113, 101, 255),
                    onPreview,
                    88f,
                    36f);
            }

            if (onRegenerate != null)
            {
                CreateRuntimeSmallButton("RegenerateButton", RM_Loc.T("再生成"), row.transform,
                    new Color(.84f, .4f, .33f, .13f),
                    new Color32(215, 103, 83, 255),
                    onRegenerate,
                    74f,
                    36f);
            }

            if (onDelete != null)
            {
                CreateRuntimeSmallButton("DeleteButton", RM_Loc.T("削除"), row.transform,
                    new Color(.84f, .4f, .33f, .13f),
                    new Color32(215, 103, 83, 255),
                    onDelete,
                    62f,
                    36f);
            }
        }

        return row;
    }

    /// <summary>
    /// Adds one button per mouth shape into a new horizontal group. The whole group is skipped when
    /// the parent, shape list or click callback is null.
    /// </summary>
    private void CreateLipSyncMouthButtons(
        Transform parent,
        IReadOnlyList<RM_FaceLipSyncMouthShape> mouthShapes,
        Action<string> onMouthShape,
        Func<string, bool> isMouthShapeActive,
        Func<string, bool> isMouthShapeAvailable,
        Func<string, bool> isMouthShapeQueued)
    {
        if (parent == null || mouthShapes == null || onMouthShape == null) return;

        GameObject group = new("MouthShapeButtons",
            typeof(RectTransform), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
        group.transform.SetParent(parent, false);
        group.GetComponent<LayoutElement>().preferredHeight = 24f;
        HorizontalLayoutGroup layout = group.GetComponent<HorizontalLayoutGroup>();
        layout.spacing = 4f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        layout.childAlignment = TextAnchor.MiddleLeft;
        foreach (RM_FaceLipSyncMouthShape shape in mouthShapes)
        {
            // Null shapes and blank keys are skipped, so the button count can be less than the
            // list length.
            if (shape == null || string.IsNullOrWhiteSpace(shape.key)) continue;
            // Copied into a local because the click lambda captures it.
            string shapeKey = shape.key;
            bool active = isMouthShapeActive != null && isMouthShapeActive(shapeKey);
            bool available = isMouthShapeAvailable != null && isMouthShapeAvailable(shapeKey);
            // Queued is only tested when the shape is unavailable, so the trailing "…" appears
            // only on buttons that cannot be clicked yet. For example, with available false and
            // queued true, the label gets "…" and grey colors.
            bool queued = !available && isMouthShapeQueued != null && isMouthShapeQueued(shapeKey);
            Button shapeButton = CreateRuntimeSmallButton(
                "Mouth_" + SanitizeRuntimeObjectName(shapeKey),
                BuildMouthShapeButtonLabel(shapeKey) + (queued ? "…" : string.Empty),
                group.transform,
                active
                    ? new Color32(53, 145, 129, 255)
                    : available
                        ? new Color32(232, 241, 238, 255)
                        : new Color32(226, 229, 232, 255),
                active
                    ? Color.white
                    : available
                        ? new Color32(37, 113, 101, 255)
                        : new Color32(145, 150, 156, 255),
                available ? () => onMouthShape(shapeKey) : null,
                shapeKey == "close" ? FoldoutIndicatorWidth : FoldoutIndicatorFontSize,
                FoldoutIndicatorFontSize);
            // Unavailable shapes get both a null handler and a non-interactable button. An active
            // but unavailable shape still shows the active colors but cannot be pressed.
            shapeButton.interactable = available;
        }
    }

    /// <summary>
    /// Keeps only the last previewed family tracked for eviction. The first call or the same key,
    /// compared case-insensitively, just records it. A different key evicts the old family first.
    /// For example, with "smile" stored, "SMILE" evicts nothing, but "angry" evicts "smile" and
    /// stores "angry".
    /// </summary>
    private void EvictPreviousPreviewedExpressionFamily(RM_FacePatchController facePatch, string newFamilyKey)
    {
        if (facePatch == null || string.IsNullOrWhiteSpace(newFamilyKey))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_lastPreviewedExpressionFamilyKey) ||
            string.Equals(_lastPreviewedExpressionFamilyKey, newFamilyKey, StringComparison.OrdinalIgnoreCase))
        {
            _lastPreviewedExpressionFamilyKey = newFamilyKey;
            return;
        }

        facePatch.EvictExpressionFamilyFromMemory(_lastPreviewedExpressionFamilyKey);
        _lastPreviewedExpressionFamilyKey = newFamilyKey;
    }

    /// <summary>
    /// Catches its own exceptions because nothing awaits a UniTaskVoid.
    /// </summary>
    private async UniTaskVoid SelectGeneratedExpression(string expressionKey)
    {
        RM_FacePatchController facePatch = generationController != null
            ? generationController.CurrentFacePatch
            : null;
        if (facePatch == null || string.IsNullOrWhiteSpace(expressionKey))
        {
            SetStatus(RM_Loc.T("プレビューする生成済み表情がありません。"), RM_Loc.T("表情不可"));
            return;
        }

        // Selecting a lip-sync variant key selects its base expression, so the whole family is
        // handled together.
        string baseExpressionKey = facePatch.ResolveLipSyncBaseExpressionKey(expressionKey);
        _selectedGeneratedExpressionKey = baseExpressionKey;
        ClearExpressionPromptForGeneratedSelection();
        SetStatus(RM_Loc.T("生成済み表情をロード中です。"), RM_Loc.T("ロード中"));
        SetProgressPercent(52);
        SetPreviewState(RM_Loc.T("生成済み表情をディスクから読み込み、プレビューへ反映しています。"));

        try
        {
            string previewKey;
            // The close-variant key is built up front because the import step and the queued check
            // below both use it.
            string closeKey = facePatch.GetLipSyncVariantExpressionKey(baseExpressionKey, "close");
            bool importedAny = false;
            // The base expression and its close variant are each imported only when missing
            // locally. The results are OR-ed so that either import triggers the refresh below.
            if (!facePatch.HasExpressionCache(baseExpressionKey))
            {
                importedAny |= await TryImportSucceededExpressionJobByKeyAsync(
                    facePatch,
                    baseExpressionKey,
                    false);
            }

            if (!facePatch.HasLipSyncVariant(baseExpressionKey, "close"))
            {
                importedAny |= await TryImportSucceededExpressionJobByKeyAsync(facePatch, closeKey, false);
            }

            // The list is refreshed and pending variant chains are resumed only when something was
            // actually imported.
            if (importedAny)
            {
                RefreshExpressionListState();
                await TryContinuePendingExpressionVariantChainsAsync();
            }

            // Prefers the base expression, then the close variant, and uses an empty string when
            // neither is cached.
            previewKey = facePatch.HasExpressionCache(baseExpressionKey)
                ? baseExpressionKey
                : facePatch.HasLipSyncVariant(baseExpressionKey, "close")
                    ? facePatch.GetLipSyncCloseExpressionKey(baseExpressionKey)
                    : string.Empty;
            // With nothing to show, the message depends on whether the close-variant job is still
            // active. The list is refreshed before returning so the selection still shows up.
            if (string.IsNullOrWhiteSpace(previewKey))
            {
                bool queued = IsActiveSetupJob(FindSetupExpressionJob(closeKey));
                SetStatus(queued
                        ? RM_Loc.T("閉じ口の差分をBackendで生成中です。完了後にプレビューできます。")
                        : RM_Loc.T("この表情を生成対象にしました。表情を生成ボタンで不足差分を作成します。"),
                    queued ? RM_Loc.T("口形生成中") : RM_Loc.T("口形未生成"));
                SetPreviewState(queued
                    ? RM_Loc.T("生成中の口形差分は画面下の進捗に表示されます。")
                    : RM_Loc.T("自由記述はクリア済みです。表情を生成を押すと、この表情の不足差分をBackendで生成します。"));
                RefreshExpressionListState();
                return;
            }

            // Progress moves from 72 to 82 while the expression loads, and the token ends the load
            // if this component is destroyed.
            bool applied = await RunBoolOperationWithProgressAsync(
                () => facePatch.ShowExpressionAsync(previewKey, this.GetCancellationTokenOnDestroy()),
                72,
                82,
                RM_Loc.T("生成済み表情をロードしてプレビューへ反映しています。"));
            if (applied)
            {
                // Set again after the awaits so the field matches the family that was actually
                // applied.
                _selectedGeneratedExpressionKey = baseExpressionKey;
                // Eviction runs only after a successful apply, so a failed preview keeps the
                // previous family in memory.
                EvictPreviousPreviewedExpressionFamily(facePatch, baseExpressionKey);
                ShowExpressionModelPreview(_previewedCharacterRoot, true, false);
            }
            SetStatus(applied ? RM_Loc.T("生成済み表情をプレビューへ反映しました。") : RM_Loc.T("生成済み表情の反映に失敗しました。"),
                applied ? RM_Loc.T("表情適用") : RM_Loc.T("表情失敗"));
            SetPreviewState(applied ? RM_Loc.T("現在の表情: {0}", facePatch.CurrentExpressionKey) : RM_Loc.T("表情の反映に失敗しました。"));
            RefreshExpressionListState();
        }
        catch (OperationCanceledException)
        {
            SetStatus(RM_Loc.T("表情プレビューをキャンセルしました。"), RM_Loc.T("キャンセル"));
        }
        catch (Exception exc)
        {
            Debug.LogException(exc);
            SetStatus(RM_Loc.T("表情プレビューエラー: {0}", exc.Message), RM_Loc.T("表情失敗"));
        }
    }
}
