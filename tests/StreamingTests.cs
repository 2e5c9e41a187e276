using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>Area J, jobs J1 to J7, J13 and J14: the streaming screen (VTuberStreamingRuntime) with a saved character
    /// opened from the home screen, against the stand-in servers.</summary>
    public class StreamingTests : BackendTest
    {
        private static string Text(string name) => GameObject.Find(name).GetComponent<TMP_Text>().text;

        private static RM_AituberStreamingUi Ui => UnityEngine.Object.FindObjectOfType<RM_AituberStreamingUi>();

        /// <summary>A character saved on this machine (as model creation saves it), its rigged model beside it.</summary>
        private static RM_MeshySave.CreatedCharacter SavedCharacter(string label, Action<RM_MeshySave.CreatedCharacter> set = null)
        {
            var path = Path.Combine(Application.persistentDataPath, "meshy", Guid.NewGuid().ToString("N"), "rigged.glb");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Servers.Artefacts.Glb(label, (200, 120, 90), 1.6f, true));
            var character = new RM_MeshySave.CreatedCharacter { label = label, rigged = path, createdAtIso = DateTime.UtcNow.ToString("o") };
            set?.Invoke(character);
            RM_MeshySave.UpsertCreatedCharacter(character);
            return character;
        }

        /// <summary>A character another machine saved to the signed-in user's cloud: its rigged model uploaded, its config stored.</summary>
        private void CloudCharacter(string aituberId, string label, JObject avatar)
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Add("x-origin-user-id", RM_CognitoAuthSession.UserId);
            JObject Send(HttpMethod method, string path, JObject body) => JObject.Parse(http.SendAsync(new HttpRequestMessage(method, backend.BaseUrl + path)
            { Content = new StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json") }).Result.Content.ReadAsStringAsync().Result);
            var target = Send(HttpMethod.Post, "/app/assets/upload-targets", JObject.Parse("{assets:[{assetId:'rigged',fileName:'rigged.glb'}]}"))["targets"][0];
            http.PutAsync((string)target["uploadUrl"], new ByteArrayContent(Servers.Artefacts.Glb(aituberId, (90, 120, 200), 1.6f, true))).Result.EnsureSuccessStatusCode();
            avatar["aituberId"] = aituberId;
            avatar["label"] = label;
            avatar["riggedGlb"] = new JObject { ["url"] = target["publicUrl"] };
            Send(HttpMethod.Put, $"/app/aitubers/{aituberId}/config", new JObject { ["label"] = label, ["bundle"] = new JObject { ["avatars"] = new JArray(avatar) } });
        }

        /// <summary>From home: the streaming card, then the Select button on the card of the character of that label;
        /// runs until the streaming screen has loaded it.</summary>
        private RM_AituberStreamingUi Open(string label)
        {
            Until(() => GameObject.Find("streamingButton") != null);
            Type("click streamingButton");
            TMP_Text title = null;
            Until(() => (title = UnityEngine.Object.FindObjectsOfType<TMP_Text>().FirstOrDefault(t => t.name == "Title" && t.text.StartsWith(label))) != null);
            var card = title.transform.parent.parent;
            card.Find("Actions/SelectButton").name = "Select " + label;
            Type("click Select " + label);
            Until(() => Ui != null && Text("statusText").EndsWith("をロードしました。"));
            return Ui;
        }

        // J1: a saved character opened from home loads into the preview with its idle motion (a runtime humanoid for a
        // split-generated model; the Animator plays the idle controller) and the camera frames it; the pending character
        // is used up; Hide leaves only the preview and Esc brings the UI back; Back returns home, Share kept.
        [Fact]
        public void J1_OpensASavedCharacter_WithIdleMotionAndFraming_HidesTheUi_AndGoesHome()
        {
            StartApp();
            SavedCharacter("ミミ", c => (c.generationMode, c.appearanceRestoredVersion) = ("split", 1));
            var ui = Open("ミミ");
            Assert.Equal("ミミ", Text("characterNameText"));
            Assert.Equal("既定モーション再生中", Text("sideStatusText"));
            var character = ui.CurrentLoadedCharacter;
            Assert.Equal("CharacterRoot", character.transform.parent.name);
            Assert.Equal("StreamingIdle", character.GetComponentInChildren<Animator>().runtimeAnimatorController.name);
            Assert.Same(ui.PreviewTexture, GameObject.Find("LivePreviewImage").GetComponent<RawImage>().texture);
            var camera = GameObject.Find("PreviewCamera").GetComponent<Camera>();
            var head = character.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.Head).position;
            Assert.InRange(camera.WorldToViewportPoint(head).y, 0.5f, 1f);
            Assert.Null(RM_MeshySave.GetPendingCreatedCharacter());

            Type("click hideUiButton");
            Assert.Null(GameObject.Find("Header"));
            Assert.NotNull(GameObject.Find("PreviewFrame"));
            Assert.Contains("Esc で UI を再表示", Type("tree uiHideHintGroup"));
            Type("key Escape");
            Assert.NotNull(GameObject.Find("Header"));

            Type("click backButton");
            Until(() => GameObject.Find("streamingButton") != null);
            Assert.Equal("Share,VTuberHome", string.Join(",", Co_SceneManager.Instance.GetCurrentSceneNames()));
        }

        // J2: a cloud bust character whose rig check failed is offered a re-rig on load; accepting runs a MeshyRerig setup
        // job, reloads the character from the job's new rigged model and offers to rebuild the expressions. The idle swap
        // (the screen's context menu) runs a MeshyIdleAnimation job whose idle FBX is fetched with the character.
        [Fact]
        public void J2_RigRetry_RunsARerigJob_ReloadsTheCharacter_AndTheIdleSwapFetchesItsMotion()
        {
            StartApp();
            SignIn();
            CloudCharacter("ko", "コー", JObject.Parse("{bodyMode:'bust',rigValidation:{ok:false,attempts:1}}"));
            Open("コー");
            Assert.Contains("リギングをやり直しますか？", Type("tree ShareCanvas"));
            var before = File.ReadAllBytes(Ui.CurrentCharacter.rigged);
            Type("click はい");
            Until(() => Text("statusText") == "リギングのやり直しが完了しました。");
            Assert.NotEqual(before, File.ReadAllBytes(Ui.CurrentCharacter.rigged));
            Assert.False(RM_MeshySave.GetCreatedCharacters().Single(c => c.aituberId == "ko").rigValidationFailed);
            Assert.Contains("表情を作り直しますか？", Type("tree ShareCanvas"));

            typeof(RM_AituberStreamingUi).GetMethod("ContextMenuChangeIdleToIdle9AnimationOnly", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(Ui, null);
            Until(() => File.Exists(Ui.CurrentCharacter?.idleFbxPath));
            Assert.Contains("idle 249", File.ReadAllText(Ui.CurrentCharacter.idleFbxPath));
        }

        /// <summary>A background generated in model creation (saved as a preset of its own): a plain image.</summary>
        private static void GeneratedBackground(string label, Color32 colour)
        {
            var path = Path.Combine(Application.persistentDataPath, label + ".png");
            File.WriteAllBytes(path, Servers.Artefacts.Png(64, 36, (colour.r, colour.g, colour.b)));
            RM_MeshySave.AddGeneratedBackgroundPreset(label, path, label, null);
        }

        // J3: the background presets (built-in green screen, generated backgrounds) switch the preview's layers; the
        // framing sliders move the camera and Apply saves them for this character and preset; the last preset and its
        // framing come back when the character is opened again.
        [Fact]
        public void J3_BackgroundPresets_Framing_AndPerCharacterStates()
        {
            StartApp();
            GeneratedBackground("夕焼け", new Color32(240, 140, 60, 255));
            Open("お試しキャラ");
            Type("click PresetButton1");
            var layer = GameObject.Find("PreviewFrame").transform.GetChild(0).GetComponent<Image>();
            Assert.StartsWith("PresetLayer_gen_bg_", layer.name);
            Assert.Equal(new Color32(240, 140, 60, 255), (Color32)layer.sprite.texture.GetPixel(1, 1));
            Assert.Equal("夕焼け / 位置: 既定値 / 動画 0 件", Text("presetSaveStatusText"));

            var camera = GameObject.Find("PreviewCamera").GetComponent<Camera>();
            var (position, size) = (camera.transform.position, camera.orthographicSize);
            Type("type upperBodyVerticalSlider 0.4", "type upperBodyScaleSlider 1.5");
            Assert.NotEqual(position.y, camera.transform.position.y);
            Assert.True(camera.orthographicSize < size);
            Type("click applyUpperBodyOffsetButton");
            Assert.Equal("キャラ位置を保存済み", Text("sideStatusText"));
            Assert.Equal("夕焼け / 位置: 保存値 / 動画 0 件", Text("presetSaveStatusText"));
            Type("click PresetButton0");
            Assert.Equal(1f, GameObject.Find("upperBodyScaleSlider").GetComponent<Slider>().value);

            Type("click PresetButton1", "click backButton");
            Open("お試しキャラ");
            Assert.Equal("夕焼け / 位置: 保存値 / 動画 0 件", Text("presetSaveStatusText"));
            Assert.Equal((0.4f, 1.5f), (GameObject.Find("upperBodyVerticalSlider").GetComponent<Slider>().value, GameObject.Find("upperBodyScaleSlider").GetComponent<Slider>().value));
        }

        /// <summary>The bundled trial character, once the home screen has seeded it.</summary>
        private static RM_MeshySave.CreatedCharacter Trial()
        {
            Until(() => RM_MeshySave.GetCreatedCharacters().Any(c => c.isBundledPreset));
            return RM_MeshySave.GetCreatedCharacters().Single(c => c.isBundledPreset);
        }

        // Preset state rules: Apply with the saved framing unchanged saves nothing; on a preset that has generated videos
        // a change is asked first (cancel puts the saved framing back, confirm saves it); each character keeps its own.
        [Fact]
        public void PresetState_SavedOnlyWhenChanged_AskedWhenVideosExist_KeptPerCharacter()
        {
            StartApp();
            RM_MeshySave.AddStreamingGeneratedVideo(RM_MeshySave.BuildCreatedCharacterKey(Trial()), "green_screen", "グリーンバック", "手を振る", "", status: "Succeeded");
            SavedCharacter("ミミ");
            Open("お試しキャラ");
            Type("click applyUpperBodyOffsetButton");
            Assert.Equal("キャラ位置は保存済み", Text("sideStatusText"));
            var scale = GameObject.Find("upperBodyScaleSlider").GetComponent<Slider>();
            Type("type upperBodyScaleSlider 2", "click applyUpperBodyOffsetButton");
            Assert.Contains("整合性がとれなくなります", Text("positionChangeConfirmMessageText"));
            Type("click positionChangeCancelButton");
            Assert.Equal(1f, scale.value);
            Assert.Equal("グリーンバック / 位置: 既定値 / 動画 1 件", Text("presetSaveStatusText"));
            Type("type upperBodyScaleSlider 2", "click applyUpperBodyOffsetButton", "click positionChangeConfirmButton");
            Assert.Equal("グリーンバック / 位置: 保存値 / 動画 1 件", Text("presetSaveStatusText"));

            Type("click backButton");
            Open("ミミ");
            Assert.Equal("グリーンバック / 位置: 既定値 / 動画 0 件", Text("presetSaveStatusText"));
            Assert.Equal(1f, GameObject.Find("upperBodyScaleSlider").GetComponent<Slider>().value);
        }
    }
}
