/*
 * Builds the LifeSim demo in code. First come the fly camera, the manager, and a canvas holding
 * the clock, the selected-agent menu, one button per game speed and a camera-mode button. Then
 * come three cats, a human, a mice home that breeds from a mouse prefab, and a car with its route.
 * Every agent goes through Animal, which gives each one the same clickable components and the
 * action list its builder made. The cat and the human build seeking and companionship actions the
 * same way, while their other actions differ.
 */
using System;
using CylaLor.UtilityAI.Sample;
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.LifeSimLight;
using CylaLor.WiseFeline.SmartObjects;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using static Player.WiseFelineScene;

namespace Player
{
    /// <summary>The LifeSim demo (part 002): cats that hunt the mice of the mice home and seek each other's company,
    /// a human who keeps company with cats and drives the car from 08:00, the day and night clock, the selected
    /// agent's panel, the game speed buttons and the camera mode button.</summary>
    internal static class LifeSimScene
    {
        internal static void Build()
        {
            var camera = MainCamera().gameObject;
            camera.AddComponent<FlyCamera>();
            // CameraFollow is added disabled, so only the fly camera moves the view when the scene
            // starts.
            camera.AddComponent<CameraFollow>().enabled = false;
            var manager = new GameObject("LifeSimDemoManager").AddComponent<LifeSimDemoManager>();

            var canvas = new GameObject("Canvas").transform;
            var clock = Place("Clock", Vector3.zero, canvas).AddComponent<TextMeshProUGUI>();
            var sun = new GameObject("Sun");
            sun.AddComponent<Light>();
            // Set returns the component it was given, which lets the calls chain. The clock starts
            // at hour 7, an hour before the human's drive window opens at 8.
            Set(Set(sun.AddComponent<DayAndNightCycle>(), "textMeshPro", clock), "StartHour", 7);
            var menu = Place("UIMenu", Vector3.zero, canvas).AddComponent<UIMenu>();
            Set(menu, "selectedAgentText", Place("SelectedAgent", Vector3.zero, menu.transform).AddComponent<Text>());
            // Enum.GetValues yields every GameSpeed value. Each value gets one button, named after
            // it, whose GameSpeedButton holds that value.
            foreach (LifeSimDemoManager.GameSpeed speed in Enum.GetValues(typeof(LifeSimDemoManager.GameSpeed)))
            {
                var button = Place(speed.ToString(), Vector3.zero, canvas);
                button.AddComponent<Button>();
                Set(button.AddComponent<GameSpeedButton>(), "gameSpeed", speed);
            }
            // The listener is bound to this manager instance, so the button only works while that
            // manager exists.
            Place("CameraMode", Vector3.zero, canvas).AddComponent<Button>().onClick.AddListener(manager.ToggleCameraMode);

            // With i from 0 to 2, the cats stand at x = -4, 0 and 4, all at z = -6.
            for (var i = 0; i < 3; i++) Cat("Cat" + (i + 1), new Vector3(-4f + 4f * i, 0f, -6f));
            Human("Human", new Vector3(-4f, 0f, 4f));
            // The mouse is built first, under the prefabs parent, so that the mice home can
            // receive its MouseAgent as the prefab it breeds.
            MiceHome(new Vector3(8f, 0f, 8f), Mouse(Prefabs()));
            Car(new Vector3(-10f, 0f, 0f));
        }

        /// <summary>What every LifeSim agent has: a collider to be clicked, its blackboard, Brain and NavMeshAgent,
        /// the selected indicator (off) and a white trail.</summary>
        private static GameObject Animal(string name, string tag, Vector3 position, Transform parent, float speed, params ActionBase[] actions)
        {
            var go = Place(name, position, parent, tag);
            go.AddComponent<SphereCollider>();
            Agent(go, speed, actions);
            // This relies on AddWithLinks having created a child named IndicatorRenderer.
            // Transform.Find returns null when there is none, and this line would then throw.
            Scenes.AddWithLinks<SelectedIndicator>(go).transform.Find("IndicatorRenderer").GetComponent<MeshRenderer>().enabled = false;
            Place("Trail", position, go.transform).AddComponent<TrailRenderer>();
            return go;
        }

