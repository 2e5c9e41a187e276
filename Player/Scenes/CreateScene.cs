using System;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Player.WiseFelineScene;

namespace Player
{
    /// <summary>The model creation screen, `VTuberModelCreate`: the six-step wizard
    /// (RM_VtuberModelCreateController) over its generation controller (RM_OneClickImageToHumanoidButton), with its
    /// scene links laid out in the cards and rows that the code finds by name (InputImageCard, ModelPreviewCard,
    /// ExpressionPreviewCard, GeneratedExpressionListCard, StreamingSettingsCard, VideoGenerationSettingsCard,
    /// FooterButtonRow...); the voice page, history strips, foldouts and popups the code builds itself. The app loads
    /// it beside Share; started on its own, it has Share loaded too. Link buttons keep their field names and are
    /// wired to the controller's public methods; the step rail's steps open the phases.</summary>
    internal static class CreateScene
    {
        internal static void Build()
        {
            // Share is loaded additively only when absent, so a run started on this scene still
            // has it, and loading a second copy is avoided.
            if (!SceneManager.GetSceneByName("Share").isLoaded) SceneManager.LoadScene("Share", LoadSceneMode.Additive);
            var canvas = new GameObject("VTuberModelCreateCanvas", typeof(RectTransform)).AddComponent<Canvas>();
            canvas.gameObject.AddComponent<CanvasScaler>();
            canvas.gameObject.AddComponent<GraphicRaycaster>();
            // The links start as direct children of the controller's object, named after their
            // fields. Transform.Find only searches direct children, so each link can be found here
            // only until it is moved.
            var c = Scenes.AddWithLinks<RM_VtuberModelCreateController>(UI("VTuberModelCreate", canvas.transform).gameObject);
            var links = c.transform;

            // The generation controller is one of those links. If it is missing, GetComponent
            // yields null and the Set calls below fail.
            var generation = links.Find("generationController").GetComponent<RM_OneClickImageToHumanoidButton>();
            var settings = ScriptableObject.CreateInstance<RM_MeshySettings>();
            // A non-empty MESHY_BASE_URL replaces the asset's default URL. An unset or empty
            // variable keeps the default, because the pattern rejects both null and length zero.
            settings.baseUrl = Environment.GetEnvironmentVariable("MESHY_BASE_URL") is { Length: > 0 } url ? url : settings.baseUrl;
            Set(generation, "settings", settings);
            Set(generation, "spawnParent", new GameObject("GeneratedCharacters").transform);
            Set(generation, "buildExpressionButtons", false); // the screen lists the expressions itself
            Set(generation, "animatorController", AnimatorController("HumanoidLocomotion"));

            var shop = Scenes.AddWithLinks<RM_SteamShopController>(UI("ShopPanel", canvas.transform).gameObject);
            var shopRoot = shop.transform.Find("root");
            // The children are copied with ToList before reparenting, because moving them changes
            // the collection being walked. The root is excluded so it is not parented to itself.
            foreach (var link in shop.transform.Cast<Transform>().Where(t => t != shopRoot).ToList()) link.SetParent(shopRoot, false);
            // Every shop link now hangs under root, so hiding root hides the whole shop.
            shopRoot.gameObject.SetActive(false);
            Link(c, "shopController", shop);

            // Links go where the scene held them: "field" keeps its name, "field=Name" takes the name the code looks for.
            void Put(Transform parent, params string[] fields)
            {
                // Each field can be placed once only. A second Put of the same name, or a name not
                // among the links, finds null and throws.
                foreach (var field in fields)
                {
                    var parts = field.Split('=');
                    var link = links.Find(parts[0]);
                    link.SetParent(parent, false);
                    // For example, "inputStateText=InputState" moves inputStateText and renames it
                    // InputState. Only the object's name changes.
                    if (parts.Length > 1) link.name = parts[1];
                }
            }
            // An empty prefix lower-cases the names to statusText, statusPillText and
            // progressPercentText. The prefix "expression" gives expressionStatusText,
            // expressionStatusPillText and expressionProgressPercentText.
            Transform Status(Transform parent, string prefix) =>
                Group("StatusRow", parent, true, new[] { "StatusText", "StatusPillText", "ProgressPercentText" }.Select(x => prefix.Length > 0 ? prefix + x : char.ToLower(x[0]) + x[1..]).ToArray());
            Transform Group(string name, Transform parent, bool horizontal, params string[] fields)
            {
                var group = UI(name, parent);
                if (horizontal) group.gameObject.AddComponent<HorizontalLayoutGroup>();
                else group.gameObject.AddComponent<VerticalLayoutGroup>();
                // Every group gets a LayoutElement so callers can set a size through
                // GetComponent<LayoutElement>(), as the drop zone and preview surfaces do.
                group.gameObject.AddComponent<LayoutElement>();
                Put(group, fields);
                return group;
            }
            Transform Card(string name, Transform parent, string title)
            {
                // The TitleRow is the card's first child, and callers find it by that name to add
                // buttons or a count.
                var card = Group(name, parent, false);
                Text("Title", Group("TitleRow", card, true), title);
                return card;
            }
            void PreviewButtons(Transform titleRow)
            {
                // The flexible spacer takes the row's spare width, so the three preview buttons
                // follow it after the title.
                UI("Spacer", titleRow).gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                Button("PreviewFrontButton", titleRow, "正面", c.ShowPreviewFront);
                Button("PreviewSideButton", titleRow, "横", c.ShowPreviewSide);
                Button("PreviewRotateButton", titleRow, "回転", c.TogglePreviewRotate);
            }

            var header = Group("Header", links, true, "phasePillText", "currentStepPillText", "pointBalanceText");
            Button("ShopButton", header, "ポイント購入", c.OpenShop);
            Button("HomeButton", header, "ホームへ", c.GoHome);
            var rail = Group("StepRail", links, false);
            // Array order sets the numbers on the rail: the first step shows "1" and the fifth
            // shows "5".
            var steps = new (string field, string title, string detail, UnityAction open)[]
            {
                ("generationStepBackground", "3D生成", "画像から3Dモデルを作る", c.ShowGenerationPhase),
                ("expressionStepBackground", "表情設定", "表情と口の形を作る", c.GoExpressionPhase),
                ("streamingStepBackground", "配信設定", "背景と位置を決める", c.GoStreamingPhase),
                ("videoGenerationStepBackground", "動画生成", "配信で流す動画を作る", c.GoVideoGenerationPhase),
                ("otherStepBackground", "その他", "背景などを整える", c.GoOtherPhase),
            };
            for (var i = 0; i < steps.Length; i++)
            {
                Put(rail, steps[i].field);
                // After Put the step lives under the rail, so it is looked up there and no longer
                // under links.
                var step = rail.Find(steps[i].field);
                step.gameObject.AddComponent<LayoutElement>();
                // The whole step background is clickable and opens its phase.
                step.gameObject.AddComponent<Button>().onClick.AddListener(steps[i].open);
                Text("Label", UI("Number", step).gameObject.AddComponent<Image>().transform, (i + 1).ToString());
                UI("Icon", step).gameObject.AddComponent<Image>();
                var column = Group("TextColumn", step, false);
                Text("Title", column, steps[i].title);
                Text("Detail", column, steps[i].detail).gameObject.AddComponent<LayoutElement>();
            }
            // The five phase roots move into the workspace row, so each phase below is found
            // through workspace.
            var workspace = Group("WorkspaceRow", links, true, "generationPhaseRoot", "expressionPhaseRoot", "streamingPhaseRoot", "videoGenerationPhaseRoot", "otherPhaseRoot");

            var phase = workspace.Find("generationPhaseRoot");
            var input = Card("InputImageCard", phase, "入力画像");
            Text("Helper", input, "正面に近い全身または上半身の画像を推奨。");
            var dropZone = Group("ImageDropZone", input, false, "inputPreviewImage", "inputPreviewPlaceholder");
            dropZone.GetComponent<LayoutElement>().preferredHeight = 400f;
            foreach (var art in new[] { "DropFrame", "DropIcon" }) UI(art, dropZone).gameObject.AddComponent<Image>();
            Text("DropLabel", dropZone, "画像を選択");
            Text("DropDetail", dropZone, "PNG / JPG");
            Put(input, "inputStateText=InputState");
            Text("CharacterFeaturePromptLabel", input, "画像が無い場合: キャラの特徴を自由入力");
            Put(input, "characterFeaturePromptInput");
            Group("InputButtons", input, true, "generateImageButton", "selectImageButton");
            var preview = Card("ModelPreviewCard", phase, "3Dモデル");
            PreviewButtons(preview.Find("TitleRow"));
            Group("PreviewSurface", preview, false, "modelPreviewImage", "modelPreviewPlaceholder").GetComponent<LayoutElement>().preferredHeight = 520f;
            Put(preview, "previewStateText");
            // The empty prefix takes the unprefixed status fields, which leaves the prefixed ones
            // for the later phases.
            Status(Card("GenerationStatusCard", phase, "進行状況"), "");
            // Each phase gets its own FooterButtonRow under its own root, so the name repeats
            // across phases.
            Group("FooterButtonRow", phase, true, "resumeButton", "retextureModelButton", "startGenerationButton", "generationNextExpressionButton");

            phase = workspace.Find("expressionPhaseRoot");
            var expression = Card("ExpressionSettingsCard", phase, "表情を作る");
            // The template buttons are built here rather than taken from links, and are wired
            // straight to the controller.
            var templates = Group("TemplateButtons", expression, true);
            Button("SmileTemplateButton", templates, "笑顔", c.SelectSmileTemplate);
            Button("BlinkTemplateButton", templates, "まばたき", c.SelectBlinkTemplate);
            Button("AngryTemplateButton", templates, "怒り", c.SelectAngryTemplate);
            Button("SadTemplateButton", templates, "悲しみ", c.SelectSadTemplate);
            Button("SurprisedTemplateButton", templates, "驚き", c.SelectSurprisedTemplate);
            Button("MouthOpenTemplateButton", templates, "口を開ける", c.SelectMouthOpenTemplate);
            Put(expression, "selectedTemplateText");
            Text("ExpressionPromptLabel", expression, "表情の説明");
            Put(expression, "expressionPromptInput", "generateExpressionButton", "regenerateExpressionButton", "deleteExpressionButton");
            Status(expression, "expression");
            Put(expression, "expressionInputStateText");
            preview = Card("ExpressionPreviewCard", phase, "表情プレビュー");
            PreviewButtons(preview.Find("TitleRow"));
            Group("PreviewSurface", preview, false, "expressionPreviewImage").GetComponent<LayoutElement>().preferredHeight = 520f;
            Put(preview, "expressionPreviewStateText=ExpressionPreviewState");
            var list = Card("GeneratedExpressionListCard", phase, "生成済みの表情");
            Text("Count", list.Find("TitleRow"), "0件");
            Put(list, "expressionListStateText");
            Group("FooterButtonRow", phase, true, "nextPhaseButton");

            phase = workspace.Find("streamingPhaseRoot");
            preview = Card("StreamingPreviewCard", phase, "配信プレビュー");
            Put(preview, "streamingPreviewMount", "streamingPreviewStateText", "streamingLoadPreviewButton");
            var streaming = Card("StreamingSettingsCard", phase, "配信設定");
            Status(streaming, "streaming");
            Put(streaming, "streamingInputStateText", "streamingPresetLabelText=PresetLabel");
            // The preset button root is created here and then linked, instead of being moved from
            // the scene links.
            Link(c, "streamingPresetButtonRoot", UI("streamingPresetButtonRoot", streaming));
            Put(streaming, "streamingPresetStatusText");
            foreach (var (row, label, slider, value) in new[]
            {
                ("SliderRow_縦位置", "縦位置", "streamingVerticalOffsetSlider", "streamingVerticalOffsetValueText"),
                ("SliderRow_横位置", "横位置", "streamingHorizontalOffsetSlider", "streamingHorizontalOffsetValueText"),
                ("SliderRow_拡大", "拡大", "streamingScaleSlider", "streamingScaleValueText"),
                ("SliderRow_kaiten", "回転", "streamingYawSlider", "streamingYawValueText"),
                ("SliderRow_kaitenX", "回転(X)", "streamingPitchSlider", "streamingPitchValueText"),
            })
            {
                var sliderRow = Group(row, streaming, false);
                // Each value text is renamed "Value" inside its own LabelRow. The label is added
                // after it, so SetAsFirstSibling puts the label in front.
                Text("Label", Group("LabelRow", sliderRow, true, value + "=Value").transform, label).transform.SetAsFirstSibling();
                Put(sliderRow, slider);
            }
            Group("OffsetButtons", streaming, true, "streamingSaveOffsetButton", "streamingResetOffsetButton");

            phase = workspace.Find("videoGenerationPhaseRoot");
            var videoWorkspace = Group("VideoGenerationWorkspace", phase, true);
            preview = Card("VideoGenerationPreviewCard", videoWorkspace, "動画プレビュー");
            Group("VideoGenerationPreviewSurface", preview, false, "videoGenerationPreviewMount");
            Put(preview, "videoGenerationPhasePreviewStateText");
            var video = Card("VideoGenerationSettingsCard", videoWorkspace, "動画生成");
            Status(video, "videoGenerationPhase");
            Put(video, "videoGenerationPhaseInputStateText=VideoInputState");
            Text("VideoDurationLabel", video, "動画の長さ");
            Put(video, "streamingVideoDurationDropdown=StreamingVideoDurationDropdown");
            Text("VideoUsageTextLabel", video, "どんなときに再生される？(用途)");
            Put(video, "streamingVideoUsageTextInput=StreamingVideoUsageTextInput");
            Text("VideoPromptLabel", video, "動画の内容");
            // After this rename, the button is named StreamingSaveVideoRequestButton. The lookup
            // list below uses that new name.
            Put(video, "streamingVideoPromptInput=StreamingVideoPromptInput", "streamingSaveVideoRequestButton=StreamingSaveVideoRequestButton");
            Text("GeneratedVideoListTitle", video, "保存済み動画");
            Link(c, "streamingGeneratedVideoListRoot", Group("streamingGeneratedVideoListRoot", video, false));

            phase = workspace.Find("otherPhaseRoot");
            preview = Card("OtherPreviewCard", phase, "プレビュー");
            Put(preview, "otherPreviewMount", "otherPhasePreviewStateText");
            var other = Card("OtherSettingsCard", phase, "その他");
            Status(other, "otherPhase");
            Put(other, "otherPhaseInputStateText");

            Group("BottomBar", links, true, "bottomStatusText");
            // The confirm window root stays where the scene placed it; only its message and two
            // buttons are grouped into a Panel inside it.
            Group("Panel", links.Find("streamingVideoDeleteConfirmWindowRoot"), false,
                "streamingVideoDeleteConfirmMessageText", "streamingVideoDeleteConfirmButton", "streamingVideoDeleteCancelButton");

            foreach (var (field, label, action) in new (string, string, UnityAction)[]
            {
                ("generateImageButton", "特徴から画像生成", c.GenerateInputImage),
                ("selectImageButton", "画像を選択", c.SelectInputImage),
                ("startGenerationButton", "3D生成を開始", c.StartGeneration),
                ("retextureModelButton", "テクスチャ再生成", c.RetextureModel),
                ("resumeButton", "生成を再開", c.ResumeGeneration),
                ("generationNextExpressionButton", "表情設定へ進む", c.GoExpressionPhase),
                ("generateExpressionButton", "表情を生成", c.GenerateExpression),
                ("regenerateExpressionButton", "表情を再生成", c.RegenerateExpression),
                ("deleteExpressionButton", "表情を削除", c.DeleteSelectedExpression),
                ("nextPhaseButton", "配信設定へ進む", c.GoStreamingPhase),
                ("streamingLoadPreviewButton", "プレビューを読み込む", c.ReloadStreamingPreview),
                ("streamingSaveOffsetButton", "位置を保存", c.SaveStreamingOffset),
                ("streamingResetOffsetButton", "位置をリセット", c.ResetStreamingOffsetPreview),
                ("StreamingSaveVideoRequestButton", "動画を生成", c.SaveStreamingVideoRequestWithCapture),
                ("streamingVideoDeleteConfirmButton", "削除する", null),
                ("streamingVideoDeleteCancelButton", "キャンセル", null),
            })
            {
                // Inactive objects are searched too, because phases and windows may start hidden.
                // First throws if no button has the current name, and renamed buttons must be
                // listed under their new names.
                var button = links.GetComponentsInChildren<Button>(true).First(x => x.name == field);
                Dress(button, label);
                // The two confirm-window buttons get a label but no listener here.
                if (action != null) button.onClick.AddListener(action);
            }
        }

        private static TextMeshProUGUI Text(string name, Transform parent, string text)
        {
            var label = UI(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        /// <summary>A button as the scene draws it: its Image and a "Label" text.</summary>
        private static Button Dress(Button button, string label)
        {
            button.targetGraphic = button.GetComponent<Image>() ?? button.gameObject.AddComponent<Image>();
            Text("Label", button.transform, label);
            return button;
        }

        /// <summary>
        /// The button is a new UI object with a "Label" text, not one of the scene links.
        /// </summary>
        private static void Button(string name, Transform parent, string label, UnityAction onClick) =>
            Dress(UI(name, parent).gameObject.AddComponent<Button>(), label).onClick.AddListener(onClick);
    }
}
