using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    private void EnsureVideoGenerationFoldoutSections()
    {
        // The search includes inactive objects and uses the first exact name match. Without the
        // card, nothing is rebuilt.
        RectTransform settingsCard = videoGenerationPhaseRoot != null
            ? videoGenerationPhaseRoot
                .GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(x => string.Equals(x.name, "VideoGenerationSettingsCard", StringComparison.Ordinal)) as RectTransform
            : null;
        if (settingsCard == null)
        {
            return;
        }

        // Flattening runs first so the direct-child lookups and reparenting below see the content
        // under the card itself.
        EnsureVideoGenerationSettingsBodyRoot();
        // Containers built on an earlier run are emptied back into the card first. Without this, a
        // repeat call would nest a new foldout group inside the old one.
        UnwrapRuntimeVideoGenerationContainer(settingsCard, "VideoGenerationFormFoldoutContent");
        UnwrapRuntimeVideoGenerationContainer(settingsCard, "SavedGeneratedVideoFoldoutContent");
        // The saved-video header is rebuilt on every call, so any earlier one is removed first to
        // avoid a duplicate.
        RemoveRuntimeVideoGenerationObjects(settingsCard, "SavedGeneratedVideoFoldoutHeader");
        RemoveRuntimeVideoGenerationObjects(settingsCard, "VideoUsageLabel");
        RemoveRuntimeVideoGenerationObjects(settingsCard, "StreamingVideoUsageDropdown");
        RemoveRuntimeVideoGenerationObjects(settingsCard, "StreamingVideoUsageCustomInput");
        RemoveRuntimeVideoGenerationObjects(settingsCard, "VideoDialogueLabel");
        RemoveRuntimeVideoGenerationObjects(settingsCard, "StreamingVideoDialogueInput");
        RemoveRuntimeVideoGenerationObjects(settingsCard, LegacyStreamingVideoTransparentBackgroundRowName);

        Transform titleRow = FindDescendant(settingsCard, "TitleRow");
        if (titleRow == null)
        {
            return;
        }

        // TitleRow is moved to a direct child at index 0, so the form group is created at index 1
        // just below it.
        titleRow.SetParent(settingsCard, false);
        titleRow.SetSiblingIndex(0);
        _videoGenerationFormContentRoot = CreateRuntimeVerticalGroup("VideoGenerationFormFoldoutContent", settingsCard, titleRow.GetSiblingIndex() + 1, 8f, new RectOffset(0, 0, 0, 0));

        string[] formObjectNames =
        {
            VideoUsageGuideTextName,
            "StatusRow",
            "VideoInputState",
            StreamingVideoLipSyncRowName,
            "VideoDurationLabel",
            "StreamingVideoDurationDropdown",
            VideoUsageTextLabelName,
            StreamingVideoUsageTextInputName,
            "VideoPromptLabel",
            "StreamingVideoPromptInput",
            "StreamingSaveVideoRequestButton"
        };
        // SetParent appends each object, so the order of this array becomes the order inside the
        // form group. Names that are missing are skipped.
        foreach (string objectName in formObjectNames)
        {
            Transform target = FindDescendant(settingsCard, objectName);
            // Skips the group itself and anything already inside it, so nothing is moved twice.
            if (target == null || target == _videoGenerationFormContentRoot.transform || target.IsChildOf(_videoGenerationFormContentRoot.transform))
            {
                continue;
            }
            target.SetParent(_videoGenerationFormContentRoot.transform, false);
        }

        // Order is form group, then header, then saved content, each placed right after the
        // previous one.
        Transform savedHeader = CreateRuntimeFoldoutHeader("SavedGeneratedVideoFoldoutHeader", RM_Loc.T("保存済み動画"), settingsCard, _videoGenerationFormContentRoot.transform.GetSiblingIndex() + 1).transform;
        _savedGeneratedVideoContentRoot = CreateRuntimeVerticalGroup("SavedGeneratedVideoFoldoutContent", settingsCard, savedHeader.GetSiblingIndex() + 1, 8f, new RectOffset(0, 0, 0, 0));
        Transform savedListTitle = FindDescendant(settingsCard, "GeneratedVideoListTitle");
        if (savedListTitle != null && savedListTitle != _savedGeneratedVideoContentRoot.transform)
        {
            savedListTitle.SetParent(_savedGeneratedVideoContentRoot.transform, false);
            // The list title is kept inside the saved section but hidden. Because it is inactive,
            // it does not count toward the group height.
            savedListTitle.gameObject.SetActive(false);
        }

        Transform scrollView = ResolveStreamingGeneratedVideoScrollTransform(settingsCard);
        if (scrollView != null && scrollView != _savedGeneratedVideoContentRoot.transform)
        {
            scrollView.SetParent(_savedGeneratedVideoContentRoot.transform, false);
        }

        // Element heights must be fixed before the groups are measured, because the refresh sums
        // the children's preferred heights.
        NormalizeVideoGenerationElementHeights(settingsCard);
        RefreshRuntimeVerticalGroupPreferredHeight(_videoGenerationFormContentRoot);
        RefreshRuntimeVerticalGroupPreferredHeight(_savedGeneratedVideoContentRoot);
        ConfigureFoldoutButton(titleRow, ref _videoGenerationFormToggleButton, ToggleVideoGenerationFormSection);
        ConfigureFoldoutButton(savedHeader, ref _savedGeneratedVideoToggleButton, ToggleSavedGeneratedVideoSection);
        _videoGenerationFormToggleLabel = titleRow.GetComponentInChildren<TMP_Text>(true);
        Transform savedLabel = savedHeader.Find("Label");
        // Prefers the header's "Label" child, so the indicator text is not chosen as the label.
        _savedGeneratedVideoToggleLabel = savedLabel != null ? savedLabel.GetComponent<TMP_Text>() : savedHeader.GetComponentInChildren<TMP_Text>(true);
        _videoGenerationFormToggleIndicator = EnsureFoldoutIndicator(titleRow);
        Transform savedIndicator = savedHeader.Find("Indicator");
        // Stays null when the header has no "Indicator" child.
        _savedGeneratedVideoToggleIndicator = savedIndicator != null ? savedIndicator.GetComponent<TMP_Text>() : null;
        // Runs last, once every button, label and indicator reference has been assigned.
        ApplyVideoGenerationFoldoutState();
    }

    private void NormalizeVideoGenerationPreviewLayout()
    {
        RectTransform workspace = FindVideoGenerationRect("VideoGenerationWorkspace");
        if (workspace != null)
        {
            // An existing LayoutElement is reused. Otherwise one is added.
            LayoutElement workspaceLayout = workspace.TryGetComponent(out LayoutElement existingWorkspaceLayout) ? existingWorkspaceLayout : workspace.gameObject.AddComponent<LayoutElement>();
            workspaceLayout.minHeight = VideoGenerationWorkspaceHeight;
            workspaceLayout.preferredHeight = VideoGenerationWorkspaceHeight;
            workspaceLayout.flexibleHeight = 0f;

            HorizontalLayoutGroup workspaceGroup = workspace.GetComponent<HorizontalLayoutGroup>();
            if (workspaceGroup != null)
            {
                workspaceGroup.childControlWidth = true;
                workspaceGroup.childControlHeight = true;
                workspaceGroup.childForceExpandWidth = false;
                workspaceGroup.childForceExpandHeight = true;
            }
        }

        RectTransform previewCard = FindVideoGenerationRect("VideoGenerationPreviewCard");
        if (previewCard != null)
        {
            LayoutElement cardLayout = previewCard.TryGetComponent(out LayoutElement existingCardLayout) ? existingCardLayout : previewCard.gameObject.AddComponent<LayoutElement>();
            cardLayout.flexibleWidth = 1f;
            cardLayout.flexibleHeight = 0f;

            VerticalLayoutGroup cardGroup = previewCard.GetComponent<VerticalLayoutGroup>();
            if (cardGroup != null)
            {
                cardGroup.padding = new RectOffset(18, 18, 18, 18);
                cardGroup.spacing = 12f;
                cardGroup.childControlWidth = true;
                cardGroup.childControlHeight = true;
                cardGroup.childForceExpandWidth = true;
                cardGroup.childForceExpandHeight = false;
            }
        }

        // The preview surface gets a fixed minimum height but flexible weight 1, so it can grow
        // taller.
        SetLayoutHeight(FindVideoGenerationRect("VideoGenerationPreviewSurface"), VideoGenerationPreviewSurfaceHeight, 1f);
    }

    /// <summary>
    /// Flattens a legacy settings scroll view by moving its content children directly into the card
    /// and destroying the view. Returns the card, or null when it is not found.
    /// </summary>
    private RectTransform EnsureVideoGenerationSettingsBodyRoot()
    {
        RectTransform settingsCard = videoGenerationPhaseRoot != null
            ? videoGenerationPhaseRoot
                .GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(x => string.Equals(x.name, "VideoGenerationSettingsCard", StringComparison.Ordinal)) as RectTransform
            : null;
        if (settingsCard == null)
        {
            return null;
        }

        Transform titleRow = FindDirectChild(settingsCard, "TitleRow");
        Transform legacyContentView = FindDirectChild(settingsCard, "VideoGenerationSettingsScrollView");
        if (legacyContentView != null)
        {
            ScrollRect scrollRect = legacyContentView.GetComponent<ScrollRect>();
            Transform scrollContent = scrollRect != null && scrollRect.content != null
                ? scrollRect.content
                : legacyContentView.GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(x => string.Equals(x.name, "Content", StringComparison.Ordinal));
            // Content goes right after TitleRow when there is one. Otherwise it takes the old
            // scroll view's own slot.
            int insertIndex = titleRow != null
                ? Mathf.Clamp(titleRow.GetSiblingIndex() + 1, 0, settingsCard.childCount)
                : legacyContentView.GetSiblingIndex();
            if (scrollContent != null)
            {
                // The list is a snapshot because reparenting changes the child collection while it
                // is being enumerated.
                foreach (Transform child in scrollContent.Cast<Transform>().ToList())
                {
                    child.SetParent(settingsCard, false);
                    // After SetParent the child already belongs to the card, so the valid range is
                    // 0..childCount-1. For example, with TitleRow at index 0, moved children land
                    // at 1, 2, 3 and so on, and an index past the end places the child last.
                    child.SetSiblingIndex(Mathf.Clamp(insertIndex, 0, settingsCard.childCount - 1));
                    insertIndex++;
                }
            }
            // Hidden at once because Destroy is deferred.
            legacyContentView.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(legacyContentView.gameObject);
        }
        return settingsCard;
    }

    private RectTransform FindVideoGenerationRect(string objectName)
    {
        if (videoGenerationPhaseRoot == null || string.IsNullOrWhiteSpace(objectName))
        {
            return null;
        }

        return videoGenerationPhaseRoot
            .GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(x => string.Equals(x.name, objectName, StringComparison.Ordinal)) as RectTransform;
    }

    private static Transform FindDirectChild(Transform parent, string childName)
    {
        if (parent == null || string.IsNullOrWhiteSpace(childName))
        {
            return null;
        }
        // Looks only at immediate children, not grandchildren.
        foreach (Transform child in parent)
        {
            if (string.Equals(child.name, childName, StringComparison.Ordinal))
            {
                return child;
            }
        }
        return null;
    }

    private static Transform FindDescendant(Transform parent, string childName)
    {
        if (parent == null || string.IsNullOrWhiteSpace(childName))
        {
            return null;
        }
        return parent
            .GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(x => x != parent && string.Equals(x.name, childName, StringComparison.Ordinal));
    }

    private static void UnwrapRuntimeVideoGenerationContainer(Transform settingsCard, string containerName)
    {
        if (settingsCard == null || string.IsNullOrWhiteSpace(containerName))
        {
            return;
        }

        foreach (Transform container in settingsCard.GetComponentsInChildren<Transform>(true)
                     .Where(x => string.Equals(x.name, containerName, StringComparison.Ordinal))
                     .OrderByDescending(GetTransformDepth)
                     .ToList())
        {
            // Children of a direct child take its slot. Children of a nested container are
            // appended at the end of the card.
            int insertIndex = container.parent == settingsCard
                ? container.GetSiblingIndex()
                : settingsCard.childCount;
            foreach (Transform child in container.Cast<Transform>().ToList())
            {
                child.SetParent(settingsCard, false);
                child.SetSiblingIndex(Mathf.Clamp(insertIndex, 0, settingsCard.childCount - 1));
                insertIndex++;
            }
            RemoveRuntimeVideoGenerationObject(container.gameObject);
        }
    }

    private static void RemoveRuntimeVideoGenerationObjects(Transform settingsCard, string objectName)
    {
        if (settingsCard == null || string.IsNullOrWhiteSpace(objectName))
        {
            return;
        }

        foreach (Transform candidate in settingsCard.GetComponentsInChildren<Transform>(true)
                     .Where(x => string.Equals(x.name, objectName, StringComparison.Ordinal))
                     .ToList())
        {
            RemoveRuntimeVideoGenerationObject(candidate.gameObject);
        }
    }

    private static void RemoveRuntimeVideoGenerationObject(GameObject target)
    {
        if (target == null)
        {
            return;
        }
        // Destroy only takes effect at the end of the frame, so the old object would still match
        // exact-name lookups run later in this frame. The rename stops FindDescendant and the
        // removal passes from picking it up instead of a replacement with the same name.
        target.name = target.name + "_Removed";
        // Deactivating hides the object and drops it out of activeSelf checks right away, before
        // the deferred Destroy runs.
        target.SetActive(false);
        UnityEngine.Object.Destroy(target);
    }

    private static int GetTransformDepth(Transform transform)
    {
        int depth = 0;
        // Counts the transform itself, so a root transform has depth 1.
        for (; transform != null; transform = transform.parent)
        {
            depth++;
        }
        return depth;
    }

    private static void NormalizeVideoGenerationElementHeights(Transform settingsCard)
    {
        if (settingsCard == null)
        {
            return;
        }
        VerticalLayoutGroup settingsVertical = settingsCard.GetComponent<VerticalLayoutGroup>();
        if (settingsVertical != null)
        {
            settingsVertical.spacing = 8f;
            settingsVertical.childControlWidth = true;
            settingsVertical.childControlHeight = true;
            settingsVertical.childForceExpandWidth = true;
            settingsVertical.childForceExpandHeight = false;
        }

        Transform formContent = FindDescendant(settingsCard, "VideoGenerationFormFoldoutContent");
        VerticalLayoutGroup formVertical = formContent != null ? formContent.GetComponent<VerticalLayoutGroup>() : null;
        if (formVertical != null)
        {
            formVertical.spacing = 8f;
            formVertical.childControlWidth = true;
            formVertical.childControlHeight = true;
            formVertical.childForceExpandWidth = true;
            formVertical.childForceExpandHeight = false;
        }

        SetLayoutHeight(FindDescendant(settingsCard, "TitleRow"), ChromaKeySectionHeaderHeight, 0f);
        SetLayoutHeight(FindDescendant(settingsCard, "StatusRow"), 26f, 0f);
        SetLayoutHeight(FindDescendant(settingsCard, "VideoInputState"), InputCardHelperHeight, 0f);
        SetLayoutHeight(FindDescendant(settingsCard, StreamingVideoLipSyncRowName), 32f, 0f);
        SetLayoutHeight(FindDescendant(settingsCard, "VideoDurationLabel"), VideoUsageTextLabelHeight, 0f);
        SetLayoutHeight(FindDescendant(settingsCard, "StreamingVideoDurationDropdown"), ChromaKeySectionHeaderHeight, 0f);
        SetLayoutHeight(FindDescendant(settingsCard, VideoUsageTextLabelName), VideoUsageTextLabelHeight, 0f);
        SetLayoutHeight(FindDescendant(settingsCard, StreamingVideoUsageTextInputName), VideoUsageTextInputHeight, 0f);
        SetLayoutHeight(FindDescendant(settingsCard, "VideoPromptLabel"), VideoUsageTextLabelHeight, 0f);
        SetLayoutHeight(FindDescendant(settingsCard, "StreamingVideoPromptInput"), 72f, 0f);
        SetLayoutHeight(FindDescendant(settingsCard, "StreamingSaveVideoRequestButton"), 48f, 0f);
        SetLayoutHeight(FindDescendant(settingsCard, "SavedGeneratedVideoFoldoutHeader"), ChromaKeySectionHeaderHeight, 0f);
    }

    /// <summary>
    /// Min and preferred are set to the same height, so the element stays fixed unless
    /// flexibleHeight is above zero. The rect is also resized now, so the size is right before the
    /// next layout rebuild.
    /// </summary>
    private static void SetLayoutHeight(Transform target, float height, float flexibleHeight = 0f)
    {
        if (target == null)
        {
            return;
        }
        LayoutElement layoutElement = target.TryGetComponent(out LayoutElement existingLayoutElement) ? existingLayoutElement : target.gameObject.AddComponent<LayoutElement>();
        layoutElement.minHeight = height;
        layoutElement.preferredHeight = height;
        layoutElement.flexibleHeight = flexibleHeight;
        if (target is RectTransform rect)
        {
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }
    }

    private static void RefreshRuntimeVerticalGroupPreferredHeight(GameObject root)
    {
        if (root == null)
        {
            return;
        }
        VerticalLayoutGroup vertical = root.GetComponent<VerticalLayoutGroup>();
        // A LayoutElement is added even when there is no VerticalLayoutGroup, in which case it is
        // left unchanged.
        LayoutElement element = root.TryGetComponent(out LayoutElement existingElement) ? existingElement : root.AddComponent<LayoutElement>();
        if (vertical == null)
        {
            return;
        }
        // Total is vertical padding plus each counted child's preferred height plus spacing
        // between them. For example, zero padding, children of 26, 32 and 48 and spacing 8 give
        // 106 + 2 × 8 = 122.
        float total = vertical.padding != null ? vertical.padding.vertical : 0f;
        int visibleChildren = 0;
        foreach (Transform child in root.transform)
        {
            // activeSelf is used, so a child that is hidden only through an inactive ancestor
            // still counts.
            if (child == null || !child.gameObject.activeSelf)
            {
                continue;
            }
            RectTransform rect = child as RectTransform;
            if (rect == null)
            {
                continue;
            }
            // Negative preferred heights are clamped to zero.
            total += Mathf.Max(0f, LayoutUtility.GetPreferredHeight(rect));
            visibleChildren++;
        }
        if (visibleChildren > 1)
        {
            total += vertical.spacing * (visibleChildren - 1);
        }
        element.minHeight = total;
        element.preferredHeight = total;
        element.flexibleHeight = 0f;
        RectTransform rootRect = root.transform as RectTransform;
        if (rootRect != null)
        {
            rootRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, total);
        }
    }

    private Transform ResolveStreamingGeneratedVideoScrollTransform(Transform settingsCard)
    {
        if (streamingGeneratedVideoListRoot != null)
        {
            // The search includes inactive objects and the list root itself.
            ScrollRect scrollRect = streamingGeneratedVideoListRoot.GetComponentInParent<ScrollRect>(true);
            if (scrollRect != null)
            {
                return scrollRect.transform;
            }
        }
        // If no ScrollRect is found, the current view name is tried first, then the two legacy
        // names.
        return FindDirectChild(settingsCard, SavedGeneratedVideoListScrollViewName)
               ?? FindDirectChild(settingsCard, LegacyGeneratedVideoRuntimeScrollViewName)
               ?? FindDirectChild(settingsCard, LegacyGeneratedVideoScrollViewName);
    }

    private GameObject CreateRuntimeVerticalGroup(string name, Transform parent, int siblingIndex, float spacing, RectOffset padding)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(LayoutElement), typeof(VerticalLayoutGroup));
        go.transform.SetParent(parent, false);
        // The new object is already a child here, so the index is clamped to childCount-1. An
        // oversized index puts it last.
        go.transform.SetSiblingIndex(Mathf.Clamp(siblingIndex, 0, parent.childCount - 1));
        go.GetComponent<LayoutElement>().flexibleWidth = 1f;
        VerticalLayoutGroup group = go.GetComponent<VerticalLayoutGroup>();
        group.padding = padding ?? new RectOffset(0, 0, 0, 0);
        group.spacing = spacing;
        group.childControlWidth = true;
        group.childControlHeight = true;
        group.childForceExpandWidth = true;
        group.childForceExpandHeight = false;
        return go;
    }

    private GameObject CreateRuntimeFoldoutHeader(string name, string title, Transform parent, int siblingIndex)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
        go.transform.SetParent(parent, false);
        go.transform.SetSiblingIndex(Mathf.Clamp(siblingIndex, 0, parent.childCount - 1));
        LayoutElement headerLayout = go.GetComponent<LayoutElement>();
        headerLayout.preferredHeight = ChromaKeySectionHeaderHeight;
        headerLayout.flexibleWidth = 1f;
        Image headerImage = go.GetComponent<Image>();
        Image source = ResolveFoldoutHeaderStyleSource();
        // The header copies the sprite and image type from the style source only when that source
        // has a sprite. Otherwise it uses a round-rect sprite, sliced when one is found.
        if (source != null && source.sprite != null)
        {
            headerImage.sprite = source.sprite;
            headerImage.type = source.type;
        }
        else
        {
            headerImage.sprite = FindRuntimeRoundRectSprite(parent);
            headerImage.type = headerImage.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        }
        headerImage.color = FoldoutHeaderColor;
        HorizontalLayoutGroup headerGroup = go.GetComponent<HorizontalLayoutGroup>();
        headerGroup.spacing = 8f;
        headerGroup.padding = new RectOffset(14, 14, 0, 0);
        headerGroup.childAlignment = TextAnchor.MiddleLeft;
        headerGroup.childControlWidth = true;
        headerGroup.childControlHeight = true;
        headerGroup.childForceExpandWidth = false;
        headerGroup.childForceExpandHeight = false;

        TMP_Text label = CreateRuntimeText("Label", go.transform, title, 16f, FoldoutTextColor, FontStyles.Bold);
        LayoutElement labelLayout = label.GetComponent<LayoutElement>();
        labelLayout.flexibleWidth = 1f;
        labelLayout.preferredHeight = 40f;
        TMP_Text indicator = CreateRuntimeText("Indicator", go.transform, "＋", FoldoutIndicatorFontSize, FoldoutTextColor, FontStyles.Bold);
        indicator.alignment = TextAlignmentOptions.Right;
        LayoutElement indicatorLayout = indicator.GetComponent<LayoutElement>();
        indicatorLayout.preferredWidth = FoldoutIndicatorWidth;
        indicatorLayout.preferredHeight = 40f;
        return go;
    }

    private void ConfigureFoldoutButton(Transform header, ref Button button, UnityEngine.Events.UnityAction onClick)
    {
        if (header == null)
        {
            return;
        }
        Image image = header.GetComponent<Image>();
        if (image == null)
        {
            image = header.gameObject.AddComponent<Image>();
        }
        image.color = FoldoutHeaderColor;
        Image styleSource = ResolveFoldoutHeaderStyleSource();
        if (styleSource != null && styleSource.sprite != null)
        {
            image.sprite = styleSource.sprite;
            image.type = styleSource.type;
        }
        else
        {
            // An existing sprite is kept and only set when missing.
            if (image.sprite == null)
            {
                image.sprite = FindRuntimeRoundRectSprite(header);
            }
            image.type = image.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        }
        // The header image is the button's target graphic and must receive raycasts for clicks to
        // register.
        image.raycastTarget = true;
        LayoutElement headerLayout = header.GetComponent<LayoutElement>();
        if (headerLayout != null)
        {
            // Heights are only raised to at least the header height, never lowered.
            headerLayout.minHeight = Mathf.Max(headerLayout.minHeight, ChromaKeySectionHeaderHeight);
            headerLayout.preferredHeight = Mathf.Max(headerLayout.preferredHeight, ChromaKeySectionHeaderHeight);
        }
        button = header.TryGetComponent(out Button existingButton) ? existingButton : header.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        // Removing before adding keeps repeated calls from registering the same handler twice.
        button.onClick.RemoveListener(onClick);
        button.onClick.AddListener(onClick);
    }
}