        private static void Cat(string name, Vector3 position)
        {
            // Hunt and eat share the same considerations. Eat differs in its larger first argument
            // (1.5 against 1) and in its changer, which raises Hunger by 0.5.
            var hunt = Action<HuntingMouseAction>(1f, Need("Hunger", 0.5f), IsNot("Waiting"), IsNot("Companionship"));
            hunt.includedTags = new[] { "Mouse" };
            var eat = Action<EatMouseAction>(1.5f, Need("Hunger", 0.5f), IsNot("Waiting"), IsNot("Companionship"));
            eat.includedTags = new[] { "Mouse" };
            eat.changer = Raise("Hunger", 0.5f, 0f, 0f);
            // The cat's seek sets no includedTags. The cat is instead given SeekingCatTag on its
            // CatAgent below, whereas the human's seek uses includedTags.
            var seek = Action<SeekingCatAction>(1f, Consideration<IsCatFreeConsideration>(), Need("Emotion", 0.5f), IsNot("Waiting"), IsNot("Companionship"));
            var company = Action<CatCompanionshipAction>(2f, Is("Companionship"), Need("Emotion", 0.9f));
            company.changer = Raise("Emotion", 0.1f, 1f, 1f);
            var cat = Animal(name, "Cat", position, null, 3.5f, hunt, eat, seek, company);
            cat.AddComponent<CatAgent>().SeekingCatTag = new[] { "Cat" };
        }

        private static void Human(string name, Vector3 position)
        {
            var drive = Action<DriveAction>(1f, Consideration<TimeOfDay>(), IsNot("Companionship"));
            drive.includedTags = new[] { "Car" };
            // The index relies on Consideration<TimeOfDay>() being the first consideration passed
            // to Action. If the arguments are reordered, this cast fails.
            var timeOfDay = (TimeOfDay)drive.considerations[0];
            timeOfDay.MinAcceptableHourRange = 8;
            // The window ends at the drive action's own endDrivingTime, so the two values cannot
            // drift apart.
            timeOfDay.MaxAcceptableHourRange = drive.endDrivingTime;
            var seek = Action<SeekingCatAction>(1f, Consideration<IsCatFreeConsideration>(), Need("Entertainment", 0.5f), IsNot("Companionship"));
            seek.includedTags = new[] { "Cat" };
            var company = Action<CatCompanionshipAction>(2f, Is("Companionship"), Need("Entertainment", 0.9f));
            company.changer = Raise("Entertainment", 0.1f, 1f, 1f);
            var human = Animal(name, "Human", position, null, 3f, drive, seek, company);
            // The humanMesh child found below must come from AddWithLinks<HumanAgent>. If it is
            // missing, Find returns null and the next line throws.
            Set(Scenes.AddWithLinks<HumanAgent>(human), "job", 1);
            human.transform.Find("humanMesh").gameObject.AddComponent<MeshRenderer>();
        }

        /// <summary>The mouse prefab: it runs home when the home has a free slot.</summary>
        private static MouseAgent Mouse(Transform prefabs)
        {
            // The prefab's only action is going home, scored solely by whether the home has a free
            // slot.
            var mouse = Animal("Mouse", "Mouse", Vector3.zero, prefabs, 2f, Action<BackToHomeAction>(1f, Consideration<MiceHomeHasFreeSlot>()));
            return mouse.AddComponent<MouseAgent>();
        }

        private static void MiceHome(Vector3 position, MouseAgent mousePrefab)
        {
            var home = Place("MiceHome", position, tag: "MiceHome");
            // The four slots sit 1 m off the home on both x and z, one at each corner of a 2 × 2 m
            // square.
            home.AddComponent<SmartObject>().slotPositions = new[]
            {
                new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(-1f, 0f, 1f), new Vector3(1f, 0f, 1f),
            };
            Set(home.AddComponent<MouseBreedingBehavior>(), "mousePrefab", mousePrefab);
        }

        /// <summary>The car: a smart object with one seat; its route goes to two waypoints and back to its park.</summary>
        private static void Car(Vector3 position)
        {
            var car = Place("Car", position, tag: "Car");
            // One slot, 2 m along x, so the car takes a single occupant.
            car.AddComponent<SmartObject>().slotPositions = new[] { new Vector3(2f, 0f, 0f) };
            car.AddComponent<NavMeshAgent>().speed = 6f;
            var behaviour = car.AddComponent<CarBehavior>();
            // With the car at (-10, 0, 0), the park is at (-10, 0, 0), waypoint 1 at (-10, 0, 30)
            // and waypoint 2 at (20, 0, 30).
            Set(behaviour, "parkPosition", Place("CarPark", position));
            Set(behaviour, "firstPosition", Place("CarWaypoint1", position + new Vector3(0f, 0f, 30f)));
            Set(behaviour, "secondPosition", Place("CarWaypoint2", position + new Vector3(30f, 0f, 30f)));
        }
    }
}
