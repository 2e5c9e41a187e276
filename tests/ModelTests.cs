using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>GLB load and export, FBX without TriLib, humanoid rigs and motion, textures in GLBs, the VRM
    /// document, the LifeSim character and the home designer's NavMesh.</summary>
    public class ModelTests : BackendTest
    {
        /// <summary>
        /// Every call builds the same model, so two loads of it can be compared node by node,
        /// vertex by vertex and pixel by pixel.
        /// </summary>
        private static byte[] Glb(bool rigged) => Servers.Artefacts.Glb("hero", (200, 120, 90), 1.6f, rigged);

        /// <summary>A GLB saved where the app keeps its models.</summary>
        private static string SavedGlb(bool rigged)
        {
            // Every call overwrites this one file, so the latest call decides what the viewer and
            // the harness load. The humanoid test reloads it from the same path.
            var path = Path.Combine(Application.persistentDataPath, "meshy", "hero.glb");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Glb(rigged));
            return path;
        }

        private static GameObject Load(string path) => Await(RM_GltfRuntimeLoader.LoadLocalGlbAsync(path, null, default));

        /// <summary>The material's base-colour texture, under whichever name its shader has.</summary>
        private static Texture2D TextureOf(Renderer renderer) =>
            new[] { "baseColorTexture", "_BaseMap", "_MainTex" }.Select(p => renderer.sharedMaterial.GetTexture(p) as Texture2D).FirstOrDefault(t => t != null);

        private static T Await<T>(Task<T> task)
        {
            // Waiting on IsCompleted first means Result never blocks a frame. A faulted task
            // rethrows here as an AggregateException.
            Until(() => task.IsCompleted);
            return task.Result;
        }

        // The viewer loads the latest saved GLB: a mesh with its material and texture, under the scene's models.
        [Fact]
        public void GlbViewer_LoadsTheLatestSavedGlb()
        {
            Player.Program.Start("GlbViewer");
            SavedGlb(false);
            Type("click loadButton");
            var models = GameObject.Find("Models").transform;
            Until(() => models.childCount > 0);
            var renderer = models.GetComponentsInChildren<MeshRenderer>().First();
            Assert.True(renderer.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
            Assert.NotNull(TextureOf(renderer));
        }

        // A loaded GLB written back by the export bridge reads back with the same nodes, vertices and texture.
        [Fact]
        public void ExportBridge_WritesTheTreeBack()
        {
            Player.Program.Start("GlbViewer");
            var first = Load(SavedGlb(true));
            var copy = Path.Combine(DataFolder, "copy.glb");
            Assert.True(Await(RuntimeMeshy.ExportBridge.RM_GltfExportBridge.SaveGlbAsync(first, copy)));
            var second = Load(copy);

            // Skip(1) drops the root's own transform, so only the node tree is compared. The copy
            // must hold every node of the first load and may hold more.
            System.Collections.Generic.HashSet<string> Names(GameObject go) => go.GetComponentsInChildren<Transform>().Skip(1).Select(t => t.name).ToHashSet();
            Assert.Subset(Names(second), Names(first));
            Mesh MeshOf(GameObject go) => go.GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh;
            Assert.Equal(MeshOf(first).vertices.Length, MeshOf(second).vertices.Length);
            // The 1e-4 tolerance allows for float rounding through export and reload. Any moved
            // vertex still fails.
            Assert.All(MeshOf(first).vertices.Zip(MeshOf(second).vertices), p => Assert.True((p.First - p.Second).magnitude < 1e-4f));
            // Only the first pixel is compared, which is enough to catch a swapped or lost
            // texture.
            Color32 Pixel(GameObject go) => TextureOf(go.GetComponentInChildren<SkinnedMeshRenderer>()).GetPixels32()[0];
            Assert.Equal(Pixel(first), Pixel(second));
        }

        // Without TriLib the FBX loader says so and returns nothing (its callers fall back to GLB); an idle clip
        // is moved to another rig by bone name.
        [Fact]
        public void FbxWithoutTriLib_AndIdleClipsByBoneName()
        {
            Player.Program.Start("GlbViewer");
            var fbx = Path.Combine(DataFolder, "hero.fbx");
            File.WriteAllBytes(fbx, Servers.Artefacts.Fbx("hero"));
            Assert.False(RM_RuntimeFbxLoader.IsAvailable);
            Assert.Null(Await(RM_RuntimeFbxLoader.LoadModelAsync(fbx, null, default)));
            Assert.Contains("TriLib 2 が見つかりません", console.ToString());

            var source = Load(SavedGlb(true));
            var clip = new AnimationClip { legacy = true, name = "Idle" };
            var spinePath = "mixamorig:Spine";
            // Builds the spine's path relative to the root that carries the Animation, for example
            // "a/b/mixamorig:Spine". The root's own name is never part of it, because clip paths
            // start below the animated object.
            for (var bone = source.GetComponentsInChildren<Transform>().First(t => t.name == "mixamorig:Spine").parent; bone != source.transform; bone = bone.parent)
                spinePath = bone.name + "/" + spinePath;
            // Only z and w change: (0, 0, 0.5, 0.866) is a 60° turn about z, since sin 30° = 0.5
            // and cos 30° ≈ 0.866. The clip runs from identity to that turn over one second.
            foreach (var (channel, from, to) in new[] { ("z", 0f, 0.5f), ("w", 1f, 0.866f) })
            {
                var curve = new AnimationCurve();
                curve.AddKey(new Keyframe(0f, from));
                curve.AddKey(new Keyframe(1f, to));
                clip.SetCurve(spinePath, typeof(Transform), "localRotation." + channel, curve);
            }
            var animation = source.AddComponent<Animation>();
            animation.AddClip(clip, "Idle");

            var target = Load(SavedGlb(true));
            var rebound = RM_IdleBoneBinding.Rebind(clip, animation, target.transform);
            // Both rigs are sampled at the same half-second mark. The exact rotation doesn't
            // matter, only that the rebound clip drives the target's spine the same way.
            clip.SampleAnimation(source, 0.5f);
            rebound.SampleAnimation(target, 0.5f);
            Quaternion Spine(GameObject go) => go.GetComponentsInChildren<Transform>().First(t => t.name == "mixamorig:Spine").localRotation;
            Assert.True(Quaternion.Angle(Spine(source), Spine(target)) < 0.5f);
        }

        // The animation test loads the saved rig; applying the humanoid maps its Mixamo bones; the renamer gives
        // them Unity's humanoid names; a rig without a required bone is refused.
        [Fact]
        public void HumanoidRig_FromMixamoNames()
        {
            Player.Program.Start("AnimationTest");
            SavedGlb(true);
            Type("call RM_MeshyAnimationTestHarness.ReloadLatestGlb");
            var harness = GameObject.Find("AnimationTest");
            Until(() => harness.GetComponentInChildren<SkinnedMeshRenderer>() != null);
            Type("click applyButton");
            var animator = harness.GetComponent<Animator>();
            Assert.True(animator.avatar.isHuman);
            Assert.Equal("mixamorig:LeftArm", animator.GetBoneTransform(HumanBodyBones.LeftUpperArm).name);

            // This is the same file the harness just loaded, so the renamer sees the same Mixamo
            // bone names.
            var rig = Load(Path.Combine(Application.persistentDataPath, "meshy", "hero.glb"));
            var renamer = rig.AddComponent<RM_HumanoidBoneRenamer>();
            renamer.Configure(false, null, false);
            // At least 15 bones must get humanoid names, not just the one checked below.
            Assert.True(renamer.RenameBones(rig.transform) >= 15);
            Assert.NotNull(rig.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "LeftUpperArm"));

            // DestroyImmediate removes the hand at once; Destroy would wait for the end of the
            // frame and AttachAnimator would still find it. The name "LeftHand" only exists after
            // the renaming above.
            Object.DestroyImmediate(rig.GetComponentsInChildren<Transform>().First(t => t.name == "LeftHand").gameObject);
            Assert.ThrowsAny<System.Exception>(() => RM_RuntimeAnimationBinder.AttachAnimator(rig, null, false));
        }

        // A GLB's base-colour image is replaced in place and the GLB still loads, with the new pixels; the rig
        // stub's image is marked auxiliary.
        [Fact]
        public void TextureReplacement_KeepsTheGlbValid()
        {
            Player.Program.Start("GlbViewer");
            var path = SavedGlb(false);
            // The error text becomes the assertion message if extraction fails.
            Assert.True(RM_GlbTextureReplacer.TryExtractImageSlots(path, out var slots, out var error), error);
            var red = Servers.Artefacts.Png(8, 8, (255, 0, 0));
            var replaced = Path.Combine(DataFolder, "red.glb");
            // The dictionary is keyed by the image's index in the GLB, not by its position in the
            // slot list.
            RM_GlbTextureReplacer.ReplaceImagesToFile(path, replaced, new System.Collections.Generic.Dictionary<int, RM_GlbTextureReplacer.ReplacedImagePayload>
            {
                [slots[0].ImageIndex] = new RM_GlbTextureReplacer.ReplacedImagePayload(red),
            });
            var texture = TextureOf(Load(replaced).GetComponentInChildren<MeshRenderer>());
            // The replacement is a solid 8×8 red PNG, so any pixel of the reloaded texture must be
            // opaque red.
            Assert.Equal(new Color32(255, 0, 0, 255), texture.GetPixels32()[0]);
            Assert.True(RM_FaceProjectionSurface.IsAuxiliary("DUMMY_RIG_STUB_Body"));
            Assert.False(RM_FaceProjectionSurface.IsAuxiliary("Body"));
        }

        // A rig normalized for VRM (vrm_* bones) exported as a GLB becomes a VRM 1.0 document with its humanoid
        // bones, meta and author.
        [Fact]
        public void VrmDocument_FromAVrmNamedRig()
        {
            Player.Program.Start("GlbViewer");
            var rig = Load(SavedGlb(true));
            var owned = new System.Collections.Generic.List<Object>();
            var vrm = RM_VrmGeometry.Normalize(rig, new RM_MeshySave.CreatedCharacter { label = "ミミ" }, owned);
            var glb = Path.Combine(DataFolder, "vrm.glb");
            Assert.True(Await(RuntimeMeshy.ExportBridge.RM_GltfExportBridge.SaveGlbAsync(vrm, glb)));

            var document = RM_VrmDocument.Complete(File.ReadAllBytes(glb), "ミミ", "作者", new string[0]);
            // GLB layout: a 12-byte header, then the JSON chunk's length as a uint32 at offset 12,
            // its type at 16, and its text from offset 20.
            var json = JObject.Parse(System.Text.Encoding.UTF8.GetString(document, 20, (int)System.BitConverter.ToUInt32(document, 12)));
            var vrmc = json["extensions"]["VRMC_vrm"];
            Assert.NotNull(vrmc["humanoid"]["humanBones"]["hips"]);
            Assert.Equal("作者", (string)vrmc["meta"]["authors"][0]);
            // An author of only whitespace is rejected just like a missing one.
            Assert.Throws<System.ArgumentException>(() => RM_VrmDocument.Complete(File.ReadAllBytes(glb), "ミミ", " ", new string[0]));
        }

        // In the LifeSim, the agents take the saved character as their visual and, once the room has its NavMesh,
        // find the furniture for their needs.
        [Fact]
        public void LifeSimCharacter_TakesTheSavedModel_AndFindsTheFurniture()
        {
            // The model is saved before the scene starts, because this scene picks up the saved
            // character when it opens. The bridge test below saves afterwards and loads with the
            // button.
            SavedGlb(true);
            Player.Program.Start("LifeSimCharacter");
            Until(() => GameObject.Find("LightDemoAgent1").transform.Find("RuntimeMeshyVisual") != null);
            Type("call RM_RuntimeNavMeshWorld.RebuildNow", "call RM_WiseFelineNeedTargetResolver.RefreshNeedTargets");
            // Four furniture targets are expected, configured for the two demo agents.
            Assert.Equal(4, GameObject.Find("RuntimeWiseNeedTargets").transform.childCount);
            Assert.Equal(2, Object.FindObjectOfType<RM_WiseFelineNeedTargetResolver>().LastConfiguredAgentCount);
        }

        // The bridge makes the character loaded by the button an agent of the LifeSim's house: it gets the need
        // targets and the movement controller, and walks to one of them.
        [Fact]
        public void LifeSimBridge_TheLoadedCharacterBecomesAnAgent()
        {
            Player.Program.Start("LifeSimCharacter");
            SavedGlb(true);
            Type("click loadButton");
            Until(() => GameObject.Find("RuntimeMeshyLifeAgent") != null);
            var agent = GameObject.Find("WiseFeline LifeSim/RuntimeMeshyLifeAgent");
            var animator = agent.transform.Find("RuntimeVisual").GetComponentInChildren<Animator>();
            Assert.NotNull(animator.GetComponentInChildren<SkinnedMeshRenderer>());
            // The name must match the controller's parameter exactly as it is spelled.
            Assert.Equal("SpeedMultiplyer", animator.runtimeAnimatorController.parameters[0].name);
            Assert.Equal(GameObject.Find("BedFront"), agent.GetComponent<CylaLor.WiseFeline.BlackBoards.BlackBoard>().GetGameObject("Bed"));
            Type("wait 1");
            var fronts = new[] { "BedFront", "ToiletFront", "FridgeFront", "TvFront" }.Select(n => GameObject.Find(n).transform.position);
            // After one second the agent must be within 4.5 units of the nearest furniture front,
            // whichever one it chose.
            Assert.True(fronts.Min(f => Vector3.Distance(f, agent.transform.position)) < 4.5f);
        }

        // The home designer's NavMesh bridges the door and warps the visitor onto the floor; "new project" opens
        // the floor map popup unless the app suppresses it.
        [Fact]
        public void HomeDesigner_NavMeshAndFloorMapPopup()
        {
            Player.Program.Start("HomeDesigner");
            // The console prints the call's return value, so "= True" means the rebuild succeeded.
            Assert.Contains("= True", Type("call RM_RuntimeNavMeshWorld.RebuildNow"));
            var world = Object.FindObjectOfType<RM_RuntimeNavMeshWorld>();
            Assert.Equal((1, 1), (world.LastDoorwayBridgeCount, world.LastDoorwayLinkCount));
            Assert.True(GameObject.Find("Visitor").transform.position.y < 1f);

            // The flag is static, so it is set back before the second click, which checks that the
            // popup opens by default.
            TelreNix.Platform.RM_ExoaRuntimeOverrides.SuppressNewProjectPopup = true;
            Type("click NewProject");
            Assert.Equal(0f, GameObject.Find("FloorMapSelectorPopup").GetComponent<CanvasGroup>().alpha);
            TelreNix.Platform.RM_ExoaRuntimeOverrides.SuppressNewProjectPopup = false;
            Type("click NewProject");
            Assert.Equal(1f, GameObject.Find("FloorMapSelectorPopup").GetComponent<CanvasGroup>().alpha);
        }
    }
}
