/*
 * Exports a saved character to a folder the user picks, asking for a public author name first when
 * RM_VrmExporter supports the character. ExportCharacter either opens that popup or calls
 * ExportCharacterWithAuthorAsync directly with a null author, which skips the VRM step. The popup
 * is built once, reused, and prefilled with the last author stored in PlayerPrefs. The export
 * checks exportability, asks for a folder starting from the last one used, writes the VRM to a
 * temp file, reads its bytes, passes them to RM_CharacterExporter.Export and deletes the temp
 * file. The _exportBusy flag blocks overlapping exports.
 */
using System;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// 保存済みキャラの書き出し（VRM 出力の作者名入力と書き出し処理）。
/// </summary>
public sealed partial class RM_VtuberHomeController
{
    /// <summary>
    /// Returns while an export is running, so repeated clicks do not start a second one.
    /// </summary>
    private void ExportCharacter(RM_MeshySave.CreatedCharacter character)
    {
        if (_exportBusy)
        {
            return;
        }

        if (RM_VrmExporter.Supports(character))
        {
            ShowVrmAuthorPopup(character);
            return;
        }

        ExportCharacterWithAuthorAsync(character, null).Forget();
    }

    /// <summary>
    /// Builds a 600x410 panel on a dim overlay that, unlike the rename popup, has no close button,
    /// and reuses the rename popup helpers. An empty author shows the validation text and keeps the
    /// popup open.
    /// </summary>
    private void ShowVrmAuthorPopup(RM_MeshySave.CreatedCharacter character)
    {
        if (_vrmAuthorPopup == null)
        {
            Canvas canvas = gameObject.GetComponentInParent<Canvas>(true);
            if (canvas == null)
            {
                SetStatus(RM_Loc.T("入力画面を開けませんでした。"));
                return;
            }

            _vrmAuthorPopup = new GameObject("VrmAuthorPopup", typeof(RectTransform), typeof(Image));
            _vrmAuthorPopup.transform.SetParent(canvas.transform, false);
            RectTransform overlay = (RectTransform)_vrmAuthorPopup.transform;
            overlay.anchorMin = Vector2.zero;
            overlay.anchorMax = Vector2.one;
            overlay.offsetMin = overlay.offsetMax = Vector2.zero;
            _vrmAuthorPopup.GetComponent<Image>().color = new Color32(8, 11, 12, 168);
            GameObject panel = new GameObject("Panel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            panel.transform.SetParent(overlay, false);
            RectTransform panelRect = (RectTransform)panel.transform;
            panelRect.anchorMin = panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.sizeDelta = new Vector2(600f, 410f);
            panel.GetComponent<Image>().color = new Color32(247, 250, 249, 255);
            VerticalLayoutGroup layout = panel.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(24, 24, 20, 20);
            layout.spacing = 12f;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            TMP_Text title = CreateRenamePopupText("Title", panel.transform,
                RM_Loc.T("VRM 1.0の公開用作者名"), 20f, Color.black, FontStyles.Bold, 30f);
            CreateRenamePopupText("Note", panel.transform,
                RM_Loc.T("model.vrm は VRM 1.0形式で出力されます（VRM 0.x 専用ソフトで使う場合は Blender や UniVRM 等での変換が必要です）。\nファイルに記録される公開活動名を入力してください。商用利用・改変・再配布可、クレジット不要として出力します。"),
                13.5f, Color.gray, FontStyles.Normal, 102f);
            _vrmAuthorInput = CreateRenamePopupInput(panel.transform);
            // Raised from the 40 set by CreateRenamePopupInput. With rich text off, typed tags are
            // shown as plain characters.
            _vrmAuthorInput.characterLimit = 80;
            _vrmAuthorInput.textComponent.richText = false;
            RM_TmpInputPasteHelper.AttachHeaderPasteButton(_vrmAuthorInput, title.rectTransform);
            _vrmAuthorError = CreateRenamePopupText("Validation", panel.transform,
                string.Empty, 13f, new Color32(160, 40, 40, 255), FontStyles.Normal, 20f);
            CreateRenamePopupButton("Export", RM_Loc.T("出力する"), panel.transform,
                new Color32(37, 113, 101, 255), Color.white, () =>
                {
                    string author = _vrmAuthorInput.text.Trim();
                    if (string.IsNullOrWhiteSpace(author))
                    {
                        _vrmAuthorError.text = RM_Loc.T("公開用の作者名を入力してください。");
                        return;
                    }

                    // The target is read before the field is cleared. The author is saved to
                    // PlayerPrefs before the export starts, so the next open prefills it.
                    RM_MeshySave.CreatedCharacter target = _vrmExportTarget;
                    _vrmAuthorPopup.SetActive(false);
                    _vrmExportTarget = null;
                    PlayerPrefs.SetString(VrmAuthorPrefsKey, author);
                    PlayerPrefs.Save();
                    ExportCharacterWithAuthorAsync(target, author).Forget();
                });
            CreateRenamePopupButton("Cancel", RM_Loc.T("キャンセル"), panel.transform,
                new Color32(238, 243, 241, 255), Color.black, () =>
                {
                    _vrmAuthorPopup.SetActive(false);
                    _vrmExportTarget = null;
                });
        }

        // The target is set on every open, the error text is cleared, and the input is prefilled
        // with the saved author, which is empty the first time.
        _vrmExportTarget = character;
        _vrmAuthorError.text = string.Empty;
        _vrmAuthorInput.SetTextWithoutNotify(PlayerPrefs.GetString(VrmAuthorPrefsKey, string.Empty));
        _vrmAuthorPopup.SetActive(true);
        _vrmAuthorPopup.transform.SetAsLastSibling();
        _vrmAuthorInput.Select();
    }

    /// <summary>
    /// Returns early on a null character, or when the exportability check fails, which shows a
    /// status and a popup. The folder picker starts at the last used folder if it still exists,
    /// otherwise at the Desktop. An empty selection counts as cancel. The chosen folder is saved
    /// before the busy check.
    /// </summary>
    private async UniTask ExportCharacterWithAuthorAsync(
        RM_MeshySave.CreatedCharacter character,
        string author)
    {
        if (character == null)
        {
            return;
        }

        RM_CharacterExporter.Result check = RM_CharacterExporter.CheckExportable(character);
        if (!check.Success)
        {
            SetStatus(check.Message);
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("書き出せませんでした"), check.Message, RM_Loc.T("保存済みキャラ"));
            return;
        }

        string directory = PlayerPrefs.GetString(LastExportDirectoryPrefsKey, string.Empty);
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            directory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }

