using System;
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using Exoa.Designer;
using Exoa.Designer.DataModel;
using Exoa.Events;
using StandIn;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Player.WiseFelineScene;

namespace Player
{
    /// <summary>The scenes of the model components that stand alone: the GLB viewer, the animation
    /// test, the Meshy samples and the home designer's runtime NavMesh.</summary>
    internal static class ModelScenes
    {
        /// <summary>The latest saved GLB (`click loadButton`), or one picked from disk (`pick path`, `click OpenGlb`).</summary>
        internal static void BuildGlbViewer()
        {
            MainCamera();
            var models = new GameObject("Models").transform;
            var canvas = Canvas();
            // Loaded models gather under one "Models" parent.
            WiseFelineScene.Set(Scenes.AddWithLinks<RM_LoadLatestSavedGlbButton>(UIObject("LoadLatest", canvas)), "spawnParent", models);
            var flow = Scenes.AddWithLinks<RM_SampleFlowController>(Button("OpenGlb", canvas).gameObject);
            WiseFelineScene.Set(flow, "spawnParent", models);
            // The OpenGlb button's own click runs the flow's local GLB pick and load.
            flow.GetComponent<Button>().onClick.AddListener(flow.OnClick_OpenLocalGlbAndLoad);
        }

        /// <summary>The animation test harness loads the latest GLB on start; `click applyButton` gives it a humanoid
        /// Animator with the scene's controller.</summary>
        internal static void BuildAnimationTest()
        {
            MainCamera();
            // The harness and the apply controller share one controller.
            var controller = AnimatorController("HumanoidLocomotion");
            var harness = Scenes.AddWithLinks<RM_MeshyAnimationTestHarness>(new GameObject("AnimationTest"));
            WiseFelineScene.Set(harness, "animatorController", controller);
            var apply = Scenes.AddWithLinks<RM_HumanoidApplyController>(UIObject("HumanoidApply", Canvas()));
            // Apply acts on the harness object, which holds the loaded GLB.
            WiseFelineScene.Set(apply, "targetRoot", harness.gameObject);
            WiseFelineScene.Set(apply, "controller", controller);
        }

        /// <summary>The Meshy samples: image to 3D on start and on `click GenerateFromImage` (the image from `pick`),
        /// and `click rigAndAnimateButton` on the latest GLB; Meshy's base URL is the scene's setting (MESHY_BASE_URL here), its key MESHY_API_KEY.</summary>
        internal static void BuildMeshySamples()
        {
            MainCamera();
            var settings = ScriptableObject.CreateInstance<RM_MeshySettings>();
            settings.baseUrl = Environment.GetEnvironmentVariable("MESHY_BASE_URL") is { Length: > 0 } url ? url : settings.baseUrl;
            var models = new GameObject("Models").transform;
            var canvas = Canvas();
            var endToEnd = Scenes.AddWithLinks<RM_MeshyEndToEndSample>(Button("GenerateFromImage", canvas).gameObject);
            // Both samples share one settings instance and one spawn parent.
            WiseFelineScene.Set(WiseFelineScene.Set(endToEnd, "settings", settings), "spawnParent", models);
            // Forget lets the click return without awaiting the generation; its exceptions go to
            // UniTask's unobserved-exception handling.
            endToEnd.GetComponent<Button>().onClick.AddListener(() => endToEnd.OnClick_GenerateFromImage().Forget());
            var rig = Scenes.AddWithLinks<RM_RigAndAnimateLatestButton>(UIObject("RigAndAnimateLatest", canvas));
            WiseFelineScene.Set(WiseFelineScene.Set(rig, "settings", settings), "spawnParent", models);
        }

        /// <summary>The LifeSim light demo with a saved character: the light demo loader gives the agents the latest
        /// saved GLB as their visual on start; once the room's NavMesh is built (`call RM_RuntimeNavMeshWorld.RebuildNow`)
        /// the need target resolver points them at the furniture it finds (`call RM_WiseFelineNeedTargetResolver.RefreshNeedTargets`).
        /// `click loadButton` loads the latest saved GLB and the WiseFeline bridge makes it an agent
        /// ("WiseFeline LifeSim/RuntimeMeshyLifeAgent") in a house of its own with a NavMesh.</summary>
        internal static void BuildLifeSimCharacter()
        {
            // The light scene must have created objects named Bed, WC, Refrigerator and TV.
            // GameObject.Find returns null for any missing one, and the parenting below then
            // throws.
            LifeSimLightScene.Build();
            // Unity's plane is 10 by 10 units, so scaling x and z by 2 gives a 20 by 20 floor.
            Part<Transform>("Floor", null, PrimitiveType.Plane, Vector3.zero).localScale = new Vector3(2f, 1f, 2f);
            foreach (var furniture in new[] { "Bed", "WC", "Refrigerator", "TV" })
                Part<Transform>(furniture + "Model", GameObject.Find(furniture).transform, PrimitiveType.Cube, new Vector3(0f, 0.5f, 0f));
            new GameObject("NavMeshWorld").AddComponent<RM_RuntimeNavMeshWorld>();
            new GameObject("LightDemoLoader").AddComponent<RM_WiseFelineLightDemoLoader>();
            new GameObject("NeedTargets").AddComponent<RM_WiseFelineNeedTargetResolver>();

            // The bridge's templates: a house with the four need markers on a floor, and a light demo agent.
            var prefabs = Prefabs();
            var house = Place("House", Vector3.zero, prefabs);
            Part<Transform>("HouseFloor", house.transform, PrimitiveType.Plane, Vector3.zero);
            // The four need markers sit at the corners of an 8 by 8 square around the house
            // origin.
            foreach (var (front, x, z) in new[] { ("BedFront", -4f, 4f), ("ToiletFront", 4f, 4f), ("FridgeFront", 4f, -4f), ("TvFront", -4f, -4f) })
                Place(front, new Vector3(x, 0f, z), house.transform);
            var bridge = new GameObject("LifeSimBridge").AddComponent<RM_WiseFelineLifeSimBridge>();
            Set(Set(bridge, "housePrefab", house), "agentPrefab", LifeSimLightScene.LightAgent(Place("LifeAgent", Vector3.zero, prefabs)).gameObject);
            Set(bridge, "loadSource", Scenes.AddWithLinks<RM_LoadLatestSavedGlbButton>(UIObject("LoadLatest", Canvas())));
            Set(bridge, "movementAnimatorController", AnimatorController("HumanoidLocomotion"));
        }

