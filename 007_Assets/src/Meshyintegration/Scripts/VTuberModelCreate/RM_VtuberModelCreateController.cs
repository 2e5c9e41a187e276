/*
 * Builds the face-expression edit prompts, enqueues expression, video and background-image jobs on
 * the Backend setup-job API, and shows point costs next to generation buttons. A refined
 * expression prompt passes through SanitizeGeneratedFaceExpressionPrompt,
 * LooksIncompleteFaceExpressionPrompt and AppendFaceExpressionQualityGuards, all of which rely on
 * NormalizeExpressionPrompt. Every enqueue method reads its API config from
 * BuildSetupJobApiConfig, then calls RegisterSetupJob and StartSetupJobPolling so that polling can
 * later hand finished jobs to TryImportCompletedBackgroundImageJobAsync.
 * `_activeBackgroundImageJobId` allows only one background job at a time, and
 * `_importedSetupJobIds` keeps a finished job from being imported twice. Point-wallet events and
 * the video-duration dropdown both recompute the cost labels and disable buttons the balance
 * cannot cover.
 */
using Cysharp.Threading.Tasks;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// <summary>
    /// Builds the instruction for a text model that writes the image-editing prompt, with the
    /// user's wording appended at the end. The reply is meant to be cleaned by
    /// SanitizeGeneratedFaceExpressionPrompt and checked by LooksIncompleteFaceExpressionPrompt.
    /// </summary>
    private static string BuildFaceExpressionPromptRefinementRequest(string userInstruction)
    {
        // Normalizing first collapses newlines and tabs in the user text, so the appended
        // instruction stays on the single line the request asks for.
        var normalized = NormalizeExpressionPrompt(userInstruction);
        return "You are writing a prompt for an image editing model that edits a square anime-style 3D character face image. Return only one English prompt. Do not use Markdown, bullet points, JSON, quotes, explanations, or labels. The prompt must preserve the exact same character identity, face position, face size, head angle, camera angle, framing, left-right orientation, background, hairstyle, hair accessories, outfit, neck, choker, body pose, colors, lighting, and anime-style 3D rendering. The prompt must preserve all existing painted strokes, freehand lines, irregular or asymmetric marks, drawings, scars, and custom eye/lip/skin/surface colors on the face and neck at their exact original positions, shapes, and asymmetry without auto-correcting, symmetrizing, beautifying, tidying up, reinterpreting as symmetrical cheek makeup, smoothing over, fading, or erasing them. It must modify only the facial expression features that are necessary for the user's requested expression. Avoid changing eyelids, eyelashes, eyebrow shape, or eye-line details unless the requested expression explicitly needs them. When modifying the eyes or mouth, keep redrawn eyelid and mouth lines clean, smooth, and free of new AI artifacts, with no new cracks, broken line fragments, unintended dots or speckles, rough hatching, new dirt, or jagged rendering artifacts, while keeping all pre-existing painted marks and colors intact. If the request implies closed smiling eyes or crescent eyes, describe each closed eye as one simple continuous smooth crescent eyelid line, and explicitly say not to add cracked, broken, dotted, jagged, scar-like, dirty, or noisy eyelid marks. Do not add new props, text, extra wrinkles, new accessories, camera changes, or composition changes, and do not remove existing makeup or face paint. If the user's instruction is ambiguous, choose a subtle natural expression rather than an exaggerated anime expression. Return a complete prompt ending with a period. User expression instruction: " + normalized;
    }

    /// <summary>
    /// Strips the wrappers a model tends to add around its answer. For example, a reply of ````
    /// ```\n"Make her smile softly..."\n``` ```` loses its fence, then its quotes, then any
    /// "Prompt:" label. The result is returned only if it is longer than 40 characters, and
    /// otherwise an empty string signals an unusable reply.
    /// </summary>
    private static string SanitizeGeneratedFaceExpressionPrompt(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var text = value.Trim();
        if (text.StartsWith("```", StringComparison.Ordinal))
        {
            // Trimming backticks, line breaks and spaces together removes an opening fence and a
            // closing fence in one pass, because the closing fence sits at the end of the same
            // string.
            text = text.Trim('`', '\r', '\n', ' ');
        }
        // Removes any fences still inside the text, such as a language tag line that follows the
        // opening fence.
        text = text.Replace("```", string.Empty).Trim();
        if (text.Length >= 2 &&
            ((text[0] == '"' && text[text.Length - 1] == '"') ||
             (text[0] == '\'' && text[text.Length - 1] == '\'')))
        {
            // Only a matching pair of quotes is removed, so a prompt that merely ends with a
            // quoted word is left alone.
            text = text.Substring(1, text.Length - 2).Trim();
        }
        text = NormalizeExpressionPrompt(text);
        // The label check runs after normalization, so a label that stood on its own line has
        // already been joined to the prompt text by then.
        if (text.StartsWith("Prompt:", StringComparison.OrdinalIgnoreCase))
        {
            text = text.Substring("Prompt:".Length).Trim();
        }
        // The 40-character floor rejects near-empty replies such as "Smile." that would give the
        // image model almost no guidance.
        return text.Length > 40 ? text : string.Empty;
    }

    /// <summary>
    /// Treats a prompt as truncated when it is blank, shorter than 80 characters after
    /// normalization, or when its last word is a connective or article. Such an ending usually
    /// means generation stopped mid-sentence.
    /// </summary>
    private static bool LooksIncompleteFaceExpressionPrompt(string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return true;
        var normalized = NormalizeExpressionPrompt(prompt);
        if (normalized.Length < 80) return true;
        // Trailing punctuation is stripped before the ending test. As a result, "... eyes closed
        // and." becomes "... eyes closed and", which matches " and" and counts as incomplete.
        var trimmed = normalized.TrimEnd('.', ',', ';', ':', '!', '?').Trim().ToLowerInvariant();
        // Each ending starts with a space, so it only matches a whole final word. For example,
        // "brand" does not match " and".
        var badEndings = new[] { " with", " featuring", " smooth", " clean", " and", " or", " without", " to", " the", " a", " an", " of", " for", " while" };
        foreach (var ending in badEndings)
        {
            if (trimmed.EndsWith(ending, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Adds fixed guard sentences to a model-written prompt, but only those not already present.
    /// Face-paint preservation text comes first, then the artifact guard, then the crescent-eyelid
    /// guard when the request is a closed-eye smile. Blank input returns an empty string, so a
    /// failed refinement never turns into a guard-only prompt.
    /// </summary>
    private static string AppendFaceExpressionQualityGuards(string prompt, string userInstruction)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return string.Empty;
        var guarded = RM_FacePatchController.EnsureFacePaintPreservationPrompt(NormalizeExpressionPrompt(prompt));
        var lower = guarded.ToLowerInvariant();
        // The artifact sentence is appended unless the prompt already mentions all three of crack,
        // speckle and artifact. A prompt that has only some of these words still gets the full
        // sentence.
        if (!(lower.Contains("crack") && lower.Contains("speckle") && lower.Contains("artifact")))
        {
            guarded += " When modifying the eyes or mouth for the expression, keep redrawn eyelid and mouth lines clean, smooth, and free of new AI artifacts. Do not introduce new cracks, broken line fragments, unintended dots or speckles, rough hatching, new dirty texture noise, extra wrinkles, jagged artifacts, skin-colored holes, or extra eyelashes around the eyelids or eye corners, while keeping all existing painted strokes, freehand lines, and asymmetric marks from the input image untouched without auto-correcting or symmetrizing them.";
        }
        // The guarded text, not the original prompt, is passed to the check. Smile or closed-eye
        // wording added by the face-paint step therefore counts too.
        if (ShouldApplyClosedSmileEyelidGuard(userInstruction, guarded))
        {
            var guardedLower = guarded.ToLowerInvariant();
            // This phrase appears in the sentence appended below. Checking for it keeps repeated
            // guarding of the same prompt from appending the sentence a second time.
            if (!guardedLower.Contains("single continuous smooth crescent"))
            {
                guarded += " For closed smiling eyes, draw each eye as one simple single continuous smooth crescent eyelid line with clean symmetrical ends. Do not redraw the eyelid area as fractured texture, dotted eyelashes, rough sketch marks, or cracked skin.";
            }
        }
        // Normalizes again because the appended sentences and the face-paint text are joined with
        // no cleanup of their own.
        return NormalizeExpressionPrompt(guarded);
    }

    /// <summary>
    /// Returns true only when the combined user instruction and prompt contain both a smile cue and
    /// a closed-eye cue, in Japanese or English. The first Japanese term is listed in both groups,
    /// so it satisfies the test on its own. English "smile" alone, with no closed-eye wording,
    /// returns false.
    /// </summary>
    private static bool ShouldApplyClosedSmileEyelidGuard(string userInstruction, string prompt)
    {
        // Null inputs become empty strings before joining, and lowercasing makes the English
        // keywords match regardless of case.
        var text = NormalizeExpressionPrompt((userInstruction ?? string.Empty) + " " + (prompt ?? string.Empty)).ToLowerInvariant();
        var hasSmile =
            text.Contains("にっこり") ||
            text.Contains("笑顔") ||
            text.Contains("微笑") ||
            text.Contains("smile") ||
            text.Contains("smiling") ||
            text.Contains("cheerful") ||
            text.Contains("happy");
        var hasClosedEye =
            text.Contains("にっこり") ||
            text.Contains("目を閉じ") ||
            text.Contains("閉じ目") ||
            text.Contains("閉眼") ||
            text.Contains("糸目") ||
            text.Contains("closed eye") ||
            text.Contains("closed-eye") ||
            text.Contains("crescent");
        return hasSmile && hasClosedEye;
    }

    /// <summary>
    /// Decides whether to hold back expression generation while the user is still typing in the
    /// prompt field. A missing input field never blocks.
    /// </summary>
    private bool ShouldBlockExpressionGenerationWhileEditingPrompt()
    {
        if (expressionPromptInput == null) return false;
        var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        // When the current selection is the generate button or one of its children, generation is
        // allowed. This means a click on that button, which takes the selection away from the
        // field, is not treated as editing.
        if (IsSelectedObjectUnder(generateExpressionButton != null ? generateExpressionButton.transform : null, selected))
        {
            return false;
        }
        var promptSelected = IsSelectedObjectUnder(expressionPromptInput.transform, selected);
        // Blocks if the field reports focus or if the EventSystem selection lies anywhere under
        // the field.
        return expressionPromptInput.isFocused || promptSelected;
    }

    /// <summary>
    /// True when the selected object is the root itself or any descendant of it. A null root or a
    /// null selection gives false.
    /// </summary>
    private static bool IsSelectedObjectUnder(Transform root, GameObject selected)
    {
        return root != null &&
               selected != null &&
               (selected.transform == root || selected.transform.IsChildOf(root));
    }

    /// <summary>
    /// Enqueues an expression image job and returns true once it is registered and polling has
    /// started. The steps run in order: API availability, a pending entry on the face patch, the
    /// neutral face image file, and then the request. Each early failure sets a status message and
    /// returns false.
    /// </summary>
    private async UniTask<bool> TryEnqueueCloudExpressionJobAsync(
        RM_FacePatchController facePatch,
        string preferredLabel,
        string displayPrompt,
        string requestPrompt)
    {
        var apiConfig = BuildSetupJobApiConfig();
        if (!RM_CloudAituberSetupJobService.CanUseSetupJobApi(apiConfig))
        {
            SetStatus(RM_Loc.T("Backend セットアップジョブ API が未接続です。表情はサーバー管理のため生成できません。"), RM_Loc.T("Backend未接続"));
            return false;
        }

        // The pending entry supplies the key and label sent to the Backend and used for tracking.
        // A null entry aborts the enqueue without a status message.
        var entry = facePatch.CreatePendingCustomExpressionEntry(preferredLabel, displayPrompt);
        if (entry == null) return false;

        // The neutral face image is the input for the edit. Its path must exist on disk before the
        // request is sent, because the request is built from that file and its image region.
        var inputPath = await facePatch.EnsureNeutralImageFileAsync(this.GetCancellationTokenOnDestroy());
        if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
        {
            SetStatus(RM_Loc.T("表情生成用のNeutral顔画像を保存できませんでした。"), RM_Loc.T("表情不可"));
            return false;
        }

        // The overlay shown here is closed by EndSetupJobOverlay in both catch blocks. On success,
        // BeginSetupJobExpressionOverlay replaces it instead.
        ShowGenerationOverlay(RM_Loc.T("表情生成リクエストを送信しています。"));
        try
        {
            Debug.Log($"[VTuberModelCreate] enqueue expression label={entry.label} prompt={NormalizeExpressionPrompt(requestPrompt)}");
            // The entry key is passed twice, and the lip-sync mouth shapes are built for the
            // chain. The status text below says the closed, A, I, U, E and O mouth variants are
            // added in order after the expression finishes.
            var job = await RM_CloudAituberSetupJobService.CreateExpressionImageJobAsync(
                apiConfig,
                ResolveCurrentAituberId(),
                entry.key,
                entry.label,
                requestPrompt,
                inputPath,
                facePatch.CreateExpressionImageRegion(inputPath),
                this.GetCancellationTokenOnDestroy(),
                entry.key,
                string.Empty,
                BuildBackendLipSyncChainMouthShapes(facePatch, true));
            RegisterSetupJob(job);

            // Links the job id to the entry key so that the mouth-shape variant chain can continue
            // from this job once it completes.
            TrackExpressionVariantChain(facePatch, entry.key, job.jobId);

            SetStatus(RM_Loc.T("表情生成をBackendキューに追加しました。完了後、閉じ/A/I/U/E/Oを順番に追加します。"), RM_Loc.T("キュー追加"));
            SetPreviewState(RM_Loc.T("生成ボタンから作成した表情だけを追跡し、完了後に口形差分を連続生成します。"));
            StartSetupJobPolling();
            BeginSetupJobExpressionOverlay(entry.key, entry.label);
            return true;
        }
        catch (RM_InsufficientPointsException pointEx)
        {
            Debug.LogWarning($"[VTuberModelCreate] Cloud expression job enqueue rejected (insufficient points): {pointEx.Message}");
            SetStatus(RM_Loc.T("ポイントが不足しています。チャージ後にもう一度お試しください。"), RM_Loc.T("ポイント不足"));
            EndSetupJobOverlay();
            RM_PointWallet.ShowInsufficientPointsGuide(pointEx);
            return false;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[VTuberModelCreate] Cloud expression job enqueue failed: {ex.Message}");
            // An outdated-service exception shows its own message to the user. Every other failure
            // shows a generic queue-failure message.
            SetStatus(ex is RM_ExpressionServiceOutdatedException
                    ? ex.Message
                    : RM_Loc.T("Backend 表情生成キューの追加に失敗しました。"),
                RM_Loc.T("キュー失敗"));
            EndSetupJobOverlay();
            return false;
        }
    }

    /// <summary>
    /// True only when a template is selected and the given prompt, after whitespace normalization,
    /// equals the template's prompt. Extra spaces or line breaks therefore do not turn a template
    /// prompt into a custom one.
    /// </summary>
    private bool IsCurrentPromptSelectedTemplate(string prompt)
    {
        return !string.IsNullOrWhiteSpace(_selectedExpressionTemplateKey) &&
               !string.IsNullOrWhiteSpace(_selectedExpressionTemplatePrompt) &&
               string.Equals(NormalizeExpressionPrompt(prompt), NormalizeExpressionPrompt(_selectedExpressionTemplatePrompt), StringComparison.Ordinal);
    }

    private void ClearExpressionTemplateSelectionForCustomPrompt()
    {
        // Returns early when nothing is selected, so the label is not rewritten to "Custom" on
        // every edit of a prompt that is already custom.
        if (string.IsNullOrWhiteSpace(_selectedExpressionTemplateKey) &&
            string.IsNullOrWhiteSpace(_selectedExpressionTemplateLabel) &&
            string.IsNullOrWhiteSpace(_selectedExpressionTemplatePrompt))
        {
            return;
        }

        _selectedExpressionTemplateKey = string.Empty;
        _selectedExpressionTemplateLabel = string.Empty;
        _selectedExpressionTemplatePrompt = string.Empty;
        SetSelectedTemplate("Custom");
    }

    /// <summary>
    /// Unlike the custom-prompt path, this always clears all three fields and shows the localized
    /// "not selected" label.
    /// </summary>
    private void ResetExpressionTemplateSelection()
    {
        _selectedExpressionTemplateKey = string.Empty;
        _selectedExpressionTemplateLabel = string.Empty;
        _selectedExpressionTemplatePrompt = string.Empty;
        SetSelectedTemplate(RM_Loc.T("未選択"));
    }

    /// <summary>
    /// Clears the template selection and empties the prompt field. SetTextWithoutNotify changes the
    /// text without firing the field's value-changed listeners.
    /// </summary>
    private void ClearExpressionPromptForGeneratedSelection()
    {
        ResetExpressionTemplateSelection();
        if (expressionPromptInput == null || string.IsNullOrEmpty(expressionPromptInput.text)) return;
        expressionPromptInput.SetTextWithoutNotify(string.Empty);
    }

    /// <summary>
    /// Trims the text and collapses every run of whitespace into a single space. For example, "
    /// big\n\tsmile " becomes "big smile". Null or blank input gives an empty string.
    /// </summary>
    private static string NormalizeExpressionPrompt(string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return string.Empty;
        return System.Text.RegularExpressions.Regex.Replace(prompt.Trim(), @"\s+", " ");
    }

    public static string BuildCustomExpressionLabel(string prompt)
    {
        // Normalizes the prompt before the face patch derives a label, so prompts that differ only
        // in whitespace produce the same label.
        return RM_FacePatchController.BuildCustomExpressionLabelFromPrompt(NormalizeExpressionPrompt(prompt));
    }

    /// <summary>
    /// Sends a video request job for the given video record and updates that same record in place
    /// with the job id, status and provider data. Returns false with no status message when the API
    /// is unusable.
    /// </summary>
    private async UniTask<bool> EnqueueCloudVideoRequestAsync(RM_MeshySave.StreamingGeneratedVideo video, string framePath)
    {
        var apiConfig = BuildSetupJobApiConfig();
        if (!RM_CloudAituberSetupJobService.CanUseSetupJobApi(apiConfig))
        {
            return false;
        }

        try
        {
            // A blank label falls back to the localized default, and a duration of zero or less is
            // sent as 5 seconds. The same frame path is passed in both frame positions.
            var job = await RM_CloudAituberSetupJobService.CreateVideoRequestJobAsync(
                apiConfig,
                ResolveCurrentAituberId(),
                string.IsNullOrWhiteSpace(video.label) ? RM_Loc.T("動画生成") : video.label,
                video.id,
                video.motionPrompt,
                video.usageId,
                video.usageLabel,
                video.usageCustomText,
                video.dialogueText,
                video.lipSync,
                string.Empty,
                1f,
                0f,
                video.durationSec <= 0 ? 5 : video.durationSec,
                framePath,
                framePath,
                _streamingPreviewUi != null ? _streamingPreviewUi.CurrentPresetId : string.Empty,
                CurrentStreamingPresetLabel,
                this.GetCancellationTokenOnDestroy(),
                video.transparentBackground);
            RegisterSetupJob(job);
            // Stores the Backend job id on the video record so that later polling can match
            // results to this entry.
            video.backendJobId = job.jobId;
            video.status = "Running";
            video.stageLabel = string.Empty;
            // Provider fields are copied only when the response already carries result-video data.
            if (job.resultVideo != null)
            {
                video.provider = job.resultVideo.provider;
                video.providerTaskId = job.resultVideo.providerTaskId;
            }
            _streamingPreviewUi?.UpsertGeneratedVideoForExternal(video);
            SetStatus(RM_Loc.T("動画生成をBackendキューに追加しました。"), RM_Loc.T("キュー追加"));
            StartSetupJobPolling();
            return true;
        }
        catch (RM_InsufficientPointsException pointEx)
        {
            Debug.LogWarning($"[VTuberModelCreate] Cloud video request enqueue rejected (insufficient points): {pointEx.Message}");
            // Both failure paths mark the record "QueueFailed" and push it to the preview UI, so
            // the list shows the failure instead of a stuck entry.
            video.status = "QueueFailed";
            _streamingPreviewUi?.UpsertGeneratedVideoForExternal(video);
            RM_PointWallet.ShowInsufficientPointsGuide(pointEx);
            return false;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[VTuberModelCreate] Cloud video request enqueue failed: {ex.Message}");
            video.status = "QueueFailed";
            _streamingPreviewUi?.UpsertGeneratedVideoForExternal(video);
            return false;
        }
    }

    /// <summary>
    /// Checks preconditions in order: sign-in, a non-empty prompt, no background job already
    /// running, a successful character capture, and an available API. Only then is the job created.
    /// Each failed check stops the method and, except for the running-job check, explains the
    /// problem in a popup.
    /// </summary>
    private async UniTaskVoid GenerateBackgroundImageAsync()
    {
        // 背景画像の生成はクレジット消費の生成操作: 未ログインならポップアップを出して行動を止める。
        if (!RM_SignInGate.EnsureSignedIn(RM_Loc.T("背景画像の生成")))
        {
            return;
        }

        // 「背景の内容（プロンプト）」の入力が必須。未入力ならポップアップで案内して中断する。
        var bgPrompt = _backgroundPromptInput != null && _backgroundPromptInput.text != null
            ? _backgroundPromptInput.text.Trim()
            : string.Empty;
        if (string.IsNullOrWhiteSpace(bgPrompt))
        {
            SetStatus(RM_Loc.T("生成する背景の内容を入力してください。"), RM_Loc.T("入力不足"));
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("背景画像を生成できません"),
                RM_Loc.T("背景の内容（プロンプト）を入力してから、もう一度生成ボタンを押してください。"),
                RM_Loc.T("背景画像生成"));
            return;
        }
        // Only one background job may run at a time. The id is set after a successful enqueue and
        // cleared when its result is imported.
        if (!string.IsNullOrWhiteSpace(_activeBackgroundImageJobId))
        {
            SetStatus(RM_Loc.T("背景画像は現在生成中です。完了してから次を生成してください。"), RM_Loc.T("生成中"));
            return;
        }

        SetStatus(RM_Loc.T("背景生成用にキャラをグリーン背景で撮影しています。"), RM_Loc.T("撮影中"));
        // Captures the character in front of a green screen and writes a reference PNG and a mask
        // PNG. Both paths are sent along with the prompt.
        if (!TryBuildBackgroundReferenceImages(out var referencePath, out var maskPath))
        {
            SetStatus(RM_Loc.T("背景生成用のキャラ撮影に失敗しました。配信プレビューを読み込んでから再度お試しください。"), RM_Loc.T("撮影失敗"));
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("背景画像を生成できません"),
                RM_Loc.T("キャラの撮影に失敗しました。配信プレビューにキャラを読み込んでから、もう一度生成ボタンを押してください。"),
                RM_Loc.T("背景画像生成"));
            return;
        }

        var apiConfig = BuildSetupJobApiConfig();
        if (!RM_CloudAituberSetupJobService.CanUseSetupJobApi(apiConfig))
        {
            SetStatus(RM_Loc.T("Backend へ接続できないため背景画像を生成できません。"), RM_Loc.T("接続なし"));
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("背景画像を生成できません"),
                RM_Loc.T("Backend との接続を確認してから、もう一度生成ボタンを押してください。"),
                RM_Loc.T("背景画像生成"));
            return;
        }

        try
        {
            var job = await RM_CloudAituberSetupJobService.CreateBackgroundImageJobAsync(
                apiConfig,
                ResolveCurrentAituberId(),
                bgPrompt,
                this.GetCancellationTokenOnDestroy(),
                referencePath,
                maskPath);
            // The active id is recorded only after the job is created. If creation throws, the id
            // stays empty and the user can try again at once.
            _activeBackgroundImageJobId = job.jobId;
            RegisterSetupJob(job);
            StartSetupJobPolling();
            BeginSetupJobBackgroundImageOverlay(job.jobId);
            // The prompt field is cleared only on success, so the user's text survives any failure
            // above.
            if (_backgroundPromptInput != null)
            {
                _backgroundPromptInput.text = string.Empty;
            }
            SetStatus(RM_Loc.T("背景画像生成をBackendキューに追加しました。"), RM_Loc.T("キュー追加"));
        }
        catch (RM_InsufficientPointsException pointEx)
        {
            Debug.LogWarning($"[VTuberModelCreate] Background image job rejected (insufficient points): {pointEx.Message}");
            RM_PointWallet.ShowInsufficientPointsGuide(pointEx);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[VTuberModelCreate] Background image job create failed: {ex.Message}");
            ShowGenerationFailurePopup(RM_Loc.T("背景画像生成"), RM_Loc.T("背景画像の生成に失敗しました。少し時間を置いて、もう一度生成してください。"));
        }
    }

    /// <summary>
    /// Produces the background reference and mask files from a green-screen capture of the
    /// streaming preview. Both out paths are empty on any failure. Every texture and render texture
    /// created here is released in the finally block, because only the written PNG files are needed
    /// afterwards.
    /// </summary>
    private bool TryBuildBackgroundReferenceImages(out string referenceImagePath, out string maskImagePath)
    {
        referenceImagePath = string.Empty;
        maskImagePath = string.Empty;
        if (_streamingPreviewUi == null) return false;

        var playerBackPath = _streamingPreviewUi.CaptureGreenScreenCharacterFramePng();
        if (string.IsNullOrWhiteSpace(playerBackPath) || !File.Exists(playerBackPath))
        {
            return false;
        }

        Texture2D playerBack = null;
        Texture2D reference = null;
        Texture2D mask = null;
        RenderTexture temporary = null;
        try
        {
            // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the PNG's
            // real dimensions.
            playerBack = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!playerBack.LoadImage(File.ReadAllBytes(playerBackPath)))
            {
                return false;
            }

            temporary = RenderTexture.GetTemporary(BackgroundReferenceWidth, BackgroundReferenceHeight, 0, RenderTextureFormat.ARGB32);
            // Blit scales the captured frame to the reference size, whatever resolution the
            // capture was taken at.
            Graphics.Blit(playerBack, temporary);
            // ReadPixels reads from the active render texture, so the temporary one is made active
            // and the previous target is put back afterwards.
            var previousTarget = RenderTexture.active;
            RenderTexture.active = temporary;
            reference = new Texture2D(BackgroundReferenceWidth, BackgroundReferenceHeight, TextureFormat.RGBA32, false);
            reference.ReadPixels(new Rect(0f, 0f, 1536f, 864f), 0, 0);
            reference.Apply(false, false);
            RenderTexture.active = previousTarget;

            // The mask is built from the scaled reference, so both files have the same dimensions.
            mask = BuildCharacterMaskTexture(reference);
            var directory = Path.Combine(Application.persistentDataPath, "meshy", "generated_backgrounds");
            Directory.CreateDirectory(directory);
            // Both files share one second-resolution timestamp, which pairs them and keeps them
            // apart from earlier captures.
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            referenceImagePath = Path.Combine(directory, $"background_reference_{stamp}.png");
            maskImagePath = Path.Combine(directory, $"background_reference_mask_{stamp}.png");
            File.WriteAllBytes(referenceImagePath, reference.EncodeToPNG());
            File.WriteAllBytes(maskImagePath, mask.EncodeToPNG());
            return true;
        }
        catch (Exception ex)
        {
            // On failure, the out paths are reset because they may already have been assigned
            // before a write threw.
            Debug.LogWarning($"[VTuberModelCreate] 背景生成用参照画像の作成に失敗しました: {ex.Message}");
            referenceImagePath = string.Empty;
            maskImagePath = string.Empty;
            return false;
        }
        finally
        {
            if (temporary != null) RenderTexture.ReleaseTemporary(temporary);
            if (playerBack != null) Destroy(playerBack);
            if (reference != null) Destroy(reference);
            if (mask != null) Destroy(mask);
        }
    }

    /// <summary>
    /// Marks green-screen pixels as opaque white and all other pixels, meaning the character, as
    /// transparent black. The mask is returned at the reference's size, and the caller owns it and
    /// must destroy it.
    /// </summary>
    private static Texture2D BuildCharacterMaskTexture(Texture2D reference)
    {
        var source = reference.GetPixels32();
        var output = new Color32[source.Length];
        for (var i = 0; i < source.Length; i++)
        {
            var c = source[i];
            // A pixel counts as screen green when its green channel exceeds 128 and beats both red
            // and blue by more than 76. For example, (40, 200, 60) passes because 200 > 116 and
            // 200 > 136, while (120, 150, 100) fails. The byte sums are promoted to int, so adding
            // 76 cannot wrap around.
            var greenScreen = c.g > 128 && c.g > c.r + 76 && c.g > c.b + 76;
            output[i] = greenScreen
                ? new Color32(255, 255, 255, 255)
                : new Color32(0, 0, 0, 0);
        }
        var mask = new Texture2D(reference.width, reference.height, TextureFormat.RGBA32, false);
        mask.SetPixels32(output);
        mask.Apply(false, false);
        return mask;
    }

    /// <summary>
    /// Imports one finished background job into the saved background presets. It acts only on a
    /// succeeded "BackgroundImage" job that has a result URL and has not been imported yet. The job
    /// id is added to the imported set only after the preset is saved or is found to exist already,
    /// so any earlier failure leaves the job to be retried on the next poll.
    /// </summary>
    private async UniTask TryImportCompletedBackgroundImageJobAsync(RM_CloudAituberSetupJob job)
    {
        if (job == null ||
            !string.Equals(job.kind, "BackgroundImage", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(job.status, "Succeeded", StringComparison.OrdinalIgnoreCase) ||
            job.resultImage == null ||
            string.IsNullOrWhiteSpace(job.resultImage.url) ||
            _importedSetupJobIds.Contains(job.jobId))
        {
            return;
        }

        // 既にプリセット一覧に取り込まれている背景は完了済みにするだけにする。
        var presets = RM_MeshySave.LoadGeneratedBackgroundPresets();
        // A preset whose trimmed job id matches case-insensitively means the image was already
        // saved, so the job is only marked as imported.
        if (presets.Any(x => x != null &&
                             !string.IsNullOrWhiteSpace(x.backendJobId) &&
                             string.Equals(x.backendJobId.Trim(), job.jobId, StringComparison.OrdinalIgnoreCase)))
        {
            _importedSetupJobIds.Add(job.jobId);
            return;
        }

        // ダウンロードが失敗した場合は「完了済み」に入れずポーリングに任せて再試行する。
        string imagePath;
        try
        {
            imagePath = await RM_RuntimeImageIO.DownloadImageFileAsync(
                job.resultImage.url,
                RM_RuntimeImageIO.EnsureDirectory(Path.Combine("meshy", "generated_backgrounds")),
                "background_" + job.jobId,
                this.GetCancellationTokenOnDestroy());
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[VTuberModelCreate] 生成背景画像のダウンロードに失敗しました: {ex.Message}");
            return;
        }

        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            Debug.LogWarning($"[VTuberModelCreate] 生成背景画像のローカル保存に失敗しました。次回ポーリングで再試行します: {job.jobId}");
            return;
        }

        var backgroundPrompt = job.request != null ? job.request.backgroundPrompt : string.Empty;
        // The label is the prompt with its whitespace collapsed, or null when there is no prompt.
        var label = string.IsNullOrWhiteSpace(backgroundPrompt)
            ? null
            : System.Text.RegularExpressions.Regex.Replace(backgroundPrompt.Trim(), @"\s+", " ");
        var preset = RM_MeshySave.AddGeneratedBackgroundPreset(label, imagePath, backgroundPrompt, job.jobId);
        if (preset == null)
        {
            Debug.LogWarning($"[VTuberModelCreate] 生成背景プリセットの保存に失敗しました: {job.jobId}");
            return;
        }

        _importedSetupJobIds.Add(job.jobId);
        // Clearing the active id here is what lets the user start the next background generation.
        if (string.Equals(_activeBackgroundImageJobId, job.jobId, StringComparison.OrdinalIgnoreCase))
        {
            _activeBackgroundImageJobId = string.Empty;
        }

        if (_streamingPreviewUi != null)
        {
            _streamingPreviewUi.AddGeneratedBackgroundPresetForExternal(preset.id, preset.label, preset.imagePath);
        }
        RefreshStreamingSettingsUi();
        SetStatus(RM_Loc.T("生成した背景を背景プリセットに追加しました。"), RM_Loc.T("背景追加"));
    }

    /// <summary>
    /// Returns null when there is no generation controller, and every caller passes the result
    /// straight to CanUseSetupJobApi. The editor admin adjustment is applied only to a non-null
    /// config.
    /// </summary>
    private RM_CloudStreamingApiConfig BuildSetupJobApiConfig()
    {
        var config = generationController != null ? generationController.BuildCloudApiConfig() : null;
        if (config != null)
        {
            RM_CloudAituberCharacterService.ApplyEditorAdminUserApiIfNeeded(config);
        }
        return config;
    }

    /// <summary>
    /// Skips the refresh when no config or base URL is available. Cancellation, such as when the
    /// object is destroyed, is swallowed.
    /// </summary>
    private async UniTaskVoid RefreshPointWalletCacheAsync()
    {
        try
        {
            var config = generationController != null ? generationController.BuildCloudApiConfig() : null;
            if (config == null || string.IsNullOrWhiteSpace(config.baseUrl)) return;
            await RM_PointWallet.RefreshAsync(config, this.GetCancellationTokenOnDestroy());
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>ポイントショップ UI を初期化する。</summary>
    private void InitializePointShopUi()
    {
        // ポイントウォレットの状態変化を購買ボタンの表示へ反映する
        RM_PointWallet.BalanceUpdated -= HandlePointBalanceUpdated;
        // Removing the handler first keeps repeated initialization from subscribing it twice.
        RM_PointWallet.BalanceUpdated += HandlePointBalanceUpdated;

        // 動画尺の変更は秒数から引く動画生成の消費額へ反映する
        if (streamingVideoDurationDropdown != null)
        {
            // Remove-then-add here likewise keeps exactly one duration listener attached.
            streamingVideoDurationDropdown.onValueChanged.RemoveListener(HandleVideoDurationChanged);
            streamingVideoDurationDropdown.onValueChanged.AddListener(HandleVideoDurationChanged);
        }

        // -1 marks a balance that has not been fetched yet and is shown as a dash.
        UpdatePointBalanceText(RM_PointWallet.HasBalance ? RM_PointWallet.Balance : -1);
        UpdatePointCostLabelsAndGating();
    }

    public void OpenShop()
    {
        if (!RM_SignInGate.EnsureSignedIn(RM_Loc.T("ポイントの購入")))
        {
            return;
        }
        if (shopController == null)
        {
            // Opening the shop requires sign-in first, then an assigned shop controller. Without
            // one, only a warning is logged.
            Debug.LogWarning("[VTuberModelCreate] shopController が未設定です。シーン再生成を確認してください。");
            return;
        }
        shopController.Open();
    }

    private void HandlePointBalanceUpdated(int balance)
    {
        UpdatePointBalanceText(balance);
        UpdatePointCostLabelsAndGating();
        // A balance change also refreshes the generation buttons, while a duration change only
        // recomputes costs.
        RefreshGenerationButtons();
    }

    private void HandleVideoDurationChanged(int _)
    {
        UpdatePointCostLabelsAndGating();
    }

    private void UpdatePointBalanceText(int balance)
    {
        if (pointBalanceText != null)
        {
            // Any balance of zero or more is shown with thousands separators. A negative value
            // shows the placeholder.
            pointBalanceText.text = balance >= 0 ? RM_Loc.T("ポイント: {0:N0} pt", balance) : RM_Loc.T("ポイント: —");
        }
    }

    /// <summary>残高が cost 以上かを判定する（残高未取得時は不明として扱い、サーバー側の判定に委ねる）。</summary>
    private static bool HasEnoughPoints(int cost)
    {
        // With an unknown balance the button stays enabled and the server decides. For example, a
        // known balance of 150 against a cost of 200 gives false.
        return !RM_PointWallet.HasBalance || RM_PointWallet.Balance >= cost;
    }

    /// <summary>生成・作り直しボタンの消費額表示と、残高不足時の無効化を反映する。</summary>
    private void UpdatePointCostLabelsAndGating()
    {
        // Sets every cost label first and then gates only the expression, video, background and
        // image buttons. The retexture and resume buttons get labels but are not disabled here.
        RefreshGenerationStartLabel();

        // retexture は状態連動: 通常は 200 pt、元に戻せる状態では 0 pt。
        if (_canRevertRetexture)
        {
            ApplyCostLabel(retextureModelButton, RM_Loc.T("元のテクスチャに戻す"), 0);
        }
        else
        {
            ApplyCostLabel(retextureModelButton, RM_Loc.T("テクスチャを書き直す"), 200);
        }
        // 再開はチェックポイントがあれば 0 pt、無ければ 800 pt。
        ApplyCostLabel(resumeButton, RM_Loc.T("途中から再開"), generationController != null && generationController.HasCloudGenerationCheckpoint() ? 0 : 800);

        // 表情生成 / 再生成
        ApplyCostLabel(generateExpressionButton, RM_Loc.T("表情を生成"), 200);
        ApplyCostLabel(regenerateExpressionButton, RM_Loc.T("選択表情を再生成"), 200);

        // 動画保存（生成形式保存）: 選択動画の尺から消費額を求める
        int saveCost = 85 * ResolveStreamingVideoDurationSec();
        // The video cost grows with duration at 85 points per second. If the resolved duration is
        // 5 seconds, both the label and the gate use 425.
        ApplyCostLabel(streamingSaveVideoRequestButton, RM_Loc.T("動画を生成"), saveCost);

        // 背景生成
        ApplyCostLabel(_generateBackgroundButton, RM_Loc.T("背景を生成"), 60);

        // 画像生成（特徴から画像生成）
        ApplyCostLabel(generateImageButton, RM_Loc.T("特徴から画像生成"), 25);

        // 残高不足なら生成ボタンを押せなくする
        if (generateExpressionButton != null) generateExpressionButton.interactable = HasEnoughPoints(200);
        if (regenerateExpressionButton != null) regenerateExpressionButton.interactable = HasEnoughPoints(200);
        if (streamingSaveVideoRequestButton != null) streamingSaveVideoRequestButton.interactable = HasEnoughPoints(saveCost);
        if (_generateBackgroundButton != null) _generateBackgroundButton.interactable = HasEnoughPoints(60);
        if (generateImageButton != null) generateImageButton.interactable = HasEnoughPoints(25);

        // Voice-related buttons are labeled and gated separately, after these.
        UpdateVoicePointCostLabelsAndGating();
    }

}
