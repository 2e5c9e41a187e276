using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using GLTFast;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
#if ENABLE_MEDIAPIPE_TASKS
using UnityEngine.Rendering.Universal;
using Mediapipe.Tasks.Vision.PoseLandmarker;
#endif

public sealed partial class RM_AituberStreamingUi : MonoBehaviour
{
    private void EnsureStreamingPresetUiReferences()
    {
        Transform searchRoot = transform.root != null ? transform.root : transform;

        if (presetButtonRoot == null)
        {
            RectTransform presetRoot = FindDescendantByName<RectTransform>(searchRoot, "PresetButtonRoot");
            if (presetRoot != null)
            {
                presetButtonRoot = presetRoot;
            }
        }

        if (presetSaveStatusText == null)
        {
            presetSaveStatusText = FindDescendantByName<TMP_Text>(searchRoot, "PresetSaveStatusText");
        }

        if (backgroundPresetToggleButton == null)
        {
            backgroundPresetToggleButton = FindDescendantByName<Button>(searchRoot, "BackgroundPresetToggleButton");
        }

        if (backgroundPresetContentRoot == null)
        {
            RectTransform backgroundPresetContent = FindDescendantByName<RectTransform>(searchRoot, "BackgroundPresetContent");
            if (backgroundPresetContent != null)
            {
                backgroundPresetContentRoot = backgroundPresetContent.gameObject;
            }
        }

        if (upperBodyVerticalSlider == null)
        {
            upperBodyVerticalSlider = FindDescendantByName<Slider>(searchRoot, "UpperBodyVerticalSlider");
        }

        if (upperBodyHorizontalSlider == null)
        {
            upperBodyHorizontalSlider = FindDescendantByName<Slider>(searchRoot, "UpperBodyHorizontalSlider");
        }

        if (upperBodyScaleSlider == null)
        {
            upperBodyScaleSlider = FindDescendantByName<Slider>(searchRoot, "UpperBodyScaleSlider");
        }

        if (upperBodyVerticalValueText == null)
        {
            upperBodyVerticalValueText = FindDescendantByName<TMP_Text>(searchRoot, "UpperBodyVerticalValueText");
        }

        if (upperBodyHorizontalValueText == null)
        {
            upperBodyHorizontalValueText = FindDescendantByName<TMP_Text>(searchRoot, "UpperBodyHorizontalValueText");
        }

        if (upperBodyScaleValueText == null)
        {
            upperBodyScaleValueText = FindDescendantByName<TMP_Text>(searchRoot, "UpperBodyScaleValueText");
        }

        if (applyUpperBodyOffsetButton == null)
        {
            applyUpperBodyOffsetButton = FindDescendantByName<Button>(searchRoot, "ApplyUpperBodyOffsetButton");
        }

        if (resetUpperBodyOffsetButton == null)
        {
            resetUpperBodyOffsetButton = FindDescendantByName<Button>(searchRoot, "ResetUpperBodyOffsetButton");
        }

        if (openVideoGenerationButton == null)
        {
            openVideoGenerationButton = FindDescendantByName<Button>(searchRoot, "OpenVideoGenerationButton");
        }

        if (videoGenerationToggleButton == null)
        {
            videoGenerationToggleButton = FindDescendantByName<Button>(searchRoot, "VideoGenerationToggleButton");
        }

        if (videoGenerationContentRoot == null)
        {
            RectTransform videoGenerationContent = FindDescendantByName<RectTransform>(searchRoot, "VideoGenerationContent");
            if (videoGenerationContent != null)
            {
                videoGenerationContentRoot = videoGenerationContent.gameObject;
            }
        }

        ResolvePositionChangeConfirmWindowReferences(searchRoot);
        ResolveVideoGenerationWindowReferences(searchRoot);
        ResolveGeneratedVideoDeleteConfirmWindowReferences(searchRoot);
        EnsureUpperBodyScaleSliderFallback();

        if (presetButtonRoot == null || upperBodyVerticalSlider == null || upperBodyHorizontalSlider == null || upperBodyScaleSlider == null || applyUpperBodyOffsetButton == null || resetUpperBodyOffsetButton == null || openVideoGenerationButton == null || backgroundPresetToggleButton == null || videoGenerationToggleButton == null)
        {
            Debug.LogWarning("[AITuberStreaming] 背景プリセットUIがシーンに配置されていません。Tools/RuntimeMeshy/Create AITuber Streaming Prototype Scene または静的UI補完を実行してください。");
        }
    }

