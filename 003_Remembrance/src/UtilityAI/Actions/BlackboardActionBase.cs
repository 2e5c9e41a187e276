using CylaLor.WiseFeline;
using CylaLor.WiseFeline.BlackBoards;
using UnityEngine;
namespace CylaLor.UtilityAI.Actions {
    // An action that changes the agent's blackboard while it runs, through its changer.
    public class BlackboardActionBase : ActionBase {

        [Tooltip("Changes the agent's blackboard while the action runs")]
        public BlackBoardChangeer changer;

        private BlackBoard blackboard;

        // True once the changer has made a change that does not repeat (or when there is none).
        protected bool ChangesDone { get; private set; }

        protected override void OnInitialized() {
            blackboard = Brain.GetComponent<BlackBoard>();
        }

        protected override void OnStart() {
            changer?.Reset();
            ChangesDone = changer == null;
        }

        protected override void OnUpdate() {
            ChangesDone = changer == null || changer.Update(blackboard);
        }
    }
}
