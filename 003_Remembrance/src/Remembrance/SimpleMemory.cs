/*
 * Stores MemoryData records in two fixed-size circular containers, a normal one and an everlasting
 * one, and answers lookups over both. AddMemory puts a memory into one container and updates three
 * indexes that map an action id, action type or target to the latest memory with that key. An
 * index entry is dropped when the container hands that same memory back. The end-time lookups read
 * those indexes, while the closest-to-time queries ask each container separately and pick between
 * the two answers. Awake must run before any other call, since it builds both containers from the
 * count fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace CylaLor.WiseFeline.Remembrance {

    public class SimpleMemory : MonoBehaviour {
        
        /// <summary>
        /// Capacity of the normal container. It is read only in Awake, so changing it later does
        /// not resize anything.
        /// </summary>
        public int normalMemoriesCount = 100; 
        
        public CircularMemoryContainer<MemoryData> memories;
        public CircularMemoryContainer<MemoryData> everLastingMemories;
        /// <summary>
        /// With the default of 0, a memory added as everlasting is stored in no container, though
        /// AddMemory still indexes it and records it as the last memory.
        /// </summary>
        public int everLastingMemoriesCount = 0;

        /// <summary>
        /// The most recently added memory of either kind, used by GetCurrentActionRuntime.
        /// </summary>
        private MemoryData lastMemory;

        /// <summary>
        /// Each of the three indexes maps a key to the last memory added with that key, so a later
        /// memory with the same key overwrites the entry.
        /// </summary>
        private readonly Dictionary<string, MemoryData> latestActionIdMemory = new Dictionary<string, MemoryData>();
        private readonly Dictionary<Type, MemoryData> latestActionTypeMemory = new Dictionary<Type, MemoryData>();
        private readonly Dictionary<UnityEngine.Object, MemoryData> latestTargetMemory = new Dictionary<UnityEngine.Object, MemoryData>();
        
        private void Awake() {
            // Capacities are taken here once. AddMemory and every query use these containers, so
            // calling them before Awake throws a NullReferenceException.
            memories = new CircularMemoryContainer<MemoryData>(normalMemoriesCount);
            everLastingMemories = new CircularMemoryContainer<MemoryData>(everLastingMemoriesCount);
        }

        public void AddMemory(MemoryData memory, bool isEverLasting = false) {

            MemoryData oldMemory = null;
            
            // Only one branch runs, so oldMemory stays null for an everlasting memory when
            // everLastingMemoriesCount is 0.
            if (isEverLasting == false) {
                oldMemory = memories.AddMemory(memory);
            } else if (everLastingMemoriesCount > 0) {
                oldMemory = everLastingMemories.AddMemory(memory);
            }

            // Set regardless of which container, if any, received the memory.
            lastMemory = memory;
            
            // A memory with a null or empty id, a null type or a null target is left out of the
            // matching index.
            if (string.IsNullOrEmpty(memory.ActionId) == false)
                latestActionIdMemory[memory.ActionId] = memory;

            if (memory.ActionType != null) {
                latestActionTypeMemory[memory.ActionType] = memory;
            }
            
            if (memory.Target != null) {
                latestTargetMemory[memory.Target] = memory;
            }

            // A memory handed back by the container loses an index entry only where that entry
            // still points to that very instance. For example, if memory A with id x comes back
            // after memory B with id x was added, the id x entry keeps B.
            if (oldMemory != null)
            {
                if (string.IsNullOrEmpty(oldMemory.ActionId) == false && latestActionIdMemory.TryGetValue(oldMemory.ActionId, out var latestById) && latestById == oldMemory)
                {
                    latestActionIdMemory.Remove(oldMemory.ActionId);
                }

                if (oldMemory.ActionType != null && latestActionTypeMemory.TryGetValue(oldMemory.ActionType, out var latestByType) && latestByType == oldMemory)
                {
                    latestActionTypeMemory.Remove(oldMemory.ActionType);
                }

                if (oldMemory.Target != null && latestTargetMemory.TryGetValue(oldMemory.Target, out var latestByTarget) && latestByTarget == oldMemory)
                {
                    latestTargetMemory.Remove(oldMemory.Target);
                }
                
            }
            
        }
        
        /// <summary>
        /// Returns the end time of the latest memory with this id, which is 0 if that memory has
        /// not ended. Returns -999 if no memory with the id is indexed.
        /// </summary>
        public float FindMostRecentMemoryEndTime(string guid) {
            return latestActionIdMemory.TryGetValue(guid, out var memory) ? memory.EndTime : -999;
        }
        
        /// <summary>
        /// Same as the id lookup, but keyed by action type.
        /// </summary>
        public float FindMostRecentMemoryEndTime(Type type) {
            return latestActionTypeMemory.TryGetValue(type, out var memory) ? memory.EndTime : -999;
        }
        
        /// <summary>
        /// If either the target index or the id index lacks the key, this returns -999 without
        /// scanning. Otherwise both containers are scanned, and the largest EndTime among memories
        /// matching both the target and the id wins. For example, matches ending at 3 and 8 give 8,
        /// and -999 is returned if none match.
        /// </summary>
        public float FindMostRecentMemoryEndTime(string guid, UnityEngine.Object target) {

            if (latestTargetMemory.ContainsKey(target) == false) {
                return -999;
            }

            if (latestActionIdMemory.ContainsKey(guid) == false) {
                return -999;
            }

            var endTime = -999f;
            var normalMemories = memories.GetAllMemories();
            var everLastingMem = everLastingMemories.GetAllMemories();
            
            // Target is checked for null first, so memories without a target are skipped instead
            // of compared.
            foreach (var memory in normalMemories) {
                if(memory.Target != null && memory.Target.Equals(target) && memory.ActionId == guid && memory.EndTime > endTime)
                    endTime = memory.EndTime;
            }
            
            foreach (var memory in everLastingMem) {
                if(memory.Target != null && memory.Target.Equals(target) && memory.ActionId == guid && memory.EndTime > endTime)
                    endTime = memory.EndTime;
            }
            
            return endTime;
        }

        /// <summary>
        /// Returns the StartTime of the last added memory, or -999 before any memory has been
        /// added.
        /// </summary>
        public float GetCurrentActionRuntime() {  
            return lastMemory == null ? -999 : lastMemory.StartTime;
        }
        
        /// <summary>
        /// Each container returns its own candidate. When both do, the one with the smaller value
        /// of time minus StartTime wins, which is the later start, and a tie goes to the
        /// everlasting one. For example, at time 10 a normal start of 7 (gap 3) beats an
        /// everlasting start of 4 (gap 6).
        /// </summary>
        public MemoryData GetClosestMemoryToTime(float time) {
            
            var normalMemory = memories.GetClosestMemoryToTime(time);
            var everLastingMemory = everLastingMemories.GetClosestMemoryToTime(time);
                
            if (normalMemory == null && everLastingMemory == null)
                return null;

            if (everLastingMemory == null)
                return normalMemory;
            
            if (normalMemory == null)
                return everLastingMemory;

            return time - normalMemory.StartTime < time - everLastingMemory.StartTime ? normalMemory : everLastingMemory;
        }
        
        /// <summary>
        /// Same choice between the two containers as above, with pred applied inside each
        /// container.
        /// </summary>
        public MemoryData GetClosestMemoryToTime(Predicate<MemoryData> pred, float time) {
            
            var normalMemory = memories.GetClosestMemoryToTime(pred, time);
            var everLastingMemory = everLastingMemories.GetClosestMemoryToTime(pred, time);
                
            if (normalMemory == null && everLastingMemory == null)
                return null;

            if (everLastingMemory == null)
                return normalMemory;
            
            if (normalMemory == null)
                return everLastingMemory;

            return time - normalMemory.StartTime < time - everLastingMemory.StartTime ? normalMemory : everLastingMemory;
        }

        public MemoryData GetClosestMemoryToTime(Type type, float time) {
            
            var normalMemory = memories.GetClosestMemoryToTime(type, time);
            var everLastingMemory = everLastingMemories.GetClosestMemoryToTime(type, time);
                
            if (normalMemory == null && everLastingMemory == null)
                return null;

            if (everLastingMemory == null)
                return normalMemory;
            
            if (normalMemory == null)
                return everLastingMemory;

            return time - normalMemory.StartTime < time - everLastingMemory.StartTime ? normalMemory : everLastingMemory;
        }
        
        /// <summary>
        /// This overload and those below differ only in the filters passed to the containers. The
        /// rule for choosing between the two candidates is unchanged.
        /// </summary>
        public MemoryData GetClosestMemoryToTime(Type type, UnityEngine.Object target, float time) {
            
            var normalMemory = memories.GetClosestMemoryToTime(type, target, time);
            var everLastingMemory = everLastingMemories.GetClosestMemoryToTime(type, target, time);
                
            if (normalMemory == null && everLastingMemory == null)
                return null;

            if (everLastingMemory == null)
                return normalMemory;
            
            if (normalMemory == null)
                return everLastingMemory;

            return time - normalMemory.StartTime < time - everLastingMemory.StartTime ? normalMemory : everLastingMemory;
        }
        
        public MemoryData GetClosestMemoryToTime(Type type, UnityEngine.Object initiator, UnityEngine.Object target, float time) {
            
            var normalMemory = memories.GetClosestMemoryToTime(type, initiator, target, time);
            var everLastingMemory = everLastingMemories.GetClosestMemoryToTime(type, initiator, target, time);
                
            if (normalMemory == null && everLastingMemory == null)
                return null;

            if (everLastingMemory == null)
                return normalMemory;
            
            if (normalMemory == null)
                return everLastingMemory;

            return time - normalMemory.StartTime < time - everLastingMemory.StartTime ? normalMemory : everLastingMemory;
        }
        
        public MemoryData GetClosestMemoryToTime(UnityEngine.Object initiator, float time) {
            
            var normalMemory = memories.GetClosestMemoryToTime(initiator, time);
            var everLastingMemory = everLastingMemories.GetClosestMemoryToTime(initiator, time);
                
            if (normalMemory == null && everLastingMemory == null)
                return null;

            if (everLastingMemory == null)
                return normalMemory;
            
            if (normalMemory == null)
                return everLastingMemory;

            return time - normalMemory.StartTime < time - everLastingMemory.StartTime ? normalMemory : everLastingMemory;
        }
        
        public MemoryData GetClosestMemoryToTime(UnityEngine.Object initiator, UnityEngine.Object target, float time) {
            
            var normalMemory = memories.GetClosestMemoryToTime(initiator, target, time);
            var everLastingMemory = everLastingMemories.GetClosestMemoryToTime(initiator, target, time);
                
            if (normalMemory == null && everLastingMemory == null)
                return null;

            if (everLastingMemory == null)
                return normalMemory;
            
            if (normalMemory == null)
                return everLastingMemory;

            return time - normalMemory.StartTime < time - everLastingMemory.StartTime ? normalMemory : everLastingMemory;
        }
        
        public MemoryData GetClosestMemoryToTime(string actionId, float time) {
            
            var normalMemory = memories.GetClosestMemoryToTime(actionId, time);
            var everLastingMemory = everLastingMemories.GetClosestMemoryToTime(actionId, time);
                
            if (normalMemory == null && everLastingMemory == null)
                return null;

            if (everLastingMemory == null)
                return normalMemory;
            
            if (normalMemory == null)
                return everLastingMemory;

            return time - normalMemory.StartTime < time - everLastingMemory.StartTime ? normalMemory : everLastingMemory;
        }
        
        public MemoryData GetClosestMemoryToTime(string actionId, UnityEngine.Object target, float time) {
            
            var normalMemory = memories.GetClosestMemoryToTime(actionId, target, time);
            var everLastingMemory = everLastingMemories.GetClosestMemoryToTime(actionId, target, time);
                
            if (normalMemory == null && everLastingMemory == null)
                return null;

            if (everLastingMemory == null)
                return normalMemory;
            
            if (normalMemory == null)
                return everLastingMemory;

            return time - normalMemory.StartTime < time - everLastingMemory.StartTime ? normalMemory : everLastingMemory;
        }

        /// <summary>
        /// Returns the container's queue as the container gives it, without the everlasting
        /// memories.
        /// </summary>
        public Queue<MemoryData> GetAllNormalMemories() {
            return memories.GetAllMemories();
        }
        
        public Queue<MemoryData> GetAllEverLastingMemories() {
            return everLastingMemories.GetAllMemories();
        }
        
        public List<MemoryData> GetNormalMemoriesByFilter(Predicate<MemoryData> pred) {
            return memories.GetMemoriesByFilter(pred);
        }
        
        public List<MemoryData> GetEverLastingMemoriesByFilter(Predicate<MemoryData> pred) {
            return everLastingMemories.GetMemoriesByFilter(pred);
        }
        
        /// <summary>
        /// Runs pred over each container separately and keeps the two result lists apart.
        /// </summary>
        public (List<MemoryData> normal, List<MemoryData> everlasting) GetAllMemoriesByFilter(Predicate<MemoryData> pred) {
            return new ValueTuple<List<MemoryData>, List<MemoryData>>(memories.GetMemoriesByFilter(pred), everLastingMemories.GetMemoriesByFilter(pred));
        }
        
        public (Queue<MemoryData> normal, Queue<MemoryData> everlasting) GetAllMemories() {
            return new ValueTuple<Queue<MemoryData>, Queue<MemoryData>>(memories.GetAllMemories(), everLastingMemories.GetAllMemories());
        }
        
        /// <summary>
        /// Builds a new queue holding every everlasting memory first, then every normal one, each
        /// group in the order its container returns them.
        /// </summary>
        public Queue<MemoryData> CreateAndGetListOfAllMemories() {
                
            var everlastingMemories = everLastingMemories.GetAllMemories();
            var normalMemories = memories.GetAllMemories();
            var tempMemories = new Queue<MemoryData>();

            foreach (var memory in everlastingMemories) {
                tempMemories.Enqueue(memory);
            }

            foreach (var memory in normalMemories) {
                tempMemories.Enqueue(memory);
            }

            return tempMemories;
        }
        
    }
}
