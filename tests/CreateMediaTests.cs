using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The model creation screen's expressions, setup-job sync, voice, streaming
    /// placement, backgrounds, videos and chroma key, on the bundled trial character.</summary>
    public class CreateMediaTests : BackendTest
    {
        private const string TrialId = "aituber_gen_20260805043514813_ox64o19v";
        private static string Meshy(string folder) => Path.Combine(Application.persistentDataPath, "meshy", folder);
        private static string Face => Path.Combine(Meshy("facepatch_v6"), "bundled_trial_character");

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>Signs in with points and opens the trial character from the home screen's saved list; the stand-in
        /// camera drawing nothing, a fresh neutral capture is blank, so its face gets a neutral.png (as FaceTests).</summary>
        private void OpenTrialCharacter(int points = 5000)
        {
            StartApp();
            SignIn();
            backend.GrantPoints(RM_CognitoAuthSession.UserId, points);
            Open();
            Until(() => console.ToString().Contains("Neutral capture was blank"));
            File.WriteAllBytes(Path.Combine(Face, "neutral.png"), Picture(512, 512, new Color32(200, 120, 90, 255)));
        }

        /// <summary>Opens the trial character from the home screen's saved list.</summary>
        private static void Open()
        {
            Type("click modelSetupButton", "click 保存済み選択");
            Until(() => Type("tree ModalWindow").Contains("SelectButton"));
            Type("click SelectButton");
        }

        /// <summary>Goes to a phase that shows the streaming screen and waits until it holds the character and its
        /// loading overlay is gone.</summary>
        private static RM_AituberStreamingUi Streaming(string step)
        {
            Type("click " + step);
            Until(() => Object.FindObjectOfType<RM_VtuberModelCreateController>().StreamingPreviewReady && !Type("tree GenerationOverlay").Contains("配信プレビューを読み込んでいます"));
            return Object.FindObjectOfType<RM_AituberStreamingUi>();
        }

        private static byte[] Picture(int width, int height, Color32 colour)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.SetPixels32(Enumerable.Repeat(colour, width * height).ToArray());
            return texture.EncodeToPNG();
        }

        /// <summary>A second of a 220 Hz tone: a 16-bit mono 48 kHz WAV.</summary>
        private static byte[] Tone()
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write("RIFF"u8); w.Write(36 + 96000); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(48000); w.Write(96000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(96000);
            for (var i = 0; i < 48000; i++) w.Write((short)(8000 * Mathf.Sin(i * 2 * Mathf.PI * 220 / 48000)));
            return stream.ToArray();
        }

        private static Vector2Int SizeOf(string png)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.LoadImage(File.ReadAllBytes(png));
            return new Vector2Int(texture.width, texture.height);
        }

        /// <summary>Clicks an object the screen built, by its path from the scene root.</summary>
        private static string Press(Transform target)
        {
            var path = target.name;
            for (var t = target.parent; t != null; t = t.parent) path = t.name + "/" + path;
            return Type("click " + path);
        }

        /// <summary>The newest active object whose name starts so under which a label reads the text.</summary>
        private static Transform Row(string name, string text) =>
            Object.FindObjectsOfType<TMPro.TMP_Text>().Where(t => t.text == text).Select(t => t.transform.parent)
                .Select(t => { while (t != null && !t.name.StartsWith(name)) t = t.parent; return t; }).Last(t => t != null);

        private static List<RM_CloudAituberSetupJob> Jobs(string aituberId = TrialId) =>
            Await(RM_CloudAituberSetupJobService.ListSetupJobsAsync(Config(), aituberId, default)).jobs;

        private static byte[] Download(string url) => new System.Net.Http.HttpClient().GetByteArrayAsync(url).Result;

        // A template expression is generated from the character's neutral face and listed; its lip-sync mouth
        // shapes follow one job at a time, the first ("close") drawn from the expression and carrying the rest.
        [Fact]
        public void Expression_IsGeneratedListedAndChainsItsMouthShapes()
        {
            OpenTrialCharacter();
            Type("click expressionStepBackground", "click SmileTemplateButton", "click generateExpressionButton");
            Until(() => console.ToString().Contains("__close job="));
            Assert.Contains("口形 0/6 生成済み / 1件生成中", Type("tree RuntimeExpressionRow_笑顔"));
            var jobs = Jobs().ToDictionary(j => j.request.expressionMouthShapeKey);
            var key = jobs[""].request.expressionKey;
            Assert.StartsWith("custom_笑顔_", key);
            Assert.Equal(new[] { "a", "i", "u", "e", "o" }, jobs["close"].request.expressionChainMouthShapes);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Face, key + ".png")), Download(jobs["close"].sourceImage.url));
            Assert.Equal(2, jobs.Count);
        }

        // Regenerating the standard expression (Natural) while the backend refuses it for want of points keeps its
        // cached mouth shapes; with points, its close shape is queued from the neutral face, carrying the rest, and
        // only then is the old family dropped.
        [Fact]
        public void NaturalRegeneration_KeepsTheCacheUntilItIsQueued()
        {
            OpenTrialCharacter(points: 0);
            var frames = new[] { "close", "a", "i", "u", "e", "o" }.Select(mouth => Path.Combine(Face, "natural__" + mouth + ".png")).ToArray();
            foreach (var frame in frames) File.WriteAllBytes(frame, Picture(512, 512, new Color32(200, 120, 90, 255)));
            Type("click expressionStepBackground", "click RegenerateButton", "click 再生成する");
            Until(() => console.ToString().Contains("enqueue rejected (insufficient points)"));
            Assert.All(frames, frame => Assert.True(File.Exists(frame)));

            backend.GrantPoints(RM_CognitoAuthSession.UserId, 5000);
            Type("click RegenerateButton", "click 再生成する");
            Until(() => console.ToString().Contains("queued lip sync variant expression=natural__close"));
            Assert.All(frames, frame => Assert.False(File.Exists(frame)));
            Assert.Equal(new[] { "a", "i", "u", "e", "o" }, Jobs().Single().request.expressionChainMouthShapes);
        }

        // The jobs made for this character in an earlier session are fetched when it opens, counted in the bottom
        // bar's queue line and imported by their kind (sample voices as the voice page's candidates, a background as a
        // preset, an input image into the input history); another character's are not.
        [Fact]
        public void SetupJobs_FromAnEarlierSessionAreFetchedAndImported()
        {
            StartApp();
            SignIn();
            backend.GrantPoints(RM_CognitoAuthSession.UserId, 160);
            Await(RM_CloudAituberSetupJobService.CreateVoiceDesignPreviewJobAsync(Config(), TrialId, "明るい女性", "こんにちは", 3, default));
            Await(RM_CloudAituberSetupJobService.CreateBackgroundImageJobAsync(Config(), TrialId, "夕暮れの海辺", default));
            Await(RM_CloudAituberSetupJobService.CreateCharacterInputImageJobAsync(Config(), TrialId, "青い髪の少女", default));
            Await(RM_CloudAituberSetupJobService.CreateCharacterInputImageJobAsync(Config(), "someone_else", "赤い髪の少年", default));
            for (var i = 0; i < 3; i++) { Jobs(); Jobs("someone_else"); }
            Open();
            Until(() => Type("tree bottomStatusText").Contains("下部キュー: 実行中 0 / 完了 3 / 失敗 0"));
            Until(() => Type("tree GeneratedInputHistoryContent").Contains("HistoryItem_gen_input_"));
            Assert.Single(Directory.GetFiles(Meshy("generated_character_inputs")));
            Assert.Single(Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("HistoryItem_gen_input_"));
            Assert.Contains(Streaming("streamingStepBackground").GetStreamingPresetOptions(), o => o.label == "夕暮れの海辺");
            Type("click Step3_Voice", "click CustomTabButton");
            Assert.Contains("候補 C\"", Type("tree CandidateRow_2"));
        }

        // A custom voice: three sample voices are designed from a caption, one is chosen and a voice-changer
        // model trained from it is loaded; the mic test converts the microphone (a WAV), an output device and a pitch
        // preset are chosen, and the settings are saved to the character in the cloud.
        [Fact]
        public void Voice_DesignTrainMicTestAndSave()
        {
            setenv("STANDIN_AUDIO_OUTPUT_DEVICES", "Speakers;CABLE Input (VB-Audio Virtual Cable)", 1);
            StandIn.Engine.MicrophoneWav = Path.Combine(DataFolder, "voice.wav");
            File.WriteAllBytes(StandIn.Engine.MicrophoneWav, Tone());
            try
            {
                OpenTrialCharacter();
                PlaceRvcBaseModels();
                Type("click Step3_Voice", "click CustomTabButton", "click PresetChip_0", "click GenerateVoicePreviewButton");
                Until(() => Type("tree CandidateRow_1").Contains("\"候補 B\""));
                Press(Row("CandidateRow_1", "候補 B").Find("SelectButton"));
                Type("click StartVoiceTrainButton", "click Button0");
                Until(() => Type("tree ModelStateText").Contains("学習済み"));
                Type("click RefreshOutputDevicesButton", "type VoiceOutputDeviceDropdown 2", "click VoiceMicTestButton", "wait 1");
                Assert.Contains("マイクテスト中: 入力音量", Type("tree MicTestInfoText"));
                Type("click PresetMaleToFemaleButton", "click VoiceMicTestButton", "click SaveVoiceSettingsButton");
                Until(() => Type("tree VoicePhaseStatusText").Contains("ボイス設定を保存しました。"));
                Assert.Contains("value=15", Type("tree VoicePitchSliderRow"));
                Assert.Contains("CABLE", RM_AudioOutputDeviceManager.ResolvePreferredOutputDeviceId(RM_AudioOutputDeviceManager.GetOutputDevices()));
            }
            finally
            {
                StandIn.Engine.MicrophoneWav = null;
                setenv("STANDIN_AUDIO_OUTPUT_DEVICES", "", 1);
            }
        }

        // A preset voice costs nothing: its sample plays from the presets' host, and "use this voice" loads the
        // preset's model into the voice changer and saves it on the character.
        [Fact]
        public void VoicePreset_PlaysAndIsUsed()
        {
            System.Environment.SetEnvironmentVariable("ORIGIN_VOICE_PRESET_BASE_URL", backend.BaseUrl + "/voice-presets/v1/");
            try
            {
                OpenTrialCharacter();
                PlaceRvcBaseModels();
                Type("click Step3_Voice");
                var row = GameObject.Find("ModelPresetRow_m2").transform;
                Press(row.Find("PlayButton"));
                Until(() => Type("tree ModelPresetRow_m2").Contains("\"停止\""));
                Press(row.Find("UseButton"));
                Until(() => Type("tree VoicePhaseStatusText").Contains("「男性2 低め・落ち着き」を設定しました。"));
                var character = RM_MeshySave.GetCreatedCharacters().Single();
                Assert.Equal((RM_VoicePresetCatalog.Presets[6].PreviewUrl, true), (character.voiceChangerPreviewAudioPath, character.voiceChangerEnabled));
                Assert.True(File.Exists(character.voiceChangerModelPath));
                Assert.True(File.Exists(Path.Combine(Object.FindObjectOfType<RM_BeatriceVoiceChanger>().LoadedModelDirectory, "model.onnx")));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("ORIGIN_VOICE_PRESET_BASE_URL", null);
            }
        }

        /// <summary>The RVC base models are outside model files the app downloads once; here they are placed.</summary>
        private static void PlaceRvcBaseModels()
        {
            Directory.CreateDirectory(RM_LocalAiSettings.ModelsDir);
            using (var f = File.Create(RM_LocalAiSettings.RvcContentVecModelPath)) f.SetLength(RM_LocalAiSettings.RvcContentVecModelSize);
            using (var f = File.Create(RM_LocalAiSettings.RvcRmvpeModelPath)) f.SetLength(RM_LocalAiSettings.RvcRmvpeModelSize);
        }

        // The streaming phase shows the streaming screen with the character; a slider moves it in the preview,
        // "save" keeps the place for the background, and a place named in the history is applied again.
        [Fact]
        public void StreamingPlacement_SavesAndComesBackFromTheHistory()
        {
            OpenTrialCharacter();
            var ui = Streaming("streamingStepBackground");
            var camera = GameObject.Find("PreviewCamera").transform;
            var before = camera.position;
            Type("type streamingVerticalOffsetSlider 0.3");
            Assert.NotEqual(before, camera.position);
            Type("click streamingSaveOffsetButton");
            Assert.Contains("位置: 保存値", Type("tree streamingPresetStatusText"));
            Assert.Equal(0.3f, RM_MeshySave.GetStreamingPresetStatesForCharacter(ui.CurrentCharacterKey).Single().upperBodyVerticalBias, 3);
            Type("click StreamingPositionHistoryButton", "type PositionHistoryNameInput 左寄り", "click SaveButton", "click CloseButton");
            Type("type streamingVerticalOffsetSlider -0.2", "click StreamingPositionHistoryButton");
            Press(Row("PositionHistoryRow", "左寄り").Find("ApplyButton"));
            Assert.Contains("value=0.3", Type("tree streamingVerticalOffsetSlider"));
            Assert.Contains("左寄り", Type("tree streamingStatusText"));
        }

        // Backgrounds: a picture from the computer becomes a 1920x1080 background; an AI background is made from a
        // green-screen capture of the character (reference and mask) and added; the picker applies a preset and deletes
        // a generated one with its file.
        [Fact]
        public void Backgrounds_ImportGeneratePickAndDelete()
        {
            OpenTrialCharacter();
            var ui = Streaming("streamingStepBackground");
            var picture = Path.Combine(DataFolder, "海.png");
            File.WriteAllBytes(picture, Picture(800, 600, new Color32(40, 120, 200, 255)));
            Type("click StreamingPresetPickerButton", "pick " + picture, "click ImportLocalBackgroundButton");
            Until(() => Type("tree PresetPickerName").Contains("\"海\""));
            Assert.Equal(new Vector2Int(1920, 1080), SizeOf(Directory.GetFiles(Meshy("generated_backgrounds"), "imported_*.png").Single()));
            Type("type BackgroundPromptInput 夕暮れの海辺", "click GenerateBackgroundButton");
            Until(() => Type("tree PresetPickerName").Contains("夕暮れの海辺"));
            Assert.Equal(new Vector2Int(1536, 864), SizeOf(Directory.GetFiles(Meshy("generated_backgrounds"), "background_reference_mask_*.png").Single()));
            var generated = Directory.GetFiles(Meshy("generated_backgrounds"), "background_setup_*.png").Single();
            Type("click StreamingPresetPickerButton", "click PresetPickerRow_green_screen");
            Assert.Equal("green_screen", ui.CurrentPresetId);
            Type("click StreamingPresetPickerButton");
            Press(Row("PresetPickerRow", "夕暮れの海辺").Find("DeleteButton"));
            Type("click Button0");
            Assert.DoesNotContain(ui.GetStreamingPresetOptions(), o => o.label == "夕暮れの海辺");
            Assert.False(File.Exists(generated));
        }

        // A video request sends the green-screen first frame in a VideoRequest job priced by its length; when done,
        // the MP4, its thumbnail and first frame are saved and the row lists it with its usage text and plays it;
        // the usage text is edited; a deleted video leaves a tombstone so that the next sync does not bring it back.
        [Fact]
        public void Video_GeneratedListedPlayedAndDeleted()
        {
            OpenTrialCharacter();
            var ui = Streaming("videoGenerationStepBackground");
            Type("type StreamingVideoDurationDropdown 0", "type StreamingVideoUsageTextInput 挨拶するとき", "type StreamingVideoPromptInput 手を振る");
            Assert.Contains("動画を生成 (340pt)", Type("tree StreamingSaveVideoRequestButton"));
            Type("click StreamingSaveVideoRequestButton", "wait 1");
            Assert.Contains("の動画を生成しています", Type("tree GenerationOverlay"));
            Until(() => console.ToString().Contains("video autoplay start"));
            var video = ui.GetCurrentGeneratedVideos().Single();
            Assert.Equal(("Succeeded", 4, true), (video.status, video.durationSec, video.transparentBackground));
            Assert.True(File.Exists(video.videoPath) && File.Exists(video.thumbnailPath) && File.Exists(video.sourceFramePath));
            var job = Jobs().Single();
            Assert.Equal((4, true, 340), (job.request.videoDurationSec, job.request.videoTransparentBackground, job.pointCost));
            Type("click SavedGeneratedVideoFoldoutHeader");
            Assert.Contains("[完了] [グリーンバック]", Type("tree StreamingVideoRow"));
            Until(() => Type("tree PlayButton").Contains("\"停止\""));
            Type("type UsageInput ゲームの話をするとき");
            Assert.Equal("ゲームの話をするとき", ui.GetCurrentGeneratedVideos().Single().usageCustomText);
            Type("click DeleteButton", "click streamingVideoDeleteConfirmButton", "click Step3_Voice", "wait 2");
            Assert.Empty(ui.GetCurrentGeneratedVideos());
            Assert.Contains("ignored setup video job", console.ToString());
        }

        // Chroma key: the global tolerance slider saves the setting; the check popup plays a green-screen video
        // through the chroma-key view with it; a setting saved there for one video applies to that video only.
        [Fact]
        public void ChromaKey_GlobalSettingCheckAndPerVideoOverride()
        {
            OpenTrialCharacter();
            var ui = Streaming("videoGenerationStepBackground");
            Type("type StreamingVideoDurationDropdown 0", "type StreamingVideoPromptInput 手を振る", "click StreamingSaveVideoRequestButton");
            Until(() => console.ToString().Contains("video autoplay start"));
            Type("click ChromaKeyFoldoutHeader");
            var tolerance = Row("ChromaToleranceRow", "許容値").GetComponentInChildren<UnityEngine.UI.Slider>();
            tolerance.value = 0.6f;
            Assert.Equal(0.6f, RM_ChromaKeySettings.GetGlobal().tolerance, 3);
            Assert.Contains("\"60%\"", Type("tree ChromaToleranceRow"));
            Type("click ChromaKeyCheckButton", "wait 1");
            var view = Object.FindObjectOfType<RM_ChromaKeyCheckView>();
            Assert.True(view.IsPlaying);
            Assert.Equal(ui.GetCurrentGeneratedVideos().Single().remoteVideoUrl, view.CurrentUrl);
            Type("click CloseButton", "click SavedGeneratedVideoFoldoutHeader", "click ChromaKeyButton", "click ChromaKeyOverrideButton");
            Row("ChromaCheckToleranceRow", "許容値").GetComponentInChildren<UnityEngine.UI.Slider>().value = 0.2f;
            Type("click SaveButton");
            var video = ui.GetCurrentGeneratedVideos().Single();
            Assert.Equal((true, 0.2f), (video.chromaOverrideEnabled, video.chromaTolerance));
            Assert.Equal(0.2f, RM_ChromaKeySettings.Resolve(video).tolerance, 3);
            Assert.Equal(0.6f, RM_ChromaKeySettings.GetGlobal().tolerance, 3);
        }
    }
}
