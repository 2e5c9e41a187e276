/*
 * Plain serializable data classes with public fields that carry requests and responses between the
 * app and a cloud backend: chat messages, setup and generation jobs, asset uploads, identity
 * shots, legal terms, per-user AITuber configs and manual head-and-body placement. Asset upload
 * runs in three shapes: a prepare request listing local files, a response giving one upload target
 * per asset, and a batch result with one entry per file. A generation job embeds its own request,
 * task IDs, produced assets and placement state, so one job response gives the whole picture. Only
 * RM_AituberBodyMode and RM_ManualPlacement hold logic; everything else is fields and defaults.
 */
using System;
using System.Collections.Generic;

[Serializable]
public sealed class RM_CloudStreamChatMessageListResponse
{
    public bool ok;
    /// <summary>
    /// Field initializers like this one give a newly constructed instance an empty list instead of
    /// null, so code can iterate it without a null check.
    /// </summary>
    public List<RM_CloudStreamChatMessage> messages = new List<RM_CloudStreamChatMessage>();
}

[Serializable]
public sealed class RM_CloudAituberSetupJobResponse
{
    public bool ok;
    public RM_CloudAituberSetupJob job;
    public string error;
}

[Serializable]
public sealed class RM_CloudAituberSetupJobListResponse
{
    public bool ok;
    public string error;
    public List<RM_CloudAituberSetupJob> jobs = new List<RM_CloudAituberSetupJob>();
}

[Serializable]
public sealed class RM_CloudRunnerConfigResult
{
    public bool ok;
    /// <summary>
    /// statusCode and rawBody are kept next to the parsed config, so a failed call can still be
    /// reported when config is null.
    /// </summary>
    public long statusCode;
    public string rawBody;
    public string errorMessage;
    public RM_CloudRunnerConfig config;
}

[Serializable]
public sealed class RM_CloudAssetUploadPrepareRequest
{
    /// <summary>
    /// The default means every new prepare request carries this schema tag unless the caller
    /// overwrites it.
    /// </summary>
    public string schemaVersion = "origin.cloud-asset-upload.v1";
    public string requestedAtIso;
    public string aituberId;
    public List<RM_CloudAssetUploadRequestItem> assets = new List<RM_CloudAssetUploadRequestItem>();
}

[Serializable]
public sealed class RM_CloudAssetUploadRequestItem
{
    public string assetId;
    public string localPath;
    public string suggestedKey;
    public string fileName;
    public string contentType;
    /// <summary>
    /// Stored as a long so file sizes above the int range still fit.
    /// </summary>
    public long sizeBytes;
}

[Serializable]
public sealed class RM_CloudAssetUploadPrepareResponse
{
    public List<RM_CloudAssetUploadTarget> targets = new List<RM_CloudAssetUploadTarget>();
}

[Serializable]
public sealed class RM_CloudAssetUploadTarget
{
    public string assetId;
    public string localPath;
    public string uploadUrl;
    public string publicUrl;
    public string s3Key;
    /// <summary>
    /// A target built without an explicit method keeps PUT as its HTTP verb.
    /// </summary>
    public string method = "PUT";
    public string contentType;
    /// <summary>
    /// Headers are a list of name/value pairs rather than a dictionary, so the same header name can
    /// appear more than once.
    /// </summary>
    public List<RM_CloudHttpHeader> headers = new List<RM_CloudHttpHeader>();
}

[Serializable]
public sealed class RM_CloudHttpHeader
{
    public string name;
    public string value;
}

[Serializable]
public sealed class RM_CloudAssetUploadBatchResult
{
    public bool ok;
    /// <summary>
    /// Nothing in this class ties the three counts together; uploadedCount plus failedCount
    /// equalling requestedCount is not enforced here.
    /// </summary>
    public int requestedCount;
    public int uploadedCount;
    public int failedCount;
    public string errorMessage;
    public List<RM_CloudAssetUploadFileResult> files = new List<RM_CloudAssetUploadFileResult>();
}

[Serializable]
public sealed class RM_CloudAssetUploadFileResult
{
    public string assetId;
    public string localPath;
    public string s3Key;
    public string publicUrl;
    public bool ok;
    public long statusCode;
    public string errorMessage;
}

[Serializable]
public sealed class RM_CloudAppUser
{
    public string userId;
    public string authMode;
    public string supportId;
}

[Serializable]
public sealed class RM_CloudAppMeResponse
{
    public RM_CloudAppUser user;
}

