/*
 * Builds and drives the streaming-preview settings panel and its list of generated videos, reading
 * values from and pushing edits to the `_streamingPreviewUi` object. `RefreshStreamingSettingsUi`
 * copies the preview's current framing, angle and pose values into the sliders while
 * `_suppressStreamingOffsetEvents` is set, so the slider change handlers do not echo those values
 * back. It then refreshes the value labels, the preset status and the video rows. Video rows are
 * rebuilt from `CollectStreamingVideoListEntries`, which merges the current preset's videos with
 * green-screen videos shared from the same character's other presets. Each row can save usage text
 * and repair a missing thumbnail, and a successful repair triggers another rebuild.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{

    /// <summary>
    /// Turns a background file path into a short display name: the file name without its extension,
    /// trimmed, with each whitespace run collapsed to one space, and cut to 24 characters. For
    /// example "  my   beach  photo.png" becomes "my beach photo".
    /// </summary>
    private static string BuildImportedBackgroundLabel(string sourcePath)
    {
        // `Path.GetFileNameWithoutExtension` returns null for a null path, so the `??` keeps the
        // later `Trim` call from throwing.
        string label = Path.GetFileNameWithoutExtension(sourcePath) ?? string.Empty;
        label = Regex.Replace(label.Trim(), "\\s+", " ");
        if (string.IsNullOrWhiteSpace(label))
        {
            // A name that is empty after trimming, such as one made only of spaces, falls back to
            // a fixed label instead of showing a blank entry.
            return RM_Loc.T("読み込んだ背景");
        }

        return label.Length <= 24 ? label : label.Substring(0, 24);
    }

    /// <summary>
    /// Pushes the preview's current values into every slider, then refreshes the dependent labels
    /// and lists. It does nothing until the preview UI is assigned.
    /// </summary>
    private void RefreshStreamingSettingsUi()
    {
        if (_streamingPreviewUi == null)
        {
            return;
        }

        // Setting `Slider.value` fires `onValueChanged`. The handlers below return early while
        // this flag is true, so this sync does not send the same values back to the preview as new
        // edits.
        _suppressStreamingOffsetEvents = true;
        if (streamingVerticalOffsetSlider != null)
        {
            streamingVerticalOffsetSlider.minValue = -1f;
            streamingVerticalOffsetSlider.maxValue = 1f;
            streamingVerticalOffsetSlider.wholeNumbers = false;
            // Range bounds are set before the value. A value outside the range is clamped by the
            // slider, so setting the value first could store a clamped number.
            streamingVerticalOffsetSlider.value = _streamingPreviewUi.CurrentUpperBodyVerticalBias;
        }

        if (streamingHorizontalOffsetSlider != null)
        {
            streamingHorizontalOffsetSlider.minValue = StreamingHorizontalBiasMin;
            streamingHorizontalOffsetSlider.maxValue = 10f;
            streamingHorizontalOffsetSlider.wholeNumbers = false;
            streamingHorizontalOffsetSlider.value = _streamingPreviewUi.CurrentUpperBodyHorizontalBias;
        }

        if (streamingScaleSlider != null)
        {
            streamingScaleSlider.minValue = StreamingScaleMin;
            streamingScaleSlider.maxValue = 3f;
            streamingScaleSlider.wholeNumbers = false;
            streamingScaleSlider.value = _streamingPreviewUi.CurrentUpperBodyScale;
        }

        if (streamingYawSlider != null)
        {
            streamingYawSlider.minValue = StreamingYawMin;
            streamingYawSlider.maxValue = 180f;
            streamingYawSlider.wholeNumbers = false;
            streamingYawSlider.value = _streamingPreviewUi.CurrentCharacterYaw;
        }

        if (streamingPitchSlider != null)
        {
            streamingPitchSlider.minValue = StreamingPitchMin;
            streamingPitchSlider.maxValue = StreamingPitchMax;
            streamingPitchSlider.wholeNumbers = false;
            streamingPitchSlider.value = _streamingPreviewUi.CurrentCharacterPitch;
        }

        // 各部位の 3 本のスライダーが x/y/z に対応する。末尾の 3 本は頭の向き。
        Vector3[] armPoses = new[]
        {
            _streamingPreviewUi.CurrentArmPoseLeftUpperArm,
            _streamingPreviewUi.CurrentArmPoseLeftLowerArm,
            _streamingPreviewUi.CurrentArmPoseRightUpperArm,
            _streamingPreviewUi.CurrentArmPoseRightLowerArm,
            _streamingPreviewUi.CurrentArmPoseHead
        };

        // Slider `i` belongs to body part `i / 3` and axis `i % 3`, so the list order must follow
        // the `armPoses` array, three sliders per part. For example, `i` = 7 reads `armPoses[2]`,
        // the right upper arm, and takes its y value because 7 % 3 = 1.
        for (int i = 0; i < armPoseSliders.Count; i++)
        {
            Slider pose = armPoseSliders[i];
            if (pose == null)
            {
                continue;
            }

            // The last three slider labels are the head sliders, which use the head offset range
            // instead of the arm range.
            bool headRange = i >= ArmPoseSliderLabels.Length - 3;
            pose.minValue = headRange ? HeadPoseOffsetMin : ArmPoseOffsetMin;
            pose.maxValue = headRange ? HeadPoseOffsetMax : ArmPoseOffsetMax;
            pose.wholeNumbers = false;
            Vector3 point = armPoses[i / 3];
            pose.value = i % 3 == 0 ? point.x : (i % 3 == 1 ? point.y : point.z);
        }

        // The flag is cleared before the value texts are refreshed, so that later user drags are
        // handled normally again.
        _suppressStreamingOffsetEvents = false;
        RefreshStreamingOffsetValueTexts();
        if (streamingPresetStatusText != null)
        {
            streamingPresetStatusText.text = _streamingPreviewUi.BuildPresetStatusForExternal();
        }

        RefreshStreamingPresetPickerDisplay();
        // The video list depends on the current preset, so it is rebuilt along with the settings.
        // The rebuild may be deferred while a usage text is being edited.
        RebuildStreamingGeneratedVideoRows();
    }

    /// <summary>
    /// The preview call takes both offsets together, so this handler pairs the new vertical value
    /// with the current horizontal slider value, or 0 when that slider is missing.
    /// </summary>
    private void HandleStreamingVerticalOffsetChanged(float value)
    {
        if (_suppressStreamingOffsetEvents || _streamingPreviewUi == null)
        {
            return;
        }

        _streamingPreviewUi.PreviewUpperBodyOffsetForExternal(
            value,
            streamingHorizontalOffsetSlider != null ? streamingHorizontalOffsetSlider.value : 0f);
        RefreshStreamingOffsetValueTexts();
    }

    /// <summary>
    /// This mirrors the vertical handler: the new horizontal value is sent together with the
    /// vertical slider's current value.
    /// </summary>
    private void HandleStreamingHorizontalOffsetChanged(float value)
    {
        if (_suppressStreamingOffsetEvents || _streamingPreviewUi == null)
        {
            return;
        }

        _streamingPreviewUi.PreviewUpperBodyOffsetForExternal(
            streamingVerticalOffsetSlider != null ? streamingVerticalOffsetSlider.value : 0f,
            value);
        RefreshStreamingOffsetValueTexts();
    }

    /// <summary>
    /// The framing call needs both offsets as well as the scale, so all three are read from the
    /// sliders together.
    /// </summary>
    private void HandleStreamingScaleChanged(float value)
    {
        if (_suppressStreamingOffsetEvents || _streamingPreviewUi == null)
        {
            return;
        }

        _streamingPreviewUi.PreviewUpperBodyFramingForExternal(
            streamingVerticalOffsetSlider != null ? streamingVerticalOffsetSlider.value : 0f,
            streamingHorizontalOffsetSlider != null ? streamingHorizontalOffsetSlider.value : 0f,
            value);
        RefreshStreamingOffsetValueTexts();
    }

    // 保存値(-180〜180) の値をそのまま渡す。
    private void HandleStreamingYawChanged(float value)
    {
        if (_suppressStreamingOffsetEvents || _streamingPreviewUi == null)
        {
            return;
        }

        _streamingPreviewUi.PreviewCharacterYawForExternal(value);
        RefreshStreamingOffsetValueTexts();
    }

    /// <summary>
    /// Writes each slider's value into its label. Offsets and scale show up to three decimals, so
    /// 0.12345 shows as "0.123" and 1 shows as "1". Angles show one decimal and a degree sign, so
    /// 12.34 shows as "12.3°".
    /// </summary>
    private void RefreshStreamingOffsetValueTexts()
    {
        if (streamingVerticalOffsetValueText != null && streamingVerticalOffsetSlider != null)
        {
            streamingVerticalOffsetValueText.text = streamingVerticalOffsetSlider.value.ToString("0.###");
        }

        if (streamingHorizontalOffsetValueText != null && streamingHorizontalOffsetSlider != null)
        {
            streamingHorizontalOffsetValueText.text = streamingHorizontalOffsetSlider.value.ToString("0.###");
        }

        if (streamingScaleValueText != null && streamingScaleSlider != null)
        {
            streamingScaleValueText.text = streamingScaleSlider.value.ToString("0.###");
        }

        if (streamingYawValueText != null && streamingYawSlider != null)
        {
            streamingYawValueText.text = streamingYawSlider.value.ToString("0.#") + "°";
        }

        if (streamingPitchValueText != null && streamingPitchSlider != null)
        {
            streamingPitchValueText.text = streamingPitchSlider.value.ToString("0.#") + "°";
        }

        // The loop stops at the shorter of the two lists, so a label without a matching slider, or
        // a slider without a label, is skipped instead of indexing out of range.
        for (int i = 0; i < armPoseValueTexts.Count && i < armPoseSliders.Count; i++)
        {
            if (armPoseValueTexts[i] != null && armPoseSliders[i] != null)
            {
                armPoseValueTexts[i].text = armPoseSliders[i].value.ToString("0.#") + "°";
            }
        }
    }

    /// <summary>
    /// Fills the duration dropdown with 4 to 15 seconds: `Range(4, 12)` yields twelve entries
    /// starting at 4. Index 1 is 5 seconds, which is the default.
    /// </summary>
    private void InitializeStreamingVideoDurationOptions()
    {
        if (streamingVideoDurationDropdown == null)
        {
            return;
        }

        streamingVideoDurationDropdown.ClearOptions();
        streamingVideoDurationDropdown.AddOptions(Enumerable.Range(4, 12).Select(x => RM_Loc.T("{0}秒", x)).ToList());
        streamingVideoDurationDropdown.value = 1;
        streamingVideoDurationDropdown.RefreshShownValue();
    }

    /// <summary>
    /// Maps a dropdown index back to seconds as index + 4, clamped to 4–15. For example, index 11
    /// gives 15. Without a dropdown it returns 5, the same value as the dropdown's default index.
    /// </summary>
    private int ResolveStreamingVideoDurationSec()
    {
        return streamingVideoDurationDropdown == null
            ? 5
            : Mathf.Clamp(streamingVideoDurationDropdown.value + 4, 4, 15);
    }

    /// <summary>
    /// Destroys every existing row and creates a new one for each video entry, or a single
    /// placeholder row when there are none.
    /// </summary>
    private void RebuildStreamingGeneratedVideoRows()
    {
        // 打ち込みで開いている行が残っているときは、作り直しを見送って後で片付けます。
        if (!string.IsNullOrEmpty(_editingStreamingVideoUsageId))
        {
            // The pending flag records that a rebuild was skipped. Destroying rows now would
            // remove the input field being edited.
            _pendingStreamingGeneratedVideoRowsRebuild = true;
            return;
        }
        _pendingStreamingGeneratedVideoRowsRebuild = false;

        foreach (GameObject row in _streamingGeneratedVideoRows)
        {
            if (row != null)
            {
                Destroy(row);
            }
        }

        // The list is cleared even when the early return below follows, so no destroyed rows stay
        // tracked.
        _streamingGeneratedVideoRows.Clear();

        if (streamingGeneratedVideoListRoot == null || _streamingPreviewUi == null)
        {
            return;
        }

        List<StreamingVideoListEntry> videos = CollectStreamingVideoListEntries();
        if (videos.Count == 0)
        {
            // The placeholder row has no callbacks or thumbnail path, so it gets no thumbnail
            // slot, no usage row and no buttons.
            _streamingGeneratedVideoRows.Add(CreateStreamingVideoRow(
                RM_Loc.T("この背景の動画はまだありません"),
                RM_Loc.T("動画の内容を入力して生成してください"),
                null,
                null,
                null));
            RefreshStreamingGeneratedVideoScrollLayout(true);
            return;
        }

        foreach (StreamingVideoListEntry entry in videos)
        {
            RM_MeshySave.StreamingGeneratedVideo video = entry.video;
            if (video == null)
            {
                continue;
            }

            // Runs without waiting for the result. A successful repair calls this rebuild again,
            // and the repair's attempted-id check stops that from looping.
            RepairStreamingVideoThumbnailAsync(entry).Forget();

            // There are three tags: green-screen video of this preset, green-screen video shared
            // from another preset, or older video with its background baked in.
            string chromaStatus = video.transparentBackground
                ? (entry.sharedFromOtherPreset ? RM_Loc.T(" [グリーンバック・共通]") : RM_Loc.T(" [グリーンバック]"))
                : RM_Loc.T(" [旧形式(背景込み)]");
            // The owner keys are copied into locals so each row's lambdas save back to the preset
            // that owns the video. For shared videos this is not the current preset.
            string ownerPresetId = entry.ownerPresetId;
            string ownerCharacterKey = entry.ownerCharacterKey;
            GameObject row = CreateStreamingVideoRow(
                ResolveStreamingVideoDisplayLabel(video) + " [" + RM_StreamingVideoStatus.ToDisplayLabel(video) + "]" + chromaStatus,
                string.IsNullOrWhiteSpace(video.motionPrompt) ? RM_Loc.T("動画内容なし") : video.motionPrompt,
                video.thumbnailPath,
                playButton => HandleStreamingVideoPlayClickedAsync(video, playButton).Forget(),
                () => ShowStreamingVideoDeleteConfirm(video, ownerPresetId),
                video.usageCustomText,
                video.id,
                usageText => ApplyStreamingVideoUsageText(video, ownerCharacterKey, ownerPresetId, usageText),
                video.transparentBackground ? () => OpenChromaKeyCheckPopup(video, ownerCharacterKey) : null,
                _streamingPreviewUi != null
                    ? _streamingPreviewUi.ResolveGeneratedVideoPlayButtonLabelForExternal(ResolvePlayableVideoLocation(video))
                    : RM_Loc.T("再生"));
            _streamingGeneratedVideoRows.Add(row);
        }

        RefreshStreamingGeneratedVideoScrollLayout(true);
    }

    // 現在の背景の動画一覧を返す。同じキャラの別の背景にあるグリーンバック済みの動画も、
    // 重ならないように後ろへ加える。
    private List<StreamingVideoListEntry> CollectStreamingVideoListEntries()
    {
        List<StreamingVideoListEntry> results = new List<StreamingVideoListEntry>();
        if (_streamingPreviewUi == null)
        {
            return results;
        }

        string currentPresetId = _streamingPreviewUi.CurrentPresetId ?? string.Empty;
        IReadOnlyList<RM_MeshySave.StreamingGeneratedVideo> current = _streamingPreviewUi.GetCurrentGeneratedVideos();
        if (current != null)
        {
            foreach (RM_MeshySave.StreamingGeneratedVideo video in current)
            {
                if (video != null)
                {
                    results.Add(new StreamingVideoListEntry
                    {
                        video = video,
                        ownerPresetId = currentPresetId,
                        ownerCharacterKey = _streamingPreviewUi.CurrentCharacterKey ?? string.Empty,
                        sharedFromOtherPreset = false
                    });
                }
            }
        }

        RM_MeshySave.CreatedCharacter character = ResolveStreamingPreviewCharacter();
        if (character == null)
        {
            return results;
        }

        IReadOnlyList<RM_MeshySave.StreamingPresetState> others =
            RM_MeshySave.GetStreamingPresetStatesForRelatedCharacter(character, null);
        if (others != null)
        {
            foreach (RM_MeshySave.StreamingPresetState state in others)
            {
                // Preset ids are compared case-insensitively, so the current preset is skipped
                // even if its stored id differs only in letter case.
                if (state?.generatedVideos == null
                    || string.Equals(state.presetId, currentPresetId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (RM_MeshySave.StreamingGeneratedVideo video in state.generatedVideos)
                {
                    if (video == null || !video.transparentBackground)
                    {
                        continue;
                    }

                    // A video whose id already appears in the list, with letter case ignored, is
                    // not added a second time. The first entry found keeps the spot.
                    if (results.Any(entry => string.Equals(entry.video.id, video.id, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    results.Add(new StreamingVideoListEntry
                    {
                        video = video,
                        ownerPresetId = state.presetId,
                        ownerCharacterKey = state.characterKey,
                        sharedFromOtherPreset = true
                    });
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Builds one row: an optional thumbnail, a text column with title and detail, an optional
    /// usage editor, and a right-aligned button row. Supplying `onUsageCommitted` selects the
    /// taller layout with 174 as the minimum height; otherwise the row uses 96 as the minimum and
    /// 100 as the preferred height.
    /// </summary>
    private GameObject CreateStreamingVideoRow(
        string title,
        string detail,
        string thumbnailPath,
        Action<Button> onPlay,
        Action onDelete,
        string usageText = null,
        string usageVideoId = null,
        Action<string> onUsageCommitted = null,
        Action onChromaKey = null,
        string playButtonLabel = null)
    {
        bool hasUsage = onUsageCommitted != null;
        GameObject row = new GameObject("StreamingVideoRow",
            typeof(RectTransform), typeof(Image), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
        row.transform.SetParent(streamingGeneratedVideoListRoot, false);

        LayoutElement layout = row.GetComponent<LayoutElement>();
        layout.minHeight = hasUsage ? 174f : 96f;
        layout.preferredHeight = hasUsage ? StreamingVideoRowHeight : 100f;
        layout.flexibleWidth = 1f;

        Image background = row.GetComponent<Image>();
        background.sprite = FindRuntimeRoundRectSprite(streamingGeneratedVideoListRoot);
        background.type = background.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        background.color = new Color32(248, 250, 250, 255);

        HorizontalLayoutGroup group = row.GetComponent<HorizontalLayoutGroup>();
        group.padding = new RectOffset(12, 12, 12, 12);
        group.spacing = 12f;
        group.childAlignment = TextAnchor.UpperLeft;
        group.childControlWidth = true;
        group.childControlHeight = true;
        group.childForceExpandWidth = false;
        group.childForceExpandHeight = false;

        // Rows with a usage editor always get a thumbnail slot, even without a path, so a
        // "preparing" placeholder shows until the thumbnail is repaired.
        if (hasUsage || !string.IsNullOrWhiteSpace(thumbnailPath))
        {
            CreateStreamingVideoThumbnail(row.transform, thumbnailPath);
        }

        GameObject column = new GameObject("TextColumn",
            typeof(RectTransform), typeof(LayoutElement), typeof(VerticalLayoutGroup));
        column.transform.SetParent(row.transform, false);
        LayoutElement columnLayout = column.GetComponent<LayoutElement>();
        // With a preferred width of 0 and a flexible width of 1, the column's width comes from the
        // space left after the thumbnail, not from the length of its text. Long titles are then
        // cut with an ellipsis instead of widening the row.
        columnLayout.minWidth = 0f;
        columnLayout.preferredWidth = 0f;
        columnLayout.flexibleWidth = 1f;

        VerticalLayoutGroup columnGroup = column.GetComponent<VerticalLayoutGroup>();
        columnGroup.spacing = 4f;
        columnGroup.childControlWidth = true;
        columnGroup.childControlHeight = true;
        columnGroup.childForceExpandWidth = true;
        columnGroup.childForceExpandHeight = false;

        TMP_Text titleText = CreateRuntimeText("Title", column.transform, title,
            13f, new Color32(33, 36, 41, 255), FontStyles.Bold);
        titleText.textWrappingMode = TextWrappingModes.NoWrap;
        titleText.overflowMode = TextOverflowModes.Ellipsis;
        titleText.GetComponent<LayoutElement>().preferredHeight = 20f;

        TMP_Text detailText = CreateRuntimeText("Detail", column.transform, detail,
            11f, new Color32(92, 96, 104, 255), FontStyles.Normal);
        detailText.textWrappingMode = TextWrappingModes.Normal;
        detailText.overflowMode = TextOverflowModes.Ellipsis;
        LayoutElement detailLayout = detailText.GetComponent<LayoutElement>();
        detailLayout.preferredHeight = hasUsage ? 28f : 30f;
        detailLayout.flexibleHeight = 1f;

        if (hasUsage)
        {
            CreateStreamingVideoUsageRow(column.transform, usageText, usageVideoId, onUsageCommitted);
        }

        // The button row is created only when at least one action exists, so the empty-list
        // placeholder has no button row.
        if (onPlay != null || onDelete != null || onChromaKey != null)
        {
            float buttonHeight = Mathf.Max(32f, RM_UiTextAutoSize.ResolveButtonLabelBoxHeight(ResolveRuntimeFont(), 16f));
            GameObject commandRow = new GameObject("CommandRow",
                typeof(RectTransform), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
            commandRow.transform.SetParent(column.transform, false);
            LayoutElement commandLayout = commandRow.GetComponent<LayoutElement>();
            commandLayout.minHeight = buttonHeight;
            commandLayout.preferredHeight = buttonHeight + 2f;

            HorizontalLayoutGroup commandGroup = commandRow.GetComponent<HorizontalLayoutGroup>();
            commandGroup.spacing = 8f;
            commandGroup.childAlignment = TextAnchor.MiddleRight;
            commandGroup.childControlWidth = true;
            commandGroup.childControlHeight = true;
            commandGroup.childForceExpandWidth = false;
            commandGroup.childForceExpandHeight = false;

            GameObject spacer = new GameObject("Spacer", typeof(RectTransform), typeof(LayoutElement));
            spacer.transform.SetParent(commandRow.transform, false);
            // The flexible spacer takes the free width, which pushes the buttons to the right
            // edge. The buttons then appear in order: chroma key, play, delete.
            spacer.GetComponent<LayoutElement>().flexibleWidth = 1f;

            if (onChromaKey != null)
            {
                CreateRuntimeSmallButton("ChromaKeyButton", RM_Loc.T("クロマキー"), commandRow.transform,
                    new Color32(238, 243, 241, 255), new Color32(37, 113, 101, 255),
                    onChromaKey, 104f, buttonHeight);
            }

            if (onPlay != null)
            {
                // The button is created with no click action, and the listener is added afterwards
                // so it can pass the button itself to `onPlay`.
                Button playButton = CreateRuntimeSmallButton("PlayButton", playButtonLabel ?? RM_Loc.T("再生"), commandRow.transform,
                    new Color32(238, 243, 241, 255), new Color32(37, 113, 101, 255),
                    null, 72f, buttonHeight);
                playButton.onClick.AddListener(() => onPlay(playButton));
            }

            if (onDelete != null)
            {
                CreateRuntimeSmallButton("DeleteButton", RM_Loc.T("削除"), commandRow.transform,
                    new Color(0.84f, 0.4f, 0.33f, 0.13f), new Color32(215, 103, 83, 255),
                    onDelete, 72f, buttonHeight);
            }
        }

        return row;
    }

    // 保存済みのサムネイルが無いか旧形式のときだけ、動画から一度だけ作り直して一覧を更新する。
    private async UniTaskVoid RepairStreamingVideoThumbnailAsync(StreamingVideoListEntry entry)
    {
        RM_MeshySave.StreamingGeneratedVideo video = entry.video;
        if (video == null || string.IsNullOrWhiteSpace(video.id))
        {
            return;
        }

        string existingThumbnail = ResolveExistingLocalFile(video.thumbnailPath);
        if (!string.IsNullOrWhiteSpace(existingThumbnail)
            && !RM_VideoThumbnailCapture.IsLegacyThumbnailPath(existingThumbnail))
        {
            return;
        }

        // `Add` returns false when this id was already tried, so each video gets at most one
        // capture attempt during this controller's lifetime. The check comes after the thumbnail
        // test, so videos that already have a good thumbnail do not use up their attempt.
        if (!_attemptedStreamingVideoThumbnailIds.Add(video.id))
        {
            return;
        }

        string videoPath = ResolveExistingLocalFile(video.videoPath);
        if (string.IsNullOrWhiteSpace(videoPath))
        {
            return;
        }

        // The capture is saved under meshy/streaming_videos as `<id>_thumb`. It is tied to this
        // object's destroy token, so it is cancelled when the controller is destroyed.
        string thumbnailPath = await RM_VideoThumbnailCapture.CaptureThumbnailAsync(
            videoPath,
            RM_RuntimeImageIO.EnsureDirectory(Path.Combine("meshy", "streaming_videos")),
            video.id + "_thumb",
            this.GetCancellationTokenOnDestroy(),
            1f);
        if (string.IsNullOrWhiteSpace(thumbnailPath))
        {
            return;
        }

        // The thumbnail path is updated both on the in-memory record, which the next rebuild
        // reads, and in the saved data under the owning preset. This is why shared videos need
        // their owner keys.
        video.thumbnailPath = thumbnailPath;
        RM_MeshySave.UpdateStreamingGeneratedVideoThumbnailPath(entry.ownerCharacterKey, entry.ownerPresetId, video.id, thumbnailPath);
        Debug.Log("[VTuberModelCreate] 生成動画のサムネイルを作り直しました。id=" + video.id + " path=" + thumbnailPath);
        RebuildStreamingGeneratedVideoRows();
    }

    /// <summary>
    /// Adds a fixed 72-unit-high thumbnail slot. It shows a grey box with a "preparing" label when
    /// no cached texture is found for the path; otherwise it shows the image.
    /// </summary>
    private void CreateStreamingVideoThumbnail(Transform parent, string thumbnailPath)
    {
        GameObject thumbnailObject = new GameObject("Thumbnail",
            typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        thumbnailObject.transform.SetParent(parent, false);
        LayoutElement layout = thumbnailObject.GetComponent<LayoutElement>();
        layout.minWidth = StreamingVideoThumbnailWidth;
        layout.preferredWidth = StreamingVideoThumbnailWidth;
        layout.flexibleWidth = 0f;
        layout.minHeight = 72f;
        layout.preferredHeight = 72f;
        layout.flexibleHeight = 0f;

        Image placeholder = thumbnailObject.GetComponent<Image>();
        placeholder.color = new Color32(226, 231, 232, 255);

        Texture2D thumbnail = ResolveCachedThumbnailTexture(thumbnailPath);
        if (thumbnail == null)
        {
            TMP_Text label = CreateRuntimeText("ThumbnailPlaceholder", thumbnailObject.transform,
                RM_Loc.T("準備中"), 11f, new Color32(140, 148, 152, 255), FontStyles.Normal);
            RectTransform labelRect = label.rectTransform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            label.alignment = TextAlignmentOptions.Center;
            return;
        }

        GameObject imageObject = new GameObject("Image",
            typeof(RectTransform), typeof(RawImage), typeof(AspectRatioFitter));
        imageObject.transform.SetParent(thumbnailObject.transform, false);
        RectTransform imageRect = imageObject.GetComponent<RectTransform>();
        imageRect.anchorMin = Vector2.zero;
        imageRect.anchorMax = Vector2.one;
        imageRect.offsetMin = Vector2.zero;
        imageRect.offsetMax = Vector2.zero;

        RawImage image = imageObject.GetComponent<RawImage>();
        image.texture = thumbnail;

        AspectRatioFitter ratioFitter = imageObject.GetComponent<AspectRatioFitter>();
        ratioFitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        // The image is fitted inside the slot with its aspect ratio kept: a 1280×720 texture gives
        // about 1.78. `Max(1, …)` avoids dividing by zero for a texture with zero height.
        ratioFitter.aspectRatio = (float)thumbnail.width / Mathf.Max(1, thumbnail.height);
    }

    /// <summary>
    /// Saves a row's edited usage text to the video record and its stored preset, and reports the
    /// outcome through `SetStatus`.
    /// </summary>
    private void ApplyStreamingVideoUsageText(
        RM_MeshySave.StreamingGeneratedVideo video,
        string ownerCharacterKey,
        string ownerPresetId,
        string usageText)
    {
        if (video == null || _streamingPreviewUi == null)
        {
            return;
        }

        // Whitespace-only input becomes an empty string, and other input is trimmed. Null stored
        // text counts as empty, so clearing an already empty value saves nothing.
        string normalized = string.IsNullOrWhiteSpace(usageText) ? string.Empty : usageText.Trim();
        if (string.Equals(video.usageCustomText ?? string.Empty, normalized, StringComparison.Ordinal))
        {
            return;
        }

        // Blank owner keys fall back to the preview's current character and preset.
        string characterKey = string.IsNullOrWhiteSpace(ownerCharacterKey)
            ? _streamingPreviewUi.CurrentCharacterKey ?? string.Empty
            : ownerCharacterKey;
        string presetId = string.IsNullOrWhiteSpace(ownerPresetId)
            ? _streamingPreviewUi.CurrentPresetId ?? string.Empty
            : ownerPresetId;

        // The in-memory value is set before the save call, and a failed save leaves it as set.
        video.usageCustomText = normalized;
        if (!RM_MeshySave.UpdateStreamingGeneratedVideoUsageText(characterKey, presetId, video.id, normalized))
        {
            SetStatus(RM_Loc.T("用途の保存に失敗しました。動画を選び直してからもう一度お試しください。"), RM_Loc.T("保存失敗"));
            return;
        }

        // An empty value gets its own message, because the video is then matched for automatic
        // playback by its motion content instead of by usage text.
        SetStatus(
            string.IsNullOrEmpty(normalized)
                ? RM_Loc.T("用途を空にしました。この動画は「動画の内容」で自動再生の判定をします。")
                : RM_Loc.T("用途を保存しました: {0}", normalized),
            RM_Loc.T("用途を保存"));
    }
}