    private void EnsureUpperBodyScaleSliderFallback()
    {
        if (upperBodyScaleSlider != null || upperBodyHorizontalSlider == null)
        {
            return;
        }

        Transform horizontalSliderRow = upperBodyHorizontalSlider.transform.parent;
        if (horizontalSliderRow == null || horizontalSliderRow.parent == null)
        {
            return;
        }

        GameObject scaleRow = Instantiate(horizontalSliderRow.gameObject, horizontalSliderRow.parent);
        scaleRow.name = "UpperBodyScaleSliderRow";
        scaleRow.transform.SetSiblingIndex(horizontalSliderRow.GetSiblingIndex() + 1);
        upperBodyScaleSlider = scaleRow.GetComponentInChildren<Slider>(true);
        if (upperBodyScaleSlider != null)
        {
            upperBodyScaleSlider.name = "UpperBodyScaleSlider";
            upperBodyScaleSlider.onValueChanged.RemoveAllListeners();
            upperBodyScaleSlider.minValue = UpperBodyScaleMin;
            upperBodyScaleSlider.maxValue = 3f;
            upperBodyScaleSlider.wholeNumbers = false;
            upperBodyScaleSlider.value = 1f;
        }

        TMP_Text[] labels = scaleRow.GetComponentsInChildren<TMP_Text>(true);
        if (labels.Length > 0)
        {
            labels[0].text = RM_Loc.T("拡大");
        }
        if (labels.Length > 1)
        {
            upperBodyScaleValueText = labels[1];
            upperBodyScaleValueText.name = "UpperBodyScaleValueText";
            upperBodyScaleValueText.text = "1";
        }
    }

    private void BindStreamingPresetUi()
    {
        if (presetDropdown != null)
        {
            presetDropdown.onValueChanged.RemoveListener(HandlePresetDropdownChanged);
            presetDropdown.onValueChanged.AddListener(HandlePresetDropdownChanged);
        }

        ConfigureUpperBodySliders();
        if (backgroundPresetToggleButton != null)
        {
            backgroundPresetToggleButton.onClick.RemoveListener(ToggleBackgroundPresetSection);
            backgroundPresetToggleButton.onClick.AddListener(ToggleBackgroundPresetSection);
        }

        if (videoGenerationToggleButton != null)
        {
            videoGenerationToggleButton.onClick.RemoveListener(ToggleVideoGenerationSection);
            videoGenerationToggleButton.onClick.AddListener(ToggleVideoGenerationSection);
        }

        if (applyUpperBodyOffsetButton != null)
        {
            applyUpperBodyOffsetButton.onClick.RemoveListener(HandleApplyUpperBodyOffsetClicked);
            applyUpperBodyOffsetButton.onClick.AddListener(HandleApplyUpperBodyOffsetClicked);
        }
        if (resetUpperBodyOffsetButton != null)
        {
            resetUpperBodyOffsetButton.onClick.RemoveListener(HandleResetUpperBodyOffsetClicked);
            resetUpperBodyOffsetButton.onClick.AddListener(HandleResetUpperBodyOffsetClicked);
        }

        if (upperBodyVerticalSlider != null)
        {
            upperBodyVerticalSlider.onValueChanged.RemoveListener(HandleUpperBodyVerticalSliderChanged);
            upperBodyVerticalSlider.onValueChanged.AddListener(HandleUpperBodyVerticalSliderChanged);
        }

        if (upperBodyHorizontalSlider != null)
        {
            upperBodyHorizontalSlider.onValueChanged.RemoveListener(HandleUpperBodyHorizontalSliderChanged);
            upperBodyHorizontalSlider.onValueChanged.AddListener(HandleUpperBodyHorizontalSliderChanged);
        }

        if (upperBodyScaleSlider != null)
        {
            upperBodyScaleSlider.onValueChanged.RemoveListener(HandleUpperBodyScaleSliderChanged);
            upperBodyScaleSlider.onValueChanged.AddListener(HandleUpperBodyScaleSliderChanged);
        }

        if (positionChangeConfirmButton != null)
        {
            positionChangeConfirmButton.onClick.RemoveListener(ConfirmPendingUpperBodyOffset);
            positionChangeConfirmButton.onClick.AddListener(ConfirmPendingUpperBodyOffset);
        }

        if (positionChangeCancelButton != null)
        {
            positionChangeCancelButton.onClick.RemoveListener(HidePositionChangeConfirmWindow);
            positionChangeCancelButton.onClick.AddListener(HidePositionChangeConfirmWindow);
        }
        if (openVideoGenerationButton != null)
        {
            openVideoGenerationButton.onClick.RemoveListener(HandleSaveVideoGenerationRequest);
            openVideoGenerationButton.onClick.AddListener(HandleSaveVideoGenerationRequest);
        }
        if (generatedVideoDeleteConfirmButton != null)
        {
            generatedVideoDeleteConfirmButton.onClick.RemoveListener(ConfirmDeleteGeneratedVideo);
            generatedVideoDeleteConfirmButton.onClick.AddListener(ConfirmDeleteGeneratedVideo);
        }
        if (generatedVideoDeleteCancelButton != null)
        {
            generatedVideoDeleteCancelButton.onClick.RemoveListener(HideGeneratedVideoDeleteConfirmWindow);
            generatedVideoDeleteCancelButton.onClick.AddListener(HideGeneratedVideoDeleteConfirmWindow);
        }

        if (positionChangeConfirmWindowRoot != null)
        {
            positionChangeConfirmWindowRoot.SetActive(false);
        }
        if (generatedVideoDeleteConfirmWindowRoot != null)
        {
            generatedVideoDeleteConfirmWindowRoot.SetActive(false);
        }

        RefreshSectionToggleLabels();
    }

