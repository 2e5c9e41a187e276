/*
 * Loads the saved-character list into the modal, merges cloud entries in manage mode, and fills in
 * thumbnails after the list appears. ShowCharacterSelectionWindow stores the mode flags and a
 * reopen closure. The async path then shows a loading state, fetches the characters, builds list
 * items and starts LoadCharacterThumbnailsAsync. After each await, stale work is dropped by
 * comparing a captured request version with _characterListRequestVersion and the modal's content
 * generation. Thumbnails are cached by full file path with file length and write time, and their
 * textures and sprites are destroyed when replaced or released. Scene loading and
 * pending-character preparation used before a scene change also live here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 保存済みキャラの一覧・サムネイル・管理（名前/IDコピー/削除/VRM出力）。
/// </summary>
public sealed partial class RM_VtuberHomeController
{
    /// <summary>
    /// Walks characters and items in step, up to the shorter count, one per frame. Each step stops
    /// if the request version changed or the modal content was replaced, then uses the cache or
    /// downloads and decodes the thumbnail, and sets it on the item only while still current. For
    /// example, 10 characters and 10 items take at least 10 frames. A non-cancellation error logs a
    /// warning and ends the remaining loads.
    /// </summary>
    private async UniTaskVoid LoadCharacterThumbnailsAsync(
        IReadOnlyList<RM_MeshySave.CreatedCharacter> characters,
        IReadOnlyList<RM_AituberModalWindow.ListItem> items,
        int modalGeneration,
        int requestVersion,
        CancellationToken ct)
    {
        try
        {
            int count = Mathf.Min(characters?.Count ?? 0, items?.Count ?? 0);
            for (int i = 0; i < count; i++)
            {
                ct.ThrowIfCancellationRequested();
                if (requestVersion != _characterListRequestVersion
                    || modalWindow == null
                    || !modalWindow.IsContentGenerationCurrent(modalGeneration))
                {
                    return;
                }

                // キャッシュ未取得ならクラウド（thumbnailPath）からダウンロードし、
                // 取得できたらローカルキャッシュファイルへ置き換えてから読み込む。
                if (!TryGetCachedThumbnail(characters[i], out Sprite thumbnail))
                {
                    // The download runs first so that a URL thumbnailPath becomes a local file
                    // path that LoadCharacterThumbnailAsync can stat and read.
                    await EnsureCloudThumbnailCachedAsync(characters[i], ct);
                    thumbnail = await LoadCharacterThumbnailAsync(characters[i], ct);
                }

                ct.ThrowIfCancellationRequested();
                // The generation is passed on so the window itself can reject an item from
                // replaced content.
                if (thumbnail != null
                    && requestVersion == _characterListRequestVersion
                    && modalWindow != null)
                {
                    modalWindow.TrySetListItemThumbnail(items[i], thumbnail, modalGeneration);
                }

                // Yielding a frame per character spreads file reads and decoding across frames.
                await UniTask.NextFrame(PlayerLoopTiming.Update, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            Debug.LogWarning($"[VTuberHome] Thumbnail loading stopped: {error.Message}");
        }
    }

    /// <summary>
    /// True when the checkpoint records a generation task id but no genGlbPath yet.
    /// </summary>
    private static bool HasLocalGenerationCheckpoint()
    {
        RM_MeshySave.OneClickCheckpoint checkpoint = RM_MeshySave.GetOneClickCheckpoint();
        return checkpoint != null
               && !string.IsNullOrWhiteSpace(checkpoint.generationTaskId)
               && string.IsNullOrWhiteSpace(checkpoint.genGlbPath);
    }

    /// <summary>
    /// Consumes _pendingCharacter, which is cleared even on failure, and sets
    /// _preparedCharacterReady only on success; the Load...WithPreparedCharacter methods require
    /// that flag. On success it clears the one-click checkpoint and stores the character as pending
    /// in the save. On failure it shows the title and the resolved path in a message.
    /// </summary>
    private bool PreparePendingCharacter(string errorTitle, Action onBack, out string title)
    {
        // Reset first so that a failed preparation never leaves an earlier success in place.
        _preparedCharacterReady = false;
        RM_MeshySave.CreatedCharacter character = _pendingCharacter;
        _pendingCharacter = null;
        title = BuildCharacterTitle(character);
        string path = ResolveCharacterPath(character);
        if (!IsCharacterAvailable(character))
        {
            if (modalWindow != null)
            {
                modalWindow.ShowMessage(
                    errorTitle,
                    title + "\n\n" + path,
                    RM_Loc.T("保存されたモデルファイルが見つかりません。生成物の保存先を確認してください。"),
                    onBack);
            }

            SetStatus(RM_Loc.T("キャラ「{0}」のモデルファイルが見つかりません。", title));
            return false;
        }

        RM_MeshySave.ClearOneClickCheckpoint();
        RM_MeshySave.SetPendingCreatedCharacter(character);
        _preparedCharacterReady = true;
        return true;
    }

    /// <summary>
    /// Returns true once ChangeScene has been called. A loading overlay is shown only for the
    /// streaming and model-create scenes and is hidden here only when an exception occurs. Fails
    /// when the name is not a SceneName member or no scene manager instance exists. With
    /// clearPendingOnFailure, the pending character stored by PreparePendingCharacter is cleared on
    /// failure.
    /// </summary>
    private bool TryLoadScene(string sceneName, string title, string failureStatus, Action onBack, bool clearPendingOnFailure = false)
    {
        bool generationOverlayShown = false;
        try
        {
            if (TryResolveSceneName(sceneName, out Co_SceneManager.SceneName coSceneName)
                && Co_SceneManager.Instance != null)
            {
                if (string.Equals(sceneName, StreamingSceneName, StringComparison.Ordinal))
                {
                    Co_GenerationOverlay.ShowGlobal(RM_Loc.T("読み込み中"), RM_Loc.T("配信画面を読み込んでいます…"));
                    generationOverlayShown = true;
                }
                else if (string.Equals(sceneName, NewModelCreateSceneName, StringComparison.Ordinal))
                {
                    Co_GenerationOverlay.ShowGlobal(RM_Loc.T("読み込み中"), RM_Loc.T("モデル編集画面を読み込んでいます…"));
                    generationOverlayShown = true;
                }

                // On success the overlay is left showing.
                Co_SceneManager.Instance.ChangeScene(coSceneName);
            }
            else
            {
                Debug.LogWarning($"[VTuberHome] Co_SceneManager is missing or scene is not registered: {sceneName}");
                if (clearPendingOnFailure)
                {
                    RM_MeshySave.ClearPendingCreatedCharacter();
                }

                if (modalWindow != null)
                {
                    modalWindow.ShowMessage(
                        title,
                        RM_Loc.T("シーン「{0}」へ遷移できません。", sceneName),
                        RM_Loc.T("Co_SceneManager の SceneName 登録と Share シーンの SceneManager を確認してください。"),
                        onBack);
                }

                SetStatus(failureStatus);
                return false;
            }

            return true;
        }
        catch (Exception error)
        {
            Debug.LogWarning($"[VTuberHome] Failed to load scene '{sceneName}': {error.Message}");
            if (generationOverlayShown)
            {
                Co_GenerationOverlay.HideGlobal();
            }

            if (clearPendingOnFailure)
            {
                RM_MeshySave.ClearPendingCreatedCharacter();
            }

            if (modalWindow != null)
            {
                modalWindow.ShowMessage(
                    title,
                    RM_Loc.T("シーン「{0}」へ遷移できません。", sceneName),
                    RM_Loc.T("Build Settings に対象シーンが含まれているか確認してください。"),
                    onBack);
            }

            SetStatus(failureStatus);
            return false;
        }
    }

    /// <summary>
    /// Enum.TryParse is case-sensitive here. For example, "VTuberStreamingRuntime" resolves only if
    /// SceneName has a member with exactly that name.
    /// </summary>
    private static bool TryResolveSceneName(string sceneName, out Co_SceneManager.SceneName coSceneName)
    {
        return Enum.TryParse(sceneName, out coSceneName);
    }

    /// <summary>
    /// Stores the flags and a reopen closure that captures every argument, so rename, delete and
    /// preset seeding can rebuild the same list. Delete is allowed only in manage mode: manageMode
    /// false with allowDelete true gives false.
    /// </summary>
    private void ShowCharacterSelectionWindow(
        string title,
        string body,
        string emptyMessage,
        Action onBack,
        Action<RM_MeshySave.CreatedCharacter> onCharacterSelected,
        bool manageMode = false,
        bool allowDelete = false)
    {
        _characterListManageMode = manageMode;
        _characterListAllowDelete = manageMode && allowDelete;
        _characterListReopen = () => ShowCharacterSelectionWindow(
            title, body, emptyMessage, onBack, onCharacterSelected, manageMode, allowDelete);
        ShowCharacterSelectionWindowAsync(
                title,
                body,
                emptyMessage,
                onBack,
                onCharacterSelected,
                this.GetCancellationTokenOnDestroy())
            .Forget();
    }

    /// <summary>
    /// While _isCharacterListOpening is set, any further call, reopen included, is dropped. Each
    /// call bumps the version, cancels earlier thumbnail loading and disables the home buttons
    /// until it finishes. The order is: loading state, next frame, local list, cloud merge in
    /// manage mode, snapshot, items, next frame, incremental display, thumbnails.
    /// </summary>
    private async UniTaskVoid ShowCharacterSelectionWindowAsync(
        string title,
        string body,
        string emptyMessage,
        Action onBack,
        Action<RM_MeshySave.CreatedCharacter> onCharacterSelected,
        CancellationToken destroyToken)
    {
        if (modalWindow == null || _isCharacterListOpening)
        {
            return;
        }

        _isCharacterListOpening = true;
        int requestVersion = ++_characterListRequestVersion;
        CancelThumbnailLoading();
        SetHomeButtonsInteractable(false);

        try
        {
            int loadingGeneration = modalWindow.ShowLoading(
                title,
                body,
                RM_Loc.T("保存済みキャラを読み込んでいます..."));
            // 先に「読み込み中」を描かせてから重い取得・構築に入る。
            await UniTask.NextFrame(PlayerLoopTiming.Update, destroyToken);
            // This check repeats after each await; a newer request or replaced modal content ends
            // this one silently.
            if (requestVersion != _characterListRequestVersion
                || !modalWindow.IsContentGenerationCurrent(loadingGeneration))
            {
                return;
            }

            List<RM_MeshySave.CreatedCharacter> characters =
                await RM_MeshySave.GetCreatedCharactersAsync(destroyToken);
            if (_characterListManageMode)
            {
                characters = await MergeCloudCharactersForListAsync(characters, destroyToken);
            }

            if (requestVersion != _characterListRequestVersion
                || !modalWindow.IsContentGenerationCurrent(loadingGeneration))
            {
                return;
            }

            // The snapshot also drives the numbered fallback titles in BuildCharacterTitle, so it
            // is stored before the items are built.
            _characterSnapshot = characters ?? new List<RM_MeshySave.CreatedCharacter>();

            List<RM_AituberModalWindow.ListItem> items = BuildCharacterListItems(
                _characterSnapshot, onCharacterSelected);
            await UniTask.NextFrame(PlayerLoopTiming.Update, destroyToken);
            if (requestVersion != _characterListRequestVersion)
            {
                return;
            }

            // A negative generation ends the run here, and thumbnails are not loaded.
            int selectionGeneration = await modalWindow.ShowListIncrementallyAsync(
                title,
                body,
                items,
                emptyMessage,
                onBack,
                ListItemsPerFrame,
                destroyToken);
            if (selectionGeneration < 0 || requestVersion != _characterListRequestVersion)
            {
                return;
            }

            // The source is linked to destroyToken, so destroying the object also stops the loads.
            // CancelThumbnailLoading cancels and disposes it.
            _thumbnailLoadCts = CancellationTokenSource.CreateLinkedTokenSource(destroyToken);
            LoadCharacterThumbnailsAsync(
                    _characterSnapshot,
                    items,
                    selectionGeneration,
                    requestVersion,
                    _thumbnailLoadCts.Token)
                .Forget();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // 以降は UnityEngine API に触るため、メインスレッドへ戻す。
            await UniTask.SwitchToMainThread(CancellationToken.None);
            Debug.LogException(error, this);
            _characterSnapshot = null;
            if (modalWindow != null && requestVersion == _characterListRequestVersion)
            {
                modalWindow.ShowMessage(
                    RM_Loc.T("キャラクター一覧を開けません"),
                    RM_Loc.T("保存済みキャラの読み込み中にエラーが発生しました。"),
                    RM_Loc.T("保存データを確認して、もう一度お試しください。"),
                    onBack);
            }
            SetStatus(RM_Loc.T("保存済みキャラの読み込みに失敗しました。"));
        }
        finally
        {
            // ボタンの操作可否など UnityEngine API に触れるため、メインスレッドへ戻してから後始末する。
            await UniTask.SwitchToMainThread(CancellationToken.None);
            // Only the request whose version still matches clears the opening flag and re-enables
            // the buttons.
            if (requestVersion == _characterListRequestVersion)
            {
                _isCharacterListOpening = false;
                SetHomeButtonsInteractable(true);
            }
        }
    }

    /// <summary>
    /// Builds one item per character, null entries included, using the cached thumbnail or
    /// characterIcon as a placeholder. In manage mode, the plain click is replaced by onSelect plus
    /// rename and copy-id actions, and export and delete are added when delete is allowed. Delete
    /// is never offered for bundled presets. The badge marks bundled presets as a trial or
    /// cloud-only characters as cloud, and is otherwise null.
    /// </summary>
    private List<RM_AituberModalWindow.ListItem> BuildCharacterListItems(
        IReadOnlyList<RM_MeshySave.CreatedCharacter> characters,
        Action<RM_MeshySave.CreatedCharacter> onCharacterSelected)
    {
        List<RM_AituberModalWindow.ListItem> items = new List<RM_AituberModalWindow.ListItem>();
        if (characters == null)
        {
            return items;
        }

        for (int i = 0; i < characters.Count; i++)
        {
            // A per-iteration variable, so each lambda captures its own character.
            RM_MeshySave.CreatedCharacter captured = characters[i];
            Sprite thumbnail = TryGetCachedThumbnail(captured, out Sprite cachedThumbnail)
                ? cachedThumbnail
                : null;

            bool isAvailable = IsCharacterAvailable(captured);
            var listItem = new RM_AituberModalWindow.ListItem
            {
                title = BuildCharacterTitle(captured),
                detail = BuildCharacterDetail(captured),
                thumbnail = thumbnail ?? characterIcon,
                thumbnailIsPlaceholder = thumbnail == null,
                isAvailable = isAvailable,
                unavailableLabel = BuildCharacterUnavailableLabel(false, captured),
                onClick = () => onCharacterSelected?.Invoke(captured)
            };

            if (_characterListManageMode)
            {
                listItem.idText = BuildCharacterModelId(captured);
                listItem.badgeText = captured != null && captured.isBundledPreset
                    ? RM_Loc.T("お試し")
                    : IsCloudOnlyCharacter(captured) ? RM_Loc.T("クラウド") : null;
                listItem.onSelect = () => onCharacterSelected?.Invoke(captured);
                listItem.onRename = () => OpenRenameCharacterPopup(captured);
                listItem.onCopyId = () => CopyCharacterModelId(captured);
                if (_characterListAllowDelete)
                {
                    listItem.onExport = () => ExportCharacter(captured);
                }
                // お試しキャラはユーザーによる削除を認めない。
                if (_characterListAllowDelete && (captured == null || !captured.isBundledPreset))
                {
                    listItem.onDelete = () => ConfirmDeleteCharacter(captured);
                }
                listItem.onClick = null;
            }

            items.Add(listItem);
        }

        return items;
    }

    /// <summary>
    /// Returns null when no thumbnail file exists or the read is empty. A cache hit returns early,
    /// and for a recorded decode failure that means a null sprite. A failed decode is cached so it
    /// is not retried until the file's length or write time changes. The sprite covers the whole
    /// texture with a centered pivot at 100 pixels per unit.
    /// </summary>
    private async UniTask<Sprite> LoadCharacterThumbnailAsync(RM_MeshySave.CreatedCharacter character, CancellationToken ct)
    {
        if (!TryGetThumbnailFileSignature(character, out string path, out long fileLength, out long lastWriteTimeUtcTicks))
        {
            return null;
        }

        if (TryGetCachedThumbnail(character, out Sprite cachedSprite))
        {
            return cachedSprite;
        }

        byte[] imageBytes = await RM_RuntimeImageIO.ReadFileBytesAsync(path, ct);
        ct.ThrowIfCancellationRequested();
        if (imageBytes == null || imageBytes.Length == 0)
        {
            return null;
        }

        Texture2D texture = RM_RuntimeImageIO.LoadTextureFromBytes(imageBytes);
        if (texture == null)
        {
            StoreThumbnailCacheEntry(path, fileLength, lastWriteTimeUtcTicks, null, null, true);
            return null;
        }

        Sprite sprite = Sprite.Create(
            texture,
            new Rect(0, 0, texture.width, texture.height),
            new Vector2(0.5f, 0.5f),
            100f);
        StoreThumbnailCacheEntry(path, fileLength, lastWriteTimeUtcTicks, texture, sprite, false);
        return sprite;
    }

    /// <summary>
    /// Uses thumbnailPath over sourceImagePath and replaces the path with the full path, so the
    /// cache key is the same for relative and absolute forms. A URL path either is not found or
    /// throws; both cases return false. Any exception is logged and gives false.
    /// </summary>
    private static bool TryGetThumbnailFileSignature(
        RM_MeshySave.CreatedCharacter character,
        out string path,
        out long fileLength,
        out long lastWriteTimeUtcTicks)
    {
        // 用意されたサムネイル（thumbnailPath）を、生成に使った元画像（sourceImagePath）より優先する。
        // thumbnailPath がクラウドの URL のままなら、EnsureCloudThumbnailCachedAsync でキャッシュへ取得する。
        path = !string.IsNullOrWhiteSpace(character?.thumbnailPath)
            ? character.thumbnailPath
            : character?.sourceImagePath;
        fileLength = 0;
        lastWriteTimeUtcTicks = 0;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists)
            {
                return false;
            }

            path = info.FullName;
            fileLength = info.Length;
            lastWriteTimeUtcTicks = info.LastWriteTimeUtc.Ticks;
            return true;
        }
        catch (Exception error)
        {
            Debug.LogWarning($"[VTuberHome] Thumbnail metadata failed: path={path} error={error.Message}");
            return false;
        }
    }

    /// <summary>
    /// An existing entry for the same path has its texture and sprite destroyed before it is
    /// replaced.
    /// </summary>
    private void StoreThumbnailCacheEntry(
        string path,
        long fileLength,
        long lastWriteTimeUtcTicks,
        Texture2D texture,
        Sprite sprite,
        bool decodeFailed)
    {
        if (_thumbnailCache.TryGetValue(path, out ThumbnailCacheEntry oldEntry))
        {
            DestroyThumbnailCacheEntry(oldEntry);
        }

        _thumbnailCache[path] = new ThumbnailCacheEntry
        {
            fileLength = fileLength,
            lastWriteTimeUtcTicks = lastWriteTimeUtcTicks,
            texture = texture,
            sprite = sprite,
            decodeFailed = decodeFailed
        };
    }

    private void RemoveThumbnailCacheEntry(string path, ThumbnailCacheEntry entry)
    {
        _thumbnailCache.Remove(path);
        DestroyThumbnailCacheEntry(entry);
    }

    /// <summary>
    /// Called from OnDestroy. It destroys every entry's objects and then empties the dictionary.
    /// </summary>
    private void ReleaseThumbnailCache()
    {
        foreach (ThumbnailCacheEntry entry in _thumbnailCache.Values)
        {
            DestroyThumbnailCacheEntry(entry);
        }

        _thumbnailCache.Clear();
    }

    /// <summary>
    /// Destroys the owned sprite and texture. A null entry is ignored.
    /// </summary>
    private void DestroyThumbnailCacheEntry(ThumbnailCacheEntry entry)
    {
        if (entry == null)
        {
            return;
        }

        if (entry.sprite != null)
        {
            Destroy(entry.sprite);
        }

        if (entry.texture != null)
        {
            Destroy(entry.texture);
        }
    }

    /// <summary>
    /// Cancels, disposes and nulls the source, so a second call returns at the null check.
    /// </summary>
    private void CancelThumbnailLoading()
    {
        if (_thumbnailLoadCts == null)
        {
            return;
        }

        _thumbnailLoadCts.Cancel();
        _thumbnailLoadCts.Dispose();
        _thumbnailLoadCts = null;
    }

    /// <summary>
    /// Only the model-setup and streaming buttons are toggled.
    /// </summary>
    private void SetHomeButtonsInteractable(bool interactable)
    {
        if (modelSetupButton != null)
        {
            modelSetupButton.interactable = interactable;
        }

        if (streamingButton != null)
        {
            streamingButton.interactable = interactable;
        }
    }

    /// <summary>
    /// ログイン中ならクラウドの一覧（RM_CloudAituberCharacterService）をローカル履歴へ
    /// マージして返す。未ログイン・取得失敗時はローカルのみ。
    /// </summary>
    private async UniTask<List<RM_MeshySave.CreatedCharacter>> MergeCloudCharactersForListAsync(
        List<RM_MeshySave.CreatedCharacter> localCharacters,
        CancellationToken ct)
    {
        // Starts from the local list and keeps it when the config is null, CanUseAppApi is false,
        // the cloud list is empty, or the request fails. Cancellation is rethrown so the caller
        // stops. A non-empty cloud list is replaced by MergeWithLocalCreatedCharacters, which
        // receives only the cloud list. Finally, nulls are dropped and entries sorted newest
        // first, with unparseable dates last.
        List<RM_MeshySave.CreatedCharacter> merged = localCharacters ?? new List<RM_MeshySave.CreatedCharacter>();
        try
        {
            RM_CloudStreamingApiConfig config = BuildPointWalletApiConfig();
            if (config != null)
            {
                // セッションが切れていればここで更新しておく。
                await RM_CognitoAuthSession.EnsureSessionAsync(config, ct);
            }
            if (RM_CloudAituberCharacterService.CanUseAppApi(config))
            {
                List<RM_MeshySave.CreatedCharacter> cloud =
                    await RM_CloudAituberCharacterService.ListCreatedCharactersAsync(config, ct);
                if (cloud != null && cloud.Count > 0)
                {
                    merged = RM_CloudAituberCharacterService.MergeWithLocalCreatedCharacters(cloud);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error)
        {
            Debug.LogWarning($"[VTuberHome] クラウドの保存済みキャラ取得に失敗しました: {error.Message}");
        }

        // 新しい順に並べる
        return merged
            .Where(x => x != null)
            .OrderByDescending(x => ParseCreatedAtForSort(x.createdAtIso))
            .ToList();
    }

    /// <summary>
    /// Parses with the invariant culture and RoundtripKind, so "Z" and offsets are kept, then
    /// converts to UTC so stamps with different offsets compare correctly. A stamp without an
    /// offset parses as Unspecified, and ToUniversalTime treats it as local time. A blank or
    /// invalid value gives DateTime.MinValue.
    /// </summary>
    private static DateTime ParseCreatedAtForSort(string createdAtIso)
    {
        if (!string.IsNullOrWhiteSpace(createdAtIso)
            && DateTime.TryParse(createdAtIso, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out DateTime parsed))
        {
            return parsed.ToUniversalTime();
        }

        return DateTime.MinValue;
    }

    /// <summary>
    /// thumbnailPath（クラウドの URL）をローカルキャッシュへダウンロードし、
    /// 取得できたらキャラのパスをそのローカルファイルへ置き換える。
    /// 取得失敗時はパスをそのまま残す。
    /// </summary>
    private async UniTask EnsureCloudThumbnailCachedAsync(RM_MeshySave.CreatedCharacter character, CancellationToken ct)
    {
        // Only an http or https thumbnailPath is downloaded; a local path returns at once. The
        // file stem is "cloud_" plus the sanitized id. On success, only the in-memory
        // thumbnailPath is replaced with the local file. Cancellation is rethrown.
        string thumbnailUrl = character?.thumbnailPath;
        if (string.IsNullOrWhiteSpace(thumbnailUrl) || !IsHttpUrl(thumbnailUrl))
        {
            return;
        }

        try
        {
            string directory = RM_RuntimeImageIO.EnsureDirectory(Path.Combine("meshy", "thumbnails"));
            string stem = "cloud_" + BuildCloudThumbnailStem(character);
            string downloadedPath = await RM_RuntimeImageIO.DownloadImageFileAsync(
                thumbnailUrl,
                directory,
                stem,
                ct);
            if (!string.IsNullOrWhiteSpace(downloadedPath))
            {
                character.thumbnailPath = downloadedPath;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error)
        {
            Debug.LogWarning($"[VTuberHome] クラウドのサムネイル取得に失敗しました: {error.Message}");
        }
    }

    /// <summary>
    /// Uses aituberId, otherwise the save key, and turns every character that is not a letter or
    /// digit into '_'. For example, " ab-12/x " is trimmed to "ab-12/x" and becomes "ab_12_x". A
    /// blank source gives "unknown". char.IsLetterOrDigit also accepts non-ASCII letters.
    /// </summary>
    private static string BuildCloudThumbnailStem(RM_MeshySave.CreatedCharacter character)
    {
        string source = character?.aituberId;
        if (string.IsNullOrWhiteSpace(source))
        {
            source = RM_MeshySave.BuildCreatedCharacterKey(character);
        }

        if (string.IsNullOrWhiteSpace(source))
        {
            return "unknown";
        }

        var builder = source.Trim();
        char[] sanitized = builder.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray();
        return new string(sanitized);
    }

    /// <summary>
    /// Counts a character as cloud-only when its resolved model path is empty, is a URL, or is not
    /// an existing file. An empty path therefore counts as cloud-only too.
    /// </summary>
    private static bool IsCloudOnlyCharacter(RM_MeshySave.CreatedCharacter character)
    {
        string path = ResolveCharacterPath(character);
        return string.IsNullOrWhiteSpace(path) || IsHttpUrl(path) || !File.Exists(path);
    }

    /// <summary>モデルID（aituberId）。ローカル専用の履歴はキー（アセット名等）を代わりに使う。
    /// キャラが無い場合は空文字を返す。</summary>
    private static string BuildCharacterModelId(RM_MeshySave.CreatedCharacter character)
    {
        // Tries the trimmed aituberId first, then a fixed id for bundled presets, then the save
        // key.
        if (character == null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(character.aituberId))
        {
            return character.aituberId.Trim();
        }

        if (character.isBundledPreset)
        {
            // お試しキャラは固定のモデルIDを出す。
            return "aituber_gen_20260805043514813_ox64o19v";
        }

        return RM_MeshySave.BuildCreatedCharacterKey(character);
    }

    /// <summary>
    /// Copies to the system clipboard through GUIUtility.systemCopyBuffer. A blank id shows a
    /// message instead.
    /// </summary>
    private void CopyCharacterModelId(RM_MeshySave.CreatedCharacter character)
    {
        string id = BuildCharacterModelId(character);
        if (string.IsNullOrWhiteSpace(id))
        {
            SetStatus(RM_Loc.T("コピーできるモデルIDがありません。"));
            return;
        }

        GUIUtility.systemCopyBuffer = id;
        SetStatus(RM_Loc.T("モデルIDをコピーしました: {0}", id));
    }

    /// <summary>書き出し処理が走っている間 true（連打で二重書き出しを防ぐ）。</summary>
    private bool _exportBusy;
}
