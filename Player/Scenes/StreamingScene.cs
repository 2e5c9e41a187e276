using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Player.WiseFelineScene;

namespace Player
{
    /// <summary>The streaming screen, VTuberStreamingRuntime: the streaming UI with its drivers on one object
    /// (microphone lip sync, context driver, local speech-to-text and language model, body motion, OBS frame composer),
    /// its preview camera, character root and key light; on the canvas the preview frame with the live preview, the
    /// header, the background preset and video generation sections, their confirm windows, the UI-hide hint and the
    /// status panel. On start the UI loads the pending character (RM_MeshySave) into the preview.</summary>
    internal static class StreamingScene
    {
        internal static void Build()
        {
            MainCamera().gameObject.AddComponent<AudioListener>();
            var previewCamera = new GameObject("PreviewCamera").AddComponent<Camera>();
            var characterRoot = new GameObject("CharacterRoot").transform;
            var keyLight = new GameObject("KeyLight").AddComponent<Light>();
            var canvas = new GameObject("StreamingCanvas", typeof(RectTransform)).AddComponent<Canvas>().transform;
            canvas.gameObject.AddComponent<CanvasScaler>();
            canvas.gameObject.AddComponent<GraphicRaycaster>();
            var livePreview = UI("LivePreviewImage", UI("PreviewFrame", canvas)).gameObject.AddComponent<RawImage>();

            var host = UI("AITuberStreaming", canvas);
            var microphone = host.gameObject.AddComponent<RM_MicrophoneLipSyncDriver>();
            var context = host.gameObject.AddComponent<RM_VtuberContextDriver>();
            var speechToText = host.gameObject.AddComponent<RM_WhisperServerSpeechToText>();
            var languageModel = host.gameObject.AddComponent<RM_LlamaServerLanguageModel>();
            var bodyMotion = host.gameObject.AddComponent<RM_AituberStreamingBodyMotionController>();
            host.gameObject.AddComponent<RM_ObsFrameComposer>();
            var ui = Scenes.AddWithLinks<RM_AituberStreamingUi>(host.gameObject);
            Link(ui, "livePreviewImage", livePreview);
            Link(ui, "previewCamera", previewCamera);
            Link(ui, "characterRoot", characterRoot);
            Link(ui, "keyLight", keyLight);
            Link(ui, "bodyMotionController", bodyMotion);
            Link(ui, "microphoneLipSyncDriver", microphone);
            Link(ui, "vtuberContextDriver", context);
            Set(ui, "hideSiblingUiInRuntimeOutput", false);
            Set(ui, "defaultAnimatorController", AnimatorController("StreamingIdle"));
            Set(Set(Set(Set(Set(context, "speechToText", speechToText), "languageModel", languageModel), "microphoneHub", microphone), "streamingUi", ui), "bodyMotion", bodyMotion);

            // The UI's controls sit beside its object on the canvas (HideStreamingUi hides the canvas' other children).
            Move(host, UI("Header", canvas), "characterNameText", "statusText", "sideStatusText", "backButton", "hideUiButton");
            var sidebar = UI("Sidebar", canvas);
            Move(host, sidebar, "backgroundPresetToggleButton", "backgroundPresetContentRoot", "videoGenerationToggleButton", "videoGenerationContentRoot");
            Move(host, sidebar.Find("backgroundPresetContentRoot"), "presetDropdown", "presetButtonRoot", "presetSaveStatusText",
                "upperBodyVerticalSlider", "upperBodyVerticalValueText", "upperBodyHorizontalSlider", "upperBodyHorizontalValueText",
                "upperBodyScaleSlider", "upperBodyScaleValueText", "applyUpperBodyOffsetButton", "resetUpperBodyOffsetButton");
            Move(host, sidebar.Find("videoGenerationContentRoot"), "videoMotionPromptInput", "openVideoGenerationButton", "videoGenerationStatusText", "generatedVideoListRoot");
            Move(host, canvas, "positionChangeConfirmWindowRoot", "generatedVideoDeleteConfirmWindowRoot", "uiHideHintGroup");
            Move(host, canvas.Find("positionChangeConfirmWindowRoot"), "positionChangeConfirmMessageText", "positionChangeConfirmButton", "positionChangeCancelButton");
            Move(host, canvas.Find("generatedVideoDeleteConfirmWindowRoot"), "generatedVideoDeleteConfirmMessageText", "generatedVideoDeleteConfirmButton", "generatedVideoDeleteCancelButton");
            foreach (var toggle in new[] { "backgroundPresetToggleButton", "videoGenerationToggleButton" }) Label(sidebar.Find(toggle));
            var presetButtons = sidebar.Find("backgroundPresetContentRoot/presetButtonRoot");
            for (var i = 0; i < 4; i++) Label(UI("PresetButton" + i, presetButtons)).gameObject.AddComponent<Button>();
            Label(canvas.Find("uiHideHintGroup")).GetComponentInChildren<TMP_Text>().text = "Esc で UI を再表示";
            canvas.Find("uiHideHintGroup").gameObject.SetActive(false);

            var statusObject = UI("StatusPanel", canvas);
            statusObject.gameObject.AddComponent<Image>();
            var status = Scenes.AddWithLinks<RM_VTuberStreamingStatusPanel>(statusObject.gameObject);
            Link(status, "streamingUi", ui);
            Link(status, "microphoneLipSyncDriver", microphone);
            Link(status, "vtuberContextDriver", context);
            Link(status, "whisperSpeechToText", speechToText);
            Link(status, "llamaLanguageModel", languageModel);
            var microphoneToggle = statusObject.Find("microphoneToggleBackground");
            microphoneToggle.name = "MicrophoneToggleButton";
            microphoneToggle.gameObject.AddComponent<Button>().onClick.AddListener(status.ToggleMicrophone);
            Move(statusObject, microphoneToggle, "microphoneToggleLabel");
            Move(statusObject, UI("MicrophoneLevel", statusObject), "microphoneLevelFill");
        }

        /// <summary>Puts the objects the scene helper made for these links under the parent.</summary>
        private static void Move(Transform from, Transform parent, params string[] links)
        {
            foreach (var link in links) from.Find(link).SetParent(parent, false);
        }

        /// <summary>A label on a button or panel, which the code writes.</summary>
        private static Transform Label(Transform parent)
        {
            UI("Label", parent).gameObject.AddComponent<TextMeshProUGUI>();
            return parent;
        }
    }
}
