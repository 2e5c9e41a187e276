/*
 * Drives the video generation screen's collapsible sections and some UI that is built at runtime.
 * Opening the form or the saved video section closes the other sections.
 * ApplyVideoGenerationFoldoutState then pushes the flags to the content roots and the ＋/−
 * indicators, applies the chroma key foldout and rebuilds the layout. The saved video list is
 * wrapped in a scroll view when it has none, and the delete confirmation window is built once on a
 * popup canvas and then bound.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// <summary>
    /// Opening closes the saved video and chroma key sections, but closing changes nothing else, so
    /// every section can be closed at once.
    /// </summary>
    private void ToggleVideoGenerationFormSection()
    {
        _videoGenerationFormExpanded = !_videoGenerationFormExpanded;
        // 折りたたみ行は 1 つずつ開く。
        if (_videoGenerationFormExpanded)
        {
            _savedGeneratedVideoExpanded = false;
            _chromaKeySectionExpanded = false;
        }
        ApplyVideoGenerationFoldoutState();
    }

    private void ToggleSavedGeneratedVideoSection()
    {
        _savedGeneratedVideoExpanded = !_savedGeneratedVideoExpanded;
        if (_savedGeneratedVideoExpanded)
        {
            _videoGenerationFormExpanded = false;
            _chromaKeySectionExpanded = false;
        }
        ApplyVideoGenerationFoldoutState();
        // This runs only when the section is opening, after its content root is active again; the
        // list is then rebuilt and scrolled to the top.
        if (_savedGeneratedVideoExpanded)
        {
            RefreshStreamingGeneratedVideoScrollLayout(true);
        }
    }

    /// <summary>動画生成の入力欄・保存済み動画・クロマキーの開閉状態を表示へ反映する。</summary>
    private void ApplyVideoGenerationFoldoutState()
    {
        if (_videoGenerationFormContentRoot != null)
        {
            _videoGenerationFormContentRoot.SetActive(_videoGenerationFormExpanded);
        }
        if (_savedGeneratedVideoContentRoot != null)
        {
            _savedGeneratedVideoContentRoot.SetActive(_savedGeneratedVideoExpanded);
        }
        if (_videoGenerationFormToggleIndicator != null)
        {
            _videoGenerationFormToggleIndicator.text = _videoGenerationFormExpanded ? "−" : "＋";
        }
        if (_savedGeneratedVideoToggleIndicator != null)
        {
            _savedGeneratedVideoToggleIndicator.text = _savedGeneratedVideoExpanded ? "−" : "＋";
        }
        // The chroma key state is applied before RebuildRuntimeLayout, so the heights it measures
        // reflect the final open and closed sections.
        ApplyChromaKeySectionFoldoutState();
        RebuildRuntimeLayout();
    }

    /// <summary>見出し行の右端にある開閉記号（＋/−）。無ければ作る。</summary>
    private TMP_Text EnsureFoldoutIndicator(Transform header)
    {
        if (header == null)
        {
            return null;
        }

        // Only a direct child named Indicator that has a TMP_Text is reused, so repeated calls do
        // not stack indicators; a child with that name but no TMP_Text gets a second Indicator
        // beside it.
        Transform existing = FindDirectChild(header, "Indicator");
        TMP_Text indicator = existing != null ? existing.GetComponent<TMP_Text>() : null;
        if (indicator != null)
        {
            return indicator;
        }

        indicator = CreateRuntimeText("Indicator", header, "＋", FoldoutIndicatorFontSize, FoldoutTextColor, FontStyles.Bold);
        indicator.alignment = TextAlignmentOptions.Right;
        LayoutElement indicatorLayout = indicator.GetComponent<LayoutElement>();
        indicatorLayout.preferredWidth = FoldoutIndicatorWidth;
        indicatorLayout.preferredHeight = 40f;
        return indicator;
    }

    /// <summary>実行時に作った縦並びの高さを詰め直し、動画設定カードを組み直す。</summary>
    private void RebuildRuntimeLayout()
    {
        // The content roots are resized first, then the settings card is rebuilt once so it picks
        // up their new heights; if no card is found, only the resizing happens.
        RefreshRuntimeVerticalGroupPreferredHeight(_videoGenerationFormContentRoot);
        RefreshRuntimeVerticalGroupPreferredHeight(_savedGeneratedVideoContentRoot);
        RefreshRuntimeVerticalGroupPreferredHeight(_chromaKeyAdvancedContentRoot);
        RefreshRuntimeVerticalGroupPreferredHeight(_chromaKeySectionContentRoot);
        RectTransform settingsCard = FindVideoGenerationRect("VideoGenerationSettingsCard");
        if (settingsCard != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(settingsCard);
        }
    }

    /// <summary>動画長の Dropdown の選択肢テンプレートを閉じた状態に戻し、文字を画面のフォントへそろえる。</summary>
    private void RepairDropdownTemplate(TMP_Dropdown dropdown)
    {
        if (dropdown == null)
        {
            return;
        }

        // Only a direct child named Template is hidden; the font step below runs even when no such
        // child is found.
        Transform template = FindDirectChild(dropdown.transform, "Template");
        if (template != null)
        {
            template.gameObject.SetActive(false);
        }

        // Without a resolved font the method stops after hiding the template, and the texts keep
        // their current font.
        TMP_FontAsset font = ResolveRuntimeFont();
        if (font == null)
        {
            return;
        }
        // The true argument includes inactive children, so the texts inside the template that was
        // just hidden also get the font.
        foreach (TMP_Text text in dropdown.GetComponentsInChildren<TMP_Text>(true))
        {
            text.font = font;
        }
    }

    /// <summary>保存済み動画の一覧をスクロールビュー（SavedGeneratedVideoListScrollView）の中に置く。</summary>
    private void EnsureStreamingGeneratedVideoListScrollView()
    {
        if (streamingGeneratedVideoListRoot == null)
        {
            return;
        }

        // Searching parents, inactive ones included, finds an existing ScrollRect even while it is
        // hidden; renaming it and returning means repeated calls add nothing.
        ScrollRect existing = streamingGeneratedVideoListRoot.GetComponentInParent<ScrollRect>(true);
        if (existing != null)
        {
            existing.name = SavedGeneratedVideoListScrollViewName;
            return;
        }

        Transform listParent = streamingGeneratedVideoListRoot.parent;
        if (listParent == null)
        {
            return;
        }

        // The index is read before anything moves, so the new scroll view can take the list's old
        // place among its siblings; the height argument is two row heights.
        int siblingIndex = streamingGeneratedVideoListRoot.GetSiblingIndex();
        Transform content = CreateRuntimeScrollListContent(
            SavedGeneratedVideoListScrollViewName,
            "SavedGeneratedVideoListContent",
            listParent,
            StreamingVideoRowHeight * 2f);
        // The list moves in with worldPositionStays set to false, so it keeps its local layout
        // values under the new content.
        content.GetComponentInParent<ScrollRect>(true).transform.SetSiblingIndex(siblingIndex);
        streamingGeneratedVideoListRoot.SetParent(content, false);
    }

    /// <summary>動画の行を作り直したあと、一覧とスクロール位置を整える。</summary>
    private void RefreshStreamingGeneratedVideoScrollLayout(bool scrollToTop)
    {
        if (streamingGeneratedVideoListRoot == null)
        {
            return;
        }

        // The immediate rebuild needs a RectTransform; for a plain Transform it is skipped and
        // only the remaining steps run.
        if (streamingGeneratedVideoListRoot is RectTransform listRect)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(listRect);
        }
        ScrollRect scroll = streamingGeneratedVideoListRoot.GetComponentInParent<ScrollRect>(true);
        if (scroll != null && scrollToTop)
        {
            // A normalized position of 1 is the top of a vertical ScrollRect; StopMovement clears
            // any leftover velocity so inertia does not carry the view away again.
            scroll.verticalNormalizedPosition = 1f;
            scroll.StopMovement();
        }
        RefreshRuntimeVerticalGroupPreferredHeight(_savedGeneratedVideoContentRoot);
    }

    /// <summary>シーンに動画削除の確認ウィンドウが無ければ作る。</summary>
    private void EnsureStreamingVideoDeleteConfirmWindow()
    {
        // The window is built once: after the root is stored below, later calls return here.
        if (streamingVideoDeleteConfirmWindowRoot != null)
        {
            return;
        }

        // With no popup canvas nothing is created and the root stays null, so a later call tries
        // again.
        Canvas canvas = ResolveRuntimePopupCanvas();
        if (canvas == null)
        {
            return;
        }

        GameObject root = new GameObject("StreamingVideoDeleteConfirmWindow", typeof(RectTransform), typeof(Image));
        root.transform.SetParent(canvas.transform, false);
        // As the last sibling, the window draws over everything else on that canvas.
        root.transform.SetAsLastSibling();
        RectTransform rootRect = (RectTransform)root.transform;
        // Anchors from zero to one with zero offsets stretch the backdrop over the whole canvas;
        // its alpha of 142 out of 255 is about 56 percent.
        rootRect.anchorMin = Vector2.zero;
        rootRect.anchorMax = Vector2.one;
        rootRect.offsetMin = Vector2.zero;
        rootRect.offsetMax = Vector2.zero;
        root.GetComponent<Image>().color = new Color32(8, 11, 12, 142);

        GameObject panel = new GameObject("Panel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
        panel.transform.SetParent(root.transform, false);
        RectTransform panelRect = (RectTransform)panel.transform;
        panelRect.anchorMin = new Vector2(0.5f, 0.5f);
        panelRect.anchorMax = new Vector2(0.5f, 0.5f);
        panelRect.pivot = new Vector2(0.5f, 0.5f);
        panelRect.sizeDelta = new Vector2(360f, 150f);
        Image panelImage = panel.GetComponent<Image>();
        panelImage.sprite = FindRuntimeRoundRectSprite(streamingGeneratedVideoListRoot);
        // Sliced drawing needs a sprite, so the image falls back to Simple when no rounded sprite
        // is found.
        panelImage.type = panelImage.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        panelImage.color = new Color32(247, 250, 249, 255);
        VerticalLayoutGroup panelLayout = panel.GetComponent<VerticalLayoutGroup>();
        panelLayout.padding = new RectOffset(22, 22, 18, 18);
        panelLayout.spacing = 12f;
        panelLayout.childControlWidth = true;
        panelLayout.childControlHeight = true;
        panelLayout.childForceExpandWidth = true;
        panelLayout.childForceExpandHeight = false;

        streamingVideoDeleteConfirmMessageText = CreateRuntimeText("Message", panel.transform, string.Empty, 15f, new Color32(33, 36, 41, 255));
        streamingVideoDeleteConfirmMessageText.textWrappingMode = TextWrappingModes.Normal;

        GameObject buttonRow = new GameObject("ButtonRow", typeof(RectTransform), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
        buttonRow.transform.SetParent(panel.transform, false);
        buttonRow.GetComponent<LayoutElement>().preferredHeight = 40f;
        HorizontalLayoutGroup buttonRowLayout = buttonRow.GetComponent<HorizontalLayoutGroup>();
        buttonRowLayout.spacing = 8f;
        // MiddleRight with no forced width packs the two buttons against the right edge, cancel
        // first.
        buttonRowLayout.childAlignment = TextAnchor.MiddleRight;
        buttonRowLayout.childControlWidth = true;
        buttonRowLayout.childControlHeight = true;
        buttonRowLayout.childForceExpandWidth = false;
        buttonRowLayout.childForceExpandHeight = false;

        // リスナーは BindStreamingVideoDeleteConfirm が付ける。
        streamingVideoDeleteCancelButton = CreateRuntimeSmallButton(
            "StreamingVideoDeleteCancelButton",
            RM_Loc.T("キャンセル"),
            buttonRow.transform,
            new Color32(232, 236, 239, 255),
            new Color32(33, 36, 41, 255),
            null,
            110f,
            38f);
        streamingVideoDeleteConfirmButton = CreateRuntimeSmallButton(
            "StreamingVideoDeleteConfirmButton",
            RM_Loc.T("削除する"),
            buttonRow.transform,
            new Color32(196, 72, 64, 255),
            Color.white,
            null,
            110f,
            38f);

        // The root is stored last, after the message text and both buttons exist, and the binding
        // step follows.
        streamingVideoDeleteConfirmWindowRoot = root;
        BindStreamingVideoDeleteConfirm();
    }

    private void SetStreamingVideoDeleteConfirmMessage(string message)
    {
        if (streamingVideoDeleteConfirmMessageText != null)
        {
            // A null message is shown and measured as an empty string.
            streamingVideoDeleteConfirmMessageText.text = message ?? string.Empty;
        }
        AdjustStreamingVideoDeleteConfirmWindowSize(message ?? string.Empty);
    }
}
