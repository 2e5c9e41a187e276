using System;
using System.Collections.Generic;
using UnityEngine;
namespace CylaLor.WiseFeline.Remembrance {
    // A SimpleMemory that tells when a memory is added, and forgets each normal memory ForgetAfterSeconds after it started.
    public class Memory : SimpleMemory {

        public event Action<MemoryData> OnMemoryAdded;
        public event Action<IEnumerable<MemoryData>> OnMemoriesForgotten;

        public new void AddMemory(MemoryData memory, bool isEverLasting = false) {
            base.AddMemory(memory, isEverLasting);
            OnMemoryAdded?.Invoke(memory);
        }

        private void Update() {
            var forgotten = memories.ForGetOldThings(Time.time);
            if (forgotten.Count > 0) {
                OnMemoriesForgotten?.Invoke(forgotten);
            }
        }
    }
}
