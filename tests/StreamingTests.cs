using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

namespace Tests
{
    /// <summary>The streaming screen (VTuberStreamingRuntime) with a saved character
    /// opened from the home screen, against the stand-in servers.</summary>
    public class StreamingTests : BackendTest
    {
        private static string Text(string name) => GameObject.Find(name).GetComponent<TMP_Text>().text;

        private static RM_AituberStreamingUi Ui => UnityEngine.Object.FindObjectOfType<RM_AituberStreamingUi>();

        public override void Dispose()
        {
            Engine.MicrophoneWav = null;
            RM_LocalAiSettings.OverrideShared(null);
            RM_ObsStreamService.SetEnabled(false);
            // The app keeps its identity shots for the process: each test starts a session of its own (as signing out
            // does), and an upload the test ended in the middle of would keep the one-at-a-time flag set.
            RM_CharacterIdentityShot.Clear();
            typeof(RM_CharacterIdentityShot).GetField("_busy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            base.Dispose();
        }

        /// <summary>The local AI files in place (the downloader refuses this platform) and llama-server and whisper-server
        /// answering on ports of this test's own.</summary>
        private void LocalAi()
        {
            // Cleared so the settings look these paths up again for this test and do not reuse
            // ones cached by an earlier test.
            foreach (var name in new[] { "_cachedPersistentDataPath", "_cachedStreamingAssetsPath" })
                typeof(RM_LocalAiSettings).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            // Dropped so the seeder checks again for the files written below.
            RM_LocalAiAssetSeeder.InvalidateCache();
            // {0} takes the platform's subdirectory. Each file's content is its own relative path.
            // Only its place on disk is checked here.
            var files = new[] { "llm/{0}/llama-server", "stt/{0}/bin/whisper-server", "stt/{0}/bin/libggml-blas.so", "stt/{0}/lib/libwhisper.1.dylib", "stt/{0}/lib/libggml.0.dylib", "stt/{0}/lib/libggml-base.0.dylib", "stt/{0}/lib/libomp.dylib" }
                .Select(f => "bin/" + string.Format(f, RM_LocalAiSettings.CurrentPlatformSubdir))
                .Concat(new[] { "models/qwen2.5-1.5b-instruct-q4_k_m.gguf", "models/ggml-small.bin", "models/ggml-silero-v5.1.2.bin" });
            foreach (var file in files)
            {
                var path = Path.Combine(RM_LocalAiSettings.RootDir, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file);
            }
            ServeLocalAi();
        }

        /// <summary>A character saved on this machine (as model creation saves it), its rigged model beside it.</summary>
        private static RM_MeshySave.CreatedCharacter SavedCharacter(string label, Action<RM_MeshySave.CreatedCharacter> set = null)
        {
            // A fresh folder per call (32 hex digits, no hyphens) keeps two saved characters from
            // sharing one rigged.glb.
            var path = Path.Combine(Application.persistentDataPath, "meshy", Guid.NewGuid().ToString("N"), "rigged.glb");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Servers.Artefacts.Glb(label, (200, 120, 90), 1.6f, true));
            var character = new RM_MeshySave.CreatedCharacter { label = label, rigged = path, createdAtIso = DateTime.UtcNow.ToString("o") };
            // Runs before the upsert, so the fields it sets are the ones saved.
            set?.Invoke(character);
            RM_MeshySave.UpsertCreatedCharacter(character);
            return character;
        }

