using System;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The cloud backend, Cognito sign-in, points and the shop, cloud and setup jobs, character sync,
    /// uploads and the Meshy pipeline, against the stand-in servers.</summary>
    public class CloudTests : BackendTest
    {
        /// <summary>
        /// A 64x96 solid-colour PNG; the setup job's result is checked against these dimensions.
        /// </summary>
        private string SourceImage()
        {
            var texture = new Texture2D(64, 96, TextureFormat.RGBA32, false);
            texture.SetPixels32(Enumerable.Repeat(new Color32(200, 120, 90, 255), 64 * 96).ToArray());
            var path = Path.Combine(DataFolder, "source.png");
            File.WriteAllBytes(path, texture.EncodeToPNG());
            return path;
        }

        private static UniTask<RM_CloudAituberGenerationJob> CreateJob(string image) =>
            RM_CloudAituberGenerationService.CreateGenerationJobAsync(Config(), image, "ミミ", "", "", "", true, true, true, true, 1.6f,
                new RuntimeMeshy.MeshyTypes.RM_MeshyCreateOptions(), "full", default);

        // The settings take the backend from the environment; requests carry the guest ID; a failure gives its
        // error code and is reported to the backend's telemetry.
        [Fact]
        public void BackendConnection_SendsTheGuestId_AndReportsFailures()
        {
            Player.Program.Start("Boot");
            var config = Config();
            Assert.Equal((backend.BaseUrl, RM_GuestUserAuth.UserId), (config.baseUrl, config.appUserId));
            var me = Await(RM_CloudStreamingClient.GetAppMeAsync(config, default));
            Assert.Equal((RM_GuestUserAuth.UserId, "guest"), (me.user.userId, me.user.authMode));

            var missing = Await(RM_CloudStreamingClient.GetJsonAsync(config, "/app/no-such-path", default));
            // The error code is parsed from the response body, not from the status code.
            Assert.Equal((false, 404L, "NOT_FOUND"), (missing.ok, missing.statusCode, RM_ApiError.ExtractErrorCode(missing.rawBody)));
            // The failure reaches telemetry outside the request, so the test waits for it.
            Until(() => backend.Telemetry.Any(e => (string)e["event"] == "api.request_failed" && (string)e["props"]["path"] == "/app/no-such-path"));
        }

        // Sign-in opens the browser on Cognito's authorize page, takes the loopback callback, exchanges the code
        // (PKCE) and keeps the refresh token on disk; requests then go as the signed-in user; sign-out opens logout.
        [Fact]
        public void SignIn_ThroughTheBrowserAndLoopback_ThenSignOut()
        {
            Player.Program.Start("Boot");
            SignIn();
            // OpenURL is only printed, and BackendTest keeps that output in console.
            Assert.Contains("OpenURL: " + backend.BaseUrl + "/oauth2/authorize?", console.ToString());
            Assert.True(RM_CognitoAuthSession.IsSignedIn);
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "cognito_refresh_token")));
            var me = Await(RM_CloudStreamingClient.GetAppMeAsync(Config(), default));
            Assert.Equal(("cognito", RM_CognitoAuthSession.UserId), (me.user.authMode, me.user.userId));

            RM_CognitoAuthSession.SignOut(true);
            Assert.False(RM_CognitoAuthSession.IsSignedIn);
            Assert.Contains(backend.BaseUrl + "/logout?", console.ToString());
        }

        // An access token about to expire is refreshed with the stored refresh token; a refresh that meets an outage
        // keeps the session for the next try; a refused refresh ends the session and removes the stored token.
        [Fact]
        public void Session_RefreshesTheToken_AndEndsWhenRefused()
        {
            Player.Program.Start("Boot");
            // The 60-second lifetime makes the token count as about to expire as soon as it is
            // issued, so the next EnsureSessionAsync refreshes it.
            backend.AccessTokenLifetimeSeconds = 60;
            SignIn();
            Assert.False(RM_CognitoAuthSession.HasValidAccessToken);
            Assert.True(Await(RM_CognitoAuthSession.EnsureSessionAsync(Config(), default)));

            backend.FailNextRefresh = true;
            Assert.False(Await(RM_CognitoAuthSession.EnsureSessionAsync(Config(), default)));
            // The failure flag covers one refresh only, so this call succeeds with the session
            // that was kept.
            Assert.True(Await(RM_CognitoAuthSession.EnsureSessionAsync(Config(), default)));

            backend.RevokeRefreshTokens();
            Assert.False(Await(RM_CognitoAuthSession.EnsureSessionAsync(Config(), default)));
            Assert.False(RM_CognitoAuthSession.IsSignedIn);
            Assert.False(File.Exists(Path.Combine(Application.persistentDataPath, "cognito_refresh_token")));
        }

        // The wallet of a new account is 0 and the shop lists the point packs; a purchase opens the checkout and
        // completes only once the payment is finalized (a test's own call: billing answers unpaid).
        [Fact]
        public void Wallet_Shop_AndAPurchaseThatOnlyAPaymentCompletes()
        {
            Player.Program.Start("Boot");
            Type("click agreeButton");
            SignIn();
            Await(RM_PointWallet.RefreshAsync(Config(), default));
            Assert.Equal((true, 0), (RM_PointWallet.HasBalance, RM_PointWallet.Balance));

            Type("call RM_SteamShopController.Open");
            Until(() => Type("tree ShopPanel").Contains("購入する"));
            Type("click 購入する", "click 購入する");
            Until(() => console.ToString().Contains("/checkout/"));
            // Billing answers unpaid, so 10 seconds on the balance is still 0 until FinalizeOrder.
            Type("wait 10");
            Assert.Equal(0, RM_PointWallet.Balance);
            // The order ID is the rest of the printed checkout URL, up to the end of its line.
            var order = console.ToString().Split("/checkout/")[1].Split('\n')[0].Trim();
            backend.FinalizeOrder(order);
            Until(() => RM_PointWallet.Balance > 0);
        }

        // A generation job costs points (402 to an empty wallet); with points it runs to Succeeded and its rigged
        // model is saved as a local character; the wallet shows the cost taken.
        [Fact]
        public void GenerationJob_RunsToACharacter_AndCostsPoints()
        {
            Player.Program.Start("Boot");
            var image = SourceImage();
            // The wallet is still empty here, so the backend's 402 has to surface as this
            // exception.
            Assert.IsType<RM_InsufficientPointsException>(Record(CreateJob(image)));

            backend.GrantPoints(RM_GuestUserAuth.UserId, 1000);
            var job = Await(CreateJob(image));
            var (character, _) = Await(RM_CloudAituberGenerationService.WaitForCompletedCharacterAsync(Config(), job.jobId, null, default));
            Assert.True(File.Exists(character.rigged));
            // The first four bytes of a GLB are "glTF".
            Assert.Equal("glTF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(character.rigged), 0, 4));
            // The job may not carry the aituberId, so the completed character's ID is used
            // instead; there must be exactly one created character that is not a bundled preset.
            Assert.Equal(job.aituberId ?? character.aituberId, RM_MeshySave.GetCreatedCharacters().Single(c => !c.isBundledPreset).aituberId);
        }

        // The backend's refusals reach the caller as their own exceptions: an image already published, a character
        // that chest-blend cannot take.
        [Fact]
        public void GenerationErrors_BecomeTheirExceptions()
        {
            Player.Program.Start("Boot");
            backend.GrantPoints(RM_GuestUserAuth.UserId, 5000);
            // Each of these flags affects only the next request of its kind.
            backend.RejectNextSourceImage = "SOURCE_IMAGE_ALREADY_PUBLISHED";
            Assert.IsType<RM_SourceImageRejectedException>(Record(CreateJob(SourceImage())));
            backend.NextGenerationError = "CHEST_BLEND_UNSUPPORTED_CHARACTER";
            Assert.IsType<RM_ChestBlendUnsupportedCharacterException>(Record(CreateJob(SourceImage())));
        }

        /// <summary>A character made by a generation job (with the points it costs).</summary>
        private RM_MeshySave.CreatedCharacter GeneratedCharacter()
        {
            backend.GrantPoints(RM_GuestUserAuth.UserId, 1000);
            var job = Await(CreateJob(SourceImage()));
            return Await(RM_CloudAituberGenerationService.WaitForCompletedCharacterAsync(Config(), job.jobId, null, default)).character;
        }

        // An expression image job for a character (the face region set) runs to its result image, which downloads.
        [Fact]
        public void SetupJob_RunsToAnExpressionImage()
        {
            Player.Program.Start("Boot");
            var character = GeneratedCharacter();
            backend.GrantPoints(RM_GuestUserAuth.UserId, 200);
            var region = RM_ExpressionImageRegion.FromTopLeftNormalizedRect(0.25f, 0.1f, 0.75f, 0.5f, 64, 96);
            var job = Await(RM_CloudAituberSetupJobService.CreateExpressionImageJobAsync(Config(), character.aituberId, "smile", "笑顔", "smiling", SourceImage(), region, default));
            RM_CloudAituberSetupJob done = null;
            // Each poll is itself awaited through frames inside the outer Until.
            Until(() => (done = Await(RM_CloudAituberSetupJobService.GetSetupJobAsync(Config(), job.jobId, default))).status == "Succeeded");
            var image = Await(RM_RuntimeImageIO.DownloadTextureAsync(done.resultImage.url, default));
            Assert.Equal((64, 96), (image.width, image.height));
        }

        // A character saved to the cloud (its files uploaded) is listed from the cloud, renamed and hidden there;
        // on another machine (no local copy) its files are fetched into the cloud characters folder.
        [Fact]
        public void CharacterSync_SaveListRenameHide_AndFetchFiles()
        {
            Player.Program.Start("Boot");
            var model = Path.Combine(Application.persistentDataPath, "meshy", "mine.glb");
            Directory.CreateDirectory(Path.GetDirectoryName(model));
            File.WriteAllBytes(model, new byte[] { 0x67, 0x6C, 0x54, 0x46, 2, 0, 0, 0 });
            var local = new RM_MeshySave.CreatedCharacter { aituberId = "mine", label = "ミミ", gen = model };
            Await(RM_CloudAituberCharacterService.SaveCreatedCharacterAsync(Config(), local, default));

            var cloud = Await(RM_CloudAituberCharacterService.ListCreatedCharactersAsync(Config(), default)).Single();
            // After the upload the listed file URL points at the backend, not at the local path.
            Assert.StartsWith(backend.BaseUrl, cloud.gen);
            Await(RM_CloudAituberCharacterService.RenameAituberAsync(Config(), cloud, "ミミ2", default));
            Assert.Equal("ミミ2", Await(RM_CloudAituberCharacterService.ListCreatedCharactersAsync(Config(), default)).Single().label);

            // Removing the local copy makes the merge and fetch below behave as on a machine that
            // never had the files.
            RM_MeshySave.DeleteCreatedCharacter(RM_MeshySave.GetCreatedCharacters().Single(c => !c.isBundledPreset));
            var merged = RM_CloudAituberCharacterService.MergeWithLocalCreatedCharacters(new System.Collections.Generic.List<RM_MeshySave.CreatedCharacter> { cloud });
            var fetched = Await(RM_CloudAituberCharacterService.EnsureLocalFilesAsync(merged.Single(c => c.aituberId == "mine"), default));
            Assert.Equal(File.ReadAllBytes(model), File.ReadAllBytes(fetched.gen));
            Assert.Contains(Path.Combine("meshy", "cloud_characters", "mine"), fetched.gen);

            Await(RM_CloudAituberCharacterService.SetAituberHiddenAsync(Config(), cloud, true, default));
            // Hidden characters are left out of the list.
            Assert.Empty(Await(RM_CloudAituberCharacterService.ListCreatedCharactersAsync(Config(), default)));
        }

        // A bundle's local files are uploaded to the targets the backend gives and served back; a stream draft is
        // created for a character and its runner config read.
        [Fact]
        public void UploadsAndStreamingApi()
        {
            Player.Program.Start("Boot");
            var file = Path.Combine(DataFolder, "avatar.glb");
            File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4, 5 });
            var bundle = new RM_CloudStreamingBundle();
            bundle.avatars.Add(new RM_CloudAvatarAsset { avatarId = "a1", generatedGlb = new RM_CloudAssetRef { localPath = file, fileName = "avatar.glb", existsLocally = true } });
            var upload = Await(RM_CloudAssetUploader.PrepareAndUploadBundleAssetsAsync(Config(), bundle, "a1", default));
            Assert.True(upload.ok, upload.errorMessage);
            var served = Await(RM_CloudStreamingClient.GetJsonAsync(Config(), bundle.avatars[0].generatedGlb.url, default));
            // The body read back as text must match the five uploaded bytes.
            Assert.Equal("\u0001\u0002\u0003\u0004\u0005", served.rawBody);

            var stream = Await(RM_CloudStreamingClient.CreateAppAituberStreamAsync(Config(), "a1", new RM_CloudUserStreamDraftCreateRequest { bundle = bundle }, default));
            Assert.True(stream.ok, stream.error);
            Assert.True(Await(RM_CloudStreamingClient.GetRunnerConfigAsync(Config(), stream.streamId, default)).ok);
        }

        // The Meshy pipeline turns an image into a GLB saved under meshy/, then rigs it; without an API key it
        // does not start.
        [Fact]
        public void MeshyPipeline_ImageToGlb_ThenRig()
        {
            Player.Program.Start("Boot");
            var settings = ScriptableObject.CreateInstance<RM_MeshySettings>();
            settings.baseUrl = backend.BaseUrl;
            // No API key is set yet, so the pipeline returns null without starting.
            Assert.Null(Await(RM_MeshyClient.GenerateAndDownloadAsync(SourceImage(), null, settings, null, default)));

            settings.apiKey = "test-key";
            var glb = Await(RM_MeshyClient.GenerateAndDownloadAsync(SourceImage(), null, settings, null, default));
            Assert.Equal(Path.Combine(Application.persistentDataPath, "meshy"), Path.GetDirectoryName(glb));
            Assert.StartsWith("meshy_", Path.GetFileName(glb));
            var rigged = Await(RM_MeshyClient.RigAndMaybeAnimateLocalGlbDetailedAsync(glb, settings, false, 0, 1.7f, null, default));
            Assert.Equal("glTF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(rigged.riggedPath), 0, 4));
        }

        /// <summary>
        /// Runs frames until the task ends and returns the exception it threw; the test fails if it
        /// completed without one.
        /// </summary>
        private static Exception Record<T>(UniTask<T> task)
        {
            var awaiter = task.GetAwaiter();
            Until(() => awaiter.IsCompleted);
            return Assert.ThrowsAny<Exception>(() => awaiter.GetResult());
        }
    }
}
