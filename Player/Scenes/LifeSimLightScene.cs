using CylaLor.UtilityAI.Actions;
using CylaLor.UtilityAI.Sample;
using CylaLor.WiseFeline.InfluenceMaps;
using CylaLor.WiseFeline.LifeSimLight;
using TMPro;
using UnityEngine;
using static Player.WiseFelineScene;

namespace Player
{
    /// <summary>The LifeSim light demo (part 002): LightDemoAgents go to the bed, WC, fridge or TV for their lowest need,
    /// an oak tree sows oaks on the "OakSpawner" influence map, the sun turns.</summary>
    internal static class LifeSimLightScene
    {
        internal static void Build()
        {
            MainCamera().gameObject.AddComponent<FlyCamera>();
            var clock = Place("Clock", Vector3.zero, new GameObject("Canvas").transform).AddComponent<TextMeshProUGUI>();
            var sun = new GameObject("Sun");
            sun.AddComponent<Light>();
            Set(sun.AddComponent<DayAndNightCycle>(), "textMeshPro", clock);

            var bed = Place("Bed", new Vector3(-6f, 0f, 6f));
            var wc = Place("WC", new Vector3(6f, 0f, 6f));
            var refrigerator = Place("Refrigerator", new Vector3(6f, 0f, -6f));
            var tv = Place("TV", new Vector3(-6f, 0f, -6f));
            for (var i = 0; i < 2; i++)
            {
                var agent = LightAgent(Place("LightDemoAgent" + (i + 1), new Vector3(2f * i, 0f, 0f)));
                Set(agent, "bedGameObject", bed);
                Set(agent, "wcGameObject", wc);
                Set(agent, "refrigeratorGameObject", refrigerator);
                Set(agent, "tvGameObject", tv);
            }

            // Fertile ground (0.5) on the northern half of a 20 x 20 m map.
            var map = Place("OakSpawner", new Vector3(-10f, 0f, -10f), new GameObject("InfluenceMaps", typeof(InfluenceMapCollection)).transform)
                .AddComponent<InfluenceMapComponentBase>();
            map.mapName = "OakSpawner";
            map.width = map.height = 20;
            map.values = new float[400];
            for (var cell = 200; cell < 400; cell++) map.values[cell] = 0.5f;
            var oakPrefab = Place("Oak", Vector3.zero, Prefabs());
            oakPrefab.AddComponent<MeshRenderer>();
            Set(Place("OakTree", new Vector3(0f, 0.2f, 4f)).AddComponent<OakTree>(), "oakPrefab", oakPrefab);
        }

        /// <summary>A LightDemoAgent that walks to the furniture of its lowest need.</summary>
        internal static LightDemoAgent LightAgent(GameObject go)
        {
            Agent(go, 3f, Use("Bed", "Energy"), Use("WC", "Bladder"), Use("Refrigerator", "Hunger"), Use("TV", "Entertainment"));
            return go.AddComponent<LightDemoAgent>();
        }

        /// <summary>Walks to the furniture the blackboard names, uses it for 2 s, and the need is met.</summary>
        private static MoveToBlackboardTarget Use(string furniture, string need)
        {
            var use = Action<MoveToBlackboardTarget>(1f, Need(need, 1f));
            use.name = "Use" + furniture;
            use.targetKey = furniture;
            use.changer = Raise(need, 1f, 2f, 0f);
            return use;
        }
    }
}
