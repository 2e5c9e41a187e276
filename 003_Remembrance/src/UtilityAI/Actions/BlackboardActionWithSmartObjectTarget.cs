using CylaLor.WiseFeline.SmartObjects;
namespace CylaLor.UtilityAI.Actions {
    // An action whose target is a smart object with a free slot, among the objects with one of includedTags within radius.
    public class BlackboardActionWithSmartObjectTarget : BlackboardActionBase {

        public string[] includedTags = new string[0];
        public float radius = 50f;

        protected override bool NeedsTarget => true;

        protected override void UpdateTargets() {
            foreach (var target in FindWithTags(includedTags, radius)) {
                if (target.GetComponent<SmartObject>() is SmartObject smartObject && smartObject.GetFreeSlotIndex() != -1) {
                    AddTarget(smartObject);
                }
            }
        }
    }
}
