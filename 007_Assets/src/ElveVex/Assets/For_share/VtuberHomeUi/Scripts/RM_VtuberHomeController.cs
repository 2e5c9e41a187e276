/*
 * A MonoBehaviour that drives the home screen: mode cards, entry modals, sign-in and sign-out, the
 * point balance, notices, language refresh, and the flow from character selection to a scene
 * change. Start initializes the home, the balance display and notices, then starts preset seeding
 * and the startup update gate in the background. Static events are subscribed in OnEnable,
 * InitializePointBalanceDisplay and InitializeNotices, and removed in OnDisable and OnDestroy. A
 * selection flows through OpenSelectedCharacterAsync, which fetches cloud files when needed, into
 * _pendingCharacter; PreparePendingCharacter validates it, and the Load...WithPreparedCharacter
 * methods consume _preparedCharacterReady and change scene. Title helpers hide machine-looking
 * labels so lists show either a user name or a numbered fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// VTuber ホーム画面。モデル生成/設定・配信の入口、ログイン、ポイント残高、お知らせを扱う。
/// </summary>
public sealed partial class RM_VtuberHomeController : MonoBehaviour
{
    /// <summary>
    /// The scene constants must match Co_SceneManager.SceneName member names for
    /// TryResolveSceneName to succeed.
    /// </summary>
    private const string NewModelCreateSceneName = "VTuberModelCreate";
    private const string StreamingSceneName = "VTuberStreamingRuntime";
    private const string RuntimeUiFontResourcePath = "Fonts & Materials/irohamaru-Medium SDF";

    [Header("Buttons")]
    [SerializeField] private Button modelSetupButton;
    [SerializeField] private Button streamingButton;

    [Header("Visuals")]
    [SerializeField] private Image modelSetupCardBackground;
    [SerializeField] private Image streamingCardBackground;
    [SerializeField] private TMP_Text modelSetupButtonLabel;
    [SerializeField] private TMP_Text streamingButtonLabel;
    [SerializeField] private TMP_Text statusText;

    [Header("Modal")]
    [SerializeField] private RM_AituberModalWindow modalWindow;
    [SerializeField] private Sprite newModelIcon;
    [SerializeField] private Sprite savedModelIcon;
    [SerializeField] private Sprite characterIcon;

    [Header("Shop")]
    [SerializeField] private TMP_Text pointBalanceText;
    [SerializeField] private RM_SteamShopController shopController;

    [Header("Account")]
    [SerializeField] private Button accountButton;
    [SerializeField] private TMP_Text accountButtonLabel;

    [Header("オプション")]
    [SerializeField] private Button optionsButton;
    [SerializeField] private RM_HomeOptionsPanel optionsPanel;

    [Header("お知らせ")]
    [SerializeField] private Button noticeButton;
    [SerializeField] private GameObject noticeBadge;
    [SerializeField] private RM_HomeNoticePanel noticePanel;

    [Header("言語")]
    [SerializeField] private Button languageButton;
    [SerializeField] private RM_LanguagePanel languagePanel;

    [Header("お問い合わせ")]
    [SerializeField] private Button contactButton;

    [Header("Card Colors")]
    [SerializeField] private Color idleCardColor = new Color32(255, 255, 255, 242);

    /// <summary>
    /// The number of list items ShowListIncrementallyAsync adds per frame.
    /// </summary>
    private const int ListItemsPerFrame = 4;

    /// <summary>
    /// A label that starts with any of these, ignoring case, counts as machine-generated and is
    /// hidden from titles.
    /// </summary>
    private static readonly string[] MachineLabelPrefixes =
    {
        "aituber_", "avatar_", "gen_", "ig_", "meshy_", "rigged_", "walking_", "idle_",
        "generated_", "source", "thumbnail", "character_", "task_"
    };

    /// <summary>
    /// Keyed by full file path with OrdinalIgnoreCase, so paths that differ only in case share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, ThumbnailCacheEntry> _thumbnailCache =
        new Dictionary<string, ThumbnailCacheEntry>(StringComparer.OrdinalIgnoreCase);

    private CancellationTokenSource _thumbnailLoadCts;
    private List<RM_MeshySave.CreatedCharacter> _characterSnapshot;
    private bool _characterListManageMode;
    private bool _characterListAllowDelete;
    /// <summary>
    /// Set by ShowCharacterSelectionWindow, and invoked after a rename, a delete or preset seeding
    /// to rebuild the current list.
    /// </summary>
    private Action _characterListReopen;
    private GameObject _renamePopup;
    private TMP_InputField _renameInput;
    private TMP_FontAsset _cachedRuntimeFont;
    private RM_MeshySave.CreatedCharacter _renameTarget;
    private HomeMode _currentMode;
    private RM_MeshySave.CreatedCharacter _pendingCharacter;
    /// <summary>
    /// Set by PreparePendingCharacter and consumed by the two Load...WithPreparedCharacter methods,
    /// each of which resets it before loading.
    /// </summary>
    private bool _preparedCharacterReady;
    private bool _isCharacterListOpening;
    /// <summary>
    /// Bumped for each list request; async work compares its captured copy to detect that it has
    /// been superseded.
    /// </summary>
    private int _characterListRequestVersion;

    private const string LastExportDirectoryPrefsKey = "RM_LastExportDirectory";
    private const string VrmAuthorPrefsKey = "RM_VrmPublicAuthor";

    private GameObject _vrmAuthorPopup;
    private TMP_InputField _vrmAuthorInput;
    private TMP_Text _vrmAuthorError;
    private RM_MeshySave.CreatedCharacter _vrmExportTarget;

    /// <summary>
    /// Removing before adding keeps a single subscription across repeated enables.
    /// </summary>
    private void OnEnable()
    {
        RM_Locale.Changed -= HandleLanguageChanged;
        RM_Locale.Changed += HandleLanguageChanged;
    }

    private void OnDisable()
    {
        RM_Locale.Changed -= HandleLanguageChanged;
    }

    /// <summary>
    /// Re-applies localized texts: SetMode rewrites card labels and status, then the account label
    /// and the balance, using -1 when no balance is known.
    /// </summary>
    private void HandleLanguageChanged(RM_Language language)
    {
        SetMode(_currentMode);
        UpdateAccountButton();
        UpdatePointBalanceText(RM_PointWallet.HasBalance ? RM_PointWallet.Balance : -1);
    }

    public void OpenLanguagePanel()
    {
        if (languagePanel == null)
        {
            SetStatus(RM_Loc.T("言語設定のウィンドウが未接続です。"));
            return;
        }

        languagePanel.Open();
    }

    /// <summary>
    /// The two background tasks run without being awaited, so the home screen is usable before they
    /// finish.
    /// </summary>
    private void Start()
    {
        InitializeHome();
        InitializePointBalanceDisplay();
        InitializeNotices();
        SeedBundledPresetCharacterAsync().Forget();
        RunStartupGateAndChecksAsync().Forget();
    }

    /// <summary>
    /// The native runtime check runs only after the update gate completes; cancellation skips it.
    /// </summary>
    private async UniTaskVoid RunStartupGateAndChecksAsync()
    {
        try
        {
            await RM_AppUpdateService.RunStartupUpdateGateAsync(this.GetCancellationTokenOnDestroy());
        }
        catch (OperationCanceledException)
        {
            return;
        }

        RM_NativeRuntimeCheck.NotifyIfMissing(false);
    }

    /// <summary>
    /// Reopens the list only when seeding actually added the preset, so a list that is already open
    /// picks it up.
    /// </summary>
    private async UniTaskVoid SeedBundledPresetCharacterAsync()
    {
        try
        {
            RM_PresetCharacterSeeder.SeedResult result =
                await RM_PresetCharacterSeeder.EnsureSeededAsync(this.GetCancellationTokenOnDestroy());
            if (result == RM_PresetCharacterSeeder.SeedResult.Seeded)
            {
                _characterListReopen?.Invoke();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            Debug.LogWarning($"[VTuberHome] お試しキャラの展開に失敗しました: {error.Message}");
        }
    }

    /// <summary>
    /// Removes the static event handlers so the static delegates stop referencing this destroyed
    /// component, then stops thumbnail loading and destroys the cached textures and sprites.
    /// </summary>
    private void OnDestroy()
    {
        RM_PointWallet.BalanceUpdated -= HandlePointBalanceUpdated;
        RM_CognitoAuthSession.OnAuthStateChanged -= UpdateAccountButton;
        RM_NoticeService.Updated -= UpdateNoticeBadge;
        CancelThumbnailLoading();
        ReleaseThumbnailCache();
    }

    /// <summary>
    /// Prepares user data, styles button labels on the canvas, repairs the local character list and
    /// starts in model-setup mode.
    /// </summary>
    public void InitializeHome()
    {
        EnsureUserDataReady();
        ApplyButtonTextStyleToCanvas();
        RM_MeshySave.RepairLocalCreatedCharacterList();
        SetModelSetupMode();
    }

    public void EnsureUserDataReady()
    {
        RM_MeshySave.EnsureUserDataReady();
    }

    public void SetModelSetupMode()
    {
        SetMode(HomeMode.ModelSetup);
    }

    public void SetStreamingMode()
    {
        SetMode(HomeMode.Streaming);
    }

    public void ShowModelSetupEntryWindow()
    {
        SetModelSetupMode();
        OpenModelSetupEntryModal();
    }

    /// <summary>
    /// Cancels thumbnail loading because the modal content is replaced. The three choices lead to
    /// new creation, resuming a server-side job, or the saved list.
    /// </summary>
    public void OpenModelSetupEntryModal()
    {
        CancelThumbnailLoading();
        if (modalWindow == null)
        {
            SetStatus(RM_Loc.T("モデル生成/設定 の入口ウィンドウが未接続です。"));
            return;
        }

        modalWindow.ShowChoice(
            RM_Loc.T("モデル生成/設定"),
            RM_Loc.T("新しくキャラを作るか、保存済みキャラから再開するかを選んでください。"),
            new[]
            {
                new RM_AituberModalWindow.ModalAction
                {
                    title = RM_Loc.T("新規作成"),
                    detail = RM_Loc.T("画像選択から3D生成、表情生成、配信設定、動画生成へ進みます。"),
                    icon = newModelIcon,
                    onClick = () => LoadNewModelCreateScene()
                },
                new RM_AituberModalWindow.ModalAction
                {
                    title = RM_Loc.T("生成途中から再開"),
                    detail = RM_Loc.T("サーバーに保存した生成・頭の調整・確認待ちを続けます。"),
                    icon = savedModelIcon,
                    onClick = () => OpenPendingGenerationJobsAsync().Forget()
                },
                new RM_AituberModalWindow.ModalAction
                {
                    title = RM_Loc.T("保存済み選択"),
                    detail = RM_Loc.T("過去に作成したキャラを画像付き一覧から選びます。"),
                    icon = savedModelIcon,
                    onClick = OpenSavedCharacterList
                }
            });
    }

    /// <summary>
    /// Requires sign-in. It keeps jobs that have an id and one of six in-progress statuses and
    /// sorts them by createdAtIso in ordinal string order, which matches time order only when every
    /// stamp has the same format and offset. Each detail is "local time · stage". The "waiting"
    /// badge appears only for AwaitingSupport jobs that cannot resume. The overlay is hidden in
    /// every case.
    /// </summary>
    private async UniTask OpenPendingGenerationJobsAsync()
    {
        if (!RM_SignInGate.EnsureSignedIn(RM_Loc.T("生成途中から再開")))
        {
            return;
        }

        RM_CloudStreamingApiConfig config = BuildPointWalletApiConfig();
        Co_GenerationOverlay.ShowGlobal(RM_Loc.T("読み込み中"), RM_Loc.T("保存済みの生成状態を取得しています…"));
        try
        {
            var response = await RM_CloudAituberGenerationService.ListGenerationJobsAsync(
                config, this.GetCancellationTokenOnDestroy());
            List<RM_AituberModalWindow.ListItem> items = (response.jobs ?? new List<RM_CloudAituberGenerationJob>())
                .Where(job => job != null
                              && !string.IsNullOrWhiteSpace(job.jobId)
                              && (job.status == "Queued"
                                  || job.status == "Running"
                                  || job.status == "AwaitingSupport"
                                  || job.status == "AwaitingAdjustment"
                                  || job.status == "AwaitingConnection"
                                  || job.status == "AwaitingReview"))
                .OrderByDescending(job => job.createdAtIso, StringComparer.Ordinal)
                .Select(job => new RM_AituberModalWindow.ListItem
                {
                    title = string.IsNullOrWhiteSpace(job.label) ? RM_Loc.T("生成途中のキャラ") : job.label,
                    detail = (DateTime.TryParse(job.createdAtIso, CultureInfo.InvariantCulture,
                                 DateTimeStyles.RoundtripKind, out DateTime created)
                                 ? created.ToLocalTime().ToString("yyyy/MM/dd HH:mm") + " · "
                                 : string.Empty)
                             + (job.status == "AwaitingSupport"
                                 ? RM_Loc.T("一時保存済み・問い合わせ待ち")
                                 : RM_Loc.TServerLabel(job.stageLabel)),
                    badgeText = job.status == "AwaitingSupport" && !job.supportCanResume
                        ? RM_Loc.T("対応待ち")
                        : RM_Loc.T("再開可能"),
                    thumbnail = savedModelIcon,
                    thumbnailIsPlaceholder = true,
                    onSelect = () => ResumeSavedGeneration(job)
                })
                .ToList();

            modalWindow.ShowList(
                RM_Loc.T("生成途中から再開"),
                RM_Loc.T("新しい順に表示しています。保存したモデルと配置から続けます。"),
                items,
                RM_Loc.T("再開待ちの生成はありません。"),
                OpenModelSetupEntryModal);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Every non-cancellation error leads to the same retry message, with a back action to
            // the entry modal.
            modalWindow.ShowMessage(
                RM_Loc.T("生成状態を取得できません"),
                RM_Loc.T("通信を確認して、もう一度開いてください。"),
                RM_Loc.T("サーバーのモデルと配置は削除していません。"),
                OpenModelSetupEntryModal);
        }
        finally
        {
            Co_GenerationOverlay.HideGlobal();
        }
    }

    /// <summary>
    /// Reuses the stored checkpoint only when its task id equals the job id, otherwise starts a new
    /// one. It records the queued cloud stage and the job id, saves the checkpoint, and clears any
    /// pending character before loading the create scene.
    /// </summary>
    private void ResumeSavedGeneration(RM_CloudAituberGenerationJob job)
    {
        RM_MeshySave.OneClickCheckpoint checkpoint = RM_MeshySave.GetOneClickCheckpoint();
        if (checkpoint?.generationTaskId != job.jobId)
        {
            checkpoint = new RM_MeshySave.OneClickCheckpoint();
        }

        checkpoint.stage = "CLOUD_GENERATION_QUEUED";
        checkpoint.generationTaskType = "backend-aituber-generation";
        checkpoint.generationTaskId = job.jobId;
        checkpoint.createdAtIso = job.createdAtIso;
        RM_MeshySave.SaveOneClickCheckpoint(checkpoint);
        RM_MeshySave.ClearPendingCreatedCharacter();
        TryLoadScene(
            NewModelCreateSceneName,
            RM_Loc.T("生成途中から再開"),
            RM_Loc.T("再開画面を開けませんでした。途中データは保存されています。"),
            OpenModelSetupEntryModal);
    }

    public void ShowStreamingCharactersWindow()
    {
        SetStreamingMode();
        OpenStreamingCharacterList();
    }

    /// <summary>
    /// Manage mode is on and delete is off, so export and delete are not offered, and there is no
    /// back action.
    /// </summary>
    public void OpenStreamingCharacterList()
    {
        if (modalWindow == null)
        {
            SetStatus(RM_Loc.T("配信モード の入口ウィンドウが未接続です。"));
            return;
        }

        ShowCharacterSelectionWindow(
            RM_Loc.T("配信するキャラを選択"),
            RM_Loc.T("配信画面へ持ち込む保存済みキャラを選んでください。名前の変更もここで行えます。"),
            RM_Loc.T("配信に使える保存済みキャラがありません。先にモデル生成/設定でキャラを作成してください。"),
            null,
            SelectStreamingCharacter,
            true,
            false);
    }

    public void ShowSavedCharactersWindow()
    {
        OpenSavedCharacterList();
    }

    /// <summary>
    /// Manage mode and delete are both on; back returns to the entry modal.
    /// </summary>
    public void OpenSavedCharacterList()
    {
        if (modalWindow == null)
        {
            return;
        }

        ShowCharacterSelectionWindow(
            RM_Loc.T("保存済みキャラ"),
            RM_Loc.T("再開したいキャラを選んでください。名前の変更・削除もここで行えます。"),
            RM_Loc.T("保存済みキャラがありません。新規作成からキャラを生成してください。"),
            OpenModelSetupEntryModal,
            SelectSavedCharacter,
            true,
            true);
    }

    /// <summary>
    /// Clears the pending character, the checkpoint and the generated input before the create scene
    /// loads.
    /// </summary>
    public bool LoadNewModelCreateScene()
    {
        RM_MeshySave.ClearPendingCreatedCharacter();
        RM_MeshySave.ClearOneClickCheckpoint();
        RM_MeshySave.ClearGeneratedCharacterInput();
        return TryLoadScene(
            NewModelCreateSceneName,
            RM_Loc.T("新規作成"),
            RM_Loc.T("新規作成画面への遷移に失敗しました。Build Settings を確認してください。"),
            ShowModelSetupEntryWindow);
    }

    public void OpenShop()
    {
        if (shopController == null)
        {
            SetStatus(RM_Loc.T("ショップのウィンドウが未接続です。"));
            return;
        }

        // The sign-in gate runs before the shop opens.
        if (!RM_SignInGate.EnsureSignedIn(RM_Loc.T("ポイントの購入")))
        {
            return;
        }

        shopController.Open();
    }

    public void ShowOptionsPanel()
    {
        if (optionsPanel == null)
        {
            SetStatus(RM_Loc.T("オプションのウィンドウが未接続です。"));
            return;
        }

        optionsPanel.Open();
    }

    public void ShowNoticePanel()
    {
        if (noticePanel == null)
        {
            SetStatus(RM_Loc.T("お知らせのウィンドウが未接続です。"));
            return;
        }

        noticePanel.Open();
    }

    public void OpenContactForm()
    {
        RM_ContactLink.Open("home");
    }

    /// <summary>
    /// Subscribes once, shows the current badge state, then refreshes in the background.
    /// </summary>
    private void InitializeNotices()
    {
        RM_NoticeService.Updated -= UpdateNoticeBadge;
        RM_NoticeService.Updated += UpdateNoticeBadge;
        UpdateNoticeBadge();
        RM_NoticeService.RefreshAsync(this.GetCancellationTokenOnDestroy(), false).Forget();
    }

    private void UpdateNoticeBadge()
    {
        if (noticeBadge == null)
        {
            return;
        }

        noticeBadge.SetActive(RM_NoticeService.HasUnread);
    }

    public void ToggleAccountSignIn()
    {
        ToggleAccountSignInAsync(this.GetCancellationTokenOnDestroy()).Forget();
    }

    /// <summary>
    /// Signs out when signed in. Otherwise it disables the button, runs the browser sign-in, the
    /// optional account link when CanLink is true, a wallet refresh and the support id. The finally
    /// block re-enables the button and refreshes its label on every path, early returns included.
    /// </summary>
    private async UniTaskVoid ToggleAccountSignInAsync(CancellationToken ct)
    {
        if (!RM_CognitoAuthSession.IsConfigured)
        {
            SetStatus(RM_Loc.T("ログイン設定がありません。CloudStreamingSettings の Cognito 設定を確認してください。"));
            return;
        }

        try
        {
            if (RM_CognitoAuthSession.IsSignedIn)
            {
                RM_CognitoAuthSession.SignOut(true);
                RM_SignInGate.HandleSignedOut();
                SetStatus(RM_Loc.T("ログアウトしました。"));
                // -1 makes UpdatePointBalanceText show the signed-out text.
                UpdatePointBalanceText(-1);
                UpdateAccountButton();
                return;
            }

            SetAccountButtonInteractable(false);
            SetStatus(RM_Loc.T("ブラウザでログインしてください…"));
            RM_CloudStreamingApiConfig config = BuildPointWalletApiConfig();
            if (config == null || string.IsNullOrWhiteSpace(config.baseUrl))
            {
                SetStatus(RM_Loc.T("Backend の接続設定がありません。CloudStreamingSettings の apiBaseUrl を確認してください。"));
                return;
            }

            if (!await RM_CognitoAuthSession.SignInAsync(config, ct))
            {
                SetStatus(RM_Loc.T("ログインを完了できませんでした。もう一度お試しください。"));
                return;
            }

            SetStatus(RM_Loc.T("ログインしました。"));
            if (RM_SteamAuthSession.CanLink)
            {
                await RM_SteamAuthSession.TryLinkAsync(config, ct);
            }

            await RM_PointWallet.RefreshAsync(config, ct);
            await RM_SupportId.EnsureAsync(config, ct);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            Debug.LogWarning($"[VTuberHome] ログイン処理に失敗しました: {error.Message}");
            SetStatus(RM_Loc.T("ログイン処理でエラーが発生しました。"));
        }
        finally
        {
            SetAccountButtonInteractable(true);
            UpdateAccountButton();
        }
    }

    /// <summary>
    /// The button is hidden entirely when auth is not configured.
    /// </summary>
    private void UpdateAccountButton()
    {
        if (accountButtonLabel != null)
        {
            accountButtonLabel.text = RM_CognitoAuthSession.IsSignedIn ? RM_Loc.T("ログアウト") : RM_Loc.T("ログイン");
        }

        if (accountButton != null)
        {
            accountButton.gameObject.SetActive(RM_CognitoAuthSession.IsConfigured);
        }
    }

    private void SetAccountButtonInteractable(bool interactable)
    {
        if (accountButton != null)
        {
            accountButton.interactable = interactable;
        }
    }

    /// <summary>
    /// Both steps must run in this order; the load returns false when preparation failed.
    /// </summary>
    public void SelectPendingSavedCharacter()
    {
        PrepareSelectedCharacterForModelCreate();
        LoadModelCreateSceneWithPreparedCharacter();
    }

    public void SelectPendingStreamingCharacter()
    {
        PrepareSelectedCharacterForStreaming();
        LoadStreamingSceneWithPreparedCharacter();
    }

    public void PrepareSelectedCharacterForModelCreate()
    {
        TryPrepareSelectedCharacterForModelCreate(out _);
    }

    public bool TryPrepareSelectedCharacterForModelCreate(out string title)
    {
        return PreparePendingCharacter(RM_Loc.T("保存済みキャラを開けません"), ShowSavedCharactersWindow, out title);
    }

    public void PrepareSelectedCharacterForStreaming()
    {
        TryPrepareSelectedCharacterForStreaming(out _);
    }

    public bool TryPrepareSelectedCharacterForStreaming(out string title)
    {
        return PreparePendingCharacter(RM_Loc.T("配信キャラを開けません"), ShowStreamingCharactersWindow, out title);
    }

    public bool LoadModelCreateSceneWithPreparedCharacter()
    {
        if (!_preparedCharacterReady)
        {
            return false;
        }

        _preparedCharacterReady = false;
        return TryLoadScene(
            NewModelCreateSceneName,
            RM_Loc.T("保存済みキャラを開けません"),
            RM_Loc.T("保存済みキャラ画面への遷移に失敗しました。Build Settings を確認してください。"),
            ShowSavedCharactersWindow,
            true);
    }

    public bool LoadStreamingSceneWithPreparedCharacter()
    {
        if (!_preparedCharacterReady)
        {
            return false;
        }

        _preparedCharacterReady = false;
        return TryLoadScene(
            StreamingSceneName,
            RM_Loc.T("配信画面を開けません"),
            RM_Loc.T("配信画面への遷移に失敗しました。Build Settings を確認してください。"),
            ShowStreamingCharactersWindow,
            true);
    }

    private void SelectSavedCharacter(RM_MeshySave.CreatedCharacter character)
    {
        OpenSelectedCharacterAsync(character, false).Forget();
    }

    private void SelectStreamingCharacter(RM_MeshySave.CreatedCharacter character)
    {
        OpenSelectedCharacterAsync(character, true).Forget();
    }

    /// <summary>
    /// Stops on a null character or a failed fetch. The resolved object, which may be a new
    /// downloaded instance, becomes the pending character.
    /// </summary>
    private async UniTaskVoid OpenSelectedCharacterAsync(RM_MeshySave.CreatedCharacter character, bool forStreaming)
    {
        if (character == null)
        {
            return;
        }

        RM_MeshySave.CreatedCharacter resolved = await EnsureCharacterLocalFilesAsync(character, forStreaming);
        if (resolved == null)
        {
            return;
        }

        _pendingCharacter = resolved;
        if (forStreaming)
        {
            SelectPendingStreamingCharacter();
        }
        else
        {
            SelectPendingSavedCharacter();
        }
    }

    /// <summary>
    /// Returns the character unchanged when its path is empty or the file exists; an empty path
    /// then fails the availability check in PreparePendingCharacter. Otherwise it requires the app
    /// API, downloads, verifies the new path exists and upserts the result into the local save.
    /// Failures show a message and return null, and cancellation returns null silently.
    /// </summary>
    private async UniTask<RM_MeshySave.CreatedCharacter> EnsureCharacterLocalFilesAsync(
        RM_MeshySave.CreatedCharacter character,
        bool forStreaming)
    {
        string path = ResolveCharacterPath(character);
        if (string.IsNullOrWhiteSpace(path) || File.Exists(path))
        {
            return character;
        }

        string title = BuildCharacterTitle(character);
        string errorTitle = forStreaming ? RM_Loc.T("配信キャラを開けません") : RM_Loc.T("保存済みキャラを開けません");
        Action onBack = forStreaming ? (Action)ShowStreamingCharactersWindow : ShowSavedCharactersWindow;
        if (!RM_CloudAituberCharacterService.CanUseAppApi(BuildPointWalletApiConfig()))
        {
            ShowCharacterOpenError(
                errorTitle,
                title,
                RM_Loc.T("このキャラの実体はクラウドにあります。ログインしてから、もう一度選んでください。"),
                onBack,
                RM_Loc.T("クラウドのキャラを開くにはログインが必要です。"));
            return null;
        }

        Co_GenerationOverlay.ShowGlobal(RM_Loc.T("読み込み中"), RM_Loc.T("保存済みキャラをクラウドから取得しています…"));
        System.Diagnostics.Stopwatch downloadWatch = System.Diagnostics.Stopwatch.StartNew();
        // 署名付きURLのクエリはログに残さない。
        string loggedPath = path.Split('?')[0];
        Debug.Log($"[VTuberHome] クラウド実体の取得を開始します。aituberId={(string.IsNullOrWhiteSpace(character.aituberId) ? "-" : character.aituberId)} path={loggedPath}");
        try
        {
            RM_MeshySave.CreatedCharacter downloaded = await RM_CloudAituberCharacterService.EnsureLocalFilesAsync(
                character, this.GetCancellationTokenOnDestroy());
            Debug.Log($"[VTuberHome] クラウド実体の取得が終わりました。elapsedMs={downloadWatch.ElapsedMilliseconds} rigged={downloaded?.rigged} gen={downloaded?.gen}");
            string downloadedPath = ResolveCharacterPath(downloaded);
            if (downloaded == null || string.IsNullOrWhiteSpace(downloadedPath) || !File.Exists(downloadedPath))
            {
                ShowCharacterOpenError(
                    errorTitle,
                    title,
                    RM_Loc.T("クラウドからモデルを取得できませんでした。通信環境を確認して、もう一度お試しください。"),
                    onBack,
                    RM_Loc.T("クラウドからキャラを取得できませんでした。"));
                return null;
            }

            RM_MeshySave.UpsertCreatedCharacter(downloaded);
            return downloaded;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception error)
        {
            Debug.LogWarning($"[VTuberHome] クラウドからのキャラ取得に失敗しました: {error.Message}");
            ShowCharacterOpenError(
                errorTitle,
                title,
                RM_Loc.T("クラウドからモデルを取得できませんでした。通信環境を確認して、もう一度お試しください。"),
                onBack,
                RM_Loc.T("クラウドからキャラを取得できませんでした。"));
            return null;
        }
        finally
        {
            Co_GenerationOverlay.HideGlobal();
        }
    }

    private void ShowCharacterOpenError(string errorTitle, string body, string status, Action onBack, string homeStatus)
    {
        if (modalWindow != null)
        {
            modalWindow.ShowMessage(errorTitle, body, status, onBack);
        }

        SetStatus(homeStatus);
    }

    /// <summary>
    /// Both cards get the idle color and the same label; only the status text depends on the mode.
    /// </summary>
    private void SetMode(HomeMode mode)
    {
        _currentMode = mode;
        if (modelSetupCardBackground != null)
        {
            modelSetupCardBackground.color = idleCardColor;
        }

        if (streamingCardBackground != null)
        {
            streamingCardBackground.color = idleCardColor;
        }

        if (modelSetupButtonLabel != null)
        {
            modelSetupButtonLabel.text = RM_Loc.T("このモードへ");
        }

        if (streamingButtonLabel != null)
        {
            streamingButtonLabel.text = RM_Loc.T("このモードへ");
        }

        if (statusText != null)
        {
            switch (mode)
            {
                case HomeMode.ModelSetup:
                    statusText.text = RM_Loc.T("モデル生成/設定 モードです。3D生成、表情生成、配信設定、動画生成の導線をここから開始します。");
                    break;
                case HomeMode.Streaming:
                    statusText.text = RM_Loc.T("配信 モードです。保存済みキャラを選ぶと配信画面が開き、マイクで話して動かせます。");
                    break;
                default:
                    statusText.text = RM_Loc.T("モードを選択してください。");
                    break;
            }
        }

        Debug.Log($"[VTuberHome] mode={_currentMode}");
    }

    /// <summary>
    /// Uses the parent Canvas, or else the first Canvas found in the scene.
    /// </summary>
    private void ApplyButtonTextStyleToCanvas()
    {
        Canvas canvas = GetComponentInParent<Canvas>(true);
        if (canvas == null)
        {
            canvas = FindFirstObjectByType<Canvas>();
        }

        if (canvas != null)
        {
            RM_UiTextAutoSize.ApplyButtonLabelsRecursively(canvas.gameObject);
        }
    }

    private void SetStatus(string message)
    {
        if (statusText != null)
        {
            statusText.text = message;
        }
    }

    /// <summary>
    /// Shows the known balance, or -1 when none is known, updates the account button, then
    /// refreshes in the background.
    /// </summary>
    private void InitializePointBalanceDisplay()
    {
        RM_PointWallet.BalanceUpdated += HandlePointBalanceUpdated;
        RM_CognitoAuthSession.OnAuthStateChanged -= UpdateAccountButton;
        RM_CognitoAuthSession.OnAuthStateChanged += UpdateAccountButton;
        UpdatePointBalanceText(RM_PointWallet.HasBalance ? RM_PointWallet.Balance : -1);
        UpdateAccountButton();
        RefreshPointWalletAsync(this.GetCancellationTokenOnDestroy()).Forget();
    }

    /// <summary>
    /// Needs a config with a baseUrl. Only cancellation is caught here.
    /// </summary>
    private async UniTaskVoid RefreshPointWalletAsync(CancellationToken ct)
    {
        try
        {
            RM_CloudStreamingApiConfig config = BuildPointWalletApiConfig();
            if (config == null || string.IsNullOrWhiteSpace(config.baseUrl))
            {
                return;
            }

            await RM_CognitoAuthSession.EnsureSessionAsync(config, ct);
            UpdateAccountButton();
            await RM_PointWallet.RefreshAsync(config, ct);
            await RM_SupportId.EnsureAsync(config, ct);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Loads the settings on every call and returns null when they are missing.
    /// </summary>
    private static RM_CloudStreamingApiConfig BuildPointWalletApiConfig()
    {
        RM_CloudStreamingSettings settings = RM_CloudStreamingSettings.Load();
        return settings != null ? settings.BuildApiConfig() : null;
    }

    private void HandlePointBalanceUpdated(int balance)
    {
        UpdatePointBalanceText(balance);
    }

    /// <summary>
    /// A balance of 0 or more is shown as a number with group separators, so 0 is shown as a real
    /// balance. A negative value shows a dash when signed in, otherwise a sign-in prompt.
    /// </summary>
    private void UpdatePointBalanceText(int balance)
    {
        if (pointBalanceText == null)
        {
            return;
        }

        pointBalanceText.text = balance >= 0
            ? RM_Loc.T("ポイント: {0:N0} pt", balance)
            : RM_SignInGate.IsSignedIn
                ? RM_Loc.T("ポイント: —")
                : RM_Loc.T("ログインが必要");
    }

    /// <summary>
    /// Uses the user label, or else the 1-based position in the snapshot (index 0 shows as 1), or
    /// else an unnamed title when the character is not in the snapshot.
    /// </summary>
    private string BuildCharacterTitle(RM_MeshySave.CreatedCharacter character)
    {
        string label = GetUserAssignedLabel(character);
        if (!string.IsNullOrEmpty(label))
        {
            return label;
        }

        int index = IndexInCharacterSnapshot(character);
        if (index < 0)
        {
            return RM_Loc.T("名前未設定");
        }

        return RM_Loc.T("キャラ {0}", (index + 1).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Returns empty when the label is blank, equals the aituberId, equals the file stem of any
    /// asset path, or looks machine-generated. For example, "rigged_abc" is hidden, and "Elly" is
    /// hidden when gen is "models/Elly.glb".
    /// </summary>
    private static string GetUserAssignedLabel(RM_MeshySave.CreatedCharacter character)
    {
        string label = character?.label?.Trim();
        if (string.IsNullOrEmpty(label))
        {
            return string.Empty;
        }

        if (string.Equals(label, character.aituberId?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        foreach (string assetPath in EnumerateCharacterAssetPaths(character))
        {
            if (string.Equals(label, ExtractFileStem(assetPath), StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
        }

        return LooksLikeMachineGeneratedLabel(label) ? string.Empty : label;
    }

    /// <summary>
    /// Uses three rules: a known prefix; 12 or more characters that are all hex, such as
    /// "0a1b2c3d4e5f"; or 8 digits followed by '_', such as "12345678_name".
    /// </summary>
    private static bool LooksLikeMachineGeneratedLabel(string label)
    {
        foreach (string prefix in MachineLabelPrefixes)
        {
            if (label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        if (label.Length >= 12 && IsHexOnly(label))
        {
            return true;
        }

        return label.Length >= 9 && IsAsciiDigits(label, 0, 8) && label[8] == '_';
    }

    /// <summary>
    /// Uri.IsHexDigit accepts 0-9, a-f and A-F.
    /// </summary>
    private static bool IsHexOnly(string value)
    {
        foreach (char ch in value)
        {
            if (!Uri.IsHexDigit(ch))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The caller must make sure that start plus length is within the string; the only caller
    /// checks Length &gt;= 9 first.
    /// </summary>
    private static bool IsAsciiDigits(string value, int start, int length)
    {
        for (int i = start; i < start + length; i++)
        {
            if (value[i] < '0' || value[i] > '9')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Null paths are yielded too, and ExtractFileStem turns them into empty strings that never
    /// match a non-empty label.
    /// </summary>
    private static IEnumerable<string> EnumerateCharacterAssetPaths(RM_MeshySave.CreatedCharacter character)
    {
        if (character == null)
        {
            yield break;
        }

        yield return character.gen;
        yield return character.rigged;
        yield return character.merged;
        yield return character.sourceImagePath;
        yield return character.thumbnailPath;
        yield return character.rigFbxPath;
        yield return character.walkingFbxPath;
        yield return character.idleFbxPath;
    }

    /// <summary>
    /// Strips the query, unescapes percent-encoding and returns the file name without its
    /// extension. For example, "a/My%20Model.glb?x=1" gives "My Model". Any exception gives an
    /// empty string.
    /// </summary>
    private static string ExtractFileStem(string pathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl))
        {
            return string.Empty;
        }

        string value = pathOrUrl;
        int queryIndex = value.IndexOf('?');
        if (queryIndex >= 0)
        {
            value = value.Substring(0, queryIndex);
        }

        try
        {
            value = Uri.UnescapeDataString(value);
            return Path.GetFileNameWithoutExtension(value);
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Matches by reference first, then by aituberId ignoring case. A blank aituberId can match
    /// only by reference.
    /// </summary>
    private int IndexInCharacterSnapshot(RM_MeshySave.CreatedCharacter character)
    {
        if (character == null || _characterSnapshot == null)
        {
            return -1;
        }

        for (int i = 0; i < _characterSnapshot.Count; i++)
        {
            RM_MeshySave.CreatedCharacter entry = _characterSnapshot[i];
            if (ReferenceEquals(entry, character))
            {
                return i;
            }

            if (entry != null
                && !string.IsNullOrWhiteSpace(character.aituberId)
                && string.Equals(entry.aituberId, character.aituberId, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Shows the model file name, with the local creation time on a second line when one is known.
    /// </summary>
    private static string BuildCharacterDetail(RM_MeshySave.CreatedCharacter character)
    {
        string path = ResolveCharacterPath(character);
        string fileLabel = string.IsNullOrWhiteSpace(path) ? RM_Loc.T("保存ファイルなし") : Path.GetFileName(path);
        string createdAt = FormatCreatedAt(character?.createdAtIso);
        return string.IsNullOrWhiteSpace(createdAt) ? fileLabel : fileLabel + "\n" + createdAt;
    }

    private static string BuildCharacterUnavailableLabel(bool hasBlockingGeneration, RM_MeshySave.CreatedCharacter character)
    {
        if (hasBlockingGeneration)
        {
            return RM_Loc.T("生成中あり");
        }

        if (!IsCharacterAvailable(character))
        {
            return RM_Loc.T("モデルファイルなし");
        }

        return string.Empty;
    }

    /// <summary>
    /// Uses merged, then rigged, then gen, and returns an empty string when gen is null.
    /// </summary>
    private static string ResolveCharacterPath(RM_MeshySave.CreatedCharacter character)
    {
        if (!string.IsNullOrWhiteSpace(character?.merged))
        {
            return character.merged;
        }

        if (!string.IsNullOrWhiteSpace(character?.rigged))
        {
            return character.rigged;
        }

        return character?.gen ?? string.Empty;
    }

    /// <summary>
    /// A URL path also counts as available, because EnsureCharacterLocalFilesAsync fetches it when
    /// the character is selected.
    /// </summary>
    private static bool IsCharacterAvailable(RM_MeshySave.CreatedCharacter character)
    {
        string path = ResolveCharacterPath(character);
        return !string.IsNullOrWhiteSpace(path) && (File.Exists(path) || IsHttpUrl(path));
    }

    /// <summary>
    /// Parses with the current culture; an unparseable value is returned unchanged.
    /// </summary>
    private static string FormatCreatedAt(string iso)
    {
        if (string.IsNullOrWhiteSpace(iso))
        {
            return string.Empty;
        }

        if (!DateTimeOffset.TryParse(iso, out DateTimeOffset parsed))
        {
            return iso;
        }

        return parsed.ToLocalTime().ToString("yyyy/MM/dd HH:mm");
    }

    /// <summary>
    /// Returns true with a sprite, or true with a null sprite for a recorded decode failure so
    /// callers do not decode again. A stale entry, whose length or write time changed, is removed
    /// and false is returned.
    /// </summary>
    private bool TryGetCachedThumbnail(RM_MeshySave.CreatedCharacter character, out Sprite sprite)
    {
        sprite = null;
        if (!TryGetThumbnailFileSignature(character, out string path, out long fileLength, out long lastWriteTimeUtcTicks))
        {
            return false;
        }

        if (!_thumbnailCache.TryGetValue(path, out ThumbnailCacheEntry entry))
        {
            return false;
        }

        if (entry.fileLength != fileLength || entry.lastWriteTimeUtcTicks != lastWriteTimeUtcTicks)
        {
            RemoveThumbnailCacheEntry(path, entry);
            return false;
        }

        sprite = entry.sprite;
        return entry.decodeFailed || sprite != null;
    }

    /// <summary>
    /// Checks only the scheme prefix, ignoring case.
    /// </summary>
    private static bool IsHttpUrl(string value)
    {
        return !string.IsNullOrWhiteSpace(value)
               && (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                   || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Holds the file signature used for the staleness check, plus the texture and sprite that
    /// DestroyThumbnailCacheEntry destroys.
    /// </summary>
    private sealed class ThumbnailCacheEntry
    {
        public long fileLength;
        public long lastWriteTimeUtcTicks;
        public Texture2D texture;
        public Sprite sprite;
        public bool decodeFailed;
    }

    private enum HomeMode
    {
        /// <summary>
        /// SetMode's default branch handles this value with a generic prompt.
        /// </summary>
        None = 0,
        ModelSetup = 1,
        Streaming = 2,
    }
}
