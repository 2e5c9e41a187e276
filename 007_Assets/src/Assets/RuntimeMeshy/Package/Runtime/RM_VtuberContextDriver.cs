/*
 * Turns microphone speech into expression and video choices for the streaming UI. The microphone
 * hub delivers speech snapshots into a one-slot queue. A single async loop transcribes the newest
 * snapshot, sends the text and recent final utterances to the language model, and requests the
 * chosen expression from the UI. A generation counter and a cancellation token are renewed on
 * every pipeline reset, and each await is followed by a check against the latest utterance id, so
 * results from superseded utterances or pipelines are discarded. Update retries held expressions,
 * and it polls the video catalog so the model can re-classify silence videos when the list
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// マイクで検出した発話を STT で文字起こしし、ローカルLLMへ渡して、
/// 推論結果の表情・動画を配信用 UI へ振り分ける統括。
/// </summary>
public sealed class RM_VtuberContextDriver : MonoBehaviour
{
    [Header("Engines")]
    [SerializeField] private MonoBehaviour speechToText;
    /// <summary>
    /// Cast to IRM_LocalLanguageModel in Awake; when the component is an
    /// RM_LlamaServerLanguageModel, expression and video catalogs are also pushed into it.
    /// </summary>
    [SerializeField] private MonoBehaviour languageModel;

    [Header("Pipeline")]
    [SerializeField, Range(1, 20), Tooltip("この文字数未満の STT 結果では LLM を呼ばない")]
    private int minTranscribeChars = 2;
    [SerializeField, Range(0, 8), Tooltip("LLM へ「これまでの流れ」として渡す直近発話の最大件数（最新の発話は含まない）")]
    private int recentUtteranceCount = 4;
    [SerializeField, Range(10f, 300f), Tooltip("この秒数より古い発話は「これまでの流れ」に含めない")]
    private float recentUtteranceWindowSeconds = 60f;

    [Header("Microphone Hub")]
    [SerializeField] private RM_MicrophoneLipSyncDriver microphoneHub;

    [Header("Targets")]
    [SerializeField] private RM_AituberStreamingUi streamingUi;
    [SerializeField] private RM_AituberStreamingBodyMotionController bodyMotion;
    [SerializeField] private bool logDiagnostics;
    /// <summary>
    /// While less time than this has passed since the last applied expression, the pending LLM
    /// result is kept and Update retries it each frame.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float minimumExpressionHoldSeconds = 0.25f;
    [SerializeField, Range(1f, 30f), Tooltip("動画一覧の変化を確認して無言時動画の分類を更新する間隔（秒）")]
    private float videoCatalogPollIntervalSeconds = 3f;

    /// <summary>
    /// Used when no face patch is loaded or the face patch reports no catalog entries.
    /// </summary>
    private static readonly string[] DefaultExpressionKeys = { "natural", "smile", "angry", "sad", "surprised" };

    private IRM_LocalSpeechToText _stt;
    private IRM_LocalLanguageModel _llm;
    /// <summary>
    /// Null while disabled; HandleSpeechSnapshot ignores all snapshots until OnEnable or a
    /// restarting reset creates a new source.
    /// </summary>
    private CancellationTokenSource _pipelineCts;
    /// <summary>
    /// True while a ProcessSpeechQueueAsync loop is draining _pendingSpeech, so new snapshots only
    /// replace the slot instead of starting a second loop.
    /// </summary>
    private bool _isProcessing;
    /// <summary>
    /// Single-slot queue: a newer snapshot overwrites an older one that was not yet taken, so
    /// intermediate partials are skipped.
    /// </summary>
    private RM_SpeechSnapshot _pendingSpeech;
    /// <summary>
    /// Set when speech starts and when a snapshot is accepted; IsCurrent rejects any result whose
    /// snapshot carries another id.
    /// </summary>
    private long _latestUtteranceId;
    /// <summary>
    /// Snapshots whose Sequence is not above this value are dropped; it returns to 0 on each reset.
    /// </summary>
    private long _lastSubmittedSequence;
    /// <summary>
    /// Id of the utterance whose final snapshot has been queued; later snapshots of that utterance
    /// are ignored.
    /// </summary>
    private long _finalSubmittedUtteranceId;
    /// <summary>
    /// Incremented by every reset; async loops capture it at start and stop touching shared state
    /// once it no longer matches.
    /// </summary>
    private int _pipelineGeneration;
    /// <summary>
    /// Together with _lastDecisionText, lets a partial whose transcript equals the last successful
    /// decision for the same utterance skip a repeat LLM call.
    /// </summary>
    private long _lastDecisionUtteranceId;
    private bool _lastTranscriptIsPartial;
    private string _lastDecisionText = string.Empty;
    /// <summary>
    /// Latest successful inference waiting to be turned into an expression request;
    /// TryApplyPendingExpression consumes or drops it.
    /// </summary>
    private RM_LocalLlmResult _pendingExpression;
    private SpeechTiming _pendingExpressionTiming;
    /// <summary>
    /// Timing of the request currently sent to the UI, used to log the "applied" or "apply_failed"
    /// stage when the callback arrives.
    /// </summary>
    private SpeechTiming _applyingExpressionTiming;
    /// <summary>
    /// Key sent to the streaming UI that has not yet been reported as applied or failed; empty when
    /// no request is outstanding.
    /// </summary>
    private string _requestedExpressionKey = string.Empty;
    /// <summary>
    /// Starts at negative infinity so the first expression is never held back by
    /// minimumExpressionHoldSeconds.
    /// </summary>
    private double _lastExpressionAt = double.NegativeInfinity;
    private string _lastTranscribedText = string.Empty;
    /// <summary>
    /// Last logged expression catalog text, so LogExpressionCatalog writes a line only when the
    /// catalog changes.
    /// </summary>
    private string _lastExpressionCatalogSignature = string.Empty;
    private string _lastSttStatusText = "未実行";
    private string _lastLlmStatusText = "未実行";
    private IReadOnlyList<string> _availableExpressionKeys = DefaultExpressionKeys;
    /// <summary>
    /// Final transcripts with their realtimeSinceStartup time, oldest first.
    /// </summary>
    private readonly List<(float time, string text)> _recentUtterances = new List<(float time, string text)>();
    /// <summary>
    /// Starts at zero, so the first Update checks the video catalog immediately.
    /// </summary>
    private float _nextVideoCatalogCheckAt;
    /// <summary>
    /// Cleared to force the next poll to re-classify, for example after a failed classification or
    /// a character change.
    /// </summary>
    private string _lastVideoCatalogSignature = string.Empty;
    /// <summary>
    /// Source of the running idle-video classification; replaced and cancelled when a newer
    /// classification starts.
    /// </summary>
    private CancellationTokenSource _idleClassificationCts;
    private string _lastIdleVideoStatusText = "未実行";

    /// <summary>
    /// Last key the UI confirmed as applied; cleared on character load so the next inference is not
    /// skipped as a duplicate.
    /// </summary>
    private string _lastExpressionKey = string.Empty;

    /// <summary>
    /// LLM 推論に基づく表情の自動切り替えをするかどうか。
    /// OFF の間は認識途中（partial）の発話を推論に回さない。
    /// </summary>
    private const string AutoExpressionSwitchPrefKey = "RM_Streaming_AutoExpressionSwitch";
    private bool _autoExpressionSwitchEnabled = true;
    /// <summary>
    /// Guards the lazy PlayerPrefs read, so the persisted value is loaded at most once.
    /// </summary>
    private bool _autoExpressionSwitchLoaded;

    public bool LastTranscriptIsPartial
    {
        get { return _lastTranscriptIsPartial; }
    }

    public string LastExpressionKey
    {
        get { return _lastExpressionKey; }
    }

    /// <summary>
    /// LLM推論などにより、この統括が表情を切り替えた時に発火する。
    /// AIキャラ作成ビューからプリセットボタンの選択表示を連動させる用途。
    /// </summary>
    public event Action<string> OnExpressionKeyChanged;

    /// <summary>
    /// The getter loads the persisted value first, so reading it before Awake still returns the
    /// saved setting.
    /// </summary>
    public bool AutoExpressionSwitchEnabled
    {
        get
        {
            EnsureAutoExpressionSwitchLoaded();
            return _autoExpressionSwitchEnabled;
        }
        set { SetAutoExpressionSwitchEnabled(value); }
    }

    public event Action<bool> OnAutoExpressionSwitchChanged;

    /// <summary>
    /// Does nothing when the value is unchanged, so the event fires only on a real change. The
    /// value is stored as 1 or 0 and saved at once.
    /// </summary>
    public void SetAutoExpressionSwitchEnabled(bool enabled)
    {
        EnsureAutoExpressionSwitchLoaded();

        if (_autoExpressionSwitchEnabled == enabled)
        {
            return;
        }

        _autoExpressionSwitchEnabled = enabled;
        PlayerPrefs.SetInt(AutoExpressionSwitchPrefKey, enabled ? 1 : 0);
        PlayerPrefs.Save();

        if (!enabled)
        {
            // OFF にした時は、それまで届いていた LLM 結果を捨て、
            // 適用待ちの表情要求も合わせて取り消す。
            _pendingExpression = null;
            _pendingExpressionTiming = null;
            _applyingExpressionTiming = null;
            if (!string.IsNullOrEmpty(_requestedExpressionKey))
            {
                // RM_AituberStreamingUi 側もキューから捨てて待たせないようにする。
                if (streamingUi != null)
                {
                    streamingUi.CancelPendingExpressionRequest();
                }

                _requestedExpressionKey = string.Empty;
            }
        }

        // Copied to a local before the null check so a subscriber removed during the call cannot
        // cause a null invoke.
        var handler = OnAutoExpressionSwitchChanged;
        if (handler != null)
        {
            handler(_autoExpressionSwitchEnabled);
        }

        NotifyPipelineStatusChanged();
    }

    public void ToggleAutoExpressionSwitch()
    {
        SetAutoExpressionSwitchEnabled(!AutoExpressionSwitchEnabled);
    }

    /// <summary>
    /// A missing key reads as 1, so the switch is on by default on first run.
    /// </summary>
    private void EnsureAutoExpressionSwitchLoaded()
    {
        if (_autoExpressionSwitchLoaded)
        {
            return;
        }

        _autoExpressionSwitchLoaded = true;
        _autoExpressionSwitchEnabled = PlayerPrefs.GetInt(AutoExpressionSwitchPrefKey, 1) != 0;
    }

    /// <summary>
    /// 発話の検出・変換・処理推論の状態が変わった時に、
    /// AIキャラ作成ビューの「推論状況」表示を更新させるためのイベント。
    /// </summary>
    public event Action OnPipelineStatusChanged;

    public bool HasSpeechToText
    {
        get { return _stt != null; }
    }

    public bool HasLanguageModel
    {
        get { return _llm != null; }
    }

    /// <summary>
    /// Has* only reports that the engine cast succeeded; Is*Ready also asks the engine whether it
    /// can run now.
    /// </summary>
    public bool IsSpeechToTextReady
    {
        get { return _stt != null && _stt.IsReady; }
    }

    public bool IsLanguageModelReady
    {
        get { return _llm != null && _llm.IsReady; }
    }

    /// <summary>
    /// The name comes from the serialized component's runtime type, so it is reported even when the
    /// interface cast failed.
    /// </summary>
    public string SpeechToTextEngineName
    {
        get { return speechToText != null ? speechToText.GetType().Name : string.Empty; }
    }

    public string LanguageModelEngineName
    {
        get { return languageModel != null ? languageModel.GetType().Name : string.Empty; }
    }

    public bool IsProcessing
    {
        get { return _isProcessing; }
    }

    public bool HasPendingUtterance
    {
        get { return _pendingSpeech != null; }
    }

    public string LastTranscribedText
    {
        get { return _lastTranscribedText; }
    }

    public string LastSttStatusText
    {
        get { return _lastSttStatusText; }
    }

    public string LastLlmStatusText
    {
        get { return _lastLlmStatusText; }
    }

    public string LastIdleVideoStatusText
    {
        get { return _lastIdleVideoStatusText; }
    }

    public IReadOnlyList<string> AvailableExpressionKeys
    {
        get { return _availableExpressionKeys; }
    }

    /// <summary>
    /// Unsubscribes from the old UI, then resets the pipeline. The reset runs before the field is
    /// reassigned, so any queued expression request is cancelled on the old UI. It subscribes to
    /// the new UI only while the component is active and enabled; otherwise OnEnable subscribes
    /// later.
    /// </summary>
    public void SetStreamingUi(RM_AituberStreamingUi ui)
    {
        if (streamingUi != null)
        {
            streamingUi.CharacterLoaded -= HandleCharacterLoaded;
            streamingUi.ExpressionKeyApplied -= HandleExpressionApplied;
            streamingUi.ExpressionKeyApplyFailed -= HandleExpressionFailed;
        }

        ResetSpeechPipeline(isActiveAndEnabled);

        streamingUi = ui;

        if (isActiveAndEnabled && streamingUi != null)
        {
            streamingUi.CharacterLoaded += HandleCharacterLoaded;
            streamingUi.ExpressionKeyApplied += HandleExpressionApplied;
            streamingUi.ExpressionKeyApplyFailed += HandleExpressionFailed;
        }

        // Re-reads expression keys from the new UI's face patch, or falls back to the defaults
        // when there is none.
        RefreshAvailableExpressionKeys();
    }

    public void SetBodyMotion(RM_AituberStreamingBodyMotionController motion)
    {
        bodyMotion = motion;
    }

    /// <summary>
    /// Hub events are subscribed only while enabled, so unsubscribe and resubscribe happen only
    /// then; the reset still drops state tied to the previous hub.
    /// </summary>
    public void SetMicrophoneHub(RM_MicrophoneLipSyncDriver hub)
    {
        if (isActiveAndEnabled)
        {
            UnsubscribeHub();
        }

        microphoneHub = hub;
        ResetSpeechPipeline(isActiveAndEnabled);

        if (isActiveAndEnabled)
        {
            SubscribeHub();
        }
    }

    private void Awake()
    {
        EnsureAutoExpressionSwitchLoaded();

        // An 'as' cast yields null for a component that does not implement the interface, which
        // the warnings below report.
        _stt = speechToText as IRM_LocalSpeechToText;
        _llm = languageModel as IRM_LocalLanguageModel;

        if (_stt == null && speechToText != null)
        {
            Debug.LogWarning(
                "[VtuberContextDriver] " + speechToText.GetType().Name +
                " は IRM_LocalSpeechToText を実装していません");
        }

        if (_llm == null && languageModel != null)
        {
            Debug.LogWarning(
                "[VtuberContextDriver] " + languageModel.GetType().Name +
                " は IRM_LocalLanguageModel を実装していません");
        }

        if (microphoneHub == null)
        {
            microphoneHub = GetComponent<RM_MicrophoneLipSyncDriver>();
        }
    }

    /// <summary>
    /// The reset creates a fresh cancellation source before the hub is subscribed, so a snapshot
    /// arriving right away is accepted.
    /// </summary>
    private void OnEnable()
    {
        ResetSpeechPipeline(true);

        SubscribeHub();

        if (streamingUi != null)
        {
            streamingUi.CharacterLoaded += HandleCharacterLoaded;
            streamingUi.ExpressionKeyApplied += HandleExpressionApplied;
            streamingUi.ExpressionKeyApplyFailed += HandleExpressionFailed;
        }

        RefreshAvailableExpressionKeys();
    }

    private void OnDisable()
    {
        UnsubscribeHub();

        if (streamingUi != null)
        {
            streamingUi.CharacterLoaded -= HandleCharacterLoaded;
            streamingUi.ExpressionKeyApplied -= HandleExpressionApplied;
            streamingUi.ExpressionKeyApplyFailed -= HandleExpressionFailed;
        }

        // Passing false leaves _pipelineCts null, which makes HandleSpeechSnapshot ignore anything
        // that arrives while disabled.
        ResetSpeechPipeline(false);
        CancelIdleClassification();

        // Cleared so the catalog is re-classified once the component is enabled again.
        _lastVideoCatalogSignature = string.Empty;
        _recentUtterances.Clear();
    }

    private void Update()
    {
        // Runs every frame, so an expression held back by the minimum hold time is requested as
        // soon as that time passes.
        TryApplyPendingExpression();

        if (microphoneHub != null && microphoneHub.IsRecordingUtterance)
        {
            // 発話中は無言期間ではないので、会話中であることを通知する。
            if (streamingUi != null)
            {
                streamingUi.NotifyConversationActivity();
            }
        }

        // 無言時に流す動画の分類は、一定間隔で動画一覧を確認し、
        // 一覧が変わった時だけ行う（分類に LLM を使うため毎フレームは送らない）。
        if (Time.realtimeSinceStartup < _nextVideoCatalogCheckAt)
        {
            return;
        }

        // The next check is scheduled before the readiness check, so while the LLM is not ready
        // the catalog is still checked only once per interval.
        _nextVideoCatalogCheckAt =
            Time.realtimeSinceStartup + Mathf.Max(1f, videoCatalogPollIntervalSeconds);

        if (_llm == null || !_llm.IsReady || streamingUi == null)
        {
            return;
        }

        RefreshAvailableVideos();
    }

    /// <summary>
    /// Handlers are added only when a hub exists; the diagnostic log is the only trace of a missing
    /// hub.
    /// </summary>
    private void SubscribeHub()
    {
        if (microphoneHub != null)
        {
            microphoneHub.OnSpeechSnapshot += HandleSpeechSnapshot;
            microphoneHub.OnSpeechStarted += HandleSpeechStarted;
            microphoneHub.OnCaptureStopped += HandleCaptureStopped;
            return;
        }

        if (logDiagnostics)
        {
            Debug.Log("[VtuberContextDriver] マイクハブ未設定のため発話購読しません");
        }
    }

    private void UnsubscribeHub()
    {
        if (microphoneHub != null)
        {
            microphoneHub.OnSpeechSnapshot -= HandleSpeechSnapshot;
            microphoneHub.OnSpeechStarted -= HandleSpeechStarted;
            microphoneHub.OnCaptureStopped -= HandleCaptureStopped;
        }
    }

    /// <summary>
    /// Resets and restarts the pipeline, cancels idle classification, and clears the expression and
    /// video state that belonged to the previous model, then reloads its expression catalog.
    /// </summary>
    private void HandleCharacterLoaded(GameObject character, RM_FacePatchController facePatch)
    {
        ResetSpeechPipeline();
        CancelIdleClassification();
        _lastExpressionKey = string.Empty;
        RefreshAvailableExpressionKeys();
        // Cleared together with the idle ids so the next poll classifies the new model's video
        // list.
        _lastVideoCatalogSignature = string.Empty;
        _recentUtterances.Clear();

        // モデル切り替え時は前モデルの無言時動画の分類結果を取り消す。
        streamingUi?.SetIdleShortVideoIds(null);
    }

    /// <summary>
    /// Builds the key list from the face patch catalog, keeping each key with its description. With
    /// no entries it uses DefaultExpressionKeys, and in that case the LLM gets bare keys without
    /// usage text.
    /// </summary>
    public void RefreshAvailableExpressionKeys()
    {
        var keys = new List<string>();
        var entries = new List<(string Key, string Usage)>();

        var facePatch = streamingUi != null ? streamingUi.CurrentFacePatch : null;
        if (facePatch != null)
        {
            foreach (var catalogEntry in facePatch.GetAvailableExpressionCatalogEntries())
            {
                var key = catalogEntry.key;
                keys.Add(key);
                entries.Add((key, catalogEntry.description));
            }
        }

        if (keys.Count == 0)
        {
            keys.AddRange(DefaultExpressionKeys);
            entries.Clear();
        }

        _availableExpressionKeys = keys;

        // Only the llama server model accepts catalogs; for other engines the list is just kept
        // for AvailableExpressionKeys.
        var llama = _llm as RM_LlamaServerLanguageModel;
        if (llama != null)
        {
            if (entries.Count > 0)
            {
                llama.SetAvailableExpressions(entries);
            }
            else
            {
                llama.SetAvailableExpressionKeys(keys);
            }
        }

        LogExpressionCatalog(keys, entries);
    }

    /// <summary>
    /// Builds the text that is logged. For example, entries ("smile","happy") and ("sad","") give
    /// "smile=happy, sad". The line is written only when this text differs from the previous one.
    /// </summary>
    private void LogExpressionCatalog(List<string> keys, List<(string Key, string Usage)> entries)
    {
        var builder = new System.Text.StringBuilder();

        if (entries.Count > 0)
        {
            foreach (var entry in entries)
            {
                var key = entry.Key;
                var usage = entry.Usage;

                if (builder.Length > 0)
                {
                    builder.Append(", ");
                }

                builder.Append(key);

                if (!string.IsNullOrWhiteSpace(usage))
                {
                    builder.Append('=').Append(usage);
                }
            }
        }
        else
        {
            builder.Append(string.Join(", ", keys));
        }

        var text = builder.ToString();

        if (string.Equals(text, _lastExpressionCatalogSignature, StringComparison.Ordinal))
        {
            return;
        }

        _lastExpressionCatalogSignature = text;
        Debug.Log("[VtuberContextDriver] LLM へ渡す表情一覧: " + text);
    }

    /// <summary>
    /// Null or empty lists are ignored. The override is not logged, and the next
    /// RefreshAvailableExpressionKeys replaces it with the face patch catalog.
    /// </summary>
    public void SetAvailableExpressionKeysOverride(IReadOnlyList<string> keys)
    {
        if (keys == null || keys.Count == 0)
        {
            return;
        }

        _availableExpressionKeys = keys;

        var llama = _llm as RM_LlamaServerLanguageModel;
        if (llama != null)
        {
            llama.SetAvailableExpressionKeys(keys);
        }
    }

    /// <summary>
    /// Stopping capture abandons all in-flight work but keeps the pipeline ready for the next
    /// capture.
    /// </summary>
    private void HandleCaptureStopped()
    {
        ResetSpeechPipeline(true);
    }

    /// <summary>
    /// Invalidates running work and clears all per-utterance state. With restart false no new token
    /// source is created, so snapshots are ignored until a later restart.
    /// </summary>
    private void ResetSpeechPipeline(bool restart = true)
    {
        // Bumped first, so any loop resuming after the cancel sees a stale generation and leaves
        // _isProcessing and the status alone.
        _pipelineGeneration++;

        if (_pipelineCts != null)
        {
            _pipelineCts.Cancel();
            _pipelineCts.Dispose();
        }

        _pipelineCts = restart ? new CancellationTokenSource() : null;
        _pendingSpeech = null;
        _pendingExpression = null;
        _pendingExpressionTiming = _applyingExpressionTiming = null;
        // The UI is asked to drop its queued request only when one is outstanding.
        if (!string.IsNullOrEmpty(_requestedExpressionKey))
        {
            streamingUi?.CancelPendingExpressionRequest();
        }
        _requestedExpressionKey = string.Empty;
        _lastDecisionText = _lastTranscribedText = string.Empty;
        // All ids and sequences return to 0, so the hub's next utterance and sequence numbers pass
        // the staleness checks again.
        _lastDecisionUtteranceId = _latestUtteranceId = _lastSubmittedSequence = _finalSubmittedUtteranceId = 0;
        _lastTranscriptIsPartial = false;
        _isProcessing = false;
        _recentUtterances.Clear();
        NotifyPipelineStatusChanged();
    }

    /// <summary>
    /// A new utterance makes everything pending from earlier speech obsolete, so the queued
    /// snapshot, the pending expression and any outstanding UI request are dropped.
    /// </summary>
    private void HandleSpeechStarted(long utteranceId)
    {
        _latestUtteranceId = utteranceId;
        _pendingSpeech = null;
        _pendingExpression = null;
        _applyingExpressionTiming = null;
        if (!string.IsNullOrEmpty(_requestedExpressionKey))
        {
            streamingUi?.CancelPendingExpressionRequest();
        }
        _requestedExpressionKey = string.Empty;
        streamingUi?.NotifyConversationActivity();
    }

    /// <summary>
    /// Admits a snapshot into the one-slot queue and starts the processing loop when none is
    /// running.
    /// </summary>
    private void HandleSpeechSnapshot(RM_SpeechSnapshot snapshot)
    {
        if (_stt == null || _pipelineCts == null ||
            snapshot?.Samples == null || snapshot.Samples.Length == 0)
        {
            return;
        }
        // 古い partial が新発話を上書きしないよう、
        // 更新では utterance id と送信 sequence の両方を確認する。
        if (snapshot.UtteranceId < _latestUtteranceId ||
            snapshot.Sequence <= _lastSubmittedSequence)
        {
            return;
        }
        // 確定を送った発話に後から届いた snapshot は捨てる。
        if (snapshot.UtteranceId == _finalSubmittedUtteranceId)
        {
            return;
        }
        // 自動切り替え OFF の間は partial（認識中）を送らない。
        // 表情を切り替えないので、partial は発話の確定を遅らせるだけになる。
        if (!AutoExpressionSwitchEnabled && !snapshot.IsFinal)
        {
            return;
        }

        if (snapshot.IsFinal)
        {
            // Recorded before queuing, so any snapshot of this utterance that arrives later is
            // rejected by the check above.
            _finalSubmittedUtteranceId = snapshot.UtteranceId;
        }

        _lastSubmittedSequence = snapshot.Sequence;
        _latestUtteranceId = snapshot.UtteranceId;

        // Keeps an already queued snapshot of the same utterance when it is newer, or when it is
        // final and the arriving one is partial.
        if (_pendingSpeech != null && _pendingSpeech.UtteranceId == snapshot.UtteranceId &&
            (_pendingSpeech.Sequence >= snapshot.Sequence ||
             (_pendingSpeech.IsFinal && !snapshot.IsFinal)))
        {
            return;
        }

        _pendingSpeech = snapshot;

        // A running loop picks up the replaced slot on its next iteration, so only one loop drains
        // the queue at a time.
        if (!_isProcessing)
        {
            ProcessSpeechQueueAsync(_pipelineGeneration, _pipelineCts.Token).Forget();
        }
    }

    /// <summary>
    /// A result counts only if its token is not cancelled, no reset has happened since the loop
    /// started, and no newer utterance has begun.
    /// </summary>
    private bool IsCurrent(RM_SpeechSnapshot snapshot, int generation, CancellationToken ct)
    {
        return
            !ct.IsCancellationRequested &&
            generation == _pipelineGeneration &&
            snapshot.UtteranceId == _latestUtteranceId;
    }

    /// <summary>
    /// Drains the slot one snapshot at a time. Each step waits for STT readiness, transcribes,
    /// waits for the LLM, and infers. After every await it checks IsCurrent, and a failed check
    /// skips to whatever snapshot is now pending. A reset stops the loop through the generation or
    /// token check.
    /// </summary>
    private async UniTask ProcessSpeechQueueAsync(int generation, CancellationToken ct)
    {
        _isProcessing = true;
        NotifyPipelineStatusChanged();
        try
        {
            while (_pendingSpeech != null && generation == _pipelineGeneration && !ct.IsCancellationRequested)
            {
                var snapshot = _pendingSpeech;
                _pendingSpeech = null;
                // The switch may have been turned off after this partial was queued.
                if (!AutoExpressionSwitchEnabled && !snapshot.IsFinal)
                {
                    continue;
                }
                try
                {
                    if (!await _stt.WaitForReadyAsync(ct))
                    {
                        // Status is updated only for a current snapshot, so a stale wait does not
                        // overwrite the display.
                        if (IsCurrent(snapshot, generation, ct)) _lastSttStatusText = "STT が準備できません";
                        continue;
                    }

                    if (!IsCurrent(snapshot, generation, ct))
                    {
                        continue;
                    }

                    var timing = new SpeechTiming
                    {
                        snapshot = snapshot,
                        sttStartedAt = Time.realtimeSinceStartupAsDouble
                    };

                    // The samples are passed as 16000 Hz mono, the same rate LogTiming uses to
                    // turn sample counts into milliseconds.
                    var stt = await _stt.TranscribeAsync(snapshot.Samples, 16000, 1, ct);
                    timing.sttFinishedAt = Time.realtimeSinceStartupAsDouble;
                    if (!IsCurrent(snapshot, generation, ct))
                    {
                        continue;
                    }

                    if (!stt.IsSuccess || string.IsNullOrWhiteSpace(stt.Text))
                    {
                        _lastSttStatusText = string.IsNullOrEmpty(stt.ErrorMessage)
                            ? "認識できませんでした"
                            : stt.ErrorMessage;
                        LogTiming("stt_failed", timing);
                        continue;
                    }

                    var text = stt.Text.Trim();
                    _lastTranscribedText = text;
                    _lastTranscriptIsPartial = !snapshot.IsFinal;
                    _lastSttStatusText = snapshot.IsFinal ? "成功" : "認識中";

                    if (logDiagnostics)
                    {
                        Debug.Log("[VtuberContextDriver] STT: " + text);
                    }
                    NotifyPipelineStatusChanged();

                    // Short or LLM-less results are still shown as the last transcript; only the
                    // inference is skipped.
                    if (text.Length < minTranscribeChars || _llm == null)
                    {
                        continue;
                    }

                    if (!snapshot.IsFinal && _lastDecisionUtteranceId == snapshot.UtteranceId && text == _lastDecisionText)
                    {
                        continue;
                    }
                    if (!await _llm.WaitForReadyAsync(ct))
                    {
                        if (IsCurrent(snapshot, generation, ct)) _lastLlmStatusText = "LLM が準備できません";
                        continue;
                    }

                    if (!IsCurrent(snapshot, generation, ct))
                    {
                        continue;
                    }

                    RefreshAvailableVideos();

                    // History is built before the current text is remembered, so the current
                    // utterance is never part of its own context.
                    var recentUtterances = BuildRecentUtteranceHistory();

                    // 確定した発話だけを会話履歴に残す。認識途中のものは加えない。
                    if (snapshot.IsFinal)
                    {
                        RememberUtterance(text);
                    }

                    var inference = await _llm.InferVtuberContextAsync(text, recentUtterances, ct);
                    timing.llmFinishedAt = Time.realtimeSinceStartupAsDouble;
                    if (!IsCurrent(snapshot, generation, ct))
                    {
                        continue;
                    }

                    if (!inference.IsSuccess)
                    {
                        _lastLlmStatusText = string.IsNullOrEmpty(inference.ErrorMessage)
                            ? "推論失敗"
                            : inference.ErrorMessage;
                        LogTiming("llm_failed", timing);
                        continue;
                    }

                    // Only a successful inference counts as a decision for the duplicate-partial
                    // check.
                    _lastDecisionText = text;
                    _lastDecisionUtteranceId = snapshot.UtteranceId;
                    _lastLlmStatusText = "成功";
                    LogTiming("decision", timing);

                    if (AutoExpressionSwitchEnabled && !string.IsNullOrWhiteSpace(inference.ExpressionKey))
                    {
                        _pendingExpression = inference;
                        _pendingExpressionTiming = timing;
                        TryApplyPendingExpression();
                    }

                    // Video choices are forwarded only for final utterances, so partial guesses
                    // never switch videos.
                    if (snapshot.IsFinal && !string.IsNullOrWhiteSpace(inference.VideoId))
                    {
                        if (streamingUi != null)
                        {
                            streamingUi.NotifyLlmSelectedVideo(inference.VideoId, text);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    if (IsCurrent(snapshot, generation, ct))
                    {
                        UnityEngine.Debug.LogException(ex);
                    }
                }
                finally
                {
                    // A stale loop does not raise status events after a reset has taken over.
                    if (generation == _pipelineGeneration)
                    {
                        NotifyPipelineStatusChanged();
                    }
                }
            }
        }
        finally
        {
            // Only the loop of the current generation clears _isProcessing; a stale loop leaves it
            // alone, because a reset already cleared it and a newer loop may have set it.
            if (generation == _pipelineGeneration)
            {
                _isProcessing = false;
                NotifyPipelineStatusChanged();
            }
        }
    }

    /// <summary>
    /// Turns the pending inference into at most one UI request. It drops the inference when the
    /// switch is off, the utterance has changed, or the key is already shown or requested. It keeps
    /// the inference pending while the hold time has not passed.
    /// </summary>
    private void TryApplyPendingExpression()
    {
        if (_pendingExpression == null)
        {
            return;
        }

        // 切り替えが OFF になった時に届いていた分は捨てる（念のため再確認）。
        if (!AutoExpressionSwitchEnabled)
        {
            _pendingExpression = null;
            _pendingExpressionTiming = null;
            return;
        }

        var timing = _pendingExpressionTiming;
        // A result for an earlier utterance is discarded once speech has moved on.
        if (timing.snapshot.UtteranceId != _latestUtteranceId)
        {
            _pendingExpression = null;
            return;
        }

        var key = _pendingExpression.ExpressionKey;
        if (string.Equals(key, _lastExpressionKey, StringComparison.OrdinalIgnoreCase))
        {
            // 既に表示中の表情なら切り替えない。適用待ちの要求があれば取り消す。
            if (!string.IsNullOrEmpty(_requestedExpressionKey))
            {
                streamingUi?.CancelPendingExpressionRequest();
            }

            _requestedExpressionKey = string.Empty;
            _applyingExpressionTiming = null;
            _pendingExpression = null;
            return;
        }

        if (string.Equals(key, _requestedExpressionKey, StringComparison.OrdinalIgnoreCase))
        {
            // 既に要求済みの表情なら重ねて要求しない。
            _pendingExpression = null;
            return;
        }

        // Example: last applied at 10.0 s with a 0.25 s hold; at 10.1 s the result stays pending
        // and Update retries until 10.25 s.
        if (Time.realtimeSinceStartupAsDouble - _lastExpressionAt < minimumExpressionHoldSeconds)
        {
            return;
        }

        _pendingExpression = null;
        _requestedExpressionKey = key;
        _applyingExpressionTiming = timing;
        timing.applyRequestedAt = Time.realtimeSinceStartupAsDouble;

        // ストリーミング用UI側が持つ表情にLLM推論の結果を反映させる。
        // 適用は表情が反映された時（HandleExpressionApplied）に記録する。
        if (streamingUi != null)
        {
            streamingUi.RequestExpressionKey(key);
        }
        else
        {
            // Without a UI the request is treated as applied immediately, so the hold timer, body
            // motion and event still update.
            HandleExpressionApplied(key);
        }
    }

    /// <summary>
    /// Records any applied key as the current expression, whether or not this driver requested it,
    /// and restarts the hold timer. Timing is logged only when the key matches the outstanding
    /// request.
    /// </summary>
    private void HandleExpressionApplied(string key)
    {
        if (_applyingExpressionTiming != null && string.Equals(key, _requestedExpressionKey, StringComparison.OrdinalIgnoreCase))
        {
            LogTiming("applied", _applyingExpressionTiming);
        }

        _applyingExpressionTiming = null;
        _requestedExpressionKey = string.Empty;
        _lastExpressionAt = Time.realtimeSinceStartupAsDouble;
        _lastExpressionKey = key;

        if (bodyMotion != null)
        {
            bodyMotion.NotifyExpression(key);
        }

        var handler = OnExpressionKeyChanged;
        if (handler != null)
        {
            handler(key);
        }
    }

    /// <summary>
    /// Failures for keys other than the outstanding request are ignored. The last key and hold
    /// timer are not changed, so a later inference can request the same key again.
    /// </summary>
    private void HandleExpressionFailed(string key)
    {
        if (!string.Equals(key, _requestedExpressionKey, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (_applyingExpressionTiming != null)
        {
            LogTiming("apply_failed", _applyingExpressionTiming);
        }

        _applyingExpressionTiming = null;
        _requestedExpressionKey = string.Empty;
    }

    /// <summary>
    /// Times are taken from the same SpeechTiming at different stages. llmMs runs from the end of
    /// STT, so it includes the readiness wait and history building. applyMs stays 0 until a request
    /// was made. Example: 8000 samples give audioMs 500.
    /// </summary>
    private static void LogTiming(string stage, SpeechTiming timing)
    {
        double now = Time.realtimeSinceStartupAsDouble;
        double sttMs = Math.Max(0d, timing.sttFinishedAt - timing.sttStartedAt) * 1000d;
        double llmMs = timing.llmFinishedAt > 0d ? (timing.llmFinishedAt - timing.sttFinishedAt) * 1000d : 0d;
        double applyMs = timing.applyRequestedAt > 0d ? (now - timing.applyRequestedAt) * 1000d : 0d;
        Debug.Log(
            string.Format(
                "[RealtimeSpeech] stage={0} id={1} seq={2} final={3}",
                stage, timing.snapshot.UtteranceId, timing.snapshot.Sequence, timing.snapshot.IsFinal) +
            string.Format(
                " audioMs={0} queueMs={1:F0}",
                timing.snapshot.Samples.Length / 16,
                (timing.sttStartedAt - timing.snapshot.CapturedAt) * 1000d) +
            string.Format(
                " sttMs={0:F0} llmMs={1:F0} applyMs={2:F0}",
                sttMs, llmMs, applyMs) +
            string.Format(
                " snapshotAgeMs={0:F0} utteranceAgeMs={1:F0}",
                (now - timing.snapshot.CapturedAt) * 1000d,
                (now - timing.snapshot.StartedAt) * 1000d));
    }

    /// <summary>
    /// Always pushes the current catalog to the llama model, but starts re-classification of
    /// silence videos only when the catalog signature has changed.
    /// </summary>
    private void RefreshAvailableVideos()
    {
        var catalog = streamingUi != null
            ? streamingUi.GetShortVideoUsageCatalog()
            : new List<(string, string)>();

        var llama = _llm as RM_LlamaServerLanguageModel;
        if (llama != null)
        {
            llama.SetAvailableVideos(catalog);
        }

        // 一覧が変わった時だけ無言時動画を分類し直す。
        var signature = BuildVideoCatalogSignature(catalog);
        if (string.Equals(signature, _lastVideoCatalogSignature, StringComparison.Ordinal))
        {
            return;
        }

        _lastVideoCatalogSignature = signature;

        Debug.Log(
            "[VtuberContextDriver] LLM へ渡す動画一覧: " +
            (signature.Length > 0 ? signature : "(なし)"));

        // Fire-and-forget: cancellation is swallowed and other errors are handled inside the
        // method.
        ClassifyIdleVideosAsync(catalog).SuppressCancellationThrow().Forget();
    }

    /// <summary>
    /// 一覧の変化判定用の署名。動画 ID と一覧行を 1 本ずつ区切って連結する。
    /// </summary>
    private static string BuildVideoCatalogSignature(List<(string VideoId, string CatalogLine)> catalog)
    {
        var builder = new StringBuilder();
        foreach (var entry in catalog)
        {
            var catalogLine = entry.CatalogLine;
            if (builder.Length > 0)
            {
                builder.Append(" | ");
            }

            builder.Append(entry.VideoId).Append('=').Append(catalogLine);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Cancels any earlier classification first, so only the latest catalog's result reaches the
    /// UI.
    /// </summary>
    private async UniTask ClassifyIdleVideosAsync(List<(string VideoId, string CatalogLine)> catalog)
    {
        CancelIdleClassification();

        if (_llm == null || streamingUi == null)
        {
            return;
        }

        if (catalog.Count == 0)
        {
            // 使用する動画がなければ推論せず、空の一覧を渡す。
            _lastIdleVideoStatusText = "動画なし";
            streamingUi.SetIdleShortVideoIds(Array.Empty<string>());
            NotifyPipelineStatusChanged();
            return;
        }

        // Linked to the destroy token so destroying the component also cancels the LLM call.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(this.GetCancellationTokenOnDestroy());
        _idleClassificationCts = cts;

        try
        {
            _lastIdleVideoStatusText = "分類中";
            NotifyPipelineStatusChanged();

            var result = await _llm.ClassifyIdleVideosAsync(catalog, cts.Token);
            // The run may have been superseded by a newer catalog or cancelled on disable while
            // awaiting.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            if (!result.IsSuccess)
            {
                _lastIdleVideoStatusText = string.IsNullOrEmpty(result.ErrorMessage)
                    ? "分類失敗"
                    : result.ErrorMessage;

                Debug.LogWarning(
                    "[VtuberContextDriver] 無言時動画の分類に失敗しました。" +
                    "無言時は動画を流しません: " +
                    _lastIdleVideoStatusText);

                streamingUi.SetIdleShortVideoIds(null);
                _lastVideoCatalogSignature = string.Empty; // 次の周期に再試行させる
                return;
            }

            _lastIdleVideoStatusText = string.Format("成功: {0}本", result.IdleVideoIds.Count);

            Debug.Log(
                "[VtuberContextDriver] 無言時に流してよい動画: " +
                (result.IdleVideoIds.Count > 0
                    ? string.Join(", ", result.IdleVideoIds)
                    : "(なし)"));

            streamingUi.SetIdleShortVideoIds(result.IdleVideoIds);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _lastIdleVideoStatusText = "例外";
            Debug.LogException(ex);
            streamingUi.SetIdleShortVideoIds(null);
            _lastVideoCatalogSignature = string.Empty; // 次の周期に再試行させる
        }
        finally
        {
            // A newer run may already own the field, so it is cleared only if it still holds this
            // run's source.
            if (_idleClassificationCts == cts)
            {
                _idleClassificationCts = null;
            }

            // The run owns its source and disposes it here; CancelIdleClassification only cancels
            // it.
            cts.Dispose();
            NotifyPipelineStatusChanged();
        }
    }

    private void CancelIdleClassification()
    {
        if (_idleClassificationCts != null)
        {
            _idleClassificationCts.Cancel();
            _idleClassificationCts = null;
        }
    }

    /// <summary>
    /// Prunes entries older than the window, then joins the last recentUtteranceCount texts as "-
    /// text" lines. Example: count 4 with 5 fresh entries yields entries 2 to 5. The result is
    /// empty when the count is 0 or nothing is left.
    /// </summary>
    private string BuildRecentUtteranceHistory()
    {
        float now = Time.realtimeSinceStartup;
        _recentUtterances.RemoveAll(entry => now - entry.time > recentUtteranceWindowSeconds);

        if (recentUtteranceCount <= 0 || _recentUtterances.Count == 0)
        {
            return string.Empty;
        }

        int start = Mathf.Max(0, _recentUtterances.Count - recentUtteranceCount);
        var builder = new System.Text.StringBuilder();
        for (int i = start; i < _recentUtterances.Count; i++)
        {
            builder.Append("- ").Append(_recentUtterances[i].text).Append('\n');
        }

        return builder.ToString().TrimEnd();
    }

    private void RememberUtterance(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Stored trimmed and stamped with realtimeSinceStartup, the clock the window pruning
        // compares against.
        _recentUtterances.Add((Time.realtimeSinceStartup, text.Trim()));

        // Example: count 4 keeps at most 5 entries; count 0 still keeps 2. The oldest are removed
        // first.
        int maxKeep = Mathf.Max(1, recentUtteranceCount) + 1; // 最新の発話の分を余分に保持する
        if (_recentUtterances.Count > maxKeep)
        {
            _recentUtterances.RemoveRange(0, _recentUtterances.Count - maxKeep);
        }
    }

    /// <summary>
    /// Every status change goes through here, so a subscriber's exception cannot abort the
    /// processing loop or a reset.
    /// </summary>
    private void NotifyPipelineStatusChanged()
    {
        try
        {
            OnPipelineStatusChanged?.Invoke();
        }
        catch (Exception)
        {
            // 表示側の例外で処理キューを止めない
        }
    }

    /// <summary>
    /// A reference type, so one instance is filled in across stages and shared with the pending and
    /// applying fields. A zero time means that stage was not reached.
    /// </summary>
    private sealed class SpeechTiming
    {
        public RM_SpeechSnapshot snapshot;
        public double sttStartedAt;
        public double sttFinishedAt;
        public double llmFinishedAt;
        public double applyRequestedAt;
    }
}
