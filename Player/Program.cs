/*
 * Runs the app's scenes from the command line: Main registers every scene, starts the chosen one,
 * then hands console input to a command loop. Start runs the RuntimeInitializeOnLoadMethod methods
 * found in Parts, grouped by phase, before and after the scene loads, then runs one frame. A Boot
 * start additionally drives the scene changes through to the home screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine;

namespace Player
{
    public static class Program
    {
        /// <summary>The program's assemblies, as the engine would load them.</summary>
        public static readonly Assembly[] Parts =
        {
            typeof(TriLibCore.DAE.Schema.glsl_newparam).Assembly,
            typeof(CylaLor.WiseFeline.Remembrance.MemoryData).Assembly,
            typeof(CylaLor.UtilityAI.Sample.LifeSimDemoManager).Assembly,
            typeof(CylaLor.UtilityAI.Sample.PlayWithBlackboard).Assembly,
            typeof(CylaLor.WiseFeline.Remembrance.Demo.NPCBehavior).Assembly,
            typeof(BTL_BattleController).Assembly,
        };

        public static int Main(string[] args)
        {
            RegisterScenes();
            // With no argument the first registered name is used; an unknown name prints the
            // registered list and exits with code 2 before anything starts.
            var scene = args.Length > 0 ? args[0] : Scenes.Names[0];
            if (!Scenes.Names.Contains(scene))
            {
                System.Console.Error.WriteLine($"no scene '{scene}'; scenes in the build: {string.Join(", ", Scenes.Names)}");
                return 2;
            }
            Start(scene);
            System.Console.WriteLine($"scene {scene} loaded; commands: call, click, drag, type, key, pick, wait, frames, tree, quit");
            // Main returns 0 only after the command loop returns.
            StandIn.Terminal.Run(System.Console.In, System.Console.Out);
            return 0;
        }

        /// <summary>The scenes in the build, in build order; the first is the one the program starts with.</summary>
        public static void RegisterScenes()
        {
            // Registration order sets Scenes.Names, so keeping Boot first keeps it the default
            // start scene.
            Scenes.Register("Boot", AppScenes.BuildBoot);
            Scenes.Register("Share", AppScenes.BuildShare);
            Scenes.Register("VTuberHome", AppScenes.BuildHome);
            Scenes.Register("VTuberStreamingRuntime", StreamingScene.Build);
            Scenes.Register("LifeSim", LifeSimScene.Build);
            Scenes.Register("LifeSimLight", LifeSimLightScene.Build);
            Scenes.Register("BlackboardDemo", BlackboardDemoScene.Build);
            Scenes.Register("MemoriesDemo", MemoriesDemoScene.Build);
            Scenes.Register("BattleSandbox", BattleSandboxScene.Build);
            Scenes.Register("Dungeon", DungeonScene.Build);
            Scenes.Register("GlbViewer", ModelScenes.BuildGlbViewer);
            Scenes.Register("AnimationTest", ModelScenes.BuildAnimationTest);
            Scenes.Register("MeshySamples", ModelScenes.BuildMeshySamples);
            Scenes.Register("LifeSimCharacter", ModelScenes.BuildLifeSimCharacter);
            Scenes.Register("HomeDesigner", ModelScenes.BuildHomeDesigner);
            Scenes.Register("VTuberModelCreate", CreateScene.Build);
            Scenes.Register("MeshyPrototype", PrototypeScene.Build);
        }

        /// <summary>Starts as the engine does: the initializers before the scene load, the scene, the initializers
        /// after it, then the first frame.</summary>
        public static void Start(string scene)
        {
            // Phases run in the order listed, each running all its initializers before the next
            // phase begins.
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
            Engine.LoadSceneNow(scene);
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
            Engine.RunFrame();
            // Only the Boot scene is followed through to the home screen; other scenes stay as
            // loaded.
            if (scene == "Boot") OpenHome();
        }

        /// <summary>Once the boot object has loaded Share, the app opens its home screen, changing scenes as it does.</summary>
        private static void OpenHome()
        {
            // Waits until the scene manager exists and reports Share loaded, then asks for
            // VTuberHome and waits until that scene reports loaded.
            Engine.RunUntil(() => Co_SceneManager.Instance != null && Co_SceneManager.Instance.IsShareLoaded(), 5f);
            Co_SceneManager.Instance.ChangeScene(Co_SceneManager.SceneName.VTuberHome);
            Engine.RunUntil(() => Co_SceneManager.Instance.IsLoaded(Co_SceneManager.SceneName.VTuberHome), 5f);
        }

        private static void RunInitializers(params RuntimeInitializeLoadType[] phases)
        {
            // Scans every static method, public or not, declared on each type in the Parts
            // assemblies and keeps those carrying RuntimeInitializeOnLoadMethod; the list is
            // rebuilt on each call.
            var methods = Parts.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.attribute != null)
                .ToList();
            foreach (var phase in phases)
            {
                // Within one phase methods run in the order reflection returned them, and each is
                // invoked with no arguments.
                foreach (var (method, _) in methods.Where(x => x.attribute.loadType == phase)) method.Invoke(null, null);
            }
        }
    }
}
