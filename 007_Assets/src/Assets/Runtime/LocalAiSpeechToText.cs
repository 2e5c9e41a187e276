/*
 * Turns recorded audio into text by sending it to a local whisper-server over HTTP. PrepareAsync
 * runs one preparation at a time, and starts a new one only after an Error. Preparation fetches
 * any missing STT binary, model or VAD assets through the downloader, then asks the process
 * manager to start the server, moving the state through Downloading and StartingServer to Ready or
 * Error. TranscribeAsync requires IsReady and converts the samples to a 16 kHz mono 16-bit WAV,
 * which it posts to /inference. It then discards bracket-only annotations and stock phrases that
 * Whisper emits on silence. Update polls download progress and server liveness so OnStatusChanged
 * also fires when SetState is not called.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// whisper.cpp の HTTP サーバー（whisper-server.exe）を子プロセスで起動し、
/// 発話単位の WAV を POST して認識する。
/// </summary>
public sealed class RM_WhisperServerSpeechToText : MonoBehaviour, IRM_LocalSpeechToText
{
    /// <summary>
    /// Stages of preparation. Ready only means preparation finished, so IsReady also checks that
    /// the server process is still running.
    /// </summary>
    public enum EngineState
    {
        NotPrepared,
        Downloading,
        StartingServer,
        Ready,
        Error
    }

    [Header("Settings")]
    [SerializeField] private RM_LocalAiSettings settings;
    [SerializeField] private bool logDiagnostics = false;

    [Header("Behavior")]
    [SerializeField] private bool autoPrepareOnStart = true;
    [SerializeField] private bool autoDownloadMissingAssets = true;

    const int TargetSampleRate = 16000;

    EngineState _state;
    /// <summary>
    /// Shared preparation task, made replayable with Preserve so every caller of PrepareAsync can
    /// await the same result.
    /// </summary>
    UniTask<bool> _prepareTask;
    bool _prepareStarted;

    /// <summary>
    /// This can turn false after preparation if the server stops, even while _state stays Ready.
    /// </summary>
    public bool IsReady => _state == EngineState.Ready && RM_LocalAiProcessManager.IsSttRunning;
    public EngineState State => _state;
    public string LastError => _lastError;
    /// <summary>状態が変わったとき。</summary>
    public event System.Action OnStatusChanged;

    public string StatusText
    {
        get
        {
            switch (_state)
            {
                case EngineState.Downloading:
                    // Shows the progress text built in Update, falling back to a generic label
                    // until the first update sets it.
                    return string.IsNullOrEmpty(_downloadStatusText) ? RM_Loc.T("準備中") : _downloadStatusText;
                case EngineState.StartingServer: return RM_Loc.T("サーバー起動中");
                // Ready with a stopped server shows the stopped label instead of running.
                case EngineState.Ready: return IsReady ? RM_Loc.T("動作中") : RM_Loc.T("サーバー停止中");
                case EngineState.Error: return RM_Loc.T("エラー");
                default: return RM_Loc.T("未準備");
            }
        }
    }

    string _lastError = string.Empty;
    string _downloadStatusText = string.Empty;

    /// <summary>
    /// Falls back to the shared settings object when none is assigned in the inspector.
    /// </summary>
    RM_LocalAiSettings Settings => settings != null ? settings : RM_LocalAiSettings.Shared;

    void Start()
    {
        if (autoPrepareOnStart)
        {
            // Fire-and-forget: errors end in SetState(Error) inside PrepareInternalAsync, and
            // cancellation is swallowed here.
            PrepareAsync().SuppressCancellationThrow().Forget();
        }
    }

    void Update()
    {
        if (_state == EngineState.Downloading)
        {
            var progress = RM_LocalAiModelDownloader.State;
            var phase = progress.IsSeeding ? RM_Loc.T("同梱物からコピー中") : RM_Loc.T("ダウンロード中");
            // For example, an overall progress of 0.425 shows 43% followed by the current item
            // label.
            string downloadText = progress.IsDownloading
                ? string.Format("{0} {1}%（{2}）", phase, Mathf.RoundToInt(progress.OverallProgress01 * 100f), progress.CurrentItemLabel)
                : RM_Loc.T("準備待ち");
            // The event is raised only when the text changes, so listeners are not called every
            // frame.
            if (downloadText != _downloadStatusText)
            {
                _downloadStatusText = downloadText;
                OnStatusChanged?.Invoke();
            }
        }
        // Ready かどうかはサーバーの死活でも変わるので、UI 用にポーリングで検知する
        var readyNow = IsReady;
        if (readyNow != _lastIsReady)
        {
            _lastIsReady = readyNow;
            OnStatusChanged?.Invoke();
        }
    }
    /// <summary>
    /// Last IsReady value seen by Update, used to detect changes between frames.
    /// </summary>
    bool _lastIsReady;

    public UniTask<bool> PrepareAsync(CancellationToken ct = default)
    {
        // A running or finished preparation is reused, and only after Error does a call start a
        // new attempt. The work is cancelled when this component is destroyed.
        if (_prepareStarted && _state != EngineState.Error) return _prepareTask;
        _prepareStarted = true;
        _prepareTask = PrepareInternalAsync(this.GetCancellationTokenOnDestroy()).Preserve();
        return _prepareTask;
    }

    /// <summary>
    /// Waiting for ready is the same as preparing: it starts preparation if needed and awaits the
    /// shared task.
    /// </summary>
    public UniTask<bool> WaitForReadyAsync(CancellationToken ct = default) => PrepareAsync(ct);

    async UniTask<bool> PrepareInternalAsync(CancellationToken ct)
    {
        var s = Settings;
        try
        {
            // STT 発話分割（Silero VAD）が有効でモデル未配置なら、それも取得する
            bool vadNeedsDownload = s.sttVadEnabled && !s.IsSttVadModelDownloaded();
            // A download is needed when the STT assets are not marked downloaded, the model file
            // is absent, VAD is enabled with no model, or the seeder asks for a reseed.
            bool needDownload = !s.IsSttDownloaded() || !File.Exists(s.SttModelPath)
                || vadNeedsDownload || RM_LocalAiAssetSeeder.NeedsReseed;
            if (needDownload)
            {
                if (!autoDownloadMissingAssets)
                {
                    SetState(EngineState.Error, RM_Loc.T("STT バイナリ/モデルが未配置です"));
                    return false;
                }
                SetState(EngineState.Downloading);
                bool ok = await RM_LocalAiModelDownloader.DownloadAllAsync(s, false, ct);
                // A true result is not enough on its own; the STT assets must also report as
                // downloaded afterwards.
                if (!ok || !s.IsSttDownloaded())
                {
                    SetState(EngineState.Error, RM_Loc.T("STT アセットの準備に失敗: {0}",
                        RM_LocalAiModelDownloader.State.LastError));
                    return false;
                }
            }

            SetState(EngineState.StartingServer);
            bool started = await RM_LocalAiProcessManager.EnsureSttServerRunningAsync(s, ct);
            if (!started)
            {
                SetState(EngineState.Error, RM_LocalAiProcessManager.SttLastError);
                return false;
            }

            SetState(EngineState.Ready);
            Debug.Log("[LocalAI] STT エンジン準備完了（whisper-server）"); // @LOCAL
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves the state unchanged. Unless that state is Error, later
            // PrepareAsync calls get this same false result.
            return false;
        }
        catch (Exception ex)
        {
            SetState(EngineState.Error, ex.Message);
            Debug.LogException(ex);
            return false;
        }
    }

    public async UniTask<RM_LocalSttResult> TranscribeAsync(
        float[] samples, int sampleRate, int channels, CancellationToken ct = default)
    {
        if (!IsReady)
            return RM_LocalSttResult.Failure(RM_Loc.T("STT エンジンが Ready ではありません"));
        // Fewer than 4000 samples are rejected before any request. The count is taken before
        // downmixing and resampling; at 16 kHz mono, 4000 samples is a quarter second.
        if (samples == null || samples.Length < 4000)
            return RM_LocalSttResult.Failure(RM_Loc.T("音声バッファが短すぎます"));

        try
        {
            // Channel counts below one are treated as mono.
            byte[] wavBytes = BuildWavBytes(samples, sampleRate, Math.Max(1, channels));
            if (logDiagnostics)
            {
                Debug.Log($"[LocalAI] STT 送信: {samples.Length} samples ({wavBytes.Length} bytes)"); // @LOCAL
            }

            WWWForm form = new WWWForm();
            form.AddBinaryData("file", wavBytes, "utterance.wav", "audio/wav");
            form.AddField("response-format", "json");
            form.AddField("language", Settings.sttLanguage);
            form.AddField("temperature", "0.0");
            form.AddField("suppress_nst", "true");

            // The request is sent to the inference endpoint of the server base URL from settings.
            string url = Settings.SttBaseUrl + "/inference"; // @LOCAL
            using (UnityWebRequest request = UnityWebRequest.Post(url, form))
            {
                request.timeout = Settings.sttRequestTimeoutSeconds;
                // Cancelling ct ends the wait and returns the cancelled failure from the handler
                // below.
                await request.SendWebRequest().ToUniTask(cancellationToken: ct);

                if (request.result != UnityWebRequest.Result.Success)
                {
                    // Up to 200 characters of the server's response body are attached to the error
                    // message.
                    return RM_LocalSttResult.Failure(RM_Loc.T("whisper-server 応答エラー: {0} {1}", // @LOCAL
                        request.error, Truncate(request.downloadHandler?.text, 200)));
                }

                // Only the text field of the JSON is read. A null response normalizes to empty and
                // yields the silent-segment failure.
                var response = JsonUtility.FromJson<WhisperInferenceResponse>(request.downloadHandler.text);
                string transcribed = NormalizeTranscribedText(response?.text);
                if (string.IsNullOrWhiteSpace(transcribed))
                {
                    return RM_LocalSttResult.Failure(RM_Loc.T("無音または認識不能な区間でした"));
                }

                // 「ご視聴ありがとうございました」などの定型句は、静かな音声に対する
                // Whisper の幻聴（訓練データに含まれる字幕文の丸暗記）なので棄却する
                if (IsLikelyHallucination(transcribed))
                {
                    Debug.Log($"[LocalAI] STT: 幻聴の定型句として捨てました: {transcribed}"); // @LOCAL
                    return RM_LocalSttResult.Failure(RM_Loc.T("無音に対する幻聴と判断しました"));
                }

                return RM_LocalSttResult.Success(transcribed, Settings.sttLanguage);
            }
        }
        catch (OperationCanceledException)
        {
            return RM_LocalSttResult.Failure(RM_Loc.T("キャンセルされました"));
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[LocalAI] STT 推論失敗: " + ex.Message); // @LOCAL
            return RM_LocalSttResult.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Builds a 44-byte PCM header followed by 16-bit little-endian samples, always at 16 kHz mono
    /// whatever the input rate and channel count.
    /// </summary>
    public static byte[] BuildWavBytes(float[] samples, int sampleRate, int channels)
    {
        float[] mono = DownmixToMono(samples, channels);
        float[] resampled = (sampleRate == TargetSampleRate)
            ? mono
            : ResampleLinear(mono, sampleRate, TargetSampleRate);

        // Two bytes per sample. For example, 16000 samples give a dataSize of 32000 and a
        // 32044-byte array.
        int dataSize = resampled.Length * 2;
        byte[] wav = new byte[44 + dataSize];
        using (BinaryWriter writer = new BinaryWriter(new MemoryStream(wav)))
        {
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size is the file length minus the 8 bytes of the tag and this field.
            writer.Write(36 + dataSize);
            writer.Write(Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            // The 16-byte fmt chunk holds PCM format 1, one channel, 16000 Hz, a byte rate of
            // 32000, block align 2 and 16 bits per sample.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(TargetSampleRate);
            writer.Write(TargetSampleRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(dataSize);
            foreach (float value in resampled)
            {
                float clamped = Mathf.Clamp(value, -1f, 1f);
                // Clamping keeps out-of-range floats from overflowing the short cast. 1.0 becomes
                // 32767 and -1.0 becomes -32767.
                writer.Write((short)Mathf.RoundToInt(clamped * short.MaxValue));
            }
            writer.Flush();
        }
        return wav;
    }

    static float[] DownmixToMono(float[] samples, int channels)
    {
        // Mono input is returned as the same array, not a copy.
        if (channels <= 1) return samples;
        // Samples that do not fill a whole frame are dropped. For example, 5 stereo samples give 2
        // mono samples, each the average of a pair.
        int frames = samples.Length / channels;
        float[] mono = new float[frames];
        for (int i = 0; i < frames; i++)
        {
            float sum = 0f;
            for (int ch = 0; ch < channels; ch++)
            {
                sum += samples[i * channels + ch];
            }
            mono[i] = sum / channels;
        }
        return mono;
    }

    static float[] ResampleLinear(float[] samples, int fromRate, int toRate)
    {
        // Empty input or non-positive rates return the input unchanged.
        if (samples.Length == 0 || fromRate <= 0 || toRate <= 0) return samples;
        // Output length scales by the rate ratio and is at least 1. For example, 48000 samples at
        // 48 kHz give 16000.
        int outLength = Mathf.Max(1, Mathf.RoundToInt(samples.Length * (float)toRate / fromRate));
        float[] resampled = new float[outLength];
        for (int i = 0; i < outLength; i++)
        {
            // Each output index maps to a fractional source position; from 48 kHz to 16 kHz,
            // output 5 reads source 15.0. Indices clamp to the last sample, so the tail repeats
            // rather than overrunning.
            float src = i * (float)fromRate / toRate;
            int index0 = Mathf.Min((int)src, samples.Length - 1);
            int index1 = Mathf.Min(index0 + 1, samples.Length - 1);
            float t = src - index0;
            resampled[i] = Mathf.Lerp(samples[index0], samples[index1], t);
        }
        return resampled;
    }

    /// <summary>
    /// 幻聴の定型句だけからなる結果かを判定する（記号・空白を除いて一致か、
    /// 定型句を含み残りがごく僅かなら定型句そのもの。文脈付きの発話は残す）
    /// </summary>
    static bool IsLikelyHallucination(string text)
    {
        // Punctuation, brackets, music notes and whitespace are stripped first. Text made only of
        // such characters counts as hallucination.
        string t = HallucinationNoiseChars.Replace(text ?? string.Empty, string.Empty);
        if (t.Length == 0) return true;
        var lower = t.ToLowerInvariant();
        foreach (string phrase in HallucinationPhrases)
        {
            string key = HallucinationNoiseChars.Replace(phrase, string.Empty).ToLowerInvariant();
            if (key.Length == 0) continue;
            // A phrase match counts only if at most 4 characters remain after removing every
            // occurrence. For example, お疲れ様でした with 明日も leaves 3 characters and is rejected, while
            // a longer sentence around the phrase is kept.
            if (lower.Contains(key, StringComparison.Ordinal)
                && lower.Replace(key, string.Empty).Length <= 4) return true;
        }
        return false;
    }

    /// <summary>
    /// 認識結果から音声を伴わない注記（[刀鸣声] などの角括弧・丸括弧だけで
    /// できた結果）を除く。注記だけの結果は空文字にして空扱いにする。
    /// </summary>
    static string NormalizeTranscribedText(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var text = raw.Trim();
        // A whole result enclosed in one pair of brackets, such as a sound annotation, becomes
        // empty.
        if (BracketOnlyText.IsMatch(text)) return string.Empty;
        return text;
    }

    static string Truncate(string text, int maxLength)
    {
        // Null becomes empty, and text longer than maxLength is cut to that length with an
        // ellipsis appended.
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength) return text ?? string.Empty;
        return text.Substring(0, maxLength) + "…";
    }

    /// <summary>
    /// Every state change notifies listeners. An error message is stored only when one is given, so
    /// LastError keeps the previous message through later non-error states.
    /// </summary>
    void SetState(EngineState newState, string error = null)
    {
        _state = newState;
        if (error != null)
        {
            _lastError = error;
            Debug.LogWarning("[LocalAI] STT 状態エラー: " + error); // @LOCAL
        }
        OnStatusChanged?.Invoke();
    }

    [Serializable]
    private sealed class WhisperInferenceResponse
    {
        /// <summary>
        /// The only field read from the server's JSON reply.
        /// </summary>
        public string text;
    }

    /// <summary>
    /// Matches a result that opens with one bracket, holds up to 40 non-closing characters and ends
    /// with one bracket. The opening and closing bracket kinds need not match each other.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex BracketOnlyText =
        new System.Text.RegularExpressions.Regex(@"^[\[\(（【][^\]\)）】]{0,40}[\]\)）】]$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// 無音に対する Whisper の幻聴で現れる定型句（訓練データに含まれる字幕の丸暗記）。
    /// 推論後のテキストがほぼこれだけからなる場合に棄却し、文脈付きの発話は残す。
    /// </summary>
    static readonly string[] HallucinationPhrases =
    {
        "ご視聴ありがとうございました", "ご視聴ありがとうございます",
        "最後までご視聴ありがとうございました", "ご覧いただきありがとうございました",
        "チャンネル登録", "高評価", "字幕", "おやすみなさい",
        "お疲れ様でした", "おつかれさまでした", "ありがとうございました", "ありがとうございます",
        "thank you for watching", "thanks for watching", "subscribe"
    };

    /// <summary>
    /// Characters ignored when comparing text with the phrase list, both in the result and in each
    /// phrase.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex HallucinationNoiseChars =
        new System.Text.RegularExpressions.Regex(@"[\s、。,.!！?？・…~〜「」『』()（）\[\]【】♪]",
            System.Text.RegularExpressions.RegexOptions.Compiled);
}
