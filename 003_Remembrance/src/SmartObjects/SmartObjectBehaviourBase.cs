using UnityEngine;
namespace CylaLor.WiseFeline.SmartObjects {
    // What a smart object does when an agent claims, uses or frees one of its slots.
    public class SmartObjectBehaviourBase : MonoBehaviour {

        public virtual void OnClaimedByAgent(GameObject agent, SmartObject smartObject, int slot) {
        }

        public virtual void OnUsedByAgent(GameObject agent, SmartObject smartObject, int slot) {
        }

        public virtual void OnFreedByAgent(GameObject agent, SmartObject smartObject, int slot) {
        }
    }
}
