using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using Character = RM_MeshySave.CreatedCharacter;

namespace Tests
{
    /// <summary>The home screen (RM_VtuberHomeController in VTuberHome) with its sign-in gate,
    /// against the stand-in servers, driven through its buttons and the modal window's cards.</summary>
    public class HomeTests : BackendTest
    {
        /// <summary>
        /// GameObject.Find only returns active objects, so Text throws a NullReferenceException
        /// while a label is hidden, not an empty string.
        /// </summary>
        private const string Status = "HomeCanvas/VtuberHome/statusText", Balance = "HomeCanvas/VtuberHome/pointBalanceText";
        private const string FirstCard = "HomeCanvas/ModalWindow/root/contentRoot/CharacterManageCard/";

        private static string Text(string path) => GameObject.Find(path).GetComponent<TMP_Text>().text;

        private static string SceneNames() => string.Join(",", Co_SceneManager.Instance.GetCurrentSceneNames());

        /// <summary>
        /// Checks on the modal run against this tree dump as substrings, so a label also matches
        /// any longer label that contains it.
        /// </summary>
        private static string Modal() => Type("tree HomeCanvas/ModalWindow");

        /// <summary>The bundled trial character, once the start has seeded it.</summary>
        private static Character Preset()
        {
            // The seeding can finish after StartApp returns, hence the wait; Single then fails if
            // a second preset were ever added.
            Until(() => RM_MeshySave.GetCreatedCharacters().Any(c => c.isBundledPreset));
            return RM_MeshySave.GetCreatedCharacters().Single(c => c.isBundledPreset);
        }

        /// <summary>Opens the saved list from the model-setup entry and waits for its cards.</summary>
        private static string OpenSavedList(string shows)
        {
            // Order matters: the first click opens the choice modal, the second switches it to the
            // saved list.
            Type("click modelSetupButton", "click 保存済み選択");
            // Waits for a given label, not just the modal, because cards can arrive after the
            // modal opens.
            Until(() => Modal().Contains(shows));
            return Modal();
        }

        // The start seeds the bundled trial character and shows the mode (the update gate has no source here and
        // goes on); a home start repairs the saved list: cloud-only entries go, one entry per character stays.
        [Fact]
        public void Start_SeedsTheTrialCharacter_AndRepairsTheSavedList()
        {
            StartApp();
            var preset = Preset();
            Assert.Equal(("お試しキャラ", true), (preset.label, File.Exists(preset.rigged)));
            Assert.StartsWith("モデル生成/設定 モードです。", Text(Status));
            Assert.Contains("[AppUpdate] 更新の配信元が未設定のため", console.ToString());

            // The preset, an entry whose model is only a URL, and two entries for a2 sharing the
            // preset's model file with different dates.
            var saved = new List<Character>
            {
                preset, new Character { aituberId = "a1", gen = "https://cdn.example/a1.glb" },
                new Character { aituberId = "a2", gen = preset.rigged, label = "新", createdAtIso = "2026-02-01T00:00:00Z" },
                new Character { aituberId = "a2", gen = preset.rigged, label = "旧", createdAtIso = "2026-01-01T00:00:00Z" },
            };
            // Written straight into user data, so only the repair on the next home start can clean
            // it up.
            Object.FindObjectOfType<SHA_UserData>().SaveObject(SHA_UserData.SaveKay.MeshyCreatedCharacters, saved);
            Co_SceneManager.Instance.ChangeScene(Co_SceneManager.SceneName.VTuberHome);
            // Two remain: the URL-only a1 is dropped, and of the two a2 entries the one created
            // 2026-01-01, the older one, is kept.
            Until(() => RM_MeshySave.GetCreatedCharacters().Count == 2);
            Assert.Equal("旧", RM_MeshySave.GetCreatedCharacters().Single(c => c.aituberId == "a2").label);
        }

