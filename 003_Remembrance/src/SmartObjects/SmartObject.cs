/*
 * Slots are tracked by an owner array built in Awake with one entry per slotPositions entry, and
 * the two arrays share indexes. An agent finds a slot with GetFreeSlotIndex, takes it with Claim,
 * and may then Use it. Claim and Use notify the sibling behaviours only when they succeed.
 * FreeAllSlots releases every slot at once and notifies the behaviours for each previous owner.
 */
using UnityEngine;
namespace CylaLor.WiseFeline.SmartObjects {
    // Something agents use through slots: an agent claims a free slot (it then owns it), uses it and frees it; the
    // SmartObjectBehaviourBase components beside it are told each time. A slot whose owner is destroyed is free.
    public class SmartObject : MonoBehaviour {

        [Tooltip("Where each slot's user stands, relative to the smart object")]
        public Vector3[] slotPositions = { Vector3.zero };

        /// <summary>
        /// A null entry means a free slot. Unity's == treats a destroyed object as null, which is
        /// how a destroyed owner's slot becomes free again.
        /// </summary>
        private GameObject[] owners;

        private void Awake() {
            owners = new GameObject[slotPositions.Length];
        }

        public int GetFreeSlotIndex() {
            // Returns -1 when every slot is taken.
            return System.Array.FindIndex(owners, owner => owner == null);
        }

        public int GetFirstOwnedSlotIndex(GameObject agent) {
            return agent == null ? -1 : System.Array.FindIndex(owners, owner => owner == agent);
        }

        public Vector3 GetSlotPosition(int slot) {
            return transform.TransformPoint(slotPositions[slot]);
        }

        public bool Claim(int slot, GameObject agent) {
            // Claiming a slot the agent already owns returns true without notifying the behaviours
            // again. A null agent on a free slot also returns true here and leaves the slot free.
            if (owners[slot] == agent) {
                return true;
            }
            if (owners[slot] != null) {
                return false;
            }
            owners[slot] = agent;
            foreach (var behaviour in GetComponents<SmartObjectBehaviourBase>()) {
                behaviour.OnClaimedByAgent(agent, this, slot);
            }
            return true;
        }

        public bool Use(int slot, GameObject agent) {
            if (owners[slot] != agent) {
                return false;
            }
            foreach (var behaviour in GetComponents<SmartObjectBehaviourBase>()) {
                behaviour.OnUsedByAgent(agent, this, slot);
            }
            return true;
        }

        public void FreeAllSlots() {
            // The owners are copied and then cleared before any notification, so each
            // OnFreedByAgent callback already sees every slot free.
            var freed = (GameObject[])owners.Clone();
            System.Array.Clear(owners, 0, owners.Length);
            for (var slot = 0; slot < freed.Length; slot++) {
                if (freed[slot] == null) {
                    continue;
                }
                foreach (var behaviour in GetComponents<SmartObjectBehaviourBase>()) {
                    behaviour.OnFreedByAgent(freed[slot], this, slot);
                }
            }
        }
    }
}
