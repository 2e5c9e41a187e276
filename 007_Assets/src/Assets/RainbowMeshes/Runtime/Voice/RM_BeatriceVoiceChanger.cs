/*
 * Wraps a native voice-conversion context in a Unity component. It fetches the shared base models,
 * turns a model ZIP, folder or URL into an extracted model folder, loads that folder natively, and
 * feeds 16 kHz microphone frames into the context while native audio output runs. Parameter
 * setters clamp their input, cache it in fields and push it at once when a context exists;
 * ApplyAllParametersToNative re-sends every cached value whenever a context is created, a model
 * loads or output starts. EnsureNativeContext creates the context lazily, and a failure latches
 * _nativeFailed so native paths short-circuit from then on. Changes to the loaded, enabled or
 * output state call SyncLipSyncDelay, and usually StateChanged, so the attached microphone driver
 * delays lip sync only while conversion is live. Static helpers manage the cache under
 * persistentDataPath: per-key folders, hashed file names, extraction and pruning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public sealed class RM_BeatriceVoiceChanger : MonoBehaviour
{
    // ネイティブライブラリ名は内部由来のままにしている。
    // 実体は RVC（ONNX）ベースの変換ライブラリだが、利用者からは「ボイスチェンジャー」として見える。
    private const string NativeLibName = "ait_rvc_vc";
    /// <summary>
    /// Relative path under Application.persistentDataPath. A sanitized cacheKey folder below it
    /// holds downloaded voice_model_*.zip files and extracted_* folders.
    /// </summary>
    private const string VoiceModelsSubdir = "meshy/voice_models";
    /// <summary>
    /// Lip-sync delay in seconds. It is handed to the microphone driver while IsActiveAndConverting
    /// is true and replaced by 0 otherwise (see SyncLipSyncDelay).
    /// </summary>
    public const float LipSyncSyncDelaySeconds = 0.28f;

    // ReSharper disable InconsistentNaming
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr ait_vc_create();
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern void ait_vc_destroy(IntPtr ctx);
    /// <summary>
    /// String arguments cross this boundary as null-terminated UTF-8 byte arrays built by
    /// ToNullTerminatedUtf8.
    /// </summary>
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern void ait_vc_set_base_models_dir(IntPtr ctx, byte[] baseModelsDirUtf8);
    /// <summary>
    /// Returns 0 on success. Callers treat any other value as failure and read the reason through
    /// ait_vc_get_last_error.
    /// </summary>
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern int ait_vc_load_model(IntPtr ctx, byte[] modelDirUtf8, int speakerId);
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern void ait_vc_reset_state(IntPtr ctx);
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern int ait_vc_get_speaker_count(IntPtr ctx);
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern float ait_vc_get_model_average_pitch(IntPtr ctx);
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern float ait_vc_get_detected_input_pitch(IntPtr ctx);
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern void ait_vc_set_enabled(IntPtr ctx, int enabled);
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern void ait_vc_set_pitch_shift(IntPtr ctx, float semitones);
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern void ait_vc_set_formant_shift(IntPtr ctx, float semitones);
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern void ait_vc_set_auto_pitch_strength(IntPtr ctx, float strength);
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern void ait_vc_set_vq_neighbors(IntPtr ctx, int numNeighbors);
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern void ait_vc_set_noise_gate_db(IntPtr ctx, float thresholdDb);
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern void ait_vc_set_output_gain(IntPtr ctx, float linearGain);
    /// <summary>
    /// A nonzero result means failure. StartOrUpdateAudioOutput retries once with an empty device
    /// id when a named device fails.
    /// </summary>
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern int ait_vc_start_audio_output(IntPtr ctx, byte[] mainDeviceIdUtf8, int monitorEnabled);
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern int ait_vc_set_monitor_enabled(IntPtr ctx, int monitorEnabled);
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern void ait_vc_stop_audio_output(IntPtr ctx);
    /// <summary>
    /// Takes mono float PCM at 16 kHz; [In] marshals the array only into native code.
    /// </summary>
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern int ait_vc_push_input_16k(IntPtr ctx, [In] float[] pcm16k, int numSamples);
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern float ait_vc_get_last_rtf(IntPtr ctx);
    /// <summary>
    /// Returns a pointer to a null-terminated UTF-8 string held by the native side; ReadNativeError
    /// copies it into a managed string.
    /// </summary>
    [DllImport(NativeLibName, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr ait_vc_get_last_error(IntPtr ctx);
    // ReSharper restore InconsistentNaming

    private RM_MicrophoneLipSyncDriver _micDriver;
    /// <summary>
    /// Set only after ait_vc_load_model returned 0, and cleared by unloads, failed loads and
    /// ShutdownNative; the public IsModelLoaded also requires a live context.
    /// </summary>
    private bool _isModelLoaded = false;
    /// <summary>
    /// The requested conversion state, kept even while no model is loaded, so that a later
    /// successful load starts output on its own.
    /// </summary>
    private bool _conversionEnabled = false;
    /// <summary>
    /// True only after ait_vc_start_audio_output returned 0; StopAudioOutput clears it whether or
    /// not the native stop call ran.
    /// </summary>
    private bool _audioOutputStarted = false;
    private bool _monitorEnabled = false;
    /// <summary>
    /// The defaults here and below sit inside the ranges the setters clamp to, and
    /// ApplyAllParametersToNative re-sends them to every new context.
    /// </summary>
    private float _pitchShiftSemitones = 0f;
    private float _formantShiftSemitones = 0f;
    private float _autoPitchStrength = 1.0f;
    private int _vqNeighbors = 8;
    private float _noiseGateDb = -54f;
    private float _outputGain = 1f;
    /// <summary>
    /// An empty string means the default output device, which is the fallback
    /// StartOrUpdateAudioOutput uses when a named device fails.
    /// </summary>
    private string _outputDeviceId = string.Empty;
    private IntPtr _ctx = IntPtr.Zero;
    // ネイティブ初期化失敗を記録し、同一セッション内では再試行しない
    private bool _nativeFailed = false;
    /// <summary>
    /// Full path of the loaded model folder, compared ordinally with new requests so the same
    /// folder is not loaded twice.
    /// </summary>
    private string _loadedModelDir = string.Empty;
    private string _lastErrorMessage = string.Empty;
    /// <summary>
    /// Set by the audio-configuration callback and consumed in Update, so the output restart
    /// happens on the next frame rather than inside the callback.
    /// </summary>
    private bool _pendingAudioOutputRestart = false;
    // スレッドプールでのモデル読込とコンテキスト破棄が重ならないようにする
    private readonly object _nativeLoadLock = new object();

    /// <summary>
    /// Requires a live context as well as the flag, so a destroyed context reads as not loaded.
    /// </summary>
    public bool IsModelLoaded => _isModelLoaded && _ctx != IntPtr.Zero;
    public string LoadedModelDirectory => _loadedModelDir;
    public bool IsConversionEnabled => _conversionEnabled;
    public bool IsAudioOutputRunning => _audioOutputStarted && _ctx != IntPtr.Zero;
    /// <summary>
    /// The gate for pushing microphone frames and for the lip-sync delay: a model, the requested
    /// conversion and running output are all needed.
    /// </summary>
    public bool IsActiveAndConverting => IsModelLoaded && _conversionEnabled && _audioOutputStarted;
    public string OutputDeviceId => _outputDeviceId;
    public bool MonitorEnabled => _monitorEnabled;
    public float PitchShiftSemitones => _pitchShiftSemitones;
    public float FormantShiftSemitones => _formantShiftSemitones;
    public float AutoPitchStrength => _autoPitchStrength;
    public float NoiseGateDb => _noiseGateDb;
    public string LastErrorMessage => _lastErrorMessage;
    /// <summary>
    /// Native real-time factor of the last conversion; 0 when there is no context or the native
    /// library has failed.
    /// </summary>
    public float LastRtf => _ctx != IntPtr.Zero && !_nativeFailed ? SafeGetLastRtf() : 0f;
    public float ModelAveragePitch => IsModelLoaded ? SafeGetModelAveragePitch() : 0f;
    public float DetectedInputPitch => IsModelLoaded ? SafeGetDetectedInputPitch() : 0f;

    /// <summary>状態（モデル読込・変換可否・出力状態）が変わったことを通知する</summary>
    public event Action StateChanged;

    /// <summary>
    /// Reuses an existing component on the host or adds one, so each host has at most one converter
    /// from this path; a null host returns null.
    /// </summary>
    public static RM_BeatriceVoiceChanger GetOrCreate(GameObject host)
    {
        if (host == null) return null;
        var driver = host.GetComponent<RM_BeatriceVoiceChanger>();
        return driver != null ? driver : host.AddComponent<RM_BeatriceVoiceChanger>();
    }

    private void Awake()
    {
        // The device id and monitor flag are read from saved settings before any output can start.
        RM_LocalAiSettings.WarmPathCache();
        _outputDeviceId = RM_AudioOutputDeviceManager.ResolvePreferredOutputDeviceId(null);
        _monitorEnabled = RM_AudioOutputDeviceManager.GetSavedMonitorEnabled();
    }

    private void OnEnable()
    {
        // Subscribed here and removed in OnDisable, so a disabled component reacts to no device
        // changes.
        AudioSettings.OnAudioConfigurationChanged += HandleAudioConfigurationChanged;
    }

    private void OnDisable()
    {
        AudioSettings.OnAudioConfigurationChanged -= HandleAudioConfigurationChanged;
        // Disabling stops output but keeps the context and model; OnEnable does not restart
        // output, so a later setter or load call has to start it.
        StopAudioOutput();
        SyncLipSyncDelay();
    }

    private void OnDestroy()
    {
        // Detaching first resets the driver's lip-sync delay to 0 before the native context is
        // destroyed.
        DetachMicrophoneDriver();
        ShutdownNative();
    }

    /// <summary>
    /// Both quit and destroy run the same shutdown; on the second pass _micDriver is null and _ctx
    /// is zero, so little is left to do.
    /// </summary>
    private void OnApplicationQuit()
    {
        DetachMicrophoneDriver();
        ShutdownNative();
    }

    private void Update()
    {
        // The flag is cleared before the restart attempt, so a failed restart is not retried every
        // frame.
        if (_pendingAudioOutputRestart)
        {
            _pendingAudioOutputRestart = false;
            // Output restarts only when conversion is enabled and a model is loaded, and it uses
            // the preferred device re-resolved after the system change.
            if (_conversionEnabled && IsModelLoaded)
            {
                var currentDeviceId = RM_AudioOutputDeviceManager.ResolvePreferredOutputDeviceId(null);
                _outputDeviceId = currentDeviceId;
                StartOrUpdateAudioOutput();
            }
        }
    }

    private void HandleAudioConfigurationChanged(bool deviceWasChanged)
    {
        // Only a device change while output is running schedules a restart; other configuration
        // changes are ignored.
        if (deviceWasChanged && _audioOutputStarted)
        {
            _pendingAudioOutputRestart = true;
        }
    }

    public void AttachMicrophoneDriver(RM_MicrophoneLipSyncDriver driver)
    {
        // The same driver only gets its delay refreshed; subscribing again would attach the
        // handler twice.
        if (ReferenceEquals(_micDriver, driver))
        {
            SyncLipSyncDelay();
            return;
        }

        // The previous driver is detached first, which unsubscribes it and zeros its delay so it
        // stops delaying lip sync.
        DetachMicrophoneDriver();
        _micDriver = driver;
        if (_micDriver != null)
        {
            _micDriver.OnProcessed16kFrames += HandleProcessed16kFrames;
            SyncLipSyncDelay();
        }
    }

    public void DetachMicrophoneDriver()
    {
        if (_micDriver != null)
        {
            _micDriver.OnProcessed16kFrames -= HandleProcessed16kFrames;
            // A detached driver gets a zero delay, because it no longer receives converted audio.
            _micDriver.SetLipSyncDelaySeconds(0f);
            _micDriver = null;
        }
    }

    private void HandleProcessed16kFrames(float[] samples, int count)
    {
        // Frames are dropped unless a model is loaded, conversion is enabled and output is
        // running.
        if (!IsActiveAndConverting || samples == null || count <= 0) return;
        if (_ctx == IntPtr.Zero || _nativeFailed) return;
        // A count larger than the array is clamped; for example, count 640 with a 512-length array
        // pushes 512 samples.
        int len = Mathf.Min(count, samples.Length);
        if (len <= 0) return;
        ait_vc_push_input_16k(_ctx, samples, len);
    }

    /// <summary>ボイスモデル生成/変換に必要な RVC 基盤モデル（約360MB）が揃っているか確認し、
    /// 不足ファイルがあれば CDN から必要分のみダウンロードする。</summary>
    public static async UniTask<bool> EnsureRvcBaseModelsReadyAsync(CancellationToken ct)
    {
        // Fast path: when both base models are already present, this returns without taking the
        // lock.
        RM_LocalAiSettings.WarmPathCache();
        if (RM_LocalAiSettings.AreRvcBaseModelsReady()) return true;

        // A single static semaphore serializes base-model downloads across all instances. Checking
        // again after acquiring it skips work another caller just finished.
        await BaseModelDownloadLock.WaitAsync(ct);
        try
        {
            if (RM_LocalAiSettings.AreRvcBaseModelsReady()) return true;
            // The two files download in order; if the first one fails, the second is not attempted
            // and false is returned.
            Directory.CreateDirectory(RM_LocalAiSettings.ModelsDir);

            // RVC 基盤モデルは配信側でファイル名が正本（rvc_contentvec_768_v1.onnx / rvc_rmvpe_e2e_v1.onnx）のため、
            // URL／配信名／保存名はすべてファイル名で統一する。リスト順に取得を試みるフォールバック付き。
            if (!await DownloadSingleBaseModelIfMissingAsync(
                    RM_LocalAiSettings.BuildModelUrlCandidates("rvc_contentvec_768_v1.onnx", "https://cdn.model-host.example/models/rvc_contentvec_768_v1.onnx"),
                    RM_LocalAiSettings.RvcContentVecModelPath,
                    ContentVecExpectedSize, ct))
            {
                return false;
            }
            return await DownloadSingleBaseModelIfMissingAsync(
                RM_LocalAiSettings.BuildModelUrlCandidates("rvc_rmvpe_e2e_v1.onnx", "https://cdn.model-host.example/models/rvc_rmvpe_e2e_v1.onnx"),
                RM_LocalAiSettings.RvcRmvpeModelPath,
                RmvpeExpectedSize, ct);
        }
        finally
        {
            BaseModelDownloadLock.Release();
        }
    }

    private static async UniTask<bool> DownloadSingleBaseModelIfMissingAsync(string[] candidateUrls, string destPath, long expectedSize, CancellationToken ct)
    {
        var existing = new FileInfo(destPath);
        // An existing file within 1024 bytes of the expected size counts as present; for example,
        // any file of at least expectedSize - 1024 bytes passes.
        if (existing.Exists && existing.Length >= expectedSize - 1024L) return true;

        // Data is written to a .part file and moved into place only after the size check, so a
        // partial download never sits at destPath.
        string tmpPath = destPath + ".part";
        // An ordinal set of the URLs already tried, so a candidate listed twice is downloaded only
        // once.
        var tried = new HashSet<string>(StringComparer.Ordinal);
        foreach (var candidateUrl in candidateUrls ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(candidateUrl) || !tried.Add(candidateUrl)) continue; // 空や重複のURLはスキップする
            // Each distinct URL gets up to two attempts; a failed status, a short file or an
            // exception moves on to the next attempt.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    // A leftover .part file from an earlier attempt or run is removed before
                    // writing starts again.
                    if (File.Exists(tmpPath)) File.Delete(tmpPath);
                    // ResponseHeadersRead lets the body stream through a 128 KiB buffer instead of
                    // being held in memory.
                    using var resp = await BaseModelHttpClient.GetAsync(candidateUrl, HttpCompletionOption.ResponseHeadersRead, ct);
                    if (!resp.IsSuccessStatusCode) continue;
                    using (var netStream = await resp.Content.ReadAsStreamAsync())
                    using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, 131072, true))
                    {
                        var buf = new byte[131072];
                        int read;
                        while ((read = await netStream.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                            await fs.WriteAsync(buf, 0, read, ct);
                    }
                    var fi = new FileInfo(tmpPath);
                    // A body shorter than the tolerance is not moved, and the next attempt deletes
                    // the .part file.
                    if (!fi.Exists || fi.Length < expectedSize - 1024L) continue;
                    if (File.Exists(destPath)) File.Delete(destPath);
                    File.Move(tmpPath, destPath);
                    return true;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[VoiceChanger] 基盤モデル取得リトライ ({Path.GetFileName(destPath)}, attempt={attempt + 1}): {ex.Message}");
                }
            }
        }
        // Reached when every candidate URL and attempt has failed.
        return false;
    }

    /// <summary>
    /// ボイスモデルの ZIP／ディレクトリ／URL を RVC 形式のディレクトリとして展開し、読み込みます。
    /// URL の場合はダウンロードしてから展開します。
    /// 旧形式（Beatrice の bin ファイル）は読み込まず、作り直しを促すエラーメッセージを設定します。
    /// </summary>
    public async UniTask<bool> LoadModelFromPathOrUrlAsync(string modelZipOrDirPathOrUrl, string cacheKey, CancellationToken ct)
    {
        // An empty request unloads the current model and returns false.
        if (string.IsNullOrWhiteSpace(modelZipOrDirPathOrUrl))
        {
            UnloadModel();
            return false;
        }

        // Resolves to a folder holding a valid model.onnx, downloading or extracting as needed; an
        // empty result means failure.
        string extractedDir = await EnsureParaphernaliaExtractedAsync(modelZipOrDirPathOrUrl, cacheKey, ct);
        if (string.IsNullOrWhiteSpace(extractedDir))
        {
            // The error message tells a legacy bin-format model apart from other extraction
            // failures.
            _lastErrorMessage = ContainsLegacyBeatriceFiles(modelZipOrDirPathOrUrl, cacheKey)
                ? RM_Loc.T("旧形式（Beatrice）のボイスモデルです。高音質な新エンジン（RVC v2）へ移行したため、新しくボイスモデルを作成し直してください。")
                : RM_Loc.T("ボイスモデルを展開できませんでした。");
            UnloadModel();
            return false;
        }

        // The base models must exist on disk before the native load, which reads them from the
        // base models folder.
        if (!await EnsureRvcBaseModelsReadyAsync(ct))
        {
            _lastErrorMessage = RM_Loc.T("ボイスチェンジャー基盤モデルのダウンロードに失敗しました。通信環境をご確認のうえ再度お試しください。");
            UnloadModel();
            return false;
        }

        string baseDir = RM_LocalAiSettings.ModelsDir;
        // Output is stopped before the same-folder check below, so that shortcut restarts output
        // itself when conversion is enabled.
        if (_audioOutputStarted) StopAudioOutput();
        // When native code is unavailable, EnsureNativeContext has already set _lastErrorMessage;
        // this path raises no StateChanged.
        if (!EnsureNativeContext()) return false;
        ait_vc_set_base_models_dir(_ctx, ToNullTerminatedUtf8(baseDir));

        string fullDir = Path.GetFullPath(extractedDir);
        // 重い読み込みはスレッドプールで実施し、呼び出し元（メインスレッド）は await で待つ。
        if (_isModelLoaded && _ctx != IntPtr.Zero && string.Equals(_loadedModelDir, fullDir, StringComparison.Ordinal))
        {
            ApplyAllParametersToNative();
            if (_conversionEnabled && !_audioOutputStarted)
            {
                StartOrUpdateAudioOutput();
            }
            SyncLipSyncDelay();
            StateChanged?.Invoke();
            return true;
        }

        // Snapshot of the handle. The worker loads only if _ctx still equals it under
        // _nativeLoadLock, which ShutdownNative also holds while destroying, so a destroyed
        // context returns -1 instead of being used.
        var ctxCopy = _ctx;
        var dirUtf8 = ToNullTerminatedUtf8(fullDir);
        int rc = await UniTask.RunOnThreadPool(() => { lock (_nativeLoadLock) { return _ctx == ctxCopy ? ait_vc_load_model(ctxCopy, dirUtf8, 0) : -1; } }, cancellationToken: ct);
        // If the context was destroyed or replaced during the await, the method returns false
        // without touching the load state.
        if (_ctx != ctxCopy) return false;
        if (rc != 0)
        {
            _isModelLoaded = false;
            _loadedModelDir = string.Empty;
            _lastErrorMessage = ReadNativeError(_ctx);
            Debug.LogWarning($"[VoiceChanger] モデル読込失敗 rc={rc} dir={fullDir} err={_lastErrorMessage}");
            SyncLipSyncDelay();
            StateChanged?.Invoke();
            return false;
        }

        // The success path records the folder, clears the last error, applies parameters, and
        // starts output when conversion is wanted.
        _isModelLoaded = true;
        _loadedModelDir = fullDir;
        _lastErrorMessage = string.Empty;
        ApplyAllParametersToNative();
        if (_conversionEnabled)
        {
            StartOrUpdateAudioOutput();
        }
        SyncLipSyncDelay();
        StateChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Synchronous variant. It loads on the calling thread, passes speakerId, and neither downloads
    /// base models nor extracts ZIPs.
    /// </summary>
    public bool LoadModelFromDirectory(string paraphernaliaDir, int speakerId = 0)
    {
        // IsLegacyBeatriceDirectory returns false for null or whitespace, so a bad path is
        // reported as a missing model file.
        if (string.IsNullOrWhiteSpace(paraphernaliaDir) || !IsValidParaphernaliaDirectory(paraphernaliaDir))
        {
            _lastErrorMessage = IsLegacyBeatriceDirectory(paraphernaliaDir)
                ? RM_Loc.T("旧形式（Beatrice）のボイスモデルです。高音質な新エンジン（RVC v2）へ移行したため、新しくボイスモデルを作成し直してください。")
                : RM_Loc.T("ボイスモデルファイルが見つかりません。");
            UnloadModel();
            return false;
        }

        string fullDir = Path.GetFullPath(paraphernaliaDir);
        // The same-folder shortcut here runs before the context check and without stopping output
        // first.
        if (_isModelLoaded && _ctx != IntPtr.Zero && string.Equals(_loadedModelDir, fullDir, StringComparison.Ordinal))
        {
            ApplyAllParametersToNative();
            if (_conversionEnabled && !_audioOutputStarted)
            {
                StartOrUpdateAudioOutput();
            }
            SyncLipSyncDelay();
            StateChanged?.Invoke();
            return true;
        }

        if (!EnsureNativeContext()) return false;

        if (_audioOutputStarted)
        {
            StopAudioOutput();
        }

        // Exceptions thrown from the native calls are caught here and reported through
        // _lastErrorMessage and StateChanged.
        try
        {
            var baseDir = RM_LocalAiSettings.ModelsDir;
            ait_vc_set_base_models_dir(_ctx, ToNullTerminatedUtf8(baseDir));

            var dirUtf8 = ToNullTerminatedUtf8(fullDir);
            int rc = ait_vc_load_model(_ctx, dirUtf8, speakerId);
            if (rc != 0)
            {
                _isModelLoaded = false;
                _loadedModelDir = string.Empty;
                _lastErrorMessage = ReadNativeError(_ctx);
                Debug.LogWarning($"[VoiceChanger] モデル読込失敗 rc={rc} dir={fullDir} err={_lastErrorMessage}");
                SyncLipSyncDelay();
                StateChanged?.Invoke();
                return false;
            }

            _isModelLoaded = true;
            _loadedModelDir = fullDir;
            _lastErrorMessage = string.Empty;
            ApplyAllParametersToNative();
            if (_conversionEnabled)
            {
                StartOrUpdateAudioOutput();
            }
            SyncLipSyncDelay();
            StateChanged?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            _isModelLoaded = false;
            _loadedModelDir = string.Empty;
            _lastErrorMessage = ex.Message;
            Debug.LogWarning("[VoiceChanger] モデル読込中に例外が発生しました: " + ex.Message);
            SyncLipSyncDelay();
            StateChanged?.Invoke();
            return false;
        }
    }

    /// <summary>
    /// Only stops output and clears the managed flags; no native call releases the model here, and
    /// the context stays alive.
    /// </summary>
    public void UnloadModel()
    {
        StopAudioOutput();
        _isModelLoaded = false;
        _loadedModelDir = string.Empty;
        SyncLipSyncDelay();
        StateChanged?.Invoke();
    }

    public bool SetConversionEnabled(bool enabled)
    {
        // The requested state is stored even without a context and is sent later by
        // ApplyAllParametersToNative.
        _conversionEnabled = enabled;
        if (_ctx != IntPtr.Zero && !_nativeFailed)
        {
            ait_vc_set_enabled(_ctx, enabled ? 1 : 0);
            if (enabled)
            {
                // The native state is reset on every enable, so leftover data from an earlier
                // session is not converted.
                ait_vc_reset_state(_ctx);
            }
        }

        bool ok = true;
        // Enabling without a loaded model returns true and leaves output stopped; a later
        // successful load starts it.
        if (enabled && IsModelLoaded)
        {
            ok = StartOrUpdateAudioOutput();
        }
        else if (!enabled)
        {
            StopAudioOutput();
        }
        SyncLipSyncDelay();
        StateChanged?.Invoke();
        return ok;
    }

    public void SetPitchShiftSemitones(float semitones)
    {
        // Clamped to ±24 semitones; SetPitchShiftSemitones(30) stores and sends 24.
        _pitchShiftSemitones = Mathf.Clamp(semitones, -24f, 24f);
        if (_ctx != IntPtr.Zero && !_nativeFailed)
        {
            ait_vc_set_pitch_shift(_ctx, _pitchShiftSemitones);
        }
    }

    public void SetFormantShiftSemitones(float semitones)
    {
        // Clamped to ±2 semitones, a much narrower range than the pitch shift.
        _formantShiftSemitones = Mathf.Clamp(semitones, -2f, 2f);
        if (_ctx != IntPtr.Zero && !_nativeFailed)
        {
            ait_vc_set_formant_shift(_ctx, _formantShiftSemitones);
        }
    }

    public void SetAutoPitchStrength(float strength01)
    {
        // Clamped to 0..1; for example, 1.5 becomes 1 and -0.2 becomes 0.
        _autoPitchStrength = Mathf.Clamp01(strength01);
        if (_ctx != IntPtr.Zero && !_nativeFailed)
        {
            ait_vc_set_auto_pitch_strength(_ctx, _autoPitchStrength);
        }
    }

    public void SetVqNeighbors(int neighbors)
    {
        // Clamped to 0..8, with the default of 8 at the top of the range.
        _vqNeighbors = Mathf.Clamp(neighbors, 0, 8);
        if (_ctx != IntPtr.Zero && !_nativeFailed)
        {
            ait_vc_set_vq_neighbors(_ctx, _vqNeighbors);
        }
    }

    public void SetNoiseGateDb(float thresholdDb)
    {
        // Clamped to -80..-20 dB; for example, -10 becomes -20.
        _noiseGateDb = Mathf.Clamp(thresholdDb, -80f, -20f);
        if (_ctx != IntPtr.Zero && !_nativeFailed)
        {
            ait_vc_set_noise_gate_db(_ctx, _noiseGateDb);
        }
    }

    public void SetOutputGain(float linearGain)
    {
        // A linear factor clamped to 0..3, where 2 is about +6 dB and 0 silences output.
        _outputGain = Mathf.Clamp(linearGain, 0f, 3f);
        if (_ctx != IntPtr.Zero && !_nativeFailed)
        {
            ait_vc_set_output_gain(_ctx, _outputGain);
        }
    }

    public bool SetOutputDevice(string deviceId, string deviceName)
    {
        // A null id becomes empty, meaning the default device, and the preference is saved even
        // when output is not running.
        var safeDeviceId = deviceId ?? string.Empty;
        _outputDeviceId = safeDeviceId;
        RM_AudioOutputDeviceManager.SavePreferredOutputDevice(safeDeviceId, deviceName);

        // Output restarts when it is already running or should be running; otherwise the new id
        // waits for the next start.
        if (_audioOutputStarted || (_conversionEnabled && IsModelLoaded))
        {
            var ok = StartOrUpdateAudioOutput();
            SyncLipSyncDelay();
            StateChanged?.Invoke();
            return ok;
        }

        StateChanged?.Invoke();
        return true;
    }

    public bool SetMonitorEnabled(bool enabled)
    {
        // The flag is saved at once; when output is stopped it takes effect through the monitor
        // argument of the next start.
        _monitorEnabled = enabled;
        RM_AudioOutputDeviceManager.SaveMonitorEnabled(enabled);

        if (_audioOutputStarted && _ctx != IntPtr.Zero && !_nativeFailed)
        {
            int rc = ait_vc_set_monitor_enabled(_ctx, enabled ? 1 : 0);
            if (rc != 0)
            {
                _lastErrorMessage = ReadNativeError(_ctx);
                Debug.LogWarning($"[VoiceChanger] モニタリング出力の切替に失敗しました: {_lastErrorMessage}");
                StateChanged?.Invoke();
                return false;
            }
        }

        StateChanged?.Invoke();
        return true;
    }

    public void StopAudioOutput()
    {
        // Safe to call repeatedly: the native stop runs only while output is marked as started,
        // and the flag is cleared regardless.
        if (_ctx != IntPtr.Zero && !_nativeFailed && _audioOutputStarted)
        {
            try
            {
                ait_vc_stop_audio_output(_ctx);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[VoiceChanger] 音声出力の停止中に例外が発生しました: " + ex.Message);
            }
        }
        _audioOutputStarted = false;
        SyncLipSyncDelay();
    }

    private bool StartOrUpdateAudioOutput()
    {
        // Both a context and a loaded model are needed; parameters are re-applied before the start
        // so the fresh stream uses the cached values.
        if (!EnsureNativeContext() || !IsModelLoaded) return false;

        try
        {
            ApplyAllParametersToNative();
            var deviceBytes = ToNullTerminatedUtf8(_outputDeviceId ?? string.Empty);
            int rc = ait_vc_start_audio_output(_ctx, deviceBytes, _monitorEnabled ? 1 : 0);
            // If a named device fails to open, the id is cleared to the default and one retry is
            // made. The saved preference is left unchanged, so the next Update restart or device
            // resolution can pick it again.
            if (rc != 0 && !string.IsNullOrEmpty(_outputDeviceId))
            {
                Debug.LogWarning("[VoiceChanger] 指定出力デバイスを開けなかったため既定の出力デバイスへ切り替えます。");
                _outputDeviceId = string.Empty;
                rc = ait_vc_start_audio_output(_ctx, ToNullTerminatedUtf8(string.Empty), _monitorEnabled ? 1 : 0);
            }

            if (rc != 0)
            {
                _audioOutputStarted = false;
                _lastErrorMessage = ReadNativeError(_ctx);
                Debug.LogWarning("[VoiceChanger] 音声出力の開始に失敗しました: " + _lastErrorMessage);
                return false;
            }

            _audioOutputStarted = true;
            _lastErrorMessage = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            _audioOutputStarted = false;
            _lastErrorMessage = ex.Message;
            Debug.LogWarning("[VoiceChanger] 音声出力開始中に例外が発生しました: " + ex.Message);
            return false;
        }
    }

    private bool EnsureNativeContext()
    {
        // _nativeFailed latches: after one failure the context is never created again on this
        // component.
        if (_nativeFailed) return false;
        if (_ctx != IntPtr.Zero) return true;
        try
        {
            _ctx = ait_vc_create();
            if (_ctx == IntPtr.Zero)
            {
                _nativeFailed = true;
                _lastErrorMessage = RM_Loc.T("ボイスチェンジャーの初期化に失敗しました。");
                return false;
            }

            // A new context receives the base models folder and every cached parameter before any
            // model loads.
            ait_vc_set_base_models_dir(_ctx, ToNullTerminatedUtf8(RM_LocalAiSettings.ModelsDir));
            ApplyAllParametersToNative();
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is BadImageFormatException)
        {
            _nativeFailed = true;
            _lastErrorMessage = RM_Loc.T("この環境ではボイスチェンジャー用ネイティブライブラリを利用できません。");
            Debug.LogWarning("[VoiceChanger] ネイティブライブラリの初期化失敗: " + ex.Message);
            return false;
        }
    }

    private void ShutdownNative()
    {
        StopAudioOutput();
        if (_ctx != IntPtr.Zero)
        {
            // The lock waits for any in-flight thread-pool load to finish before destroying.
            // Clearing _ctx inside the lock makes that worker's handle check fail for later runs.
            lock (_nativeLoadLock)
            {
                try
                {
                    ait_vc_destroy(_ctx);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[VoiceChanger] ネイティブコンテキスト破棄中に例外が発生しました: " + ex.Message);
                }
                _ctx = IntPtr.Zero;
            }
        }
        _isModelLoaded = false;
        _loadedModelDir = string.Empty;
    }

    /// <summary>
    /// Sends every cached setting, including the enabled flag, in one pass; it does nothing without
    /// a usable context.
    /// </summary>
    private void ApplyAllParametersToNative()
    {
        if (_ctx == IntPtr.Zero || _nativeFailed) return;
        ait_vc_set_enabled(_ctx, _conversionEnabled ? 1 : 0);
        ait_vc_set_pitch_shift(_ctx, _pitchShiftSemitones);
        ait_vc_set_formant_shift(_ctx, _formantShiftSemitones);
        ait_vc_set_auto_pitch_strength(_ctx, _autoPitchStrength);
        ait_vc_set_vq_neighbors(_ctx, _vqNeighbors);
        ait_vc_set_noise_gate_db(_ctx, _noiseGateDb);
        ait_vc_set_output_gain(_ctx, _outputGain);
    }

    private void SyncLipSyncDelay()
    {
        if (_micDriver != null)
        {
            // The driver delay follows the live conversion state: LipSyncSyncDelaySeconds while
            // converting, 0 otherwise.
            _micDriver.SetLipSyncDelaySeconds(IsActiveAndConverting ? LipSyncSyncDelaySeconds : 0f);
        }
    }

    private float SafeGetLastRtf()
    {
        // Property getters call these wrappers so that a native exception becomes 0 instead of
        // reaching UI code.
        try
        {
            return ait_vc_get_last_rtf(_ctx);
        }
        catch
        {
            return 0f;
        }
    }

    private float SafeGetModelAveragePitch()
    {
        try
        {
            return ait_vc_get_model_average_pitch(_ctx);
        }
        catch
        {
            return 0f;
        }
    }

    private float SafeGetDetectedInputPitch()
    {
        try
        {
            return ait_vc_get_detected_input_pitch(_ctx);
        }
        catch
        {
            return 0f;
        }
    }

    // RVC 形式のボイスモデルに必須のファイル
    public static readonly string[] RequiredRvcFiles = { "model.onnx" };
    // 旧形式（Beatrice）の判定用。RVC 形式には存在しないファイル
    private static readonly string[] LegacyBeatriceBinFiles = { "waveform_generator.bin", "phone_extractor.bin" };

    /// <summary>
    /// One HttpClient is shared by all base-model downloads; its 10-minute timeout covers each
    /// whole request, including a large body.
    /// </summary>
    private static readonly HttpClient BaseModelHttpClient = new HttpClient
    {
        Timeout = TimeSpan.FromMinutes(10)
    };
    /// <summary>
    /// Count 1 allows one base-model download sequence at a time across the process.
    /// </summary>
    private static readonly SemaphoreSlim BaseModelDownloadLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Expected byte sizes for the two base models; files up to 1024 bytes short of them are
    /// accepted.
    /// </summary>
    private const long ContentVecExpectedSize = 188921770;
    private const long RmvpeExpectedSize = 180926234;

    public static bool IsValidParaphernaliaDirectory(string directory)
    {
        // Every required file must exist and be at least 1024 bytes, so an empty or truncated
        // model.onnx is rejected.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return false;
        foreach (var name in RequiredRvcFiles)
        {
            var path = Path.Combine(directory, name);
            if (!File.Exists(path) || new FileInfo(path).Length < 1024L) return false;
        }
        return true;
    }

    /// <summary>旧 Beatrice 形式（bin 形式）か判定する</summary>
    public static bool IsLegacyBeatriceDirectory(string directory)
    {
        // The root folder is checked first, then every descendant folder; any single legacy bin
        // file marks the tree as legacy.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return false;
        foreach (var name in LegacyBeatriceBinFiles)
        {
            if (File.Exists(Path.Combine(directory, name))) return true;
        }
        foreach (var child in Directory.GetDirectories(directory, "*", SearchOption.AllDirectories))
        {
            foreach (var name in LegacyBeatriceBinFiles)
            {
                if (File.Exists(Path.Combine(child, name))) return true;
            }
        }
        return false;
    }

    private static bool ContainsLegacyBeatriceFiles(string modelZipOrDirPathOrUrl, string cacheKey)
    {
        // A local folder is scanned directly. Anything else is resolved to a ZIP, which counts as
        // legacy if any entry, in any folder, is named waveform_generator.bin.
        if (!IsHttpUrl(modelZipOrDirPathOrUrl) && Directory.Exists(modelZipOrDirPathOrUrl))
        {
            return IsLegacyBeatriceDirectory(modelZipOrDirPathOrUrl);
        }
        string zipPath = TryResolveCachedLocalZipPath(modelZipOrDirPathOrUrl, cacheKey);
        if (string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath)) return false;
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            foreach (var entry in archive.Entries)
            {
                if (string.Equals(entry.Name, "waveform_generator.bin", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch
        {
            // ZIP 検査に失敗した場合は旧形式ではないものとして扱う
        }
        return false;
    }

    public static async UniTask<string> EnsureParaphernaliaExtractedAsync(string modelZipOrDirPathOrUrl, string cacheKey, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(modelZipOrDirPathOrUrl)) return string.Empty;

        string trimmed = modelZipOrDirPathOrUrl.Trim();
        // A local folder whose tree holds a valid model is used as is; otherwise the input is
        // treated as a ZIP path, and for a folder the File.Exists check below then returns empty.
        if (!IsHttpUrl(trimmed) && Directory.Exists(trimmed))
        {
            string existing = FindParaphernaliaSubdirectory(trimmed);
            if (!string.IsNullOrEmpty(existing)) return existing;
        }

        string cleanKey = SanitizeCacheKey(cacheKey);

        string localZipPath = trimmed;
        if (IsHttpUrl(trimmed))
        {
            // The cache name comes from a hash of the URL without query or fragment, so links that
            // differ only in tokens, such as m.zip?t=1 and m.zip?t=2, share one cached file.
            string stableKey = ComputeShortHash(StripUrlQuery(trimmed));
            string cacheFilePath = Path.Combine(Application.persistentDataPath, VoiceModelsSubdir, cleanKey, $"voice_model_{stableKey}.zip");

            // A cached file larger than 1024 bytes is reused without downloading again.
            if (File.Exists(cacheFilePath) && new FileInfo(cacheFilePath).Length > 1024L)
            {
                localZipPath = cacheFilePath;
            }
            else
            {
                // Downloads into the same folder and base name that the cache check above looks
                // for.
                string downloaded = await RM_RuntimeDownloader.DownloadFileAsync(
                    trimmed,
                    Path.Combine(VoiceModelsSubdir, cleanKey),
                    $"voice_model_{stableKey}",
                    ".zip",
                    null,
                    ct,
                    2,
                    null);
                if (string.IsNullOrWhiteSpace(downloaded) || !File.Exists(downloaded)) return string.Empty;
                localZipPath = downloaded;
            }
        }

        if (!File.Exists(localZipPath)) return string.Empty;

        string persistentRoot = Application.persistentDataPath;
        // persistentDataPath is read before the thread switch and passed in, so the worker touches
        // no Unity API.
        return await UniTask.RunOnThreadPool(() => ExtractParaphernaliaZipSync(localZipPath, cleanKey, persistentRoot), cancellationToken: ct);
    }

    /// <summary>ローカルの ZIP パス、または URL に対応するキャッシュ済み ZIP のパスを返す。見つからなければ空文字を返す。</summary>
    public static string TryResolveCachedLocalZipPath(string modelZipOrDirPathOrUrl, string cacheKey)
    {
        if (string.IsNullOrWhiteSpace(modelZipOrDirPathOrUrl)) return string.Empty;

        string trimmed = modelZipOrDirPathOrUrl.Trim();
        // A local input is returned as a full path only when it is an existing file.
        if (!IsHttpUrl(trimmed))
        {
            if (!File.Exists(trimmed)) return string.Empty;
            return Path.GetFullPath(trimmed);
        }

        string cleanKey = SanitizeCacheKey(cacheKey);
        string cacheDir = Path.Combine(Application.persistentDataPath, VoiceModelsSubdir, cleanKey);
        // Lookup order: the exact hashed name for this URL, then the newest ZIP over 1024 bytes in
        // the key folder, then the cloud character voice_model.zip.
        if (Directory.Exists(cacheDir))
        {
            string stableKey = ComputeShortHash(StripUrlQuery(trimmed));
            string cacheFilePath = Path.Combine(cacheDir, $"voice_model_{stableKey}.zip");
            if (File.Exists(cacheFilePath) && new FileInfo(cacheFilePath).Length > 1024L)
            {
                return Path.GetFullPath(cacheFilePath);
            }

            string best = string.Empty;
            DateTime bestTime = DateTime.MinValue;
            foreach (var file in Directory.GetFiles(cacheDir, "*.zip"))
            {
                var fi = new FileInfo(file);
                if (!fi.Exists || fi.Length <= 1024L) continue;
                // The >= comparison means that on equal timestamps the file enumerated later wins.
                if (fi.LastWriteTimeUtc >= bestTime)
                {
                    bestTime = fi.LastWriteTimeUtc;
                    best = fi.FullName;
                }
            }

            if (!string.IsNullOrEmpty(best)) return best;
        }

        string cloudZipPath = Path.Combine(
            Application.persistentDataPath,
            "meshy/cloud_characters",
            cleanKey,
            "voice_model.zip");
        if (File.Exists(cloudZipPath) && new FileInfo(cloudZipPath).Length > 1024L)
        {
            return Path.GetFullPath(cloudZipPath);
        }

        return string.Empty;
    }

    /// <summary>ディレクトリ、またはディスク上の ZIP（URL の場合は <see cref="TryResolveCachedLocalZipPath"/> で解決したキャッシュ）から同期でモデルディレクトリを解決・展開する。</summary>
    public static string ResolveOrExtractLocalParaphernaliaSync(string modelZipOrDirPath, string cacheKey)
    {
        if (string.IsNullOrWhiteSpace(modelZipOrDirPath)) return string.Empty;
        string trimmed = modelZipOrDirPath.Trim();
        // A folder input resolves only to a valid model folder inside it and is never extracted;
        // empty means none was found.
        if (!IsHttpUrl(trimmed) && Directory.Exists(trimmed))
        {
            return FindParaphernaliaSubdirectory(trimmed);
        }

        string zipPath = TryResolveCachedLocalZipPath(trimmed, cacheKey);
        if (string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath)) return string.Empty;

        return ExtractParaphernaliaZipSync(zipPath, SanitizeCacheKey(cacheKey), Application.persistentDataPath);
    }

    private static string ExtractParaphernaliaZipSync(string zipPath, string cleanKey, string persistentDataPath)
    {
        string extractDir = string.Empty;
        try
        {
            var zipInfo = new FileInfo(zipPath);
            if (!zipInfo.Exists || zipInfo.Length <= 0L) return string.Empty;

            // The extraction folder is keyed by the ZIP's full path, size and write time, so an
            // unchanged ZIP reuses its earlier extraction and a replaced one gets a new folder.
            string zipStableKey = ComputeShortHash($"{zipInfo.FullName}|{zipInfo.Length}|{zipInfo.LastWriteTimeUtc.Ticks}");
            extractDir = Path.Combine(
                persistentDataPath,
                VoiceModelsSubdir,
                cleanKey,
                $"extracted_{zipStableKey}");

            if (Directory.Exists(extractDir))
            {
                string existing = FindParaphernaliaSubdirectory(extractDir);
                if (!string.IsNullOrEmpty(existing)) return existing;
            }

            Directory.CreateDirectory(extractDir);
            // Zip-slip対策: 展開先ルートは常にディレクトリセパレータ付きで正規化する
            string destRoot = Path.GetFullPath(extractDir);
            // The trailing separator makes the prefix check reject sibling paths such as
            // extracted_abX when the root is extracted_ab.
            if (!destRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                destRoot += Path.DirectorySeparatorChar;
            }
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Directory entries have an empty Name and are skipped; the folders are
                    // created from the file paths instead.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    // Backslashes are normalized and leading slashes stripped, so Path.Combine
                    // does not treat the entry as a rooted path.
                    string entryPath = entry.FullName.Replace('\\', '/').TrimStart('/');
                    // Entries under the macOS resource-fork folder are skipped.
                    if (entryPath.StartsWith("__MACOSX/", StringComparison.OrdinalIgnoreCase)) continue;

                    // Resolving to a full path collapses ".." segments before the prefix check on
                    // the next line.
                    string destPath = Path.GetFullPath(Path.Combine(extractDir, entryPath));
                    // 展開先の外へ出るパス（Zip-slip）はスキップする
                    if (!destPath.StartsWith(destRoot, StringComparison.Ordinal)) continue;
                    string parent = Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }
                    // Existing files are overwritten, so re-extracting into a partly filled folder
                    // completes it.
                    entry.ExtractToFile(destPath, true);
                }
            }

            // A folder without a valid model is deleted, so a later call will not reuse it.
            string result = FindParaphernaliaSubdirectory(extractDir);
            if (string.IsNullOrEmpty(result))
            {
                TryDeleteDirectory(extractDir);
            }
            return result;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[VoiceChanger] ボイスモデル ZIP の展開に失敗しました: " + ex.Message);
            // Partially extracted output is removed after a failure; extractDir is still empty
            // when the failure happened before the path was built.
            TryDeleteDirectory(extractDir);
            return string.Empty;
        }
    }

    /// <summary>
    /// Only builds the path for a job's ZIP in the key folder, sanitizing both parts; it does not
    /// check that the file exists.
    /// </summary>
    public static string BuildJobModelZipPath(string cacheKey, string jobId)
    {
        return Path.Combine(
            Application.persistentDataPath,
            VoiceModelsSubdir,
            SanitizeCacheKey(cacheKey),
            $"rvc_{SanitizeCacheKey(jobId)}.zip");
    }

    /// <summary>同じ用途（cacheKey）配下のボイスモデル ZIP および展開済みフォルダ（extracted_*）のうち、
    /// `keepZipPath` / `keepExtractedDir` 以外を削除する。保持対象が揃っていない場合は何もしない。</summary>
    public static void PruneVoiceModelCache(string cacheKey, string keepZipPath, string keepExtractedDir)
    {
        try
        {
            var key = SanitizeCacheKey(cacheKey);
            var cacheDir = Path.GetFullPath(Path.Combine(Application.persistentDataPath, VoiceModelsSubdir, key));
            if (!Directory.Exists(cacheDir)) return;

            var keepZipFull = string.IsNullOrWhiteSpace(keepZipPath) ? string.Empty : Path.GetFullPath(keepZipPath);
            var keepDirFull = string.IsNullOrWhiteSpace(keepExtractedDir) ? string.Empty : Path.GetFullPath(keepExtractedDir);
            // Nothing is deleted unless both keep targets are given, the ZIP exists and the folder
            // holds a valid model.
            if (string.IsNullOrEmpty(keepZipFull) || string.IsNullOrEmpty(keepDirFull)) return;
            if (!File.Exists(keepZipFull) || !IsValidParaphernaliaDirectory(keepDirFull)) return;

            foreach (var zip in Directory.GetFiles(cacheDir, "*.zip"))
            {
                // Every other ZIP in the key folder is deleted, including ones cached from other
                // URLs.
                if (!string.Equals(Path.GetFullPath(zip), keepZipFull, StringComparison.Ordinal))
                    TryDeleteFile(zip);
            }

            string keepPrefix = keepDirFull + Path.DirectorySeparatorChar;
            foreach (var extracted in Directory.GetDirectories(cacheDir, "extracted_*"))
            {
                string extractedFull = Path.GetFullPath(extracted);
                if (string.Equals(extractedFull, keepDirFull, StringComparison.Ordinal)) continue;
                // An extracted folder that contains the kept folder is also kept; for example,
                // extracted_ab survives when keepExtractedDir is extracted_ab/voice.
                if (keepPrefix.StartsWith(extractedFull + Path.DirectorySeparatorChar, StringComparison.Ordinal)) continue;
                TryDeleteDirectory(extractedFull);
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[VoiceChanger] ボイスモデル保存フォルダの整理に失敗しました: " + ex.Message);
        }
    }

    public static void TryDeleteFile(string path)
    {
        try
        {
            // Failures are silenced, so a locked file simply stays behind.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch
        {
        }
    }

    private static string StripUrlQuery(string url)
    {
        // Cuts at the first ? or #; for example, m.zip?t=1#x becomes m.zip.
        int cut = url.IndexOfAny(new[] { '?', '#' });
        return cut < 0 ? url : url.Substring(0, cut);
    }

    private static string FindParaphernaliaSubdirectory(string rootDir)
    {
        // The root is checked first, then all descendants in GetDirectories order; the first valid
        // folder wins.
        if (IsValidParaphernaliaDirectory(rootDir)) return Path.GetFullPath(rootDir);
        if (!Directory.Exists(rootDir)) return string.Empty;
        foreach (var dir in Directory.GetDirectories(rootDir, "*", SearchOption.AllDirectories))
        {
            if (IsValidParaphernaliaDirectory(dir)) return Path.GetFullPath(dir);
        }
        return string.Empty;
    }

    private static bool IsHttpUrl(string value)
    {
        // Only absolute http and https URIs count as URLs; local paths and other schemes are
        // treated as files or folders.
        return !string.IsNullOrWhiteSpace(value) &&
               Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    private static string SanitizeCacheKey(string value)
    {
        // For example, " my key! " is trimmed to "my key!", becomes "my_key_", then "my_key";
        // null, whitespace or all-replaced input gives "default".
        var raw = string.IsNullOrWhiteSpace(value) ? "default" : value.Trim();

        // 英数字と `_` `-` 以外は `_` へ置換する
        var sb = new StringBuilder(raw.Length);
        foreach (char c in raw)
        {
            bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-';
            sb.Append(ok ? c : '_');
        }

        var cleaned = sb.ToString().Trim('_');
        return string.IsNullOrEmpty(cleaned) ? "default" : cleaned;
    }

    /// <summary>.NET Standard 2.1 の string.GetHashCode は実行ごとに変動しキャッシュファイル名が安定しないため、FNV-1a 64bit で安定ハッシュを計算する。</summary>
    private static string ComputeShortHash(string value)
    {
        const ulong FnvOffset = 14695981039346656037UL;
        const ulong FnvPrime = 1099511628211UL;
        ulong hash = FnvOffset;
        // Each UTF-16 code unit is hashed as one step rather than UTF-8 bytes, so non-ASCII
        // strings differ from byte-wise FNV-1a; the result is 16 lowercase hex digits.
        for (int i = 0; i < value.Length; i++)
        {
            hash ^= value[i];
            hash *= FnvPrime;
        }
        return hash.ToString("x16");
    }

    /// <summary>UTF-8 バイト列に変換し、末尾に null 終端を付けて返す。</summary>
    private static byte[] ToNullTerminatedUtf8(string value)
    {
        // Null becomes empty, which yields a single zero byte.
        string s = value ?? string.Empty;
        int byteCount = Encoding.UTF8.GetByteCount(s);

        // One extra byte holds the terminator; for example, "あ" is 3 UTF-8 bytes and gives a
        // 4-byte array.
        var result = new byte[byteCount + 1];
        Encoding.UTF8.GetBytes(s, 0, s.Length, result, 0);
        result[byteCount] = 0;
        return result;
    }

    private static string ReadNativeError(IntPtr ctx)
    {
        if (ctx == IntPtr.Zero) return string.Empty;

        // ネイティブ側のエラー文字列は最大 2048 バイトまで null 終端を探して読む
        IntPtr ptr = ait_vc_get_last_error(ctx);
        if (ptr == IntPtr.Zero) return string.Empty;

        int len = 0;
        // The scan stops at 2048 bytes, so a longer message is cut there, possibly in the middle
        // of a UTF-8 character.
        while (len < 2048)
        {
            byte b = Marshal.ReadByte(ptr, len);
            if (b == 0) break;
            len++;
        }

        if (len <= 0) return string.Empty;
        var buffer = new byte[len];
        Marshal.Copy(ptr, buffer, 0, len);
        return Encoding.UTF8.GetString(buffer);
    }
}