        // And the sign-in gate: the shop asks for the terms consent first, then for sign-in; signing in from the
        // gate's popup shows the balance (0) and the shop its point packs; the account button signs out again.
        [Fact]
        public void Account_SignInThroughTheGate_Balance_Shop_AndSignOut()
        {
            StartApp(false);
            Type("click shopButton");
            // Consent comes before sign-in: the first shop click shows the consent gate and no
            // sign-in prompt yet.
            Assert.Equal("ご利用の前に", Text("HomeCanvas/LegalConsentGate/root/titleText"));
            Assert.DoesNotContain("ログインが必要です", Type("tree ShareCanvas"));
            // After agreeing, the second shop click reaches the sign-in prompt; the shop panel
            // stays closed.
            Type("click 同意してはじめる", "click shopButton");
            Assert.Contains("ポイントの購入にはログインが必要です。", Type("tree ShareCanvas"));
            Assert.Equal("ログインが必要", Text(Balance));
            Assert.Null(GameObject.Find("HomeCanvas/ShopPanel/root"));

            // Balance arrives asynchronously after sign-in, hence the wait.
            Type("click ログイン");
            Until(() => Text(Balance) == "ポイント: 0 pt");
            Assert.Equal("ログアウト", Text("accountButtonLabel"));
            Type("click shopButton");
            Until(() => Type("tree ShopPanel").Contains("1,200ポイント"));
            // Signed in, the account button signs out and the balance, label and status return to
            // their signed-out texts.
            Type("click HomeCanvas/ShopPanel/root/closeButton", "click accountButton");
            Assert.False(RM_CognitoAuthSession.IsSignedIn);
            Assert.Equal(("ログインが必要", "ログイン", "ログアウトしました。"), (Text(Balance), Text("accountButtonLabel"), Text(Status)));
        }

        // The side buttons open the notices (reading them clears the unread badge), the options and language
        // panels, and the contact form in the browser.
        [Fact]
        public void SidePanels_Notices_Options_Language_AndContact()
        {
            // One notice in the backend before the start.
            backend.AddNotices(JArray.Parse(@"[{""id"":""g3"",""postedAt"":""2026-12-01"",""title"":{""ja"":""新しい表情""}}]"));
            StartApp();
            // Awaited here so the notice is fetched before the badge is polled.
            Await(RM_NoticeService.RefreshAsync(default, true));
            Until(() => GameObject.Find("noticeBadge") != null);
            Type("click noticeButton");
            Assert.Contains("新しい表情", Type("tree NoticePanel"));
            // Opening the panel marks the notice read, so the badge is no longer found.
            Assert.Null(GameObject.Find("noticeBadge"));

            // Each panel opens without closing the previous one, since both roots are found
            // afterwards; contact only logs an OpenURL with the support ID as sid.
            Type("click optionsButton", "click languageButton", "click contactButton");
            Assert.NotNull(GameObject.Find("HomeCanvas/OptionsPanel/root"));
            Assert.NotNull(GameObject.Find("HomeCanvas/LanguagePanel/root"));
            Assert.Contains("OpenURL: https://contact.example/?sid=" + RM_SupportId.Current, console.ToString());
        }

        // New model: the entry offers its three choices; "new" clears what a former creation left (pending
        // character, checkpoint) and the app changes to model creation.
        [Fact]
        public void NewModel_ClearsTheLeftovers_AndChangesToModelCreation()
        {
            StartApp();
            // Leftovers of an earlier creation that "new" has to clear.
            RM_MeshySave.SaveOneClickCheckpoint(new RM_MeshySave.OneClickCheckpoint { generationTaskId = "gen_old" });
            RM_MeshySave.SetPendingCreatedCharacter(new Character { aituberId = "old", gen = "/tmp/old.glb" });
            Type("click modelSetupButton");
            // The quotes match the exact button label in the dump, not a longer one.
            Assert.Contains("\"保存済み選択\"", Modal());
            Assert.Contains("\"生成途中から再開\"", Modal());
            Type("click 新規作成");
            Assert.Null(RM_MeshySave.GetPendingCreatedCharacter());
            Assert.Null(RM_MeshySave.GetOneClickCheckpoint());
            Until(() => SceneNames() == "Share,VTuberModelCreate");
        }

        private string SourceImage()
        {
            // 64 × 96 = 6144 pixels, the count SetPixels32 needs for this size; every call
            // overwrites the same source.png.
            var texture = new Texture2D(64, 96, TextureFormat.RGBA32, false);
            texture.SetPixels32(Enumerable.Repeat(new Color32(200, 120, 90, 255), 64 * 96).ToArray());
            var path = Path.Combine(DataFolder, "source.png");
            File.WriteAllBytes(path, texture.EncodeToPNG());
            return path;
        }

        private RM_CloudAituberGenerationJob CreateJob(string label) => Await(RM_CloudAituberGenerationService.CreateGenerationJobAsync(
            Config(), SourceImage(), label, "", "", "", true, true, true, true, 1.6f, new RuntimeMeshy.MeshyTypes.RM_MeshyCreateOptions(), "full", default));