    private void UnbindStreamingPresetUi()
    {
        if (presetDropdown != null)
        {
            presetDropdown.onValueChanged.RemoveListener(HandlePresetDropdownChanged);
        }
        if (applyUpperBodyOffsetButton != null)
        {
            applyUpperBodyOffsetButton.onClick.RemoveListener(HandleApplyUpperBodyOffsetClicked);
        }
        if (resetUpperBodyOffsetButton != null)
        {
            resetUpperBodyOffsetButton.onClick.RemoveListener(HandleResetUpperBodyOffsetClicked);
        }
        if (backgroundPresetToggleButton != null)
        {
            backgroundPresetToggleButton.onClick.RemoveListener(ToggleBackgroundPresetSection);
        }

        if (videoGenerationToggleButton != null)
        {
            videoGenerationToggleButton.onClick.RemoveListener(ToggleVideoGenerationSection);
        }

        if (upperBodyVerticalSlider != null)
        {
            upperBodyVerticalSlider.onValueChanged.RemoveListener(HandleUpperBodyVerticalSliderChanged);
        }

        if (upperBodyHorizontalSlider != null)
        {
            upperBodyHorizontalSlider.onValueChanged.RemoveListener(HandleUpperBodyHorizontalSliderChanged);
        }

        if (upperBodyScaleSlider != null)
        {
            upperBodyScaleSlider.onValueChanged.RemoveListener(HandleUpperBodyScaleSliderChanged);
        }

        if (positionChangeConfirmButton != null)
        {
            positionChangeConfirmButton.onClick.RemoveListener(ConfirmPendingUpperBodyOffset);
        }

        if (positionChangeCancelButton != null)
        {
            positionChangeCancelButton.onClick.RemoveListener(HidePositionChangeConfirmWindow);
        }
        if (openVideoGenerationButton != null)
        {
            openVideoGenerationButton.onClick.RemoveListener(HandleSaveVideoGenerationRequest);
        }
        if (generatedVideoDeleteConfirmButton != null)
        {
            generatedVideoDeleteConfirmButton.onClick.RemoveListener(ConfirmDeleteGeneratedVideo);
        }
        if (generatedVideoDeleteCancelButton != null)
        {
            generatedVideoDeleteCancelButton.onClick.RemoveListener(HideGeneratedVideoDeleteConfirmWindow);
        }

        for (int index = 0; index < _presetButtons.Count; index++)
        {
            Button presetButton = _presetButtons[index];
            if (presetButton != null)
            {
                presetButton.onClick.RemoveAllListeners();
            }
        }
    }

    private void RebuildPresetOptions()
    {
        _resolvedPresets.Clear();
        RM_AituberStreamingPresetCatalog catalog = ResolvePresetCatalog();
        if (catalog != null)
        {
            foreach (RM_AituberStreamingPresetCatalog.StreamingPreset preset in catalog.Presets)
            {
                if (preset != null && !string.IsNullOrWhiteSpace(preset.Id))
                {
                    _resolvedPresets.Add(preset);
                }
            }
        }

        if (_resolvedPresets.Count == 0)
        {
            _resolvedPresets.AddRange(CreateBuiltInStreamingPresets());
        }
        AppendGeneratedBackgroundPresets();

        RefreshPresetOptionWidgets();
    }

