/*
 * Builds and runs a full-screen overlay popup for a cloud generation job that has stopped, with
 * one of three layouts: a notice that manual placement was interrupted, a transient-failure screen
 * that offers to resume now, or a support screen that shows a support ID and saves the job before
 * an optional contact form. ShowAsync creates the object, calls Build, logs telemetry, fetches the
 * support ID for the support layout, then waits until a button handler sets finished. The handlers
 * share the job and the sending/finished flags, and pendingJson keeps one save payload across
 * retries. The result is false only after a successful transient resume.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 生成がサポート表示になった直後に表示する遷移点（進行中ポップアップは閉じた後）。
/// 3Dモデルは閉じられないようフルスクリーン。サポートIDは自動で読み込み表示し、新規発行は行わない。
/// </summary>
public sealed class RM_GenerationSupportPopup : MonoBehaviour
{
    RM_CloudStreamingApiConfig config;
    RM_CloudAituberGenerationJob job;
    CancellationToken token;
    /// <summary>
    /// Any status other than "AwaitingSupport" is treated as a stop in model connection, so the
    /// code reads job.manualPlacement instead of supportFailure.
    /// </summary>
    bool IsGeneralSupport => job.status == "AwaitingSupport";
    /// <summary>
    /// Requires general support, a resumable job and exactly this failure code; it selects the
    /// resume layout and skips the support ID lookup.
    /// </summary>
    bool IsTransient => IsGeneralSupport && job.supportCanResume && job.supportFailure?.code == "transient-infrastructure-failure";
    /// <summary>
    /// May be null; telemetry falls back to "connect" and the copied text falls back to job.stage.
    /// </summary>
    string FailureStage => IsGeneralSupport ? job.supportFailure?.stage : job.manualPlacement?.failure?.stage;
    TMP_Text supportLabel, notice;
    Button contactButton, closeButton;
    /// <summary>
    /// Serialized save action, built once and resent unchanged after a communication failure; only
    /// a 409 clears it.
    /// </summary>
    string pendingJson;
    /// <summary>
    /// sending blocks overlapping requests, finished ends the wait in ShowAsync, and resumed makes
    /// ShowAsync return false.
    /// </summary>
    bool sending, finished, resumed;

    public static async UniTask<bool> ShowAsync(
        RM_CloudStreamingApiConfig config,
        RM_CloudAituberGenerationJob job,
        CancellationToken ct)
    {
        // The finally block destroys root even when Build, telemetry or the wait throws, including
        // on cancellation.
        var root = new GameObject("GenerationSupport", typeof(RectTransform));
        var view = root.AddComponent<RM_GenerationSupportPopup>();
        view.config = config; view.job = job; view.token = ct;
        try
        {
            view.Build();
            // The interrupted layout logs no telemetry and fetches no support ID; its Close button
            // goes through SaveAndCloseAsync, which only sets finished.
            if (!view.IsGeneralSupport && job.manualPlacement?.IsInterrupted == true)
            {
                await UniTask.WaitUntil(
                    () => view.finished, cancellationToken: ct);
                return true;
            }
            var failure = job.manualPlacement?.failure;
            RM_Telemetry.TrackWarning(
                view.IsGeneralSupport
                    ? "generation.support_shown"
                    : "generation.connection_support_shown",
                ("jobId", job.jobId), ("aituberId", job.aituberId),
                ("stage", view.FailureStage ?? "connect"),
                ("code",
                    view.IsGeneralSupport ? job.supportFailure?.code :
                    string.IsNullOrWhiteSpace(failure?.code)
                        ? "neck-boundary-unavailable" : failure.code),
                ("variant", view.IsTransient ? "transient" : "support"));
            // Only the support layout creates supportLabel, so the transient layout skips the
            // lookup.
            if (!view.IsTransient) await view.RefreshSupportIdAsync();
            await UniTask.WaitUntil(() => view.finished, cancellationToken: ct);
            // If ct is cancelled, WaitUntil throws OperationCanceledException to the caller after
            // the popup is destroyed.
            return !view.resumed;
        }
        finally { UnityEngine.Object.Destroy(root); }
    }

    /// <summary>相対位置（0〜1）指定の子要素を作る。</summary>
    static RectTransform Box(Transform parent, string name, Vector2 min, Vector2 max)
    {
        var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = min; rt.anchorMax = max;
        // Zero offsets make the rect span exactly the anchor fractions; for example, min (0.1,
        // 0.06) and max (0.9, 0.94) cover 80% of the parent's width and 88% of its height.
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        return rt;
    }

    static TMP_Text Label(Transform parent, string name, string text, Vector2 min, Vector2 max, float size)
    {
        var t = Box(parent, name, min, max).gameObject.AddComponent<TextMeshProUGUI>();
        // Falls back to the TMP default font when the resource cannot be loaded.
        t.font = Resources.Load<TMP_FontAsset>("Fonts & Materials/irohamaru-Medium SDF") ?? TMP_Settings.defaultFontAsset;
        t.text = text; t.fontSize = size; t.color = Color.white;
        t.alignment = TextAlignmentOptions.Center; t.raycastTarget = false;
        // With rich text off, angle brackets in server messages show literally; auto-sizing
        // shrinks text down to 80%, so a size of 25 can range from 20 to 25.
        t.richText = false; t.enableAutoSizing = true;
        t.fontSizeMin = size * 0.8f; t.fontSizeMax = size;
        return t;
    }

    Button AddButton(Transform parent, string name, string text, Vector2 min, Vector2 max,
                     bool contact, Action onClick = null)
    {
        var box = Box(parent, name, min, max);
        // Primary (contact or resume) buttons are teal and the others are slate.
        box.gameObject.AddComponent<Image>().color = contact
            ? new Color(0.16f, 0.49f, 0.44f) : new Color(0.22f, 0.28f, 0.36f);
        var button = box.gameObject.AddComponent<Button>();
        Label(box, "Label", text, new Vector2(0.04f, 0.05f), new Vector2(0.96f, 0.95f), 25);
        // Without onClick, a click saves and then opens the contact form when contact is true, or
        // saves and closes when it is false.
        button.onClick.AddListener(() =>
        { if (onClick != null) onClick(); else SaveAndCloseAsync(contact).Forget(); });
        return button;
    }

    void Build()
    {
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // 32767 is the highest sorting order, so this canvas draws above the others; the
        // full-screen Image below, with the raycaster, takes every click so the UI underneath
        // cannot be used.
        canvas.sortingOrder = 32767;
        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Layout fractions are scaled against a 1600×900 reference screen.
        scaler.referenceResolution = new Vector2(1600, 900);
        gameObject.AddComponent<GraphicRaycaster>();
        gameObject.AddComponent<Image>().color = new Color(0.025f, 0.035f, 0.05f, 0.93f);

        var panel = Box(transform, "Panel", new Vector2(0.1f, 0.06f), new Vector2(0.9f, 0.94f));
        panel.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.13f, 0.17f);
        // Layout choice follows the same order as ShowAsync: interrupted placement first, then
        // transient, then support.
        if (!IsGeneralSupport && job.manualPlacement?.IsInterrupted == true)
        {
            Label(panel, "Title", RM_Loc.T("生成を一時保存しました"), new Vector2(0.05f, 0.76f), new Vector2(0.95f, 0.93f), 32);
            Label(panel, "Guidance", RM_Loc.T("サーバーの停止により生成を中断しました。モデルと調整結果は保存されています。\n「3D生成を再開」から、保存した工程を再開できます。"), new Vector2(0.08f, 0.30f), new Vector2(0.92f, 0.70f), 25);
            closeButton = AddButton(panel, "Close", RM_Loc.T("閉じる"), new Vector2(0.25f, 0.08f), new Vector2(0.75f, 0.23f), false);
            return;
        }

        if (IsTransient)
        {
            Label(panel, "Title", RM_Loc.T("一時的な障害で生成が止まりました"), new Vector2(0.05f, 0.86f), new Vector2(0.95f, 0.97f), 32);
            Label(panel, "Guidance", RM_Loc.T(
                "サーバーまたは生成サービスとの通信が一時的に途切れたため、" +
                "生成を一時停止しました。生成途中のデータは保存されています。\n" +
                "「今すぐ再開」で保存した工程から続きを実行します。ポイントは再開に引き継ぎます。\n" +
                "続けて止まる場合は、少し時間をおいてから再開してください。"), new Vector2(0.06f, 0.60f), new Vector2(0.94f, 0.86f), 25);
            Label(panel, "Cause", RM_Loc.T("停止した理由：{0}", StopReason()), new Vector2(0.06f, 0.44f), new Vector2(0.94f, 0.60f), 21);
            Label(panel, "ModelId", RM_Loc.T("モデルID：{0}\n生成ジョブID：{1}", job.aituberId ?? "-", job.jobId ?? "-"), new Vector2(0.06f, 0.30f), new Vector2(0.94f, 0.44f), 23);
            notice = Label(panel, "Notice", RM_Loc.T("「あとで再開」を選ぶと、あとから「3D生成を再開」で続きを実行できます。"), new Vector2(0.06f, 0.16f), new Vector2(0.94f, 0.28f), 20);
            contactButton = AddButton(panel, "ResumeNow", RM_Loc.T("今すぐ再開"), new Vector2(0.05f, 0.04f), new Vector2(0.49f, 0.14f), true, () => ResumeNowAsync().Forget());
            closeButton = AddButton(panel, "ResumeLater", RM_Loc.T("あとで再開"), new Vector2(0.51f, 0.04f), new Vector2(0.95f, 0.14f), false);
            return;
        }

        Label(panel, "Title", IsGeneralSupport ? RM_Loc.T("生成処理で停止しました") : RM_Loc.T("モデルの接続処理で停止しました"), new Vector2(0.05f, 0.88f), new Vector2(0.95f, 0.98f), 32);
        Label(panel, "Guidance", RM_Loc.T("生成途中のデータを保持しています。下のボタンからお問い合わせください。\n" +
                      "サポートID・モデルID・停止工程がフォームに自動入力されます。\n" +
                      "対応完了後、保存した工程から再開できます。ポイントは再開に引き継ぎます。"), new Vector2(0.06f, 0.67f), new Vector2(0.94f, 0.88f), 25);
        Label(panel, "Cause", RM_Loc.T("停止した理由：{0}", StopReason()), new Vector2(0.06f, 0.48f), new Vector2(0.94f, 0.66f), 21);
        Label(panel, "ModelId", RM_Loc.T("モデルID：{0}\n生成ジョブID：{1}", job.aituberId ?? "-", job.jobId ?? "-"), new Vector2(0.06f, 0.35f), new Vector2(0.94f, 0.48f), 23);
        supportLabel = Label(panel, "SupportId", "", new Vector2(0.06f, 0.27f), new Vector2(0.71f, 0.35f), 22);
        var copyButton = AddButton(panel, "CopyIds", RM_Loc.T("IDをコピー"), new Vector2(0.72f, 0.27f), new Vector2(0.94f, 0.35f), false);
        // Drops the default save handler that AddButton attached, so this button only copies.
        copyButton.onClick.RemoveAllListeners();
        copyButton.onClick.AddListener(() =>
        {
            // Reads RM_SupportId.Current at click time, so an ID that arrives after the popup
            // opened is still included.
            GUIUtility.systemCopyBuffer = RM_Loc.T("サポートID：{0}", RM_SupportId.Current ?? "-") + "\n" +
                RM_Loc.T("モデルID：{0}\n生成ジョブID：{1}", job.aituberId ?? "-", job.jobId ?? "-") + "\n" +
                RM_Loc.T("停止工程：{0}", FailureStage ?? job.stage ?? "-");
            notice.text = RM_Loc.T("問い合わせ用のIDをコピーしました。");
        });
        notice = Label(panel, "Notice", RM_Loc.T("画像・モデル・設定を保存し、対応を待つことができます。"), new Vector2(0.06f, 0.15f), new Vector2(0.94f, 0.25f), 20);
        contactButton = AddButton(panel, "SaveAndContact", RM_Loc.T("一時保存して問い合わせ"), new Vector2(0.05f, 0.04f), new Vector2(0.49f, 0.14f), true);
        closeButton = AddButton(panel, "SaveAndClose", RM_Loc.T("一時保存して閉じる"), new Vector2(0.51f, 0.04f), new Vector2(0.95f, 0.14f), false);
        // Shows the "fetching" placeholder until RefreshSupportIdAsync fills in the ID.
        UpdateSupportId();
    }

    string StopReason()
    {
        // General support uses the failure message; connection stops use the placement warning.
        var raw = IsGeneralSupport ? job.supportFailure?.message
            : job.manualPlacement?.warning;
        if (string.IsNullOrWhiteSpace(raw) && IsGeneralSupport) raw = job.error;
        // An empty reason stays empty for general support and becomes the neck-surface message
        // otherwise; moderation messages pass through unchanged, and others are localized with
        // FallbackReason as the default.
        raw = string.IsNullOrWhiteSpace(raw)
            ? (IsGeneralSupport ? "" : RM_Loc.T("首の接続面を検出できていません。"))
            : (RM_CloudAituberGenerationService.IsModerationBlockedMessage(raw)
                ? raw : RM_Loc.TServerMessage(raw, FallbackReason()));
        raw = RM_CloudAituberGenerationService.SanitizeUserFacingCloudError(raw ?? "");
        // Longer reasons are cut off; for example, 400 characters become the first 350 plus an
        // ellipsis.
        return raw.Length <= MaxReasonLength ? raw : raw.Substring(0, MaxReasonLength) + "…";
    }

    const int MaxReasonLength = 350;

    /// <summary>停止工程から再開し、その場で結果を確認する。</summary>
    async UniTask ResumeNowAsync()
    {
        // Ignores clicks while a request is running or after the popup has finished.
        if (sending || finished) return;
        sending = true;
        contactButton.interactable = closeButton.interactable = false;
        notice.text = RM_Loc.T("再開しています…");
        try
        {
            var resumedJob = await RM_CloudAituberGenerationService.ResumeSupportedGenerationAsync(config, job, token);
            // Counts as resumed only when the returned job has left "AwaitingSupport".
            if (resumedJob != null && resumedJob.status != "AwaitingSupport")
            {
                RM_Telemetry.Track("generation.support_transient_resumed",
                    ("jobId", job.jobId), ("stage", FailureStage ?? job.stage));
                job = resumedJob; resumed = true; finished = true;
            }
            else
            {
                // Keeps the newer job so a later save uses its current supportRevision.
                if (resumedJob != null) job = resumedJob;
                notice.text = RM_Loc.T("再開できませんでした。少し時間をおいて、もう一度お試しください。");
            }
        }
        catch (OperationCanceledException) { return; }
        catch (InvalidOperationException e) { notice.text = e.Message; }
        catch (Exception)
        {
            notice.text = RM_Loc.T("再開を確認できませんでした。保存済みの工程は残っています。" +
                          "通信を確認して、もう一度再開してください。");
        }
        finally
        {
            sending = false;
            // Unity's overloaded null check skips touching buttons once the popup is destroyed;
            // after success the buttons stay disabled.
            if (this != null && !finished)
                contactButton.interactable = closeButton.interactable = true;
        }
    }

    string FallbackReason()
    {
        // Picks the default text for a general-support stop from its failure code, with a generic
        // message for unknown codes.
        if (IsGeneralSupport)
            return job.supportFailure?.code switch
            {
                "transient-infrastructure-failure" => RM_Loc.T("サーバーまたは生成サービスとの通信が一時的に途切れました。"),
                "provider-rejected-input" => RM_Loc.T("生成サービスが入力を受け付けませんでした。"),
                _ => RM_Loc.T("生成処理を完了できませんでした。"),
            };
        // Unknown placement codes fall back on connectionBlocked to choose between the
        // surface-not-detected and the generic connection message.
        return job.manualPlacement?.failure?.code switch
        {
            "neck-connect-failed" => RM_Loc.T("首を接続できませんでした。"),
            "neck-trim-failed" => RM_Loc.T("肩・首元を切り分けられませんでした。"),
            "head-reference-unavailable" => RM_Loc.T("頭部の顎と首の位置を特定できませんでした。"),
            _ => job.manualPlacement?.connectionBlocked == true
                ? RM_Loc.T("首の接続面を検出できていません。")
                : RM_Loc.T("首の接続処理を完了できませんでした。"),
        };
    }

    void UpdateSupportId()
    {
        supportLabel.text = string.IsNullOrWhiteSpace(RM_SupportId.Current)
            ? RM_Loc.T("サポートID：取得中…")
            : RM_Loc.T("サポートID：{0}", RM_SupportId.Current);
    }

    async UniTask RefreshSupportIdAsync()
    {
        await RM_SupportId.EnsureAsync(config, token);
        // Stops here on cancellation even if EnsureAsync returned normally.
        token.ThrowIfCancellationRequested();
        UpdateSupportId();
        // Replaces the placeholder when no ID could be obtained, so "fetching" does not stay on
        // screen.
        if (string.IsNullOrWhiteSpace(RM_SupportId.Current))
            supportLabel.text = RM_Loc.T("サポートID：未取得（問い合わせ時に再取得します）");
    }

    /// <summary>
    /// サーバーの状態を確認し、保存できた場合だけ閉じる。通信失敗時は再試行できるよう
    /// 同じ操作IDを保持する。保存の失敗・未完了でフォームを開かない。
    /// </summary>
    async UniTask SaveAndCloseAsync(bool contact)
    {
        if (sending || finished) return;
        // An interrupted placement closes without any server call.
        if (!IsGeneralSupport && job.manualPlacement?.IsInterrupted == true) { finished = true; return; }
        sending = true;
        contactButton.interactable = closeButton.interactable = false;
        notice.text = RM_Loc.T("保存状態を確認中…");
        // Captures the job before any reload, so the contact form describes the job as it was when
        // it stopped.
        var inquiryJob = job;
        try
        {
            if (contact)
            {
                // Contacting needs a support ID; returning early sends nothing, and finally
                // re-enables the buttons.
                await RefreshSupportIdAsync();
                if (string.IsNullOrWhiteSpace(RM_SupportId.Current))
                {
                    notice.text = RM_Loc.T("サポートIDを取得できませんでした。通信を確認して再試行するか、一時保存して閉じてください。");
                    return;
                }
            }
            var placement = job.manualPlacement;
            // 操作本文も操作IDも保存成功まで変えない（下書きが保存IDに差し替わると、
            // 本文が変わった保存もサーバーに適用されるため）。
            bool generalSupport = IsGeneralSupport;
            // ??= reuses the earlier payload on retry, so the action ID and revision stay the same
            // until a save succeeds or a 409 clears them.
            pendingJson ??= generalSupport
                ? JsonUtility.ToJson(new RM_GenerationSupportAction
                {
                    revision = job.supportRevision, actionId = Guid.NewGuid().ToString(),
                    action = "save"
                })
                : JsonUtility.ToJson(new RM_ManualPlacementAction
                {
                    revision = placement.revision, actionId = Guid.NewGuid().ToString(),
                    action = "save",
                    transform = placement.transform, headCut = placement.headCut
                });
            // The job ID is URL-escaped, and the path ends in /support or /placement depending on
            // the kind of stop.
            var res = await RM_CloudStreamingClient.PostJsonAsync(config,
                "/app/aituber-generation-jobs/" + Uri.EscapeDataString(job.jobId) +
                (generalSupport ? "/support" : "/placement"), pendingJson, token);
            if (!res.ok)
            {
                if (res.statusCode == 409)
                {
                    // 別の操作反映済み。最新の状態を読み直して下書きを破棄する。
                    // IDが消えていないか・委任済みでないかを確認せずに閉じない。
                    var latest = await RM_CloudAituberGenerationService.GetGenerationJobAsync(config, job.jobId, token);
                    // Throwing sends control to the general catch, which shows the "could not
                    // confirm save" message.
                    if (latest == null || (!generalSupport && latest.manualPlacement == null))
                        throw new InvalidOperationException();
                    job = latest;
                    // While the job is still in one of these waiting states the popup stays open;
                    // any other status means another action moved it on.
                    if (job.status != "AwaitingSupport" && job.status != "AwaitingAdjustment" && job.status != "AwaitingConnection")
                    {
                        // 別操作で生成が進んだ（委任の完了など）。
                        if (contact) RM_ContactLink.OpenForGeneration(inquiryJob);
                        finished = true;
                        return;
                    }
                    // Clearing the draft makes the next press build a new payload from the
                    // reloaded revision.
                    pendingJson = null;
                    notice.text = RM_Loc.T("最新の保存状態を読み直しました。もう一度保存ボタンを押してください。");
                    return;
                }
                throw new InvalidOperationException();
            }
            var parsed = JsonUtility.FromJson<RM_CloudAituberGenerationJobResponse>(res.rawBody);
            // Needs an ok response for the same job ID; anything else is treated as an unconfirmed
            // save.
            if (parsed?.ok != true || parsed.job?.jobId != job.jobId)
                throw new InvalidOperationException();
            job = parsed.job;
            if (contact) RM_ContactLink.OpenForGeneration(inquiryJob);
            finished = true;
        }
        catch (OperationCanceledException) { return; }
        catch (Exception)
        {
            notice.text = RM_Loc.T("保存を確認できませんでした。通信を確認して、同じボタンでもう一度お試しください。");
        }
        finally
        {
            sending = false;
            // Buttons are re-enabled even after success, but the finished guard ignores further
            // clicks.
            if (this != null)
                contactButton.interactable = closeButton.interactable = true;
        }
    }
}
