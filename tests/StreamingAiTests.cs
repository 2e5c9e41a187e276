using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Cysharp.Threading.Tasks;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The streaming screen's voice, local AI and webcam: lip sync and speech segmentation, the voice
    /// changer, speech to expression through the local servers, the local AI assets, webcam motion.</summary>
    public class StreamingAiTests : BackendTest
    {
        /// <summary>
        /// One set of flags covers both the private static helpers and the instance method
        /// ParseResponse.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// This is captured before any test changes it, so Dispose can put it back.
        /// </summary>
        private readonly string streamingAssets = Engine.StreamingAssetsFolder;

        public StreamingAiTests()
        {
            // The app keeps its first data and StreamingAssets paths for the process; each test has folders of its own.
            foreach (var name in new[] { "_cachedPersistentDataPath", "_cachedStreamingAssetsPath" })
                typeof(RM_LocalAiSettings).GetField(name, Private).SetValue(null, null);
            // The seeder's cached answers would still point at the previous test's folders.
            RM_LocalAiAssetSeeder.InvalidateCache();
        }

        public override void Dispose()
        {
            // Every per-test override is undone before the engine reset, so the next test starts
            // with the defaults.
            Engine.MicrophoneWav = null;
            Engine.StreamingAssetsFolder = streamingAssets;
            Environment.SetEnvironmentVariable("STANDIN_WEBCAM_IMAGE", null);
            RM_LocalAiSettings.OverrideShared(null);
            base.Dispose();
        }

        /// <summary>A 16 kHz mono WAV for the microphone: each part a vowel (a 140 Hz voice whose harmonics peak at the
        /// vowel's first two formants) or '-' (quiet room noise), for that many seconds.</summary>
        private string Wav(params (char Sound, float Seconds)[] parts)
        {
            // F1 and F2 in Hz for each vowel; the lip sync is expected to tell vowels apart by
            // these two peaks alone.
            var formants = new Dictionary<char, (double F1, double F2)> { ['a'] = (775, 1175), ['i'] = (300, 2400), ['u'] = (350, 1150), ['e'] = (475, 1950), ['o'] = (450, 800) };
            // The fixed seed gives the same noise on every run, so the timing assertions stay
            // repeatable.
            var random = new System.Random(1);
            var samples = new List<float>();
            foreach (var (sound, seconds) in parts)
                for (var n = 0; n < seconds * 16000; n++)
                {
                    // Quiet noise within ±0.001, present in every sample, vowels included.
                    var v = random.NextDouble() * 0.002 - 0.001;
                    // Harmonics at 140, 280 … 3780 Hz, 27 of them. Each is weighted by a peak of
                    // width 80 Hz at F1 and one of width 120 Hz at F2 (0.7 strength), plus a 0.02
                    // floor. For 'a', the 770 Hz harmonic gets 0.12 × (0.996 + 0.7 × 0.01 + 0.02)
                    // ≈ 0.12.
                    if (formants.TryGetValue(sound, out var f))
                        for (var h = 140.0; h < 3800; h += 140)
                            v += 0.12 * (1 / (1 + Math.Pow((h - f.F1) / 80, 2)) + 0.7 / (1 + Math.Pow((h - f.F2) / 120, 2)) + 0.02) * Math.Sin(2 * Math.PI * h * n / 16000);
                    samples.Add((float)v);
                }
            // A GUID name lets one test write several WAVs without them overwriting each other.
            var path = Path.Combine(DataFolder, Guid.NewGuid().ToString("N") + ".wav");
            File.WriteAllBytes(path, RM_WhisperServerSpeechToText.BuildWavBytes(samples.ToArray(), 16000, 1));
            return path;
        }

        /// <summary>Opens the streaming screen on a saved rigged character, as the home screen does (the pending
        /// character, then the scene), until it shows the character loaded.</summary>
        private static RM_MeshySave.CreatedCharacter Stream(Action<RM_MeshySave.CreatedCharacter> edit = null)
        {
            var glb = Path.Combine(Application.persistentDataPath, "meshy", "hero.glb");
            Directory.CreateDirectory(Path.GetDirectoryName(glb));
            File.WriteAllBytes(glb, Servers.Artefacts.Glb("hero", (200, 120, 90), 1.6f, true));
            // The "o" format round-trips, so the saved creation time parses back exactly.
            var character = new RM_MeshySave.CreatedCharacter { rigged = glb, label = "hero", facePatchStorageKey = "hero", createdAtIso = DateTime.UtcNow.ToString("o") };
            // Edits are applied before the upsert, so the saved record and the pending character
            // agree.
            edit?.Invoke(character);
            RM_MeshySave.UpsertCreatedCharacter(character);
            RM_MeshySave.SetPendingCreatedCharacter(character);
            Player.Program.Start("VTuberStreamingRuntime");
            // Loading finishes asynchronously; the header line is the only sign the character is
            // in place.
            Until(() => Type("tree Header").Contains("配信キャラ「hero」をロードしました。"));
            return character;
        }

        private static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();

        private static string Placed(string relativePath, string root = null)
        {
            var path = Path.Combine(root ?? RM_LocalAiSettings.RootDir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Each file holds its own relative path as content, so a copied file shows which
            // source it came from.
            File.WriteAllText(path, relativePath);
            return path;
        }

        /// <summary>The local AI binaries and models this platform's paths name (bin/{llm,stt}/unsupported here).</summary>
        private static readonly string[] LocalAiFiles = new[] { "llm/{0}/llama-server", "stt/{0}/bin/whisper-server", "stt/{0}/bin/libggml-blas.so" }
            .Concat(new[] { "libwhisper.1.dylib", "libggml.0.dylib", "libggml-base.0.dylib", "libomp.dylib" }.Select(lib => "stt/{0}/lib/" + lib))
            .Select(p => "bin/" + string.Format(p, RM_LocalAiSettings.CurrentPlatformSubdir))
            .Concat(new[] { "models/qwen2.5-1.5b-instruct-q4_k_m.gguf", "models/ggml-small.bin", "models/ggml-silero-v5.1.2.bin" }).ToArray();

        // The microphone's vowels move the character's mouth (its cached lip-sync frames), and its speech is cut
        // into utterances: partial snapshots while speaking, one final snapshot after each pause.
        [Fact]
        public void MicrophoneLipSync_MovesTheMouthAndCutsUtterances()
        {
            // Timeline: quiet 0–2 s, 'a' 2–3.5 s, quiet to 5 s, 'i' 5–6.5 s, quiet to 8 s. That
            // gives two utterances, each followed by a pause long enough to end it.
            Engine.MicrophoneWav = Wav(('-', 2), ('a', 1.5f), ('-', 1.5f), ('i', 1.5f), ('-', 1.5f));
            var frame = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            // A dark diamond, |x−32| + |y−20| < 8, on skin colour. Every mouth shape gets this
            // same image.
            frame.SetPixels32(Enumerable.Range(0, 64 * 64).Select(i => Math.Abs(i % 64 - 32) + Math.Abs(i / 64 - 20) < 8 ? new Color32(90, 30, 40, 255) : new Color32(230, 190, 170, 255)).ToArray());
            // The folder "hero" matches the character's facePatchStorageKey set in Stream.
            foreach (var mouth in new[] { "close", "a", "i", "u", "e", "o" })
                File.WriteAllBytes(Placed($"meshy/facepatch_v6/hero/natural__{mouth}.png", Application.persistentDataPath), frame.EncodeToPNG());
            Stream();
            var microphone = Find<RM_MicrophoneLipSyncDriver>();
            var snapshots = new List<RM_SpeechSnapshot>();
            microphone.OnSpeechSnapshot += snapshots.Add;
            Until(() => Find<RM_FacePatchController>()?.CurrentExpressionKey == "natural__a");
            Until(() => Find<RM_FacePatchController>().CurrentExpressionKey == "natural__i");
            Until(() => snapshots.Count(s => s.IsFinal) == 2);
            Assert.Equal(new long[] { 1, 2 }, snapshots.Where(s => s.IsFinal).Select(s => s.UtteranceId));
            // Each final holds the 1.5 s vowel plus the silence that closes it, about 2.4 s.
            Assert.All(snapshots.Where(s => s.IsFinal), s => Assert.InRange(s.Samples.Length, 2.2 * 16000, 2.6 * 16000));
            Assert.Contains(snapshots, s => !s.IsFinal && s.UtteranceId == 2);
            Until(() => Find<RM_FacePatchController>().CurrentExpressionKey == "natural__close");
        }

        // Each vowel is told by its first two formants (the nearest of a, i, u, e, o), and silence closes the mouth.
        [Fact]
        public void LipSync_ChoosesTheVowelFromItsFormants()
        {
            // Vowels sit at 0.3–1.3, 1.9–2.9, 3.5–4.5, 5.1–6.1 and 6.7–7.7 s, with silence from
            // 7.7 s on.
            Engine.MicrophoneWav = Wav(('-', 0.3f), ('a', 1), ('-', 0.6f), ('i', 1), ('-', 0.6f), ('u', 1), ('-', 0.6f), ('e', 1), ('-', 0.6f), ('o', 1), ('-', 1.2f));
            Player.Program.Start("VTuberStreamingRuntime");
            // The waits add up to 0.8, 2.4, 4.0, 5.6, 7.2 and 8.4 s. Each reading falls in the
            // middle of a vowel, and the last one falls in the closing silence.
            var heard = new[] { 0.8, 1.6, 1.6, 1.6, 1.6, 1.2 }.Select(seconds =>
            {
                Type("wait " + seconds);
                return Find<RM_MicrophoneLipSyncDriver>().CurrentMouthShapeKey;
            }).ToList();
            Assert.Equal(new[] { "a", "i", "u", "e", "o", "close" }, heard);
        }

        // The speech window starts on a voiced frame, sends partials from 1 s on every 0.5 s, ends after 0.9 s of
        // silence with a final copy, and gives no final for an utterance too short (under 0.5 s) or too sparsely
        // voiced (under 20 %), the latter not even partials.
        [Fact]
        public void SpeechWindow_StartsOnVoiceEndsOnSilenceAndDropsNoise()
        {
            var window = new RM_RealtimeSpeechWindow(6, 0.5f, 1, 0.9f, 0.5f, 0.2f);
            var snapshots = new List<RM_SpeechSnapshot>();
            var started = new List<long>();
            window.SnapshotReady += snapshots.Add;
            window.SpeechStarted += started.Add;
            var now = 0.0;
            void Push(double seconds, Func<double, bool> voiced)
            {
                // Frames are 10 ms, or 160 samples at 16 kHz. The 1e-9 margin stops float drift
                // from adding an extra frame, so 1 s is exactly 100 frames.
                for (var t = 0.0; t < seconds - 1e-9; t += 0.01, now += 0.01) window.Push(new float[160], 160, voiced(t), now);
            }

            Push(1, _ => false);
            Assert.Empty(started);
            Push(2, _ => true);
            Assert.Equal(new long[] { 1 }, started);
            // Partials come at 1.0 and 1.5 s. The 2.0 s mark is never reached, because the last of
            // the 200 frames starts at 1.99 s.
            Assert.Equal(new[] { 1.0, 1.5 }, snapshots.Select(s => Math.Round(s.Samples.Length / 16000.0, 1)));
            Push(1, _ => false);
            Assert.False(window.IsActive);
            var final = Assert.Single(snapshots, s => s.IsFinal);
            // 2 s of voice plus the 0.9 s of silence that ends it.
            Assert.Equal(2.9, Math.Round(final.Samples.Length / 16000.0, 1));

            // 0.3 s of voice starts utterance 2, but it is too short to give a final.
            Push(0.3, _ => true);
            Push(1, _ => false);
            // Voiced for 5 of every 50 frames, which is 10 % and under the 20 % needed. Utterance
            // 3 starts but sends nothing, not even partials.
            Push(3, t => t % 0.5 < 0.05);
            Push(1, _ => false);
            Assert.Equal(new long[] { 1, 2, 3 }, started);
            Assert.Single(snapshots, s => s.IsFinal);
            Assert.DoesNotContain(snapshots, s => s.UtteranceId == 3);
        }

        // The character's voice model loads into the voice changer (its native library: a stand-in), which takes
        // the microphone while on, the lip sync waiting for the converted voice; the panel turns it off (saved with
        // the character) and sets the pitch presets.
        [Fact]
        public void VoiceChanger_LoadsTheVoiceModelAndConvertsTheMicrophone()
        {
            // Only the sizes have to match what the settings expect, so the model files are sized
            // placeholders.
            foreach (var (model, size) in new[] { (RM_LocalAiSettings.RvcContentVecModelPath, RM_LocalAiSettings.RvcContentVecModelSize), (RM_LocalAiSettings.RvcRmvpeModelPath, RM_LocalAiSettings.RvcRmvpeModelSize) })
                using (var file = File.Create(Placed(model))) file.SetLength(size);
            var zip = Path.Combine(Application.persistentDataPath, "voice_model.zip");
            File.WriteAllBytes(zip, Servers.Artefacts.VoiceModelZip("明るい声"));
            var character = Stream(c => (c.voiceChangerModelPath, c.voiceChangerEnabled) = (zip, true));

            Until(() => Type("tree ToggleRow").Contains("ボイチェン: ON"));
            var voice = Find<RM_BeatriceVoiceChanger>();
            Assert.True(voice.IsActiveAndConverting);
            Assert.True(File.Exists(Path.Combine(voice.LoadedModelDirectory, "model.onnx")));
            // While converting, the mouth waits 0.25 s for the converted voice; with the changer
            // off, the delay is 0.
            Assert.Equal(0.25f, Find<RM_MicrophoneLipSyncDriver>().LipSyncDelaySeconds);

            Type("click VoiceChangerToggleButton");
            Assert.Contains("ボイチェン: OFF", Type("tree ToggleRow"));
            Assert.False(voice.IsActiveAndConverting);
            // The toggle is saved with the character, which is found again by its rigged path.
            Assert.False(RM_MeshySave.GetCreatedCharacters().Single(c => c.rigged == character.rigged).voiceChangerEnabled);
            Assert.Equal(0f, Find<RM_MicrophoneLipSyncDriver>().LipSyncDelaySeconds);
            Type("click PresetM2FButton");
            // The M2F preset is +15 semitones, both on the panel and in the changer.
            Assert.Contains("+15.0", Type("tree PitchHeaderRow"));
            Assert.Equal(15f, voice.PitchShiftSemitones);
        }

        // With the local AI files in place (the downloader refuses this platform), the screen uses
        // whisper-server and llama-server on the settings' host and ports: each utterance is transcribed, shown, and
        // sent to the language model for an expression.
        [Fact]
        public void SpeechToExpression_TranscribesAndAsksTheLanguageModel()
        {
            foreach (var file in LocalAiFiles) Placed(file);
            ServeLocalAi();
            var requests = new List<string>();
            // Logged can fire from the servers' threads while the test reads the list, so every
            // access is locked.
            backend.Logged += line => { lock (requests) requests.Add(line); };
            Engine.MicrophoneWav = Wav(('-', 0.5f), ('a', 1.5f), ('-', 2));

            Player.Program.Start("VTuberStreamingRuntime");
            var status = "";
            // The length must be 2.x s: the 1.5 s vowel plus the pause that ends it.
            Until(() => System.Text.RegularExpressions.Regex.IsMatch(status = Type("tree StatusPanel"), @"認識: 2\.\d秒の発話（1区間）"""));
            Assert.Contains("STT: 動作中", status);
            Assert.Contains("LLM: 動作中", status);
            Assert.Equal("成功", Find<RM_VtuberContextDriver>().LastLlmStatusText);
            lock (requests)
            {
                Assert.Contains("POST /inference 200", requests);
                Assert.Contains("POST /v1/chat/completions 200", requests);
            }
        }

        // Engines whose preparation failed (no files yet, and the downloader refuses this platform) prepare again for
        // the next utterance, once the files are in place.
        [Fact]
        public void SpeechToExpression_PreparesAgainAfterAFailedPreparation()
        {
            ServeLocalAi();
            // The second 'a' comes about 4 s after the first, leaving time to place the files
            // before it is heard.
            Engine.MicrophoneWav = Wav(('-', 0.5f), ('a', 1.5f), ('-', 4), ('a', 1.5f), ('-', 2));

            Player.Program.Start("VTuberStreamingRuntime");
            var driver = Find<RM_VtuberContextDriver>();
            Until(() => driver.LastSttStatusText == "STT が準備できません");
            foreach (var file in LocalAiFiles) Placed(file);
            Until(() => driver.LastLlmStatusText == "成功");
            Assert.Contains("STT: 動作中", Type("tree StatusPanel"));
        }

        // Whisper's answers that hold no speech are dropped: bracketed notes alone, stock phrases it makes up for
        // silence; a phrase inside real speech is kept.
        [Fact]
        public void SttResults_DropNotesAndHallucinations()
        {
            // Both helpers are private statics, so they are reached through reflection.
            string Normalize(string text) => (string)typeof(RM_WhisperServerSpeechToText).GetMethod("NormalizeTranscribedText", Private).Invoke(null, new object[] { text });
            bool Hallucination(string text) => (bool)typeof(RM_WhisperServerSpeechToText).GetMethod("IsLikelyHallucination", Private).Invoke(null, new object[] { text });
            Assert.Equal("", Normalize(" [拍手] "));
            Assert.Equal("", Normalize("（音楽）"));
            // A bracketed note is removed only when it is the whole answer; with speech around it,
            // the text is kept.
            Assert.Equal("こんにちは [拍手]", Normalize("こんにちは [拍手]"));
            Assert.True(Hallucination("ご視聴ありがとうございました。"));
            Assert.True(Hallucination("Thanks for watching!"));
            // A stock phrase inside a longer sentence counts as speech.
            Assert.False(Hallucination("今日は来てくれてありがとうございました、また明日ゲームをやります"));
        }

        // The language model's reply: the first JSON object in it, the expression matched by key (any case), by its
        // meaning or by the part before ':', the video likewise by ID or usage; unknown keys fail; an idle-video
        // choice of A (or full-width Ａ) means idle, F never.
        [Fact]
        public void LlmReplies_AreParsedIntoKnownExpressionsAndVideos()
        {
            var llm = new GameObject("llm").AddComponent<RM_LlamaServerLanguageModel>();
            llm.SetAvailableExpressions(new[] { ("natural", "普段の顔"), ("smile", "にっこり笑顔") });
            llm.SetAvailableVideos(new[] { ("v1", "嬉しい時"), ("v2", "待機") });
            RM_LocalLlmResult Parse(string content) => (RM_LocalLlmResult)typeof(RM_LlamaServerLanguageModel).GetMethod("ParseResponse", Private).Invoke(llm, new object[] { content });
            (string, string) Idle(string content) => ((string, string))typeof(RM_LlamaServerLanguageModel).GetMethod("ParseIdleVideoCategory", Private).Invoke(null, new object[] { content });

            // Only the first JSON object counts, and the second is ignored. "SMILE" and "V1" match
            // regardless of case.
            var reply = Parse("はい。{\"expression\":\"SMILE\",\"video\":\"V1\"} {\"expression\":\"natural\"}");
            Assert.Equal(("smile", "v1"), (reply.ExpressionKey, reply.VideoId));
            reply = Parse("{\"expression\":\"にっこり笑顔\",\"video\":\"待機\"}");
            Assert.Equal(("smile", "v2"), (reply.ExpressionKey, reply.VideoId));
            // An unknown video ID leaves the video empty, but the expression still resolves by the
            // part before ':'.
            reply = Parse("{\"expression\":\"natural: 普段\",\"video\":\"v9\"}");
            Assert.Equal(("natural", ""), (reply.ExpressionKey, reply.VideoId));
            Assert.StartsWith("未知の表情キー", Parse("{\"expression\":\"angry\"}").ErrorMessage);
            Assert.StartsWith("content から JSON が抽出できません", Parse("smile").ErrorMessage);
            // The full-width 'Ａ' and the lower-case 'f' are read as A and F.
            Assert.Equal(("idle", "A"), Idle("{\"choice\":\"Ａ\"}"));
            Assert.Equal(("never", "F"), Idle("{\"choice\":\"f\"}"));
            Assert.Equal(("topic", "D"), Idle("{\"choice\":\"D\"}"));
        }

        // The model downloader refuses this platform (Linux): that refusal is its result here. What follows it,
        // the bundled seed, copies the binaries and models the manifest lists into LocalAI (never a path leaving it),
        // makes the servers executable and stamps the bundle version, so the engines need no download.
        [Fact]
        public void LocalAiAssets_RefusedHere_AndTheBundledSeedIsPlaced()
        {
            // The seed lives in the test's own folder, so the seeder reads only this manifest.
            Engine.StreamingAssetsFolder = Path.Combine(DataFolder, "StreamingAssets");
            var settings = RM_LocalAiSettings.Shared;
            var task = RM_LocalAiModelDownloader.DownloadAllAsync(settings);
            Until(() => task.IsCompleted);
            Assert.False(task.Result);
            Assert.Equal("このプラットフォームはローカル AI バイナリ配布に未対応です", RM_LocalAiModelDownloader.State.LastError);

            var seed = Path.Combine(Engine.StreamingAssetsFolder, "LocalAI");
            // The manifest is tab-separated: a header line, the version, then one "file, path,
            // size" line per file.
            var manifest = new List<string> { "LocalAISeedManifest\t1", "version\tseed-1" };
            // The "../outside.txt" entry names a path that leaves LocalAI; the last assertion
            // checks that it never lands beside it.
            foreach (var file in LocalAiFiles.Append("../outside.txt")) manifest.Add($"file\t{file}\t{new FileInfo(Placed(file, seed)).Length}");
            File.WriteAllLines(Path.Combine(seed, "seed_manifest.txt"), manifest);
            Assert.True(RM_LocalAiAssetSeeder.NeedsReseed);

            // Every seed item must report Seeded, not just the ones checked below.
            foreach (var item in Enum.GetValues<RM_LocalAiAssetSeeder.SeedItem>())
                Assert.Equal(RM_LocalAiAssetSeeder.SeedResult.Seeded, Await(RM_LocalAiAssetSeeder.TrySeedItemAsync(item, settings, false, default).AsUniTask()));
            Assert.True(settings.IsLlmDownloaded() && settings.IsSttDownloaded() && settings.IsSttVadModelDownloaded());
            // The content is the relative path, proving that the right source file landed at the
            // model path.
            Assert.Equal("models/ggml-small.bin", File.ReadAllText(settings.SttModelPath));
            Assert.True(File.GetUnixFileMode(RM_LocalAiSettings.SttServerExePath).HasFlag(UnixFileMode.UserExecute));
            Assert.Contains("version\tseed-1", File.ReadAllLines(RM_LocalAiSettings.SeedStampPath));
            Assert.False(RM_LocalAiAssetSeeder.NeedsReseed);
            Assert.False(File.Exists(Path.Combine(Application.persistentDataPath, "outside.txt")));
        }

        // The webcam panel lists the camera and starts it, with the pose estimator, on a character with a humanoid
        // rig; the estimator (a plain stand-in) finds no body in the frames, as the panel says; stop stops it.
        [Fact]
        public void WebcamMotion_StartsTheCameraAndReportsNoBody()
        {
            Engine.StreamingAssetsFolder = Path.Combine(DataFolder, "StreamingAssets");
            Placed("MotionCapture/pose_landmarker_full.task", Engine.StreamingAssetsFolder);
            var image = Path.Combine(DataFolder, "camera.png");
            // A blank 64×48 frame, so the estimator can find no body in it.
            File.WriteAllBytes(image, new Texture2D(64, 48, TextureFormat.RGBA32, false).EncodeToPNG());
            Environment.SetEnvironmentVariable("STANDIN_WEBCAM_IMAGE", image);
            // A split-mode character gets the runtime humanoid rig in streaming (others need the rig FBX, which needs TriLib).
            Stream(c => (c.generationMode, c.appearanceRestoredVersion) = ("split", 1));
            var capture = Find<RM_WebcamMotionCapture>();
            Assert.True(capture.CanStart);
            Assert.Contains("StandIn Webcam", Type("tree CameraDevices"));

            Type("click ToggleCapture");
            Until(() => Type("tree WebcamMotionPanel").Contains("身体が見つかりません。位置を調整してください"));
            Assert.True(capture.IsRunning);
            Assert.Contains("停止", Type("tree ToggleCapture"));
            Type("click ToggleCapture");
            Assert.False(capture.IsRunning);
            Assert.Contains("カメラ停止中", Type("tree WebcamMotionPanel"));
        }
    }
}