    private void RefreshPresetOptionWidgets()
    {
        if (presetDropdown != null)
        {
            _suppressPresetUiEvents = true;
            presetDropdown.ClearOptions();
            presetDropdown.AddOptions(_resolvedPresets.Select(x => RM_Loc.T(x.Label)).ToList());
            _suppressPresetUiEvents = false;
        }

        RebuildPresetButtons();
    }

    private void AppendGeneratedBackgroundPresets()
    {
        foreach (RM_MeshySave.GeneratedBackgroundPreset generated in RM_MeshySave.LoadGeneratedBackgroundPresets())
        {
            if (generated == null || string.IsNullOrWhiteSpace(generated.id) || string.IsNullOrWhiteSpace(generated.imagePath) || !File.Exists(generated.imagePath))
            {
                continue;
            }
            if (_resolvedPresets.Any(x => x != null && string.Equals(x.Id, generated.id, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            Sprite sprite = LoadGeneratedBackgroundSprite(generated.imagePath);
            if (sprite == null)
            {
                continue;
            }
            _resolvedPresets.Add(CreateGeneratedBackgroundPreset(generated.id, generated.label, sprite));
        }
    }

    private static RM_AituberStreamingPresetCatalog.StreamingPreset CreateGeneratedBackgroundPreset(string presetId, string label, Sprite backgroundSprite)
    {
        RM_AituberStreamingPresetCatalog.StreamingPreset preset = new RM_AituberStreamingPresetCatalog.StreamingPreset();
        preset.Configure(
            presetId,
            string.IsNullOrWhiteSpace(label) ? presetId : label,
            0f,
            0f,
            new[]
            {
                RM_AituberStreamingPresetCatalog.PreviewFrameLayer.CreateBackground("background", RM_Loc.T("背景"), backgroundSprite, Color.white),
                RM_AituberStreamingPresetCatalog.PreviewFrameLayer.CreateLivePreview(),
                RM_AituberStreamingPresetCatalog.PreviewFrameLayer.CreateVideoOverlay()
            },
            1f);
        return preset;
    }

    private Sprite LoadGeneratedBackgroundSprite(string imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return null;
        }

        string fullPath = Path.GetFullPath(imagePath);
        if (_generatedBackgroundSpriteCache.TryGetValue(fullPath, out Sprite cachedSprite) && cachedSprite != null)
        {
            return cachedSprite;
        }

        try
        {
            byte[] bytes = File.ReadAllBytes(fullPath);
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(bytes))
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            _generatedBackgroundTextures.Add(texture);
            _generatedBackgroundSpriteCache[fullPath] = sprite;
            return sprite;
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[AITuberStreaming] 生成背景画像の読み込みに失敗しました: " + imagePath + " / " + exception.Message);
            return null;
        }
    }

    public bool AddGeneratedBackgroundPresetForExternal(string presetId, string label, string imagePath)
    {
        if (string.IsNullOrWhiteSpace(presetId) || string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            return false;
        }
        if (_resolvedPresets.Count == 0)
        {
            RebuildPresetOptions();
        }
        string trimmedId = presetId.Trim();
        if (!_resolvedPresets.Any(x => x != null && string.Equals(x.Id, trimmedId, StringComparison.OrdinalIgnoreCase)))
        {
            Sprite sprite = LoadGeneratedBackgroundSprite(imagePath);
            if (sprite == null)
            {
                return false;
            }
            _resolvedPresets.Add(CreateGeneratedBackgroundPreset(trimmedId, label, sprite));
        }
        float offsetVertical = upperBodyVerticalBias;
        float offsetHorizontal = upperBodyHorizontalBias;
        float offsetScale = upperBodyScale;
        float yaw = _characterYaw;
        float pitch = _characterPitch;
        Vector3 armPoseLeftUpperArm = _armPoseLeftUpperArm;
        Vector3 armPoseLeftLowerArm = _armPoseLeftLowerArm;
        Vector3 armPoseRightUpperArm = _armPoseRightUpperArm;
        Vector3 armPoseRightLowerArm = _armPoseRightLowerArm;
        Vector3 armPoseHead = _armPoseHead;
        RefreshPresetOptionWidgets();
        SelectStreamingPreset(trimmedId, true);
        if (!string.IsNullOrWhiteSpace(_currentCharacterKey))
        {
            RefreshCurrentPresetState(true);
            if (_currentPresetState != null)
            {
                _currentPresetState.presetLabel = _currentPreset != null ? _currentPreset.Label : _currentPresetState.presetLabel;
                _currentPresetState.hasUpperBodyOffsetOverride = true;
                _currentPresetState.upperBodyVerticalBias = offsetVertical;
                _currentPresetState.upperBodyHorizontalBias = offsetHorizontal;
                _currentPresetState.upperBodyScale = offsetScale;
                _currentPresetState.characterYaw = yaw;
                _currentPresetState.characterPitch = pitch;
                _currentPresetState.armPoseLeftUpperArm = armPoseLeftUpperArm;
                _currentPresetState.armPoseLeftLowerArm = armPoseLeftLowerArm;
                _currentPresetState.armPoseRightUpperArm = armPoseRightUpperArm;
                _currentPresetState.armPoseRightLowerArm = armPoseRightLowerArm;
                _currentPresetState.armPoseHead = armPoseHead;
                RM_MeshySave.SaveStreamingPresetState(_currentPresetState);
            }
            ApplyCurrentPresetFraming(_loadedCharacter != null);
            RefreshUpperBodyOffsetInputs();
            RefreshPresetSaveStatus();
        }
        return true;
    }

    public bool RemoveGeneratedBackgroundPresetForExternal(string presetId)
    {
        if (string.IsNullOrWhiteSpace(presetId))
        {
            return false;
        }
        string trimmedId = presetId.Trim();
        int removed = _resolvedPresets.RemoveAll(x => x != null && string.Equals(x.Id, trimmedId, StringComparison.OrdinalIgnoreCase));
        if (removed <= 0)
        {
            return false;
        }
        bool wasCurrent = string.Equals(CurrentPresetId, trimmedId, StringComparison.OrdinalIgnoreCase);
        RefreshPresetOptionWidgets();
        if (wasCurrent)
        {
            SelectStreamingPreset(_resolvedPresets.Count > 0 ? _resolvedPresets[0].Id : string.Empty, true);
        }
        return true;
    }

    private RM_AituberStreamingPresetCatalog ResolvePresetCatalog()
    {
        if (presetCatalog != null)
        {
            return presetCatalog;
        }

        if (!string.IsNullOrWhiteSpace(fallbackPresetCatalogResourcePath))
        {
            presetCatalog = Resources.Load<RM_AituberStreamingPresetCatalog>(fallbackPresetCatalogResourcePath.Trim());
        }

        return presetCatalog;
    }

    private string ResolveInitialPresetId()
    {
        if (!string.IsNullOrWhiteSpace(initialPresetId))
        {
            return initialPresetId.Trim();
        }

        RM_AituberStreamingPresetCatalog catalog = ResolvePresetCatalog();
        if (catalog != null && !string.IsNullOrWhiteSpace(catalog.DefaultPresetId))
        {
            return catalog.DefaultPresetId;
        }

        return _resolvedPresets.Count > 0 ? _resolvedPresets[0].Id : string.Empty;
    }

    private void HandlePresetDropdownChanged(int index)
    {
        if (_suppressPresetUiEvents || index < 0 || index >= _resolvedPresets.Count)
        {
            return;
        }

        SelectStreamingPreset(_resolvedPresets[index].Id, true);
    }

    private void ToggleBackgroundPresetSection()
    {
        ToggleSection(backgroundPresetContentRoot);
    }

    private void ToggleVideoGenerationSection()
    {
        ToggleSection(videoGenerationContentRoot);
    }

    private void ToggleSection(GameObject sectionRoot)
    {
        if (sectionRoot == null)
        {
            return;
        }

        sectionRoot.SetActive(!sectionRoot.activeSelf);
        RefreshSectionToggleLabels();
        RebuildStreamingSidebarLayout();
    }

    private void RefreshSectionToggleLabels()
    {
        SetToggleLabel(backgroundPresetToggleButton, RM_Loc.T("背景プリセット"), backgroundPresetContentRoot);
        SetToggleLabel(videoGenerationToggleButton, RM_Loc.T("動画生成"), videoGenerationContentRoot);
    }

    private static void SetToggleLabel(Button button, string title, GameObject sectionRoot)
    {
        if (button == null)
        {
            return;
        }

        TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
        if (label != null)
        {
            bool isOpen = sectionRoot == null || sectionRoot.activeSelf;
            label.text = isOpen ? title + " -" : title + " +";
        }
    }

    private void RebuildStreamingSidebarLayout()
    {
        Canvas.ForceUpdateCanvases();
        RectTransform rootRect = transform.root as RectTransform;
        if (rootRect != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(rootRect);
        }
    }
}