        string destination = RM_RuntimeUiSupport.OpenFolderPanel(
            RM_Loc.T("書き出し先のフォルダを選んでください"), directory);
        if (string.IsNullOrWhiteSpace(destination))
        {
            return;
        }

        PlayerPrefs.SetString(LastExportDirectoryPrefsKey, destination);
        PlayerPrefs.Save();
        if (_exportBusy)
        {
            return;
        }

        _exportBusy = true;
        // The "N" format gives 32 hex digits without hyphens, so each export gets its own temp
        // file name.
        string temporaryVrm = Path.Combine(
            Path.GetTempPath(), "vocm_" + Guid.NewGuid().ToString("N") + ".vrm");
        RM_CharacterExporter.Result result;
        try
        {
            byte[] vrmBytes = null;
            // A null author means no VRM is generated and vrmBytes stays null for the exporter.
            if (author != null)
            {
                await RM_VrmExporter.ExportAsync(
                    character,
                    temporaryVrm,
                    author,
                    message => SetStatus(message),
                    this.GetCancellationTokenOnDestroy());
                vrmBytes = File.ReadAllBytes(temporaryVrm);
            }

            result = RM_CharacterExporter.Export(character, destination, vrmBytes);
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns without a status or popup, but the finally block still clears
            // the busy flag and deletes the temp file.
            return;
        }
        catch (Exception error)
        {
            result = new RM_CharacterExporter.Result(
                false, null, 0, RM_Loc.T("VRM出力に失敗しました: {0}", error.Message));
            Debug.LogError($"[VrmExport] {error.Message}");
        }
        finally
        {
            // Runs on success, failure and cancellation, so a failed export never leaves the flag
            // set.
            _exportBusy = false;
            if (File.Exists(temporaryVrm))
            {
                File.Delete(temporaryVrm);
            }
        }

        SetStatus(result.Message);
        Co_ModularPopupPresenter.ShowGlobal(
            result.Success ? RM_Loc.T("書き出しました") : RM_Loc.T("書き出しに失敗しました"),
            result.Success
                ? RM_Loc.T("{0} 個のファイルを書き出しました。\n\n保存先:\n{1}", result.FileCount, result.Directory)
                : result.Message,
            RM_Loc.T("保存済みキャラ"));
    }
}
