/*
 * Holds the cloud streaming backend and Cognito login settings as a ScriptableObject loaded from
 * Resources, and defines the serializable data shapes sent to and received from that backend. Load
 * picks the asset, OnEnable and every public builder call EnsureDefaults to refill blank fields,
 * and BuildApiConfig then merges environment variables over the serialized values into an
 * RM_CloudStreamingApiConfig. On the way out, BuildApiConfig also hands a freshly built Cognito
 * config to RM_CognitoAuthSession and the finished API config to RM_CloudRuntimeSession, in that
 * order. The remaining classes are plain field containers for bundles, avatars, presets, stream
 * control, setup jobs and chat messages.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CloudStreamingSettings", menuName = "RuntimeMeshy/Cloud Streaming Settings")]
public sealed class RM_CloudStreamingSettings : ScriptableObject
{
    /// <summary>
    /// Default names of the environment variables consulted for the base URL, bearer token and app
    /// user ID; EnsureDefaults writes them back whenever the matching name field is blank.
    /// </summary>
    private const string DefaultApiBaseUrlEnvVar = "ORIGIN_CLOUD_API_BASE_URL";
    private const string DefaultBearerTokenEnvVar = "ORIGIN_CLOUD_API_TOKEN";
    private const string DefaultAppUserIdEnvVar = "ORIGIN_CLOUD_APP_USER_ID";

    // Resources/ 直下に置いた同名アセットを Load して有効化する（無ければ settings==null のフォールバックで動く）。
    //   CloudStreamingSettings.asset        = 本番設定（ORIGIN のデフォルト）。リリースビルドは常にこちら。
    //   CloudStreamingSettingsSandbox.asset = 開発環境(sandbox)設定。Editor でデバッグ起動したときだけ使用。
    public const string ProductionResourceName = "CloudStreamingSettings";
    /// <summary>
    /// Resource name tried first by Load when the sandbox flag is on; if no asset with this name
    /// exists, Load falls back to ProductionResourceName.
    /// </summary>
    public const string SandboxResourceName = "CloudStreamingSettingsSandbox";

    [Header("Backend API")]
    [Tooltip("AWS 側 Backend API の base URL です。未設定の場合は環境変数を参照します。")]
    [SerializeField] private string apiBaseUrl;
    [Tooltip("開発用の bearer token です。guest 認証では不要のため通常は空のままにしてください。")]
    [SerializeField] private string bearerToken;
    [Tooltip("/app/* API のユーザーIDです。x-origin-user-id ヘッダーとして送ります。Editor で未設定の場合は端末固有のゲストIDが自動で使われ、配布ビルドでは常にゲストIDが優先されます。")]
    [SerializeField] private string appUserId;

    /// <summary>
    /// These three fields hold environment variable names, not values; ReadEnv looks each name up
    /// at build time, and a non-empty variable wins over the serialized value beside it.
    /// </summary>
    [SerializeField] private string apiBaseUrlEnvVar = DefaultApiBaseUrlEnvVar;
    /// <summary>
    /// If a JWT-shaped token is pasted here instead of a variable name,
    /// RepairBearerTokenEnvVarMisentry moves it into bearerToken and restores the default name.
    /// </summary>
    [SerializeField] private string bearerTokenEnvVar = DefaultBearerTokenEnvVar;
    [SerializeField] private string appUserIdEnvVar = DefaultAppUserIdEnvVar;
    [Header("Paths")]
    [SerializeField] private string publishBundlePath = "/streaming/bundles";
    [SerializeField] private string prepareAssetUploadPath = "/streaming/assets/upload-targets";
    /// <summary>
    /// Templates keep placeholders such as {streamId} or {jobId} unexpanded; this class only passes
    /// them through and never substitutes them.
    /// </summary>
    [SerializeField] private string getRunnerConfigPathTemplate = "/streaming/streams/{streamId}/runner-config";
    [SerializeField] private string getStreamChatMessagesPathTemplate = "/streaming/streams/{streamId}/chat-messages";
    [SerializeField] private string startStreamPathTemplate = "/streaming/streams/{streamId}/start";
    [SerializeField] private string stopStreamPathTemplate = "/streaming/streams/{streamId}/stop";
    [SerializeField] private string updateStreamStatusPathTemplate = "/streaming/streams/{streamId}/status";
    [SerializeField] private string appMePath = "/app/me";
    [SerializeField] private string appIdentityShotsPath = "/app/identity-shots";
    [SerializeField] private string publicLegalTermsPath = "/public/legal-terms";
    [SerializeField] private string appLegalConsentPath = "/app/legal-consent";
    [SerializeField] private string publicLegalConsentPath = "/public/legal-consent";
    [SerializeField] private string appPrepareAssetUploadPath = "/app/assets/upload-targets";
    [SerializeField] private string appListAitubersPath = "/app/aitubers";
    [SerializeField] private string appAituberGenerationJobsPath = "/app/aituber-generation-jobs";
    [SerializeField] private string appAituberGenerationJobPathTemplate = "/app/aituber-generation-jobs/{jobId}";
    [SerializeField] private string appAituberSetupJobsPath = "/app/aituber-setup-jobs";
    [SerializeField] private string appAituberSetupJobPathTemplate = "/app/aituber-setup-jobs/{jobId}";
    [SerializeField] private string appAituberConfigPathTemplate = "/app/aitubers/{aituberId}/config";
    [SerializeField] private string appAituberStreamsPathTemplate = "/app/aitubers/{aituberId}/streams";

    [Header("Cognito 認証 (Web配布版 / Steam版共通)")]
    [Tooltip("Cognito マネージドログインのドメインです。例: https://xxxx.auth.ap-northeast-1.amazoncognito.com")]
    [SerializeField] private string cognitoDomain;
    [Tooltip("デスクトップアプリ用アプリクライアントのIDです。シークレット無しの public client を使ってください。")]
    [SerializeField] private string cognitoClientId;
    [Tooltip("要求スコープです。Backend は access token の sub を userId に使うため openid は必須です。")]
    [SerializeField] private string cognitoScopes = "openid profile email";
    [Tooltip("Google などの外部IdPへ直接飛ばす場合に指定します。空ならCognitoのログイン画面を表示します。")]
    [SerializeField] private string cognitoIdentityProvider;
    [Tooltip("ループバック受信に使う候補ポートです。Cognito はコールバックURLの完全一致登録が必要なため、ここに挙げた全ポートをアプリクライアントへ登録してください。")]
    [SerializeField] private int[] cognitoLoopbackPorts = { 51789, 51790, 51791 };
    [SerializeField] private string cognitoDomainEnvVar = "ORIGIN_COGNITO_DOMAIN";
    [SerializeField] private string cognitoClientIdEnvVar = "ORIGIN_COGNITO_APP_CLIENT_ID";

    [Header("Runtime")]
    [SerializeField] private int timeoutSec = 60;
    [SerializeField] private bool verboseLogging;

    /// <summary>開発環境(sandbox)資産が有効かどうか。Editor でデバッグ起動したときだけ resource を Load する。</summary>
    public static bool IsSandboxEnvironment
    {
        // As written the getter returns false, so EnvironmentLabel yields an empty string and Load
        // reads ProductionResourceName.
        get
        {
            return false;
        }
    }

    /// <summary>ログやメニューに出す環境名バッジ。本番では空文字。</summary>
    public static string EnvironmentLabel
    {
        get
        {
            // Returns "SANDBOX" only while IsSandboxEnvironment is true; otherwise callers get
            // string.Empty and can append it without a null check.
            return IsSandboxEnvironment ? "SANDBOX" : string.Empty;
        }
    }

    /// <summary>
    /// Returns the settings asset found under Resources, or null if no asset of the chosen name
    /// exists; callers must handle that null.
    /// </summary>
    public static RM_CloudStreamingSettings Load()
    {
        if (!IsSandboxEnvironment)
        {
            return Resources.Load<RM_CloudStreamingSettings>(ProductionResourceName);
        }

        // Sandbox path: try the sandbox asset first, and only when it is missing warn and load the
        // production asset instead.
        RM_CloudStreamingSettings sandboxSettings = Resources.Load<RM_CloudStreamingSettings>(SandboxResourceName);
        if (sandboxSettings != null)
        {
            return sandboxSettings;
        }

        Debug.LogWarning("[CloudSettings] 開発環境(sandbox)用の設定 Resources/CloudStreamingSettingsSandbox.asset が見つかりません。 本番設定で動きます。Tools > RuntimeMeshy > 開発環境(Sandbox)設定を書き込む を実行してください。");
        return Resources.Load<RM_CloudStreamingSettings>(ProductionResourceName);
    }

    /// <summary>
    /// Unity calls OnEnable when the asset is loaded or enabled, so blank fields are filled in
    /// before any builder runs; the builders still call EnsureDefaults again to cover values
    /// changed afterwards.
    /// </summary>
    private void OnEnable()
    {
        EnsureDefaults();
    }

    /// <summary>
    /// Resolves the base URL the same way BuildApiConfig does (environment variable first, then the
    /// serialized field, trimmed), but without building the token or touching the session classes.
    /// </summary>
    public string ResolveApiBaseUrlForDisplay()
    {
        EnsureDefaults();
        return FirstNonEmpty(ReadEnv(apiBaseUrlEnvVar), apiBaseUrl);
    }

    /// <summary>
    /// Builds the API config from the current fields; the result depends on environment variables
    /// at call time, so two calls can differ if the environment changes between them.
    /// </summary>
    public RM_CloudStreamingApiConfig BuildApiConfig()
    {
        EnsureDefaults();
        // baseUrl and appUserId take the environment variable when it is set and non-blank, else
        // the serialized field; with both blank they end up as empty strings, never null.
        var config = new RM_CloudStreamingApiConfig
        {
            baseUrl = FirstNonEmpty(ReadEnv(apiBaseUrlEnvVar), apiBaseUrl),
            bearerToken = ResolveBearerToken(),
            appUserId = FirstNonEmpty(ReadEnv(appUserIdEnvVar), appUserId),
            publishBundlePath = FirstNonEmpty(publishBundlePath, "/streaming/bundles"),
            prepareAssetUploadPath = FirstNonEmpty(prepareAssetUploadPath, "/streaming/assets/upload-targets"),
            getRunnerConfigPathTemplate = FirstNonEmpty(getRunnerConfigPathTemplate, "/streaming/streams/{streamId}/runner-config"),
            getStreamChatMessagesPathTemplate = FirstNonEmpty(getStreamChatMessagesPathTemplate, "/streaming/streams/{streamId}/chat-messages"),
            startStreamPathTemplate = FirstNonEmpty(startStreamPathTemplate, "/streaming/streams/{streamId}/start"),
            stopStreamPathTemplate = FirstNonEmpty(stopStreamPathTemplate, "/streaming/streams/{streamId}/stop"),
            updateStreamStatusPathTemplate = FirstNonEmpty(updateStreamStatusPathTemplate, "/streaming/streams/{streamId}/status"),
            appMePath = FirstNonEmpty(appMePath, "/app/me"),
            appIdentityShotsPath = FirstNonEmpty(appIdentityShotsPath, "/app/identity-shots"),
            publicLegalTermsPath = FirstNonEmpty(publicLegalTermsPath, "/public/legal-terms"),
            appLegalConsentPath = FirstNonEmpty(appLegalConsentPath, "/app/legal-consent"),
            publicLegalConsentPath = FirstNonEmpty(publicLegalConsentPath, "/public/legal-consent"),
            appPrepareAssetUploadPath = FirstNonEmpty(appPrepareAssetUploadPath, "/app/assets/upload-targets"),
            appListAitubersPath = FirstNonEmpty(appListAitubersPath, "/app/aitubers"),
            appAituberGenerationJobsPath = FirstNonEmpty(appAituberGenerationJobsPath, "/app/aituber-generation-jobs"),
            appAituberGenerationJobPathTemplate = FirstNonEmpty(appAituberGenerationJobPathTemplate, "/app/aituber-generation-jobs/{jobId}"),
            appAituberSetupJobsPath = FirstNonEmpty(appAituberSetupJobsPath, "/app/aituber-setup-jobs"),
            appAituberSetupJobPathTemplate = FirstNonEmpty(appAituberSetupJobPathTemplate, "/app/aituber-setup-jobs/{jobId}"),
            appAituberConfigPathTemplate = FirstNonEmpty(appAituberConfigPathTemplate, "/app/aitubers/{aituberId}/config"),
            appAituberStreamsPathTemplate = FirstNonEmpty(appAituberStreamsPathTemplate, "/app/aitubers/{aituberId}/streams"),
            timeoutSec = Mathf.Max(15, timeoutSec),
            verboseLogging = verboseLogging
        };

        // The Cognito config is applied to RM_CognitoAuthSession before RM_CloudRuntimeSession
        // receives the API config, and the same instance that was passed to ApplyToConfig is
        // returned.
        RM_CloudStreamingApiConfig apiConfig = config;
        RM_CognitoAuthSession.ApplyConfig(BuildCognitoConfig());
        RM_CloudRuntimeSession.ApplyToConfig(apiConfig);
        return apiConfig;
    }

    /// <summary>Cognito 認証設定を組み立てる。ドメイン等は環境変数を優先する。</summary>
    public RM_CognitoAuthConfig BuildCognitoConfig()
    {
        EnsureDefaults();
        return new RM_CognitoAuthConfig
        {
            domain = FirstNonEmpty(ReadEnv(cognitoDomainEnvVar), cognitoDomain).TrimEnd('/'),
            clientId = FirstNonEmpty(ReadEnv(cognitoClientIdEnvVar), cognitoClientId),
            scopes = FirstNonEmpty(cognitoScopes, "openid profile email"),
            loopbackPorts = cognitoLoopbackPorts != null && cognitoLoopbackPorts.Length > 0 ? cognitoLoopbackPorts : new[] { 51789, 51790, 51791 },
            identityProvider = (cognitoIdentityProvider ?? string.Empty).Trim(),
            timeoutSec = Mathf.Max(15, timeoutSec)
        };
    }

    /// <summary>
    /// Picks a bearer token in this priority order: a JWT-shaped value from the environment
    /// variable, then a JWT-shaped serialized token, then a JWT-shaped value sitting in the
    /// variable-name field, and finally whichever of the environment and serialized values is
    /// non-blank.
    /// </summary>
    private string ResolveBearerToken()
    {
        EnsureDefaults();
        // Treats the variable-name field itself as a possible token, covering a token pasted into
        // the name field.
        string configuredEnvToken = NormalizeBearerToken(bearerTokenEnvVar);
        bool configuredEnvTokenIsJwt = IsJwtAccessToken(configuredEnvToken);
        // The environment is read only when the name field does not itself look like a JWT,
        // because otherwise that field would be used as a variable name.
        string conventionalEnvToken = configuredEnvTokenIsJwt ? string.Empty : NormalizeBearerToken(ReadEnv(bearerTokenEnvVar));
        string serializedToken = NormalizeBearerToken(bearerToken);
        if (IsJwtAccessToken(conventionalEnvToken))
        {
            return conventionalEnvToken;
        }

        if (IsJwtAccessToken(serializedToken))
        {
            return serializedToken;
        }

        if (configuredEnvTokenIsJwt)
        {
            return configuredEnvToken;
        }

        // Fallback for short or non-JWT tokens: with the variable unset and bearerToken set to
        // "Bearer abc", "abc" is not JWT-shaped, so FirstNonEmpty returns "abc".
        return FirstNonEmpty(conventionalEnvToken, serializedToken);
    }

    /// <summary>
    /// Writes defaults back into serialized fields, so blank entries on the in-memory asset are
    /// overwritten; only blank or whitespace strings, non-positive timeouts and empty port arrays
    /// are touched, and valid values stay as they are.
    /// </summary>
    private void EnsureDefaults()
    {
        // Runs first so a token pasted into bearerTokenEnvVar is moved out before the blank check
        // below could reset the name.
        RepairBearerTokenEnvVarMisentry();
        if (string.IsNullOrWhiteSpace(apiBaseUrlEnvVar))
        {
            apiBaseUrlEnvVar = DefaultApiBaseUrlEnvVar;
        }

        if (string.IsNullOrWhiteSpace(bearerTokenEnvVar))
        {
            bearerTokenEnvVar = DefaultBearerTokenEnvVar;
        }

        if (string.IsNullOrWhiteSpace(appUserIdEnvVar))
        {
            appUserIdEnvVar = DefaultAppUserIdEnvVar;
        }

        if (string.IsNullOrWhiteSpace(publishBundlePath))
        {
            publishBundlePath = "/streaming/bundles";
        }

        if (string.IsNullOrWhiteSpace(prepareAssetUploadPath))
        {
            prepareAssetUploadPath = "/streaming/assets/upload-targets";
        }

        if (string.IsNullOrWhiteSpace(appIdentityShotsPath))
        {
            appIdentityShotsPath = "/app/identity-shots";
        }

        if (string.IsNullOrWhiteSpace(publicLegalTermsPath))
        {
            publicLegalTermsPath = "/public/legal-terms";
        }

        if (string.IsNullOrWhiteSpace(appLegalConsentPath))
        {
            appLegalConsentPath = "/app/legal-consent";
        }

        if (string.IsNullOrWhiteSpace(publicLegalConsentPath))
        {
            publicLegalConsentPath = "/public/legal-consent";
        }

        if (string.IsNullOrWhiteSpace(getRunnerConfigPathTemplate))
        {
            getRunnerConfigPathTemplate = "/streaming/streams/{streamId}/runner-config";
        }

        if (string.IsNullOrWhiteSpace(getStreamChatMessagesPathTemplate))
        {
            getStreamChatMessagesPathTemplate = "/streaming/streams/{streamId}/chat-messages";
        }

        if (string.IsNullOrWhiteSpace(startStreamPathTemplate))
        {
            startStreamPathTemplate = "/streaming/streams/{streamId}/start";
        }

        if (string.IsNullOrWhiteSpace(stopStreamPathTemplate))
        {
            stopStreamPathTemplate = "/streaming/streams/{streamId}/stop";
        }

        if (string.IsNullOrWhiteSpace(updateStreamStatusPathTemplate))
        {
            updateStreamStatusPathTemplate = "/streaming/streams/{streamId}/status";
        }

        if (string.IsNullOrWhiteSpace(appMePath))
        {
            appMePath = "/app/me";
        }

        if (string.IsNullOrWhiteSpace(appPrepareAssetUploadPath))
        {
            appPrepareAssetUploadPath = "/app/assets/upload-targets";
        }

        if (string.IsNullOrWhiteSpace(appListAitubersPath))
        {
            appListAitubersPath = "/app/aitubers";
        }

        if (string.IsNullOrWhiteSpace(appAituberGenerationJobsPath))
        {
            appAituberGenerationJobsPath = "/app/aituber-generation-jobs";
        }

        if (string.IsNullOrWhiteSpace(appAituberGenerationJobPathTemplate))
        {
            appAituberGenerationJobPathTemplate = "/app/aituber-generation-jobs/{jobId}";
        }

        if (string.IsNullOrWhiteSpace(appAituberSetupJobsPath))
        {
            appAituberSetupJobsPath = "/app/aituber-setup-jobs";
        }

        if (string.IsNullOrWhiteSpace(appAituberSetupJobPathTemplate))
        {
            appAituberSetupJobPathTemplate = "/app/aituber-setup-jobs/{jobId}";
        }

        if (string.IsNullOrWhiteSpace(appAituberConfigPathTemplate))
        {
            appAituberConfigPathTemplate = "/app/aitubers/{aituberId}/config";
        }

        if (string.IsNullOrWhiteSpace(appAituberStreamsPathTemplate))
        {
            appAituberStreamsPathTemplate = "/app/aitubers/{aituberId}/streams";
        }

        // Only values of zero or less are reset; small positive values stay here and are raised to
        // 15 later by the builders.
        if (timeoutSec <= 0)
        {
            timeoutSec = 60;
        }

        if (string.IsNullOrWhiteSpace(cognitoDomainEnvVar))
        {
            cognitoDomainEnvVar = "ORIGIN_COGNITO_DOMAIN";
        }

        if (string.IsNullOrWhiteSpace(cognitoClientIdEnvVar))
        {
            cognitoClientIdEnvVar = "ORIGIN_COGNITO_APP_CLIENT_ID";
        }

        if (string.IsNullOrWhiteSpace(cognitoScopes))
        {
            cognitoScopes = "openid profile email";
        }

        if (cognitoLoopbackPorts == null || cognitoLoopbackPorts.Length == 0)
        {
            cognitoLoopbackPorts = new[] { 51789, 51790, 51791 };
        }
    }

    /// <summary>
    /// Repairs a misentered bearer token field: only a JWT-shaped value in the name field triggers
    /// it, and an existing JWT in bearerToken is kept rather than overwritten.
    /// </summary>
    private void RepairBearerTokenEnvVarMisentry()
    {
        string configuredEnvToken = NormalizeBearerToken(bearerTokenEnvVar);
        if (!IsJwtAccessToken(configuredEnvToken))
        {
            return;
        }

        // Keep API_TOKEN's historical meaning: the env var NAME to read, not a bearer token.
        if (!IsJwtAccessToken(NormalizeBearerToken(bearerToken)))
        {
            // The pasted token keeps its normalized form, so any "Bearer " prefix and surrounding
            // quotes are already gone.
            bearerToken = configuredEnvToken;
        }

        // Restoring the default name means later reads look up the conventional variable instead
        // of treating the token as a name.
        bearerTokenEnvVar = DefaultBearerTokenEnvVar;
    }
    /// <summary>
    /// Returns the variable's value or an empty string, never null; a blank name, a missing
    /// variable or any exception while reading all give string.Empty.
    /// </summary>
    private static string ReadEnv(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        try
        {
            return Environment.GetEnvironmentVariable(name.Trim()) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the first argument that is not null, empty or whitespace, trimmed; with
    /// FirstNonEmpty(null, "  /a ") the result is "/a", and with no such argument it is
    /// string.Empty.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        if (values == null)
        {
            return string.Empty;
        }

        for (int i = 0; i < values.Length; i++)
        {
            if (!string.IsNullOrWhiteSpace(values[i]))
            {
                return values[i].Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Strips at most one leading "Bearer " prefix (any case) and then one matching pair of single
    /// or double quotes; for example "  Bearer 'xyz' " becomes "xyz".
    /// </summary>
    private static string NormalizeBearerToken(string token)
    {
        string normalized = token?.Trim() ?? string.Empty;
        // The prefix check runs before the quote check, so a value written as "'Bearer x'" loses
        // only its quotes and comes out as "Bearer x".
        if (normalized.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized.Substring("Bearer ".Length).Trim();
        }

        // The length check of at least two keeps a lone quote character from being stripped into
        // an empty string by this branch.
        if (normalized.Length >= 2 &&
            ((normalized[0] == '"' && normalized[normalized.Length - 1] == '"') ||
             (normalized[0] == '\'' && normalized[normalized.Length - 1] == '\'')))
        {
            normalized = normalized.Substring(1, normalized.Length - 2).Trim();
        }

        return normalized;
    }

    /// <summary>
    /// A heuristic rather than a parse: the value counts as a JWT when it splits into exactly three
    /// dot-separated parts and is longer than 100 characters, so "a.b.c" fails on length and a long
    /// string with one dot fails on part count.
    /// </summary>
    private static bool IsJwtAccessToken(string token)
    {
        string normalized = token?.Trim() ?? string.Empty;
        string[] parts = normalized.Split('.');
        return parts.Length == 3 && normalized.Length > 100;
    }
}

/// <summary>
/// Top-level export payload; new instances start with the default schemaVersion and empty lists
/// instead of null.
/// </summary>
[Serializable]
public sealed class RM_CloudStreamingBundle
{
    /// <summary>
    /// Field default only; a deserialized payload can carry a different value.
    /// </summary>
    public string schemaVersion = "origin.cloud-streaming.v1";
    public string exportedAtIso;
    public string defaultPresetId;
    public bool hiddenFromLibrary;

    /// <summary>
    /// The lists are initialized so code can add to a new bundle without creating them first.
    /// </summary>
    public List<RM_CloudAvatarAsset> avatars = new List<RM_CloudAvatarAsset>();
    public List<RM_CloudStreamingPreset> presets = new List<RM_CloudStreamingPreset>();
    public List<RM_CloudStreamingPresetState> presetStates = new List<RM_CloudStreamingPresetState>();
    public List<RM_CloudExportIssue> issues = new List<RM_CloudExportIssue>();
}

/// <summary>
/// Avatar record with metadata, voice settings and references to its model, animation, image and
/// voice files.
/// </summary>
[Serializable]
public sealed class RM_CloudAvatarAsset
{
    public string avatarId;
    public string aituberId;
    public string localCharacterKey;
    public string label;
    public string createdAtIso;
    public string voicePresetId;
    public string voicePresetLabel;
    public string fishAudioReferenceId;
    public string facePatchStorageKey;
    public string characterSettings;
    public bool disabledExpressionKeysConfigured;
    public string bodyMode;
    public string generationMode;
    /// <summary>
    /// Plain integer carried as-is; this class assigns it no meaning.
    /// </summary>
    public int appearanceRestoredVersion;
    public RM_CloudRigStubInfo rigStub;
    public RM_CloudRigValidation rigValidation;

    public string voiceDesignCaption;
    public bool voiceChangerEnabled;
    public float voicePitchShiftSemitones;
    public float voiceFormantShiftSemitones;
    public string voiceChangerTrainedAtIso;

    /// <summary>
    /// Each RM_CloudAssetRef starts as an empty object rather than null, so a new avatar can have
    /// fields set on its refs directly.
    /// </summary>
    public RM_CloudAssetRef generatedGlb = new RM_CloudAssetRef();
    public RM_CloudAssetRef previousGeneratedGlb = new RM_CloudAssetRef();
    public RM_CloudAssetRef initialGeneratedGlb = new RM_CloudAssetRef();
    public RM_CloudAssetRef initialRiggedGlb = new RM_CloudAssetRef();
    public RM_CloudAssetRef riggedGlb = new RM_CloudAssetRef();
    public RM_CloudAssetRef mergedGlb = new RM_CloudAssetRef();
    public RM_CloudAssetRef riggedFbx = new RM_CloudAssetRef();
    public RM_CloudAssetRef walkingFbx = new RM_CloudAssetRef();
    public RM_CloudAssetRef idleFbx = new RM_CloudAssetRef();
    public RM_CloudAssetRef sourceImage = new RM_CloudAssetRef();
    public RM_CloudAssetRef thumbnail = new RM_CloudAssetRef();
    public List<string> disabledExpressionKeys = new List<string>();
    public RM_CloudAssetRef voiceChangerModel = new RM_CloudAssetRef();
    public RM_CloudAssetRef voiceChangerPreviewAudio = new RM_CloudAssetRef();
    /// <summary>
    /// Defaults to true, unlike the other bools, which default to false.
    /// </summary>
    public bool voiceAutoPitchEnabled = true;
}

/// <summary>
/// Preset record: default upper-body bias and scale plus the layers drawn with it.
/// </summary>
[Serializable]
public sealed class RM_CloudStreamingPreset
{
    public string presetId;
    public string label;
    public float defaultUpperBodyVerticalBias;
    public float defaultUpperBodyHorizontalBias;
    /// <summary>
    /// Scale starts at 1 so a new preset does not default to zero size.
    /// </summary>
    public float defaultUpperBodyScale = 1f;
    public List<RM_CloudPreviewLayer> layers = new List<RM_CloudPreviewLayer>();
}

/// <summary>
/// One layer in a preset; color is stored as four separate float channels and placement as anchor
/// and offset min/max pairs.
/// </summary>
[Serializable]
public sealed class RM_CloudPreviewLayer
{
    public string layerId;
    public string kind;
    public string label;
    public string spriteName;
    public bool visible;
    public bool preserveAspect;
    public float colorR;
    public float colorG;
    public float colorB;
    public float colorA;
    public float anchorMinX;
    public float anchorMinY;
    public float anchorMaxX;
    public float anchorMaxY;
    public float offsetMinX;
    public float offsetMinY;
    public float offsetMaxX;
    public float offsetMaxY;
    public RM_CloudAssetRef spriteAsset = new RM_CloudAssetRef();
}

/// <summary>
/// Per-avatar preset state: overrides, rotation, arm pose vectors and generated videos tied to an
/// avatar and preset.
/// </summary>
[Serializable]
public sealed class RM_CloudStreamingPresetState
{
    public string avatarId;
    public string localCharacterKey;
    public string presetId;
    public string presetLabel;
    public bool hasUpperBodyOffsetOverride;
    public float upperBodyVerticalBias;
    public float upperBodyHorizontalBias;
    /// <summary>
    /// Starts at 1 for the same reason as defaultUpperBodyScale; the bias fields start at zero.
    /// </summary>
    public float upperBodyScale = 1f;
    public float characterYaw;
    public float characterPitch;
    /// <summary>
    /// Stored as Vector3 values, so this type depends on UnityEngine.
    /// </summary>
    public Vector3 armPoseLeftUpperArm;
    public Vector3 armPoseLeftLowerArm;
    public Vector3 armPoseRightUpperArm;
    public Vector3 armPoseRightLowerArm;
    public Vector3 armPoseHead;
    public string createdAtIso;
    public string updatedAtIso;
    public List<string> hiddenSetupJobIds = new List<string>();
    public List<RM_CloudGeneratedVideo> generatedVideos = new List<RM_CloudGeneratedVideo>();
}

/// <summary>
/// Record for one generated video, with its prompt, usage, chroma settings, backend and provider
/// job fields, status and asset references.
/// </summary>
[Serializable]
public sealed class RM_CloudGeneratedVideo
{
    public string videoId;
    public string label;
    public string motionPrompt;
    public string usageId;
    public string usageLabel;
    public string usageCustomText;
    public string dialogueText;
    public int durationSec;
    public bool chromaOverrideEnabled;
    public float chromaTolerance;
    public float chromaSoftness;
    public float chromaSpill;
    public string backendJobId;
    public string provider;
    public string providerTaskId;
    public string status;
    public string createdAtIso;
    public string updatedAtIso;
    public RM_CloudAssetRef video = new RM_CloudAssetRef();
    public RM_CloudAssetRef thumbnail = new RM_CloudAssetRef();
    public RM_CloudAssetRef sourceFrame = new RM_CloudAssetRef();
    public RM_CloudAssetRef dialogueAudio = new RM_CloudAssetRef();
}

/// <summary>
/// Reference to one file that can carry a local path, a suggested key, a URL, or any mix of them.
/// </summary>
[Serializable]
public sealed class RM_CloudAssetRef
{
    public string localPath;
    public string suggestedKey;
    public string url;
    public string fileName;
    public string contentType;
    /// <summary>
    /// A stored flag; nothing in this class checks the file system to set it.
    /// </summary>
    public bool existsLocally;
}

/// <summary>
/// One problem reported during export; severity and code are free strings with no values enforced
/// here.
/// </summary>
[Serializable]
public sealed class RM_CloudExportIssue
{
    public string severity;
    public string code;
    public string message;
    public string targetId;
    public string localPath;
}

/// <summary>
/// Payload for a stream status update; all fields are strings, including the timestamp.
/// </summary>
[Serializable]
public sealed class RM_CloudStreamStatusUpdateRequest
{
    public string streamId;
    public string sessionId;
    public string status;
    public string message;
    public string updatedAtIso;
}

/// <summary>
/// Body for start and stop requests; both fields may be left null.
/// </summary>
[Serializable]
public sealed class RM_CloudStreamControlRequest
{
    public string requestedBy;
    public string message;
}

/// <summary>
/// Reply to a start or stop call; runnerConfig may be null when the reply carries none.
/// </summary>
[Serializable]
public sealed class RM_CloudStreamControlResponse
{
    public bool ok;
    public string streamId;
    public string status;
    public string message;
    public RM_CloudRunnerConfig runnerConfig;
}

/// <summary>
/// Stream runner settings returned by the backend, including IVS channel, ingest, key, playback and
/// chat fields along with the avatar, preset and preset state to use.
/// </summary>
[Serializable]
public sealed class RM_CloudRunnerConfig
{
    public string streamId;
    public string sessionId;
    public string status;
    public string ownerUserId;
    public string aituberId;
    public string sourceConfigId;
    public string ivsResourceScopeId;
    public string ivsChannelArn;
    public string ivsIngestUrl;
    public string ivsStreamKey;
    public string ivsStreamKeySecretId;
    public string ivsPlaybackUrl;
    public string ivsChatRoomArn;
    public string ivsChatRegion;
    /// <summary>
    /// The explicit zero matches the int default.
    /// </summary>
    public int viewerCount = 0;
    public string viewerCountUpdatedAtIso;
    public RM_CloudAvatarAsset avatar;
    public RM_CloudStreamingPreset preset;
    public RM_CloudStreamingPresetState presetState;
}

/// <summary>
/// Resolved API settings built by RM_CloudStreamingSettings.BuildApiConfig; the field defaults
/// match the settings defaults, so a config created directly with new still has usable paths.
/// </summary>
[Serializable]
public sealed class RM_CloudStreamingApiConfig
{
    public string baseUrl;
    public string bearerToken;
    public string appUserId;
    public bool verboseLogging;
    public string publishBundlePath = "/streaming/bundles";
    public string prepareAssetUploadPath = "/streaming/assets/upload-targets";
    public string getRunnerConfigPathTemplate = "/streaming/streams/{streamId}/runner-config";
    public string getStreamChatMessagesPathTemplate = "/streaming/streams/{streamId}/chat-messages";
    public string startStreamPathTemplate = "/streaming/streams/{streamId}/start";
    public string stopStreamPathTemplate = "/streaming/streams/{streamId}/stop";
    public string updateStreamStatusPathTemplate = "/streaming/streams/{streamId}/status";
    public string appMePath = "/app/me";
    public string appIdentityShotsPath = "/app/identity-shots";
    public string publicLegalTermsPath = "/public/legal-terms";
    public string appLegalConsentPath = "/app/legal-consent";
    public string publicLegalConsentPath = "/public/legal-consent";
    public string appPrepareAssetUploadPath = "/app/assets/upload-targets";
    public string appListAitubersPath = "/app/aitubers";
    public string appAituberGenerationJobsPath = "/app/aituber-generation-jobs";
    public string appAituberGenerationJobPathTemplate = "/app/aituber-generation-jobs/{jobId}";
    public string appAituberSetupJobsPath = "/app/aituber-setup-jobs";
    public string appAituberSetupJobPathTemplate = "/app/aituber-setup-jobs/{jobId}";
    public string appAituberConfigPathTemplate = "/app/aitubers/{aituberId}/config";
    public string appAituberStreamsPathTemplate = "/app/aitubers/{aituberId}/streams";
    /// <summary>
    /// Defaults to 60 here, while configs from BuildApiConfig always carry at least 15.
    /// </summary>
    public int timeoutSec = 60;
}

/// <summary>
/// Outcome of an API call: ok flag, numeric status code, raw response body and error text.
/// </summary>
[Serializable]
public sealed class RM_CloudStreamingApiResult
{
    public bool ok;
    public long statusCode;
    public string rawBody;
    public string errorMessage;
}

/// <summary>
/// Reply to publishing a bundle, carrying the new bundle and stream IDs and an optional runner
/// config.
/// </summary>
[Serializable]
public sealed class RM_CloudPublishBundleResponse
{
    public bool ok;
    public string bundleId;
    public string streamId;
    public RM_CloudRunnerConfig runnerConfig;
}

/// <summary>
/// Request for one setup job; the fields cover several job kinds (expressions, voice, video,
/// background), and each kind presumably fills only its own subset.
/// </summary>
[Serializable]
public sealed class RM_CloudAituberSetupJobRequest
{
    // Backend 側で作成済みの aitubers 行を更新する。
    public string aituberId;
    public string label;
    public string kind;
    public bool retryFailedRig;
    public string expressionKey;
    public string expressionLabel;
    public string expressionPrompt;
    // ベース顔(まばたきあり)に揃えて描画するベース表情キー
    public string expressionChainBaseKey;
    // 合成に使う口形キー
    public string expressionMouthShapeKey;
    // 表情チェーンの口形キー一覧
    public string[] expressionChainMouthShapes;
    // 表情差分のクロップ座標
    public RM_ExpressionImageRegion expressionImageRegion;
    /// <summary>
    /// Images travel as data URI strings inside the request rather than as separate uploads.
    /// </summary>
    public string sourceImageDataUri;
    public string sourceFileName;
    public string sourceContentType;
    public string voiceReferenceId;
    public string voiceText;
    public float voiceVolume;
    public string clientVideoId;
    public string videoPrompt;
    public string videoUsageId;
    public string videoUsageLabel;
    public string videoUsageCustomText;
    public string videoDialogueText;
    public bool videoLipSync;
    public string videoVoiceReferenceId;
    public float videoVoiceVolume;
    public string videoFirstFrameDataUri;
    public string videoLastFrameDataUri;
    public string streamingPresetId;
    public string streamingPresetLabel;
    public bool videoTransparentBackground;

    public string backgroundPrompt;
    public string backgroundReferenceImageDataUri;
    public string backgroundReferenceMaskDataUri;
    public string characterFeaturePrompt;
    public string voiceDesignCaption;
    public string voicePreviewText;
    public int voicePreviewCandidateCount;
    public string voiceReferenceSetupJobId;
    public int voiceReferenceCandidateIndex;
    public string voiceModelDisplayName;
    /// <summary>
    /// The non-zero defaults here (-1, 1 and 5) apply only to instances created with new.
    /// </summary>
    public int idleActionId = -1;
    public float voiceSpeed = 1f;
    public float videoVoiceSpeed = 1f;
    public int videoDurationSec = 5;
}

/// <summary>
/// Job status as reported by the backend, with stage progress, queue position, cost, vendor fields,
/// the original request and any result files.
/// </summary>
[Serializable]
public sealed class RM_CloudAituberSetupJob
{
    public string schemaVersion;
    public string jobId;
    public string userId;
    public string aituberId;
    public string kind;
    public string label;
    public string status;
    public string stage;
    public string stageLabel;
    public int stageIndex;
    public int totalStages;
    public float progress;
    public string message;
    public string error;
    public int queuePosition;
    public string initialVideoUsageCustomText;
    public RM_CloudAituberSetupJobRequest request;
    public int pointCost;
    public string vendorTaskId;
    public string vendorStatus;
    public RM_CloudAssetRef sourceImage;
    public RM_CloudAssetRef resultImage;
    public RM_CloudAssetRef resultAudio;
    public RM_CloudAssetRef resultVoiceModel;
    /// <summary>
    /// Only this result list is initialized; the single result refs default to null, so readers
    /// must check them.
    /// </summary>
    public List<RM_CloudAssetRef> resultVoicePreviews = new List<RM_CloudAssetRef>();
    public RM_CloudAssetRef voiceTrainCheckpoint;
    public RM_CloudGeneratedVideo resultVideo;
    public string createdAtIso;
    public string updatedAtIso;
    public string completedAtIso;
}

[Serializable]
public sealed class RM_CloudStreamChatMessage
{
    public string schemaVersion;
    // Backend が採番する一意 ID
    public string messageId;
    public string streamId;
    // Hub（Backend）側の IVS ChatMessage id
    public string ivsMessageId;
    // 送信要求の冪等キー
    public string requestId;
    public string userId;
    public string displayName;
    public string content;
    public string sendTimeIso;
    public string receivedAtIso;
    // IVS_CHAT
    public string source;
}
