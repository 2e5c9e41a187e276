using CylaLor.WiseFeline;
using CylaLor.WiseFeline.Remembrance;
using CylaLor.WiseFeline.Remembrance.Demo;
using TMPro;
using UnityEngine;
using static Player.WiseFelineScene;

namespace Player
{
    /// <summary>The NPC memories demo (part 005): the player NPC stands in NPC1's zone (keys 1, 2, 3 act on NPC1);
    /// NPC2 and NPC3 stand apart. Each NPC's zone is its trigger sphere; what they say floats above them.</summary>
    internal static class MemoriesDemoScene
    {
        internal static void Build()
        {
            MainCamera();
            var floatingText = Place("FloatingText", Vector3.zero, Prefabs());
            floatingText.AddComponent<TextMeshPro>();
            Npc("NPC1", new Vector3(3f, 0f, 0f), floatingText);
            Npc("NPC2", new Vector3(0f, 0f, 8f), floatingText);
            Npc("NPC3", new Vector3(8f, 0f, 8f), floatingText);
            Npc("Player", new Vector3(0f, 0f, 0f), floatingText).shouldExecutePlayerInput = true;
        }

        private static NPCBehavior Npc(string name, Vector3 position, GameObject textPrefab)
        {
            var go = Place(name, position);
            go.AddComponent<SphereCollider>().isTrigger = true;
            go.GetComponent<SphereCollider>().radius = 2f;
            go.AddComponent<Rigidbody>().isKinematic = true;
            go.AddComponent<MeshRenderer>();
            go.AddComponent<Memory>();
            go.AddComponent<NavmeshBasedAIMoement>();
            go.AddComponent<NPCZoneTrigger>();
            var npc = go.AddComponent<NPCBehavior>();
            npc.textPrefab = textPrefab;
            return npc;
        }
    }
}
