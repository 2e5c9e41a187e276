using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using StandIn;
using TelreNix.Platform;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The app's start, its Share and VTuberHome scenes and the shell's services,
    /// against the stand-in backend on a loopback port of the test's own.</summary>
    public class AppShellTests : BackendTest
    {
        /// <summary>
        /// The OBS output is static state, so it is switched off here; a test that fails before its
        /// own toggle would otherwise leave it serving into the next test.
        /// </summary>
        public override void Dispose()
        {
            RM_ObsStreamService.SetEnabled(false);
            base.Dispose();
        }

        /// <summary>
        /// GameObject.Find returns null when no active object matches, so a missing label fails
        /// with a NullReferenceException rather than an assertion.
        /// </summary>
        private static string Text(string path) => GameObject.Find(path).GetComponent<TMP_Text>().text;

        private const string GateTitle = "HomeCanvas/LegalConsentGate/root/titleText";

        /// <summary>
        /// The expected values are compared as whole strings, so the order GetCurrentSceneNames
        /// gives is part of what is checked.
        /// </summary>
        private static string SceneNames() => string.Join(",", Co_SceneManager.Instance.GetCurrentSceneNames());

        // The boot object loads Share and the start opens the home screen; the boot object and Steam live on,
        // the display settings are applied at start; a scene change reloads the home screen and keeps Share.
        [Fact]
        public void Start_LoadsShareThenHome_AndSceneChangesKeepShare()
        {
            Player.Program.Start("Boot");
            Assert.Equal("Share,VTuberHome", SceneNames());
            Assert.Equal("DontDestroyOnLoad", Co_SceneManager.Instance.gameObject.scene.name);
            Assert.NotNull(GameObject.Find("RM_SteamManager"));
            // InitializedKey holds 1 once the display settings have been applied at start.
            Assert.Equal((1920, 1080, 1), (Screen.width, Screen.height, PlayerPrefs.GetInt(RM_DisplaySettings.InitializedKey)));

            // Kept to tell the old panel from the reloaded one: once the home scene unloads, the
            // destroyed object compares equal to null while Find returns its replacement.
            var panel = GameObject.Find("OptionsPanel");
            Co_SceneManager.Instance.ChangeScene(Co_SceneManager.SceneName.VTuberHome);
            Until(() => panel == null && GameObject.Find("OptionsPanel") != null);
            Assert.Equal("Share,VTuberHome", SceneNames());
        }

        // Only Share's listeners hear: the home scene's camera listener is turned off; removing a scene leaves Share.
        [Fact]
        public void SceneManager_KeepsOnlyShareListeners_AndRemovesScenes()
        {
            Player.Program.Start("Boot");
            Assert.False(Camera.main.GetComponent<AudioListener>().enabled);
            Assert.True(GameObject.Find("AudioListener").GetComponent<AudioListener>().enabled);
            // The removal is asynchronous; Forget drops the task and Until waits on the scene list
            // instead.
            Co_SceneManager.Instance.RemoveScene(Co_SceneManager.SceneName.VTuberHome).Forget();
            Until(() => SceneNames() == "Share");
            Assert.False(Co_SceneManager.Instance.IsLoaded(Co_SceneManager.SceneName.VTuberHome));
        }

        // A two-choice popup runs the chosen action once and closes; the overlay shows progress and runs its
        // cancel action once; the modal window's choice cards run theirs.
        [Fact]
        public void Popups_Overlay_AndModalWindow()
        {
            StartApp();
            // Each action appends to one string, so an action that runs twice or a wrong one shows
            // in the value, e.g. "no" and later "no,cancel".
            var chosen = "";
            Assert.True(Co_ModularPopupPresenter.ShowTwoChoiceGlobal("確認", "どちらにしますか", "", "はい", () => chosen += "yes", "いいえ", () => chosen += "no", "やめる"));
            Assert.Contains("どちらにしますか", Type("tree ShareCanvas"));
            Type("click いいえ");
            Assert.Equal("no", chosen);
            Assert.DoesNotContain("どちらにしますか", Type("tree ShareCanvas"));

            Co_GenerationOverlay.ShowGlobal("モデルを生成しています", 40);
            Co_GenerationOverlay.SetCancelActionGlobal("中止", () => chosen += ",cancel");
            Assert.Contains("40%", Type("tree GenerationOverlay"));
            Type("click 中止");
            // The second click finds no active button, so the cancel action cannot run again and
            // chosen stays "no,cancel".
            Assert.Contains("click: no active object or button named '中止'", Type("click 中止"));
            Assert.Equal("no,cancel", chosen);
            Co_GenerationOverlay.HideGlobal();
            Assert.False(Co_GenerationOverlay.Instance.IsShowing);
            Assert.DoesNotContain("モデルを生成しています", Type("tree GenerationOverlay"));

            UnityEngine.Object.FindObjectOfType<RM_AituberModalWindow>().ShowChoice("新しいキャラ", "作り方を選んでください",
                new[] { new RM_AituberModalWindow.ModalAction { title = "画像から作る", onClick = () => chosen = "image" } });
            Type("click 画像から作る");
            Assert.Equal("image", chosen);
        }

        // Choosing a language in the panel stores it and re-translates the open panels' labels.
        [Fact]
        public void LanguagePanel_SwitchesTheLanguage_AndTheLabels()
        {
            StartApp();
            // The options panel is opened first so that its labels exist when the language changes
            // and can be re-translated.
            Type("call RM_HomeOptionsPanel.Open", "call RM_LanguagePanel.Open", "click English");
            Assert.Equal(RM_Language.English, RM_Locale.Current);
            Assert.Equal("English", PlayerPrefs.GetString(RM_Locale.PrefsKey));
            Assert.Equal("Options", Text("HomeCanvas/OptionsPanel/root/Title"));
            Assert.Equal("Close", Text("closeButtonLabel"));
            Type("click 简体中文");
            Assert.Equal("选项", Text("HomeCanvas/OptionsPanel/root/Title"));
            // This label still holds the Japanese text from when the panel opened; switching the
            // language does not rewrite it, reopening the panel does.
            Assert.Equal("現在の選択: 1920x1080 / ウィンドウ", Text("currentDisplayText"));
            Type("call RM_HomeOptionsPanel.Open");
            Assert.Equal("当前选择：1920x1080 / 窗口", Text("currentDisplayText"));
        }

        // The strings table's fallbacks: an untranslated string stays Japanese, an unknown context falls back to the
        // unmarked row, format arguments fill the translation, and Japanese never reads the table.
        [Fact]
        public void Loc_FallsBackToJapanese_AndToTheUnmarkedRow()
        {
            RM_Locale.Set(RM_Language.English);
            Assert.Equal("未翻訳の文です", RM_Loc.T("未翻訳の文です"));
            Assert.Equal("Close", RM_Loc.TC("閉じる", "no-such-context"));
            // The argument is translated separately before formatting: the template's translation
            // is filled with 1280, 720 and "Windowed".
            Assert.Equal("Current: 1280x720 / Windowed", RM_Loc.T("現在の選択: {0}x{1} / {2}", 1280, 720, RM_Loc.T("ウィンドウ")));
            // TryGet takes the language as an argument, so it reads Chinese even though the
            // current language is English.
            Assert.True(RM_Loc.TryGet("閉じる", null, RM_Language.ChineseSimplified, out var chinese));
            Assert.Equal("关闭", chinese);
            RM_Locale.Set(RM_Language.Ja);
            Assert.Equal("閉じる", RM_Loc.T("閉じる"));
        }

        // On first use the gate asks for consent; agreeing stores the version and sends it to the backend.
        [Fact]
        public void ConsentGate_StoresAndSendsTheConsent()
        {
            // With StartApp() one consent is sent without a click; false leaves the gate up for
            // this test to answer.
            StartApp(false);
            Assert.Equal("ご利用の前に", Text(GateTitle));
            Type("click 同意してはじめる");
            Until(() => backend.Consents.Count == 1);
            Assert.Equal(RM_LegalLinks.ConsentVersion, PlayerPrefs.GetString(RM_LegalLinks.AcceptedVersionPrefsKey));
            Assert.Equal(RM_GuestUserAuth.UserId, (string)backend.Consents[0]["installId"]);
            Assert.Null(GameObject.Find(GateTitle));
        }

        // A terms revision on the backend asks for consent again, with "later"; an older consent never counts as the
        // newer one, and the links follow the language.
        [Fact]
        public void Terms_Revision_AsksAgain_AndLinksFollowTheLanguage()
        {
            StartApp();
            // The first consent must be stored before the version changes, so that the revision is
            // compared against it.
            Until(() => backend.Consents.Count == 1);
            backend.TermsVersion = "2026-12-01";
            RM_TermsConsentService.RefreshAsync(default).Forget();
            Until(() => GameObject.Find(GateTitle) != null);
            Assert.True(RM_TermsConsentService.NeedsReconsent);
            Assert.Equal("利用規約改定のお知らせ", Text(GateTitle));
            Type("click あとで確認");
            // "Later" closes the gate but leaves the required consent unaccepted, since the stored
            // version is older than the backend's.
            Assert.False(RM_TermsConsentService.HasAcceptedRequired);
            Assert.Null(GameObject.Find(GateTitle));

            RM_Locale.Set(RM_Language.English);
            RM_LegalLinks.OpenPrivacy();
            // Application.OpenURL shows up in the captured console output, which is how the opened
            // link is checked.
            Assert.Contains("OpenURL: https://legal-site.example/en/legal/privacy.html", console.ToString());
            Until(() => backend.Telemetry.Any(e => (string)e["event"] == "legal.page.opened" && (string)e["props"]["page"] == "privacy"));
        }

        // The licences panel reads its sections from the shipped Resources text.
        [Fact]
        public void ThirdPartyNotices_ShowTheShippedSections()
        {
            StartApp();
            Type("call RM_HomeOptionsPanel.Open", "click licensesButton");
            var tree = Type("tree ThirdPartyNoticesPanel");
            Assert.Contains("\"UniTask\"", tree);
            Assert.Contains("MIT License", tree);
        }

        // A resolution is applied at once and reverted when not confirmed within 10 s; a confirmed one is kept;
        // the support ID from the backend shows and is copied.
        [Fact]
        public void Options_ConfirmOrRevertTheDisplay_AndCopyTheSupportId()
        {
            StartApp();
            Type("call RM_HomeOptionsPanel.Open", "click 1280x720");
            Assert.Equal(1280, Screen.width);
            Assert.Contains("10秒以内にOKを押さない場合", Text("displayConfirmationMessageText"));
            // Half a second past the 10 s confirmation window, so the revert has run.
            Type("wait 10.5");
            Assert.Equal((1920, 1080), (Screen.width, Screen.height));
            Assert.Null(GameObject.Find("displayConfirmationRoot"));
            Type("click 1600x900", "click displayConfirmButton");
            Assert.Equal(1600, PlayerPrefs.GetInt(RM_DisplaySettings.WidthKey));
            // Longer than the window, to show that a confirmed resolution is not reverted later.
            Type("wait 11");
            Assert.Equal(1600, Screen.width);

            // The home screen fetches the support ID when it starts.
            Until(() => RM_SupportId.Current.Length > 0);
            Assert.Equal(RM_SupportId.Current, Text("supportIdText"));
            Type("click copySupportIdButton");
            Assert.Equal(RM_SupportId.Current, GUIUtility.systemCopyBuffer);
            // [1] is the query part of the URL; the support ID must be its first parameter.
            Assert.StartsWith("sid=" + RM_SupportId.Current, RM_ContactLink.BuildUrl().Split('?')[1]);
        }

        // The options toggle starts the OBS output: its page embeds the MJPEG stream, which sends JPEG frames
        // (black until the streaming screen sends its own); the toggle stops it again.
        [Fact]
        public void ObsOutput_ServesThePageAndAJpegStream()
        {
            StartApp();
            Type("call RM_HomeOptionsPanel.Open", "click obsToggleButton");
            var url = Text("obsStatusText");
            Assert.StartsWith("http://127.0.0.1:581", url);
            using var http = new HttpClient();
            Assert.Contains("<img src=\"/stream\"", http.GetStringAsync(url).Result);
            using var stream = http.GetStreamAsync(url + "stream").Result;
            var head = new byte[200];
            var read = 0;
            while (read < head.Length) read += stream.Read(head, read, head.Length - read);
            var text = System.Text.Encoding.ASCII.GetString(head);
            Assert.StartsWith("--rm_obs_frame\r\nContent-Type: image/jpeg", text);
            // The part body starts right after the blank line, and a JPEG begins with 0xFF, the
            // first byte of its start-of-image marker.
            Assert.Equal(0xFF, head[text.IndexOf("\r\n\r\n") + 4]);
            Type("click obsToggleButton");
            Assert.False(RM_ObsStreamService.IsRunning);
            Assert.Equal("停止中", Text("obsStatusText"));
        }

        // The JPEG encoder behind the OBS output: frames decode to their pixels (bottom-up rows flipped), a null
        // frame is black, and a stopping worker gets no frame.
        [Fact]
        public void BaselineJpegEncoder_DecodesToTheInput()
        {
            // Neither side is a multiple of the 8-pixel JPEG block, so partial blocks at the right
            // and bottom edges are encoded too.
            const int width = 17, height = 9;
            var rgba = new byte[width * height * 4];
            for (var i = 0; i < rgba.Length; i += 4)
            {
                // Red ramps with the column (0 to 16 * 15 = 240), green with the row (0 to 8 * 30
                // = 240), blue is fixed; alpha stays 0.
                rgba[i] = (byte)(i / 4 % width * 15);
                rgba[i + 1] = (byte)(i / 4 / width * 30);
                rgba[i + 2] = 128;
            }
            var image = StbImageSharp.ImageResult.FromMemory(RM_BaselineJpegEncoder.EncodeRgba(rgba, width, height, 90, true, () => false), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            Assert.Equal((width, height), (image.Width, image.Height));
            var error = 0.0;
            for (var i = 0; i < rgba.Length; i++)
            {
                // Alpha is skipped. Decoded row r is compared with source row height - 1 - r, so
                // decoded pixel 0 is checked against source pixel 8 * 17 = 136.
                if (i % 4 != 3) error += Math.Abs(image.Data[i] - rgba[((height - 1 - i / 4 / width) * width + i / 4 % width) * 4 + i % 4]);
            }
            // Mean absolute error over the 17 * 9 * 3 = 459 colour values must stay under 6 of
            // 255, a margin for the lossy encoding.
            Assert.True(error / (width * height * 3) < 6, "mean error " + error / (width * height * 3));
            var black = StbImageSharp.ImageResult.FromMemory(RM_BaselineJpegEncoder.EncodeRgba(null, width, height, 90, false, () => false), StbImageSharp.ColorComponents.RedGreenBlue);
            // Up to 2 is allowed rather than exactly 0, to absorb rounding in the JPEG round trip.
            Assert.All(black.Data, value => Assert.True(value <= 2));
            // A cancel check that returns true makes the encoder give up and return null.
            Assert.Null(RM_BaselineJpegEncoder.EncodeRgba(rgba, width, height, 90, false, () => true));
        }

        // The notice panel lists what the backend posts, in the chosen language (Japanese where a language is
        // missing), marks it read and opens the post's link.
        [Fact]
        public void Notices_AreListed_MarkedRead_AndOpened()
        {
            // The title has an English text but the body does not, so the body is expected in
            // Japanese.
            backend.AddNotices(JArray.Parse(@"[{""id"":""n1"",""postedAt"":""2026-12-01T09:00:00Z"",""url"":""https://x.com/TordeNex/status/1"",
                ""title"":{""ja"":""バージョン1.2を公開しました"",""en"":""Version 1.2 is out""},""body"":{""ja"":""表情の生成が速くなりました。""}}]"));
            StartApp();
            RM_Locale.Set(RM_Language.English);
            Type("call RM_HomeNoticePanel.Open", "click refreshButton");
            Until(() => RM_NoticeService.Entries.Any(e => e.id == "n1"));
            var tree = Type("tree NoticePanel");
            Assert.Contains("\"Version 1.2 is out\"", tree);
            Assert.Contains("\"表情の生成が速くなりました。\"", tree);
            Assert.False(RM_NoticeService.HasUnread);
            Type("click View on X");
            Assert.Contains("OpenURL: https://x.com/TordeNex/status/1", console.ToString());
        }

        // When the backend cannot be reached, the last notices stay and the panel says so.
        [Fact]
        public void Notices_KeepTheLastOnes_WhenTheBackendFails()
        {
            backend.AddNotices(JArray.Parse(@"[{""id"":""n2"",""postedAt"":""2026-12-01"",""title"":{""ja"":""お知らせ2""}}]"));
            StartApp();
            Type("call RM_HomeNoticePanel.Open", "click refreshButton");
            Until(() => RM_NoticeService.Entries.Any(e => e.id == "n2"));
            backend.Dispose();
            Type("click refreshButton");
            // The status text is only checked once the failed fetch has finished.
            Until(() => !RM_NoticeService.IsFetching);
            Assert.Equal("通信できなかったため、前回受信した内容を表示しています。", Text("statusText"));
            Assert.Contains("お知らせ2", Type("tree NoticePanel"));
        }

        // Characters and the pending character saved through RM_MeshySave (Easy Save 3 under SHA_UserData) are
        // there after a restart.
        [Fact]
        public void SavedData_RoundTripsAcrossARestart()
        {
            Player.Program.Start("Boot");
            RM_MeshySave.UpsertCreatedCharacter(new RM_MeshySave.CreatedCharacter { aituberId = "a1", label = "ミミ", gen = "/tmp/a1.glb" });
            RM_MeshySave.SetPendingCreatedCharacter(RM_MeshySave.GetCreatedCharacters()[0]);
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "SaveFile.es3")));

            Engine.Reset(DataFolder);
            // The scene builders are registered again after the reset, before Boot is started.
            Player.Program.RegisterScenes();
            Player.Program.Start("Boot");
            var saved = RM_MeshySave.GetCreatedCharacters().Single();
            Assert.Equal(("a1", "ミミ", "/tmp/a1.glb"), (saved.aituberId, saved.label, saved.gen));
            Assert.Equal("a1", RM_MeshySave.GetPendingCreatedCharacter().aituberId);
            RM_MeshySave.ClearPendingCreatedCharacter();
            Assert.Null(RM_MeshySave.GetPendingCreatedCharacter());
        }

        // Ctrl+V pastes the clipboard into the focused input field (one line, at the caret); the buttons sound.
        [Fact]
        public void PasteIntoAField_AndButtonSounds()
        {
            StartApp();
            var field = new GameObject("NameField", typeof(RectTransform)).AddComponent<TMP_InputField>();
            // Starts at a status other than Pasted, so the assertion passes only if the callback
            // ran.
            var outcome = RM_TmpInputPasteHelper.PasteStatus.EmptyClipboard;
            RM_TmpInputPasteHelper.Attach(field, result => outcome = result.Status);
            field.text = "名前:";
            GUIUtility.systemCopyBuffer = "ミミ\nちゃん";
            Type("click NameField", "key LeftControl+V");
            Assert.Equal(RM_TmpInputPasteHelper.PasteStatus.Pasted, outcome);
            // The line break became a space in this one-line field, and the pasted text follows
            // the existing "名前:".
            Assert.Equal("名前:ミミ ちゃん", field.text);

            var sound = GameObject.Find("Sound").GetComponent<AudioSource>();
            Type("call RM_HomeOptionsPanel.Open", "click contactButton");
            Assert.Equal("SE_OK_Big", sound.lastPlayedOneShot.name);
            Type("click obsCopyUrlButton");
            Assert.Equal("SE_notouch", sound.lastPlayedOneShot.name);
        }
    }
}
