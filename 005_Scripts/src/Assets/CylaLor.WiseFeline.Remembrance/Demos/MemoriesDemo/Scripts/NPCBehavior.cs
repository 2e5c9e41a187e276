using System.Linq;
using CylaLor.WiseFeline.Remembrance;
using TMPro;
using UnityEngine;

namespace CylaLor.WiseFeline.Remembrance.Demo
{
    public enum MemoryType
    {
        /// <summary>
        /// MemoryData stores these values as ints, and they are cast back and compared as ints, so
        /// renumbering them changes the meaning of memories already recorded.
        /// </summary>
        GaveMeFood = 0, BoughtStuff = 1, TriedToDamageMe = 2, GiveProductForFree = 3, HappyToSeeyou = 4
    }
    public class NPCBehavior : MonoBehaviour, INPCZoneMessageReceiver
    {
        public GameObject textPrefab;

        public bool shouldExecutePlayerInput;
        
        //References
        Memory memory;
        GameObject activeAgent;
        private static NPCBehavior[] agents = null;
        int killCount;

        //////////////////// PRIVATE METHODS
        private void Awake()
        {
            memory = GetComponent<Memory>();
            memory.OnMemoryAdded += (mem) =>
            {
                if (mem.MemoryType == (int) MemoryType.TriedToDamageMe)
                {
                    // Only the NPC that was targeted turns gray. Witnesses just count the memory.
                    if (mem.Target == gameObject) GetComponent<Renderer>().material.color = Color.gray;
                    
                    // This counts every damage memory this NPC receives, including ones where it
                    // only watched. The count is never reset, so from the fifth one onward every
                    // new damage memory sends the NPC after the initiator again.
                    killCount++;
                    
                    if (killCount >= 5)
                    {
                        ShowText("Let's kill this guy!!!", Color.red);
                        // This cast works because ExecuteAction always sets the acting GameObject
                        // as the initiator.
                        GetComponent<IAIMovement>().MoveToPosition(((GameObject)mem.Initiator).transform.position);
                    }
                }
            };
            
            memory.OnMemoriesForgotten += (mems) =>
            {
                foreach (var mem in mems)
                {
                    if (mem.MemoryType == (int) MemoryType.TriedToDamageMe)
                    {
                        // Any forgotten damage memory restores the color, including one this NPC
                        // only witnessed.
                        GetComponent<Renderer>().material.color = Color.white;
                        ShowText("Let's not live scared, every day :)", Color.yellow);
                    }
                }
            };
            
            // The array is cached once, on the first Awake, and shared by every NPC. It holds only
            // the NPCBehavior objects that are active at that moment, so NPCs that appear later
            // never receive broadcast memories.
            if (agents is null) agents = FindObjectsOfType<NPCBehavior>();
        }

        void OnDestroy()
        {
            // Destroying any single NPC clears the shared cache, so the next Awake refills it.
            agents = null;
        }

        /// <summary>
        /// Called when another entity has entered our Zone.
        /// Try to find if the entity has a memory that we can use to execute an action.
        /// Else, we just execute a random action.
        /// </summary>
        public void OnOtherEnteredZone(GameObject other)
        {
            if (memory.GetClosestMemoryToTime(other, Time.time) is { } mem)
            {
                switch ((MemoryType) mem.MemoryType)
                {
                    case MemoryType.TriedToDamageMe: 
                        ExecuteAction(MemoryType.TriedToDamageMe, "I'll kill you!", other, Color.white);
                        break;
                    case MemoryType.GaveMeFood: 
                        // The other entity stores the reply type, not the type that was remembered
                        // here.
                        ExecuteAction(MemoryType.GiveProductForFree, "You've been good to me. This gift is for you!", other, Color.white);
                        break;
                    case MemoryType.BoughtStuff:
                        ExecuteAction(MemoryType.HappyToSeeyou, "Good to see customers back!", other, Color.white);
                        break;
                    default: break;
                }
                // Once any memory is found, the default greeting is skipped. Memory types with no
                // case here get no reaction at all.
                return;
            }
        
            ExecuteAction(MemoryType.HappyToSeeyou, "Good to see young lad! You should be new around here.", other, Color.white);
        }
        
        public void OnOtherLeftZone(GameObject other)
        {
            // do nothing.
        }
        
        //////////////////// PUBLIC METHODS
        
        /// <summary>
        /// Adds a memory to the other entity with the specific parameters.
        /// Shows text.
        /// Adds a memory to all other agents so that they can react to it too.
        /// </summary>
        public void ExecuteAction(MemoryType type, string text, GameObject other, Color textColor)
        {
            //Add memory to other.
            var memory = new MemoryData((int)type, Time.time, 20.0f, transform.position, null, gameObject, other);
            
            //Execute action
            ShowText(text, textColor);

            if (other.TryGetComponent<Memory>(out var otComp))
            {
                otComp.AddMemory(memory);
            }
            
            //Add memory to all agents but this agent and the one that the action was executed on.
            if (type == MemoryType.TriedToDamageMe)
            {
                // The target is skipped, and so is any player-input agent. The acting NPC is
                // included unless it is the input agent.
                foreach (var npc in agents)
                {
                    if (npc.gameObject == other) continue;

                    if (npc.TryGetComponent<NPCBehavior>(out var npcBehavior) && !npcBehavior.shouldExecutePlayerInput)
                    {
                        npcBehavior.GetComponent<Memory>().AddMemory(memory);
                    }
                }
            }

            memory.End(Time.time);
        }
        
        /// <summary>
        /// Instantiates text prefab to show which action this agents took.
        /// </summary>
        void ShowText(string text, Color textColor)
        {
            // The random height between 0 and 2 units keeps texts shown in quick succession from
            // overlapping.
            GameObject t = Instantiate(textPrefab, transform.position + Vector3.up * (Random.value * 2.0f), Quaternion.identity);
            t.GetComponent<TextMeshPro>().text = text;
            t.GetComponent<TextMeshPro>().color = textColor;
        }

        //private method used to help us test scenarios in this demo
        void Update()
        {  
            if (shouldExecutePlayerInput && activeAgent != null) //this means that we are this agent and will receive input from the player
            {
                if (Input.GetKeyDown(KeyCode.Alpha1)) //will trigger a memory of an enemy
                {
                    ExecuteAction(MemoryType.TriedToDamageMe, "You should die", activeAgent, Color.cyan);
                }
                if (Input.GetKeyDown(KeyCode.Alpha2)) //will trigger a memory of a friend
                {
                    ExecuteAction(MemoryType.GaveMeFood, "You seem hungry, Eat this apple!", activeAgent, Color.cyan);  
                }
                if (Input.GetKeyDown(KeyCode.Alpha3)) //will trigger a memory of a customer
                {
                    ExecuteAction(MemoryType.BoughtStuff, "I'm buying this.", activeAgent ,Color.cyan);
                }
            }
        }
        
        void OnTriggerEnter(Collider other) //this is used to only set one npc as an input agent
        {
            if (shouldExecutePlayerInput) //only alter the active agent if this is the one that's the input agent
            {
                // This is never cleared, so the last collider that entered stays the target of
                // player actions.
                activeAgent = other.gameObject;
            }
        }
    }
}
