/*
 * Unit tests for the memory containers: a SimpleMemory component on an NPC and the circular and
 * plain containers used directly, each fed through Memory(), which builds a memory varying only
 * its start time, initiator, forget-after and end time.
 */
using CylaLor.WiseFeline.Remembrance;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class MemoryTests : PlayerTest
    {
        private static MemoryData Memory(float start, Object initiator = null, float forgetAfter = 0f, float end = 0f) =>
            new MemoryData(0, start, forgetAfter, Vector3.zero, typeof(MemoryTests), initiator, null, "id", null, end);

        // The job: SimpleMemory keeps its newest memories within its capacity and answers by initiator.
        [Fact]
        public void SimpleMemory_KeepsNewestWithinCapacity_AndAnswersByInitiator()
        {
            // The object stays inactive while the capacity is set, so Unity defers the component's
            // Awake until activation and it starts with the capacity of 2.
            var npc = new GameObject("npc");
            npc.SetActive(false);
            var memory = npc.AddComponent<SimpleMemory>();
            memory.normalMemoriesCount = 2;
            npc.SetActive(true);
            var alice = new GameObject("alice");
            var bob = new GameObject("bob");

            // Three memories against a capacity of 2: alice's at 1 is pushed out, leaving 2 and 3,
            // so alice has none and bob's nearest to 10 is 3.
            memory.AddMemory(Memory(1f, alice));
            memory.AddMemory(Memory(2f, bob));
            memory.AddMemory(Memory(3f, bob));

            Assert.Equal(new[] { 2f, 3f }, System.Linq.Enumerable.Select(memory.GetAllNormalMemories(), m => m.StartTime));
            Assert.Null(memory.GetClosestMemoryToTime(alice, 10f));
            Assert.Equal(3f, memory.GetClosestMemoryToTime(bob, 10f).StartTime);
        }

        [Fact]
        public void AddMemory_PastCapacity_ReturnsTheEvictedOldest()
        {
            var container = new CircularMemoryContainer<MemoryData>(2);
            var first = Memory(1f);
            Assert.Null(container.AddMemory(first));
            Assert.Null(container.AddMemory(Memory(2f)));
            // The third add into a capacity of 2 hands back the first memory it displaced, while
            // earlier adds return null.
            Assert.Same(first, container.AddMemory(Memory(3f)));
            Assert.Equal(2, container.GetAllMemories().Count);
        }

        [Fact]
        public void ForGetOldThings_RemovesOnlyExpiredMemories()
        {
            var container = new MemoryContainer<MemoryData>(10);
            var expired = Memory(1f, forgetAfter: 5f);
            container.AddMemory(expired);
            container.AddMemory(Memory(1f));
            // At time 7, the test expects start 1 with forget-after 5 to be gone, while start 4
            // with forget-after 5 and a forget-after of 0 both stay.
            container.AddMemory(Memory(4f, forgetAfter: 5f));

            var forgotten = container.ForGetOldThings(7f);

            Assert.Equal(new[] { expired }, forgotten);
            Assert.Equal(2, container.GetAllMemories().Count);
        }

        [Fact]
        public void GetClosestMemoryToTime_ComparesTheTimeItIsAskedFor()
        {
            var container = new MemoryContainer<MemoryData>(10);
            container.AddMemory(Memory(1f, end: 5.5f));
            var endedLater = Memory(5f, end: 6f);
            container.AddMemory(endedLater);
            var startedLater = Memory(8f, end: 9.9f);

            // By end time, 6 is nearer to 10 than 5.5; after adding start 8, comparing start times
            // picks it instead.
            Assert.Same(endedLater, container.GetClosestMemoryToTime(10f));
            container.AddMemory(startedLater);
            Assert.Same(startedLater, container.GetClosestMemoryToTime(10f, useEndTime: false));
        }
    }
}
