/*
 * Builds minimal agents in code and checks the rules the demos rest on. The helpers make action
 * and consideration assets and an inactive agent holding a BlackBoard, a movement component and a
 * Brain, so that board values are in place before the object is activated and a frame is run. The
 * facts then check how actions are scored, switched and kept on a tie, how a tagged target is
 * chosen, blackboard defaults, timed blackboard changes, smart object slot ownership, and memory
 * expiry.
 */
using System.Collections.Generic;
using CylaLor.UtilityAI.Actions;
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.BlackBoards;
using CylaLor.WiseFeline.Remembrance;
using CylaLor.WiseFeline.SmartObjects;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The rules the WiseFeline demos rest on: how a Brain scores and chooses, blackboard defaults and
    /// changes, smart object slots, and forgetting memories.</summary>
    public class WiseFelineRuleTests : PlayerTest
    {
        /// <summary>
        /// Test action that logs its start and finish, so a test can count how often the Brain
        /// started and stopped it; Succeed exposes the protected ActionSucceeded so a test can end
        /// the action from outside.
        /// </summary>
        private class Recorder : ActionBase
        {
            public readonly List<string> log = new List<string>();
            protected override void OnStart() => log.Add("start");
            protected override void OnFinish() => log.Add("finish");
            public void Succeed() => ActionSucceeded();
        }

        /// <summary>
        /// Consideration reading one blackboard key; the facts below use it unchanged, so its score
        /// is whatever the base class gives for that key's value.
        /// </summary>
        private static ConsiderationBase Reads(string key)
        {
            var consideration = ScriptableObject.CreateInstance<ConsiderationBase>();
            consideration.key = key;
            return consideration;
        }

        private static Recorder Action(string name, float weight, params ConsiderationBase[] considerations)
        {
            var action = ScriptableObject.CreateInstance<Recorder>();
            action.name = name;
            action.weight = weight;
            action.considerations.AddRange(considerations);
            return action;
        }

        /// <summary>
        /// The object stays inactive so the caller can fill the blackboard before the Brain runs;
        /// the caller must activate it.
        /// </summary>
        private static Brain Agent(Vector3 position, params ActionBase[] actions)
        {
            var go = new GameObject("agent");
            go.SetActive(false);
            go.transform.position = position;
            go.AddComponent<BlackBoard>();
            go.AddComponent<NavmeshBasedAIMoement>();
            var brain = go.AddComponent<Brain>();
            brain.actions.AddRange(actions);
            return brain;
        }

        [Fact]
        public void Brain_RunsTheBestProductOfConsiderationsTimesWeight_AndKeepsItUntilItEnds()
        {
            // Eat scores 0.8 × 1 × weight 1 = 0.8 and sleep scores 1 × 0.5 = 0.5, so eat should
            // win the first frame.
            var brain = Agent(Vector3.zero, Action("eat", 1f, Reads("hunger"), Reads("food")), Action("sleep", 0.5f, Reads("tired")));
            var board = brain.GetComponent<BlackBoard>();
            board.SetFloat("hunger", 0.8f);
            board.SetBool("food", true);
            board.SetFloat("tired", 1f);
            brain.gameObject.SetActive(true);

            Engine.RunFrame();
            var eat = (Recorder)brain.CurrentAction;
            // The "(Clone)" suffix shows the Brain runs a copy of each action asset, not the
            // instance built above.
            Assert.Equal("eat(Clone)", eat.name);

            // Hunger 0.1 drops eat to 0.1, below sleep's 0.5, yet two seconds pass without a
            // switch; only the explicit Think replaces the running action, and eat was started and
            // finished exactly once.
            board.SetFloat("hunger", 0.1f);
            Engine.RunFor(2f);
            Assert.Same(eat, brain.CurrentAction);
            brain.Think();
            Assert.Equal("sleep(Clone)", brain.CurrentAction.name);
            Assert.Equal(new[] { "start", "finish" }, eat.log);

            // With tired at 0 and food false both scores become 0, so once sleep succeeds nothing
            // is chosen in the following second.
            board.SetFloat("tired", 0f);
            ((Recorder)brain.CurrentAction).Succeed();
            board.SetBool("food", false);
            Engine.RunFor(1f);
            Assert.Null(brain.CurrentAction);
        }

        [Fact]
        public void Brain_OnATie_KeepsTheRunningAction()
        {
            // With no considerations and equal weight both actions score the same.
            var brain = Agent(Vector3.zero, Action("first", 1f), Action("second", 1f));
            brain.gameObject.SetActive(true);
            Engine.RunFrame();
            var running = brain.CurrentAction;

            brain.Think();

            Assert.Same(running, brain.CurrentAction);
        }

        [Fact]
        public void MoveToTargetWithTag_GoesToTheNearestTaggedObject_AndIsNotChosenWithoutOne()
        {
            var move = ScriptableObject.CreateInstance<MoveToTargetWithTag>();
            move.includedTags = new[] { "Food" };
            var brain = Agent(Vector3.zero, move);
            brain.gameObject.SetActive(true);
            Engine.RunFrame();
            // No object tagged Food exists yet, so the move action is not chosen.
            Assert.Null(brain.CurrentAction);

            var far = new GameObject("far") { tag = "Food" };
            far.transform.position = new Vector3(8f, 0f, 0f);
            var near = new GameObject("near") { tag = "Food" };
            near.transform.position = new Vector3(0f, 0f, -3f);
            // The near object is 3 units away and the far one 8, so near must be picked.
            brain.Think();
            Assert.Same(near.transform, brain.CurrentAction.ChosenTarget);

            Assert.True(Engine.RunUntil(() => Vector3.Distance(brain.transform.position, near.transform.position) <= 0.5f, 3f));
        }

        [Fact]
        public void BlackBoard_ReadsKeysNeverSetOrSetAsAnotherType_AsTheTypesDefault()
        {
            // Only the bool "flag" and a null "bed" are ever stored; every other read falls back
            // to its type's default.
            var board = new GameObject("board").AddComponent<BlackBoard>();
            board.SetBool("flag", true);
            board.SetGameObject("bed", null);

            Assert.Equal(0f, board.GetFloat("hunger"));
            Assert.Equal(0, board.GetInt("job"));
            Assert.False(board.GetBool("waiting"));
            Assert.Equal(Vector3.zero, board.GetVector3("position"));
            Assert.Null(board.GetGameObject("bed"));
            // "flag" holds a bool, so reading it as a float gives 0 rather than a converted value.
            Assert.Equal(0f, board.GetFloat("flag"));
        }

        [Fact]
        public void BlackBoardChangeer_AppliesAfterItsDelay_OnceOrEveryInterval_WithinItsBounds()
        {
            var board = new GameObject("board").AddComponent<BlackBoard>();
            // Each change adds 0.4, clamped to [0, 1], after a 1 s delay; an interval of 0 makes
            // it apply once.
            BlackBoardChangeer Raise(string key, float interval) => new BlackBoardChangeer
            {
                change = new BlackBoardChange { key = key, addInsteadOfSet = true, floatValue = 0.4f, min = 0f, max = 1f },
                delay = 1f,
                interval = interval,
            };
            var once = Raise("once", 0f);
            var repeated = Raise("repeated", 0.5f);

            // The first Update falls inside the delay, so nothing is applied yet.
            Assert.False(once.Update(board));
            repeated.Update(board);
            Engine.RunFor(2.01f);
            // Repeated is applied at about 2.01, 2.51 and 3.01 s: 0.4, 0.8, then 1.2 clamped to 1;
            // once adds its 0.4 a single time.
            Assert.True(once.Update(board));
            repeated.Update(board);
            Engine.RunFor(0.5f);
            once.Update(board);
            repeated.Update(board);
            Engine.RunFor(0.5f);
            repeated.Update(board);

            Assert.Equal(0.4f, board.GetFloat("once"), 4);
            Assert.Equal(1f, board.GetFloat("repeated"), 4);
            // Reset rearms the one-shot change, so it again waits out its delay.
            once.Reset();
            Assert.False(once.Update(board));
        }

        private class SlotLog : SmartObjectBehaviourBase
        {
            public readonly List<string> log = new List<string>();
            public override void OnClaimedByAgent(GameObject agent, SmartObject smartObject, int slot) => log.Add($"claim {agent.name} {slot}");
            public override void OnUsedByAgent(GameObject agent, SmartObject smartObject, int slot) => log.Add($"use {agent.name} {slot}");
            /// <summary>
            /// This callback calls FreeAllSlots again, yet the expected log holds a single free
            /// entry.
            /// </summary>
            public override void OnFreedByAgent(GameObject agent, SmartObject smartObject, int slot)
            {
                log.Add($"free {agent.name} {slot}");
                smartObject.FreeAllSlots();
            }
        }

        [Fact]
        public void SmartObject_SlotsAreClaimedUsedAndFreed_ByTheirOwnersOnly()
        {
            var go = new GameObject("home");
            go.SetActive(false);
            var home = go.AddComponent<SmartObject>();
            home.slotPositions = new[] { Vector3.zero, Vector3.right };
            var log = go.AddComponent<SlotLog>().log;
            go.SetActive(true);
            GameObject a = new GameObject("a"), b = new GameObject("b"), c = new GameObject("c");

            // Claiming a slot already owned by the same agent succeeds again; another agent is
            // refused and cannot use it.
            Assert.True(home.Claim(0, a));
            Assert.False(home.Claim(0, b));
            Assert.True(home.Claim(0, a));
            Assert.False(home.Use(0, b));
            Assert.True(home.Use(0, a));
            // b takes the only free slot, index 1, which leaves no free slot.
            Assert.True(home.Claim(home.GetFreeSlotIndex(), b));
            Assert.Equal(-1, home.GetFreeSlotIndex());
            Assert.Equal(1, home.GetFirstOwnedSlotIndex(b));
            Assert.Equal(-1, home.GetFirstOwnedSlotIndex(c));

            // Destroying b frees its slot without any free callback being logged for b.
            Object.DestroyImmediate(b);
            Assert.Equal(1, home.GetFreeSlotIndex());
            home.FreeAllSlots();
            Assert.Equal(new[] { "claim a 0", "use a 0", "claim b 1", "free a 0" }, log);
            // After FreeAllSlots slot 0 is free again and is returned first.
            Assert.Equal(0, home.GetFreeSlotIndex());
        }

        [Fact]
        public void Memory_ForgetsEachMemoryAfterItsTime_AndTellsWhatItAddedAndForgot()
        {
            var go = new GameObject("npc");
            var memory = go.AddComponent<Memory>();
            var added = new List<MemoryData>();
            var forgotten = new List<MemoryData>();
            memory.OnMemoryAdded += added.Add;
            memory.OnMemoriesForgotten += forgotten.AddRange;
            // The brief memory lasts 2 s; the lasting one has a time of 0, which this fact shows
            // is never forgotten.
            var brief = new MemoryData(1, Time.time, 2f, Vector3.zero, null, go, null);
            var lasting = new MemoryData(2, Time.time, 0f, Vector3.zero, null, go, null);

            memory.AddMemory(brief);
            memory.AddMemory(lasting);
            // At 1.9 s nothing has expired; by 2.1 s only the brief memory is forgotten.
            Engine.RunFor(1.9f);
            Assert.Empty(forgotten);
            Engine.RunFor(0.2f);

            Assert.Equal(new[] { brief, lasting }, added);
            Assert.Equal(new[] { brief }, forgotten);
            // The lasting memory is then the only one left for this object, so it is the closest
            // to the current time.
            Assert.Same(lasting, memory.GetClosestMemoryToTime(go, Time.time));
        }
    }
}
