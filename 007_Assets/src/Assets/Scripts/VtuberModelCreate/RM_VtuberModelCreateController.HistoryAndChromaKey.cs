/*
 * Builds the "created 3D models" history row, loads a saved model from it, and builds a chroma key
 * settings panel at runtime. Saved models come from _mergedSavedModelEntries, which
 * RefreshSavedModelHistoryFromCloudAsync fills by merging the cloud list with local entries, or
 * from the local list when that field is empty. CacheCloudModelThumbnailsAsync then rewrites http
 * thumbnails to local files in place and rebuilds the row. A click runs
 * LoadSavedModelFromHistoryAsync, which restores missing files from the cloud before handing the
 * entry to generationController. Chroma sliders write one field each into the global settings, and
 * RefreshChromaKeySliderLabels pulls all three values back into the sliders and their labels.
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
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// VTuber 予備モデル作成画面のアプリ制御。
///
/// 入力画像を選び、characterFeaturePrompt を付けて meshy-image-to-3d を実行し、
/// 生成した 3D モデル（GLB）をそのままプレビューへ反映する。
/// </summary>
public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
        /// <summary>
        /// Makes a generated input-history image the current input again. Checks run in order:
        /// missing record or controller, a running generation, then a missing local file, which
        /// also covers entries whose download failed and were saved with an empty path. Only after
        /// generationController accepts the image does the screen state change.
        /// </summary>
        private void AdoptGeneratedInputHistoryEntry(RM_MeshySave.GeneratedCharacterInput record)
        {
            if (record == null || generationController == null)
            {
                return;
            }
            if (generationController.IsRunning)
            {
                SetStatus(RM_Loc.T("3D生成の実行中は入力画像を切り替えられません。"), RM_Loc.T("生成中"));
                return;
            }
            if (string.IsNullOrWhiteSpace(record.imagePath) || !File.Exists(record.imagePath))
            {
                SetStatus(RM_Loc.T("この画像のローカルキャッシュが見つかりません。もう一度生成してください。"), RM_Loc.T("画像なし"));
                return;
            }
            if (!generationController.AdoptInputImage(record.imagePath, true))
            {
                SetStatus(RM_Loc.T("この画像を入力画像として採用できませんでした。"), RM_Loc.T("採用失敗"));
                return;
            }

            // The stored prompt replaces the field only when it has text, so an entry without a
            // prompt keeps whatever the user typed. SetTextWithoutNotify keeps the field's change
            // handlers from firing.
            EnsureCharacterFeaturePromptInput();
            if (characterFeaturePromptInput != null && !string.IsNullOrWhiteSpace(record.featurePrompt))
            {
                characterFeaturePromptInput.SetTextWithoutNotify(record.featurePrompt);
            }
            // 再び最新の選択状態として履歴にも残し、入力履歴の並びを正しく保つ。
            RM_MeshySave.SaveGeneratedCharacterInput(record.imagePath, record.featurePrompt);

            // A newly chosen input means no character has been generated from it yet, so the
            // generated flag is cleared and progress restarts at 8 percent before the buttons are
            // refreshed.
            _hasSelectedInputImage = true;
            _hasGeneratedCharacter = false;
            SetProgressPercent(8);
            SetInputState(Path.GetFileName(record.imagePath));
            ShowSelectedInputPreview(record.imagePath);
            SetStatus(RM_Loc.T("生成済みの画像を入力画像に選び直しました。「3D生成を開始」で進めます。"), RM_Loc.T("画像選択"));
            RefreshGenerationButtons();
        }

        #region saved character history

        /// <summary>
        /// 「作成済みの3Dモデル ▾」フォルダの中身を作る。
        /// そのモデルを動かしていたキャラの名前とサムネイルを出し、押したらそのキャラを読み込む。
        /// </summary>
        private void RebuildSavedModelHistoryRow()
        {
            // Does nothing until the history content container exists.
            if (_savedModelHistoryContent == null)
            {
                return;
            }
            // Each old item is hidden before Destroy because Unity destroys objects only at the
            // end of the frame, so a visible item would stay in the layout until then.
            for (int i = _savedModelHistoryContent.childCount - 1; i >= 0; i--)
            {
                GameObject child = _savedModelHistoryContent.GetChild(i).gameObject;
                child.SetActive(false);
                Destroy(child);
            }

            // クラウドと端末を合わせた一覧があればそれを、なければ端末の一覧を、作成日の新しい順に並べる。
            List<RM_MeshySave.CreatedCharacter> characters = (_mergedSavedModelEntries != null && _mergedSavedModelEntries.Count > 0
                    ? _mergedSavedModelEntries
                    : RM_MeshySave.GetCreatedCharacters())
                .Where(x => x != null)
                .OrderByDescending(x => ParseHistorySortKey(x.createdAtIso))
                .ToList();
            // The label shows the count after null entries are removed, for example three non-null
            // entries give "3件".
            if (_savedModelHistoryLabel != null)
            {
                _savedModelHistoryLabel.text = characters.Count > 0
                    ? RM_Loc.T("作成済みの3Dモデル（{0}件・押すと読み込みます）", characters.Count)
                    : RM_Loc.T("作成済みの3Dモデル（まだありません）");
            }

            // The click handler loads that entry. The caption is passed twice to
            // CreateHistoryThumbnailItem.
            foreach (RM_MeshySave.CreatedCharacter character in characters)
            {
                RM_MeshySave.CreatedCharacter captured = character;
                string caption = BuildCreatedCharacterTitle(character);
                CreateHistoryThumbnailItem(
                    _savedModelHistoryContent,
                    character.thumbnailPath,
                    caption,
                    caption,
                    () => LoadSavedModelFromHistory(captured));
            }
        }

        /// <summary>
        /// Synchronous gate for a history click. A missing entry or controller is ignored, and a
        /// running generation only shows a status, so a model is never swapped during generation.
        /// Otherwise the async load runs unawaited.
        /// </summary>
        private void LoadSavedModelFromHistory(RM_MeshySave.CreatedCharacter character)
        {
            if (character == null || generationController == null)
            {
                return;
            }
            if (generationController.IsRunning)
            {
                SetStatus(RM_Loc.T("3D生成の実行中はモデルを切り替えられません。"), RM_Loc.T("生成中"));
                return;
            }
            LoadSavedModelFromHistoryAsync(character).Forget();
        }

        /// <summary>
        /// 保存済みの 3D モデルを押したときに、そのモデルと設定を読み込む。
        /// 端末にモデルがなければ先にクラウドから取得する。失敗はポップアップで伝える。
        /// </summary>
        private async UniTaskVoid LoadSavedModelFromHistoryAsync(RM_MeshySave.CreatedCharacter character)
        {
            string title = BuildCreatedCharacterTitle(character);
            // The path comes from the entry as it stands. When it is empty or not on disk, the
            // cloud copy is fetched first.
            string path = ResolveCreatedCharacterPath(character);

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                // 端末の中にモデルが残っていないときは、クラウドから取ってもう一度読み込む。
                character = await EnsureSavedModelLocalFilesAsync(character, title);
                // A null result means EnsureSavedModelLocalFilesAsync already reported the reason
                // or the view was destroyed, so there is nothing more to show here.
                if (character == null)
                {
                    return;
                }
                // The path is resolved again from the restored entry. If it still has no file, the
                // user gets both a status line and a failure popup.
                path = ResolveCreatedCharacterPath(character);
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    SetStatus(RM_Loc.T("保存済みキャラ「{0}」のモデルファイルが見つかりません。", title), RM_Loc.T("読込不可"));
                    ShowGenerationFailurePopup("保存済みキャラ読込",
                        RM_Loc.T("モデルファイルが見つかりません。別のモデルを選ぶか、作り直してください。"));
                    return;
                }
            }

            // The current character is set before the load finishes, so the cloud refresh's
            // rig-repair lookup matches this aituberId even when the load later fails.
            _currentCreatedCharacter = character;
            Debug.Log("[VTuberModelCreate] 保存済みキャラ読込 開始 entry=history aituberId=" +
                (string.IsNullOrWhiteSpace(character.aituberId) ? "-" : character.aituberId) +
                " path=" + path);
            SetStatus(RM_Loc.T("保存済みキャラ「{0}」を読み込み中です。", title), RM_Loc.T("読込中"));
            SetProgressPercent(15);
            SetInputState(RM_Loc.T("保存済みキャラ"));
            SetPreviewState(RM_Loc.T("保存済みモデルを読み込み、プレビューへ反映します。"));

            // Buttons are put in the running state and an overlay is shown for the whole load. The
            // load is tied to this component's destroy token.
            SetGenerationButtonsRunning(true);
            // 読み込みの結果をポップアップで伝えるため操作名を残す（生成系と同じ扱い）。
            BeginPopupOperation("保存済みキャラ読込");
            ShowGenerationOverlay(RM_Loc.T("保存済みキャラを読み込んでいます。"));
            bool success = await generationController.LoadCreatedCharacterAsync(
                character,
                this.GetCancellationTokenOnDestroy());

            SetStatus(success
                    ? RM_Loc.T("保存済みキャラ「{0}」を読み込みました。", title)
                    : RM_Loc.T("保存済みキャラ「{0}」の読み込みに失敗しました。", title),
                success ? RM_Loc.T("読込完了") : RM_Loc.T("読込失敗"));

            // On success only the overlay is hidden and the setup-job list is refreshed.
            // RefreshGenerationButtons at the end then rebuilds the button state in every outcome.
            if (success)
            {
                HideGenerationOverlay();
                RefreshSetupJobsFromBackendAsync().Forget();
            }
            else if (!string.IsNullOrWhiteSpace(_activePopupOperation))
            {
                // The failure popup and cleanup run only while a popup operation name is still
                // set. In that case the overlay is hidden, the buttons leave the running state,
                // the message includes the controller's status, and the operation name is cleared.
                HideGenerationOverlay();
                SetGenerationButtonsRunning(false);
                ShowGenerationFailurePopup("保存済みキャラ読込",
                    BuildModelLoadFailureMessage(
                        RM_Loc.T("保存済みキャラの読み込みに失敗しました。"),
                        ReadGenerationControllerStatus()));
                ClearPopupOperation();
            }
            RefreshGenerationButtons();
        }

        /// <summary>created_at が読めないものは最後に並ぶようにする。</summary>
        private static DateTime ParseHistorySortKey(string createdAtIso)
        {
            // Parsed with the invariant culture and RoundtripKind, so an offset or "Z" in the text
            // is kept, and the result is normalized to UTC for comparing.
            if (!string.IsNullOrWhiteSpace(createdAtIso)
                && DateTime.TryParse(
                    createdAtIso,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out DateTime parsed))
            {
                return parsed.ToUniversalTime();
            }
            // DateTime.MinValue is the smallest possible key, so an empty or unreadable created_at
            // ends up last in the descending sort.
            return DateTime.MinValue;
        }

        /// <summary>
        /// クラウドにあるキャラのサムネイル（http…）を端末の画像ファイルへ保存し直し、
        /// 一覧を組み直す。履歴サムネイルはローカルの画像ファイルしか読み込まないため。
        /// </summary>
        private async UniTaskVoid CacheCloudModelThumbnailsAsync()
        {
            // A reference to the list is kept so that a later check can tell whether the merged
            // list was replaced while downloads ran.
            List<RM_MeshySave.CreatedCharacter> entries = _mergedSavedModelEntries;
            if (entries == null || entries.Count == 0)
            {
                return;
            }
            try
            {
                CancellationToken ct = this.GetCancellationTokenOnDestroy();
                // Thumbnails are stored under meshy/thumbnails. Any download exception, including
                // cancellation, leaves the loop, and entries already rewritten keep their local
                // path.
                string directory = RM_RuntimeImageIO.EnsureDirectory(Path.Combine("meshy", "thumbnails"));
                bool any = false;
                foreach (RM_MeshySave.CreatedCharacter character in entries)
                {
                    string thumb = character?.thumbnailPath;
                    // Only entries whose thumbnail starts with "http", in any case, are
                    // downloaded. This also matches "https", and entries that already point at a
                    // local file are skipped.
                    if (string.IsNullOrWhiteSpace(thumb) || !thumb.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // The file name is "cloud_" followed by the sanitized aituberId, or by the
                    // label when the id is blank. The same character therefore maps to the same
                    // file stem on each run.
                    string fileStem = "cloud_" + SanitizeRuntimeObjectName(
                        string.IsNullOrWhiteSpace(character.aituberId) ? character.label : character.aituberId);
                    string local = await RM_RuntimeImageIO.DownloadImageFileAsync(thumb, directory, fileStem, ct);
                    if (!string.IsNullOrWhiteSpace(local))
                    {
                        // The entry object itself is changed, so every later rebuild that uses
                        // this list shows the local file.
                        character.thumbnailPath = local;
                        any = true;
                    }
                }
                // 取得中に一覧が差し替わっていなければ組み直す。
                if (any && ReferenceEquals(entries, _mergedSavedModelEntries))
                {
                    // Rebuilds only when at least one thumbnail changed.
                    RebuildSavedModelHistoryRow();
                }
            }
            catch (OperationCanceledException)
            {
                // ビューの終了。
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[VTuberModelCreate] クラウドのキャラサムネイル取得に失敗しました: " + ex.Message);
            }
        }

        /// <summary>
        /// 保存済みキャラのモデルが端末にないとき、クラウドからモデルと設定を取ってきて、
        /// 端末に保存してから読み込めるようにする。
        /// 失敗は黙って握り潰さず、理由を表示する。
        /// </summary>
        private async UniTask<RM_MeshySave.CreatedCharacter> EnsureSavedModelLocalFilesAsync(
            RM_MeshySave.CreatedCharacter character,
            string title)
        {
            // Without app API access the user is asked to log in. No overlay is shown, and null
            // tells the caller to stop.
            if (!RM_CloudAituberCharacterService.CanUseAppApi(BuildSetupJobApiConfig()))
            {
                SetStatus(RM_Loc.T("保存済みキャラ「{0}」はクラウドにあります。ログインしてからお試しください。", title),
                    RM_Loc.T("未ログイン"));
                return null;
            }
            // The overlay stays up during the cloud fetch, and the finally block hides it on every
            // path, including return, cancellation and error.
            ShowGenerationOverlay(RM_Loc.T("保存済みキャラをクラウドから取得しています。"));
            try
            {
                RM_MeshySave.CreatedCharacter restored = await RM_CloudAituberCharacterService.EnsureLocalFilesAsync(
                    character,
                    this.GetCancellationTokenOnDestroy());
                // A null restore ends quietly here. The caller then returns without a message of
                // its own.
                if (restored == null)
                {
                    return null;
                }

                // 端末の履歴へも書き戻す。画面を開くたびに同じ取得を呼ばないようにするため。
                RM_MeshySave.UpsertCreatedCharacter(restored);
                RebuildSavedModelHistoryRow();
                return restored;
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the destroy token returns null without a status message.
                return null;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[VTuberModelCreate] クラウドからのキャラ取得に失敗しました: " + ex.Message);
                SetStatus(RM_Loc.T("保存済みキャラ「{0}」をクラウドから取得できませんでした。", title),
                    RM_Loc.T("取得失敗"));
                return null;
            }
            finally
            {
                HideGenerationOverlay();
            }
        }

        /// <summary>履歴に並べる作成日。ISO8601 から、一覧の見出し用に年月日と時刻を切り出す。</summary>
        private static string BuildHistoryDateCaption(string createdAtIso)
        {
            // Parsed the same way as the sort key, but converted to local time and formatted as
            // month/day without leading zeros and 24-hour time. Unreadable input gives an empty
            // caption.
            if (!string.IsNullOrWhiteSpace(createdAtIso)
                && DateTime.TryParse(
                    createdAtIso,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out DateTime parsed))
            {
                return parsed.ToLocalTime().ToString("M/d HH:mm", CultureInfo.InvariantCulture);
            }
            return string.Empty;
        }

        /// <summary>
        /// Backend で完了した CharacterInputImage ジョブの画像を取得し、生成入力画像の履歴へ取り込む。
        /// 取り込み済みのジョブは飛ばす。
        /// </summary>
        private async UniTask TryImportCompletedCharacterInputImageJobAsync(RM_CloudAituberSetupJob job)
        {
            // Skips jobs with no result image, a kind other than CharacterInputImage (compared
            // without case), an empty result URL, or a jobId already present in the input history.
            if (job?.resultImage == null
                || !string.Equals(job.kind, "CharacterInputImage", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(job.resultImage.url)
                || RM_MeshySave.HasGeneratedCharacterInputForJob(job.jobId))
            {
                return;
            }

            string directory = RM_RuntimeImageIO.EnsureDirectory(Path.Combine("meshy", GeneratedInputImageSubDirectory));
            // The file stem is "character_input_" plus the jobId. A null download result becomes
            // an empty string, and the entry is still recorded with its jobId and URL.
            string saved = await RM_RuntimeImageIO.DownloadImageFileAsync(
                job.resultImage.url,
                directory,
                "character_input_" + job.jobId,
                this.GetCancellationTokenOnDestroy()) ?? string.Empty;
            string featurePrompt = job.request != null ? job.request.characterFeaturePrompt : string.Empty;
            // Recording the jobId is what lets HasGeneratedCharacterInputForJob skip this job next
            // time. An entry with an empty path is refused later by
            // AdoptGeneratedInputHistoryEntry as having no local cache.
            RM_MeshySave.AddGeneratedCharacterInputHistory(saved, featurePrompt, job.jobId, job.resultImage.url);
            RebuildGeneratedInputHistoryRow();
            Debug.Log("[VTuberModelCreate] Backend の生成入力画像を履歴へ取り込みました。jobId=" + job.jobId + " local=" + saved);
        }

        /// <summary>
        /// 画面を開いたときのクラウドの保存済みキャラ取り込み
        /// （ローカルが消えても、他の端末で作った VTuber 予備モデルを呼び戻せるように）。
        /// 途中で画面が閉じたらそこで終える。
        /// </summary>
        private async UniTaskVoid RefreshSavedModelHistoryFromCloudAsync()
        {
            try
            {
                // Without app API access, or with an empty cloud list, the method returns before
                // touching _mergedSavedModelEntries. The row then keeps using the local list or
                // the earlier merge.
                RM_CloudStreamingApiConfig config = BuildSetupJobApiConfig();
                if (!RM_CloudAituberCharacterService.CanUseAppApi(config))
                {
                    return;
                }
                List<RM_MeshySave.CreatedCharacter> loaded = await RM_CloudAituberCharacterService.ListCreatedCharactersAsync(
                    config,
                    this.GetCancellationTokenOnDestroy());
                if (loaded == null || loaded.Count == 0)
                {
                    return;
                }

                // The merge result replaces the field as a new list. An earlier
                // CacheCloudModelThumbnailsAsync pass then sees a different reference and skips
                // its rebuild.
                _mergedSavedModelEntries = RM_CloudAituberCharacterService.MergeWithLocalCreatedCharacters(loaded);
                RebuildSavedModelHistoryRow();

                // 読み込み済みのキャラがリグの作り直しを要するなら、その候補として覚える。
                string currentAituberId = _currentCreatedCharacter?.aituberId;
                if (!string.IsNullOrWhiteSpace(currentAituberId))
                {
                    // Looks up the loaded character in the fresh cloud list by aituberId, ignoring
                    // case. The first match wins.
                    RM_MeshySave.CreatedCharacter latest = loaded.FirstOrDefault(candidate =>
                        candidate != null
                        && string.Equals(candidate.aituberId, currentAituberId, StringComparison.OrdinalIgnoreCase));
                    Debug.Log($"[RigRetry] クラウド最新: aituberId={currentAituberId} found={latest != null} failed={latest?.rigValidationFailed} repair={latest?.rigRepairNeeded} bodyMode={latest?.bodyMode}");
                    // The candidate is only ever set here, never cleared, so an earlier candidate
                    // remains when the latest data no longer needs repair.
                    if (latest != null && RM_RigRetryPrompt.NeedsRepair(latest))
                    {
                        _rigRetryCandidate = latest;
                    }
                }

                // クラウドのサムネイルは直リンクなので、ローカルの画像へ保存し直して更新する。
                CacheCloudModelThumbnailsAsync().Forget();
                Debug.Log("[VTuberModelCreate] クラウドの保存済みキャラを一覧へ反映しました。cloud=" + loaded.Count +
                    " merged=" + _mergedSavedModelEntries.Count);
            }
            catch (OperationCanceledException)
            {
                // 画面を閉じた後の取得はそれで終了。
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[VTuberModelCreate] クラウドの保存済みキャラ取得に失敗しました: " + ex.Message);
            }
        }

        #endregion

        #region chroma key settings

        private void EnsureChromaKeySettingsSection()
        {
            // Without the settings card nothing is built. The section goes inside that card.
            RectTransform settingsCard = FindVideoGenerationRect("VideoGenerationSettingsCard");
            if (settingsCard == null)
            {
                return;
            }

            // The section goes right after the video generation form when that form is a direct
            // child of the card. Otherwise it goes at the end. For example, a card of 5 children
            // with the form at index 2 gives 3, and with no form it gives 5.
            int insertIndex = _videoGenerationFormContentRoot != null
                    && _videoGenerationFormContentRoot.transform.parent == settingsCard
                ? _videoGenerationFormContentRoot.transform.GetSiblingIndex() + 1
                : settingsCard.childCount;

            // Existing objects are reused only when both the header and the content are found by
            // name, which keeps repeated calls from adding a second section.
            Transform existingContent = FindDescendant(settingsCard, ChromaKeySectionContentName);
            Transform existingHeader = FindDescendant(settingsCard, ChromaKeySectionHeaderName);
            if (existingContent != null && existingHeader != null)
            {
                // 既に作ってあるときは、動画生成の入力欄の直後へ並べ直すだけにする。
                existingHeader.SetSiblingIndex(Mathf.Clamp(insertIndex, 0, Mathf.Max(0, settingsCard.childCount - 1)));
                // Indexes are clamped to childCount - 1 because SetSiblingIndex is moving existing
                // children. With 5 children and insertIndex 5, the header goes to 4, and the
                // content is placed after it within the same range.
                existingContent.SetSiblingIndex(Mathf.Clamp(existingHeader.GetSiblingIndex() + 1, 0, Mathf.Max(0, settingsCard.childCount - 1)));
                RefreshChromaKeySliderLabels();
                return;
            }

            // The header is created at insertIndex and the content group directly after it. The
            // foldout logic depends on the content sitting immediately below its header.
            Transform sectionHeader = CreateRuntimeFoldoutHeader(
                ChromaKeySectionHeaderName,
                RM_Loc.T("クロマキー(グリーンバックの抜き具合)"),
                settingsCard,
                insertIndex).transform;
            SetLayoutHeight(sectionHeader, ChromaKeySectionHeaderHeight, 0f);

            _chromaKeySectionContentRoot = CreateRuntimeVerticalGroup(
                ChromaKeySectionContentName,
                settingsCard,
                sectionHeader.GetSiblingIndex() + 1,
                8f,
                new RectOffset(0, 0, 0, 0));

            TMP_Text note = CreateRuntimeText(
                "ChromaKeyNote",
                _chromaKeySectionContentRoot.transform,
                RM_Loc.T("生成動画のグリーンバックをどこまで緑とみなすかを決めます。緑が残るときは許容値を上げ、キャラまで消えるときは下げてください。ここでの値はすべての動画に効きます。"),
                12f,
                new Color32(92, 96, 104, 255),
                FontStyles.Normal);
            note.textWrappingMode = TextWrappingModes.Normal;
            SetRuntimePreferredHeight(note.transform, -1f);

            // Each slider starts from the stored global values read once here.
            // RefreshChromaKeySliderLabels at the end re-reads them anyway.
            RM_ChromaKeySettings.Values current = RM_ChromaKeySettings.GetGlobal();
            _chromaToleranceSlider = CreateChromaSliderRow(
                "ChromaToleranceRow",
                _chromaKeySectionContentRoot.transform,
                RM_Loc.T("許容値"),
                current.tolerance,
                HandleChromaToleranceSliderChanged,
                out _chromaToleranceValueText);

            // The advanced header and its group are nested inside the section content, so
            // collapsing the section hides them too.
            Transform advancedHeader = CreateRuntimeFoldoutHeader(
                ChromaKeyAdvancedHeaderName,
                RM_Loc.T("詳しい設定"),
                _chromaKeySectionContentRoot.transform,
                _chromaKeySectionContentRoot.transform.childCount).transform;
            SetLayoutHeight(advancedHeader, ChromaKeySectionHeaderHeight, 0f);

            _chromaKeyAdvancedContentRoot = CreateRuntimeVerticalGroup(
                ChromaKeyAdvancedContentName,
                _chromaKeySectionContentRoot.transform,
                advancedHeader.GetSiblingIndex() + 1,
                6f,
                new RectOffset(0, 0, 0, 0));

            _chromaSoftnessSlider = CreateChromaSliderRow(
                "ChromaSoftnessRow",
                _chromaKeyAdvancedContentRoot.transform,
                RM_Loc.T("ふちの馴染み"),
                current.softness,
                HandleChromaSoftnessSliderChanged,
                out _chromaSoftnessValueText);
            _chromaSpillSlider = CreateChromaSliderRow(
                "ChromaSpillRow",
                _chromaKeyAdvancedContentRoot.transform,
                RM_Loc.T("緑かぶり除去"),
                current.spill,
                HandleChromaSpillSliderChanged,
                out _chromaSpillValueText);

            // The button row has a preferred height of 40 and lays out its children left-aligned
            // in a row, controlling their size without forcing them to expand.
            GameObject buttonRow = new GameObject(
                "ChromaKeyButtonRow",
                typeof(RectTransform),
                typeof(LayoutElement),
                typeof(HorizontalLayoutGroup));
            buttonRow.transform.SetParent(_chromaKeySectionContentRoot.transform, false);
            LayoutElement buttonRowLayout = buttonRow.GetComponent<LayoutElement>();
            buttonRowLayout.preferredHeight = 40f;
            HorizontalLayoutGroup buttonRowGroup = buttonRow.GetComponent<HorizontalLayoutGroup>();
            buttonRowGroup.spacing = 8f;
            buttonRowGroup.childAlignment = TextAnchor.MiddleLeft;
            buttonRowGroup.childControlWidth = true;
            buttonRowGroup.childControlHeight = true;
            buttonRowGroup.childForceExpandWidth = false;
            buttonRowGroup.childForceExpandHeight = false;

            // The check button opens the check popup with no target and an empty string.
            Component checkButton = CreateRuntimeSmallButton(
                "ChromaKeyCheckButton",
                RM_Loc.T("抜け具合を確認"),
                buttonRow.transform,
                new Color32(37, 113, 101, 255),
                Color.white,
                () => OpenChromaKeyCheckPopup(null, string.Empty),
                PoseAdjustmentScrollMinHeight,
                38f);
            // A flexible width of 1 makes the check button take the row's spare width. The reset
            // button gets no flexible width.
            LayoutElement checkButtonLayout = checkButton.GetComponent<LayoutElement>();
            if (checkButtonLayout != null)
            {
                checkButtonLayout.flexibleWidth = 1f;
            }
            CreateRuntimeSmallButton(
                "ChromaKeyResetButton",
                RM_Loc.T("初期値に戻す"),
                buttonRow.transform,
                new Color32(238, 243, 241, 255),
                new Color32(37, 113, 101, 255),
                ResetChromaKeyGlobalSettings,
                130f,
                38f);

            // Each foldout header gets its toggle button. Its "Indicator" child, when present,
            // becomes the text that shows + or −, and a missing child leaves the field null.
            ConfigureFoldoutButton(
                sectionHeader,
                ref _chromaKeySectionToggleButton,
                ToggleChromaKeySection);
            Transform sectionIndicator = sectionHeader.Find("Indicator");
            _chromaKeySectionToggleIndicator = sectionIndicator != null
                ? sectionIndicator.GetComponent<TMP_Text>()
                : null;

            ConfigureFoldoutButton(
                advancedHeader,
                ref _chromaKeyAdvancedToggleButton,
                ToggleChromaKeyAdvancedSection);
            Transform advancedIndicator = advancedHeader.Find("Indicator");
            _chromaKeyAdvancedToggleIndicator = advancedIndicator != null
                ? advancedIndicator.GetComponent<TMP_Text>()
                : null;

            // The stored expanded flags are applied and the sliders and labels are synced before
            // the section is first shown.
            ApplyChromaKeySectionFoldoutState();
            RefreshChromaKeySliderLabels();
        }

        /// <summary>
        /// 縦位置スライダーの行を複製し、ラベルと値の表示だけ差し替える。
        /// </summary>
        private Slider CreateChromaSliderRow(
            string objectName,
            Transform parent,
            string label,
            float value,
            UnityAction<float> onChanged,
            out TMP_Text valueText)
        {
            // valueText must be assigned on every path because it is an out parameter, so it
            // starts as null for the early returns.
            valueText = null;
            // The template is the parent row of streamingVerticalOffsetSlider, so the clone brings
            // that row's layout and its Label and Value texts.
            Transform template = streamingVerticalOffsetSlider != null
                ? streamingVerticalOffsetSlider.transform.parent
                : null;
            // Returning null leaves the matching field empty. Every later use of the sliders and
            // value texts checks for null.
            if (template == null || parent == null)
            {
                Debug.LogWarning("[VTuberModelCreate] 複製元のスライダー行が見つからないため、クロマキーのスライダーを作れません。");
                return null;
            }

            GameObject row = Instantiate(template.gameObject, parent);
            row.name = objectName;
            row.SetActive(true);

            // The slider is searched for in inactive children as well. A clone without one is
            // destroyed so no empty row is left behind.
            Slider slider = row.GetComponentInChildren<Slider>(true);
            if (slider == null)
            {
                Destroy(row);
                return null;
            }
            // Listeners are cleared before onChanged is attached so that the clone writes only its
            // own chroma value. The range is set to 0 to 1 with fractional steps.
            slider.onValueChanged.RemoveAllListeners();
            slider.wholeNumbers = false;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            // The value is clamped first, for example 1.3 becomes 1. SetValueWithoutNotify keeps
            // onChanged from saving during setup.
            slider.SetValueWithoutNotify(Mathf.Clamp01(value));
            slider.onValueChanged.AddListener(onChanged);

            // The transparent Image is added only when the slider object has no Graphic yet, so an
            // existing graphic is left in place.
            if (slider.GetComponent<Graphic>() == null)
            {
                // ドラッグを受けるため、透明な当たり判定を足す。
                Image background = slider.gameObject.AddComponent<Image>();
                background.color = new Color(1f, 1f, 1f, 0f);
                background.raycastTarget = true;
            }

            // Label and Value are found by name anywhere under the row. A missing one is left
            // unchanged, and valueText then stays null.
            Transform labelTransform = FindDescendant(row.transform, "Label");
            TMP_Text labelText = labelTransform != null ? labelTransform.GetComponent<TMP_Text>() : null;
            if (labelText != null)
            {
                labelText.text = label;
            }
            Transform valueTransform = FindDescendant(row.transform, "Value");
            valueText = valueTransform != null ? valueTransform.GetComponent<TMP_Text>() : null;
            if (valueText != null)
            {
                valueText.text = RM_ChromaKeySettings.FormatPercent(value);
            }
            return slider;
        }

        private void ToggleChromaKeySection()
        {
            // Toggling reads only the section flag. Opening it closes the video form and the
            // saved-video list.
            _chromaKeySectionExpanded = !_chromaKeySectionExpanded;
            // 同じ折りたたみ行に入る動画生成作成の入力欄とは同時に開かない。
            if (_chromaKeySectionExpanded)
            {
                _videoGenerationFormExpanded = false;
                _savedGeneratedVideoExpanded = false;
            }
            // Applied through ApplyVideoGenerationFoldoutState, since the flags of the other
            // sections change here too.
            ApplyVideoGenerationFoldoutState();
        }

        private void ToggleChromaKeyAdvancedSection()
        {
            // The advanced flag is kept even while the section is closed, and it takes effect the
            // next time the section opens.
            _chromaKeyAdvancedExpanded = !_chromaKeyAdvancedExpanded;
            ApplyChromaKeySectionFoldoutState();
            RebuildRuntimeLayout();
        }

        private void ApplyChromaKeySectionFoldoutState()
        {
            if (_chromaKeySectionContentRoot != null)
            {
                _chromaKeySectionContentRoot.SetActive(_chromaKeySectionExpanded);
            }
            if (_chromaKeyAdvancedContentRoot != null)
            {
                // Advanced content is active only when both the section and the advanced part are
                // expanded.
                _chromaKeyAdvancedContentRoot.SetActive(_chromaKeySectionExpanded && _chromaKeyAdvancedExpanded);
            }
            if (_chromaKeySectionToggleIndicator != null)
            {
                _chromaKeySectionToggleIndicator.text = _chromaKeySectionExpanded ? "−" : "＋";
            }
            if (_chromaKeyAdvancedToggleIndicator != null)
            {
                _chromaKeyAdvancedToggleIndicator.text = _chromaKeyAdvancedExpanded ? "−" : "＋";
            }
            // The nested advanced group is refreshed before the section that contains it, so the
            // section's height is computed after the inner group's height changes.
            RefreshRuntimeVerticalGroupPreferredHeight(_chromaKeyAdvancedContentRoot);
            RefreshRuntimeVerticalGroupPreferredHeight(_chromaKeySectionContentRoot);
        }

        private void HandleChromaToleranceSliderChanged(float value)
        {
            // While RefreshChromaKeySliderLabels is writing values, this handler does nothing, so
            // a sync cannot save values back.
            if (_suppressChromaSliderEvents)
            {
                return;
            }
            // Reads the whole global settings, changes only tolerance and saves, so softness and
            // spill keep their stored values.
            RM_ChromaKeySettings.Values updated = RM_ChromaKeySettings.GetGlobal();
            updated.tolerance = value;
            RM_ChromaKeySettings.SaveGlobal(updated);
            RefreshChromaKeySliderLabels();
        }

        private void HandleChromaSoftnessSliderChanged(float value)
        {
            if (_suppressChromaSliderEvents)
            {
                return;
            }
            // Same as tolerance, but changes only softness.
            RM_ChromaKeySettings.Values updated = RM_ChromaKeySettings.GetGlobal();
            updated.softness = value;
            RM_ChromaKeySettings.SaveGlobal(updated);
            RefreshChromaKeySliderLabels();
        }

        private void HandleChromaSpillSliderChanged(float value)
        {
            if (_suppressChromaSliderEvents)
            {
                return;
            }
            // Same as tolerance, but changes only spill.
            RM_ChromaKeySettings.Values updated = RM_ChromaKeySettings.GetGlobal();
            updated.spill = value;
            RM_ChromaKeySettings.SaveGlobal(updated);
            RefreshChromaKeySliderLabels();
        }

        private void ResetChromaKeyGlobalSettings()
        {
            // After the reset, the sliders and labels are refreshed so they show the restored
            // values.
            RM_ChromaKeySettings.ResetGlobal();
            RefreshChromaKeySliderLabels();
            SetStatus(RM_Loc.T("クロマキーの設定を初期値に戻しました。"), RM_Loc.T("クロマキー"));
        }

        private void RefreshChromaKeySliderLabels()
        {
            RM_ChromaKeySettings.Values values = RM_ChromaKeySettings.GetGlobal();
            // The suppress flag is turned off in finally, so an exception cannot leave the
            // handlers muted.
            _suppressChromaSliderEvents = true;
            try
            {
                if (_chromaToleranceSlider != null)
                {
                    _chromaToleranceSlider.SetValueWithoutNotify(values.tolerance);
                }
                if (_chromaSoftnessSlider != null)
                {
                    _chromaSoftnessSlider.SetValueWithoutNotify(values.softness);
                }
                if (_chromaSpillSlider != null)
                {
                    _chromaSpillSlider.SetValueWithoutNotify(values.spill);
                }
            }
            finally
            {
                _suppressChromaSliderEvents = false;
            }
            // Labels are formatted from the stored values, not from slider positions, so they
            // match what was saved.
            if (_chromaToleranceValueText != null)
            {
                _chromaToleranceValueText.text = RM_ChromaKeySettings.FormatPercent(values.tolerance);
            }
            if (_chromaSoftnessValueText != null)
            {
                _chromaSoftnessValueText.text = RM_ChromaKeySettings.FormatPercent(values.softness);
            }
            if (_chromaSpillValueText != null)
            {
                _chromaSpillValueText.text = RM_ChromaKeySettings.FormatPercent(values.spill);
            }
        }

        #endregion
}