[Serializable]
public sealed class RM_CloudIdentityShotRequest
{
    public string aituberId;
    /// <summary>
    /// The image travels inline as a data URI string, not as a separate upload.
    /// </summary>
    public string imageDataUri;
    public int specVersion;
}

[Serializable]
public sealed class RM_CloudIdentityShot
{
    public string aituberId;
    public int specVersion;
    public string capturedAtIso;
}

[Serializable]
public sealed class RM_CloudIdentityShotListResponse
{
    public bool ok;
    /// <summary>
    /// The list carries the required spec version next to each shot's own specVersion; nothing here
    /// compares them.
    /// </summary>
    public int requiredSpecVersion;
    public RM_CloudIdentityShot[] shots;
}

[Serializable]
public sealed class RM_CloudLegalTermsResponse
{
    public bool ok;
    public string requiredVersion;
    public string currentVersion;
    public string nextVersion;
    public string nextEffectiveAtIso;
}

[Serializable]
public sealed class RM_CloudLegalConsentRequest
{
    public string version;
    public string installId;
}

[Serializable]
public sealed class RM_CloudUserAituberConfig
{
    public string schemaVersion;
    public string userId;
    public string aituberId;
    public string label;
    public RM_CloudStreamingBundle bundle;
    /// <summary>
    /// The stored profile reuses the upsert request type, so the saved shape and the sent shape are
    /// the same fields.
    /// </summary>
    public RM_CloudAituberProfileUpsertRequest profile;
    public RM_CloudExpressionRegeneration expressionRegeneration;
    public string createdAtIso;
    public string updatedAtIso;
}

[Serializable]
public sealed class RM_CloudExpressionRegeneration
{
    public int version;
    public string reason;
    public string markedAtIso;
    public List<RM_CloudExpressionRegenerationFamily> families = new List<RM_CloudExpressionRegenerationFamily>();
}

[Serializable]
public sealed class RM_CloudExpressionRegenerationFamily
{
    public string key;
    public string label;
    public string prompt;
}

[Serializable]
public sealed class RM_CloudUserAituberConfigListResponse
{
    public List<RM_CloudUserAituberConfig> aitubers = new List<RM_CloudUserAituberConfig>();
}

[Serializable]
public sealed class RM_CloudUserAituberConfigResponse
{
    public bool ok;
    public RM_CloudUserAituberConfig config;
}

[Serializable]
public sealed class RM_CloudUserAituberConfigUpsertRequest
{
    public string aituberId;
    public string label;
    public RM_CloudStreamingBundle bundle;
    public RM_CloudAituberProfileUpsertRequest profile;
}

[Serializable]
public sealed class RM_CloudAituberProfileUpsertRequest
{
    public string aituberId;
    public string label;
    public string sourceAvatarId;
    public string localCharacterKey;
    public string systemPrompt;
    public string personality;
    public string speakingStyle;
    public string expressionPolicy;
    public string defaultExpressionKey;
    /// <summary>
    /// Starts empty; defaultExpressionKey is a separate string, and nothing here checks that it is
    /// one of these keys.
    /// </summary>
    public List<string> availableExpressionKeys = new List<string>();
}

[Serializable]
public sealed class RM_CloudUserStreamDraftCreateRequest
{
    public string message;
    public RM_CloudStreamingBundle bundle;
}

[Serializable]
public sealed class RM_CloudUserStreamDraftCreateResponse
{
    public bool ok;
    public string bundleId;
    public string streamId;
    public string error;
}

[Serializable]
public sealed class RM_CloudAituberGenerationModelOptions
{
    public string prompt;
    public bool moderation;
    /// <summary>
    /// These fields use snake_case, unlike the rest of the file, so their serialized keys come out
    /// in that form. The boolean processing flags default to true and moderation defaults to false.
    /// </summary>
    public bool should_texture = true;
    public bool enable_pbr = true;
    public bool should_remesh = true;
    public string model_type = "standard";
    public string symmetry_mode = "auto";
    public string topology = "triangle";
    /// <summary>
    /// Default target of 60000 polygons when the caller leaves it unset.
    /// </summary>
    public int target_polycount = 60000;
    public string pose_mode = "";
    public string ai_model = "latest";
    public bool image_enhancement = true;
    public bool remove_lighting = true;
}

