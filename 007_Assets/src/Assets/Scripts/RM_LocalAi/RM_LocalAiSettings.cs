/*
 * Central settings for the local AI runtimes. Static constants pin the release tags, download
 * URLs, byte sizes and SHA-256 digests for llama.cpp, whisper.cpp, their Homebrew bottles and the
 * RVC models. Instance fields hold the Inspector-editable host, ports, model file names, inference
 * and timeout values. Shared lazily loads one asset from Resources, falling back to an in-memory
 * instance with field defaults. Static helpers detect platform and macOS version, pick a bottle
 * key and fallback order, build install paths under persistentDataPath, order
 * mirror-before-upstream download candidates, and check on disk whether binaries and models are
 * present.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// LLM / STT ローカル AI のバイナリ URL + モデル URL + SHA256 + サイズを保持する ScriptableObject。
/// インストーラ側から「上書き設定」(サーバポート / モデルファイル名 / 推論パラメータ等) は Resources/RM_LocalAiSettings を直接編集する。
/// </summary>
public sealed class RM_LocalAiSettings : ScriptableObject
{
    // -------------------------------------------------------------------
    // 静的定数 (バージョン / URL / サイズ / SHA は Initializer 側で参照される静的依存)
    // -------------------------------------------------------------------

    public const string LlamaCppTag = "b10080";
    /// <summary>
    /// As with LlamaCppTag, the tag is repeated literally inside the URL constants and
    /// SeedBundleVersion rather than interpolated, so a bump must edit every copy.
    /// </summary>
    public const string WhisperCppTag = "v1.9.1";
    // GGML / OpenMP は Homebrew bottle からしか公開されないメタデータ。
    // ここでは whisper-cpp bottle から参照される版数だけ保持し、binary 配布には含めない。
    public const string HomebrewGgmlVersion = "0.15.1";
    /// <summary>
    /// Plain version strings. No path or URL in this class is built from either; the bottle digests
    /// and sizes it does use are in TryGetBottleInfos.
    /// </summary>
    public const string HomebrewLibompVersion = "22.1.8";

    /// <summary>llama.cpp の source build 用 tarball URL。</summary>
    // SHA256 は source tarball ファイルの sha256、source commit は tag b10080 の commit。
    // 書き換えるなら両方を再照合すること。
    public const string LlamaSourceUrl = "https://github.com/ggml-org/llama.cpp/archive/refs/tags/b10080.tar.gz";
    public const string LlamaSourceSha256 = "b89a6b15be0ef7a63a869eb79c045704f261ee370f7a4bfe24d6f458bfad7e1d";
    public const string LlamaSourceCommit = "fd41bf65a2e0013b1ecafa832f8ce6f18b1753e8";

    /// <summary>
    /// ローカルAI全体（ビルド時の MACOSX_DEPLOYMENT_TARGET を含む）で共通する最小サポート
    /// バージョン。この基準を変更する場合は、すべての digest / サイズ / URL を
    /// 新しいバージョンで再計算してから変更すること。
    /// </summary>
    public const string MacLocalAiMinimumVersion = "14.0";

    /// <summary>上流ビルド済み macOS x64 binary (llama-b10080-bin-macos-x64.tar.gz)。</summary>
    public const string LlamaBinUrlMacX64 = "https://github.com/ggml-org/llama.cpp/releases/download/b10080/llama-b10080-bin-macos-x64.tar.gz";
    /// <summary>
    /// The Windows llama.cpp pack is a zip while the macOS x64 one is a tar.gz; TryGetLlmBinaryInfo
    /// reports which through isTarGz.
    /// </summary>
    public const string LlamaBinUrlWinX64 = "https://github.com/ggml-org/llama.cpp/releases/download/b10080/llama-b10080-bin-win-cpu-x64.zip";
    /// <summary>
    /// Only Windows gets a prebuilt whisper.cpp pack; TryGetSttBinaryZipInfo returns false
    /// everywhere else.
    /// </summary>
    public const string WhisperBinUrlWinX64 = "https://github.com/ggml-org/whisper.cpp/releases/download/v1.9.1/whisper-bin-x64.zip";

    /// <summary>
    /// Upstream model URLs. BuildModelUrlCandidates puts them last, after the mirror path built
    /// from the file name.
    /// </summary>
    public const string LlmModelUrl = "https://huggingface.co/Qwen/Qwen2.5-1.5B-Instruct-GGUF/resolve/main/qwen2.5-1.5b-instruct-q4_k_m.gguf";
    public const string SttModelUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-small.bin";
    public const string SttVadModelUrl = "https://huggingface.co/ggml-org/whisper-vad/resolve/main/ggml-silero-v5.1.2.bin";
    /// <summary>
    /// Default mirror root, used when the environment variable is unset or blank.
    /// ResolveModelMirrorBaseUrl trims it and strips trailing slashes.
    /// </summary>
    public const string ModelMirrorBaseUrl = "https://cdn.model-mirror.example";
    /// <summary>
    /// Name of the environment variable whose non-blank value replaces the default mirror root.
    /// </summary>
    public const string ModelMirrorBaseUrlEnvVar = "ORIGIN_LOCALAI_MODEL_BASE_URL";
    /// <summary>
    /// The tiny STT model is declared beside the small one; SttModelPath follows whichever file
    /// name sttModelFileName holds.
    /// </summary>
    public const string SttTinyModelUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-tiny.bin";

    // インストーラ同梱物はバイナリと OpenMP だけにする。
    public const string SeedBundleVersion = "llama-b10080_whisper-v1.9.1_binonly_universal_macos14_v4";
    /// <summary>
    /// The manifest is looked up in the StreamingAssets LocalAI folder, while the stamp lives under
    /// RootDir in persistent data; see SeedManifestPath and SeedStampPath.
    /// </summary>
    public const string SeedManifestFileName = "seed_manifest.txt";
    public const string SeedStampFileName = ".seed_stamp";

    // 各サイズは公開URLを Content-Length で確認した外部サイズ。
    public const long LlamaSourceSize = 35_945_049L;
    /// <summary>
    /// Each size pairs with the URL constant of the same prefix, e.g. LlamaBinSizeWinX64 with
    /// LlamaBinUrlWinX64. TryGetLlmBinaryInfo and TryGetSttBinaryZipInfo return them together.
    /// </summary>
    public const long LlamaBinSizeMacX64 = 10_883_102L;
    public const long LlamaBinSizeWinX64 = 18_013_659L;
    public const long WhisperBinSizeWinX64 = 7_982_101L;
    public const long LlmModelSize = 1_117_320_736L;
    public const long SttModelSize = 487_601_967L;
    public const long SttTinyModelSize = 77_691_713L;
    public const long SttVadModelSize = 885_098L;

    // -------------------------------------------------------------------
    // RVC ベースモデル (ContentVec-768 / RMVPE)。
    // RVC 音声変換に必須。未取得なら RVC が利用不可となるだけで、ローカルAI本体には影響しない。
    // 外部ファイル: rvc_contentvec_768_v1.onnx = 188,921,770 bytes / rvc_rmvpe_e2e_v1.onnx = 180,926,234 bytes。
    // -------------------------------------------------------------------
    public const string RvcContentVecModelFileName = "rvc_contentvec_768_v1.onnx";
    public const string RvcRmvpeModelFileName = "rvc_rmvpe_e2e_v1.onnx";
    public const string RvcContentVecModelUrl = "https://cdn.model-mirror.example/models/rvc_contentvec_768_v1.onnx";
    public const string RvcRmvpeModelUrl = "https://cdn.model-mirror.example/models/rvc_rmvpe_e2e_v1.onnx";
    /// <summary>
    /// AreRvcBaseModelsReady compares file lengths against these values, with a 1024-byte allowance
    /// below each.
    /// </summary>
    public const long RvcContentVecModelSize = 188_921_770L;
    public const long RvcRmvpeModelSize = 180_926_234L;

    /// <summary>
    /// Both RVC paths sit directly in ModelsDir, next to the LLM and STT models.
    /// </summary>
    public static string RvcContentVecModelPath => Path.Combine(ModelsDir, RvcContentVecModelFileName);
    public static string RvcRmvpeModelPath => Path.Combine(ModelsDir, RvcRmvpeModelFileName);

    /// <summary>RVC 音声変換に必須のベースモデル 2 つがどちらも揃っていれば true。サイズは 1 KiB 不足までを許容する。</summary>
    public static bool AreRvcBaseModelsReady()
    {
        FileInfo contentVec = new FileInfo(RvcContentVecModelPath);
        FileInfo rmvpe = new FileInfo(RvcRmvpeModelPath);
        // Example: a ContentVec file of 188,920,746 bytes, exactly 1024 short, passes and one byte
        // less fails. Larger files pass the length test because there is no upper bound.
        return contentVec.Exists
            && contentVec.Length >= RvcContentVecModelSize - 1024L
            && rmvpe.Exists
            && rmvpe.Length >= RvcRmvpeModelSize - 1024L;
    }

    // -------------------------------------------------------------------
    // 共有アクセス
    // -------------------------------------------------------------------

    private static RM_LocalAiSettings _shared;

    /// <summary>
    /// Cached after first access. A missing Resources asset yields an unsaved instance carrying the
    /// field initialisers below, so the getter returns an instance either way.
    /// </summary>
    public static RM_LocalAiSettings Shared
    {
        get
        {
            if (_shared == null)
            {
                _shared = Resources.Load<RM_LocalAiSettings>("RM_LocalAiSettings");
                if (_shared == null)
                {
                    _shared = CreateInstance<RM_LocalAiSettings>();
                }
            }
            return _shared;
        }
    }

    /// <summary>
    /// Replaces the cached instance; passing null makes the next Shared read load from Resources
    /// again.
    /// </summary>
    public static void OverrideShared(RM_LocalAiSettings settings)
    {
        _shared = settings;
    }

    // -------------------------------------------------------------------
    // platform key
    // -------------------------------------------------------------------

    public enum PlatformKey { MacArm64, MacX64, WinX64, Unsupported, MacAppleSilicon = MacArm64 }

    public static PlatformKey CurrentPlatform
    {
        get
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Any macOS architecture other than Arm64 is treated as x64.
                return RuntimeInformation.OSArchitecture == Architecture.Arm64
                    ? PlatformKey.MacArm64
                    : PlatformKey.MacX64;
            }
            // Windows on Arm64, Linux and every other OS report Unsupported, which
            // CurrentPlatformSubdir turns into an "unsupported" folder name.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                && RuntimeInformation.OSArchitecture == Architecture.X64)
            {
                return PlatformKey.WinX64;
            }
            return PlatformKey.Unsupported;
        }
    }

    public static int MacOsMajorVersion
    {
        get
        {
            // Takes the first digits-dot-digits group, e.g. "Mac OS X 14.5.0" gives 14. A string
            // with no such group yields 0. The match is not limited to macOS; any OS string is
            // parsed the same way.
            Match m = Regex.Match(SystemInfo.operatingSystem ?? string.Empty, @"(\d+)\.\d+");
            return m.Success && int.TryParse(m.Groups[1].Value, out int major) ? major : 0;
        }
    }

    // arm64 は macOS のメジャー版数ごとの bottle、それ以外は Intel 向け sonoma bottle を使う。
    public static string HomebrewBottleKey
    {
        get
        {
            // Every non-Arm64 machine, including Intel Macs, shares this one key regardless of OS
            // version.
            if (RuntimeInformation.OSArchitecture != Architecture.Arm64)
            {
                return "sonoma";
            }
            int major = MacOsMajorVersion;
            // Example: major 26 or above gives tahoe and exactly 15 gives sequoia. Fourteen, older
            // values and the 0 from a failed parse all fall to arm64_sonoma.
            if (major >= 26) { return "arm64_tahoe"; }
            if (major == 15) { return "arm64_sequoia"; }
            return "arm64_sonoma";
        }
    }

    public sealed class BottleInfo { public string Formula; public string Digest; public long Size; }

    public static bool TryGetBottleInfos(string bottleKey, out BottleInfo whisper, out BottleInfo ggml, out BottleInfo libomp)
    {
        // All outs start null, so an unknown key returns false with nothing set.
        whisper = ggml = libomp = null;
        // Keys must match the strings HomebrewBottleKey returns exactly. Each case supplies the
        // same three formulas, each with that key's digest and byte size.
        switch (bottleKey)
        {
            case "arm64_tahoe":
                whisper = new BottleInfo { Formula = "whisper-cpp", Digest = "dbd25e83752d866ac9d64a46c2a50645e036c06d5b353aea3c83038882b1b930", Size = 3_203_153L };
                ggml    = new BottleInfo { Formula = "ggml", Digest = "1c5cf43da49ab2ad09224b0617250f4330c79b785d07267376f3d6dc4570f103", Size = 1_035_897L };
                libomp  = new BottleInfo { Formula = "libomp", Digest = "7460e688895afb5df8c5f22a9e0ba2bffb0e46df265afe68eac56d538cd2496f", Size = 590_024L };
                return true;
            case "arm64_sequoia":
                whisper = new BottleInfo { Formula = "whisper-cpp", Digest = "b2493bd1d16cf35939665fbc5505a02b28c0ba5281bbdf42c3b663549a18c327", Size = 3_258_177L };
                ggml    = new BottleInfo { Formula = "ggml", Digest = "48ba433a400f57e6910f1954755c811844a6bdcdbd1c203317713e1dce7d7165", Size = 1_048_613L };
                libomp  = new BottleInfo { Formula = "libomp", Digest = "d900ec3deabc609d692d6c061dba84f9a58183c977653f559a4ddc6f0ea845af", Size = 591_984L };
                return true;
            case "arm64_sonoma":
                whisper = new BottleInfo { Formula = "whisper-cpp", Digest = "046321f0a5cd3efd9d341a20c054bb4f9843afb3cb6ff2112a6d009b0217f256", Size = 3_271_001L };
                ggml    = new BottleInfo { Formula = "ggml", Digest = "ac103dbfae3e11fa19079999e3b6398012932e700a2504b0f151be165d96152b", Size = 1_036_673L };
                libomp  = new BottleInfo { Formula = "libomp", Digest = "77809f8d10514453e246625d9433141d5f666083e2dd52d82a2631250b89551c", Size = 598_879L };
                return true;
            case "sonoma":
                whisper = new BottleInfo { Formula = "whisper-cpp", Digest = "883b32e649643d9940104a4621db35c0bf6747e7aa8832183e7c29204bb33c28", Size = 3_472_150L };
                ggml    = new BottleInfo { Formula = "ggml", Digest = "0754591a346c27fe248678dd97c801e284c89d45a86ccb737371d2316dcf756d", Size = 3_120_745L };
                libomp  = new BottleInfo { Formula = "libomp", Digest = "569a93ca1ac3c3674c56055baddd0f9697a95a32cc2f3c485da3d7c8a53711f4", Size = 598_523L };
                return true;
        }
        return false;
    }

    /// <summary>
    /// Yields the detected key first, then the other four known keys in a fixed order, each once.
    /// Example: primary arm64_sequoia gives arm64_sequoia, arm64_tahoe, arm64_sonoma, sonoma. Being
    /// an iterator, it reads HomebrewBottleKey when enumeration starts, not at the call.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<string> GetBottleKeyFallbackOrder()
    {
        string primary = HomebrewBottleKey;
        yield return primary;
        if (primary != "arm64_tahoe")   { yield return "arm64_tahoe"; }
        if (primary != "arm64_sequoia") { yield return "arm64_sequoia"; }
        if (primary != "arm64_sonoma")  { yield return "arm64_sonoma"; }
        if (primary != "sonoma")        { yield return "sonoma"; }
    }

    // メインスレッド上で呼び出しておく cache filler。
    // 非メインスレッドから LLM / STT 初期化コードがパス解決する際 Unity の main-only API 例外を避ける。
    public static void WarmPathCache()
    {
        // Each path is captured only once; later calls keep the first value.
        if (_cachedPersistentDataPath == null) { _cachedPersistentDataPath = Application.persistentDataPath; }
        if (_cachedStreamingAssetsPath == null) { _cachedStreamingAssetsPath = Application.streamingAssetsPath; }
    }

    private static string _cachedPersistentDataPath;
    private static string _cachedStreamingAssetsPath;

    /// <summary>
    /// Until WarmPathCache has run, this falls back to the Unity property itself, so
    /// off-main-thread callers depend on warming having happened first.
    /// </summary>
    private static string PersistentDataPath => _cachedPersistentDataPath ?? Application.persistentDataPath;

    /// <summary>
    /// Models, logs, per-platform binaries and the seed stamp all nest under this directory.
    /// </summary>
    public static string RootDir => Path.Combine(PersistentDataPath, "LocalAI");
    public static string ModelsDir => Path.Combine(RootDir, "models");
    public static string LogsDir => Path.Combine(RootDir, "logs");

    public static string StreamingAssetsLocalAIDir =>
        Path.Combine(_cachedStreamingAssetsPath ?? Application.streamingAssetsPath, "LocalAI");

    public static string SeedManifestPath => Path.Combine(StreamingAssetsLocalAIDir, SeedManifestFileName);
    public static string SeedStampPath => Path.Combine(RootDir, SeedStampFileName);

    public static string CurrentPlatformSubdir
    {
        get
        {
            switch (CurrentPlatform)
            {
                case PlatformKey.MacArm64: return "mac-arm64";
                case PlatformKey.MacX64: return "mac-x64";
                case PlatformKey.WinX64: return "win-x64";
                default: return "unsupported";
            }
        }
    }

    /// <summary>
    /// The platform subfolder keeps binaries for different architectures apart, e.g.
    /// bin/llm/mac-arm64 under RootDir.
    /// </summary>
    public static string LlmBinaryDir => Path.Combine(RootDir, "bin", "llm", CurrentPlatformSubdir);
    public static string SttBinaryDir => Path.Combine(RootDir, "bin", "stt", CurrentPlatformSubdir);

    public static string LlmServerExePath =>
        Path.Combine(LlmBinaryDir, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "llama-server.exe" : "llama-server");
    /// <summary>
    /// Windows expects whisper-server.exe directly in the STT folder, other systems inside a bin
    /// subfolder. This matches the lib and bin layout that IsSttBinaryDownloaded checks.
    /// </summary>
    public static string SttServerExePath =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? Path.Combine(SttBinaryDir, "whisper-server.exe")
            : Path.Combine(SttBinaryDir, "bin", "whisper-server");

    /// <summary>
    /// 対象ファイルの取得候補を優先順位付きで返す。ミラーが設定されていれば
    /// ミラーの /models/ 配下を先に、上流 URL を最後に試す。
    /// </summary>
    public static string[] BuildModelUrlCandidates(string fileName, string upstreamUrl)
    {
        string mirror = ResolveModelMirrorBaseUrl();
        // A blank mirror or blank file name leaves only the upstream URL. Because the default
        // mirror is non-blank, the two-entry form is the usual result, e.g. mirror root plus
        // "/models/ggml-small.bin", then upstream.
        if (string.IsNullOrWhiteSpace(mirror) || string.IsNullOrWhiteSpace(fileName))
        {
            return new[] { upstreamUrl };
        }
        return new[] { mirror + "/models/" + fileName, upstreamUrl };
    }

    /// <summary>環境変数で指定されたミラーがあればそれを、無ければ既定のミラーを末尾スラッシュなしで返す。</summary>
    public static string ResolveModelMirrorBaseUrl()
    {
        string fromEnv = string.Empty;
        // GetEnvironmentVariable can throw, e.g. a SecurityException; the empty catch keeps
        // fromEnv empty so the default mirror applies.
        try
        {
            fromEnv = System.Environment.GetEnvironmentVariable(ModelMirrorBaseUrlEnvVar) ?? string.Empty;
        }
        catch
        {
            // 環境変数を読めない環境では既定のミラーを使う。
        }
        string baseUrl = !string.IsNullOrWhiteSpace(fromEnv) ? fromEnv : ModelMirrorBaseUrl;
        // Example: a value with surrounding spaces and trailing slashes comes back with both
        // removed, so callers can append "/models/" without a double slash.
        return (baseUrl ?? string.Empty).Trim().TrimEnd('/');
    }

    /// <summary>
    /// Instance paths use the Inspector-set file names, so a renamed model must be placed in
    /// ModelsDir under that same name.
    /// </summary>
    public string LlmModelPath => Path.Combine(ModelsDir, llmModelFileName);
    public string SttModelPath => Path.Combine(ModelsDir, sttModelFileName);
    public string SttVadModelPath => Path.Combine(ModelsDir, sttVadModelFileName);
    /// <summary>
    /// Tests presence only, not size or digest.
    /// </summary>
    public bool IsSttVadModelDownloaded() { return File.Exists(SttVadModelPath); }

    /// <summary>
    /// Host and port are joined into an http base address. With defaults, the LLM and STT servers
    /// differ only by port, 58081 versus 58082.
    /// </summary>
    public string LlmBaseUrl => $"http://{serverHost}:{llmPort}";
    public string SttBaseUrl => $"http://{serverHost}:{sttPort}";

    /// <summary>llama.cpp ビルド済みバイナリ パック配布先 (mac x64 tar.gz / win zip)。mac arm64 は対象外。</summary>
    public static bool TryGetLlmBinaryInfo(out string url, out long size, out bool isTarGz)
    {
        url = null; size = 0L; isTarGz = false;
        switch (CurrentPlatform)
        {
            // Apple Silicon has no prebuilt pack here, so callers get false with a null url and
            // zero size.
            case PlatformKey.MacArm64:
                return false;
            case PlatformKey.MacX64:
                url = LlamaBinUrlMacX64; size = LlamaBinSizeMacX64; isTarGz = true;
                return true;
            case PlatformKey.WinX64:
                url = LlamaBinUrlWinX64; size = LlamaBinSizeWinX64; isTarGz = false;
                return true;
            default:
                return false;
        }
    }

    /// <summary>whisper.cpp ビルド済みバイナリ パック配布先 (Windows x64 のみ)。</summary>
    public static bool TryGetSttBinaryZipInfo(out string url, out long size)
    {
        if (CurrentPlatform == PlatformKey.WinX64) { url = WhisperBinUrlWinX64; size = WhisperBinSizeWinX64; return true; }
        url = null; size = 0L; return false;
    }

    /// <summary>
    /// LLM readiness needs both the server executable and the configured model. STT readiness
    /// additionally needs the full binary set from IsSttBinaryDownloaded.
    /// </summary>
    public bool IsLlmDownloaded() => File.Exists(LlmServerExePath) && File.Exists(LlmModelPath);
    public bool IsSttDownloaded() => IsSttBinaryDownloaded() && File.Exists(SttModelPath);

    /// <summary>
    /// STT バイナリが揃っているか。Windows は whisper-server.exe の存在だけを、
    /// mac はそれに加えて lib 配下の dylib と bin 配下の ggml バックエンド (metal / blas のいずれか) を確認する。
    /// </summary>
    public bool IsSttBinaryDownloaded()
    {
        // Windows stops after this existence test; other systems go on to the dylib and backend
        // checks.
        if (!File.Exists(SttServerExePath)) { return false; }
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            string libDir = Path.Combine(SttBinaryDir, "lib");
            string[] required = { "libwhisper.1.dylib", "libggml.0.dylib", "libggml-base.0.dylib", "libomp.dylib" };
            foreach (string f in required)
            {
                if (!File.Exists(Path.Combine(libDir, f))) { return false; }
            }
            string binDir = Path.Combine(SttBinaryDir, "bin");
            // At least one backend plugin must exist; either metal or blas alone is enough.
            if (!File.Exists(Path.Combine(binDir, "libggml-metal.so")) && !File.Exists(Path.Combine(binDir, "libggml-blas.so")))
            {
                return false;
            }
        }
        return true;
    }

    // -------------------------------------------------------------------
    // 上書き設定 (Inspector から)
    // -------------------------------------------------------------------

    [Header("Network")]
    public string serverHost = "127.0.0.1";
    /// <summary>
    /// These ports feed LlmBaseUrl and SttBaseUrl; they must differ for both servers to listen on
    /// the same host.
    /// </summary>
    public int llmPort = 58081;
    public int sttPort = 58082;

    [Header("Models")]
    public string llmModelFileName = "qwen2.5-1.5b-instruct-q4_k_m.gguf";
    /// <summary>
    /// Each name is joined onto ModelsDir. The defaults equal the last path segment of the matching
    /// upstream model URL.
    /// </summary>
    public string sttModelFileName = "ggml-small.bin";
    public string sttVadModelFileName = "ggml-silero-v5.1.2.bin";

    [Header("LLM Inference")]
    [Range(1024, 8192)] public int llmContextSize = 4096;
    // 返答の生成上限。
    [Range(16, 512)] public int llmMaxTokens = 128;
    /// <summary>
    /// Range attributes bound Inspector edits only; values assigned from code or already stored in
    /// the asset are not clamped.
    /// </summary>
    [Range(0f, 1f)]  public float llmTemperature = 0.2f;
    [Range(0, 99)]   public int llmGpuLayers = 99;

    [Header("STT Inference")]
    public string sttLanguage = "ja";
    // Silero VAD: whisper-server の --vad で起動し、人の声が無い区間を文字起こし前に捨てる。
    // オフでは音量ゲートのみになり、スピーカー音の残滓が幻聴として文字起こしされやすい。
    [Tooltip("whisper-server の Silero VAD を使い、人の声が無い区間を文字起こし前に捨てる。無効にすると音量ゲートだけになり幻聴が増える")]
    public bool sttVadEnabled = true;
    // whisper.cpp / Silero の既定値 0.5 (whisper_vad_default_params().threshold)。
    // 上げると VAD の音声判定が厳しくなり幻覚が減るが、小声・遠い声は「発話なし」と判定される。
    // 入力端末の拾いが細く小声寄りなら下げて、部屋やマイクの雑音が多いなら上げる。
    [Tooltip("VAD の音声判定しきい値（whisper.cpp 既定 0.5）。上げるほど小声・遠い声を「発話なし」と判定しやすくなる")]
    [Range(0.1f, 0.9f)]
    public float sttVadThreshold = 0.5f;

    [Header("Timeouts")]
    [Range(10f,  600f)] public float serverStartupTimeoutSeconds = 180f;
    [Range(0.2f, 5f)]   public float healthPollIntervalSeconds   = 0.5f;
    /// <summary>
    /// These two are ints under Range bounds written as floats; Unity still shows an integer slider
    /// from 10 to 600.
    /// </summary>
    [Range(10f,  600f)] public int   sttRequestTimeoutSeconds    = 180;
    [Range(10f,  600f)] public int   llmRequestTimeoutSeconds    = 90;

    [Range(0, 5)]       public int    downloadMaxRetries         = 2;
    [Range(10f, 300f)]  public float  downloadStallTimeoutSeconds = 90f;
}
