/*
 * Turns live microphone input into vowel mouth shapes on a face patch, and feeds the same audio to
 * utterance detection that raises speech snapshot and recording events. Each Update first reopens
 * the microphone after an audio configuration change, or retries a closed microphone once
 * _nextRetryAt passes. It then pulls new clip samples, downmixes them to one channel, resamples to
 * 16 kHz, and pushes them into an analysis ring and the speech window. A no-signal check may
 * reopen the device at the next candidate frequency. Every 0.08 s the latest 512 samples are
 * levelled and classified, and the shapes that are due are applied. Retries, telemetry and log
 * throttling share _reopenCount, _problemSince and _workingHz; StartMicrophone must succeed before
 * any capture, because it builds the resampler and the speech window and resets the read
 * positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


/// <summary>
/// Unity component whose microphone work happens only in Update, so it captures nothing while
/// disabled or while _micEnabled is false.
/// </summary>
public sealed class RM_MicrophoneLipSyncDriver : MonoBehaviour
{
    [Header("Microphone")]
    [SerializeField] private string microphoneDeviceName = string.Empty;
    /// <summary>
    /// Length of the looping capture clip; CaptureFrame also treats a gap this long between reads
    /// as lost audio and resyncs instead of reading.
    /// </summary>
    [SerializeField] private int microphoneLengthSeconds = 2;
    /// <summary>
    /// Compared with the RMS dBFS of each analysis; below it the mouth may close, and the speech
    /// window receives the next chunks as unvoiced.
    /// </summary>
    [SerializeField] private float volumeGateDb = -40f;
    [SerializeField] private string baseExpressionKey = "natural";
    [SerializeField] private bool autoFindFacePatchInScene = true;
    [SerializeField] private bool resetToClosedMouthWhenSilent = true;
    /// <summary>
    /// Example: last voiced analysis at 10.00 s; silent analyses at 10.08 and 10.16 keep the mouth
    /// open (0.08 and 0.16 are not above 0.16), and one at 10.24 closes it.
    /// </summary>
    [SerializeField, Range(0.02f, 0.3f)] private float silenceHoldSeconds = 0.16f;
    /// <summary>
    /// Size of the majority-vote history in SmoothShape, treated as at least 1.
    /// </summary>
    [SerializeField, Range(1, 60)] private int smoothingFrames = 4;
    [SerializeField, Range(0.5f, 1.5f)] [Tooltip("母音距離に掛ける「あ」のバイアス。1より小さいほど「あ」に分類されやすい(0.9 = 10%寄せ)")]
    private float aShapeBias = 0.9f;

    [Header("Lip Sync")]
    [SerializeField] private RM_FacePatchController facePatch;
    [SerializeField] private bool logDiagnostics;

    [Header("Utterance Recording (VAD)")]
    [Tooltip("発話区間検出と途中・確定音声の配信を有効にする")]
    [SerializeField] private bool utteranceRecordingEnabled = true;
    [Tooltip("この秒数だけ無音（音量ゲート未満）が続いたら発話終了とみなす")]
    [SerializeField, Range(0.3f, 3.0f)] private float utteranceEndSilenceSeconds = 0.9f;
    [Tooltip("この秒数未満の発話区間はノイズとして捨てる")]
    [SerializeField, Range(0.1f, 2.0f)] private float utteranceMinSeconds = 0.5f;
    [Tooltip("文字起こしへ渡す直近の音声窓の最大秒数。長い発話でもこの長さを保持する")]
    [SerializeField, Range(3.0f, 60.0f)] private float utteranceMaxSeconds = 6.0f;
    [Tooltip("発話区間のうち音量ゲートを超えていたフレームの割合がこれ未満なら、瞬間的なノイズとみなして捨てる")]
    [SerializeField, Range(0f, 0.9f)] private float utteranceMinVoicedRatio = 0.2f;
    /// <summary>
    /// Recently detected shapes used by SmoothShape; it is kept when the microphone reopens.
    /// </summary>
    private readonly Queue<MouthShape> _history = new Queue<MouthShape>();
    private bool _micEnabled = true;
    /// <summary>
    /// -999 marks "no level yet"; it is reset on every stop and read as the voiced flag for the
    /// speech window.
    /// </summary>
    private float _lastDb = -999f;
    private int _recordChannels = 1;
    /// <summary>
    /// Set on each open to the candidate count, but never below 2; while _reopenCount is below it,
    /// retries wait 1 s and log verbosely, after that 10 s.
    /// </summary>
    private int _fastReopenLimit = 1;
    /// <summary>
    /// Both scratch buffers grow to the next power of two when a chunk is larger; the resampled one
    /// is passed by ref so the resampler can replace it.
    /// </summary>
    private float[] _monoScratch = new float[1024];
    private float[] _resampledScratch = new float[1024];
    /// <summary>
    /// Per-channel smoothed mean-square energy, used to pick which channel to keep.
    /// </summary>
    private float[] _channelEnergy = new float[2];
    /// <summary>
    /// Last 512 samples at 16 kHz, i.e. 32 ms, filled by AppendToAnalysisRing and read by
    /// AnalyzeAndApply.
    /// </summary>
    private readonly float[] _analysisRing = new float[512];

    public event Action<RM_SpeechSnapshot> OnSpeechSnapshot;
    public event Action<long> OnSpeechStarted;
    /// <summary>
    /// Raised on every stop and on every capture resync, so listeners can drop partial audio.
    /// </summary>
    public event Action OnCaptureStopped;
    public event Action<float[]> OnUtteranceRecorded;
    /// <summary>
    /// The array is the reused resample scratch buffer: only the first count entries are new, and
    /// it is overwritten on the next capture.
    /// </summary>
    public event Action<float[], int> OnProcessed16kFrames;

    private const int ProcessingSampleRate = 16000;
    private const int AnalysisWindowSamples = 512;
    /// <summary>
    /// Measured with Time.time (scaled game time), unlike the real-time thresholds below.
    /// </summary>
    private const float AnalysisIntervalSeconds = 0.08f;
    private const string PrefsMicrophoneDeviceKey = "RM_MicrophoneLipSyncDriver_DeviceName";
    /// <summary>
    /// A position that had advanced and then stays still this long counts as stalled;
    /// InitialStalledSeconds applies while it has never moved since opening.
    /// </summary>
    private const double StalledSeconds = 2.0;
    private const double InitialStalledSeconds = 6.0;
    private const double DigitalSilenceSeconds = 3.0;
    private const double ReopenDelaySeconds = 1.0;
    private const double SlowRetrySeconds = 10.0;
    private const double NoDeviceRetrySeconds = 2.0;
    /// <summary>
    /// CurrentInputProblem reports a problem only once it has lasted this long.
    /// </summary>
    private const double ProblemHintDelaySeconds = 8.0;
    private const double LevelLogIntervalSeconds = 60.0;
    /// <summary>
    /// Inside this window a repeat of the same non-verbose problem key is counted instead of
    /// logged.
    /// </summary>
    private const double RepeatedProblemLogSeconds = 300.0;

    public enum InputProblem
    {
        None,
        NoSignal,
        OpenFailed,
    }

    private enum MouthShape
    {
        Close,
        A,
        I,
        U,
        E,
        O,
    }

    /// <summary>
    /// Unscaled real time, so retries and stall checks keep running when timeScale is 0.
    /// </summary>
    private static double Now => Time.realtimeSinceStartupAsDouble;

    // 母音ごとの典型的な第1・第2フォルマント(Hz)。検出したフォルマントとの対数距離で口形を選ぶ。
    private static readonly float[] _envelopeBuffer = new float[AnalysisWindowSamples];

    /// <summary>
    /// Ties are broken by order here, because the search only replaces the best on a strictly
    /// smaller distance.
    /// </summary>
    private static readonly (MouthShape shape, float f1, float f2)[] VowelFormants = new[]
    {
        (MouthShape.A, 775f, 1175f),
        (MouthShape.I, 300f, 2400f),
        (MouthShape.U, 350f, 1150f),
        (MouthShape.E, 475f, 1950f),
        (MouthShape.O, 450f, 800f),
    };
    private AudioClip _micClip;
    private string _activeDeviceName;
    private float[] _analysisBuffer;
    private float[] _spectrum;
    private float _lastAnalysisTime;
    private MouthShape _currentShape = MouthShape.Close;
    private float _lastNonSilentTime;
    private bool _isMicActive;
    private float _lastLevel01;
    /// <summary>
    /// Frequency passed to Microphone.Start; _recordHz is what the clip actually reports and is
    /// used for resampling and silence limits.
    /// </summary>
    private int _requestedHz;
    private int _recordHz;
    /// <summary>
    /// Both caps at 0 mean the device accepts any frequency.
    /// </summary>
    private int _capsMinHz;
    private int _capsMaxHz;

    // 録音周波数から16kHzへの変換は自前のリサンプラで行う
    private RM_AudioStreamResampler _resampler;
    private int _selectedChannel;
    private int _analysisWrite;
    private int _analysisFilled;

    private double _openedAt;
    /// <summary>
    /// Together with the next two fields, detects a clip position that stops moving, and whether it
    /// ever moved since opening.
    /// </summary>
    private int _lastSeenPosition;
    private double _lastPositionChangeAt;
    private bool _positionAdvanced;
    /// <summary>
    /// Counted in record-rate frames, and only from chunks that are entirely zero; it is compared
    /// against seconds times _recordHz.
    /// </summary>
    private long _silentFramesSinceOpen;
    private bool _signalConfirmed;
    /// <summary>
    /// 0 lets Update retry on the next frame.
    /// </summary>
    private double _nextRetryAt;
    /// <summary>
    /// Set from the audio settings callback and consumed by the next Update.
    /// </summary>
    private bool _audioConfigurationChanged;
    private bool _audioDeviceWasChanged;
    /// <summary>
    /// Device whose retry history is kept; switching devices clears it, including _workingHz.
    /// </summary>
    private string _trackedDeviceName;
    /// <summary>
    /// Requested frequency at which this device last delivered a nonzero sample; it is tried first
    /// on later opens, 0 when unknown.
    /// </summary>
    private int _workingHz;
    private InputProblem _problemKind = InputProblem.None;
    /// <summary>
    /// Attempts in the current problem episode; also indexes the frequency candidates.
    /// </summary>
    private int _reopenCount;
    /// <summary>
    /// Limits telemetry to one open_failed or no_signal warning per episode.
    /// </summary>
    private bool _problemReported;
    private string _lastProblemLogKey;
    private int _suppressedProblemLogs;
    private double _levelWindowStartedAt;
    private float _levelPeakDb;
    private int _levelAnalyses;
    private int _levelAnalysesOverGate;
    private int _levelChunks;
    private int _levelZeroChunks;
    private readonly List<int> _triedHz = new List<int>();
    /// <summary>
    /// Replaced with a new instance on every successful open.
    /// </summary>
    private RM_RealtimeSpeechWindow _speechWindow;
    private int _lastCapturePosition;
    private double _lastCaptureAt;
    /// <summary>
    /// Negative when no problem episode is running.
    /// </summary>
    private double _problemSince = -1.0;
    private string _problemFirstCause = string.Empty;
    private double _lastProblemLogAt = double.NegativeInfinity;
    /// <summary>
    /// Interleaved capture buffer; one second at 16 kHz mono before any growth.
    /// </summary>
    private float[] _captureScratch = new float[16000];

    [Header("Realtime Recognition")]
    [Tooltip("発話中の音声を文字起こしへ渡す間隔。処理中は最新1件だけ保持する")]
    [SerializeField, Range(0.2f, 2.0f)] private float partialIntervalSeconds = 0.5f;
    [Tooltip("最初の途中認識に必要な音声長。短すぎる入力による誤認識を抑える")]
    [SerializeField, Range(0.5f, 3.0f)] private float firstPartialSeconds = 1.0f;

    // 口形の反映を音声処理の遅れ分だけ遅らせ、語頭の母音と口が先行して見えるのを抑える
    private readonly Queue<(double at, MouthShape shape)> _delayedMouthShapes =
        new Queue<(double at, MouthShape shape)>();
    /// <summary>
    /// Kept within 0 to 0.25 s; at 0.005 s or less, shapes are applied without queuing.
    /// </summary>
    private float _lipSyncApplyDelaySeconds;

    public float LipSyncDelaySeconds => _lipSyncApplyDelaySeconds;

    /// <summary>
    /// Awake runs before OnEnable, so the analysis buffers and the face patch lookup exist before
    /// the first open.
    /// </summary>
    private void Awake()
    {
        _analysisBuffer = new float[AnalysisWindowSamples];
        _spectrum = new float[AnalysisWindowSamples];
        ResolveFacePatch();
    }

    /// <summary>
    /// OnEnable runs before Start, so this opens only if that attempt left the microphone closed,
    /// trying the next candidate without waiting for _nextRetryAt.
    /// </summary>
    private void Start()
    {
        if (!_isMicActive)
        {
            StartMicrophone("start");
        }
    }

    /// <summary>
    /// Clears the retry counters but keeps _workingHz, so a re-enabled component starts fresh while
    /// still trying the frequency known to work first.
    /// </summary>
    private void OnEnable()
    {
        AudioSettings.OnAudioConfigurationChanged += HandleAudioConfigurationChanged;

        ResetInputTracking(forgetWorkingFrequency: false);
        StartMicrophone("enabled");
    }

    private void OnDisable()
    {
        AudioSettings.OnAudioConfigurationChanged -= HandleAudioConfigurationChanged;
        StopMicrophone();
        ResetInputTracking(forgetWorkingFrequency: false);
    }

    /// <summary>
    /// After OnDisable nothing is open any more, so this mostly resets the window and raises
    /// OnCaptureStopped again.
    /// </summary>
    private void OnDestroy()
    {
        StopMicrophone();
    }

    private void Update()
    {
        if (!_micEnabled)
        {
            return;
        }

        var now = Now;

        // A configuration change wins over everything else this frame; capture resumes on the next
        // Update, with the reopened clip.
        if (_audioConfigurationChanged)
        {
            var deviceChanged = _audioDeviceWasChanged;
            _audioConfigurationChanged = false;
            _audioDeviceWasChanged = false;

            Debug.Log($"[MicrophoneLipSync] 音声の設定が変わったのでマイクを開き直します deviceWasChanged={deviceChanged} outputHz={AudioSettings.outputSampleRate}");
            StartMicrophone(deviceChanged ? "audio-device-changed" : "audio-config-changed");
            return;
        }

        // A closed microphone is retried only once _nextRetryAt is reached; no capture or analysis
        // happens meanwhile.
        if (!_isMicActive || _micClip == null)
        {
            if (now >= _nextRetryAt)
            {
                StartMicrophone("retry");
            }

            return;
        }

        if (!CaptureFrame(now))
        {
            return;
        }

        // True means the microphone was just reopened or closed, so analysing the reset state is
        // skipped this frame.
        if (CheckInputSignal(now))
        {
            return;
        }

        if (Time.time - _lastAnalysisTime >= AnalysisIntervalSeconds)
        {
            _lastAnalysisTime = Time.time;
            AnalyzeAndApply();
        }

        // Runs every frame, not only after an analysis, so queued shapes land close to their due
        // time.
        DrainDelayedMouthShapes(now);
        LogLevelSummaryIfDue(now);
    }

    private void HandleAudioConfigurationChanged(bool deviceWasChanged)
    {
        // ここでは再オープンしない。フラグに溜めてメインスレッドの次のUpdateで再オープンする
        _audioConfigurationChanged = true;
        // OR-ing keeps a device change reported even when a later callback before the next Update
        // says false.
        _audioDeviceWasChanged |= deviceWasChanged;
    }

    /// <summary>
    /// リングバッファから新規サンプルを取り出し、音声窓の追記とVADを行う。
    /// 録音停止を検出した場合などは false を返す。
    /// </summary>
    private bool CaptureFrame(double now)
    {
        // Position is the current sample frame in the looping clip; a negative value or a stopped
        // recording hands off to HandleRecordingStopped.
        var micPosition = Microphone.GetPosition(_activeDeviceName);
        if (micPosition < 0 || !Microphone.IsRecording(_activeDeviceName))
        {
            HandleRecordingStopped(now, micPosition);
            return false;
        }

        if (micPosition != _lastSeenPosition)
        {
            _lastSeenPosition = micPosition;
            _lastPositionChangeAt = now;
            _positionAdvanced = true;
        }

        if (now - _lastCaptureAt >= microphoneLengthSeconds)
        {
            // 録音バッファが一周以上進んだ場合、抜けた区間が無音フレームとして処理されると
            // VADで発話が切られるため、検知区間を捨てて再同期する。
            _speechWindow?.Reset();
            _resampler?.Reset();
            OnCaptureStopped?.Invoke();
            // Resyncs to the current position, so the next capture reads only audio recorded after
            // this point.
            _lastCapturePosition = micPosition;
            _lastCaptureAt = now;
            Debug.LogWarning("[RealtimeSpeech] マイク収録が遅れたため古い音声を破棄しました");
            return true;
        }

        _lastCaptureAt = now;
        var clipSamples = _micClip.samples;
        // New frames since the last read, unwrapped across the loop point. Example: 2 s clip at 48
        // kHz = 96000 frames, last 95000, now 1000: 1000 - 95000 + 96000 = 2000.
        var newStart = micPosition - _lastCapturePosition;
        if (newStart < 0)
        {
            newStart += clipSamples;
        }

        _lastCapturePosition = micPosition;
        // Zero when the position has not moved since the last read.
        if (newStart <= 0)
        {
            return true;
        }

        var channels = _recordChannels;
        var interleavedLength = newStart * channels;
        if (_captureScratch.Length < interleavedLength)
        {
            _captureScratch = new float[Mathf.NextPowerOfTwo(interleavedLength)];
        }

        // Start of the new region: in the example (1000 - 2000 + 96000) % 96000 = 95000, so the
        // read spans the loop point.
        var offset = (micPosition - newStart + clipSamples) % clipSamples;
        var gotData = _micClip.GetData(_captureScratch.AsSpan(0, interleavedLength), offset);
        if (!gotData)
        {
            // The read position has already advanced, so a failed read drops these frames without
            // counting them in the level summary.
            return true;
        }

        if (_monoScratch.Length < newStart)
        {
            _monoScratch = new float[Mathf.NextPowerOfTwo(newStart)];
        }

        // 1chunk内に0以外のサンプルが1つでもあれば「信号あり」とみなす
        var chunkHasSignal = DownmixToMono(_captureScratch, newStart, channels, _monoScratch);
        _levelChunks++;
        if (chunkHasSignal)
        {
            if (!_signalConfirmed)
            {
                ConfirmSignal(now);
            }
        }
        else
        {
            _levelZeroChunks++;
            _silentFramesSinceOpen += newStart;
        }

        // Returns how many 16 kHz samples are ready; the resampler keeps its own state between
        // calls, which is why every open resets it.
        var resampledCount = _resampler.Process(_monoScratch, newStart, ref _resampledScratch);
        if (resampledCount <= 0)
        {
            return true;
        }

        AppendToAnalysisRing(_resampledScratch, resampledCount);

        if (utteranceRecordingEnabled)
        {
            // The voiced flag comes from the latest analysis, which can be up to one analysis
            // interval older than this chunk.
            _speechWindow?.Push(_resampledScratch, resampledCount, _lastDb >= volumeGateDb, now);
        }

        OnProcessed16kFrames?.Invoke(_resampledScratch, resampledCount);
        return true;
    }

    /// <summary>
    /// インターリーブ配列をモノラルへ書き出し、0以外のサンプルがあったかを返す。
    /// 複数チャンネルの端末では、チャンネルごとのエネルギーを追従させ最も強いチャンネルを選ぶ。
    /// </summary>
    private bool DownmixToMono(float[] interleaved, int frames, int channels, float[] mono)
    {
        var hasSignal = false;

        if (channels <= 1)
        {
            // With one channel the chunk is copied as it is.
            for (var i = 0; i < frames; i++)
            {
                var sample = interleaved[i];
                mono[i] = sample;
                hasSignal |= sample != 0f;
            }

            return hasSignal;
        }

        if (_channelEnergy.Length < channels)
        {
            _channelEnergy = new float[channels];
        }

        var strongest = 0;
        for (var ch = 0; ch < channels; ch++)
        {
            double energy = 0.0;
            for (var i = 0; i < frames; i++)
            {
                var sample = interleaved[i * channels + ch];
                energy += sample * sample;
                hasSignal |= sample != 0f;
            }

            // Exponential smoothing, 0.8 old plus 0.2 new mean square. Example: previous 0.001,
            // chunk mean 0.006 gives 0.0008 + 0.0012 = 0.002.
            _channelEnergy[ch] = _channelEnergy[ch] * 0.8f + (float)(energy / frames) * 0.2f;
            // Strict comparison, so on equal energy the lower channel index stays strongest.
            if (_channelEnergy[ch] > _channelEnergy[strongest])
            {
                strongest = ch;
            }
        }

        // 勝者が2倍超引き離したときだけ切り替え、拮抗時のチャンネル切替でノイズ床がチラつくのを防ぐ
        if (_selectedChannel >= channels || _channelEnergy[strongest] > _channelEnergy[_selectedChannel] * 2f)
        {
            _selectedChannel = strongest;
        }

        for (var i = 0; i < frames; i++)
        {
            mono[i] = interleaved[i * channels + _selectedChannel];
        }

        return hasSignal;
    }

    /// <summary>
    /// Overwrites the oldest samples, so once full, _analysisWrite points at the oldest one;
    /// _analysisFilled stops at 512 and is zeroed on every open, so analysis waits for 512 fresh
    /// samples.
    /// </summary>
    private void AppendToAnalysisRing(float[] samples, int count)
    {
        for (var i = 0; i < count; i++)
        {
            _analysisRing[_analysisWrite] = samples[i];
            _analysisWrite = (_analysisWrite + 1) % _analysisRing.Length;
        }

        _analysisFilled = Math.Min(_analysisRing.Length, _analysisFilled + count);
    }

    /// <summary>
    /// Built with the inspector values current at open time; its events are forwarded to this
    /// component's events.
    /// </summary>
    private void CreateSpeechWindow()
    {
        _speechWindow = new RM_RealtimeSpeechWindow(
            maxDurationSeconds: utteranceMaxSeconds,
            partialIntervalSeconds: partialIntervalSeconds,
            firstPartialSeconds: firstPartialSeconds,
            endSilenceSeconds: utteranceEndSilenceSeconds,
            minDurationSeconds: utteranceMinSeconds,
            minVoicedRatio: utteranceMinVoicedRatio);
        _speechWindow.SpeechStarted += id => OnSpeechStarted?.Invoke(id);
        _speechWindow.SnapshotReady += snapshot =>
        {
            if (logDiagnostics)
            {
                Debug.Log(
                    $"[RealtimeSpeech] capture id={snapshot.UtteranceId} seq={snapshot.Sequence} final={snapshot.IsFinal} audioMs={snapshot.Samples.Length * 1000 / ProcessingSampleRate}");
            }

            OnSpeechSnapshot?.Invoke(snapshot);
            if (snapshot.IsFinal)
            {
                // A final snapshot reaches OnSpeechSnapshot first and then OnUtteranceRecorded
                // with the same samples.
                OnUtteranceRecorded?.Invoke(snapshot.Samples);
            }
        };
    }

    /// <summary>
    /// An assigned patch is kept; otherwise the scene is searched once, from Awake, and the result
    /// may be null.
    /// </summary>
    private void ResolveFacePatch()
    {
        if (facePatch != null)
        {
            return;
        }

        if (!autoFindFacePatchInScene)
        {
            return;
        }

        facePatch = FindObjectOfType<RM_FacePatchController>();
        if (logDiagnostics)
        {
            Debug.Log($"[MicrophoneLipSync] auto resolved FacePatch={facePatch}");
        }
    }

    /// <summary>
    /// Nothing is applied now; because ApplyMouthShape ignores an unchanged shape, the new patch
    /// first shows a mouth at the next change of shape.
    /// </summary>
    public void SetFacePatch(RM_FacePatchController newFacePatch)
    {
        facePatch = newFacePatch;
    }

    public void SetBaseExpressionKey(string expressionKey)
    {
        // Used only when the face patch returns no preferred base key; a blank key here falls back
        // to "natural" at apply time.
        baseExpressionKey = expressionKey ?? "natural";
    }

    public void SetLipSyncDelaySeconds(float seconds)
    {
        // Example: 0.4 becomes 0.25 and -1 becomes 0.
        var delay = Mathf.Clamp(seconds, 0f, 0.25f);
        _lipSyncApplyDelaySeconds = delay;

        // Switching the delay off flushes the queue and applies only the last queued shape, so the
        // skipped shapes never appear.
        if (delay <= 0.005f && _delayedMouthShapes.Count > 0)
        {
            var last = MouthShape.Close;
            while (_delayedMouthShapes.Count > 0)
            {
                last = _delayedMouthShapes.Dequeue().shape;
            }

            ApplyMouthShape(last);
        }
    }

    /// <summary>
    /// Saves the choice and sets the inspector field; a blank name removes the saved key, so the
    /// next open picks the first device.
    /// </summary>
    public void SetPreferredDeviceName(string deviceName)
    {
        var preferred = deviceName ?? string.Empty;
        if (string.IsNullOrWhiteSpace(preferred))
        {
            PlayerPrefs.DeleteKey(PrefsMicrophoneDeviceKey);
        }
        else
        {
            PlayerPrefs.SetString(PrefsMicrophoneDeviceKey, preferred);
        }

        PlayerPrefs.Save();
        microphoneDeviceName = preferred;

        // No reopen when the microphone is already running on the device this name resolves to.
        if (_isMicActive &&
            string.Equals(_activeDeviceName, ResolveDeviceName(preferred), StringComparison.Ordinal))
        {
            return;
        }

        // An inactive component only stores the name; OnEnable opens it later.
        if (isActiveAndEnabled)
        {
            ResetInputTracking(forgetWorkingFrequency: false);
            StartMicrophone("device-selected");
        }
    }

    /// <summary>
    /// Turning off closes the microphone at once and, if enabled, closes the mouth without the
    /// apply delay; turning on reopens only while the component is active.
    /// </summary>
    public void SetMicEnabled(bool enabled)
    {
        if (_micEnabled == enabled)
        {
            return;
        }

        _micEnabled = enabled;
        if (!_micEnabled)
        {
            StopMicrophone();
            ResetInputTracking(forgetWorkingFrequency: false);
            if (resetToClosedMouthWhenSilent)
            {
                ApplyMouthShape(MouthShape.Close);
            }
            return;
        }

        if (isActiveAndEnabled)
        {
            ResetInputTracking(forgetWorkingFrequency: false);
            StartMicrophone("mic-on");
        }
    }

    /// <summary>
    /// The inspector field overrides the saved preference; both are set together by
    /// SetPreferredDeviceName.
    /// </summary>
    private string ResolvePreferredDeviceName()
    {
        if (!string.IsNullOrWhiteSpace(microphoneDeviceName))
        {
            return microphoneDeviceName;
        }

        return PlayerPrefs.GetString(PrefsMicrophoneDeviceKey, string.Empty);
    }

    /// <summary>
    /// Match order: exact, then case-insensitive, then case-insensitive substring, then the first
    /// device. Example: "usb" with devices "Built-in" and "USB Mic" reaches the substring step and
    /// returns "USB Mic". It returns empty only when there are no devices.
    /// </summary>
    private static string ResolveDeviceName(string preferredName)
    {
        var devices = Microphone.devices;
        if (devices.Length == 0)
        {
            return string.Empty;
        }

        if (string.IsNullOrWhiteSpace(preferredName))
        {
            return devices[0];
        }

        return devices.FirstOrDefault(name => string.Equals(name, preferredName, StringComparison.Ordinal))
               ?? devices.FirstOrDefault(name => string.Equals(name, preferredName, StringComparison.OrdinalIgnoreCase))
               ?? devices.FirstOrDefault(name => name.IndexOf(preferredName, StringComparison.OrdinalIgnoreCase) >= 0)
               ?? devices[0];
    }

    // 録音周波数の候補: 動作実績 > 処理用16kHz > 出力サンプリングレート > 48k/44.1k。
    // デバイスのCAPS範囲外は除く。選んだ周波数で起動不能ならこのリストを順に試す。
    private static int[] BuildRecordFrequencyCandidates(int capsMinHz, int capsMaxHz, int outputHz, int workingHz)
    {
        var candidates = new List<int>(5);
        // Both caps at 0 accept every frequency.
        bool anyFrequency = capsMinHz == 0 && capsMaxHz == 0;

        void Add(int hz)
        {
            // Duplicates collapse: a working frequency of 16000 is listed once. Example: caps
            // 44100-48000 and output 48000 give [48000, 44100]; caps 8000-16000 give [16000].
            if (hz <= 0 || candidates.Contains(hz))
            {
                return;
            }

            if (anyFrequency || (hz >= capsMinHz && hz <= capsMaxHz))
            {
                candidates.Add(hz);
            }
        }

        Add(workingHz);
        Add(ProcessingSampleRate);
        Add(outputHz);
        Add(48000);
        Add(44100);

        // 範囲内の候補がなければ、CAPSの上限値(なければ16kHz)を試す
        if (candidates.Count == 0)
        {
            // Example: caps 8000-11025 reject every candidate, so 11025 is tried alone.
            candidates.Add(capsMaxHz > 0 ? capsMaxHz : ProcessingSampleRate);
        }

        return candidates.ToArray();
    }

    /// <summary>
    /// Always closes the current clip first, so every call restarts capture from a clean state.
    /// </summary>
    private void StartMicrophone(string reason)
    {
        if (!_micEnabled)
        {
            return;
        }

        StopMicrophone();

        var now = Now;
        var devices = Microphone.devices;
        if (devices.Length == 0)
        {
            LogProblem("no-device", "[MicrophoneLipSync] マイクデバイスが見つかりません", now, false);
            // With no devices, the next attempt comes through Update after 2 s.
            _nextRetryAt = now + NoDeviceRetrySeconds;
            return;
        }

        _activeDeviceName = ResolveDeviceName(ResolvePreferredDeviceName());

        // 別のデバイスに切り替わったら、前のデバイスの動作実績と問題の追跡を捨てる
        if (!string.Equals(_activeDeviceName, _trackedDeviceName, StringComparison.Ordinal))
        {
            _trackedDeviceName = _activeDeviceName;
            ResetInputTracking(forgetWorkingFrequency: true);
        }

        Microphone.GetDeviceCaps(_activeDeviceName, out _capsMinHz, out _capsMaxHz);

        var candidates = BuildRecordFrequencyCandidates(_capsMinHz, _capsMaxHz, AudioSettings.outputSampleRate, _workingHz);
        // 候補を順に替える再オープンは、候補数(最低2回)まで1秒間隔で行う
        _fastReopenLimit = Math.Max(2, candidates.Length);

        // Cycles through the candidates as attempts fail. Example with [48000, 44100]: attempt 0
        // uses 48000, 1 uses 44100, 2 uses 48000 again.
        _requestedHz = candidates[_reopenCount % candidates.Length];
        // Taken before this attempt's result changes the counters.
        var verbose = IsVerboseAttempt();

        var deviceIndex = Array.IndexOf(devices, _activeDeviceName);
        _micClip = Microphone.Start(_activeDeviceName, true, microphoneLengthSeconds, _requestedHz);
        _isMicActive = _micClip != null;

        if (!_isMicActive)
        {
            _triedHz.Add(_requestedHz);
            BeginProblem(InputProblem.OpenFailed, "open-failed", now);

            LogProblem(
                "open-failed",
                $"[MicrophoneLipSync] マイクの起動に失敗しました device={_activeDeviceName} requested={_requestedHz}Hz caps={DescribeCaps()} reopen={_reopenCount}。{DescribeOpenFailureHint()}",
                now,
                verbose);

            if (!_problemReported)
            {
                _problemReported = true;
                RM_Telemetry.TrackWarning("app.mic.open_failed", new[]
                {
                    ("reason", (object)reason),
                    ("requestedHz", _requestedHz),
                    ("capsMinHz", _capsMinHz),
                    ("capsMaxHz", _capsMaxHz),
                    ("outputHz", AudioSettings.outputSampleRate),
                    ("deviceIndex", deviceIndex),
                    ("deviceCount", devices.Length),
                });
            }

            _reopenCount++;
            // Example with a limit of 2: the first failure gives count 1 and a 1 s retry, the
            // second gives count 2 and a 10 s retry.
            _nextRetryAt = now + (_reopenCount < _fastReopenLimit ? ReopenDelaySeconds : SlowRetrySeconds);
            return;
        }

        // The clip may report a different rate than requested, so the resampler is built from the
        // clip.
        _recordHz = _micClip.frequency;
        _recordChannels = Mathf.Max(1, _micClip.channels);

        // A resampler with the same input rate is kept and reset rather than rebuilt.
        if (_resampler == null || _resampler.InputSampleRate != _recordHz)
        {
            _resampler = new RM_AudioStreamResampler(_recordHz, ProcessingSampleRate);
        }
        else
        {
            _resampler.Reset();
        }

        // Per-open state is reset here; the positions start at 0 so the first capture reads from
        // the start of the new clip.
        Array.Clear(_channelEnergy, 0, _channelEnergy.Length);
        _selectedChannel = 0;
        _analysisWrite = 0;
        _analysisFilled = 0;
        _lastCapturePosition = 0;
        _lastSeenPosition = 0;
        _openedAt = now;
        _lastCaptureAt = now;
        _lastPositionChangeAt = now;
        _positionAdvanced = false;
        _silentFramesSinceOpen = 0L;
        _signalConfirmed = false;
        ResetLevelSummary(now);
        CreateSpeechWindow();

        if (verbose)
        {
            Debug.Log(
                $"[MicrophoneLipSync] マイクを開きました reason={reason} device={_activeDeviceName} ({deviceIndex + 1}/{devices.Length})" +
                $" requested={_requestedHz}Hz clip={_recordHz}Hz ch={_recordChannels} caps={DescribeCaps()} outputHz={AudioSettings.outputSampleRate} reopen={_reopenCount}");
        }

        // Only opens with reason start, enabled, audio-device-changed, audio-config-changed,
        // device-selected or mic-on are sent as app.mic.opened; retry and reopen- opens are not.
        if (reason != "retry" && !reason.StartsWith("reopen", StringComparison.Ordinal))
        {
            RM_Telemetry.Track("app.mic.opened", new[]
            {
                ("reason", (object)reason),
                ("requestedHz", _requestedHz),
                ("clipHz", _recordHz),
                ("channels", _recordChannels),
                ("capsMinHz", _capsMinHz),
                ("capsMaxHz", _capsMaxHz),
                ("outputHz", AudioSettings.outputSampleRate),
                ("deviceIndex", deviceIndex),
                ("deviceCount", devices.Length),
            });
        }
    }

    /// <summary>
    /// Resets the speech window, drops queued shapes and notifies listeners before releasing the
    /// device and destroying the clip; _history and _currentShape are kept.
    /// </summary>
    private void StopMicrophone()
    {
        _speechWindow?.Reset();
        _delayedMouthShapes.Clear();
        OnCaptureStopped?.Invoke();

        if (!string.IsNullOrEmpty(_activeDeviceName))
        {
            Microphone.End(_activeDeviceName);
            _activeDeviceName = null;
        }

        if (_micClip != null)
        {
            Destroy(_micClip);
            _micClip = null;
        }

        _isMicActive = false;
        // Leaves CurrentVolumeDb at -999 and CurrentVolumeLevel at 0 until the next analysis.
        _lastDb = -999f;
        _lastLevel01 = 0f;
    }

    /// <summary>
    /// 入力が途絶えた状態を見分ける。
    ///  1) stalled: 進んでいた録音位置が2秒止まった
    ///  2) never-started: 開いてから6秒録音位置が進まない
    ///  3) digital-silence: 信号確認前に0だけのサンプルが一定秒数分届いた
    /// いずれも別の周波数候補で開き直し、最初の1回はテレメトリに残す。
    /// </summary>
    private bool CheckInputSignal(double now)
    {
        string cause = null;

        // Example: opened at 100 s with the position never moving, the check fires at 106 s as
        // never-started; after it has moved once, a 2 s freeze fires as stalled.
        if (now - _lastPositionChangeAt >= (_positionAdvanced ? StalledSeconds : InitialStalledSeconds))
        {
            cause = _positionAdvanced ? "stalled" : "never-started";
        }
        else if (!_signalConfirmed && _silentFramesSinceOpen >= CurrentDigitalSilenceLimitSeconds() * _recordHz)
        {
            cause = "digital-silence";
        }

        if (cause == null)
        {
            return false;
        }

        _triedHz.Add(_requestedHz);
        BeginProblem(InputProblem.NoSignal, cause, now);

        var verbose = IsVerboseAttempt();
        LogProblem(
            cause,
            $"[MicrophoneLipSync] マイクから音が届いていません cause={cause} device={_activeDeviceName} requested={_requestedHz}Hz clip={_recordHz}Hz" +
            $" ch={_recordChannels} caps={DescribeCaps()} position={_lastSeenPosition} sinceOpen={now - _openedAt:F1}s reopen={_reopenCount}",
            now,
            verbose);

        ReportNoSignal(cause, now);
        _reopenCount++;

        // Digital silence always reopens at once with the next candidate; stalls reopen at once
        // only within the fast limit, after that the microphone closes and Update retries in 10 s.
        if (cause == "digital-silence" || _reopenCount < _fastReopenLimit)
        {
            StartMicrophone("reopen-" + cause);
        }
        else
        {
            StopMicrophone();
            _nextRetryAt = now + SlowRetrySeconds;
        }

        return true;
    }

    // 高速な開き直しを使い切った後は、無音と判定するまでの時間を延ばす
    private double CurrentDigitalSilenceLimitSeconds()
    {
        return _reopenCount >= _fastReopenLimit ? SlowRetrySeconds : DigitalSilenceSeconds;
    }

    /// <summary>
    /// 録音が止まった場合。マイクを閉じ、再試行時刻に別の周波数候補で開き直して復帰を試みる。
    /// </summary>
    private void HandleRecordingStopped(double now, int micPosition)
    {
        _triedHz.Add(_requestedHz);
        BeginProblem(InputProblem.NoSignal, "recording-stopped", now);

        LogProblem(
            "recording-stopped",
            $"[MicrophoneLipSync] 録音が止まりました device={_activeDeviceName} position={micPosition} clip={_recordHz}Hz sinceOpen={now - _openedAt:F1}s reopen={_reopenCount}",
            now,
            verbose: IsVerboseAttempt());

        ReportNoSignal("recording-stopped", now);
        _reopenCount++;
        // Always closes; Update reopens with the next candidate once _nextRetryAt passes.
        StopMicrophone();
        _nextRetryAt = now + (_reopenCount < _fastReopenLimit ? ReopenDelaySeconds : SlowRetrySeconds);
    }

    /// <summary>
    /// Sent once per episode; the flag is shared with the open_failed warning and cleared by
    /// ResetInputTracking.
    /// </summary>
    private void ReportNoSignal(string cause, double now)
    {
        if (_problemReported)
        {
            return;
        }

        _problemReported = true;
        RM_Telemetry.TrackWarning("app.mic.no_signal", new[]
        {
            ("cause", (object)cause),
            ("requestedHz", _requestedHz),
            ("clipHz", _recordHz),
            ("channels", _recordChannels),
            ("capsMinHz", _capsMinHz),
            ("capsMaxHz", _capsMaxHz),
            ("outputHz", AudioSettings.outputSampleRate),
            ("secondsSinceOpen", Math.Round(now - _openedAt, 1)),
            ("deviceHadSignal", _workingHz > 0),
            ("deviceCount", Microphone.devices.Length),
        });
    }

    /// <summary>
    /// Runs on the first nonzero chunk after an open.
    /// </summary>
    private void ConfirmSignal(double now)
    {
        _signalConfirmed = true;

        // ここで取れた周波数がこのデバイスの動作実績。次に開くときはこれを先に試す
        _workingHz = _requestedHz;

        // Without a running problem episode, only the working frequency is recorded.
        if (_problemSince < 0)
        {
            return;
        }

        var secondsLost = now - _problemSince;
        Debug.Log(
            $"[MicrophoneLipSync] マイクの音が届くようになりました device={_activeDeviceName} requested={_requestedHz}Hz clip={_recordHz}Hz" +
            $" ch={_recordChannels} reopen={_reopenCount} tried={string.Join("/", _triedHz)} withoutSignal={secondsLost:F1}s");

        // 問題を報告済みのときだけ復帰も記録する
        if (_problemReported)
        {
            RM_Telemetry.Track("app.mic.recovered", new[]
            {
                ("firstCause", (object)_problemFirstCause),
                ("reopenCount", _reopenCount),
                ("workingHz", _requestedHz),
                ("clipHz", _recordHz),
                ("channels", _recordChannels),
                ("triedHz", string.Join("/", _triedHz)),
                ("secondsWithoutSignal", Math.Round(secondsLost, 1)),
            });
        }

        // Ends the episode so a later problem starts a new count and can report again; the working
        // frequency is kept.
        ResetInputTracking(forgetWorkingFrequency: false);
    }

    /// <summary>最初の問題の時刻と原因を記録し、現在の問題の種類を更新する</summary>
    private void BeginProblem(InputProblem kind, string cause, double now)
    {
        // Later causes only change the kind; the first time and cause stay for the recovery log.
        if (_problemSince < 0)
        {
            _problemSince = now;
            _problemFirstCause = cause;
        }

        _problemKind = kind;
    }

    /// <summary>
    /// The device's working frequency is dropped only when the device itself changed.
    /// </summary>
    private void ResetInputTracking(bool forgetWorkingFrequency)
    {
        _problemSince = -1.0;
        _problemKind = InputProblem.None;
        _problemFirstCause = string.Empty;
        _reopenCount = 0;
        _problemReported = false;
        _triedHz.Clear();
        _nextRetryAt = 0.0;
        _lastProblemLogKey = null;
        _suppressedProblemLogs = 0;

        if (forgetWorkingFrequency)
        {
            _workingHz = 0;
        }
    }

    /// <summary>
    /// Verbose while there is no problem episode or while fast reopens remain.
    /// </summary>
    private bool IsVerboseAttempt()
    {
        return _problemSince < 0 || _reopenCount < _fastReopenLimit;
    }

    /// <summary>
    /// 同じ原因の警告を繰り返し出さない。原因が変わった直後と、一定間隔ごとにまとめて出す
    /// </summary>
    private void LogProblem(string key, string message, double now, bool verbose)
    {
        // Only non-verbose repeats of the same key within 300 s are counted. Example: after 5 such
        // repeats, the next logged warning carries a note that 5 were left out.
        if (!verbose && key == _lastProblemLogKey && now - _lastProblemLogAt < RepeatedProblemLogSeconds)
        {
            _suppressedProblemLogs++;
            return;
        }

        if (_suppressedProblemLogs > 0)
        {
            message += $" (前回からの同じ警告 {_suppressedProblemLogs} 回を省略)";
        }

        Debug.LogWarning(message);
        _lastProblemLogKey = key;
        _lastProblemLogAt = now;
        _suppressedProblemLogs = 0;
    }

    private string DescribeCaps()
    {
        return (_capsMinHz == 0 && _capsMaxHz == 0) ? "any" : $"{_capsMinHz}-{_capsMaxHz}Hz";
    }

    /// <summary>
    /// Platform-specific permission hint appended to the open failure warning.
    /// </summary>
    private static string DescribeOpenFailureHint()
    {
        switch (Application.platform)
        {
            case RuntimePlatform.OSXEditor:
            case RuntimePlatform.OSXPlayer:
                return "macOS のマイク権限(システム設定 > プライバシーとセキュリティ > マイク)でアクセスが許可されているか確認してください。";
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsEditor:
                return "Windows の設定 > プライバシーとセキュリティ > マイク で「デスクトップ アプリにマイクへのアクセスを許可する」がオンか、ほかのアプリ(DAW など)がデバイスを占有していないか確認してください。";
            default:
                return "OS のマイク権限を確認してください。";
        }
    }

    private void ResetLevelSummary(double now)
    {
        _levelWindowStartedAt = now;
        _levelPeakDb = -999f;
        _levelAnalyses = 0;
        _levelAnalysesOverGate = 0;
        _levelChunks = 0;
        _levelZeroChunks = 0;
    }

    /// <summary>
    /// 一定間隔で入力レベルの要約をログへ出す。端末ごとの音量の違いをログだけで調べられるようにする。
    /// </summary>
    private void LogLevelSummaryIfDue(double now)
    {
        var span = now - _levelWindowStartedAt;
        if (span < LevelLogIntervalSeconds)
        {
            return;
        }

        Debug.Log(
            $"[MicrophoneLipSync] level device={_activeDeviceName} clip={_recordHz}Hz ch={_recordChannels}" +
            $" peak={_levelPeakDb:F1}dB overGate={_levelAnalysesOverGate}/{_levelAnalyses} gate={volumeGateDb:F0}dB" +
            $" zeroChunks={_levelZeroChunks}/{_levelChunks} span={span:F0}s");

        ResetLevelSummary(now);
    }

    private void AnalyzeAndApply()
    {
        // Needs a full 512-sample window after each open, i.e. 32 ms of audio at 16 kHz.
        if (_analysisFilled < AnalysisWindowSamples)
        {
            return;
        }

        // 直近の分析窓はリングの書き込み位置から末尾、先頭から書き込み位置の順に連続している
        var tail = _analysisRing.Length - _analysisWrite;
        // Example: write index 100 copies ring entries 100-511 to the front, then 0-99 after them.
        Array.Copy(_analysisRing, _analysisWrite, _analysisBuffer, 0, tail);
        Array.Copy(_analysisRing, 0, _analysisBuffer, tail, _analysisWrite);

        var rms = Mathf.Sqrt(_analysisBuffer.Average(x => x * x));
        // Example: RMS 0.01 gives -40 dB, exactly the default gate; silence is floored at -200 dB.
        var db = 20f * Mathf.Log10(Mathf.Max(rms, 1e-10f));
        _lastDb = db;
        // Maps -60..0 dB onto 0..1, e.g. -30 dB gives 0.5.
        _lastLevel01 = Mathf.Clamp01(Mathf.InverseLerp(-60f, 0f, db));

        _levelAnalyses++;
        if (db >= volumeGateDb)
        {
            _levelAnalysesOverGate++;
        }
        if (db > _levelPeakDb)
        {
            _levelPeakDb = db;
        }

        if (db < volumeGateDb)
        {
            if (resetToClosedMouthWhenSilent && (Time.time - _lastNonSilentTime) > silenceHoldSeconds)
            {
                // Goes through the apply delay like any other shape.
                ScheduleOrApplyMouthShape(MouthShape.Close);
            }

            if (logDiagnostics)
            {
                Debug.Log($"[MicrophoneLipSync] silent db={db:F1}");
            }

            return;
        }

        _lastNonSilentTime = Time.time;
        // Only voiced windows are windowed and classified; silent ones return earlier.
        var shaped = ApplyWindow(_analysisBuffer);
        ComputeMagnitudeSpectrum(shaped, _spectrum);
        var detected = ClassifyVowel(_spectrum, ProcessingSampleRate, aShapeBias, out var f1, out var f2);
        var smoothed = SmoothShape(detected);
        ScheduleOrApplyMouthShape(smoothed);

        if (logDiagnostics)
        {
            Debug.Log($"[MicrophoneLipSync] db={db:F1} detected={detected} smoothed={smoothed} f1={f1:F0}Hz f2={f2:F0}Hz");
        }
    }

    /// <summary>
    /// Hann window in a new array, zero at both ends, so the edges of the window do not spread
    /// energy across the spectrum.
    /// </summary>
    private static float[] ApplyWindow(float[] samples)
    {
        var n = samples.Length;
        var windowed = new float[n];
        for (var i = 0; i < n; i++)
        {
            var hann = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * i / (n - 1));
            windowed[i] = samples[i] * hann;
        }

        return windowed;
    }

    /// <summary>
    /// Direct DFT of bins 0 to n/2-1, scaled by 1/n; the upper half stays zero. With n = 512 at 16
    /// kHz, bin k sits at k * 31.25 Hz.
    /// </summary>
    private static void ComputeMagnitudeSpectrum(float[] samples, float[] spectrum)
    {
        var n = samples.Length;
        Array.Clear(spectrum, 0, spectrum.Length);

        // DFT: スペクトル上でのピーク探索だけに使う
        for (var k = 0; k < n / 2; k++)
        {
            var real = 0f;
            var imag = 0f;
            for (var t = 0; t < n; t++)
            {
                var angle = -2f * Mathf.PI * k * t / n;
                real += samples[t] * Mathf.Cos(angle);
                imag += samples[t] * Mathf.Sin(angle);
            }

            spectrum[k] = Mathf.Sqrt(real * real + imag * imag) / n;
        }
    }

    private static MouthShape ClassifyVowel(float[] spectrum, int sampleRate, float aBias, out float detectedF1, out float detectedF2)
    {
        detectedF1 = 0f;
        detectedF2 = 0f;

        // With a 512-entry spectrum: 256 bins, 31.25 Hz each, covering 0-8000 Hz.
        var usableBins = spectrum.Length / 2;
        var hzPerBin = (float)sampleRate / spectrum.Length;

        var envelope = _envelopeBuffer;
        for (var i = 0; i < usableBins; i++)
        {
            var sum = 0f;
            var count = 0;
            // Seven-bin moving average that smooths harmonics into an envelope; near the edges
            // fewer bins are averaged.
            for (var j = i - 3; j <= i + 3; j++)
            {
                if (j >= 0 && j < usableBins)
                {
                    sum += spectrum[j];
                    count++;
                }
            }

            envelope[i] = sum / count;
        }

        // F1 search covers bins 8-32 (250-1000 Hz); with no positive value there, A is returned.
        var f1Bin = FindPeakBin(envelope, usableBins, hzPerBin, 250f, 1000f, 0);
        if (f1Bin < 0)
        {
            return MouthShape.A;
        }

        var f1 = f1Bin * hzPerBin;
        // F2 must be at least 150 Hz above F1: 150 / 31.25 = 4.8, rounded to 5 bins. Its range
        // 700-3200 Hz is bins 22-102, raised to F1 + 5 when that is higher.
        var minF2Bin = f1Bin + Mathf.RoundToInt(150f / hzPerBin);
        var f2Bin = FindPeakBin(envelope, usableBins, hzPerBin, 700f, 3200f, minF2Bin);
        if (f2Bin < 0)
        {
            return MouthShape.A;
        }

        var f2 = f2Bin * hzPerBin;
        detectedF1 = f1;
        detectedF2 = f2;

        var best = MouthShape.A;
        var bestDistance = float.MaxValue;
        foreach (var (shape, formantF1, formantF2) in VowelFormants)
        {
            var dF1 = Mathf.Log(f1 / formantF1);
            var dF2 = Mathf.Log(f2 / formantF2);
            var distance = dF1 * dF1 + dF2 * dF2;
            if (shape == MouthShape.A)
            {
                // 「あ」はバイアスを掛けて選ばれやすくする
                distance *= Mathf.Max(0.01f, aBias);
            }

            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = shape;
            }
        }

        return best;
    }

    /// <summary>
    /// The upper bound is clamped to at least the lower one, so the range is never empty; a strict
    /// comparison means only positive values count, the first bin wins a tie, and -1 comes back
    /// when none is above 0.
    /// </summary>
    private static int FindPeakBin(float[] envelope, int usableBins, float hzPerBin, float lowHz, float highHz, int minBin)
    {
        var lowBin = Mathf.Clamp(Mathf.RoundToInt(lowHz / hzPerBin), minBin, usableBins - 1);
        var highBin = Mathf.Clamp(Mathf.RoundToInt(highHz / hzPerBin), lowBin, usableBins - 1);

        var peakBin = -1;
        var peakValue = 0f;
        for (var i = lowBin; i <= highBin; i++)
        {
            if (envelope[i] > peakValue)
            {
                peakValue = envelope[i];
                peakBin = i;
            }
        }

        return peakBin;
    }

    private MouthShape SmoothShape(MouthShape detected)
    {
        _history.Enqueue(detected);
        while (_history.Count > Mathf.Max(1, smoothingFrames))
        {
            _history.Dequeue();
        }

        return _history.GroupBy(x => x)
            .OrderByDescending(g => g.Count())
            .ThenByDescending(g => g.Key == _currentShape)
            .First().Key;
    }

    private void ScheduleOrApplyMouthShape(MouthShape shape)
    {
        if (_lipSyncApplyDelaySeconds <= 0.005f)
        {
            ApplyMouthShape(shape);
            return;
        }

        // Due time is now plus the delay; the queue stays in time order because the delay is the
        // same for all entries added while it holds.
        _delayedMouthShapes.Enqueue((Now + _lipSyncApplyDelaySeconds, shape));
    }

    private void DrainDelayedMouthShapes(double now)
    {
        // Applies every shape that is due, in order, so within one frame the last one is what
        // remains visible.
        while (_delayedMouthShapes.Count > 0 && now >= _delayedMouthShapes.Peek().at)
        {
            ApplyMouthShape(_delayedMouthShapes.Dequeue().shape);
        }
    }

    private void ApplyMouthShape(MouthShape shape)
    {
        // The new shape is recorded even without a face patch, so CurrentMouthShapeKey follows
        // detection.
        if (_currentShape == shape)
        {
            return;
        }

        _currentShape = shape;
        var shapeKey = MouthShapeToKey(shape);
        var mouthVisemeKey = shape == MouthShape.Close ? "close" : shapeKey.ToLowerInvariant();
        if (facePatch == null)
        {
            return;
        }

        // Base key order: the face patch's preference, then baseExpressionKey, then "natural".
        var baseKey = facePatch.GetPreferredLipSyncBaseExpressionKey();
        if (string.IsNullOrWhiteSpace(baseKey))
        {
            baseKey = string.IsNullOrWhiteSpace(baseExpressionKey) ? "natural" : baseExpressionKey;
        }

        var targetExpression = shape == MouthShape.Close
            ? facePatch.GetLipSyncCloseExpressionKey(baseKey)
            : $"{baseKey}__{mouthVisemeKey}";

        // Fallbacks when an expression is not cached: I, U, E and O try "base__a"; every open
        // shape then tries the close expression; Close tries the bare base key. Example: base
        // "natural" and E try "natural__e", "natural__a", then the close key.
        var applied = facePatch.TryApplyCachedExpressionImmediately(targetExpression);
        if (!applied && shape != MouthShape.A && shape != MouthShape.Close)
        {
            applied = facePatch.TryApplyCachedExpressionImmediately($"{baseKey}__a");
        }

        if (!applied && shape != MouthShape.Close)
        {
            applied = facePatch.TryApplyCachedExpressionImmediately(facePatch.GetLipSyncCloseExpressionKey(baseKey));
        }

        if (!applied && shape == MouthShape.Close)
        {
            facePatch.TryApplyCachedExpressionImmediately(baseKey);
        }

        if (logDiagnostics)
        {
            Debug.Log($"[MicrophoneLipSync] apply mouth shape={mouthVisemeKey} targetExpression={targetExpression}");
        }
    }

    private static string MouthShapeToKey(MouthShape shape)
    {
        return shape switch
        {
            MouthShape.A => "a",
            MouthShape.I => "i",
            MouthShape.U => "u",
            MouthShape.E => "e",
            MouthShape.O => "o",
            _ => "close"
        };
    }

    #region Read-only accessors for debug

    public bool IsMicActive => _isMicActive;
    public string CurrentMouthShapeKey => MouthShapeToKey(_currentShape);
    public bool IsMicEnabled => _micEnabled;
    public string CurrentDeviceName => _activeDeviceName ?? string.Empty;
    /// <summary>
    /// The active device if open; otherwise the resolved preference, but empty when nothing is
    /// preferred, even though opening would pick the first device.
    /// </summary>
    public string SelectedDeviceName
    {
        get
        {
            if (!string.IsNullOrEmpty(_activeDeviceName))
            {
                return _activeDeviceName;
            }

            var preferred = ResolvePreferredDeviceName();
            return string.IsNullOrEmpty(preferred) ? string.Empty : ResolveDeviceName(preferred);
        }
    }

    public float CurrentVolumeDb => _isMicActive ? _lastDb : -999f;
    public float CurrentVolumeLevel => _isMicActive ? _lastLevel01 : 0f;

    /// <summary>入力の問題が一定時間続いているときだけ、その種類を返す</summary>
    public InputProblem CurrentInputProblem
    {
        get
        {
            // Also None while disabled or with no running episode. Example: a problem starting at
            // 50 s is reported from 58 s on.
            if (!_micEnabled || !isActiveAndEnabled || _problemSince < 0)
            {
                return InputProblem.None;
            }

            return Now - _problemSince >= ProblemHintDelaySeconds ? _problemKind : InputProblem.None;
        }
    }

    #endregion

    #region Utterance window accessors

    public bool IsRecordingUtterance => _speechWindow != null && _speechWindow.IsActive;

    /// <summary>現在の発話の音声窓の長さ(秒)</summary>
    public float CurrentUtteranceSeconds => (float)(_speechWindow?.DurationSeconds ?? 0.0);

    /// <summary>
    /// 0 when no speech window exists yet.
    /// </summary>
    public long CurrentUtteranceId => _speechWindow?.UtteranceId ?? 0L;

    #endregion
}