[Serializable]
public sealed class RM_CloudAituberGenerationJobRequest
{
    public string aituberId;
    public string label;
    public string sourceImageDataUri;
    public RM_GenerationSourceView[] sourceViews;
    public string sourceFileName;
    public string sourceContentType;
    public string isolatedCharacterPrompt;
    public string characterSheetPrompt;
    public string characterSheetAiModel;
    /// <summary>
    /// All four pipeline flags default to true, so a request built with no further settings asks
    /// for the isolated image, the character sheet, the multi-image 3D path and a required sheet.
    /// </summary>
    public bool generateIsolatedCharacterImage = true;
    public bool generateCharacterSheet = true;
    public bool useMultiImageTo3D = true;
    public bool requireCharacterSheetFor3D = true;
    /// <summary>
    /// Default rig height of 1.7 metres.
    /// </summary>
    public float rigHeightMeters = 1.7f;
    public int expectedPointCost;
    /// <summary>
    /// modelOptions is non-null from construction, so callers can set its fields directly.
    /// </summary>
    public RM_CloudAituberGenerationModelOptions modelOptions = new RM_CloudAituberGenerationModelOptions();
    /// <summary>
    /// The default equals RM_AituberBodyMode.Full; RM_AituberBodyMode.IsBust is the check for the
    /// other value.
    /// </summary>
    public string bodyMode = "full";
    public string generationMode = "standard";
}

[Serializable]
public sealed class RM_GenerationSourceView
{
    public string view;
    public string imageDataUri;
}

public static class RM_AituberBodyMode
{
    public const string Full = "full";
    public const string Bust = "bust";

    /// <summary>
    /// Compares ordinally and ignores case: "BUST" and "Bust" both return true, while null or
    /// "full" return false.
    /// </summary>
    public static bool IsBust(string value)
    {
        return string.Equals(value, Bust, StringComparison.OrdinalIgnoreCase);
    }
}

[Serializable]
public sealed class RM_CloudRigStubInfo
{
    public string materialName;
    public float cutPlaneFraction;
    public bool armsAdded;
    public int stubVersion;
    public bool silhouetteCut;
}

[Serializable]
public sealed class RM_CloudRigValidation
{
    public bool ok;
    public int attempts;
    public string[] problems;
    public string checkedAtIso;
}

[Serializable]
public sealed class RM_CloudAituberGenerationJobTasks
{
    public string isolatedImageTaskId;
    public string characterSheetTaskId;
    public string modelTaskId;
    public string modelTaskType;
    public string rigTaskId;
}

[Serializable]
public sealed class RM_CloudAituberGenerationJobAssets
{
    public RM_CloudAssetRef sourceImage;
    public RM_CloudAssetRef isolatedImage;
    public List<RM_CloudAssetRef> characterSheetImages = new List<RM_CloudAssetRef>();
    public RM_CloudAssetRef generatedGlb;
    public RM_CloudAssetRef riggedGlb;
    public RM_CloudAssetRef riggedFbx;
    public RM_CloudAssetRef walkingFbx;
    public RM_CloudAssetRef thumbnail;
}

[Serializable]
public sealed class RM_CloudAituberGenerationMeshyUrls
{
    public string isolatedImageUrl;
    public List<string> characterSheetImageUrls = new List<string>();
    public string generatedGlbUrl;
    public string riggedGlbUrl;
    public string riggedFbxUrl;
    public string walkingFbxUrl;
}

[Serializable]
public sealed class RM_CloudAituberGenerationJob
{
    public string schemaVersion;
    public string jobId;
    public string userId;
    public string aituberId;
    public string label;
    public string status;
    public string stage;
    public string stageLabel;
    public int stageIndex;
    public int totalStages;
    public string vendorStatus;
    /// <summary>
    /// vendorProgress and overallProgress are separate floats, next to the stage position held in
    /// stageIndex and totalStages.
    /// </summary>
    public float vendorProgress;
    public float overallProgress;
    public int progressVersion;
    public string message;
    public string error;
    public int queuePosition;
    public RM_CloudAituberGenerationJobRequest request;
    public int pointCost;
    public RM_CloudAituberGenerationJobTasks tasks;
    public RM_CloudAituberGenerationJobAssets assets;
    public RM_CloudAituberGenerationMeshyUrls meshyUrls;
    public string reviewDecision;
    public RM_CloudUserAituberConfig createdConfig;
    public string createdAtIso;
    public string updatedAtIso;
    public string completedAtIso;
    /// <summary>
    /// Holds head-and-body placement state while a job is in that phase; see RM_ManualPlacement for
    /// the derived checks.
    /// </summary>
    public RM_ManualPlacement manualPlacement;
    public string stageStartedAtIso;
    public RM_GenerationSupportFailure supportFailure;
    public bool supportCanResume;
    public int supportRevision;
    public bool modelGenerationReady;
    /// <summary>
    /// A millisecond timestamp held in a long, since such values exceed the int range.
    /// </summary>
    public long meshySubmittedAtMilliseconds;
    /// <summary>
    /// Seconds as a double, so fractional delays fit.
    /// </summary>
    public double pollAfterSec;
    public RM_CloudAituberGenerationResult result;
    public RM_CloudAituberGenerationError lastError;
}

