using CylaLor.WiseFeline.BlackBoards;
namespace CylaLor.UtilityAI.Actions {
    // MoveToTargetWithTag whose target is the object that the agent's blackboard holds under targetKey.
    public class MoveToBlackboardTarget : MoveToTargetWithTag {

        public string targetKey;

        protected override void UpdateTargets() {
            var target = Brain.GetComponent<BlackBoard>().GetGameObject(targetKey);
            if (target != null) {
                AddTarget(target.transform);
            }
        }
    }
}
