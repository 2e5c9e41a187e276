using UnityEngine;
namespace CylaLor.WiseFeline {
    // Told when another NPC enters or leaves this NPC's zone.
    public interface INPCZoneMessageReceiver {
        void OnOtherEnteredZone(GameObject other);
        void OnOtherLeftZone(GameObject other);
    }

    // The zone: on the object with the zone's trigger collider, it tells the receiver on this object or a parent who
    // entered or left (the object of the other collider's Rigidbody, or of the collider).
    public class NPCZoneTrigger : MonoBehaviour {

        private INPCZoneMessageReceiver receiver;

        private void Awake() {
            receiver = GetComponentInParent<INPCZoneMessageReceiver>();
        }

        private void OnTriggerEnter(Collider other) {
            receiver?.OnOtherEnteredZone(Owner(other));
        }

        private void OnTriggerExit(Collider other) {
            receiver?.OnOtherLeftZone(Owner(other));
        }

        private static GameObject Owner(Collider other) {
            return other.attachedRigidbody != null ? other.attachedRigidbody.gameObject : other.gameObject;
        }
    }
}