        // Resume: refused while signed out (the sign-in gate); signed in, it lists the server's unfinished
        // generation jobs (not a canceled or finished one), and picking one stores its checkpoint and opens model creation.
        [Fact]
        public void Resume_ListsTheUnfinishedServerJobs_AndResumesOne()
        {
            StartApp();
            // Signed out, the resume choice only shows a sign-in prompt.
            Type("click modelSetupButton", "click 生成途中から再開");
            Assert.Contains("生成途中から再開にはログインが必要です。", Type("tree ShareCanvas"));
            Type("click キャンセル");

            SignIn();
            backend.GrantPoints(RM_CognitoAuthSession.UserId, 2400);
            // Three jobs: one left running, one canceled while queued, one waited on until
            // Succeeded; only the first may be listed.
            var running = CreateJob("途中のミミ");
            Assert.True(Await(RM_CloudAituberGenerationService.CancelQueuedGenerationJobAsync(Config(), CreateJob("やめたミミ").jobId, default)));
            var finished = CreateJob("できたミミ");
            Until(() => Await(RM_CloudAituberGenerationService.GetGenerationJobAsync(Config(), finished.jobId, default)).status == "Succeeded");

            Type("click modelSetupButton", "click 生成途中から再開");
            Until(() => Modal().Contains("途中のミミ"));
            Assert.DoesNotContain("やめたミミ", Modal());
            Assert.DoesNotContain("できたミミ", Modal());
            // With one job listed, the first card is the running job.
            Type("click " + FirstCard + "Actions/SelectButton");
            // The job ID becomes the checkpoint's generationTaskId, which model creation resumes
            // from.
            Assert.Equal(running.jobId, RM_MeshySave.GetOneClickCheckpoint().generationTaskId);
            Until(() => SceneNames() == "Share,VTuberModelCreate");
        }

        // A saved character picked in the saved list is stored as the pending character and opened in model
        // creation; picked in the streaming card's list, it is loaded on the streaming screen.
        [Fact]
        public void SavedCharacter_OpensInModelCreation_AndInStreaming()
        {
            StartApp();
            Preset();
            OpenSavedList("お試しキャラ");
            // Clicks by label; the preset is the only card, so there is one such button.
            Type("click 選択");
            Assert.True(RM_MeshySave.GetPendingCreatedCharacter().isBundledPreset);
            Until(() => SceneNames() == "Share,VTuberModelCreate");

            Co_SceneManager.Instance.ChangeScene(Co_SceneManager.SceneName.VTuberHome);
            Until(() => GameObject.Find("streamingButton") != null);
            Type("click streamingButton");
            Until(() => Modal().Contains("配信するキャラを選択") && Modal().Contains("お試しキャラ"));
            // The streaming list offers no delete.
            Assert.DoesNotContain("DeleteButton", Modal());
            Type("click 選択");
            Until(() => SceneNames() == "Share,VTuberStreamingRuntime");
            // The model loads under CharacterRoot asynchronously after the scene change.
            Until(() => GameObject.Find("CharacterRoot")?.transform.childCount > 0);
        }

        /// <summary>A character (its own copy of the trial model) saved locally and to the cloud, as model creation's
        /// save does.</summary>
        private Character SaveToCloud(string id, string label, string createdAt)
        {
            // File.Copy throws if the file exists, so IDs must be unique within a test.
            var model = Path.Combine(DataFolder, id + ".glb");
            File.Copy(Preset().rigged, model);
            var character = new Character { aituberId = id, label = label, rigged = model, createdAtIso = createdAt };
            Await(RM_CloudAituberCharacterService.SaveCreatedCharacterAsync(Config(), character, default));
            return character;
        }

        // With the cloud: the saved list merges the cloud's characters into the local ones (one card per
        // character, hidden ones left out); a cloud-only one is fetched into the cloud characters folder when opened.
        [Fact]
        public void CloudCharacters_MergeIntoTheList_AndAreFetchedWhenOpened()
        {
            StartApp();
            // Three cases: kept local and in the cloud; cloud only (deleted locally below); hidden
            // in the cloud and deleted locally.
            SaveToCloud("both", "両方のミミ", "2026-01-01T00:00:00Z");
            var cloudOnly = SaveToCloud("cloud", "クラウドのミミ", "2030-01-01T00:00:00Z");
            var hidden = SaveToCloud("hidden", "隠したミミ", "2026-01-02T00:00:00Z");
            Await(RM_CloudAituberCharacterService.SetAituberHiddenAsync(Config(), hidden, true, default));
            RM_MeshySave.DeleteCreatedCharacter(cloudOnly);
            RM_MeshySave.DeleteCreatedCharacter(hidden);

            // A cloud-only card's label ends with two spaces and the cloud marker.
            var list = OpenSavedList("クラウドのミミ  [クラウド]");
            // Occurrences of the card name: the preset, "both" and the cloud-only one; the hidden
            // one is left out.
            Assert.Equal(3, list.Split("CharacterManageCard").Length - 1);
            Assert.Contains("両方のミミ", list);
            Assert.DoesNotContain("隠したミミ", list);

            // The first card is the cloud-only character, the newest (2030), so opening it must
            // fetch its model.
            Type("click " + FirstCard + "Actions/SelectButton");
            Until(() => SceneNames() == "Share,VTuberModelCreate");
            var fetched = RM_MeshySave.GetCreatedCharacters().Single(c => c.aituberId == "cloud");
            // Fetched to persistentDataPath/CloudCharactersDirectory/<id>/rigged.glb,
            // byte-identical to the uploaded copy.
            Assert.Equal(Path.Combine(Application.persistentDataPath, RM_CloudAituberCharacterService.CloudCharactersDirectory, "cloud", "rigged.glb"), fetched.rigged);
            Assert.Equal(File.ReadAllBytes(Preset().rigged), File.ReadAllBytes(fetched.rigged));
        }