[Serializable]
public sealed class RM_CloudAituberGenerationResult
{
    public string characterId;
}

[Serializable]
public sealed class RM_CloudAituberGenerationError
{
    public string message;
}

[Serializable]
public sealed class RM_GenerationSupportFailure
{
    public string code;
    public string stage;
    public string message;
    public string atIso;
    public int repairVersion;
}

[Serializable]
public sealed class RM_GenerationSupportAction
{
    public string action;
    public string actionId;
    public int revision;
}

[Serializable]
public sealed class RM_CloudAituberGenerationJobResponse
{
    public bool ok;
    public RM_CloudAituberGenerationJob job;
    public string error;
}

[Serializable]
public sealed class RM_CloudAituberGenerationJobListResponse
{
    public bool ok;
    public List<RM_CloudAituberGenerationJob> jobs = new List<RM_CloudAituberGenerationJob>();
}

[Serializable]
public sealed class RM_CloudGenerationOptions
{
    public bool sourceViewsEnabled;
    public string[] sourceViewModes;
    public bool splitEnabled;
    public string splitMethod;
    public int splitPointCost;
    public bool chestBlendEnabled;
    public int chestBlendPointCost;
    public bool voiceChangerEnabled;
    public int voicePreviewPointCost;
    public int voiceTrainPointCost;
    /// <summary>
    /// These two default to true; every other flag in this class defaults to false.
    /// </summary>
    public bool standardFullEnabled = true;
    public bool splitResumeEnabled = true;
}

[Serializable]
public sealed class RM_ManualTransform
{
    public float x;
    public float y;
    public float z;
    public float rx;
    public float ry;
    public float rz;
    /// <summary>
    /// scale defaults to 1 while position and rotation default to 0, so a fresh transform means no
    /// offset, no rotation and no scaling.
    /// </summary>
    public float scale = 1f;
}

[Serializable]
public sealed class RM_ManualPlacement
{
    public bool headCutApplied;
    public int revision;
    public string phase;
    public string warning;
    public bool connectionBlocked;
    public RM_CloudAssetRef head;
    public RM_CloudAssetRef body;
    public RM_CloudAssetRef connected;
    /// <summary>
    /// pivot and neckCenter are bare float arrays; no length is enforced here.
    /// </summary>
    public float[] pivot;
    public float[] neckCenter;
    public float headHeight;
    public RM_ManualTransform transform;
    public RM_HeadCut headCut;
    public RM_HeadCut initialHeadCut;
    public RM_ManualPlacementFailure failure;
    public RM_GenerationInterruption interruption;

    /// <summary>
    /// True only when interruption exists and its reason has a non-blank character. A null
    /// interruption gives false through the null-conditional, and a reason of "  " also gives
    /// false.
    /// </summary>
    public bool IsInterrupted
    {
        get { return !string.IsNullOrWhiteSpace(interruption?.reason); }
    }

    /// <summary>
    /// connectionBlocked wins on its own; otherwise the result depends on failure carrying a
    /// non-blank code. Example: connectionBlocked false and failure.code "x" gives true, while a
    /// null failure gives false.
    /// </summary>
    public bool RequiresConnectionSupport
    {
        get
        {
            if (connectionBlocked) return true;
            return !string.IsNullOrWhiteSpace(failure?.code);
        }
    }
}

[Serializable]
public sealed class RM_GenerationInterruption
{
    public string reason;
    public string stage;
    public string atIso;
}

[Serializable]
public sealed class RM_ManualPlacementFailure
{
    public string code;
    public string stage;
    public int version;
}

[Serializable]
public sealed class RM_HeadCut
{
    public float height;
    public float depthOffset;
    /// <summary>
    /// width and depth default to 1 and height and depthOffset to 0.
    /// </summary>
    public float width = 1f;
    public float depth = 1f;
}

[Serializable]
public sealed class RM_ManualPlacementAction
{
    /// <summary>
    /// A placement action sends a revision and an actionId alongside the action name, the same
    /// three fields that RM_GenerationSupportAction carries.
    /// </summary>
    public int revision;
    public string actionId;
    public string action;
    public RM_ManualTransform transform;
    public RM_HeadCut headCut;
}
