/*
 * Renames and deletes saved characters from the manage-mode character list, and builds the rename
 * popup at runtime under the parent Canvas. A rename writes the trimmed label to the local save
 * and to the in-memory record, then starts a cloud rename in the background, so a cloud failure
 * only changes the status text. A delete goes through two confirmation dialogs, removes the local
 * entry and then sets a hidden flag in the cloud. Both paths end by invoking _characterListReopen,
 * which repeats the last list request so the list shows the change. The popup is built once, kept
 * inactive and reused, and its texts take the font cached by ResolveRuntimeFont.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// 保存済みキャラの名前変更・削除と、実行時に組み立てるポップアップUI。
/// </summary>
public sealed partial class RM_VtuberHomeController
{
    /// <summary>
    /// Opens the popup prefilled with the user-assigned label only, so a label that
    /// GetUserAssignedLabel treats as machine-generated gives an empty field and the placeholder
    /// shows. It returns without effect on a null character, or when no Canvas exists to build the
    /// popup under.
    /// </summary>
    private void OpenRenameCharacterPopup(RM_MeshySave.CreatedCharacter character)
    {
        if (character == null)
        {
            return;
        }

        BuildRenamePopupIfNeeded();
        if (_renamePopup == null || _renameInput == null)
        {
            return;
        }

        // The target is kept in a field because the Save button's callback takes no argument, and
        // CommitRenameCharacter reads it back from here.
        _renameTarget = character;
        _renameInput.SetTextWithoutNotify(GetUserAssignedLabel(character));
        _renamePopup.SetActive(true);
        // Moving the overlay to the last sibling draws it above the other Canvas children, such as
        // an open list modal.
        _renamePopup.transform.SetAsLastSibling();
        _renameInput.Select();
        _renameInput.ActivateInputField();
    }

    /// <summary>
    /// This is also the dim overlay's click handler and the Cancel button's action, so a click
    /// outside the panel cancels. Clearing _renameTarget makes any later commit stop at the null
    /// check and show the prompt.
    /// </summary>
    private void CloseRenameCharacterPopup()
    {
        if (_renamePopup != null)
        {
            _renamePopup.SetActive(false);
        }

        _renameTarget = null;
    }

    private void CommitRenameCharacter()
    {
        // The target is read before CloseRenameCharacterPopup clears the field further down.
        RM_MeshySave.CreatedCharacter target = _renameTarget;
        string label = _renameInput != null ? _renameInput.text : string.Empty;
        // Whitespace-only input such as "   " is rejected with a status message, and the popup
        // stays open for another try.
        if (target == null || string.IsNullOrWhiteSpace(label))
        {
            SetStatus(RM_Loc.T("名前を入力してください。"));
            return;
        }

        // The trimmed value, for example "  Elly " becoming "Elly", is what is stored locally, set
        // on the record and sent to the cloud.
        string trimmed = label.Trim();
        RM_MeshySave.UpdateCreatedCharacterLabel(target, trimmed);
        // The in-memory record is updated as well, so the reopened list shows the new name from
        // this instance.
        target.label = trimmed;
        CloseRenameCharacterPopup();
        SetStatus(RM_Loc.T("名前を「{0}」に変更しました。", trimmed));

        // クラウド（一覧 API）にも保存する。失敗してもローカルの変更は保持する。
        RenameCharacterOnCloudAsync(target, trimmed).Forget();

        // Repeats the last ShowCharacterSelectionWindow call with its original arguments. It is
        // null until a list has been opened.
        _characterListReopen?.Invoke();
    }

    /// <summary>
    /// Runs fire-and-forget and returns without a message when CanUseAppApi rejects the config.
    /// Cancellation when the object is destroyed is swallowed. Any other error logs a warning and
    /// replaces the success status with a partial-success message.
    /// </summary>
    private async UniTaskVoid RenameCharacterOnCloudAsync(RM_MeshySave.CreatedCharacter character, string label)
    {
        try
        {
            RM_CloudStreamingApiConfig config = BuildPointWalletApiConfig();
            if (!RM_CloudAituberCharacterService.CanUseAppApi(config))
            {
                return;
            }

            await RM_CloudAituberCharacterService.RenameAituberAsync(
                config, character, label, this.GetCancellationTokenOnDestroy());
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            Debug.LogWarning($"[VTuberHome] 名前のクラウド同期に失敗しました: {error.Message}");
            SetStatus(RM_Loc.T("名前は変更しましたが、クラウドへの反映に失敗しました。"));
        }
    }

    /// <summary>
    /// This is the first of two confirmations. The cancel choice passes a null action, so nothing
    /// runs, and a null character returns before any dialog is shown.
    /// </summary>
    private void ConfirmDeleteCharacter(RM_MeshySave.CreatedCharacter character)
    {
        if (character == null)
        {
            return;
        }

        string title = BuildCharacterTitle(character);
        Co_ModularPopupPresenter.ShowChoiceGlobal(
            RM_Loc.T("「{0}」を削除しますか？", title),
            RM_Loc.T("保存済みキャラの一覧から消えます。"),
            RM_Loc.T("保存済みキャラ"),
            RM_Loc.T("削除する"),
            () => ConfirmDeleteCharacterFinal(character),
            RM_Loc.T("キャンセル"),
            null);
    }

    /// <summary>
    /// This second dialog shows the title and the model id, with "-" in place of a blank id. Only
    /// its confirm button starts DeleteCharacterAsync.
    /// </summary>
    private void ConfirmDeleteCharacterFinal(RM_MeshySave.CreatedCharacter character)
    {
        string title = BuildCharacterTitle(character);
        string id = BuildCharacterModelId(character);
        Co_ModularPopupPresenter.ShowChoiceGlobal(
            RM_Loc.T("本当に削除しますか？"),
            RM_Loc.T("モデル名: {0}\nモデルID: {1}\n\nこのキャラで作った表情・背景・生成動画も、アプリ上から使えなくなります。\n生成に使ったポイントは戻りません。", title, string.IsNullOrWhiteSpace(id) ? "-" : id),
            RM_Loc.T("保存済みキャラ"),
            RM_Loc.T("完全に削除する"),
            () => DeleteCharacterAsync(character).Forget(),
            RM_Loc.T("やめる"),
            null);
    }

    /// <summary>
    /// Deletes the local entry first and then sets the cloud hidden flag. The success message is
    /// shown even when the cloud step is skipped because CanUseAppApi returns false. When the cloud
    /// call throws, the message depends on whether the local removal succeeded. Cancellation leaves
    /// the status unchanged.
    /// </summary>
    private async UniTaskVoid DeleteCharacterAsync(RM_MeshySave.CreatedCharacter character)
    {
        // The title is captured before removal so the message names the character as it appeared
        // in the list.
        string title = BuildCharacterTitle(character);
        bool removedLocally = RM_MeshySave.DeleteCreatedCharacter(character);

        // クラウドにも非表示フラグを立てる（他PCの一覧からも消すため）。
        try
        {
            RM_CloudStreamingApiConfig config = BuildPointWalletApiConfig();
            if (RM_CloudAituberCharacterService.CanUseAppApi(config))
            {
                await RM_CloudAituberCharacterService.SetAituberHiddenAsync(
                    config, character, true, this.GetCancellationTokenOnDestroy());
            }

            SetStatus(RM_Loc.T("「{0}」を削除しました。", title));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            Debug.LogWarning($"[VTuberHome] キャラ削除のクラウド反映に失敗しました: {error.Message}");
            SetStatus(removedLocally
                ? RM_Loc.T("「{0}」をこのPCから削除しました。クラウドへの反映には失敗しました。", title)
                : RM_Loc.T("「{0}」を削除できませんでした。", title));
        }

        // This runs after every outcome, cancellation included, so the open list is rebuilt from
        // the saved data.
        _characterListReopen?.Invoke();
    }

    /// <summary>
    /// Builds the popup once: a full-screen overlay (Image and Button), a centered 560x260 panel
    /// with a vertical layout, and inside it a title, a note, the input and a button row. Without a
    /// Canvas it logs a warning and leaves _renamePopup null, so OpenRenameCharacterPopup returns
    /// early.
    /// </summary>
    private void BuildRenamePopupIfNeeded()
    {
        if (_renamePopup != null)
        {
            return;
        }

        // Passing true to GetComponentInParent also finds a Canvas on an inactive parent.
        Canvas canvas = gameObject.GetComponentInParent<Canvas>(true);
        if (canvas == null)
        {
            Debug.LogWarning("[VTuberHome] Canvas が見つからないため、名前変更ポップアップを作れません。");
            return;
        }

        // The overlay stretches with zero offsets to cover the whole canvas. Its Button makes a
        // click on the dimmed area close the popup.
        GameObject overlay = new GameObject("RenameCharacterPopup", typeof(RectTransform), typeof(Image), typeof(Button));
        overlay.transform.SetParent(canvas.transform, false);
        RectTransform overlayRect = (RectTransform)overlay.transform;
        overlayRect.anchorMin = Vector2.zero;
        overlayRect.anchorMax = Vector2.one;
        overlayRect.offsetMin = Vector2.zero;
        overlayRect.offsetMax = Vector2.zero;
        overlay.GetComponent<Image>().color = new Color32(8, 11, 12, 168);
        overlay.GetComponent<Button>().onClick.AddListener(CloseRenameCharacterPopup);

        GameObject panel = new GameObject("Panel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
        panel.transform.SetParent(overlay.transform, false);
        RectTransform panelRect = (RectTransform)panel.transform;
        panelRect.anchorMin = new Vector2(0.5f, 0.5f);
        panelRect.anchorMax = new Vector2(0.5f, 0.5f);
        panelRect.pivot = new Vector2(0.5f, 0.5f);
        panelRect.sizeDelta = new Vector2(560f, 260f);
        panelRect.anchoredPosition = Vector2.zero;
        panel.GetComponent<Image>().color = new Color32(247, 250, 249, 255);
        // The panel has its own Button, with no transition and no navigation, so a click on the
        // panel is handled there and does not reach the overlay's close button.
        Button panelButton = panel.AddComponent<Button>();
        panelButton.transition = Selectable.Transition.None;
        panelButton.navigation = new Navigation { mode = Navigation.Mode.None };

        VerticalLayoutGroup layout = panel.GetComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(24, 24, 20, 20);
        layout.spacing = 12f;
        // Children fill the panel width. Their heights come from each child's LayoutElement
        // preferredHeight, because force-expand height is off.
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        TMP_Text title = CreateRenamePopupText("Title", panel.transform, RM_Loc.T("名前をつける"),
            20f, new Color32(33, 36, 41, 255), FontStyles.Bold, 30f);
        CreateRenamePopupText("Note", panel.transform, RM_Loc.T("一覧に表示される名前です。クラウドにも保存されます。"),
            13f, new Color32(110, 118, 126, 255), FontStyles.Normal, 22f);
        _renameInput = CreateRenamePopupInput(panel.transform);
        RM_TmpInputPasteHelper.AttachHeaderPasteButton(_renameInput, title.rectTransform);

        GameObject buttons = new GameObject("Buttons", typeof(RectTransform), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
        buttons.transform.SetParent(panel.transform, false);
        buttons.GetComponent<LayoutElement>().preferredHeight = 44f;
        HorizontalLayoutGroup buttonsLayout = buttons.GetComponent<HorizontalLayoutGroup>();
        buttonsLayout.spacing = 10f;
        buttonsLayout.childControlWidth = true;
        buttonsLayout.childControlHeight = true;
        buttonsLayout.childForceExpandWidth = true;
        buttonsLayout.childForceExpandHeight = false;
        CreateRenamePopupButton("SaveButton", RM_Loc.T("保存"), buttons.transform,
            new Color32(37, 113, 101, 255), Color.white, CommitRenameCharacter);
        CreateRenamePopupButton("CancelButton", RM_Loc.T("キャンセル"), buttons.transform,
            new Color32(238, 243, 241, 255), new Color32(37, 113, 101, 255), CloseRenameCharacterPopup);

        // The popup stays hidden until OpenRenameCharacterPopup activates it.
        overlay.SetActive(false);
        _renamePopup = overlay;
    }

    /// <summary>
    /// Returns the cached font. On the first call it looks for the first non-null font on the
    /// serialized labels, then loads a font resource, then uses the TextMeshPro default font. If
    /// every source is null, the cache stays null and the lookup runs again on the next call.
    /// </summary>
    private TMP_FontAsset ResolveRuntimeFont()
    {
        if (_cachedRuntimeFont != null)
        {
            return _cachedRuntimeFont;
        }

        TMP_Text[] sources =
        {
            statusText,
            modelSetupButtonLabel,
            streamingButtonLabel,
            accountButtonLabel,
            pointBalanceText
        };
        foreach (TMP_Text source in sources)
        {
            if (source != null && source.font != null)
            {
                _cachedRuntimeFont = source.font;
                return _cachedRuntimeFont;
            }
        }

        // This resource path is the same value as RuntimeUiFontResourcePath, which the warning
        // prints.
        _cachedRuntimeFont =
            Resources.Load<TMP_FontAsset>("Fonts & Materials/irohamaru-Medium SDF");
        if (_cachedRuntimeFont == null)
        {
            Debug.LogWarning($"[VTuberHome] 日本語フォントを解決できませんでした。TMP 既定フォントへ落とします: {RuntimeUiFontResourcePath}");
            _cachedRuntimeFont = TMP_Settings.defaultFontAsset;
        }

        return _cachedRuntimeFont;
    }

    /// <summary>
    /// Creates a TextMeshProUGUI child with a LayoutElement. The parent layout group uses its
    /// preferredHeight, and text wraps normally.
    /// </summary>
    private TMP_Text CreateRenamePopupText(
        string name,
        Transform parent,
        string value,
        float size,
        Color color,
        FontStyles style,
        float preferredHeight)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        TMP_Text text = go.GetComponent<TextMeshProUGUI>();
        TMP_FontAsset runtimeFont = ResolveRuntimeFont();
        // When no font resolves, the component keeps its own default font.
        if (runtimeFont != null)
        {
            text.font = runtimeFont;
        }
        text.text = value;
        text.fontSize = size;
        text.color = color;
        text.fontStyle = style;
        text.textWrappingMode = TextWrappingModes.Normal;
        go.GetComponent<LayoutElement>().preferredHeight = preferredHeight;
        return text;
    }

    /// <summary>
    /// Builds a single-line input: a background Image, a TextArea child inset 12 px horizontally
    /// and 6 px vertically with RectMask2D clipping, and placeholder and text components stretched
    /// over it. The paste helper's callback turns an empty clipboard or a truncated paste into a
    /// status message.
    /// </summary>
    private TMP_InputField CreateRenamePopupInput(Transform parent)
    {
        GameObject go = new GameObject("RenameInput", typeof(RectTransform), typeof(Image), typeof(TMP_InputField), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        go.GetComponent<LayoutElement>().preferredHeight = 48f;
        go.GetComponent<Image>().color = new Color32(248, 250, 250, 255);

        GameObject textArea = new GameObject("TextArea", typeof(RectTransform), typeof(RectMask2D));
        textArea.transform.SetParent(go.transform, false);
        RectTransform textAreaRect = textArea.GetComponent<RectTransform>();
        textAreaRect.anchorMin = Vector2.zero;
        textAreaRect.anchorMax = Vector2.one;
        textAreaRect.offsetMin = new Vector2(12f, 6f);
        textAreaRect.offsetMax = new Vector2(-12f, -6f);

        TMP_Text placeholder = CreateRenamePopupText("Placeholder", textArea.transform, RM_Loc.T("例: エリィ"),
            15f, new Color32(150, 158, 165, 255), FontStyles.Normal, 30f);
        StretchRenamePopupText(placeholder);
        TMP_Text text = CreateRenamePopupText("Text", textArea.transform, string.Empty,
            15f, new Color32(33, 36, 41, 255), FontStyles.Normal, 30f);
        StretchRenamePopupText(text);

        TMP_InputField input = go.GetComponent<TMP_InputField>();
        input.textViewport = textAreaRect;
        input.textComponent = text;
        input.placeholder = placeholder;
        input.lineType = TMP_InputField.LineType.SingleLine;
        // The limit is 40 characters. The VRM author popup raises it to 80 after creation.
        input.characterLimit = 40;
        RM_TmpInputPasteHelper.Attach(input, outcome =>
        {
            if (outcome.Status == RM_TmpInputPasteHelper.PasteStatus.EmptyClipboard)
            {
                SetStatus(RM_Loc.T("クリップボードにテキストがありません。"));
            }
            else if (outcome.Status == RM_TmpInputPasteHelper.PasteStatus.Truncated)
            {
                SetStatus(RM_Loc.T("文字数上限（{0}文字）のため末尾を省略して貼り付けました。", outcome.CharacterLimit));
            }
        });
        return input;
    }

    /// <summary>
    /// Fills the parent rect and sets ignoreLayout on the LayoutElement added by
    /// CreateRenamePopupText, so the anchors decide the size instead of the parent's layout.
    /// </summary>
    private static void StretchRenamePopupText(TMP_Text text)
    {
        RectTransform rect = text.rectTransform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        LayoutElement layout = text.GetComponent<LayoutElement>();
        if (layout != null)
        {
            layout.ignoreLayout = true;
        }
    }

    /// <summary>
    /// Builds a layout button with a centered bold label. The label has raycastTarget off so clicks
    /// reach the button's Image. The listener calls onClick through a null check, so a null action
    /// does nothing.
    /// </summary>
    private void CreateRenamePopupButton(
        string name,
        string label,
        Transform parent,
        Color background,
        Color textColor,
        Action onClick)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        go.GetComponent<LayoutElement>().preferredHeight = 44f;
        Image bg = go.GetComponent<Image>();
        bg.color = background;

        TMP_Text text = CreateRenamePopupText("Label", go.transform, label, 15f, textColor, FontStyles.Bold, 44f);
        text.alignment = TextAlignmentOptions.Center;
        text.raycastTarget = false;
        StretchRenamePopupText(text);

        Button button = go.GetComponent<Button>();
        button.targetGraphic = bg;
        button.onClick.AddListener(() => onClick?.Invoke());
        RM_UiTextAutoSize.ApplyButtonLabels(button);
    }
}
