/*
 * Runs a local language model through a separately started llama-server and turns each spoken line
 * into an expression key plus an optional video ID. PrepareInternalAsync first fetches missing
 * assets through RM_LocalAiModelDownloader, then asks RM_LocalAiProcessManager to start the
 * server, and only after that do inference calls get past the IsReady check. The injected
 * expression and video lists feed the system prompt and are also used to check the model's reply.
 * Status changes reach the UI through OnStatusChanged, which SetState raises and Update also
 * raises when download progress or server liveness changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

/// <summary>
/// ローカル LLM を外部バイナリ <c>llama-server</c>（llama.cpp 版）の OpenAI 互換 HTTP API 経由で利用する
/// バックエンド実装です。<br/>
/// サーバーの起動は <see cref="RM_LocalAiProcessManager"/> が担当します。<br/>
/// 公開 API は <see cref="IRM_LocalLanguageModel"/> と同じです。<br/>
/// </summary>
public sealed class RM_LlamaServerLanguageModel : MonoBehaviour, IRM_LocalLanguageModel
{
    /// <summary>
    /// Ready here only means preparation finished; the server can still stop later, which IsReady
    /// reflects without any state change.
    /// </summary>
    public enum EngineState
    {
        /// <summary>初期状態</summary>
        NotPrepared,
        /// <summary>アセット未配置時のダウンロード中</summary>
        Downloading,
        /// <summary>llama-server プロセス起動中</summary>
        StartingServer,
        /// <summary>推論可能</summary>
        Ready,
        /// <summary>エラー</summary>
        Error
    }

    [Header("Settings")]
    [SerializeField] private RM_LocalAiSettings settings;
    [Header("Behavior")]
    [SerializeField] private bool autoPrepareOnStart = true;
    /// <summary>
    /// When false, missing or reseed-needing assets send preparation straight to Error instead of
    /// starting a download.
    /// </summary>
    [SerializeField] private bool autoDownloadMissingAssets = true;
    /// <summary>
    /// Turns on logging of every request body and of each reply, cut to 400 characters.
    /// </summary>
    [SerializeField] private bool logDiagnostics;

    [Header("Fallback Expression Keys")]
    [Tooltip("外部から表情キーが注入されない場合の既定セット")]
    [SerializeField] private string[] fallbackExpressionKeys = { "natural", "smile", "angry", "sad", "surprised" };

    /// <summary>
    /// Descriptions longer than this are cut and get "…" added, so a prompt entry's description is
    /// at most 41 characters.
    /// </summary>
    private const int ExpressionDescriptionMaxChars = 40;
    private const int VideoUsageMaxChars = 40;

    private EngineState _state = EngineState.NotPrepared;
    private string _lastError = string.Empty;
    private string _downloadStatusText = string.Empty;

    /// <summary>
    /// Not readonly because SetAvailableExpressionKeys swaps in a new list; insertion order is kept
    /// and becomes the prompt order.
    /// </summary>
    private List<string> _availableExpressionKeys = new();
    /// <summary>
    /// Keyed by the trimmed expression key and matched case-insensitively; it holds only keys that
    /// came with a non-blank description.
    /// </summary>
    private readonly Dictionary<string, string> _expressionDescriptions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Deduplicated by ID ignoring case; it drives the video part of the system prompt and the
    /// check on the returned video ID.
    /// </summary>
    private readonly List<(string id, string usage)> _availableVideos = new();

    /// <summary>
    /// Cached so repeated PrepareAsync calls share one run; Preserve lets the same UniTask be
    /// awaited more than once.
    /// </summary>
    private UniTask<bool> _prepareTask;
    private bool _prepareStarted;

    /// <summary>
    /// Combines this component's state with the process manager's live flag, so a server exit after
    /// Ready turns this false.
    /// </summary>
    public bool IsReady => _state == EngineState.Ready && RM_LocalAiProcessManager.IsLlmRunning;
    public EngineState State => _state;
    public string LastError => _lastError;
    public event Action OnStatusChanged;

    /// <summary>
    /// An empty injected list falls back to the inspector set, so prompts and key matching use the
    /// fallback keys in that case.
    /// </summary>
    public IReadOnlyList<string> AvailableExpressionKeys
        => _availableExpressionKeys.Count > 0 ? _availableExpressionKeys : fallbackExpressionKeys;

    public string StatusText
    {
        get
        {
            // In the Ready state the text also reflects IsReady, so a server that stopped after
            // startup shows as stopped, not running.
            return _state switch
            {
                EngineState.Downloading => string.IsNullOrEmpty(_downloadStatusText) ? "準備中" : _downloadStatusText,
                EngineState.StartingServer => "サーバー起動中",
                EngineState.Ready => IsReady ? "動作中" : "サーバー停止中",
                EngineState.Error => "エラー",
                _ => "未準備"
            };
        }
    }

    /// <summary>サーバー状態の変化を UI に伝えるため、毎フレーム監視します。</summary>
    private bool _lastIsReady;

    /// <summary>
    /// A settings asset assigned in the inspector wins; otherwise the shared instance is used.
    /// </summary>
    private RM_LocalAiSettings Settings => settings != null ? settings : RM_LocalAiSettings.Shared;

    private void Start()
    {
        if (autoPrepareOnStart)
        {
            // Fire-and-forget; failures are turned into the Error state inside
            // PrepareInternalAsync, and cancellation is swallowed here.
            PrepareAsync().SuppressCancellationThrow().Forget();
        }
    }

    private void Update()
    {
        // Polls the downloader each frame while downloading and raises OnStatusChanged only when
        // the text changes, e.g. progress 0.456 shows as 46%.
        if (_state == EngineState.Downloading)
        {
            RM_LocalAiModelDownloader.ProgressState progress = RM_LocalAiModelDownloader.State;
            string action = progress.IsSeeding ? "同梱物からコピー中" : "ダウンロード中";
            string next = progress.IsDownloading
                ? $"{action} {Mathf.RoundToInt(progress.OverallProgress01 * 100f)}%（{progress.CurrentItemLabel}）"
                : "準備待ち";
            if (next != _downloadStatusText)
            {
                _downloadStatusText = next;
                OnStatusChanged?.Invoke();
            }
        }

        // Catches Ready flips that come from the server process stopping or starting, which never
        // go through SetState.
        bool isReadyNow = IsReady;
        if (isReadyNow != _lastIsReady)
        {
            _lastIsReady = isReadyNow;
            OnStatusChanged?.Invoke();
        }
    }

    // ------------------------------------------------------------------
    //  注入 — IRM_LocalLanguageModel の契約
    // ------------------------------------------------------------------

    public void SetAvailableExpressions(IEnumerable<(string key, string description)> entries)
    {
        // Clears keys and descriptions first, so a null argument leaves the list empty and
        // AvailableExpressionKeys falls back.
        SetAvailableExpressionKeys(null);
        if (entries == null)
        {
            return;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach ((string key, string description) in entries)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            string trimmed = key.Trim();
            // A duplicate key keeps its first position, but its later non-blank description still
            // overwrites the earlier one below.
            if (seen.Add(trimmed))
            {
                _availableExpressionKeys.Add(trimmed);
            }

            string normalized = NormalizeExpressionDescription(description);
            if (!string.IsNullOrEmpty(normalized))
            {
                _expressionDescriptions[trimmed] = normalized;
            }
        }
    }

    private static string NormalizeExpressionDescription(string description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return string.Empty;
        }

        // Line breaks become spaces so each description stays on its own "- key: description"
        // prompt line.
        return Truncate(description.Replace('\n', ' ').Replace('\r', ' ').Trim(), ExpressionDescriptionMaxChars);
    }

    public void SetAvailableVideos(IEnumerable<(string id, string usage)> videos)
    {
        // Replaces the whole catalog; entries with a blank ID or a blank usage are dropped, and
        // the first of any IDs differing only in case wins.
        _availableVideos.Clear();
        if (videos == null)
        {
            return;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach ((string id, string usage) in videos)
        {
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(usage))
            {
                continue;
            }

            string trimmedId = id.Trim();
            if (!seen.Add(trimmedId))
            {
                continue;
            }

            _availableVideos.Add((trimmedId, NormalizeVideoUsage(usage)));
        }
    }

    /// <summary>
    /// Also wipes descriptions, so calling this after SetAvailableExpressions drops the
    /// descriptions that call set.
    /// </summary>
    public void SetAvailableExpressionKeys(IEnumerable<string> keys)
    {
        _availableExpressionKeys = new List<string>();
        _expressionDescriptions.Clear();
        if (keys == null)
        {
            return;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string key in keys)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            string trimmed = key.Trim();
            if (seen.Add(trimmed))
            {
                _availableExpressionKeys.Add(trimmed);
            }
        }
    }

    // ------------------------------------------------------------------
    //  公開 API
    // ------------------------------------------------------------------

    public UniTask<bool> PrepareAsync(CancellationToken ct = default)
    {
        // While a run is pending or has succeeded the same task is returned; only after an Error
        // does a new call start a fresh attempt.
        if (_prepareStarted && _state != EngineState.Error)
        {
            return _prepareTask;
        }

        _prepareStarted = true;
        // The run is tied to this component's destroy token, so destroying the object cancels
        // download and server startup.
        _prepareTask = PrepareInternalAsync(this.GetCancellationTokenOnDestroy()).Preserve();
        return _prepareTask;
    }

    /// <summary>
    /// Same as PrepareAsync, so waiting also starts preparation if it has not begun.
    /// </summary>
    public UniTask<bool> WaitForReadyAsync(CancellationToken ct = default) => PrepareAsync(ct);

    private async UniTask<bool> PrepareInternalAsync(CancellationToken ct)
    {
        RM_LocalAiSettings s = Settings;

        try
        {
            // Assets are fetched when the LLM files are missing or the seeder reports that a
            // reseed is needed.
            if (!s.IsLlmDownloaded() || RM_LocalAiAssetSeeder.NeedsReseed)
            {
                if (!autoDownloadMissingAssets)
                {
                    SetState(EngineState.Error, "LLM バイナリ/モデルが未配置です");
                    return false;
                }

                SetState(EngineState.Downloading);
                bool downloaded = await RM_LocalAiModelDownloader.DownloadAllAsync(s, false, ct).AsUniTask();
                // Files are checked again after the downloader reports success, so a download that
                // left nothing usable still ends in Error.
                if (!downloaded || !s.IsLlmDownloaded())
                {
                    SetState(EngineState.Error, "LLM アセットの準備に失敗: " + RM_LocalAiModelDownloader.State.LastError);
                    return false;
                }
            }

            SetState(EngineState.StartingServer);
            // On failure the process manager's own error text becomes LastError.
            bool started = await RM_LocalAiProcessManager.EnsureLlmServerRunningAsync(s, ct);
            if (!started)
            {
                SetState(EngineState.Error, RM_LocalAiProcessManager.LlmLastError);
                return false;
            }

            SetState(EngineState.Ready);
            Debug.Log("[LocalAI] LLM エンジン準備完了（llama-server）");
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves the state as it was and sets no error.
            return false;
        }
        catch (Exception e)
        {
            // Any other failure moves to Error, which lets a later PrepareAsync call retry.
            SetState(EngineState.Error, e.Message);
            Debug.LogException(e);
            return false;
        }
    }

    /// <summary>
    /// Guards readiness and empty input, sends one chat request with the full system prompt, and
    /// maps every failure, including cancellation, to a Failure result instead of throwing.
    /// </summary>
    public async UniTask<RM_LocalLlmResult> InferVtuberContextAsync(string userText, string historySummary, CancellationToken ct = default)
    {
        if (!IsReady)
        {
            return RM_LocalLlmResult.Failure("LLM エンジンが Ready ではありません");
        }

        if (string.IsNullOrWhiteSpace(userText))
        {
            return RM_LocalLlmResult.Failure("入力テキストが空です");
        }

        try
        {
            RM_LocalAiSettings s = Settings;
            string raw = await PostChatCompletionAsync(
                BuildSystemPrompt(),
                BuildUserPrompt(userText, historySummary),
                s.llmMaxTokens,
                ct);
            // An HTTP-level success can still yield Failure here when the reply holds no usable
            // JSON or an unknown expression key.
            return ParseResponse(raw);
        }
        catch (OperationCanceledException)
        {
            return RM_LocalLlmResult.Failure("キャンセルされました");
        }
        catch (LlamaRequestException e)
        {
            // Request and parse errors already carry a readable message, so they are returned
            // without an extra warning log.
            return RM_LocalLlmResult.Failure(e.Message);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[LocalAI] LLM 推論失敗: " + e.Message);
            return RM_LocalLlmResult.Failure(e.Message);
        }
    }

    /// <summary>
    /// Sends one request per video and keeps the IDs the model places in category A; the list is
    /// normalized like SetAvailableVideos but _availableVideos is left untouched.
    /// </summary>
    public async UniTask<RM_LocalLlmIdleVideoResult> ClassifyIdleVideosAsync(IReadOnlyList<(string id, string usage)> videos, CancellationToken ct = default)
    {
        if (!IsReady)
        {
            return RM_LocalLlmIdleVideoResult.Failure("LLM エンジンが Ready ではありません");
        }

        var entries = new List<(string id, string usage)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (videos != null)
        {
            foreach ((string id, string usage) in videos)
            {
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(usage))
                {
                    continue;
                }

                string trimmedId = id.Trim();
                if (!seen.Add(trimmedId))
                {
                    continue;
                }

                entries.Add((trimmedId, NormalizeVideoUsage(usage)));
            }
        }

        if (entries.Count == 0)
        {
            // No usable entries means success with an empty list and no request at all.
            return RM_LocalLlmIdleVideoResult.Success(Array.Empty<string>());
        }

        try
        {
            var ids = new List<string>();
            var systemPrompt = BuildIdleClassificationPrompt();
            foreach ((string id, string usage) in entries)
            {
                // Checked between requests so a cancel stops the loop before the next round trip.
                ct.ThrowIfCancellationRequested();

                // Temperature 0 and a 32-token cap keep the single-letter answer short and
                // repeatable; any exception aborts the whole batch and discards IDs already
                // gathered.
                string raw = await PostChatCompletionAsync(
                    systemPrompt,
                    BuildIdleClassificationUserPrompt(usage),
                    32,
                    ct,
                    0f);
                (string category, string headChar) = ParseIdleVideoCategory(raw);
                Debug.Log($"[LocalAI] 無言時分類: id={id} usage={usage} category={category} choice={headChar}");
                if (string.Equals(category, "idle", StringComparison.Ordinal))
                {
                    ids.Add(id);
                }
            }

            return RM_LocalLlmIdleVideoResult.Success(ids);
        }
        catch (OperationCanceledException)
        {
            return RM_LocalLlmIdleVideoResult.Failure("キャンセルされました");
        }
        catch (LlamaRequestException e)
        {
            return RM_LocalLlmIdleVideoResult.Failure(e.Message);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[LocalAI] 無言時動画の分類失敗: " + e.Message);
            return RM_LocalLlmIdleVideoResult.Failure(e.Message);
        }
    }

    /// <summary>
    /// Builds an OpenAI-style chat request with a system and a user message, posts it, and returns
    /// the first choice's content or throws LlamaRequestException.
    /// </summary>
    private async UniTask<string> PostChatCompletionAsync(string systemPrompt, string userPrompt, int maxTokens, CancellationToken ct, float? temperature = null)
    {
        RM_LocalAiSettings s = Settings;
        var request = new ChatRequest
        {
            messages = new[]
            {
                new ChatMessage { role = "system", content = systemPrompt },
                new ChatMessage { role = "user", content = userPrompt }
            },
            temperature = temperature ?? s.llmTemperature,
            max_tokens = maxTokens,
            response_format = new ResponseFormatSpec { type = "json_object" }
        };

        // JsonUtility writes public fields by name, so the DTO field names below must match the
        // API keys such as max_tokens.
        string body = JsonUtility.ToJson(request);
        if (logDiagnostics)
        {
            Debug.Log($"[LocalAI] LLM 送信: {body}");
        }

        string url = s.LlmBaseUrl + "/v1/chat/completions";
        using var unityRequest = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST);
        byte[] payload = Encoding.UTF8.GetBytes(body);
        unityRequest.uploadHandler = new UploadHandlerRaw(payload);
        unityRequest.downloadHandler = new DownloadHandlerBuffer();
        unityRequest.SetRequestHeader("Content-Type", "application/json");
        // The timeout is in whole seconds, taken from settings.
        unityRequest.timeout = s.llmRequestTimeoutSeconds;

        await unityRequest.SendWebRequest().ToUniTask(cancellationToken: ct);

        if (unityRequest.result != UnityWebRequest.Result.Success)
        {
            // The server's reply body is cut to 200 characters so the message stays short.
            throw new LlamaRequestException(
                $"llama-server 応答エラー: {unityRequest.error} {Truncate(unityRequest.downloadHandler?.text, 200)}");
        }

        ChatResponse response;
        try
        {
            // JsonUtility skips fields the DTOs lack, so only choices[].message.content is read.
            response = JsonUtility.FromJson<ChatResponse>(unityRequest.downloadHandler.text);
        }
        catch (Exception e)
        {
            throw new LlamaRequestException("応答 JSON パース失敗: " + e.Message);
        }

        // Only the first choice is used; a missing or blank content is treated as a failed
        // request.
        string content = response?.choices != null && response.choices.Length > 0
            ? response.choices[0].message?.content
            : null;
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new LlamaRequestException("応答に content がありません");
        }

        if (logDiagnostics)
        {
            Debug.Log($"[LocalAI] LLM 受信: {Truncate(content, 400)}");
        }

        return content;
    }

    /// <summary>
    /// Without history the trimmed text is sent alone; otherwise history, latest line and an
    /// instruction to weigh the latest line are joined.
    /// </summary>
    private static string BuildUserPrompt(string userText, string historySummary)
    {
        string current = userText.Trim();
        if (string.IsNullOrWhiteSpace(historySummary))
        {
            return current;
        }

        return "これまでの発話（古い順）:\n" + historySummary.Trim() + "\n\n最新の発話:\n" + current + "\n\n最新の発話を中心に、これまでの流れも踏まえて判断してください。";
    }

    /// <summary>
    /// Lists expression keys as "- key" or "- key: description", adds the video list and video
    /// rules only when videos exist, and ends with the exact JSON shape expected back.
    /// </summary>
    private string BuildSystemPrompt()
    {
        IReadOnlyList<string> expressionKeys = AvailableExpressionKeys;
        var sb = new StringBuilder();
        foreach (string key in expressionKeys)
        {
            sb.Append("- ").Append(key);
            string description = ResolveExpressionDescription(key);
            if (!string.IsNullOrEmpty(description))
            {
                sb.Append(": ").Append(description);
            }
            sb.Append('\n');
        }

        var videoList = new StringBuilder();
        foreach ((string id, string usage) in _availableVideos)
        {
            videoList.Append("- ").Append(id).Append(": ").Append(usage).Append('\n');
        }

        string videoSection = _availableVideos.Count > 0
            ? $"再生できる動画（「ID: 用途」の一覧。用途は配信者が「どんな場面・気分のときに流すか」を自由に書いたもの）:\n{videoList}"
            : string.Empty;

        string videoRules = _availableVideos.Count > 0
            ? "- 動画は、発話の意味・感情・場面が用途に合うときだけ選び、その ID を \"video\" に一字一句そのままコピーすること\n"
            + "- 用途の単語がそのまま発話に出ている必要はない（用途「嬉しい時」なら「やった、最高！」のような発話でも合う）\n"
            + "- 用途は活用形が違うことがある（用途「怒る」と発話「怒りたい」は同じ意味とみなす）\n"
            + "- 用途が「待機」「無言のとき」「何もないとき」のような待機向けの動画は、発話があるときは選ばないこと\n"
            + "- 用途に「再生しない」「使わない」のような意味が書かれた動画は選ばないこと\n"
            + "- 合う動画が無ければ \"video\" は空文字にすること。迷ったら選ばない\n"
            : "- \"video\" は常に空文字にすること\n";

        // The rule to fall back to the first key matches the order of AvailableExpressionKeys.
        return "あなたはVTuber配信の演出アシスタントです。配信者の発話テキストから、キャラクターに適用する表情キーと、再生する動画を決定します。\n"
               + $"利用可能な表情（「キー: 意味」の一覧）:\n{sb}"
               + videoSection
               + "ルール:\n"
               + "- 表情キーは上記リストのキーを1つだけ、一字一句そのままコピーして出すこと（意味の側や短縮形を出さない）\n"
               + "- 発話内容に意味が合う表情を選ぶこと（例: 発話が「にっこり」なら意味が「にっこり笑顔」のキー）\n"
               + "- 合う意味の表情が無い場合だけ先頭のキー（通常状態）を選ぶこと\n"
               + videoRules
               + "- 出力は必ず次の形式のJSONオブジェクトのみとし、説明文やコードフェンスを付けないこと\n"
               + "{\"expression\":\"表情キー\",\"video\":\"動画ID または 空文字\"}";
    }

    /// <summary>
    /// 無言時の再生候補を選ぶときだけ使う分類専用プロンプト。動画1件ごとに1回呼ぶ。
    /// ID は呼び出し側が保持し、モデルには「用途」1件だけを渡して単一文字を返させる。
    /// </summary>
    private static string BuildIdleClassificationPrompt()
    {
        // Six categories are offered but only A leads to an idle pick; F and the rest are sorted
        // apart in ParseIdleVideoCategory.
        return "動画の「用途」を、次のA〜Fのどれに一番近いか1つだけ選んで分類してください。\n"
             + "A: 配信者が黙っていて何も話していない時間（待機、無言、沈黙、暇、何もないとき、ぼんやり、話が途切れたとき、休憩中）\n"
             + "B: 挨拶・お礼（こんにちは、ありがとう、おやすみ、お客さんが来たとき）\n"
             + "C: 感情を表すとき（嬉しい、楽しい、驚き、怒り、悲しい）\n"
             + "D: 何かを話しているとき・特定の話題（ゲーム、料理、雑談、歌）\n"
             + "E: 配信の始まりや終わり（配信開始時、オープニング、エンディング）\n"
             + "F: 再生しない・使わない・オフ\n"
             + "出力はJSONのみ: {\"choice\":\"A〜Fの1文字\"}";
    }

    private static string BuildIdleClassificationUserPrompt(string usage)
    {
        // Only the usage text reaches the model; the ID stays with the caller.
        return "用途「" + usage + "」";
    }

    /// <summary>A〜F の単一文字から「待機カテゴリ扱いするか」の category を導く。</summary>
    private static (string category, string headChar) ParseIdleVideoCategory(string content)
    {
        // Without any JSON object the video counts as topic, with "?" and up to 40 characters of
        // the reply kept for the log.
        string json = ExtractFirstJsonObject(content);
        if (json == null)
        {
            return ("topic", "?" + Truncate(content, 40));
        }

        IdleVideoChoiceJson parsed;
        try
        {
            parsed = JsonUtility.FromJson<IdleVideoChoiceJson>(json);
        }
        catch (Exception)
        {
            return ("topic", "?" + Truncate(json, 40));
        }

        string raw = (parsed?.choice ?? string.Empty).Trim().ToUpperInvariant();
        // After upper-casing, full-width letters from U+FF21 to U+FF26 are mapped to ASCII, e.g.
        // full-width C gives 'A' + 2 = "C".
        if (raw.Length > 0 && raw[0] >= '\uFF21' && raw[0] <= '\uFF26')
        {
            raw = ((char)('A' + (raw[0] - '\uFF21'))).ToString();
        }

        // A prefix check, so a choice such as "A: idle" still counts as A.
        if (raw.StartsWith("A", StringComparison.Ordinal))
        {
            return ("idle", "A");
        }

        if (raw.StartsWith("F", StringComparison.Ordinal))
        {
            return ("never", "F");
        }

        // Letters B to E and anything else count as topic; the first character is kept only for
        // logging.
        return ("topic", raw.Length > 0 ? raw.Substring(0, 1) : "?");
    }

    private static string NormalizeVideoUsage(string usage)
    {
        // Callers pass only non-blank usages; line breaks become spaces and the text is capped at
        // 40 characters plus "…".
        return Truncate(usage.Replace('\n', ' ').Replace('\r', ' ').Trim(), VideoUsageMaxChars);
    }

    /// <summary>
    /// Extracts the first JSON object, requires an expression that resolves to a known key, and
    /// resolves the video leniently, falling back to an empty ID.
    /// </summary>
    private RM_LocalLlmResult ParseResponse(string content)
    {
        string json = ExtractFirstJsonObject(content);
        if (json == null)
        {
            return RM_LocalLlmResult.Failure("content から JSON が抽出できません: " + Truncate(content, 200));
        }

        VtuberContextJson parsed;
        try
        {
            parsed = JsonUtility.FromJson<VtuberContextJson>(json);
        }
        catch (Exception e)
        {
            return RM_LocalLlmResult.Failure("表情 JSON パース失敗: " + e.Message);
        }

        string expression = parsed?.expression?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(expression))
        {
            return RM_LocalLlmResult.Failure("expression が空です");
        }

        string canonical = ResolveExpressionKey(expression);
        if (string.IsNullOrEmpty(canonical))
        {
            return RM_LocalLlmResult.Failure("未知の表情キー: " + expression);
        }

        // Matched against the injected catalog, not the list given to ClassifyIdleVideosAsync.
        string videoId = ResolveVideoIdFrom(parsed?.video, _availableVideos);

        return RM_LocalLlmResult.Success(canonical, string.Empty, string.Empty, videoId);
    }

    /// <summary>
    /// 動画候補から、生成された文字列に対応する ID を解決する。大文字小文字を無視した ID の一致を優先し、
    /// 次に用途文字列の一致を許容する。「ID: 用途」形式の場合はコロンより前で再検索する。
    /// 見つからなければ空文字。
    /// </summary>
    private static string ResolveVideoIdFrom(string video, IReadOnlyList<(string id, string usage)> catalog)
    {
        // Blank input or an empty catalog yields an empty string.
        if (string.IsNullOrWhiteSpace(video) || catalog == null || catalog.Count == 0)
        {
            return string.Empty;
        }

        string candidate = video.Trim();
        string exact = FindVideoId(candidate, catalog);
        if (!string.IsNullOrEmpty(exact))
        {
            return exact;
        }

        // Handles replies that copy the whole list line, e.g. "clip01: happy" finds the colon at 6
        // and retries with "clip01"; a leading colon or none gives up.
        int colonIndex = candidate.IndexOf(':');
        if (colonIndex <= 0)
        {
            return string.Empty;
        }

        return FindVideoId(candidate.Substring(0, colonIndex).Trim(), catalog);
    }

    /// <summary>
    /// All IDs are checked before any usage, so an ID match anywhere beats an earlier usage match;
    /// the catalog's own casing is returned.
    /// </summary>
    private static string FindVideoId(string candidate, IReadOnlyList<(string id, string usage)> catalog)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return string.Empty;
        }

        foreach ((string id, _) in catalog)
        {
            if (string.Equals(id, candidate, StringComparison.OrdinalIgnoreCase))
            {
                return id;
            }
        }

        foreach ((string id, string usage) in catalog)
        {
            if (string.Equals(usage, candidate, StringComparison.OrdinalIgnoreCase))
            {
                return id;
            }
        }

        return string.Empty;
    }

    private string ResolveExpressionDescription(string key)
    {
        if (string.IsNullOrWhiteSpace(key) || !_expressionDescriptions.TryGetValue(key, out string description))
        {
            return string.Empty;
        }

        return description;
    }

    /// <summary>
    /// Same two-step match as videos, e.g. "smile: grin" fails whole and then resolves via "smile".
    /// </summary>
    private string ResolveExpressionKey(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
        {
            return string.Empty;
        }

        string candidate = expression.Trim();
        string exact = FindExpressionKey(candidate);
        if (!string.IsNullOrEmpty(exact))
        {
            return exact;
        }

        int colonIndex = candidate.IndexOf(':');
        if (colonIndex <= 0)
        {
            return string.Empty;
        }

        return FindExpressionKey(candidate.Substring(0, colonIndex).Trim());
    }

    /// <summary>
    /// Keys are compared first, then stored descriptions, so a reply that echoes a description maps
    /// back to its key; it must echo the truncated form.
    /// </summary>
    private string FindExpressionKey(string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return string.Empty;
        }

        foreach (string key in AvailableExpressionKeys)
        {
            if (string.Equals(key, candidate, StringComparison.OrdinalIgnoreCase))
            {
                return key;
            }
        }

        foreach (string key in AvailableExpressionKeys)
        {
            if (_expressionDescriptions.TryGetValue(key, out string description)
                && string.Equals(description, candidate, StringComparison.OrdinalIgnoreCase))
            {
                return key;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Scans from the first '{' while counting brace depth, skipping braces inside quoted strings
    /// and escaped quotes, and returns the first balanced object or null; text must not be null.
    /// </summary>
    private static string ExtractFirstJsonObject(string text)
    {
        int start = text.IndexOf('{');
        if (start < 0)
        {
            return null;
        }

        int depth = 0;
        bool inString = false;
        bool escape = false;
        for (int i = start; i < text.Length; i++)
        {
            char c = text[i];
            if (inString)
            {
                if (escape)
                {
                    escape = false;
                }
                else if (c == '\\')
                {
                    escape = true;
                }
                else if (c == '"')
                {
                    inString = false;
                }
                continue;
            }

            if (c == '"')
            {
                inString = true;
            }
            else if (c == '{')
            {
                depth++;
            }
            else if (c == '}')
            {
                depth--;
                if (depth == 0)
                {
                    // E.g. a reply of ```{"a":"}"}``` returns {"a":"}"}, because the brace inside
                    // the string is ignored.
                    return text.Substring(start, i - start + 1);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Null gives empty; longer text keeps maxLength characters plus "…", e.g. ("abcdef", 4) gives
    /// "abcd…".
    /// </summary>
    private static string Truncate(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
        {
            return text ?? string.Empty;
        }

        return text.Substring(0, maxLength) + "…";
    }

    /// <summary>
    /// Always raises OnStatusChanged; LastError changes only when an error is passed, so a later
    /// Ready keeps the old message.
    /// </summary>
    private void SetState(EngineState newState, string error = null)
    {
        _state = newState;
        if (error != null)
        {
            _lastError = error;
            Debug.LogWarning($"[LocalAI] LLM 状態エラー: {error}");
        }
        OnStatusChanged?.Invoke();
    }

    /// <summary>
    /// The DTOs below serialize through JsonUtility, so their public field names are the JSON keys
    /// used on the wire.
    /// </summary>
    [Serializable]
    private sealed class ChatMessage
    {
        public string role;
        public string content;
    }

    [Serializable]
    private sealed class ResponseFormatSpec
    {
        public string type;
    }

    /// <summary>
    /// response_format is always sent as json_object by PostChatCompletionAsync.
    /// </summary>
    [Serializable]
    private sealed class ChatRequest
    {
        public ChatMessage[] messages;
        public float temperature;
        public int max_tokens;
        public ResponseFormatSpec response_format;
    }

    [Serializable]
    private sealed class ChatChoice
    {
        public ChatMessage message;
        public string finish_reason;
    }

    [Serializable]
    private sealed class ChatResponse
    {
        public ChatChoice[] choices;
    }

    /// <summary>
    /// Matches the object the system prompt asks the model to emit.
    /// </summary>
    [Serializable]
    private sealed class VtuberContextJson
    {
        public string expression;
        public string video;
    }

    /// <summary>
    /// Matches the {"choice":...} object the idle prompt asks for.
    /// </summary>
    [Serializable]
    private sealed class IdleVideoChoiceJson
    {
        public string choice;
    }

    /// <summary>
    /// Lets callers tell request and parse failures apart from unexpected exceptions, which are
    /// also logged as warnings.
    /// </summary>
    private sealed class LlamaRequestException : Exception
    {
        public LlamaRequestException(string message) : base(message) { }
    }
}
