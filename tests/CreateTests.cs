using System;
using System.IO;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>The model creation screen (VTuberModelCreate) opened from the home screen, its
    /// generation controller and the prototype lists, against the stand-in backend.</summary>
    public class CreateTests : BackendTest
    {
        /// <summary>
        /// Each of these looks the object up again, so it returns null once the screen has closed.
        /// </summary>
        private static RM_VtuberModelCreateController Screen => UnityEngine.Object.FindObjectOfType<RM_VtuberModelCreateController>();
        private static RM_OneClickImageToHumanoidButton Generator => UnityEngine.Object.FindObjectOfType<RM_OneClickImageToHumanoidButton>();
        private static string Text(string name) => GameObject.Find(name).GetComponent<TMP_Text>().text;
        /// <summary>
        /// Ready means a face patch is loaded and no generation is running.
        /// </summary>
        private static bool Ready => Generator.CurrentFacePatch != null && !Generator.IsRunning;

        /// <summary>A character picture (a PNG of one colour).</summary>
        private string Picture(string name, Color32 colour)
        {
            // A 64×96 upright image of one colour.
            var texture = new Texture2D(64, 96, TextureFormat.RGBA32, false);
            texture.SetPixels32(Enumerable.Repeat(colour, 64 * 96).ToArray());
            var path = Path.Combine(DataFolder, name);
            File.WriteAllBytes(path, texture.EncodeToPNG());
            return path;
        }

        /// <summary>Opens model creation from the home screen ("new"), signed in with that many points when given.</summary>
        private void OpenCreate(int? points = null, Action setup = null)
        {
            StartApp();
            // Sign-in happens only when points are given; null leaves the app signed out, with no
            // balance known.
            if (points is int granted)
            {
                SignIn();
                backend.GrantPoints(RM_CognitoAuthSession.UserId, granted);
            }
            // Runs after start-up and sign-in but before the screen opens, so what it saves is in
            // the lists the screen builds.
            setup?.Invoke();
            Type("click modelSetupButton", "click 新規作成");
            // When signed in, also waits until the balance has arrived, since paid buttons depend
            // on it.
            Until(() => Screen != null && (points == null || RM_PointWallet.HasBalance));
            // Two frames let the new screen finish laying itself out before the test clicks.
            Type("frames 2");
        }

        /// <summary>A character saved on this machine, with the stand-in's rigged and generated figures under meshy/.</summary>
        private static RM_MeshySave.CreatedCharacter Saved(string id, string label, string bodyMode = "full")
        {
            var folder = Path.Combine(Application.persistentDataPath, "meshy", id);
            Directory.CreateDirectory(folder);
            var character = new RM_MeshySave.CreatedCharacter
            {
                aituberId = id, label = label, bodyMode = bodyMode, createdAtIso = DateTime.UtcNow.ToString("o"),
                gen = Path.Combine(folder, "generated.glb"), rigged = Path.Combine(folder, "rigged.glb"),
            };
            File.WriteAllBytes(character.gen, Servers.Artefacts.Glb("generated", (200, 120, 90), 1.6f, false));
            File.WriteAllBytes(character.rigged, Servers.Artefacts.Glb("rigged", (200, 120, 90), 1.6f, true));
            RM_MeshySave.UpsertCreatedCharacter(character);
            return character;
        }

        /// <summary>Opens model creation and loads a saved character from its list of saved models.</summary>
        private void OpenOn(Func<RM_MeshySave.CreatedCharacter> character, int? points = null)
        {
            var label = "";
            // The label is captured inside setup because the character is made only once the app
            // has started.
            OpenCreate(points, () => label = character().label);
            Type("click HistoryItem_" + label);
            Until(() => Ready);
        }

        /// <summary>Picks the front input image, as the select button's file dialog would be answered.</summary>
        private static void Select(string image)
        {
            // "pick" answers the next file dialog, so it has to come before the click that opens
            // one.
            Type("pick " + image, "click selectImageButton");
            Until(() => Text("InputState") == "画像選択済み");
        }

        /// <summary>Clicks a button (by name or label) once it shows, as a user waiting for a popup or list does.</summary>
        private static void Choose(string button) => Until(() => !Type("click " + button).Contains("click:"));

        // One click runs the cloud generation job from the input image, keeping its checkpoint while it runs, to a
        // character loaded with the generated material, humanoid bones and the face patch; its expressions are listed.
        [Fact]
        public void OneClick_GeneratesAndLoadsTheCharacter()
        {
            OpenCreate(800);
            Select(Picture("front.png", new Color32(200, 120, 90, 255)));
            Type("click startGenerationButton");
            // Mode 2 is the card picked here; its cost equals the 800 points granted, leaving 0.
            Choose("GenerateMode2");
            // A checkpoint holding the job id exists only while the cloud job runs; it is cleared
            // once the character loads.
            Until(() => Generator.HasCloudGenerationCheckpoint());
            Assert.StartsWith("gen_", Generator.GetCloudGenerationCheckpointJobId());
            Until(() => Ready);
            Assert.False(Generator.HasCloudGenerationCheckpoint());
            var model = Generator.SpawnedCharacter;
            Assert.StartsWith("generated", model.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial.name);
            Assert.NotNull(model.transform.Find("Scene/Hips/Spine/Chest/UpperChest/Neck/Head/RuntimeFacePatch"));
            // Single: only one generated character besides the bundled presets.
            Assert.True(File.Exists(RM_MeshySave.GetCreatedCharacters().Single(c => !c.isBundledPreset).rigged));
            Assert.Equal("ポイント: 0 pt", Text("pointBalanceText"));
            Type("click generationNextExpressionButton");
            var list = Type("tree GeneratedExpressionListCard");
            Assert.Contains("Title [TextMeshProUGUI, LayoutElement] \"Natural\"", list);
            Assert.Contains("Mouth_a", list);
        }

        // The prototype screen lists the saved characters and loads one at a click (the one-click controller adds
        // its expression buttons); its expression list shows Natural with the mouth frames in the cache, one of which
        // shows at a click, and a custom expression made from a prompt, which it deletes.
        [Fact]
        public void PrototypeLists_LoadAModel_AndShowItsExpressions()
        {
            // Starts the prototype scene instead of the home screen.
            Player.Program.Start("MeshyPrototype");
            Saved("hero", "ヒーロー");
            Type("click Refresh Models", "click Load");
            Until(() => Ready);
            Assert.Equal(("Current Model: rigged", "Loaded"), (Text("currentModelText"), Text("loadButtonLabel")));
            Assert.NotNull(GameObject.Find("笑顔Button"));
            var storage = Generator.CurrentFacePatch.StorageDirectory;
            // Seven frames: the neutral face, then close plus the five vowels, the set the list
            // reports as "close + AIUEO".
            foreach (var frame in new[] { "neutral", "natural__close", "natural__a", "natural__i", "natural__u", "natural__e", "natural__o" })
                File.Copy(Picture(frame + ".png", new Color32(200, 120, 90, 255)), Path.Combine(storage, frame + ".png"));
            Type("click Refresh Expressions", "click previewAButton");
            Until(() => Text("currentExpressionText") == "Current Expression: natural__a");
            Assert.Contains("口差分: close + AIUEO 生成済み", Type("tree expressionListContent"));

            Type("type expressionPromptInput ウインクして微笑む", "click Generate Expression");
            Until(() => Type("tree expressionListContent").Contains("\"ウインクして微笑む\""));
            Type("click Delete");
            Until(() => !Type("tree expressionListContent").Contains("ウインク"));
            Assert.Empty(Generator.CurrentFacePatch.GetCustomExpressions());
        }

        // On a loaded character the step rail opens each phase (header and phase root follow); "save and close"
        // saves the character, to the cloud too, and goes home; "home" goes home.
        [Fact]
        public void Phases_Navigate_SaveAndCloseGoesHome()
        {
            OpenOn(() => Saved("mimi", "ミミ"));
            // The voice step has no phase root checked; the others must show theirs.
            foreach (var (step, pill, root) in new[] { ("expressionStepBackground", "現在: 2 / 6", "expressionPhaseRoot"), ("Step3_Voice", "現在: 3 / 6", null),
                ("otherStepBackground", "現在: 6 / 6", "otherPhaseRoot"), ("generationStepBackground", "現在: 1 / 6", "generationPhaseRoot") })
            {
                Type("click " + step);
                Assert.Equal(pill, Text("currentStepPillText"));
                if (root != null) Assert.NotNull(GameObject.Find(root));
            }
            // Not in the cloud before saving, so the check after SaveAndClose shows the save
            // uploaded it.
            Assert.DoesNotContain(Await(RM_CloudAituberCharacterService.ListCreatedCharactersAsync(Config(), default)), c => c.label == "ミミ");
            Type("call RM_VtuberModelCreateController.SaveAndClose");
            Until(() => Screen == null && GameObject.Find("modelSetupButton") != null);
            Assert.Contains(Await(RM_CloudAituberCharacterService.ListCreatedCharactersAsync(Config(), default)), c => c.label == "ミミ");
            Type("click modelSetupButton", "click 新規作成");
            Until(() => Screen != null);
            Type("click HomeButton");
            Until(() => Screen == null && GameObject.Find("modelSetupButton") != null);
        }

        // A picked image becomes the front input (copied and checked by the backend); a feature text makes an input
        // image (25 pt) that is adopted and kept in the history, from which it is chosen again after another pick.
        [Fact]
        public void InputImage_PickGenerateFromTextAndHistory()
        {
            // Exactly 25 points, the cost of one image from text.
            OpenCreate(25);
            var mine = Picture("mine.png", new Color32(30, 90, 200, 255));
            Select(mine);
            var adopted = Generator.GetSelectedInputImagePath();
            Assert.Equal(Path.Combine(Application.persistentDataPath, "meshy", "source_inputs"), Path.GetDirectoryName(adopted));
            // The picked file is copied into source_inputs, with the same bytes.
            Assert.Equal(File.ReadAllBytes(mine), File.ReadAllBytes(adopted));

            Type("type characterFeaturePromptInput 銀髪で猫耳の少女", "click generateImageButton");
            Until(() => Text("statusPillText") == "画像生成完了");
            var generated = Generator.GetSelectedInputImagePath();
            Assert.Equal(Path.Combine(Application.persistentDataPath, "meshy", "generated_character_inputs"), Path.GetDirectoryName(generated));
            Assert.Equal(Path.GetFileName(generated), Text("InputState"));
            Assert.Equal("生成した画像（1件・押すと選び直せます）", Text("GeneratedInputHistoryLabel"));

            Select(Picture("other.png", new Color32(90, 200, 30, 255)));
            // History child 0 is the generated image; choosing it also restores its prompt over
            // the text typed just before.
            Type("type characterFeaturePromptInput 別のキャラ", "click " + GameObject.Find("GeneratedInputHistoryContent").transform.GetChild(0).name);
            Assert.Equal(generated, Generator.GetSelectedInputImagePath());
            Assert.Equal("銀髪で猫耳の少女", GameObject.Find("characterFeaturePromptInput").GetComponent<TMP_InputField>().text);
        }

        // The generation mode cards show the backend's costs and the chosen body goes with the job; a generation cut
        // off by closing the app is resumed from the home screen on the next start, to the same paid job's character.
        [Fact]
        public void ModeCards_AndResumeAfterARestart()
        {
            OpenCreate(800);
            Select(Picture("front.png", new Color32(200, 120, 90, 255)));
            Type("click startGenerationButton");
            Until(() => GameObject.Find("GenerationModePopup") != null);
            var cards = Type("tree GenerationModePopup");
            // Each card's price is the first quoted text in its "Price" line of the tree.
            Assert.Equal(new[] { "800pt", "2500pt", "800pt", "800pt" }, cards.Split('\n').Where(l => l.Contains("Price")).Select(l => l.Split('"')[1]));
            // Mode 3 is the bust body; the resumed character's bodyMode is checked below.
            Choose("GenerateMode3");
            Until(() => Generator.HasCloudGenerationCheckpoint());

            // Resets the engine but keeps DataFolder, as a restart does, so the checkpoint
            // survives.
            Engine.Reset(DataFolder);
            // The reset engine has no scenes registered until they are registered again.
            Player.Program.RegisterScenes();
            StartApp(false);
            Type("click modelSetupButton", "click 生成途中から再開");
            Choose("選択");
            Until(() => Screen != null && Ready);
            Assert.Equal("bust", RM_MeshySave.GetCreatedCharacters().Single(c => !c.isBundledPreset).bodyMode);
            Await(RM_PointWallet.RefreshAsync(Config(), default));
            // Still 0 after 800 spent: resuming does not charge for the job again.
            Assert.Equal(0, RM_PointWallet.Balance);
        }

        // The saved models list joins the cloud's characters to this machine's; a click on one kept only in the
        // cloud fetches its files and loads it.
        [Fact]
        public void SavedModels_ListTheCloudsAndLoadOnClick()
        {
            // Signed in with 0 points, so the cloud list can be fetched.
            OpenCreate(0, () =>
            {
                var character = Saved("hana", "ハナ");
                Await(RM_CloudAituberCharacterService.SaveCreatedCharacterAsync(Config(), character, default));
                // The local record and files are removed, so ハナ is kept only in the cloud.
                RM_MeshySave.DeleteCreatedCharacter(character);
                Directory.Delete(Path.GetDirectoryName(character.rigged), true);
            });
            Until(() => Text("SavedModelHistoryLabel") == "作成済みの3Dモデル（2件・押すと読み込みます）");
            Type("click HistoryItem_ハナ");
            Until(() => Ready);
            // A cloud-only character is fetched into meshy/cloud_characters/<id>.
            Assert.Equal(Path.Combine(Application.persistentDataPath, "meshy", "cloud_characters", "hana", "rigged.glb"), Generator.CurrentRiggedModelPath);
            Assert.Equal("保存済みキャラ「ハナ」を読み込みました。", Text("statusText"));
        }

        // The preview viewport: the side and front buttons turn the camera about the model, a left drag rotates it,
        // a right drag pans, the wheel zooms, a double click resets the view, and the rotate button turns it on its own.
        [Fact]
        public void PreviewViewport_RotatePanZoomFrontSide()
        {
            OpenOn(() => Saved("mimi", "ミミ"));
            var camera = GameObject.Find("modelPreviewCamera").GetComponent<Camera>();
            var view = GameObject.Find("modelPreviewImage");
            void Send(PointerEventData.InputButton button, Vector2 delta, Vector2 scroll = default, int clicks = 0)
            {
                var e = new PointerEventData(EventSystem.current) { button = button, delta = delta, scrollDelta = scroll, clickCount = clicks };
                // Only handlers for the input actually given are invoked, so one call is a drag, a
                // scroll or a click.
                foreach (var h in view.GetComponents<IDragHandler>()) if (delta != Vector2.zero) h.OnDrag(e);
                foreach (var h in view.GetComponents<IScrollHandler>()) if (scroll != Vector2.zero) h.OnScroll(e);
                foreach (var h in view.GetComponents<IPointerClickHandler>()) if (clicks > 0) h.OnPointerClick(e);
            }
            Type("click PreviewSideButton");
            // Side view: the camera looks along ±x.
            Assert.Equal(1f, Mathf.Abs(camera.transform.forward.x), 3);
            Type("click PreviewFrontButton");
            Assert.Equal(-1f, camera.transform.forward.z, 3);
            var (front, size) = (camera.transform.position, camera.orthographicSize);

            Send(PointerEventData.InputButton.Left, new Vector2(100, 0));
            // A 100 px drag turns 36°, i.e. 0.36° per pixel, so |forward.x| = sin 36° ≈ 0.588.
            Assert.Equal(Mathf.Sin(36f * Mathf.Deg2Rad), Mathf.Abs(camera.transform.forward.x), 3);
            Type("click PreviewFrontButton");
            Send(PointerEventData.InputButton.Right, new Vector2(0, 50));
            Assert.Equal(-1f, camera.transform.forward.z, 3);
            Assert.NotEqual(front.y, camera.transform.position.y, 3);
            Send(PointerEventData.InputButton.Left, default, new Vector2(0, 1));
            // One wheel notch divides the orthographic size by 1.14; the label shows it rounded to
            // 1.1.
            Assert.Equal(size / 1.14f, camera.orthographicSize, 3);
            Assert.Equal("プレビュー拡大率 1.1 倍（ダブルクリックまたはリセットで初期位置）", Text("previewStateText"));
            Send(PointerEventData.InputButton.Left, default, clicks: 2);
            // A double click gives back exactly the front position and size.
            Assert.Equal((front, size), (camera.transform.position, camera.orthographicSize));

            Type("click PreviewRotateButton", "frames 10");
            // After ten frames the auto-rotation has turned the camera off the front.
            Assert.NotEqual(-1f, camera.transform.forward.z, 3);
        }

        /// <summary>A saved character kept in the cloud too, as one made by generation is.</summary>
        private static RM_MeshySave.CreatedCharacter InTheCloud(RM_MeshySave.CreatedCharacter character)
        {
            Await(RM_CloudAituberCharacterService.SaveCreatedCharacterAsync(Config(), character, default));
            return character;
        }

        private static RM_MeshySave.CreatedCharacter Current(string id) => RM_MeshySave.GetCreatedCharacters().Single(c => c.aituberId == id);

        // Retexturing a cloud character (200 pt, confirmed) reloads it with its new model and offers a revert, free
        // but open only while 200 pt are held, which brings the model back.
        [Fact]
        public void Retexture_ThenRevert()
        {
            // 400 points: 200 for the retexture, with 200 still held so that the revert stays
            // open.
            OpenOn(() => InTheCloud(Saved("mimi", "ミミ")), 400);
            var original = File.ReadAllBytes(Current("mimi").gen);
            Type("call RM_VtuberModelCreateController.RetextureModel");
            Choose("書き直す");
            Until(() => Text("statusPillText") == "書き直し完了");
            Assert.NotEqual(original, File.ReadAllBytes(Current("mimi").gen));
            // The previous model's URL is kept on the character; the revert brings it back from
            // there.
            Assert.False(string.IsNullOrEmpty(Current("mimi").previousGeneratedGlbUrl));
            Assert.Equal("元のテクスチャに戻す", Screen.transform.Find("WorkspaceRow/generationPhaseRoot/FooterButtonRow/retextureModelButton/Label").GetComponent<TMP_Text>().text);

            Type("call RM_VtuberModelCreateController.RetextureModel");
            Choose("元に戻す");
            Until(() => Text("statusPillText") == "復元完了");
            Assert.Equal(original, File.ReadAllBytes(Current("mimi").gen));
        }

        // A bust cloud character whose rig failed its check, opened from the home screen's saved list, is offered a
        // rig retry (RM_RigRetryPrompt); "yes" runs the free rerig job and reloads it with the rig that passed.
        [Fact]
        public void RigRetry_RerigsACharacterWhoseRigFailed()
        {
            StartApp();
            SignIn();
            var character = InTheCloud(Saved("riko", "リコ", "bust"));
            (character.rigValidationFailed, character.rigValidationAttempts) = (true, 1);
            RM_MeshySave.UpsertCreatedCharacter(character);
            Type("click modelSetupButton", "click 保存済み選択");
            // The card of リコ among the saved characters: its "select" button.
            Until(() => UnityEngine.Object.FindObjectsOfType<TMP_Text>().Any(t => t.text.StartsWith("リコ")));
            UnityEngine.Object.FindObjectsOfType<TMP_Text>().First(t => t.text.StartsWith("リコ")).transform.parent.parent.Find("Actions/SelectButton").GetComponent<Button>().onClick.Invoke();
            Until(() => Type("tree ShareCanvas").Contains("リギングをやり直しますか？"));
            Type("click はい");
            Until(() => Screen.LastStatus == "リギングのやり直しが完了しました。");
            Assert.False(Current("riko").rigValidationFailed);
        }

        // The texture paint button opens the paint modal on the loaded character; a saved stroke reloads it with the
        // painted model, after which "restore the initial texture" (confirmed) brings the model back as it was made.
        [Fact]
        public void TexturePaint_ThenRestoreTheInitialTexture()
        {
            OpenOn(() => Saved("mimi", "ミミ"));
            var original = File.ReadAllBytes(Current("mimi").gen);
            Type("click OpenTexturePaintButton");
            Until(() => Type("tree").Contains("テクスチャ 4×4 px"));
            // One frame first lets the modal lay out before the drag on its viewport.
            Type("frames 1", "drag ViewportSurface 0 80");
            Type("click PaintSaveButton");
            Until(() => Text("statusPillText") == "加筆完了");
            Assert.NotEqual(original, File.ReadAllBytes(Current("mimi").gen));

            Type("click RestoreInitialTextureButton");
            Choose("初期テクスチャに戻す");
            Until(() => Text("statusPillText") == "復元完了");
            Assert.Equal(original, File.ReadAllBytes(Current("mimi").gen));
        }

        // A generation that stops for the user's review shows the generated model in the review popup; "完了" posts
        // the review, after which the job succeeds and the character loads.
        [Fact]
        public void ReviewPopup_ConfirmsTheModelBeforeItLoads()
        {
            backend.AwaitReview = true;
            OpenCreate(800);
            Select(Picture("front.png", new Color32(200, 120, 90, 255)));
            Type("click startGenerationButton");
            Choose("GenerateMode2");
            Until(() => Type("tree GenerationReview").Contains("「完了」でモデルを保存します。"));
            var job = Generator.GetCloudGenerationCheckpointJobId();
            // Nothing is spawned while the review is open.
            Assert.Null(Generator.SpawnedCharacter);
            Type("click 完了");
            Until(() => Ready);
            Assert.Null(GameObject.Find("GenerationReview"));
            // "完了" is posted to the job as "accept".
            Assert.Equal("accept", Await(RM_CloudAituberGenerationService.GetGenerationJobAsync(Config(), job, default)).reviewDecision);
        }

        // Phase gating: until a character is loaded the later steps stay shut (the screen stays on step 1 and says why),
        // and neither 3D generation without an input image nor the next step can be pressed.
        [Fact]
        public void Phases_StayShutUntilACharacterIsReady()
        {
            // Signed out and with no character loaded.
            OpenCreate();
            foreach (var (step, status) in new[] { ("expressionStepBackground", "先に3Dモデルを生成、または保存済みモデルを読み込んでください。"),
                ("Step3_Voice", "3D生成が完了するまで「ボイス設定」には進めません。"), ("streamingStepBackground", "配信設定には先に3Dモデルの生成、または保存済みモデルの再開が必要です。"),
                ("videoGenerationStepBackground", "動画生成には先に3Dモデルの生成、または保存済みモデルの再開が必要です。"), ("otherStepBackground", "3D生成が完了するまで「その他」には進めません。") })
            {
                Type("click " + step);
                Assert.Equal(("現在: 1 / 6", status), (Text("currentStepPillText"), Text("statusText")));
                Assert.Null(GameObject.Find("expressionPhaseRoot"));
            }
            // Both clicks are reported together; the output holds "not interactable" for the
            // buttons shut before a character is loaded.
            Assert.Contains("not interactable", Type("click startGenerationButton", "click generationNextExpressionButton"));
            Assert.DoesNotContain("GenerationModePopup", Type("tree ShareCanvas"));
        }

        // Costs: the paid buttons show their cost; while the balance is short they are shut and their label turns red,
        // and the balance arriving opens them; with no balance known (signed out) the backend decides.
        [Fact]
        public void CostLabels_FollowTheBalance()
        {
            OpenCreate();
            Select(Picture("front.png", new Color32(200, 120, 90, 255)));
            var image = GameObject.Find("generateImageButton").GetComponent<Button>();
            var label = image.transform.Find("Label").GetComponent<TMP_Text>();
            var start = GameObject.Find("startGenerationButton").GetComponent<Button>();
            // Signed out there is no balance, so the buttons stay open and the backend decides.
            Assert.Equal(("特徴から画像生成 (25pt)", true, true), (label.text, image.interactable, start.interactable));
            var colour = label.color;

            SignIn();
            Await(RM_PointWallet.RefreshAsync(Config(), default));
            Assert.Equal(("ポイント: 0 pt", false, false), (Text("pointBalanceText"), image.interactable, start.interactable));
            // A short balance turns the label red (200, 64, 64).
            Assert.Equal(new Color32(200, 64, 64, 255), (Color32)label.color);

            backend.GrantPoints(RM_CognitoAuthSession.UserId, 800);
            Await(RM_PointWallet.RefreshAsync(Config(), default));
            Assert.Equal(("ポイント: 800 pt", true, true), (Text("pointBalanceText"), image.interactable, start.interactable));
            // With enough points the label gets its original colour back.
            Assert.Equal(colour, label.color);
        }
    }
}