        // A saved character is renamed (locally and in the cloud), its ID copied, and deleted after two
        // confirmations (removed locally, hidden in the cloud); the trial character offers no delete.
        [Fact]
        public void Rename_CopyId_AndDeleteAfterTwoConfirmations()
        {
            StartApp();
            SaveToCloud("mimi", "ミミ", "2030-01-01T00:00:00Z");
            var list = OpenSavedList("ミミ");
            // Two cards but one delete button: the trial character has none.
            Assert.Equal(1, list.Split("DeleteButton").Length - 1);

            Type("click " + FirstCard + "Actions/RenameButton", "type RenameInput ルル", "click SaveButton");
            Assert.Equal("名前を「ルル」に変更しました。", Text(Status));
            // The cloud rename is polled; the local one is confirmed by the status text.
            Until(() => Await(RM_CloudAituberCharacterService.ListCreatedCharactersAsync(Config(), default)).Single().label == "ルル");
            Until(() => Modal().Contains("\"ルル\""));

            Type("click " + FirstCard + "Info/IdRow/CopyIdButton");
            Assert.Equal("mimi", GUIUtility.systemCopyBuffer);
            Type("click " + FirstCard + "Actions/DeleteButton");
            Assert.Contains("「ルル」を削除しますか？", Type("tree ShareCanvas"));
            // The first confirmation leaves the character in place and opens a second one showing
            // the model ID.
            Type("click 削除する");
            Assert.Contains("モデルID: mimi", Type("tree ShareCanvas"));
            Assert.NotNull(RM_MeshySave.GetCreatedCharacters().SingleOrDefault(c => c.aituberId == "mimi"));
            Type("click 完全に削除する");
            Until(() => Text(Status) == "「ルル」を削除しました。");
            Assert.DoesNotContain(RM_MeshySave.GetCreatedCharacters(), c => c.aituberId == "mimi");
            // The cloud list leaves hidden characters out, so a deleted (hidden) one makes it
            // empty.
            Assert.Empty(Await(RM_CloudAituberCharacterService.ListCreatedCharactersAsync(Config(), default)));
        }

        // Export: a character without its model on this machine is refused; otherwise the export asks for a
        // folder, and the Windows folder picker (COM) reports a cancel here, so nothing is written; given a folder, as
        // the home does with the picker's answer, the exporter writes the model marked as AI-made, and the readme.
        [Fact]
        public void Export_StopsAtTheWindowsFolderPicker()
        {
            StartApp();
            SaveToCloud("far", "遠いミミ", "2030-01-01T00:00:00Z");
            // Removed locally after the upload, so the card has no local model and export is
            // refused.
            RM_MeshySave.DeleteCreatedCharacter(RM_MeshySave.GetCreatedCharacters().Single(c => c.aituberId == "far"));
            OpenSavedList("遠いミミ");
            Type("click " + FirstCard + "Actions/ExportButton");
            Assert.Contains("モデルの実体がこの端末にありません。", Type("tree ShareCanvas"));

            // The picker fails here, so no folder is remembered; GetString returns "" for an unset
            // key.
            Type("click OK", "pick " + DataFolder, "click 書き出す");
            Assert.Contains("Windows folder dialog failed", console.ToString());
            Assert.Equal("", PlayerPrefs.GetString("RM_LastExportDirectory"));
            Assert.DoesNotContain("書き出しました", Type("tree ShareCanvas"));

            // Called directly with a folder, as the home does with the picker's answer.
            var export = RM_CharacterExporter.Export(Preset(), DataFolder);
            Assert.True(export.Success, export.Message);
            // The binary .glb is read as text only to find the marker in its JSON.
            Assert.Contains("digitalSourceType", File.ReadAllText(Path.Combine(export.Directory, "model.glb")));
            Assert.True(File.Exists(Path.Combine(export.Directory, "はじめにお読みください.txt")));
        }
    }
}
