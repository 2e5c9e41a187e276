/*
 * Keeps a bounded, insertion-ordered list of MemoryData entries, with the oldest at index 0, and
 * answers queries over it. AddMemory appends and evicts from the front once the cap is passed.
 * Each GetClosestMemoryToTime overload scans from the newest entry to the oldest, keeps the entry
 * with the smallest signed gap between the query time and the entry's time, and returns
 * null/default when nothing matches. ForGetOldThings deletes expired entries in place and returns
 * them. The list is public and GetAllMemories hands out that same instance, so callers share and
 * can change the stored state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace CylaLor.WiseFeline.Remembrance {
    [Serializable]
    public class MemoryContainer<T> where T : MemoryData {
        public List<T> memories;
        /// <summary>
        /// A value of zero or less disables the cap (see AddMemory); a negative value makes the
        /// List constructor below throw ArgumentOutOfRangeException.
        /// </summary>
        private readonly int maxCount;

        public MemoryContainer(int maxCount) {
            memories = new List<T>(maxCount);
            this.maxCount = maxCount;
        }
        
        /// <summary>
        /// Returns the evicted entry, or default when nothing was evicted. Since the list grows by
        /// one per call, at most one entry is removed: with maxCount 3, the fourth add removes and
        /// returns the entry at index 0.
        /// </summary>
        public T AddMemory(T memory) {
            memories.Add(memory);
            if (maxCount > 0 && memories.Count > maxCount) {
                var lastMemory = memories[0];
                memories.RemoveAt(0);
                return lastMemory;
            }
            return default;
        }
        
        /// <summary>
        /// Removes only the first entry equal to the argument, and does nothing if none matches.
        /// </summary>
        public void RemoveMemory(T memory) {
            memories.Remove(memory);
        }

        /// <summary>
        /// Valid indexes run from 0 to Count - 1, with 0 the oldest; anything else throws instead
        /// of returning default.
        /// </summary>
        public T GetMemoryAtIndex(int index) {
            if (index < memories.Count && index >= 0) {  
                return memories[index];
            }
            throw new ArgumentException("The index is not in the range of memories");
        }

        /// <summary>
        /// The gap is time minus the entry's time without an absolute value, so the latest
        /// timestamp wins. With time 10 and entries at 4, 7 and 12, the gaps are 6, 3 and -2, and
        /// the entry at 12 is returned. The comparison is strict and the scan runs backwards, so on
        /// a tie the newer-inserted entry is kept.
        /// </summary>
        public T GetClosestMemoryToTime(float time, bool useEndTime = true) {

            var index = -1;
            var currentSmallestDiff = float.MaxValue;
            for (var i = memories.Count - 1; i >= 0; i--) {
                var memory = memories[i];
                // useEndTime is passed through to GetTime, which picks the timestamp being
                // compared.
                if (time - memory.GetTime(useEndTime) < currentSmallestDiff) {
                    currentSmallestDiff = time - memory.GetTime(useEndTime);
                    index = i;
                }
            }

            return index >= 0 ? memories[index] : default;
        }
        
        /// <summary>
        /// Same selection as the overload above, but only entries for which pred returns true are
        /// considered.
        /// </summary>
        public T GetClosestMemoryToTime(Predicate<T> pred, float time, bool useEndTime = true) {

            var index = -1;
            var currentSmallestDiff = float.MaxValue;
            for (var i = memories.Count - 1; i >= 0; i--) {
                var memory = memories[i];
                if (pred(memory) && time - memory.GetTime(useEndTime) < currentSmallestDiff) {
                    currentSmallestDiff = time - memory.GetTime(useEndTime);
                    index = i;
                }
            }

            return index >= 0 ? memories[index] : default;
        }
        
        /// <summary>
        /// Returns a new list in newest-first order because the scan runs backwards; it is empty
        /// when nothing matches.
        /// </summary>
        public List<T> GetMemoriesByFilter(Predicate<T> pred) {
            
            var memoriesByFilter = new List<T>();
            for (var i = memories.Count - 1; i >= 0; i--) {
                var memory = memories[i];
                if (pred(memory)) {
                    memoriesByFilter.Add(memory);
                }
            }

            return memoriesByFilter;
        }

        /// <summary>
        /// IsAssignableFrom also matches subclasses and implementers of type. Entries with a null
        /// ActionType are skipped before that check so it never sees null.
        /// </summary>
        public T GetClosestMemoryToTime(Type type, float time, bool useEndTime = true) {
            var index = -1;
            var currentSmallestDiff = float.MaxValue;
            for (var i = memories.Count - 1; i >= 0; i--) {
                var memory = memories[i];
                if (memory.ActionType != null && type.IsAssignableFrom(memory.ActionType) && time - memory.GetTime(useEndTime) < currentSmallestDiff) {
                    currentSmallestDiff = time - memory.GetTime(useEndTime);
                    index = i;
                }
            }

            return index >= 0 ? memories[index] : default;
        }
        
        public T GetClosestMemoryToTime(Type type, UnityEngine.Object target, float time, bool useEndTime = true) {
            var index = -1;
            var currentSmallestDiff = float.MaxValue;
            for (var i = memories.Count - 1; i >= 0; i--) {
                var memory = memories[i];
                // Target is compared with UnityEngine.Object equality, which Unity overloads so
                // that a destroyed object compares equal to null.
                if (memory.ActionType != null && type.IsAssignableFrom(memory.ActionType) && memory.Target == target &&  time - memory.GetTime(useEndTime) < currentSmallestDiff) {
                    currentSmallestDiff = time - memory.GetTime(useEndTime);
                    index = i;
                }
            }

            return index >= 0 ? memories[index] : default;
        }
        
        public T GetClosestMemoryToTime(Type type, UnityEngine.Object initiator, UnityEngine.Object target, float time, bool useEndTime = true) {
            var index = -1;
            var currentSmallestDiff = float.MaxValue;
            for (var i = memories.Count - 1; i >= 0; i--) {
                var memory = memories[i];
                if (memory.ActionType != null && type.IsAssignableFrom(memory.ActionType) && memory.Initiator == initiator && memory.Target == target && time - memory.GetTime(useEndTime) < currentSmallestDiff) {
                    currentSmallestDiff = time - memory.GetTime(useEndTime);
                    index = i;
                }
            }

            return index >= 0 ? memories[index] : default;
        }
        
        /// <summary>
        /// Only the initiator is matched here, with no action type or target filter.
        /// </summary>
        public T GetClosestMemoryToTime(UnityEngine.Object initiator, float time, bool useEndTime = true) {
            var index = -1;
            var currentSmallestDiff = float.MaxValue;
            for (var i = memories.Count - 1; i >= 0; i--) {
                var memory = memories[i];
                if (memory.Initiator == initiator && time - memory.GetTime(useEndTime) < currentSmallestDiff) {
                    currentSmallestDiff = time - memory.GetTime(useEndTime);
                    index = i;
                }
            }

            return index >= 0 ? memories[index] : default;
        }
        
        public T GetClosestMemoryToTime(UnityEngine.Object initiator, UnityEngine.Object target, float time, bool useEndTime = true) {
            var index = -1;
            var currentSmallestDiff = float.MaxValue;
            for (var i = memories.Count - 1; i >= 0; i--) {
                var memory = memories[i];
                if (memory.Initiator == initiator && memory.Target == target && time - memory.GetTime(useEndTime) < currentSmallestDiff) {
                    currentSmallestDiff = time - memory.GetTime(useEndTime);
                    index = i;
                }
            }

            return index >= 0 ? memories[index] : default;
        }
        
        /// <summary>
        /// ActionId is matched with ordinal string equality.
        /// </summary>
        public T GetClosestMemoryToTime(string actionId, float time, bool useEndTime = true) {

            var index = -1;
            var currentSmallestDiff = float.MaxValue;
            for (var i = memories.Count - 1; i >= 0; i--) {
                var memory = memories[i];
                if (memory.ActionId == actionId && time - memory.GetTime(useEndTime) < currentSmallestDiff) {
                    currentSmallestDiff = time - memory.GetTime(useEndTime);
                    index = i;
                }
            }

            return index >= 0 ? memories[index] : default;
        }
        
        public T GetClosestMemoryToTime(string actionId, UnityEngine.Object target, float time, bool useEndTime = true) {

            var index = -1;
            var currentSmallestDiff = float.MaxValue;
            for (var i = memories.Count - 1; i >= 0; i--) {
                var memory = memories[i];
                if (memory.ActionId == actionId && memory.Target == target && time - memory.GetTime(useEndTime) < currentSmallestDiff) {
                    currentSmallestDiff = time - memory.GetTime(useEndTime);
                    index = i;
                }
            }

            return index >= 0 ? memories[index] : default;
        }

        /// <summary>
        /// Entries with ForgetAfterSeconds of zero or less are never removed. Age is measured from
        /// StartTime, whatever timestamp the lookups use. With StartTime 5, ForgetAfterSeconds 10
        /// and currentTime 15, the age of 10 is not below 10, so the entry is removed.
        /// </summary>
        public List<T> ForGetOldThings(float currentTime) {

            var deletedMemories = new List<T>();
            
            // The reverse loop keeps the indexes that are still to be visited valid after each
            // RemoveAt, and the returned list comes out newest first.
            for (var i = memories.Count - 1; i >= 0; i--) {

                var memory = memories[i];
                if (memory.ForgetAfterSeconds <= 0) {
                    continue;
                }

                if (currentTime - memory.StartTime < memory.ForgetAfterSeconds) {
                    continue;
                }
                
                memories.RemoveAt(i);
                deletedMemories.Add(memory);

            }

            return deletedMemories;

        }

        /// <summary>
        /// Returns the live backing list, not a copy, so changes a caller makes bypass the cap in
        /// AddMemory.
        /// </summary>
        public List<T> GetAllMemories() {
            return memories;
        }

    }
}
