/*
 * These tests load a rigged character from a generated GLB and check its face patch controller:
 * expression capture and import, the expression library, lip-sync caching, patch nudges, cache
 * cleanup and VRM export; the last two check the texture paint modal. Each test starts the
 * GlbViewer scene, writes the character file with SavedGlb and attaches a controller with Attach.
 * Test images are drawn in code, saved as PNGs and copied into the controller's StorageDirectory
 * under expression names, where the controller reads them as saved captures. FaceTexture reads the
 * controller's private projection material by reflection, so a test can see when an expression has
 * been baked.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The face controller on a loaded rigged character, and the texture paint modal.</summary>
    public class FaceTests : BackendTest
    {
        /// <summary>
        /// Mouth suffixes of a lip-sync family: an expression family such as "natural" has one file
        /// "natural__&lt;mouth&gt;.png" for each of these six.
        /// </summary>
        private static readonly string[] Mouths = { "close", "a", "i", "u", "e", "o" };

        /// <summary>
        /// Each call rewrites the file, so a test gets the same bytes whatever ran before it.
        /// </summary>
        private string SavedGlb(bool rigged)
        {
            // Rigged and unrigged files sit side by side in one folder, so the export and paint
            // tests can point a character record at both.
            var path = Path.Combine(Application.persistentDataPath, "meshy", rigged ? "rigged.glb" : "generated.glb");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The skin colour (200, 120, 90) is also the background colour of Image, so a plain
            // Image matches the character's skin; height 1.6 is the figure that CacheMaintenance
            // swaps for a 1.9 one.
            File.WriteAllBytes(path, Servers.Artefacts.Glb("hero", (200, 120, 90), 1.6f, rigged));
            return path;
        }

        /// <summary>A rigged character loaded the way the creation and streaming screens load it, with the face controller on it.</summary>
        private RM_FacePatchController Attach(string storageKey, bool warm = false, GameObject model = null)
        {
            // By default a freshly loaded rigged model is used; passing model lets a test attach a
            // second controller to another figure under the same storage key.
            model ??= Await(RM_GltfRuntimeLoader.LoadLocalGlbAsync(SavedGlb(true), null, default));
            var face = model.AddComponent<RM_FacePatchController>();
            // The storage key becomes the last folder of StorageDirectory, where expression
            // images, caches and the library are read and written, so two controllers with one key
            // share them.
            Assert.True(face.Initialize(model, model.transform, null, storageKey, true, warm));
            return face;
        }

        /// <summary>A square image: a disc of one colour on the skin colour.</summary>
        private static string Image(int size, Color32 disc, string name = null)
        {
            // For example, with size 512 a pixel belongs to the disc when its squared distance
            // from (256, 256) is under 262144 / 9 = 29127, a radius of about 170 px; all other
            // pixels get the skin colour.
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    pixels[y * size + x] = (x - size / 2) * (x - size / 2) + (y - size / 2) * (y - size / 2) < size * size / 9 ? disc : new Color32(200, 120, 90, 255);
            texture.SetPixels32(pixels);
            // Without a name each image gets a fresh GUID file name, so repeated calls never
            // collide; tests then copy it to the name the controller expects.
            var path = Path.Combine(Application.persistentDataPath, (name ?? Guid.NewGuid().ToString("N")) + ".png");
            File.WriteAllBytes(path, texture.EncodeToPNG());
            return path;
        }

        private static Texture2D FaceTexture(RM_FacePatchController face)
        {
            // GetField returns null when no such private field exists, and then GetValue throws,
            // so a renamed field fails every test that calls this helper.
            var material = (Material)typeof(RM_FacePatchController).GetField("_projectionMaterial", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(face);
            // The three texture property names are tried in order, and the first one that holds a
            // Texture2D wins; the result is null when none does.
            return new[] { "_BaseMap", "_MainTex", "baseColorTexture" }.Select(p => material.HasProperty(p) ? material.GetTexture(p) as Texture2D : null).FirstOrDefault(t => t != null);
        }

        [Fact]
        public void Initialize_FindsTheHeadAndFaceOnALoadedCharacter()
        {
            Player.Program.Start("GlbViewer");
            var face = Attach("hero");
            // The storage folder sits under the same persistent data folder that SavedGlb writes
            // to, in a facepatch_v6 subfolder named after the storage key.
            Assert.Equal(Path.Combine(Application.persistentDataPath, "meshy", "facepatch_v6", "hero"), face.StorageDirectory);
            Assert.NotNull(FaceTexture(face));
            Assert.NotNull(face.PatchRenderer);
            // No expression has been imported or captured yet, so there is no patch texture.
            Assert.False(face.HasPatchTexture());
            // A null model and root make Initialize return false rather than throw.
            Assert.False(face.GetComponent<RM_FacePatchController>().Initialize(null, null, null));
        }

        [Fact]
        public void NeutralCapture_UsesTheSavedNeutralAndRejectsABlankRender()
        {
            Player.Program.Start("GlbViewer");
            var face = Attach("hero");
            // The stand-in camera draws nothing, so a fresh capture is blank and is refused.
            Assert.False(Await(face.CaptureNeutralAndApplyAsync(default)));
            // console holds the captured output; the refused capture is logged with the word
            // "blank".
            Assert.Contains("blank", console.ToString());
            // A plain skin square saved as neutral.png lets the second capture succeed on the
            // saved file instead of the blank render.
            File.Copy(Image(512, new Color32(200, 120, 90, 255)), Path.Combine(face.StorageDirectory, "neutral.png"));
            Assert.True(Await(face.CaptureNeutralAndApplyAsync(default)));
            Assert.Equal("neutral", face.CurrentExpressionKey);
            var region = face.CreateExpressionImageRegion(Path.Combine(face.StorageDirectory, "neutral.png"));
            Assert.NotNull(region);
        }

        [Fact]
        public void ExpressionLibrary_CustomEntriesDisabledKeysPaletteAndCatalog()
        {
            Player.Program.Start("GlbViewer");
            var face = Attach("hero");
            // The key is generated by the controller, so the test reads it back from entry.key
            // instead of writing it out.
            var entry = face.CreatePendingCustomExpressionEntry("ウインク", "片目を閉じる");
            Assert.Contains(face.GetCustomExpressions(), e => e.key == entry.key);
            // Before any catalog is restored, only the built-in "natural" is offered; the pending
            // custom entry is not in the palette yet.
            Assert.Equal(new[] { "natural" }, face.GetAvailableExpressionPaletteEntries().Select(e => e.key));

            // The cloud's finished expression jobs make their expressions available; the newest job of a key wins.
            RM_CloudAituberSetupJob Job(string id, string key, string aituberId, string at) => new RM_CloudAituberSetupJob
            {
                jobId = id, kind = "ExpressionImage", status = "Succeeded", aituberId = aituberId, createdAtIso = at,
                request = new RM_CloudAituberSetupJobRequest { expressionKey = key, expressionLabel = key },
                resultImage = new RM_CloudAssetRef { url = backend.BaseUrl + "/files/" + id },
            };
            // Two finished jobs share the key smile__close with different creation times, one
            // belongs to the custom key, and one belongs to another character id.
            var catalog = new RM_CloudExpressionCatalog(face, "hero-id", new[]
            {
                Job("old", "smile__close", "hero-id", "2026-01-01T00:00:00Z"), Job("new", "smile__close", "hero-id", "2026-02-01T00:00:00Z"),
                Job("mine", entry.key, "hero-id", "2026-01-01T00:00:00Z"), Job("other", "angry", "someone-else", "2026-01-01T00:00:00Z"),
            });
            // Of the two smile__close jobs, the one with the later createdAtIso is returned.
            Assert.Equal("new", catalog.FindJob("smile__close").jobId);
            // The job made for another character id is left out, so "angry" has no job.
            Assert.Null(catalog.FindJob("angry"));
            catalog.RestoreMetadata();
            // The palette lists families, not frames: the key smile__close shows up as "smile",
            // after "natural" and before the custom key.
            Assert.Equal(new[] { "natural", "smile", entry.key }, face.GetAvailableExpressionPaletteEntries().Select(e => e.key));
            Assert.Contains(face.GetAvailableExpressionCatalogEntries(), e => e.key == entry.key && e.description == "片目を閉じる");

            Assert.True(face.SetExpressionDisabledInStreaming("smile", true));
            // Disabling "natural" is refused and returns false, while "smile" can be disabled.
            Assert.False(face.SetExpressionDisabledInStreaming("natural", true));
            Assert.DoesNotContain(face.GetAvailableExpressionPaletteEntries(), e => e.key == "smile");
            // Passing true includes disabled expressions, so the disabled "smile" still shows.
            Assert.Contains(face.GetAvailableExpressionPaletteEntries(true), e => e.key == "smile");

            // A second controller on the same storage reads the library back.
            var again = Attach("hero");
            // The disabled keys and custom entries are read back from the shared storage by a
            // second controller.
            Assert.Equal(new[] { "smile" }, again.GetDisabledExpressionKeys());
            Assert.Contains(again.GetCustomExpressions(), e => e.key == entry.key);
        }

        [Fact]
        public void ImportExpressionImage_BakesIntoTheFaceTextureAndCaches()
        {
            Player.Program.Start("GlbViewer");
            var face = Attach("hero");
            // The pixels are copied before the import, so the bake can be compared with them
            // later.
            var original = FaceTexture(face).GetPixels32();
            // The import saves the source image as smile.png and bakes one projected_v*_smile.png
            // cache next to it.
            Assert.True(Await(face.ImportGeneratedExpressionImageAsync("smile", "笑顔", "p", Image(1024, new Color32(20, 200, 40, 255)), default)));
            Assert.Equal("smile", face.CurrentExpressionKey);
            Assert.True(File.Exists(Path.Combine(face.StorageDirectory, "smile.png")));
            Assert.Single(Directory.GetFiles(face.StorageDirectory, "projected_v*_smile.png"));
            var baked = FaceTexture(face).GetPixels32();
            int changed = baked.Zip(original).Count(p => !p.First.Equals(p.Second));
            // At least one pixel must change but no more than half of them, so the bake touches a
            // region of the texture rather than all of it.
            Assert.InRange(changed, 1, original.Length / 2);
            // A missing source file makes the import return false instead of throwing.
            Assert.False(Await(face.ImportGeneratedExpressionImageAsync("angry", "怒り", "p", Path.Combine(DataFolder, "missing.png"), default)));
        }

        /// <summary>A face image: blotchy skin, two dark eyes and a red mouth, moved right by <paramref name="dx"/> and lighter by <paramref name="lighter"/>.</summary>
        private static string Face(int dx, int lighter, bool mouth)
        {
            // The value runs from 0 to 39 and stays the same over each 16×16 block, because x >> 4
            // and y >> 4 drop the low bits; the uint cast keeps the modulo from going negative.
            int Noise(int x, int y) => (int)((uint)((x >> 4) * 73856093 ^ (y >> 4) * 19349663) % 40);
            // This is a disc test whose centre is moved right by dx, so eyes, mouth and skin noise
            // all shift together.
            bool In(int x, int y, int cx, int cy, int r) => (x - cx - dx) * (x - cx - dx) + (y - cy) * (y - cy) < r * r;
            var texture = new Texture2D(1024, 1024, TextureFormat.RGBA32, false);
            var pixels = new Color32[1024 * 1024];
            // Eyes sit at (400, 600) and (624, 600) with radius 40, and the mouth at (512, 380)
            // with radius 60, drawn only when mouth is true; lighter is added to the eyes and skin
            // but not to the mouth, and the highest skin channel is 150 + 39 + 12 = 201, which
            // still fits a byte.
            for (int y = 0; y < 1024; y++)
                for (int x = 0; x < 1024; x++)
                    pixels[y * 1024 + x] = In(x, y, 400, 600, 40) || In(x, y, 624, 600, 40) ? new Color32((byte)(30 + lighter), (byte)(20 + lighter), (byte)(20 + lighter), 255)
                        : mouth && In(x, y, 512, 380, 60) ? new Color32(190, 50, 60, 255)
                        : new Color32((byte)(150 + Noise(x - dx, y) + lighter), (byte)(100 + Noise(x - dx, y) + lighter), (byte)(80 + Noise(x - dx, y) + lighter), 255);
            texture.SetPixels32(pixels);
            var path = Path.Combine(Application.persistentDataPath, Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(path, texture.EncodeToPNG());
            return path;
        }

        private static Color32[] Pixels(string path)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // LoadImage resizes the 2×2 texture to the file's own size, so the array has one entry
            // per pixel of the saved image.
            texture.LoadImage(File.ReadAllBytes(path));
            return texture.GetPixels32();
        }

        [Fact]
        public void ImportRules_AlignsToTheNeutralAndMatchesItsColour()
        {
            Player.Program.Start("GlbViewer");
            var face = Attach("hero");
            // The neutral face has no mouth and no shift; every later import is compared against
            // it.
            File.Copy(Face(0, 0, false), Path.Combine(face.StorageDirectory, "neutral.png"));
            Assert.True(Await(face.CaptureNeutralAndApplyAsync(default)));

            // Moved 30 px to the right: the saved expression is moved back onto the neutral's face.
            Assert.True(Await(face.ImportGeneratedExpressionImageAsync("moved", "moved", "p", Face(30, 0, true), default)));
            // Only mouth pixels pass r > 150 and g < 80: the mouth is (190, 50), skin green is at
            // least 100, and eye red is at most 42.
            var mouth = Pixels(Path.Combine(face.StorageDirectory, "moved.png")).Select((c, i) => (c, i)).Where(p => p.c.r > 150 && p.c.g < 80).ToArray();
            // i % 1024 is the pixel column; the mouth was drawn centred on column 542, so a mean
            // between 506 and 518 shows it was moved back near column 512.
            Assert.InRange(mouth.Average(p => p.i % 1024), 506, 518);

            // Lighter by 12: the saved expression takes the neutral's colour.
            Assert.True(Await(face.ImportGeneratedExpressionImageAsync("lighter", "lighter", "p", Face(0, 12, true), default)));
            var neutral = Pixels(Path.Combine(face.StorageDirectory, "neutral.png"));
            var lighter = Pixels(Path.Combine(face.StorageDirectory, "lighter.png"));
            // Without colour matching, skin and eye pixels would average 12 greener than the
            // neutral; a mean within ±4 shows the saved image took the neutral's colour.
            Assert.InRange(lighter.Zip(neutral).Average(p => p.First.g - p.Second.g), -4, 4);
        }

        [Fact]
        public void LipSyncFrames_SwitchAtOnceAfterPreloadAndEvict()
        {
            Player.Program.Start("GlbViewer");
            var face = Attach("hero");
            var original = FaceTexture(face);
            File.Copy(Image(512, new Color32(200, 120, 90, 255)), Path.Combine(face.StorageDirectory, "neutral.png"));
            Assert.True(Await(face.CaptureNeutralAndApplyAsync(default)));
            // Red is 40 × i, so the six frames run from 0 to 200 and each one differs from the
            // others.
            for (int i = 0; i < Mouths.Length; i++)
                File.Copy(Image(512, new Color32((byte)(40 * i), 30, 30, 255)), Path.Combine(face.StorageDirectory, "natural__" + Mouths[i] + ".png"));
            Assert.True(face.HasAllLipSyncVariants("natural"));
            // Preloading puts the whole family in memory, which is what lets the following
            // immediate applies succeed without awaiting.
            Assert.True(Await(face.PreloadExpressionFamilyAsync("natural", default)));
            foreach (var mouth in Mouths)
            {
                Assert.True(face.TryApplyCachedExpressionImmediately("natural__" + mouth), mouth);
                Assert.NotSame(original, FaceTexture(face));
            }
            // The loop applied "o" last, so that is the current variant.
            Assert.True(face.IsCurrentLipSyncVariant("natural", "o"));
            Assert.Equal("smile__close", face.GetLipSyncCloseExpressionKey("smile__a"));
            // The mouth argument " O " is trimmed and lower-cased into the key smile__o.
            Assert.Equal("smile__o", face.GetLipSyncVariantExpressionKey("smile", " O "));
            Assert.True(face.TryApplyCachedExpressionImmediately("neutral"));
            // Showing "neutral" brings back the very texture object the model had before any bake.
            Assert.Same(original, FaceTexture(face));
            Assert.True(face.EvictExpressionFamilyFromMemory("natural") > 0);
            // After eviction the frame is no longer in memory, so the immediate apply fails, while
            // the async show below loads it from disk.
            Assert.False(face.TryApplyCachedExpressionImmediately("natural__a"));
            Assert.True(Await(face.ShowExpressionAsync("natural__a", default)));
        }

        [Fact]
        public void PatchNudges_MoveThePatchAndItFollowsTheHead()
        {
            Player.Program.Start("GlbViewer");
            var face = Attach("hero");
            var patch = face.PatchRenderer.transform;
            var start = patch.position;
            // Each nudge moves the patch; after down and then right, y returns to its start while
            // x stays moved, compared here to 4 decimals.
            face.NudgeUp();
            Assert.True(patch.position.y > start.y);
            face.NudgeDown();
            face.NudgeRight();
            Assert.NotEqual(start.x, patch.position.x, 4);
            var scale = patch.lossyScale.x;
            face.ScaleUp();
            Assert.True(patch.lossyScale.x > scale);
            // The head bone is found by a transform name that ends in "Head".
            var head = face.GetComponentsInChildren<Transform>().First(t => t.name.EndsWith("Head"));
            var before = patch.position;
            head.position += new Vector3(0, 0.1f, 0);
            // The condition is never true, so the engine runs the full 0.1 s, long enough for the
            // patch to follow the head 0.1 up.
            Engine.RunUntil(() => false, 0.1f);
            Assert.Equal(before.y + 0.1f, patch.position.y, 3);
        }

        [Fact]
        public void CacheMaintenance_ClearsProjectedFilesAndFamilies()
        {
            Player.Program.Start("GlbViewer");
            var face = Attach("hero");
            Assert.True(Await(face.ImportGeneratedExpressionImageAsync("smile", "笑顔", "p", Image(1024, new Color32(20, 200, 40, 255)), default)));
            // The import leaves a cache file that the static check accepts for this storage folder
            // and key.
            Assert.True(RM_FacePatchController.HasUsableExpressionCacheFile(face.StorageDirectory, "smile"));

            // The same storage on another figure: the capture signature changes, the baked texture goes, the image stays.
            var taller = Path.Combine(DataFolder, "taller.glb");
            File.WriteAllBytes(taller, Servers.Artefacts.Glb("hero", (200, 120, 90), 1.9f, true));
            // Attaching to the taller figure with the same key is what changes the capture
            // signature and removes the baked files.
            Attach("hero", model: Await(RM_GltfRuntimeLoader.LoadLocalGlbAsync(taller, null, default)));
            Assert.Empty(Directory.GetFiles(face.StorageDirectory, "projected_v*.png"));
            Assert.True(File.Exists(Path.Combine(face.StorageDirectory, "smile.png")));
            Assert.True(Await(face.ShowExpressionAsync("smile", default)));   // baked again
            Assert.Single(Directory.GetFiles(face.StorageDirectory, "projected_v*.png"));
            File.Copy(Image(512, new Color32(200, 120, 90, 255)), Path.Combine(face.StorageDirectory, "neutral.png"));
            // With clearNeutralCapture the copied neutral.png is deleted along with the projected
            // files; the count is 2 for this folder.
            Assert.Equal(2, RM_FacePatchController.ClearAllProjectedTextureCachesForStorageKey("hero", clearNeutralCapture: true));
            Assert.Empty(Directory.GetFiles(face.StorageDirectory, "projected_v*.png"));
            Assert.False(File.Exists(Path.Combine(face.StorageDirectory, "neutral.png")));
            Assert.True(RM_FacePatchController.DiscardLocalCachesForStorageKey("hero") > 0);   // the frame and pose records
            // A second discard finds nothing left and returns 0.
            Assert.Equal(0, RM_FacePatchController.DiscardLocalCachesForStorageKey("hero"));
            face.ClearExpressionFamilyCache("smile");
            Assert.False(face.HasExpressionCache("smile"));

            // Built-in expressions stay; a custom one is deleted with its images and is not restored from the cloud.
            Assert.False(Await(face.DeleteExpressionAsync("smile", default)));
            var wink = face.CreatePendingCustomExpressionEntry("ウインク", "片目を閉じる");
            // A close-mouth image for the custom key makes the deletion remove a file as well as
            // the entry.
            File.Copy(Image(512, new Color32(20, 200, 40, 255)), Path.Combine(face.StorageDirectory, wink.key + "__close.png"));
            Assert.True(Await(face.DeleteExpressionAsync(wink.key, default)));
            Assert.True(face.IsExpressionDeleted(wink.key));
            Assert.False(File.Exists(Path.Combine(face.StorageDirectory, wink.key + "__close.png")));
            // A key marked as deleted is skipped, so restoring it from cloud metadata restores
            // nothing.
            Assert.Equal(0, face.RestoreCloudExpressionMetadata(new[] { wink }, new[] { wink.key }));
        }

        [Fact]
        public void VrmExport_BakesTheSavedExpressionsIntoTheAtlas()
        {
            Player.Program.Start("GlbViewer");
            // The record points at both saved GLBs, with bust mode and the storage key whose
            // folder is filled below.
            var character = new RM_MeshySave.CreatedCharacter { label = "Hero", bodyMode = "bust", rigged = SavedGlb(true), gen = SavedGlb(false), appearanceRestoredVersion = 1, facePatchStorageKey = "hero" };
            // No controller is attached here, so the folder is made by hand; the exporter bakes
            // the natural mouth images into the atlas.
            var storage = Path.Combine(Application.persistentDataPath, "meshy", "facepatch_v6", "hero");
            Directory.CreateDirectory(storage);
            for (int i = 0; i < Mouths.Length; i++)
                File.Copy(Image(512, new Color32((byte)(40 * i), 30, 30, 255)), Path.Combine(storage, "natural__" + Mouths[i] + ".png"));
            var output = Path.Combine(DataFolder, "hero.vrm");
            Await(RM_VrmExporter.ExportAsync(character, output, "Author", null, default));
            // The whole binary is read as UTF-8 text, which is enough to find the "glTF" header
            // and the names in its JSON chunk.
            var json = System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(output));
            Assert.StartsWith("glTF", json);
            Assert.Contains("VRMC_vrm", json);
            Assert.Contains("VRM_FaceAtlas", json);
            // A full-body record without model files makes the export throw.
            Assert.ThrowsAny<Exception>(() => Await(RM_VrmExporter.ExportAsync(new RM_MeshySave.CreatedCharacter { bodyMode = "full" }, output, "Author", null, default)));
        }

        [Fact]
        public void PaintModal_PaintsUndoesAndSavesAPaintedGlb()
        {
            Player.Program.Start("GlbViewer");
            var character = new RM_MeshySave.CreatedCharacter { aituberId = "hero", gen = SavedGlb(false), rigged = SavedGlb(true) };
            // The awaiter is kept while the test drives the open modal through Type commands.
            var shown = RM_ModelTexturePaintModal.ShowAsync(character, default).GetAwaiter();
            // The modal is ready once the tree shows the label for the 4×4 px texture.
            Until(() => Type("tree").Contains("テクスチャ 4×4 px"));
            Engine.RunFrame();   // the preview camera takes its place
            // From the centre of the view, which falls between the legs, up the spine.
            const string SaveDisabled = "PaintSaveButton [Image, Button] (not interactable)";
            Assert.Contains(SaveDisabled, Type("tree"));
            Type("drag ViewportSurface 0 80");
            // One stroke is enough to make Save interactable.
            Assert.DoesNotContain(SaveDisabled, Type("tree"));
            Type("click PaintUndoButton");
            // There was a single stroke to undo, so Undo is disabled afterwards.
            Assert.Contains("PaintUndoButton [Image, Button] (not interactable)", Type("tree"));
            Type("click PaintRedoButton");
            // Redo puts the stroke back, after which there is nothing more to redo.
            Assert.Contains("PaintRedoButton [Image, Button] (not interactable)", Type("tree"));
            Type("click PaintSaveButton");
            Until(() => shown.IsCompleted);
            var result = shown.GetResult();
            Assert.Equal(RM_ModelTexturePaintModal.PaintModalAction.SavedPaint, result.Action);
            Assert.True(File.Exists(result.PaintedLocalGlbPath));
            // At least one cell of the UV grid is marked as painted.
            Assert.Contains(result.CombinedModifiedUvGrid, painted => painted);
            Assert.True(RM_GlbTextureReplacer.TryExtractImageSlots(result.PaintedLocalGlbPath, out var slots, out var error), error);
            Assert.True(RM_GlbTextureReplacer.TryExtractImageSlots(character.gen, out var before, out _));
            // The first image of the painted GLB differs from the first image of the unpainted
            // source GLB.
            Assert.NotEqual(before[0].ImageBytes, slots[0].ImageBytes);
        }

        [Fact]
        public void PaintModal_CancelsAtOnceWithoutChangesAndRestoresOnlyWithAnInitialModel()
        {
            Player.Program.Start("GlbViewer");
            // This record has no rigged file and no initial model URL.
            var character = new RM_MeshySave.CreatedCharacter { aituberId = "hero", gen = SavedGlb(false) };
            var shown = RM_ModelTexturePaintModal.ShowAsync(character, default).GetAwaiter();
            Until(() => Type("tree").Contains("テクスチャ 4×4 px"));
            // Without an initial model URL the restore button is disabled.
            Assert.Contains("PaintRestoreInitialButton [Image, Button] (not interactable)", Type("tree"));
            // With no changes made, Cancel ends the modal at once, with no confirmation.
            Type("click PaintCancelButton");
            Until(() => shown.IsCompleted);
            Assert.Equal(RM_ModelTexturePaintModal.PaintModalAction.Canceled, shown.GetResult().Action);

            // Once an initial model URL is set, restore becomes available but has to be confirmed.
            character.initialGeneratedGlbUrl = "https://example.invalid/generated.glb";
            shown = RM_ModelTexturePaintModal.ShowAsync(character, default).GetAwaiter();
            Until(() => Type("tree").Contains("テクスチャ 4×4 px"));
            Type("click PaintRestoreInitialButton", "click PaintConfirmAcceptButton");
            Until(() => shown.IsCompleted);
            Assert.Equal(RM_ModelTexturePaintModal.PaintModalAction.RequestRestoreInitial, shown.GetResult().Action);
        }
    }
}
