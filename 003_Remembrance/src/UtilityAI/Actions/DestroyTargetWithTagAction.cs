using UnityEngine;
namespace CylaLor.UtilityAI.Actions {
    // Destroys its target, one of the objects with one of includedTags within radius, destroyDelay seconds after it
    // starts, and succeeds; it fails if the target is gone first.
    public class DestroyTargetWithTagAction : BlackboardActionBase {

        public string[] includedTags = new string[0];
        public float radius = 1.5f;
        public float destroyDelay = 1f;

        private float startTime;

        protected override bool NeedsTarget => true;

        protected override void UpdateTargets() {
            foreach (var target in FindWithTags(includedTags, radius)) {
                AddTarget(target.transform);
            }
        }

        protected override void OnStart() {
            base.OnStart();
            startTime = Time.time;
        }

        protected override void OnUpdate() {
            if (ChosenTarget == null) {
                ActionFailed();
                return;
            }
            base.OnUpdate();
            if (Time.time - startTime < destroyDelay) {
                return;
            }
            Destroy(ChosenTarget.gameObject);
            ActionSucceeded();
        }
    }
}
