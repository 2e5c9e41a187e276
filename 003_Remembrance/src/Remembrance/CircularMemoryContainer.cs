using System;
using System.Collections.Generic;
namespace CylaLor.WiseFeline.Remembrance {
    // A fixed-capacity first-in-first-out store: once it is full, each new memory evicts the oldest one,
    // which AddMemory returns (null while there is room). The queries are MemoryContainer's.
    [Serializable]
    public class CircularMemoryContainer<T> : MemoryContainer<T> where T : MemoryData {

        public CircularMemoryContainer(int capacity) : base(capacity) {
        }

        public new Queue<T> GetAllMemories() {
            return new Queue<T>(memories);
        }

    }
}