        /// <summary>A character another machine saved to the signed-in user's cloud: its rigged model uploaded, its config stored.</summary>
        private void CloudCharacter(string aituberId, string label, JObject avatar)
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Add("x-origin-user-id", RM_CognitoAuthSession.UserId);
            // Blocks on .Result and parses every response as a JSON object, including that of the
            // config PUT, whose result is not used.
            JObject Send(HttpMethod method, string path, JObject body) => JObject.Parse(http.SendAsync(new HttpRequestMessage(method, backend.BaseUrl + path)
            { Content = new StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json") }).Result.Content.ReadAsStringAsync().Result);
            // One asset is asked for, so its target is the first and only one.
            var target = Send(HttpMethod.Post, "/app/assets/upload-targets", JObject.Parse("{assets:[{assetId:'rigged',fileName:'rigged.glb'}]}"))["targets"][0];
            http.PutAsync((string)target["uploadUrl"], new ByteArrayContent(Servers.Artefacts.Glb(aituberId, (90, 120, 200), 1.6f, true))).Result.EnsureSuccessStatusCode();
            avatar["aituberId"] = aituberId;
            avatar["label"] = label;
            // The config points at the public URL of the model just PUT, so loading fetches it
            // from the cloud.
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
            // The title only needs to start with the label, because a card's title can carry more
            // text after it. The lambda stores the match for the lines below.
            Until(() => (title = UnityEngine.Object.FindObjectsOfType<TMP_Text>().FirstOrDefault(t => t.name == "Title" && t.text.StartsWith(label))) != null);
            // The title sits two levels below the card, which holds the Actions row.
            var card = title.transform.parent.parent;
            // Every card's button is named SelectButton. The rename gives the click command a
            // unique name to find.
            card.Find("Actions/SelectButton").name = "Select " + label;
            Type("click Select " + label);
            // Waits for the status message that ends with "loaded". Until then
            // CurrentLoadedCharacter may still be the earlier one or null.
            Until(() => Ui != null && Text("statusText").EndsWith("をロードしました。"));
            return Ui;
        }

        // A saved character opened from home loads into the preview with its idle motion (a runtime humanoid for a
        // split-generated model; the Animator plays the idle controller) and the camera frames it; the pending character
        // is used up; Hide leaves only the preview and Esc brings the UI back; Back returns home, Share kept.
        [Fact]
        public void OpensASavedCharacter_WithIdleMotionAndFraming_HidesTheUi_AndGoesHome()
        {
            StartApp();
            // Both fields are set in one tuple assignment. Together they mark the character as a
            // split-generated model.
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
            // The head lands in the upper half of the viewport (y 0.5 to 1), which is how the
            // framing is checked.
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

        // A cloud bust character whose rig check failed is offered a re-rig on load; accepting runs a MeshyRerig setup
        // job, reloads the character from the job's new rigged model and offers to rebuild the expressions. The idle swap
        // (the screen's context menu) runs a MeshyIdleAnimation job whose idle FBX is fetched with the character.
        [Fact]
        public void RigRetry_RunsARerigJob_ReloadsTheCharacter_AndTheIdleSwapFetchesItsMotion()
        {
            StartApp();
            SignIn();
            CloudCharacter("ko", "コー", JObject.Parse("{bodyMode:'bust',rigValidation:{ok:false,attempts:1}}"));
            Open("コー");
            Assert.Contains("リギングをやり直しますか？", Type("tree ShareCanvas"));
            // Kept so the reload can be shown to have replaced the model file rather than kept it.
            var before = File.ReadAllBytes(Ui.CurrentCharacter.rigged);
            Type("click はい");
            Until(() => Text("statusText") == "リギングのやり直しが完了しました。");
            Assert.NotEqual(before, File.ReadAllBytes(Ui.CurrentCharacter.rigged));
            Assert.False(RM_MeshySave.GetCreatedCharacters().Single(c => c.aituberId == "ko").rigValidationFailed);
            Assert.Contains("表情を作り直しますか？", Type("tree ShareCanvas"));

            // The swap is non-public and sits on the screen's context menu, so it is reached by
            // reflection.
            typeof(RM_AituberStreamingUi).GetMethod("ContextMenuChangeIdleToIdle9AnimationOnly", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(Ui, null);
            // The null-conditional keeps this wait from throwing while CurrentCharacter is briefly
            // unset during the reload.
            Until(() => File.Exists(Ui.CurrentCharacter?.idleFbxPath));
            Assert.Contains("idle 249", File.ReadAllText(Ui.CurrentCharacter.idleFbxPath));
        }

        /// <summary>A background generated in model creation (saved as a preset of its own): a plain image.</summary>
        private static void GeneratedBackground(string label, Color32 colour)
        {
            var path = Path.Combine(Application.persistentDataPath, label + ".png");
            // A plain 64×36 image of one colour, so any pixel read back must equal that colour.
            File.WriteAllBytes(path, Servers.Artefacts.Png(64, 36, (colour.r, colour.g, colour.b)));
            RM_MeshySave.AddGeneratedBackgroundPreset(label, path, label, null);
        }

        // The background presets (built-in green screen, generated backgrounds) switch the preview's layers; the
        // framing sliders move the camera and Apply saves them for this character and preset; the last preset and its
        // framing come back when the character is opened again.
        [Fact]
        public void BackgroundPresets_Framing_AndPerCharacterStates()
        {
            StartApp();
            GeneratedBackground("夕焼け", new Color32(240, 140, 60, 255));
            Open("お試しキャラ");
            Type("click PresetButton1");
            // The active preset's layer is the frame's first child.
            var layer = GameObject.Find("PreviewFrame").transform.GetChild(0).GetComponent<Image>();
            Assert.StartsWith("PresetLayer_gen_bg_", layer.name);
            // Any pixel of the one-colour image works. (1, 1) stays clear of edge filtering.
            Assert.Equal(new Color32(240, 140, 60, 255), (Color32)layer.sprite.texture.GetPixel(1, 1));
            Assert.Equal("夕焼け / 位置: 既定値 / 動画 0 件", Text("presetSaveStatusText"));

            var camera = GameObject.Find("PreviewCamera").GetComponent<Camera>();
            var (position, size) = (camera.transform.position, camera.orthographicSize);
            Type("type upperBodyVerticalSlider 0.4", "type upperBodyScaleSlider 1.5");
            Assert.NotEqual(position.y, camera.transform.position.y);
            // A smaller orthographic size shows less of the scene, so scale 1.5 zooms in on the
            // character.
            Assert.True(camera.orthographicSize < size);
            Type("click applyUpperBodyOffsetButton");
            Assert.Equal("キャラ位置を保存済み", Text("sideStatusText"));
            Assert.Equal("夕焼け / 位置: 保存値 / 動画 0 件", Text("presetSaveStatusText"));
            Type("click PresetButton0");
            // The green screen has no saved framing, so the scale slider falls back to its default
            // of 1.
            Assert.Equal(1f, GameObject.Find("upperBodyScaleSlider").GetComponent<Slider>().value);

            // Preset 1 is chosen again before leaving so it is the one restored when the character
            // reopens.
            Type("click PresetButton1", "click backButton");
            Open("お試しキャラ");
            Assert.Equal("夕焼け / 位置: 保存値 / 動画 0 件", Text("presetSaveStatusText"));
            Assert.Equal((0.4f, 1.5f), (GameObject.Find("upperBodyVerticalSlider").GetComponent<Slider>().value, GameObject.Find("upperBodyScaleSlider").GetComponent<Slider>().value));
        }

        /// <summary>The bundled trial character, once the home screen has seeded it.</summary>
        private static RM_MeshySave.CreatedCharacter Trial()
        {
            Until(() => RM_MeshySave.GetCreatedCharacters().Any(c => c.isBundledPreset));
            // Single: exactly one bundled preset must exist once seeding ends.
            return RM_MeshySave.GetCreatedCharacters().Single(c => c.isBundledPreset);
        }

        // Preset state rules: Apply with the saved framing unchanged saves nothing; on a preset that has generated videos
        // a change is asked first (cancel puts the saved framing back, confirm saves it); each character keeps its own.
        [Fact]
        public void PresetState_SavedOnlyWhenChanged_AskedWhenVideosExist_KeptPerCharacter()
        {
            StartApp();
            // Only the count matters here, so the video has no file. It makes the green screen a
            // preset with videos, which triggers the confirmation below.
            RM_MeshySave.AddStreamingGeneratedVideo(RM_MeshySave.BuildCreatedCharacterKey(Trial()), "green_screen", "グリーンバック", "手を振る", "", status: "Succeeded");
            SavedCharacter("ミミ");
            Open("お試しキャラ");
            // Nothing was moved, so Apply reports the framing as already saved and asks nothing.
            Type("click applyUpperBodyOffsetButton");
            Assert.Equal("キャラ位置は保存済み", Text("sideStatusText"));
            var scale = GameObject.Find("upperBodyScaleSlider").GetComponent<Slider>();
            Type("type upperBodyScaleSlider 2", "click applyUpperBodyOffsetButton");
            Assert.Contains("整合性がとれなくなります", Text("positionChangeConfirmMessageText"));
            Type("click positionChangeCancelButton");
            // Cancel puts the saved framing back, so the slider returns from 2 to 1.
            Assert.Equal(1f, scale.value);
            Assert.Equal("グリーンバック / 位置: 既定値 / 動画 1 件", Text("presetSaveStatusText"));
            Type("type upperBodyScaleSlider 2", "click applyUpperBodyOffsetButton", "click positionChangeConfirmButton");
            Assert.Equal("グリーンバック / 位置: 保存値 / 動画 1 件", Text("presetSaveStatusText"));

            Type("click backButton");
            Open("ミミ");
            // The trial character's saved framing and video stay with it. ミミ starts from the
            // defaults with no videos.
            Assert.Equal("グリーンバック / 位置: 既定値 / 動画 0 件", Text("presetSaveStatusText"));
            Assert.Equal(1f, GameObject.Find("upperBodyScaleSlider").GetComponent<Slider>().value);
        }
    
        /// <summary>A generated video of the trial character (on the green screen unless another preset is named), its
        /// MP4 (no frames) on this machine.</summary>
        private string Video(string id, string prompt, string usage, string status = "Succeeded", string preset = "green_screen", bool transparent = true)
        {
            var mp4 = Path.Combine(DataFolder, id + ".mp4");
            File.WriteAllBytes(mp4, Servers.Artefacts.Mp4(3, null));
            var key = RM_MeshySave.BuildCreatedCharacterKey(Trial());
            RM_MeshySave.AddStreamingGeneratedVideo(key, preset, preset, prompt, mp4, status: status, id: id, usageCustomText: usage, transparentBackground: transparent);
            return mp4;
        }

        // The background's generated videos are listed with their state; Play loops one over the preview through the
        // chroma-key overlay (Play again stops it at the loop's end); when nobody talks, the video the language model
        // classed as idle plays by itself.
        [Fact]
        public void GeneratedVideos_ListedPlayedThroughTheChromaOverlay_AndTheIdleOneAutoPlayed()
        {
            LocalAi();
            StartApp();
            var hello = Video("hello", "手を振る", "こんにちはの挨拶");
            var yawn = Video("yawn", "あくびをする", "無言で暇なとき");
            Open("お試しキャラ");
            Assert.Contains("内容: 手を振る", Type("tree generatedVideoListRoot"));
            Assert.Contains("動画 02 [完了]", Type("tree generatedVideoListRoot"));

            UnityEngine.Object.FindObjectsOfType<TMP_Text>().Single(t => t.text.EndsWith("内容: 手を振る")).transform.parent.Find("GeneratedVideoCommandRow/GeneratedVideoPlayButton").name = "Play hello";
            Type("click Play hello");
            var overlay = GameObject.Find("ChromaVideoOverlayImage");
            var player = overlay.GetComponent<VideoPlayer>();
            Until(() => player.isPlaying);
            // The player is given the MP4 path as a file URI.
            Assert.Equal(new Uri(hello).AbsoluteUri, player.url);
            // The button's label reads 停止 only once playback has started.
            Until(() => Type("tree Play hello").Contains("\"停止\""));
            var material = overlay.GetComponent<RawImage>().material;
            Assert.Equal(("Hidden/AITuber/ChromaKeyFromCorner", 1f), (material.shader.name, material.GetFloat("_UseChromaKey")));
            Type("click Play hello");
            Assert.Contains("\"停止中\"", Type("tree Play hello"));
            // The second Play lets the loop finish, then the overlay is hidden.
            Until(() => !overlay.activeInHierarchy);

            // The idle list is filled only after the language model has classed the usages, so
            // this waits on the local AI.
            Until(() => Ui.IdleShortVideoIds.Count > 0);
            Assert.Equal(new[] { "yawn" }, Ui.IdleShortVideoIds);
            Until(() => player.isPlaying);
            Assert.Equal(new Uri(yawn).AbsoluteUri, player.url);
        }
    
        // Video auto-play choice: the language model is offered the ready videos by their usage (a transparent one made
        // on another background too); nothing plays by itself before it has classed some as idle; of those, the one
        // played last is not picked again.
        [Fact]
        public void VideoAutoPlayChoice_ReadyVideosOffered_OnlyIdleClassedPicked_NotTheLastAgain()
        {
            StartApp();
            Video("a", "あくび", "無言のとき");
            Video("b", "伸び", "暇なとき");
            Video("c", "手を振る", "挨拶", "Running");
            Video("d", "ねむい", "眠いとき", preset: "gen_bg_night");
            Video("e", "踊る", "歌のとき", preset: "gen_bg_night", transparent: false);
            var ui = Open("お試しキャラ");
            // c is still running and e is opaque on another background, so both are left out. d is
            // transparent, so it is offered despite being made on the night preset.
            Assert.Equal(new[] { ("a", "無言のとき"), ("b", "暇なとき"), ("d", "眠いとき") }, ui.GetShortVideoUsageCatalog().OrderBy(v => v.Id));

            var select = typeof(RM_AituberStreamingUi).GetMethod("SelectIdleShortVideo", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Null when no video can be chosen.
            string Pick() => ((RM_MeshySave.StreamingGeneratedVideo)select.Invoke(ui, null))?.id;
            ui.SetIdleShortVideoIds(null);
            // With no idle ids, nothing is chosen.
            Assert.Null(Pick());
            // c is classed as idle but is not ready, so it can never be picked.
            ui.SetIdleShortVideoIds(new[] { "a", "b", "c" });
            // Marks a as played last, so it is skipped from now on.
            ui.NotifyLlmSelectedVideo("a");
            Until(() => GameObject.Find("ChromaVideoOverlayImage")?.GetComponent<VideoPlayer>().isPlaying == true);
            // Eight picks all give b: the choice never falls on the last played video or a video
            // that is not ready.
            Assert.Equal(new[] { "b" }, Enumerable.Range(0, 8).Select(_ => Pick()).Distinct());
        }

        // An expression the character has in its cloud catalog (a finished ExpressionImage setup job) is on the
        // status bar's palette; picked, it is imported from the cloud, cached, and applied.
        [Fact]
        public void ExpressionRequest_ImportsFromTheCloudCatalog_AndApplies()
        {
            StartApp();
            SignIn();
            CloudCharacter("ko", "コー", new JObject());
            backend.GrantPoints(RM_CognitoAuthSession.UserId, 200);
            var source = Path.Combine(DataFolder, "face.png");
            File.WriteAllBytes(source, Servers.Artefacts.Png(64, 64, (200, 120, 90)));
            // A face rectangle in the 64×64 source, given in normalized coordinates from the top
            // left.
            var region = RM_ExpressionImageRegion.FromTopLeftNormalizedRect(0.25f, 0.1f, 0.75f, 0.5f, 64, 64);
            var job = Await(RM_CloudAituberSetupJobService.CreateExpressionImageJobAsync(Config(), "ko", "smile", "笑顔", "smiling", source, region, default));
            // Without this wait, the palette would not list smile yet.
            Until(() => Await(RM_CloudAituberSetupJobService.GetSetupJobAsync(Config(), job.jobId, default)).status == "Succeeded");

            var face = Open("コー").CurrentFacePatch;
            Until(() => GameObject.Find("ExpressionButton_smile") != null);
            // Not cached before the click, which shows the expression is fetched on demand.
            Assert.False(face.HasExpressionCache("smile"));
            Type("click ExpressionButton_smile");
            Until(() => face.CurrentExpressionKey == "smile");
            Assert.True(face.HasExpressionCache("smile"));
            Assert.Equal("表情: smile", Text("expressionText"));
        }

        // A signed-in cloud character's identity shot is captured and uploaded when it loads; the green-screen
        // capture writes a PNG of the character frame; while the OBS output runs, the screen's composed frames (the
        // background preset behind the character) go out on its MJPEG stream.
        [Fact]
        public void IdentityShotUpload_GreenScreenPng_AndObsFrames()
        {
            var requests = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // Each request the backend serves is logged as "METHOD path status".
            backend.Logged += requests.Enqueue;
            StartApp();
            SignIn();
            CloudCharacter("ko", "コー", new JObject());
            GeneratedBackground("夕焼け", new Color32(240, 140, 60, 255));
            // OBS output is turned on from the home options before the screen opens, so its URL is
            // known up front.
            Type("call RM_HomeOptionsPanel.Open", "click obsToggleButton", "call RM_HomeOptionsPanel.Close");
            var url = RM_ObsStreamService.CurrentUrl;
            var ui = Open("コー");
            Until(() => requests.Contains("POST /app/identity-shots 200"));

            var image = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            Assert.True(image.LoadImage(File.ReadAllBytes(ui.CaptureGreenScreenCharacterFramePng())));
            // The capture is full HD, and its centre pixel is the pure key green.
            Assert.Equal((1920, 1080, new Color32(0, 255, 0, 255)), (image.width, image.height, (Color32)image.GetPixel(960, 540)));

            Type("click PresetButton1");
            using var http = new HttpClient();
            // The MJPEG stream lives under the service URL at "stream".
            using var stream = http.GetStreamAsync(url + "stream").Result;
            byte[] jpeg = null;
            // Reading blocks on the stream, so frames are collected off the test thread. Only the
            // newest complete JPEG is kept.
            System.Threading.Tasks.Task.Run(() =>
            {
                var buffer = new MemoryStream();
                for (var b = stream.ReadByte(); b >= 0; b = stream.ReadByte())
                {
                    buffer.WriteByte((byte)b);
                    // GetBuffer avoids a copy per byte. Only the first Length bytes are valid.
                    var bytes = buffer.GetBuffer();
                    var n = (int)buffer.Length;
                    // A frame ends at the JPEG end marker FF D9. Four bytes are the least that can
                    // hold both markers.
                    if (n < 4 || bytes[n - 2] != 0xFF || bytes[n - 1] != 0xD9) continue;
                    var all = buffer.ToArray();
                    // The part boundary's header text comes before the start marker FF D8, so it
                    // is cut off.
                    var start = all.AsSpan().IndexOf(new byte[] { 0xFF, 0xD8 });
                    // Volatile publishes the array to the test thread's read below.
                    if (start >= 0) Volatile.Write(ref jpeg, all[start..]);
                    // Emptied so the next frame's start is searched from its own bytes.
                    buffer.SetLength(0);
                }
            });
            var frame = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // Waits for a frame whose centre shows the orange preset (red 240, about 0.94).
            // Earlier frames may still show another background.
            Until(() => Volatile.Read(ref jpeg) is { } bytes && frame.LoadImage(bytes) && frame.GetPixel(640, 360).r > 0.8f);
            Assert.Equal((1280, 720), (frame.width, frame.height));
            // Green is 140 in the preset colour. The ±20 leaves room for JPEG loss.
            Assert.InRange(((Color32)frame.GetPixel(640, 360)).g, 120, 160);
        }
    
        // The status bar follows the microphone (ON, its level while the voice comes in; OFF, silent), shows the local
        // engines' state and the model setup, lists the character's expressions and turns the automatic switch off.
        [Fact]
        public void StatusBar_MicrophoneLevel_EngineState_Palette_AndAutoSwitch()
        {
            Engine.MicrophoneWav = Path.Combine(DataFolder, "voice.wav");
            File.WriteAllBytes(Engine.MicrophoneWav, Servers.Artefacts.Wav(20, 220));
            StartApp();
            Open("お試しキャラ");
            var level = GameObject.Find("microphoneLevelFill").GetComponent<Image>();
            Until(() => level.fillAmount > 0.2f);
            var status = Type("tree StatusPanel");
            Assert.Contains("マイク: ON", status);
            // This test does not set up the local AI files, so STT reports that its assets failed
            // to prepare.
            Assert.Contains("STT: エラー（STT アセットの準備に失敗", status);
            Assert.Contains("モデル: 要セットアップ", status);
            Type("click MicrophoneToggleButton");
            Assert.Equal("マイク: OFF", Text("microphoneToggleLabel"));
            // Once off, the level falls all the way to zero, not just below the earlier threshold.
            Until(() => level.fillAmount == 0f);

            Type("click AutoExpressionToggleButton");
            Assert.Contains("自動表情: OFF", Type("tree AutoExpressionToggleButton"));
            Assert.False(UnityEngine.Object.FindObjectOfType<RM_VtuberContextDriver>().AutoExpressionSwitchEnabled);
            Assert.Equal("標準", GameObject.Find("ExpressionButton_natural").GetComponentInChildren<TMP_Text>().text);
        }

        // The loaded character keeps a small idle sway: its body and head turn a little from frame to frame, never far.
        [Fact]
        public void BodyMotion_SwaysTheCharacterGently()
        {
            StartApp();
            SavedCharacter("ミミ", c => (c.generationMode, c.appearanceRestoredVersion) = ("split", 1));
            var character = Open("ミミ").CurrentLoadedCharacter.transform;
            var head = character.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.Head);
            // The pose at load time. Every later frame is measured against it.
            var (body, face) = (character.localRotation, head.localRotation);
            var (bodyTurn, headTurn) = (0f, 0f);
            // The largest turn over 120 single frames is kept, so a sway at any point counts.
            for (var i = 0; i < 120; i++)
            {
                Type("frames 1");
                (bodyTurn, headTurn) = (Math.Max(bodyTurn, Quaternion.Angle(body, character.localRotation)), Math.Max(headTurn, Quaternion.Angle(face, head.localRotation)));
            }
            // The lower bound shows the character moved. The upper bound, 2 degrees, shows it
            // stayed gentle.
            Assert.InRange(bodyTurn, 0.01f, 2f);
            Assert.InRange(headTurn, 0.01f, 2f);
        }

        // A WAV (PCM 16-bit or float) becomes an AudioClip with its samples, other encodings are refused with a
        // message; each generated video's saved state shows as its label in the list, older saved wordings included.
        [Fact]
        public void WavToAudioClip_AndVideoStatusLabels()
        {
            Assert.True(RM_WavUtility.TryCreateAudioClip(Servers.Artefacts.Wav(0.5, 440), "voice", out var clip, out _));
            var samples = new float[clip.samples];
            clip.GetData(samples, 0);
            // 0.5 s of mono audio at 16000 Hz gives 8000 samples.
            Assert.Equal(("voice", 8000, 1, 16000), (clip.name, clip.samples, clip.channels, clip.frequency));
            // 16-bit samples are divided by 32768, so a peak of 6000 reads back as about 0.183.
            Assert.Equal(6000f / 32768f, samples.Max(), 3);
            var wav = Servers.Artefacts.Wav(0.5, 440);
            (wav[20], wav[34]) = (3, 32);
            // 4000 data bytes after the 44-byte header. At 4 bytes per float sample, that is 1000
            // samples.
            Array.Resize(ref wav, 44 + 4000);
            // Offset 40 holds the data chunk's size, which must match the resized data.
            BitConverter.GetBytes(4000).CopyTo(wav, 40);
            Assert.True(RM_WavUtility.TryCreateAudioClip(wav, "float", out clip, out _));
            Assert.Equal(1000, clip.samples);
            // Float with 8 bits per sample is refused, and the error names the bit depth.
            wav[34] = 8;
            Assert.False(RM_WavUtility.TryCreateAudioClip(wav, "x", out _, out var error));
            Assert.Equal("IEEE float は 32bit のみ対応しています: 8", error);

            StartApp();
            // Each status doubles as prompt and usage. "" stands for a video with no saved state.
            foreach (var status in new[] { "Succeeded", "queued", "ステップ2/4... (音声の生成中)", "失敗", "" }) Video(Guid.NewGuid().ToString("N"), status, status, status);
            Open("お試しキャラ");
            // Only the bracketed label from '[' on is compared. Both sides are sorted, so list
            // order does not matter.
            var titles = UnityEngine.Object.FindObjectsOfType<TMP_Text>().Where(t => t.name == "GeneratedVideoTitle").Select(t => t.text.Substring(t.text.IndexOf('['))).OrderBy(t => t);
            // Succeeded shows as 完了, queued as 待機中, and an empty state as 未生成. Other saved
            // wordings show as they are.
            Assert.Equal(new[] { "[ステップ2/4... (音声の生成中)]", "[失敗]", "[完了]", "[待機中]", "[未生成]" }.OrderBy(t => t), titles);
        }
    }
}
