using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The Tarot and Gemma bridges run the stand-in executable (stubs/LocalGenerators, built
    /// beside the tests) installed under the names they call, in a StreamingAssets folder of the test's own.</summary>
    public class LocalGeneratorTests : PlayerTest, IDisposable
    {
        /// <summary>
        /// Captured at construction so Dispose can restore it for later tests.
        /// </summary>
        private readonly string previousStreamingAssets = Engine.StreamingAssetsFolder;
        private readonly string streamingAssets;

        public LocalGeneratorTests()
        {
            streamingAssets = Directory.CreateDirectory(Path.Combine(DataFolder, "StreamingAssets")).FullName;
            var bin = AppContext.BaseDirectory;
            // The apphost loads LocalGenerators.dll beside it, so the dll, runtimeconfig and deps
            // files are copied along; it is installed under the .exe names the bridges call on
            // every OS.
            var apphost = OperatingSystem.IsWindows() ? "LocalGenerators.exe" : "LocalGenerators";
            foreach (var file in new[] { "LocalGenerators.dll", "LocalGenerators.runtimeconfig.json", "LocalGenerators.deps.json", "StbImageWriteSharp.dll" })
            {
                File.Copy(Path.Combine(bin, file), Path.Combine(streamingAssets, file));
            }
            File.Copy(Path.Combine(bin, apphost), Path.Combine(streamingAssets, "tarot_sd15_lora.exe"));
            File.Copy(Path.Combine(bin, apphost), Path.Combine(streamingAssets, "gemma_textgen.exe"));
            Engine.StreamingAssetsFolder = streamingAssets;
        }

        /// <summary>
        /// Restores the folder before the base cleanup runs.
        /// </summary>
        void IDisposable.Dispose()
        {
            Engine.StreamingAssetsFolder = previousStreamingAssets;
            Dispose();
        }

        /// <summary>
        /// Runs the engine until the task completes (600 s limit); GetResult rethrows the original
        /// exception, not an AggregateException.
        /// </summary>
        private static T Run<T>(Task<T> task)
        {
            Assert.True(Engine.RunUntil(() => task.IsCompleted, 600f), "the bridge did not finish");
            return task.GetAwaiter().GetResult();
        }

        // "Generate x1" in the sandbox runs the Tarot program; its hq_ image and metadata move to persistentDataPath
        // and the enemy keeps the image. The Gemma bridge, called on its own, returns the text its program wrote.
        [Fact]
        public void TarotImageForAGeneratedEnemy_AndGemmaText()
        {
            Player.Program.Start("BattleSandbox");
            Type("click Generate x1");
            var summary = Path.Combine(DataFolder, "Data", "Scripts", "_docs", "LastGeneratedEnemy.txt");
            Assert.True(Engine.RunUntil(() => File.Exists(summary), 600f));
            // Substring(7) drops the "image: " prefix, which is seven characters.
            var image = File.ReadAllLines(summary).Single(l => l.StartsWith("image: ")).Substring(7);
            Assert.Equal(Path.Combine(Application.persistentDataPath, "TarotOutputs"), Path.GetDirectoryName(image));
            Assert.StartsWith("hq_", Path.GetFileName(image));
            Assert.True(File.Exists(image) && File.Exists(Path.ChangeExtension(image, ".json")));
            // The working output folder is left empty after the move.
            Assert.Empty(Directory.GetFiles(Path.Combine(streamingAssets, "out_tarot_vocab")));
            Assert.Contains(image, File.ReadAllText(Path.Combine(DataFolder, "Data", "Scripts", "_docs", "_db", "enemies.jsonl")));

            var text = Run(GemmaTextGeneratorBridge.GenerateAsync("a slime \"king\" appears", maxTokens: 3));
            // maxTokens 3 keeps three words of the prompt, a, slime and "king", with the quotes
            // intact through the command line.
            Assert.Equal("Gemma stand-in: a slime \"king\"", text.OutputText);
            Assert.Equal(Path.Combine(streamingAssets, "out_text.txt"), text.OutputFilePath);
            Assert.Equal(text.OutputText, File.ReadAllLines(text.Process.StdOutPath).Last());
        }

        // The Tarot bridge collects every new PNG with its metadata and textures, reads a fail_*.json as an error, and
        // the process runner stops on cancellation and on its timeout.
        [Fact]
        public void TarotBridge_CollectsImagesAndErrors_AndStopsOnCancelAndTimeout()
        {
            var result = Run(TarotImageGeneratorBridge.GenerateAsync(arguments: "--batch 2 --size 32x48 --title \"THE FOOL\""));
            Assert.Equal(4, result.ImagePaths.Count);
            Assert.All(result.Textures, t => Assert.Equal((32, 48), (t.width, t.height)));
            Assert.Equal(4, result.Textures.Count);
            Assert.All(result.Metas, m => Assert.Equal("THE FOOL", m.title));
            Assert.Empty(result.Errors);

            // A bad size comes back as a read fail_*.json error, not a thrown exception.
            var failed = Run(TarotImageGeneratorBridge.GenerateAsync(arguments: "--size huge"));
            Assert.Empty(failed.ImagePaths);
            Assert.Equal("bad --size: huge", failed.Errors.Single().exception_message);

            // An already-canceled token yields a canceled task; a 1 ms timeout faults it with
            // TimeoutException inside.
            var cancelled = TarotImageGeneratorBridge.GenerateAsync(cancellation: new CancellationToken(true));
            Assert.True(Engine.RunUntil(() => cancelled.IsCompleted, 600f));
            Assert.True(cancelled.IsCanceled);
            var late = TarotImageGeneratorBridge.GenerateAsync(timeoutMs: 1);
            Assert.True(Engine.RunUntil(() => late.IsCompleted, 600f));
            Assert.IsType<TimeoutException>(late.Exception.InnerException);
        }
    }
}