        /// <summary>An Exoa building (a floor of one room with a door, its roof and ceiling) with a visitor;
        /// `call RM_RuntimeNavMeshWorld.RebuildNow` builds its NavMesh; `click NewProject` opens the floor map popup.</summary>
        internal static void BuildHomeDesigner()
        {
            MainCamera();
            var building = new GameObject("Building");
            var floor = building.AddComponent<FloorController>();
            var grid = new GameObject("Grid").AddComponent<Exoa.Designer.Grid>();
            grid.transform.SetParent(building.transform, false);
            // The grid is scaled 10 in x and z, and y is left at 1.
            grid.transform.localScale = new Vector3(10f, 1f, 10f);
            // The door's normalized position (0.5, 0, 0.9) faces Vector3.forward.
            var door = new FloorMapItem { type = FloorMapItemType.Door, width = 1f, normalizedPositions = new List<Vector3> { new Vector3(0.5f, 0f, 0.9f) }, directions = new List<Vector3> { Vector3.forward } };
            // The level data holds one room and that door.
            floor.LevelData = new FloorMapLevel { spaces = new List<FloorMapItem> { new FloorMapItem { type = FloorMapItemType.Room }, door } };

            var room = Part<ProceduralRoom>("Room", building.transform, PrimitiveType.Plane, Vector3.zero);
            room.ceiling = Part<MeshFilter>("Ceiling", room.transform, PrimitiveType.Cube, new Vector3(0f, 3f, 0f));
            room.roomBox = Part<MeshFilter>("RoomBox", room.transform, PrimitiveType.Cube, new Vector3(0f, 1.5f, 0f));
            // The opening's mesh is placed at z 4, one unit up.
            var opening = Part<ProceduralOpening>("Door", building.transform, PrimitiveType.Cube, new Vector3(0f, 1f, 4f));
            opening.type = FloorMapItemType.Door;
            opening.width = 1f;
            opening.doorMf = opening.GetComponent<MeshFilter>();
            var roof = Part<ProceduralRoofTop>("Roof", building.transform, PrimitiveType.Cube, new Vector3(0f, 4f, 0f));
            roof.roofMf = roof.GetComponent<MeshFilter>();

            var visitor = Place("Visitor", new Vector3(2f, 5f, 2f));
            visitor.AddComponent<NavMeshAgent>();
            new GameObject("NavMeshWorld").AddComponent<RM_RuntimeNavMeshWorld>();

            var canvas = Canvas();
            // UI buttons receive no clicks without an EventSystem in the scene.
            new GameObject("EventSystem").AddComponent<EventSystem>();
            UIObject("FloorMapSelectorPopup", canvas).AddComponent<FloorMapSelectorPopup>();
            // With no listener on OnRequestButtonAction, the click does nothing.
            Button("NewProject", canvas).onClick.AddListener(() => GameEditorEvents.OnRequestButtonAction?.Invoke(GameEditorEvents.Action.NewProject, true));
        }

        /// <summary>
        /// CreatePrimitive already gives a MeshFilter, renderer and collider. T is taken from the
        /// primitive or added, and a null parent leaves the part at the scene root.
        /// </summary>
        private static T Part<T>(string name, Transform parent, PrimitiveType shape, Vector3 position) where T : Component
        {
            var part = GameObject.CreatePrimitive(shape);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            return part.GetComponent<T>() ?? part.AddComponent<T>();
        }

        private static Transform Canvas()
        {
            var canvas = new GameObject("Canvas", typeof(RectTransform));
            canvas.AddComponent<Canvas>();
            return canvas.transform;
        }

        private static GameObject UIObject(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        private static Button Button(string name, Transform parent) => UIObject(name, parent).AddComponent<Button>();
    }
}
