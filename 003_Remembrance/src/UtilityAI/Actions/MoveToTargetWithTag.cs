using CylaLor.WiseFeline;
using UnityEngine;
namespace CylaLor.UtilityAI.Actions {
    // Walks to its target, one of the objects with one of includedTags within radius; once there it runs its changer,
    // and succeeds when that is done. It fails when the agent cannot go there or the target is gone.
    public class MoveToTargetWithTag : BlackboardActionBase {

        public string[] includedTags = new string[0];
        public float radius = 50f;

        private IAIMovement movement;
        private bool arrived;

        protected override bool NeedsTarget => true;

        protected override void OnInitialized() {
            base.OnInitialized();
            movement = Brain.GetComponent<IAIMovement>();
        }

        protected override void UpdateTargets() {
            foreach (var target in FindWithTags(includedTags, radius)) {
                AddTarget(target.transform);
            }
        }

        protected override void OnStart() {
            base.OnStart();
            arrived = false;
            if (movement.MoveToPosition(ChosenTarget.transform.position, () => arrived = true) == false) {
                ActionFailed();
            }
        }

        protected override void OnUpdate() {
            if (ChosenTarget == null) {
                ActionFailed();
                return;
            }
            if (arrived == false) {
                return;
            }
            base.OnUpdate();
            if (ChangesDone) {
                ActionSucceeded();
            }
        }

        protected override void OnFinish() {
            base.OnFinish();
            movement.StopMoving();
        }
    }
}
