/*
 * Fetches and installs the local LLM and speech-to-text server binaries and their model files,
 * using a bundled seed when one is available and falling back to HTTP download otherwise.
 * DownloadAllAsync starts at most one background run at a time and walks a fixed list of items
 * through RunItem. RunItem records each item's slice of the overall progress bar so that byte
 * progress from DownloadOnceAsync and seed-copy reports lands in the right place. Each item first
 * asks the asset seeder, then accepts an existing target, and otherwise downloads to a .part file,
 * checks its size or SHA-256, and moves it into place; archives are extracted and the folder
 * holding the server is copied flat. A separate developer path rebuilds the StreamingAssets seed
 * for every platform. All progress lives in one locked ProgressState that only UpdateState
 * changes, and each change raises OnProgressChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// ローカルAIに必要なモデルとバイナリを取得する。同梱シードがあればそこから配置し、無ければ DL する。
/// - llama.cpp (LLM本体) : llama-server 一式 + GGUF モデル
/// - whisper.cpp (STT本体): whisper-server 一式 + ggml-small.bin / silero VAD
/// </summary>
public static class RM_LocalAiModelDownloader
{
    /// <summary>
    /// Mutable progress record shared by download runs and seed-build runs. Its fields are written
    /// only under _stateLock through UpdateState, and readers get a copy through Snapshot, so later
    /// writes never show up in a copy they already hold.
    /// </summary>
    public sealed class ProgressState
    {
        /// <summary>
        /// Set true when a run starts. It is cleared when the run finishes or is cancelled, and
        /// also by SetError.
        /// </summary>
        public bool IsDownloading;
        /// <summary>
        /// Zero-based index of the item RunItem is currently running; ItemCount is the total for
        /// the run.
        /// </summary>
        public int CurrentItemIndex;
        public int ItemCount;
        /// <summary>
        /// Progress of the current item from 0 to 1. It is reset to 0 when an item starts and
        /// forced to 1 when the item ends, whatever the item's result.
        /// </summary>
        public float CurrentItemProgress01;
        /// <summary>
        /// Sum of the finished items' weights plus the current item's weighted share. For example,
        /// after LLM bin (0.02) and STT bin (0.01) finish, the LLM model at half done gives 0.03 +
        /// 0.67 × 0.5 = 0.365.
        /// </summary>
        public float OverallProgress01;
        /// <summary>
        /// Set through SetCurrentItemSeeding and cleared at the start of every run.
        /// </summary>
        public bool IsSeeding;
        public string CurrentItemLabel = string.Empty;
        /// <summary>
        /// Message from the most recent SetError. It is cleared at run start and otherwise survives
        /// later successful updates.
        /// </summary>
        public string LastError = string.Empty;

        public ProgressState Snapshot()
        {
            // MemberwiseClone copies every field. Because the fields are value types and immutable
            // strings, the copy is independent of later updates.
            return (ProgressState)MemberwiseClone();
        }
    }

    /// <summary>
    /// The single live state instance. Both download runs and seed-build runs write to it.
    /// </summary>
    private static readonly ProgressState _state = new ProgressState();
    private static readonly object _stateLock = new object();

    /// <summary>
    /// One client is shared by every request. It has no overall timeout (see CreateHttpClient), so
    /// the stall watchdog in DownloadOnceAsync is what ends a hung transfer.
    /// </summary>
    private static readonly HttpClient _httpClient = CreateHttpClient();

    /// <summary>
    /// The in-flight DownloadAllAsync run. Concurrent callers share it instead of starting a second
    /// run. It is read and replaced under _stateLock.
    /// </summary>
    private static Task<bool> _runningTask;
    /// <summary>
    /// The in-flight seed build, guarded the same way but independently of _runningTask.
    /// </summary>
    private static Task<bool> _runningSeedBuildTask;

    public static bool IsDownloading
    {
        // Goes through State, so it takes the lock and copies the whole record just to read one
        // flag.
        get { return State.IsDownloading; }
    }

    public static ProgressState State
    {
        get
        {
            // Copying under the lock ensures a snapshot never mixes fields from two different
            // updates.
            lock (_stateLock)
            {
                return _state.Snapshot();
            }
        }
    }

    /// <summary>進捗更新時に発火（UIスレッド外から呼ばれるので受け側でメインスレッド化すること）</summary>
    public static event Action OnProgressChanged;

    // ============================================================
    // 公開API
    // ============================================================

    public static bool IsEverythingReady(RM_LocalAiSettings settings)
    {
        // Ready means nothing is reported missing. On an unsupported platform the list holds one
        // entry, so the result is false.
        return GetMissingLabels(settings).Count == 0;
    }

    /// <summary>
    /// Checks only that the two server executables and two model files exist, not their size or
    /// integrity. The VAD model is not checked, so its absence never makes things look unready.
    /// </summary>
    public static List<string> GetMissingLabels(RM_LocalAiSettings settings)
    {
        var missing = new List<string>();
        // An unsupported platform returns a single entry and skips the file checks, since no paths
        // apply.
        if (RM_LocalAiSettings.CurrentPlatform == RM_LocalAiSettings.PlatformKey.Unsupported)
        {
            missing.Add(RM_Loc.T("非対応プラットフォーム"));
            return missing;
        }

        if (!File.Exists(RM_LocalAiSettings.LlmServerExePath)) missing.Add(RM_Loc.T("LLM バイナリ"));
        if (!File.Exists(RM_LocalAiSettings.SttServerExePath)) missing.Add(RM_Loc.T("STT バイナリ"));
        if (!File.Exists(settings.LlmModelPath)) missing.Add(RM_Loc.T("LLM モデル"));
        if (!File.Exists(settings.SttModelPath)) missing.Add(RM_Loc.T("STT モデル"));
        return missing;
    }

    public static Task<bool> DownloadAllAsync(RM_LocalAiSettings settings, bool force = false, CancellationToken ct = default)
    {
        // Runs on the calling thread before the work moves to the thread pool through Task.Run.
        RM_LocalAiSettings.WarmPathCache();

        lock (_stateLock)
        {
            // A call made while a run is still active returns that run's task, so this call's
            // settings, force and ct arguments are ignored.
            if (_runningTask != null && !_runningTask.IsCompleted)
            {
                return _runningTask;
            }
            // Null settings fall back to the shared instance. Task.Run unwraps the async delegate,
            // so the returned task completes only when the whole run does.
            _runningTask = Task.Run(() => DownloadAllInternalAsync(settings ?? RM_LocalAiSettings.Shared, force, ct));
            return _runningTask;
        }
    }

    private static async Task<bool> DownloadAllInternalAsync(RM_LocalAiSettings settings, bool force, CancellationToken ct)
    {
        // SetError also clears IsDownloading, so the UI sees the run as ended with an error.
        if (RM_LocalAiSettings.CurrentPlatform == RM_LocalAiSettings.PlatformKey.Unsupported)
        {
            SetError(RM_Loc.T("このプラットフォームはローカル AI バイナリ配布に未対応です"));
            return false;
        }

        UpdateState(s =>
        {
            s.IsDownloading = true;
            s.IsSeeding = false;
            s.LastError = string.Empty;
            // Five items when VAD is enabled, otherwise four; this must match the RunItem calls
            // below.
            s.ItemCount = settings.sttVadEnabled ? 5 : 4;
            s.CurrentItemIndex = 0;
            s.OverallProgress01 = 0f;
        });

        try
        {
            // Both directories must exist before any item writes temp folders or models under
            // them.
            Directory.CreateDirectory(RM_LocalAiSettings.RootDir);
            Directory.CreateDirectory(RM_LocalAiSettings.ModelsDir);

            // Every item runs even after an earlier one fails, because &= evaluates its right side
            // every time rather than short-circuiting. ok ends true only if every required item
            // succeeded.
            var ok = true;

            // item weights (合計 1.0): LLM bin 0.02 / STT bin 0.01 / LLM 0.67 / STT モデル 0.29 / VAD 0.01
            ok &= await RunItem(0, 0.02f, RM_Loc.T("LLM バイナリ"), () => EnsureLlmBinaryAsync(settings, force, ct), ct);
            // The weights of the five items add up to 1.0, so the bar reaches exactly 1 after the
            // last item.
            ok &= await RunItem(1, 0.01f, RM_Loc.T("STT バイナリ"), () => EnsureSttBinaryAsync(settings, force, ct), ct);

            // The candidate list is built from the configured file name plus a fixed fallback URL,
            // and EnsureFileAsync tries the candidates in order. The numeric argument is the
            // expected byte length, checked both on an existing file and after each download.
            ok &= await RunItem(2, 0.67f, RM_Loc.T("LLM モデル"),
                () => EnsureFileAsync(
                    RM_LocalAiSettings.BuildModelUrlCandidates(settings.llmModelFileName, "https://huggingface.co/Qwen/Qwen2.5-1.5B-Instruct-GGUF/resolve/main/qwen2.5-1.5b-instruct-q4_k_m.gguf"),
                    settings.LlmModelPath,
                    1117320736L,
                    RM_Loc.T("LLM モデル"),
                    settings, force, ct,
                    RM_LocalAiAssetSeeder.SeedItem.LlmModel), ct);

            // Same pattern as the LLM model, with its own fallback URL, expected length and seed
            // item.
            ok &= await RunItem(3, 0.29f, RM_Loc.T("STT モデル"),
                () => EnsureFileAsync(
                    RM_LocalAiSettings.BuildModelUrlCandidates(settings.sttModelFileName, "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-small.bin"),
                    settings.SttModelPath,
                    487601967L,
                    RM_Loc.T("STT モデル"),
                    settings, force, ct,
                    RM_LocalAiAssetSeeder.SeedItem.SttModel), ct);

            // Runs only when VAD is enabled, which matches the ItemCount of 5 set above.
            if (settings.sttVadEnabled)
            {
                // VADモデルは補助。取得失敗しても本処理は継続する（vadが無くても動作する）。
                var vadOk = await RunItem(4, 0.01f, RM_Loc.T("VAD モデル"),
                    () => EnsureFileAsync(
                        RM_LocalAiSettings.BuildModelUrlCandidates(settings.sttVadModelFileName, "https://huggingface.co/ggml-org/whisper-vad/resolve/main/ggml-silero-v5.1.2.bin"),
                        settings.SttVadModelPath,
                        885098L,
                        RM_Loc.T("VAD モデル"),
                        settings, force, ct,
                        RM_LocalAiAssetSeeder.SeedItem.SttVadModel), ct);

                // vadOk is not folded into ok, so a missing VAD model still leaves the run
                // successful. RunItem has already recorded the failure in LastError through
                // SetError, and that message stays.
                if (!vadOk)
                {
                    Debug.LogWarning("[LocalAI] VAD モデルを取得できませんでした。音量ゲートだけで発話検出を続けます（幻聴が増えることがあります）");
                }
            }

            // On failure OverallProgress01 keeps the value it reached and the label stays as
            // SetError left it. On success the bar is pinned to 1.
            UpdateState(s =>
            {
                s.IsDownloading = false;
                s.OverallProgress01 = ok ? 1f : s.OverallProgress01;
                if (ok)
                {
                    s.CurrentItemLabel = RM_Loc.T("完了");
                }
            });
            return ok;
        }
        catch (OperationCanceledException)
        {
            // RunItem does not catch anything, so a cancellation thrown deep in a download arrives
            // here and ends the whole run without setting LastError.
            UpdateState(s => { s.IsDownloading = false; s.CurrentItemLabel = RM_Loc.T("キャンセル"); });
            return false;
        }
        catch (Exception ex)
        {
            // Any other exception ends the run with its message recorded, and is also logged with
            // its stack.
            SetError(RM_Loc.T("DL 処理で例外: {0}", ex.Message));
            Debug.LogException(ex);
            return false;
        }
    }

    /// <summary>
    /// Wraps one item. It records where the item's slice of the overall bar starts and how wide it
    /// is, runs the item, then moves progress to the end of the slice whether or not the item
    /// succeeded, so later items keep fixed positions. An exception from action skips the final
    /// update and reaches the caller.
    /// </summary>
    private static async Task<bool> RunItem(int index, float weight, string label, Func<Task<bool>> action, CancellationToken ct)
    {
        float baseProgress;
        lock (_stateLock)
        {
            // The base is wherever the previous item left the bar. Since every item ends by
            // setting base + weight, the bases add up the weights in run order.
            baseProgress = _state.OverallProgress01;
        }

        // Kept in statics so DownloadOnceAsync and ReportSeedCopyProgress, which receive no item
        // parameters, can map their 0..1 progress into this slice. This holds only while a single
        // item runs at a time.
        _currentItemBase = baseProgress;
        _currentItemWeight = weight;

        UpdateState(s =>
        {
            s.CurrentItemIndex = index;
            s.CurrentItemLabel = label;
            s.CurrentItemProgress01 = 0f;
        });

        var ok = await action();

        UpdateState(s =>
        {
            s.CurrentItemProgress01 = 1f;
            // For example, with the download weights, item 2 ends at 0.02 + 0.01 + 0.67 = 0.70 and
            // item 3 ends at 0.70 + 0.29 = 0.99.
            s.OverallProgress01 = baseProgress + weight;
        });
        if (!ok)
        {
            // Every failed item records an error, including the optional VAD item, whose failure
            // the caller later ignores.
            SetError(RM_Loc.T("{0} の取得に失敗しました", label));
        }
        return ok;
    }

    /// <summary>
    /// Clamps item progress to 0..1 and places it inside the item's slice. For example, base 0.03,
    /// weight 0.67 and item progress 0.5 give 0.03 + 0.335 = 0.365.
    /// </summary>
    private static void ReportItemProgress(float itemProgress01, float itemBase, float itemWeight)
    {
        UpdateState(s =>
        {
            s.CurrentItemProgress01 = Mathf.Clamp01(itemProgress01);
            // Clamped again so rounding in base + weight cannot push the bar past 1.
            s.OverallProgress01 = Mathf.Clamp01(itemBase + itemWeight * s.CurrentItemProgress01);
        });
    }

    /// <summary>
    /// Lets the asset seeder flag that the current item is being copied from the bundle rather than
    /// downloaded.
    /// </summary>
    internal static void SetCurrentItemSeeding(bool isSeeding)
    {
        UpdateState(s => s.IsSeeding = isSeeding);
    }

    /// <summary>
    /// Reports the seeder's copy progress into the same slice a download would use, using the base
    /// and weight that RunItem stored.
    /// </summary>
    internal static void ReportSeedCopyProgress(float itemProgress01)
    {
        ReportItemProgress(itemProgress01, CurrentOverallBase(), CurrentItemWeight());
    }

    /// <summary>
    /// Start of the current item's slice, written by RunItem and read without the lock by the
    /// progress reporters.
    /// </summary>
    private static float _currentItemBase;
    /// <summary>
    /// Width of the current item's slice, i.e. its weight in the run.
    /// </summary>
    private static float _currentItemWeight;

    // ============================================================
    // バイナリ
    // ============================================================

    private static async Task<bool> EnsureLlmBinaryAsync(RM_LocalAiSettings settings, bool force, CancellationToken ct)
    {
        // 同梱シードから配置できるならネット不要（ビルド成果物に同梱した経路）
        var seed = await RM_LocalAiAssetSeeder.TrySeedItemAsync(RM_LocalAiAssetSeeder.SeedItem.LlmBinary, settings, force, ct);
        // Seeded ends the item. Failed is only logged, and any other result falls through to the
        // existing-file check and the download.
        if (seed == RM_LocalAiAssetSeeder.SeedResult.Seeded)
        {
            return true;
        }
        if (seed == RM_LocalAiAssetSeeder.SeedResult.Failed)
        {
            Debug.LogWarning("[LocalAI] 同梱シードからの LLM バイナリ配置に失敗したため DL へフォールバックします");
        }

        // Without force, an existing executable is accepted as is; only its presence is checked.
        if (!force && File.Exists(RM_LocalAiSettings.LlmServerExePath))
        {
            return true;
        }

        // Supplies the URL, expected size and archive kind for the current platform. False means
        // there is no download source, so the item fails.
        if (!RM_LocalAiSettings.TryGetLlmBinaryInfo(out var url, out var size, out var isTarGz))
        {
            if (RM_LocalAiSettings.CurrentPlatform == RM_LocalAiSettings.PlatformKey.MacAppleSilicon)
            {
                Debug.LogError("[LocalAI] Apple Silicon版LLMはmacOS 14対応の同梱シードが必須です。公式b10080 arm64 archiveはminos 26.0のためフォールバックDLしません。");
            }

            return false;
        }

        // All temporary files live under this folder, which the finally block removes on every
        // exit, including exceptions.
        var tmpDir = Path.Combine(RM_LocalAiSettings.RootDir, "tmp_llm_bin");
        var archivePath = Path.Combine(tmpDir, isTarGz ? "llm_bin.tar.gz" : "llm_bin.zip");
        var extractDir = Path.Combine(tmpDir, "extract");

        try
        {
            // No SHA-256 is passed here, so only the size check guards the archive.
            if (!await DownloadWithRetryAsync(url, null, archivePath, size, null, settings, ct)) return false;

            CleanDirectory(extractDir);
            if (!await ExtractArchiveAsync(archivePath, extractDir, isTarGz)) return false;

            // The executable name depends only on the operating system. Every non-Windows platform
            // uses the extensionless name.
            var exeName = IsWindows() ? "llama-server.exe" : "llama-server";
            // The first match anywhere in the extracted tree is taken, and its folder is treated
            // as the folder holding the server and the libraries it needs.
            var found = FindFileRecursive(extractDir, exeName);
            if (found == null)
            {
                Debug.LogError("[LocalAI] llama-server がアーカイブ内に見つかりません");
                return false;
            }

            // Copies only files directly inside that folder, overwriting existing ones. Subfolders
            // are not copied, and files already in the target that the archive lacks stay in
            // place.
            CopyDirectoryFlat(Path.GetDirectoryName(found), RM_LocalAiSettings.LlmBinaryDir);

            // On non-Windows systems the copied server needs its executable bit before it can be
            // launched.
            if (!IsWindows())
            {
                PostProcessMacLlmBinary();
            }

            // Success is decided by the executable being present at the path the rest of the code
            // launches from.
            var exists = File.Exists(RM_LocalAiSettings.LlmServerExePath);
            Debug.Log($"[LocalAI] LLM バイナリ配置完了: {RM_LocalAiSettings.LlmBinaryDir} ok={exists}");
            return exists;
        }
        finally
        {
            // Removes the archive and the extracted tree whether the item succeeded, failed or
            // threw.
            TryDeleteDirectory(tmpDir);
        }
    }

    private static async Task<bool> EnsureSttBinaryAsync(RM_LocalAiSettings settings, bool force, CancellationToken ct)
    {
        var seed = await RM_LocalAiAssetSeeder.TrySeedItemAsync(RM_LocalAiAssetSeeder.SeedItem.SttBinary, settings, force, ct);
        // Same seed-first order as the LLM binary: Seeded ends the item, Failed is logged, and any
        // other result continues.
        if (seed == RM_LocalAiAssetSeeder.SeedResult.Seeded)
        {
            return true;
        }
        if (seed == RM_LocalAiAssetSeeder.SeedResult.Failed)
        {
            Debug.LogWarning("[LocalAI] 同梱シードからの STT バイナリ配置に失敗したため DL へフォールバックします");
        }

        // Without force, the settings' own check decides whether the STT binary is already in
        // place.
        if (!force && settings.IsSttBinaryDownloaded())
        {
            return true;
        }

        // Windows uses a release zip. Every other platform assembles the server from macOS
        // bottles.
        if (IsWindows())
        {
            return await EnsureSttBinaryWindowsAsync(settings, ct);
        }

        return await EnsureSttBinaryMacAsync(settings, ct);
    }

    private static async Task<bool> EnsureSttBinaryWindowsAsync(RM_LocalAiSettings settings, CancellationToken ct)
    {
        // No zip info for this platform means there is no download source, and the item fails.
        if (!RM_LocalAiSettings.TryGetSttBinaryZipInfo(out var url, out var size))
        {
            return false;
        }

        var tmpDir = Path.Combine(RM_LocalAiSettings.RootDir, "tmp_stt_bin");
        var zipPath = Path.Combine(tmpDir, "stt_bin.zip");
        var extractDir = Path.Combine(tmpDir, "extract");

        try
        {
            if (!await DownloadWithRetryAsync(url, null, zipPath, size, null, settings, ct)) return false;

            CleanDirectory(extractDir);
            if (!await ExtractArchiveAsync(zipPath, extractDir, false)) return false;

            // As with the LLM binary, the folder containing the first whisper-server.exe found is
            // copied flat into the STT directory.
            var found = FindFileRecursive(extractDir, "whisper-server.exe");
            if (found == null)
            {
                Debug.LogError("[LocalAI] whisper-server.exe がアーカイブ内に見つかりません");
                return false;
            }

            CopyDirectoryFlat(Path.GetDirectoryName(found), RM_LocalAiSettings.SttBinaryDir);
            // Success is decided by the executable being present at the path the rest of the code
            // launches from.
            var exists = File.Exists(RM_LocalAiSettings.SttServerExePath);
            Debug.Log($"[LocalAI] STT バイナリ配置完了: {RM_LocalAiSettings.SttBinaryDir} ok={exists}");
            return exists;
        }
        finally
        {
            TryDeleteDirectory(tmpDir);
        }
    }

    private static async Task<bool> EnsureSttBinaryMacAsync(RM_LocalAiSettings settings, CancellationToken ct)
    {
        // whisper.cpp bottle（ビルド済み）の dylib/libexec/whisper-server を取り出す。
        var targetDir = RM_LocalAiSettings.SttBinaryDir;
        // Temp folder for bottle downloads; AssembleMacSttFromBottlesAsync deletes it on every
        // exit path.
        var tmpDir = Path.Combine(RM_LocalAiSettings.RootDir, "tmp_stt_bottles");

        // Bottle keys are tried in the order the settings return them, and the first key that
        // fully succeeds wins.
        var ok = await AssembleMacSttFromBottlesAsync(
            targetDir,
            tmpDir,
            RM_LocalAiSettings.GetBottleKeyFallbackOrder(),
            settings,
            ct);

        if (!ok)
        {
            Debug.LogError("[LocalAI] STT バイナリ（macOS bottle）の構築に失敗しました");
        }

        return ok;
    }

    /// <summary>
    /// Tries each bottle key in turn. For a key it downloads and extracts three bottles, copies the
    /// server and four libraries under fixed names into bin/ and lib/, copies ggml backend .so
    /// files into bin/, patches the tree, and records the key. Any failing step moves on to the
    /// next key. This is used both for the installed STT binary and for building the seed.
    /// </summary>
    private static async Task<bool> AssembleMacSttFromBottlesAsync(
        string sttDir,
        string tmpDir,
        IEnumerable<string> bottleKeys,
        RM_LocalAiSettings settings,
        CancellationToken ct)
    {
        var binDir = Path.Combine(sttDir, "bin");
        var libDir = Path.Combine(sttDir, "lib");
        // Keeps the most recent failure reason for the final error log when every key fails.
        var lastFailure = (string)null;
        foreach (var bottleKey in bottleKeys)
        {
            // Keys without bottle info are skipped silently and leave lastFailure unchanged.
            if (!RM_LocalAiSettings.TryGetBottleInfos(bottleKey, out var bottle, out var ggml, out var libomp))
            {
                continue;
            }
            try
            {
                // All three folders are wiped for each key, so files from a failed key never mix
                // with the next key's output.
                CleanDirectory(tmpDir);
                CleanDirectory(binDir);
                CleanDirectory(libDir);

                // whisper.cpp 本体
                var whisperTar = Path.Combine(tmpDir, "whisper.tar.gz");
                // DownloadBottleAsync verifies the blob against its digest, so a corrupt download
                // fails here rather than at extraction.
                if (!await DownloadBottleAsync(bottle, whisperTar, settings, ct))
                {
                    lastFailure = RM_Loc.T("whisper-cpp bottle DL 失敗");
                    continue;
                }

                var whisperExtract = Path.Combine(tmpDir, "whisper");
                if (!await ExtractArchiveAsync(whisperTar, whisperExtract, true))
                {
                    lastFailure = RM_Loc.T("whisper-cpp bottle 展開失敗");
                    continue;
                }

                // ggml bottle
                var ggmlTar = Path.Combine(tmpDir, "ggml.tar.gz");
                if (!await DownloadBottleAsync(ggml, ggmlTar, settings, ct))
                {
                    lastFailure = RM_Loc.T("ggml bottle DL 失敗");
                    continue;
                }

                var ggmlExtract = Path.Combine(tmpDir, "ggml");
                if (!await ExtractArchiveAsync(ggmlTar, ggmlExtract, true))
                {
                    lastFailure = RM_Loc.T("ggml bottle 展開失敗");
                    continue;
                }

                // libomp bottle
                var libompTar = Path.Combine(tmpDir, "libomp.tar.gz");
                if (!await DownloadBottleAsync(libomp, libompTar, settings, ct))
                {
                    lastFailure = RM_Loc.T("libomp bottle DL 失敗");
                    continue;
                }

                var libompExtract = Path.Combine(tmpDir, "libomp");
                if (!await ExtractArchiveAsync(libompTar, libompExtract, true))
                {
                    lastFailure = RM_Loc.T("libomp bottle 展開失敗");
                    continue;
                }

                // 必要物を配置
                if (!CopyRequired(whisperExtract, "whisper-server", Path.Combine(binDir, "whisper-server"))) { lastFailure = RM_Loc.T("bottle 内の必須ファイルが見つかりません"); continue; }
                // The library files are found by their full names inside the bottle and copied
                // under the shorter names that VerifySeedBundle later requires.
                if (!CopyRequired(whisperExtract, "libwhisper.1.9.1.dylib", Path.Combine(libDir, "libwhisper.1.dylib"))) { lastFailure = RM_Loc.T("bottle 内の必須ファイルが見つかりません"); continue; }
                if (!CopyRequired(ggmlExtract, "libggml.0.15.1.dylib", Path.Combine(libDir, "libggml.0.dylib"))) { lastFailure = RM_Loc.T("bottle 内の必須ファイルが見つかりません"); continue; }
                if (!CopyRequired(ggmlExtract, "libggml-base.0.15.1.dylib", Path.Combine(libDir, "libggml-base.0.dylib"))) { lastFailure = RM_Loc.T("bottle 内の必須ファイルが見つかりません"); continue; }
                if (!CopyRequired(libompExtract, "libomp.dylib", Path.Combine(libDir, "libomp.dylib"))) { lastFailure = RM_Loc.T("bottle 内の必須ファイルが見つかりません"); continue; }

                // バックエンドは ggml の libexec 配下の *.so を bin へ
                var libexec = FindDirectoryRecursive(ggmlExtract, "libexec");
                if (libexec == null)
                {
                    lastFailure = RM_Loc.T("ggml libexec が見つかりません");
                    continue;
                }

                // Backend modules go next to whisper-server in bin/, not into lib/. Existing files
                // with the same name are overwritten.
                foreach (var backendFile in Directory.GetFiles(libexec, "*.so"))
                {
                    File.Copy(backendFile, Path.Combine(binDir, Path.GetFileName(backendFile)), true);
                }

                // Runs only after every file is in place, because it walks bin/ and lib/ as a
                // whole.
                PostProcessMacSttTree(sttDir);

                // 取得元（bottle 鍵）を記録
                File.WriteAllText(Path.Combine(sttDir, ".bottle_key"), bottleKey);

                // Success is decided by the server file being present after patching.
                var exists = File.Exists(Path.Combine(binDir, "whisper-server"));
                Debug.Log($"[LocalAI] STT バイナリ配置完了（bottle={bottleKey}）: {sttDir} ok={exists}");

                // On success the temp folder is removed here. The failure path removes it once
                // after the loop.
                TryDeleteDirectory(tmpDir);
                return exists;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it ends the whole run instead of counting as one
                // key's failure.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, such as an I/O error, just moves on to the next key with
                // its message kept.
                lastFailure = ex.Message;
                Debug.LogWarning($"[LocalAI] bottle={bottleKey} での STT バイナリ構築に失敗: {ex}");
            }
        }

        // Reached only when no key succeeded, including when no key had bottle info.
        TryDeleteDirectory(tmpDir);
        Debug.LogError("[LocalAI] STT バイナリ（macOS bottle）の構築に失敗: " + lastFailure);
        return false;
    }

    /// <summary>
    /// macOS 版 LLM サーバーバイナリに実行権を付与する。
    /// </summary>
    internal static void PostProcessMacLlmBinary()
    {
        // Unlike the STT tree, the LLM binary only gets the executable bit; it is neither
        // rewritten nor re-signed here.
        RM_LocalAiMachOPatcher.EnsureExecutableBit(RM_LocalAiSettings.LlmServerExePath);
    }

    /// <summary>
    /// bottle から取り出した whisper.cpp 一式（bin/ と lib/）の Homebrew プレフィックス参照を書き換え、
    /// 書き換えたファイルは ad-hoc 署名し直す。bin/ 配下には実行権も付与する。
    /// </summary>
    internal static void PostProcessMacSttTree(string sttDir)
    {
        // Either folder may be missing, and each is handled only if it exists.
        var binDir = Path.Combine(sttDir, "bin");
        var libDir = Path.Combine(sttDir, "lib");

        if (Directory.Exists(binDir))
        {
            foreach (var file in Directory.GetFiles(binDir))
            {
                // ad-hoc 署名は Mach-O を書き換えた時だけ付け直す
                if (RM_LocalAiMachOPatcher.RewriteHomebrewPrefixes(file, true) > 0)
                {
                    // A file that needed no rewrite keeps its existing signature.
                    RM_LocalAiMachOPatcher.AdHocCodesign(file);
                }
                // Every file in bin/ gets the executable bit whether or not it was rewritten.
                RM_LocalAiMachOPatcher.EnsureExecutableBit(file);
            }
        }

        if (Directory.Exists(libDir))
        {
            foreach (var file in Directory.GetFiles(libDir))
            {
                // Library files use the same rewrite with the second argument false, and they get
                // no executable bit.
                if (RM_LocalAiMachOPatcher.RewriteHomebrewPrefixes(file, false) > 0)
                {
                    RM_LocalAiMachOPatcher.AdHocCodesign(file);
                }
            }
        }
    }

    /// <summary>
    /// Two steps: get an anonymous pull token for the bottle's formula, then download the blob by
    /// digest with that token as a bearer header.
    /// </summary>
    private static async Task<bool> DownloadBottleAsync(RM_LocalAiSettings.BottleInfo bottle, string targetPath, RM_LocalAiSettings settings, CancellationToken ct)
    {
        // ghcr.io の匿名トークンを取得してから blob を取る
        var tokenUrl = $"https://ghcr.io/token?service=ghcr.io&scope=repository:homebrew/core/{bottle.Formula}:pull";
        var token = (string)null;
        // The token fetch is tried downloadMaxRetries + 1 times. A reply with no token field loops
        // again without waiting, while an exception waits 1 s, 2 s, and so on before the next try.
        for (var attempt = 0; attempt <= settings.downloadMaxRetries; attempt++)
        {
            try
            {
                using (var tokenResponse = await _httpClient.GetAsync(tokenUrl, ct))
                {
                    tokenResponse.EnsureSuccessStatusCode();
                    var json = await tokenResponse.Content.ReadAsStringAsync();
                    // The token is pulled out of the JSON body with a regular expression instead
                    // of a JSON parser.
                    var m = System.Text.RegularExpressions.Regex.Match(json, "\"token\"\\s*:\\s*\"([^\"]+)\"");
                    token = m.Success ? m.Groups[1].Value : null;
                    if (!string.IsNullOrEmpty(token))
                    {
                        break;
                    }
                }
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                Debug.LogWarning($"[LocalAI] ghcr token 取得失敗（{bottle.Formula}）: {e.Message}");
                await Task.Delay(1000 * (attempt + 1), ct);
            }
        }

        // When every attempt failed, the blob download is never tried.
        if (string.IsNullOrEmpty(token))
        {
            Debug.LogError($"[LocalAI] ghcr token が取得できません: {bottle.Formula}");
            return false;
        }

        // The blob is addressed by its digest, and the same digest is passed below as the expected
        // SHA-256.
        var url = $"https://ghcr.io/v2/homebrew/core/{bottle.Formula}/blobs/sha256:{bottle.Digest}";
        // blob の digest で SHA256 を検証する
        return await DownloadWithRetryAsync(url, token, targetPath, bottle.Size, bottle.Digest, settings, ct);
    }

    // ============================================================
    // 単一ファイルDL
    // ============================================================

    private static Task<bool> EnsureFileAsync(string url, string targetPath, long expectedSize, string label, RM_LocalAiSettings settings, bool force, CancellationToken ct,
        RM_LocalAiAssetSeeder.SeedItem seedItem)
    {
        // Wraps a single URL as a one-element candidate list.
        return EnsureFileAsync(new[] { url }, targetPath, expectedSize, label, settings, force, ct, seedItem);
    }

    private static async Task<bool> EnsureFileAsync(string[] urls, string targetPath, long expectedSize, string label, RM_LocalAiSettings settings, bool force, CancellationToken ct,
        RM_LocalAiAssetSeeder.SeedItem seedItem)
    {
        // Same seed-first order as the binaries: Seeded ends the item, Failed is logged, and any
        // other result continues.
        var seed = await RM_LocalAiAssetSeeder.TrySeedItemAsync(seedItem, settings, force, ct);
        if (seed == RM_LocalAiAssetSeeder.SeedResult.Seeded)
        {
            return true;
        }

        if (seed == RM_LocalAiAssetSeeder.SeedResult.Failed)
        {
            Debug.LogWarning($"[LocalAI] 同梱シードからの {label} 配置に失敗したため DL へフォールバックします");
        }

        // An existing file is kept when its length matches, or when no positive expected size is
        // given. A mismatch falls through to a download, which replaces the file.
        if (!force && File.Exists(targetPath))
        {
            var info = new FileInfo(targetPath);
            if (expectedSize <= 0 || info.Length == expectedSize)
            {
                return true;
            }
            Debug.LogWarning($"[LocalAI] {label} のサイズ不一致のため再DL: {targetPath}");
        }

        // Null and blank entries are dropped. If nothing is left, that is an error in its own
        // right rather than a download failure.
        var candidates = (urls ?? Array.Empty<string>()).Where(u => !string.IsNullOrWhiteSpace(u)).ToArray();
        if (candidates.Length == 0)
        {
            SetError(RM_Loc.T("{0} の取得元 URL がありません", label));
            return false;
        }

        for (var i = 0; i < candidates.Length; i++)
        {
            var isLast = i == candidates.Length - 1;
            if (i > 0)
            {
                Debug.LogWarning($"[LocalAI] {label} を次の候補から取得し直します: {DescribeHost(candidates[i])}");
            }

            // Each candidate gets the full retry budget, so the worst case is the number of
            // candidates × (downloadMaxRetries + 1) attempts.
            if (await DownloadWithRetryAsync(candidates[i], null, targetPath, expectedSize, null, settings, ct))
            {
                return true;
            }

            if (!isLast)
            {
                // A pending cancellation between candidates stops the loop with an exception
                // instead of trying the next host.
                ct.ThrowIfCancellationRequested();
            }
        }

        return false;
    }

    /// <summary>
    /// Used only in log messages. Text that does not parse as a URI is returned unchanged.
    /// </summary>
    private static string DescribeHost(string url)
    {
        try
        {
            return new Uri(url).Host;
        }
        catch
        {
            return url;
        }
    }

    /// <summary>
    /// Downloads to targetPath + ".part", checks the size when expectedSize is positive and the
    /// SHA-256 when one is given, then replaces targetPath, so the target never holds a partial or
    /// unchecked file. Each failure deletes the part file and retries after 1 s, 2 s, and so on.
    /// With downloadMaxRetries at 2 there are three attempts, with waits of 1 s and 2 s between
    /// them.
    /// </summary>
    private static async Task<bool> DownloadWithRetryAsync(string url, string bearerToken, string targetPath, long expectedSize, string expectedSha256, RM_LocalAiSettings settings, CancellationToken ct)
    {
        var partPath = targetPath + ".part";
        // The target's folder must exist before the part file can be created beside it.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath));

        for (var attempt = 0; attempt <= settings.downloadMaxRetries; attempt++)
        {
            try
            {
                // Every attempt starts over from zero bytes, because the part file is opened with
                // FileMode.Create.
                await DownloadOnceAsync(url, bearerToken, partPath, settings.downloadStallTimeoutSeconds, ct);

                if (expectedSize > 0)
                {
                    var info = new FileInfo(partPath);
                    if (info.Length != expectedSize)
                    {
                        throw new IOException(RM_Loc.T("サイズ不一致: expected={0} actual={1}", expectedSize, info.Length));
                    }
                }

                if (!string.IsNullOrEmpty(expectedSha256))
                {
                    var actual = await ComputeSha256Async(partPath, ct);
                    // The hex digests are compared ignoring case, so a digest given in upper case
                    // still matches the lowercase output of ComputeSha256Async.
                    if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException(RM_Loc.T("sha256 不一致: expected={0} actual={1}", expectedSha256, actual));
                    }
                }

                // File.Move with two arguments does not overwrite an existing file, so the old
                // target is deleted first.
                if (File.Exists(targetPath)) File.Delete(targetPath);
                File.Move(partPath, targetPath);
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                TryDeleteFile(partPath);
                throw;
            }
            catch (Exception ex)
            {
                TryDeleteFile(partPath);
                Debug.LogWarning($"[LocalAI] DL 失敗（{attempt + 1}/{settings.downloadMaxRetries + 1}）: {url} : {ex.Message}");
                // No wait follows the last attempt; the method returns false straight after the
                // loop.
                if (attempt < settings.downloadMaxRetries)
                {
                    await Task.Delay(1000 * (attempt + 1), ct);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Streams one GET into partPath. A watchdog that polls once a second cancels the linked token
    /// when no bytes have arrived for stallTimeoutSeconds, which aborts the pending request or
    /// read. The wait for response headers also counts, because lastProgressAt starts at entry.
    /// </summary>
    private static async Task DownloadOnceAsync(string url, string bearerToken, string partPath, float stallTimeoutSeconds, CancellationToken ct)
    {
        // Linked to ct, so either the caller or the watchdog can cancel the transfer.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var lastProgressAt = DateTime.UtcNow;

        // ストール検知
        var watchdog = Task.Run(async () =>
        {
            while (!linkedCts.IsCancellationRequested)
            {
                // Polling once a second means a stall is caught up to a second late; with a 30 s
                // limit, cancellation comes between 30 and 31 s after the last bytes.
                await Task.Delay(1000);
                if ((DateTime.UtcNow - lastProgressAt).TotalSeconds > stallTimeoutSeconds)
                {
                    linkedCts.Cancel();
                    break;
                }
            }
        });

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(bearerToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            }

            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // to disk instead of buffered in memory.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token);
            response.EnsureSuccessStatusCode();

            // ContentLength may be absent, in which case progress is not reported.
            var total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync();
            // FileMode.Create truncates any earlier part file left by a failed attempt.
            await using var dest = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 256, useAsync: true);

            var buffer = new byte[1024 * 256];
            long downloaded = 0;
            while (true)
            {
                var read = await source.ReadAsync(buffer, 0, buffer.Length, linkedCts.Token);
                if (read <= 0) break;

                await dest.WriteAsync(buffer, 0, read, linkedCts.Token);
                downloaded += read;
                // Each successful write resets the stall timer read by the watchdog.
                lastProgressAt = DateTime.UtcNow;

                // Without a known positive length the bar stays at the item's start until RunItem
                // ends the item.
                if (total.HasValue && total.Value > 0)
                {
                    // For example, 50 MB of a 100 MB file inside an item with base 0.03 and weight
                    // 0.67 gives an overall value of 0.365.
                    ReportItemProgress((float)((double)downloaded / total.Value), CurrentOverallBase(), CurrentItemWeight());
                }
            }
        }
        finally
        {
            // Cancels the linked source on every exit so the watchdog loop ends, then awaits it
            // and swallows anything it throws.
            linkedCts.Cancel();
            try { await watchdog; } catch { }
        }
    }

    private static float CurrentOverallBase()
    {
        // Base of the running item, as stored by RunItem.
        return _currentItemBase;
    }

    private static float CurrentItemWeight()
    {
        // Weight of the running item, as stored by RunItem.
        return _currentItemWeight;
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        return await Task.Run(() =>
        {
            // A cancellation requested before the hash starts stops it; once hashing begins, it
            // runs to the end of the file.
            ct.ThrowIfCancellationRequested();
            using var sha = SHA256.Create();
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 256);
            var hash = sha.ComputeHash(stream);
            // Produces lowercase hex without dashes; for example, bytes 0xAB 0x01 become "ab01".
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
        }, ct);
    }

    // ============================================================
    // 展開
    // ============================================================

    private static async Task<bool> ExtractArchiveAsync(string archivePath, string destDir, bool isTarGz)
    {
        // The destination is always emptied first, so extraction never merges with leftovers from
        // an earlier attempt.
        CleanDirectory(destDir);

        if (isTarGz)
        {
            // mac/Linux: /usr/bin/tar で展開する
            return await Task.Run(() =>
                RM_LocalAiMachOPatcher.RunTool(
                    "/usr/bin/tar",
                    $"-xzf \"{archivePath}\" -C \"{destDir}\"",
                    out _));
        }

        // Zip archives are extracted in-process on the thread pool, and any exception becomes a
        // false result.
        try
        {
            await Task.Run(() =>
            {
                using var zip = System.IO.Compression.ZipFile.OpenRead(archivePath);
                foreach (var entry in zip.Entries)
                {
                    // Entries with an empty Name are folder entries and are skipped; their folders
                    // are created from the file paths instead.
                    if (string.IsNullOrEmpty(entry.Name)) continue;

                    // Forward slashes in entry paths are turned into the local separator before
                    // the path is joined with destDir.
                    var target = Path.Combine(destDir, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Existing files are overwritten, so duplicate entries leave the last one
                    // written.
                    entry.ExtractToFile(target, true);
                }
            });
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[LocalAI] zip 展開失敗: {archivePath} : {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Matches names ignoring case over every file under rootDir and returns the first hit in
    /// Directory.GetFiles order, or null when there is none.
    /// </summary>
    private static string FindFileRecursive(string rootDir, string fileName)
    {
        foreach (var file in Directory.GetFiles(rootDir, "*", SearchOption.AllDirectories))
        {
            if (string.Equals(Path.GetFileName(file), fileName, StringComparison.OrdinalIgnoreCase))
            {
                return file;
            }
        }
        return null;
    }

    private static string FindDirectoryRecursive(string rootDir, string dirName)
    {
        // Same search as FindFileRecursive, but over folders.
        foreach (var dir in Directory.GetDirectories(rootDir, "*", SearchOption.AllDirectories))
        {
            if (string.Equals(Path.GetFileName(dir), dirName, StringComparison.OrdinalIgnoreCase))
            {
                return dir;
            }
        }
        return null;
    }

    /// <summary>
    /// Finds a file anywhere under extractRoot and copies it to an exact destination path, which
    /// may have a different name. A missing source is logged and returns false.
    /// </summary>
    private static bool CopyRequired(string extractRoot, string sourceFileName, string destPath)
    {
        var found = FindFileRecursive(extractRoot, sourceFileName);
        if (found == null)
        {
            Debug.LogError($"[LocalAI] 必須ファイルがアーカイブ内に見つかりません: {sourceFileName}");
            return false;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(destPath));
        File.Copy(found, destPath, true);
        return true;
    }

    /// <summary>
    /// Copies only the top-level files of sourceDir, overwriting by name; subfolders are ignored.
    /// </summary>
    private static void CopyDirectoryFlat(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var dest = Path.Combine(destDir, Path.GetFileName(file));
            File.Copy(file, dest, true);
        }
    }

    /// <summary>
    /// A failed delete is only logged, so the folder is still created and may keep its old
    /// contents.
    /// </summary>
    private static void CleanDirectory(string dir)
    {
        TryDeleteDirectory(dir);
        Directory.CreateDirectory(dir);
    }

    private static void TryDeleteDirectory(string dir)
    {
        // Failures are logged as warnings rather than thrown, so cleanup in finally blocks never
        // replaces the real result or exception.
        try
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[LocalAI] 一時ディレクトリ削除失敗: {dir} : {e.Message}");
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            // Any failure is ignored without a log.
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }

    private static bool IsWindows()
    {
        // Only Windows is told apart; every other system takes the macOS-style paths in this
        // class.
        return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);
    }

    // ============================================================
    // 開発者向け：同梱シード構築（CMakeビルドを含むため開発者環境限定）
    // ============================================================

    /// <summary>
    /// StreamingAssets/LocalAI に各プラットフォーム向けのバイナリ一式（モデルは含まない）を同梱シードとして構築する。
    /// mac-arm64 の LLM はソースから macOS 14.0 向けにビルドする。
    /// </summary>
    public static Task<bool> BuildStreamingAssetsSeedAsync(RM_LocalAiSettings settings, CancellationToken ct = default)
    {
        // Runs on the calling thread before the build moves to the thread pool.
        RM_LocalAiSettings.WarmPathCache();

        lock (_stateLock)
        {
            // This guard is separate from the download guard, yet both runs write the same _state
            // and item statics.
            if (_runningSeedBuildTask != null && !_runningSeedBuildTask.IsCompleted)
            {
                return _runningSeedBuildTask;
            }
            // Null settings fall back to the shared instance, and the returned task covers the
            // whole build.
            _runningSeedBuildTask = Task.Run(() => BuildStreamingAssetsSeedInternalAsync(settings ?? RM_LocalAiSettings.Shared, ct));
            return _runningSeedBuildTask;
        }
    }

    /// <summary>
    /// Bottle keys for the mac-arm64 seed, tried in this order.
    /// </summary>
    private static IEnumerable<string> GetSeedBottleKeyOrder()
    {
        yield return "arm64_sonoma";
        yield return "arm64_sequoia";
        yield return "arm64_tahoe";
    }

    /// <summary>
    /// The mac-x64 seed has a single key, so one failure fails that item.
    /// </summary>
    private static IEnumerable<string> GetSeedX64BottleKeyOrder()
    {
        yield return "sonoma";
    }

    private static async Task<bool> BuildStreamingAssetsSeedInternalAsync(RM_LocalAiSettings settings, CancellationToken ct)
    {
        var seedDir = RM_LocalAiSettings.StreamingAssetsLocalAIDir;
        // This check guards the recursive delete below: any seed path that does not end in
        // StreamingAssets/LocalAI is refused. Backslashes are turned into slashes and trailing
        // slashes trimmed first, so a path ending in "StreamingAssets\LocalAI\" passes.
        if (!seedDir.Replace('\\', '/').TrimEnd('/').EndsWith("StreamingAssets/LocalAI", StringComparison.Ordinal))
        {
            SetError(RM_Loc.T("シード配置先が想定外です: {0}", seedDir));
            return false;
        }

        UpdateState(s =>
        {
            s.IsDownloading = true;
            s.IsSeeding = false;
            s.LastError = string.Empty;
            // Six items whose weights 0.35 + 0.13 + 0.18 + 0.10 + 0.14 + 0.10 add up to 1.0.
            s.ItemCount = 6;
            s.CurrentItemIndex = 0;
            s.OverallProgress01 = 0f;
        });

        // A unique folder under the system temp path, removed in the finally block on every exit.
        var tmpRoot = Path.Combine(Path.GetTempPath(), "rm_localai_seed_build_" + Guid.NewGuid().ToString("N"));

        try
        {
            // 完全クリーンから始める
            TryDeleteDirectory(seedDir);
            // The seed folder is rebuilt from empty, so nothing from an earlier seed survives.
            Directory.CreateDirectory(seedDir);
            // The models folder is created empty; VerifySeedBundle fails if the LLM or STT model
            // file appears there.
            Directory.CreateDirectory(Path.Combine(seedDir, "models"));

            // アイテム重み: LLM mac-arm64 0.35 / LLM mac-x64 0.13 / LLM win 0.18 / STT win 0.10 / STT mac-arm64 0.14 / STT mac-x64 0.10
            var ok = true;

            ok &= await RunItem(0, 0.35f, RM_Loc.T("LLM バイナリ（mac-arm64）"), () =>
                BuildSeedMacArm64LlmFromSourceAsync(
                    Path.Combine(seedDir, "bin", "llm", "mac-arm64"),
                    Path.Combine(tmpRoot, "llm_mac_arm64"),
                    settings,
                    ct), ct);

            // Prebuilt release archives are checked by size only, with no hash.
            ok &= await RunItem(1, 0.13f, RM_Loc.T("LLM バイナリ（mac-x64）"), () =>
                BuildSeedBinaryFromArchiveAsync(
                    "https://github.com/ggml-org/llama.cpp/releases/download/b10080/llama-b10080-bin-macos-x64.tar.gz",
                    10883102L,
                    true,
                    "llama-server",
                    Path.Combine(seedDir, "bin", "llm", "mac-x64"),
                    Path.Combine(tmpRoot, "llm_mac_x64"),
                    settings,
                    ct), ct);

            ok &= await RunItem(2, 0.18f, RM_Loc.T("LLM バイナリ（win-x64）"), () =>
                BuildSeedBinaryFromArchiveAsync(
                    "https://github.com/ggml-org/llama.cpp/releases/download/b10080/llama-b10080-bin-win-cpu-x64.zip",
                    18013659L,
                    false,
                    "llama-server.exe",
                    Path.Combine(seedDir, "bin", "llm", "win-x64"),
                    Path.Combine(tmpRoot, "llm_win"),
                    settings,
                    ct), ct);

            ok &= await RunItem(3, 0.10f, RM_Loc.T("STT バイナリ（win-x64）"), () =>
                BuildSeedBinaryFromArchiveAsync(
                    "https://github.com/ggml-org/whisper.cpp/releases/download/v1.9.1/whisper-bin-x64.zip",
                    7982101L,
                    false,
                    "whisper-server.exe",
                    Path.Combine(seedDir, "bin", "stt", "win-x64"),
                    Path.Combine(tmpRoot, "stt_win"),
                    settings,
                    ct), ct);

            // Reuses the same bottle assembly as the runtime STT install, but targets the seed
            // folder and uses the seed's own key order.
            ok &= await RunItem(4, 0.14f, RM_Loc.T("STT バイナリ（mac-arm64）"), () =>
                AssembleMacSttFromBottlesAsync(
                    Path.Combine(seedDir, "bin", "stt", "mac-arm64"),
                    Path.Combine(tmpRoot, "stt_mac"),
                    GetSeedBottleKeyOrder(),
                    settings,
                    ct), ct);

            ok &= await RunItem(5, 0.10f, RM_Loc.T("STT バイナリ（mac-x64）"), () =>
                AssembleMacSttFromBottlesAsync(
                    Path.Combine(seedDir, "bin", "stt", "mac-x64"),
                    Path.Combine(tmpRoot, "stt_mac_x64"),
                    GetSeedX64BottleKeyOrder(),
                    settings,
                    ct), ct);

            // Unlike the download run, any failed item aborts the build before the manifest is
            // written.
            if (!ok)
            {
                SetError(RM_Loc.T("同梱シード構築の一部項目に失敗しました"));
                return false;
            }

            // Written after every file is in place, so the manifest lists the final contents of
            // the seed.
            WriteSeedManifest(seedDir);

            // Runs after the manifest, so a verification failure leaves a seed that has a manifest
            // but is reported as failed.
            if (!VerifySeedBundle(seedDir, settings))
            {
                SetError(RM_Loc.T("同梱シード構築後の検証に失敗しました"));
                return false;
            }

            // Called only once the new seed has passed verification.
            RM_LocalAiAssetSeeder.InvalidateCache();

            UpdateState(s =>
            {
                s.IsDownloading = false;
                s.OverallProgress01 = 1f;
                s.CurrentItemLabel = RM_Loc.T("完了");
            });
            Debug.Log("[LocalAI] 同梱シード構築完了: " + seedDir);
            return true;
        }
        catch (OperationCanceledException)
        {
            UpdateState(s => { s.IsDownloading = false; s.CurrentItemLabel = RM_Loc.T("キャンセル"); });
            return false;
        }
        catch (Exception ex)
        {
            SetError(RM_Loc.T("同梱シード構築で例外: {0}", ex.Message));
            Debug.LogException(ex);
            return false;
        }
        finally
        {
            // The temp root is removed whether the build succeeded, failed or threw.
            TryDeleteDirectory(tmpRoot);
        }
    }

    /// <summary>
    /// Downloads one release archive, finds exeName in it, and copies that folder's top-level files
    /// into a freshly emptied destDir.
    /// </summary>
    private static async Task<bool> BuildSeedBinaryFromArchiveAsync(
        string url,
        long size,
        bool isTarGz,
        string exeName,
        string destDir,
        string tmpDir,
        RM_LocalAiSettings settings,
        CancellationToken ct)
    {
        var archivePath = Path.Combine(tmpDir, isTarGz ? "archive.tar.gz" : "archive.zip");
        var extractDir = Path.Combine(tmpDir, "extract");

        try
        {
            // tmpDir must exist before the archive is written into it.
            Directory.CreateDirectory(tmpDir);
            if (!await DownloadWithRetryAsync(url, null, archivePath, size, null, settings, ct)) return false;

            CleanDirectory(extractDir);
            if (!await ExtractArchiveAsync(archivePath, extractDir, isTarGz)) return false;

            var found = FindFileRecursive(extractDir, exeName);
            if (found == null)
            {
                Debug.LogError($"[LocalAI] {exeName} がアーカイブ内に見つかりません: {url}");
                return false;
            }

            // destDir is emptied first, so the seed holds only this archive's files.
            CleanDirectory(destDir);
            CopyDirectoryFlat(Path.GetDirectoryName(found), destDir);
            // The executable bit is set only when the build itself runs on a non-Windows machine.
            if (!IsWindows())
            {
                RM_LocalAiMachOPatcher.EnsureExecutableBit(Path.Combine(destDir, exeName));
            }

            // Success is decided by the executable being present in destDir.
            var exists = File.Exists(Path.Combine(destDir, exeName));
            Debug.Log($"[LocalAI] シード用バイナリ配置: {destDir} ok={exists}");
            return exists;
        }
        finally
        {
            TryDeleteDirectory(tmpDir);
        }
    }

    // ============================================================
    // mac-arm64 Metal ソースビルド
    // ============================================================

    /// <summary>
    /// mac-arm64 用 llama-server を公式ソースタグから CMake ビルドし、
    /// destDir へ dylib ごと flat に配置する（deployment target 14.0、Metal 有効、組み込み UI 無効）。
    /// </summary>
    private static async Task<bool> BuildSeedMacArm64LlmFromSourceAsync(string destDir, string tmpDir, RM_LocalAiSettings settings, CancellationToken ct)
    {
        // The tag, archive hash and commit are pinned together. The hash is checked on the
        // downloaded archive, and all three are written to build_info.txt.
        const string sourceTag = "b10080";
        const string sourceSha256 = "b89a6b15be0ef7a63a869eb79c045704f261ee370f7a4bfe24d6f458bfad7e1d";
        const string sourceCommit = "fd41bf65a2e0013b1ecafa832f8ce6f18b1753e8";
        const string deploymentTarget = "14.0";

        var archivePath = Path.Combine(tmpDir, "llama-source.tar.gz");
        var extractDir = Path.Combine(tmpDir, "source");
        var buildDir = Path.Combine(tmpDir, "build");

        try
        {
            Directory.CreateDirectory(tmpDir);

            var archiveUrl = $"https://github.com/ggml-org/llama.cpp/archive/refs/tags/{sourceTag}.tar.gz";
            // The source archive is checked by both expected size and SHA-256 before it is
            // extracted.
            if (!await DownloadWithRetryAsync(
                    archiveUrl,
                    null,
                    archivePath,
                    35945049L,
                    sourceSha256,
                    settings,
                    ct))
            {
                return false;
            }

            if (!await ExtractArchiveAsync(archivePath, extractDir, true)) return false;

            // The archive unpacks into one top-level folder; the first subfolder that looks like
            // the source root is used.
            var sourceDir = FindLlamaSourceRoot(extractDir);
            if (sourceDir == null)
            {
                Debug.LogError("[LocalAI] llama.cppソースルートがアーカイブ内に見つかりません");
                return false;
            }

            // No CMake means the mac-arm64 item fails, which fails the whole seed build.
            var cmakePath = ResolveCMakePath();
            if (cmakePath == null)
            {
                Debug.LogError("[LocalAI] CMakeが見つかりません。/opt/homebrew/bin/cmake または /usr/local/bin/cmake をインストールしてください。");
                return false;
            }

            const string modelLicenseFile = "LICENSE";
            var uiOptions = new[] { "-DLLAMA_BUILD_UI=OFF", "-DLLAMA_USE_PREBUILT_UI=OFF" };

            // 公式リリースバイナリの minos 26.0 回避のため CMake から直接ビルド
            var configureArgs =
                $"-S \"{sourceDir}\" -B \"{buildDir}\" " +
                "-DCMAKE_BUILD_TYPE=Release " +
                "-DCMAKE_OSX_ARCHITECTURES=arm64 " +
                $"-DCMAKE_OSX_DEPLOYMENT_TARGET={deploymentTarget} " +
                "-DCMAKE_INSTALL_RPATH=@loader_path " +
                "-DCMAKE_BUILD_WITH_INSTALL_RPATH=ON " +
                "-DGGML_METAL=ON " +
                "-DGGML_METAL_EMBED_LIBRARY=ON " +
                $"-DGGML_METAL_MACOSX_VERSION_MIN={deploymentTarget} " +
                "-DGGML_NATIVE=OFF " +
                "-DGGML_CCACHE=OFF " +
                "-DLLAMA_OPENSSL=OFF " +
                $"-DLLAMA_BUILD_NUMBER={sourceTag.Substring(1)} " +
                $"-DLLAMA_BUILD_COMMIT={sourceCommit.Substring(0, 12)} " +
                "-DLLAMA_BUILD_TESTS=OFF " +
                "-DLLAMA_BUILD_TOOLS=ON " +
                "-DLLAMA_BUILD_EXAMPLES=OFF " +
                "-DLLAMA_BUILD_APP=OFF " +
                "-DLLAMA_BUILD_SERVER=ON " +
                string.Join(" ", uiOptions);

            // Configure and build run as blocking tool calls on the thread pool; ct only prevents
            // them from starting and does not stop a call already running.
            if (!await Task.Run(() => RM_LocalAiMachOPatcher.RunTool(cmakePath, configureArgs, sourceDir, 1800000, out _), ct))
            {
                Debug.LogError("[LocalAI] mac-arm64 llama.cppのCMake構成に失敗しました");
                return false;
            }

            // Builds only the llama-server target, running as many parallel jobs as there are
            // processors, with a minimum of one.
            var buildArgs =
                $"--build \"{buildDir}\" " +
                "--config Release " +
                "--target llama-server " +
                $"-j {Math.Max(1, Environment.ProcessorCount)}";
            if (!await Task.Run(() => RM_LocalAiMachOPatcher.RunTool(cmakePath, buildArgs, sourceDir, 1800000, out _), ct))
            {
                Debug.LogError("[LocalAI] mac-arm64 llama-serverのビルドに失敗しました");
                return false;
            }

            // The server is expected under build/bin; a missing file means the build produced
            // nothing usable.
            var buildBinDir = Path.Combine(buildDir, "bin");
            var builtServerPath = Path.Combine(buildBinDir, "llama-server");
            if (!File.Exists(builtServerPath))
            {
                Debug.LogError($"[LocalAI] ビルド済みllama-serverが見つかりません: {builtServerPath}");
                return false;
            }

            // The minimum OS version is checked on the build output before copying, and checked
            // again after placement below.
            if (!RM_LocalAiMachOPatcher.ValidateMacOsMinimumVersionTree(buildBinDir, new Version(deploymentTarget), out var buildProblems))
            {
                Debug.LogError("[LocalAI] mac-arm64 llama-serverビルドのminimum OS検証に失敗しました:\n" + buildProblems);
                return false;
            }

            CleanDirectory(destDir);
            // The server and its libraries from build/bin are copied flat into the seed folder.
            CopyDirectoryFlat(buildBinDir, destDir);
            // The LICENSE from the source root is shipped beside the binary.
            File.Copy(Path.Combine(sourceDir, modelLicenseFile), Path.Combine(destDir, "LICENSE"), true);

            RM_LocalAiMachOPatcher.EnsureExecutableBit(Path.Combine(destDir, "llama-server"));

            // Writes tab-separated key and value lines describing the build. VerifySeedBundle
            // requires this file to exist.
            File.WriteAllText(
                Path.Combine(destDir, "build_info.txt"),
                "source_tag\t" + sourceTag + "\n" +
                "source_commit\t" + sourceCommit + "\n" +
                "source_sha256\t" + sourceSha256 + "\n" +
                "architecture\tarm64\n" +
                "deployment_target\t" + deploymentTarget + "\n" +
                "metal\tenabled\n" +
                "embedded_web_ui\tdisabled\n");

            // Validated again because the destination now also holds the copied files, LICENSE and
            // build_info.txt.
            if (!RM_LocalAiMachOPatcher.ValidateMacOsMinimumVersionTree(destDir, new Version(deploymentTarget), out var validationProblems))
            {
                Debug.LogError("[LocalAI] 配置後のmac-arm64 llama-server minimum OS検証に失敗しました:\n" + validationProblems);
                return false;
            }

            Debug.Log($"[LocalAI] mac-arm64 llama-serverをソースビルドしました (tag={sourceTag}, minos={deploymentTarget}): {destDir}");
            return true;
        }
        finally
        {
            TryDeleteDirectory(tmpDir);
        }
    }

    /// <summary>
    /// Looks only at the immediate subfolders of extractDir; nothing deeper is searched.
    /// </summary>
    private static string FindLlamaSourceRoot(string extractDir)
    {
        // CMakeLists.txt と tools/server があるディレクトリをソースルートとして返す
        foreach (var dir in Directory.GetDirectories(extractDir))
        {
            if (File.Exists(Path.Combine(dir, "CMakeLists.txt")) &&
                Directory.Exists(Path.Combine(dir, "tools", "server")))
            {
                return dir;
            }
        }
        return null;
    }

    private static string ResolveCMakePath()
    {
        // Fixed install locations are checked first, then each PATH entry for a file named cmake
        // with no extension.
        foreach (var candidate in new[]
        {
            "/opt/homebrew/bin/cmake",
            "/usr/local/bin/cmake",
            "/Applications/CMake.app/Contents/bin/cmake"
        })
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // Empty PATH segments are skipped; a missing PATH variable is treated as empty.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
        {
            if (string.IsNullOrEmpty(dir))
            {
                continue;
            }

            var candidate = Path.Combine(dir, "cmake");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    private static void WriteSeedManifest(string seedDir)
    {
        // The manifest has two header lines and then one tab-separated "file" line per file,
        // giving a forward-slash relative path and a byte length. Lines are sorted ordinally so
        // the output is the same for the same files.
        var lines = new List<string>();
        lines.Add("LocalAISeedManifest\t1");
        lines.Add("version\tllama-b10080_whisper-v1.9.1_binonly_universal_macos14_v4");

        var files = Directory.GetFiles(seedDir, "*", SearchOption.AllDirectories);
        var rels = new List<string>();
        foreach (var f in files)
        {
            // The relative path is cut from the full path by seedDir's length, with any leading
            // separator trimmed. The manifest file itself is excluded.
            var rel = f.Substring(seedDir.Length).TrimStart(Path.DirectorySeparatorChar, '/');
            if (string.Equals(rel, "seed_manifest.txt", StringComparison.Ordinal))
            {
                continue;
            }

            rels.Add(rel);
        }

        rels.Sort(StringComparer.Ordinal);
        foreach (var rel in rels)
        {
            var full = Path.Combine(seedDir, rel);
            var size = new FileInfo(full).Length;
            // For example, the line for the Windows LLM server reads "file",
            // "bin/llm/win-x64/llama-server.exe", then its size, separated by tabs.
            lines.Add(string.Format("file\t{0}\t{1}", rel.Replace(Path.DirectorySeparatorChar, '/'), size));
        }

        File.WriteAllLines(Path.Combine(seedDir, "seed_manifest.txt"), lines);
        Debug.Log($"[LocalAI] シードマニフェスト生成: {rels.Count} ファイル");
    }

    private static bool VerifySeedBundle(string seedDir, RM_LocalAiSettings settings)
    {
        // Every platform's server must be present, plus the mac-arm64 build_info.txt and each mac
        // STT tree's bin/ and lib/ files under the names CopyRequired gave them.
        string[] required =
        {
            Path.Combine(seedDir, "bin", "llm", "mac-arm64", "llama-server"),
            Path.Combine(seedDir, "bin", "llm", "mac-arm64", "build_info.txt"),
            Path.Combine(seedDir, "bin", "llm", "mac-x64", "llama-server"),
            Path.Combine(seedDir, "bin", "llm", "win-x64", "llama-server.exe"),
            Path.Combine(seedDir, "bin", "stt", "win-x64", "whisper-server.exe"),
            Path.Combine(seedDir, "bin", "stt", "mac-arm64", "bin", "whisper-server"),
            Path.Combine(seedDir, "bin", "stt", "mac-arm64", "lib", "libwhisper.1.dylib"),
            Path.Combine(seedDir, "bin", "stt", "mac-arm64", "lib", "libggml.0.dylib"),
            Path.Combine(seedDir, "bin", "stt", "mac-arm64", "lib", "libggml-base.0.dylib"),
            Path.Combine(seedDir, "bin", "stt", "mac-arm64", "lib", "libomp.dylib"),
            Path.Combine(seedDir, "bin", "stt", "mac-x64", "bin", "whisper-server"),
            Path.Combine(seedDir, "bin", "stt", "mac-x64", "lib", "libwhisper.1.dylib"),
            Path.Combine(seedDir, "bin", "stt", "mac-x64", "lib", "libggml.0.dylib"),
            Path.Combine(seedDir, "bin", "stt", "mac-x64", "lib", "libggml-base.0.dylib"),
            Path.Combine(seedDir, "bin", "stt", "mac-x64", "lib", "libomp.dylib")
        };

        // Stops at the first missing file and logs its path.
        foreach (var path in required)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("[LocalAI] シード検証: 必須ファイルがありません: " + path);
                return false;
            }
        }

        // Only the LLM and STT model files count as forbidden; a VAD model file in models/ is not
        // checked.
        string[] forbidden =
        {
            Path.Combine(seedDir, "models", settings.llmModelFileName),
            Path.Combine(seedDir, "models", settings.sttModelFileName)
        };

        foreach (var path in forbidden)
        {
            if (File.Exists(path))
            {
                Debug.LogError("[LocalAI] シード検証: モデルは同梱しない方針ですがシードに含まれています: " + path);
                return false;
            }
        }

        return true;
    }

    // ============================================================
    // 状態ヘルパ
    // ============================================================

    private static void UpdateState(Action<ProgressState> update)
    {
        // The change is made under the lock, but the event fires after the lock is released, so
        // handlers can read State without nesting locks.
        lock (_stateLock)
        {
            update(_state);
        }

        try
        {
            // Handler exceptions are swallowed so that a failing subscriber cannot abort a
            // download or build.
            OnProgressChanged?.Invoke();
        }
        catch
        {
        }
    }

    private static void SetError(string message)
    {
        // Logged and stored as LastError in one step, which also marks the run as no longer
        // active.
        Debug.LogError("[LocalAI] " + message);
        UpdateState(s =>
        {
            s.IsDownloading = false;
            s.LastError = message;
            s.CurrentItemLabel = RM_Loc.T("エラー");
        });
    }

    private static HttpClient CreateHttpClient()
    {
        // Redirects are followed automatically, up to eight in a row.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 8
        };

        var client = new HttpClient(handler);
        // Every request carries this User-Agent header.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("UnityLocalAiDownloader/1.0");
        client.Timeout = System.Threading.Timeout.InfiniteTimeSpan; // ストール検知は自前で行う
        return client;
    }
}
