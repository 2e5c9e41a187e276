/*
 * Moves an agent toward a tagged target and claims the target cat for companionship. The agent's
 * own seeking tag is appended to the searched tags at initialization; on start a busy target makes
 * the action fail, otherwise the target is told to wait and the pairing is written to the
 * blackboard.
 */
using System.Linq;
using UnityEngine;
using CylaLor.UtilityAI.Actions;
using CylaLor.WiseFeline.BlackBoards;
using CylaLor.WiseFeline;

namespace CylaLor.UtilityAI.Sample
{
    public class SeekingCatAction : MoveToTargetWithTag
    {
        private CatAgent targetCat;

        protected override void OnInitialized()
        {
            base.OnInitialized();

            CatAgent agent = Brain.GetComponent<CatAgent>();
            if (agent != null)
            {
                includedTags = includedTags.Concat(agent.SeekingCatTag).ToArray();
            }
        }

        protected override void OnStart()
        {
            base.OnStart();

            BlackBoard myBlackboard = Brain.GetComponent<BlackBoard>();

            targetCat = ChosenTarget.GetComponent<CatAgent>();
            // Checked before anything is reserved, so a busy cat leaves both cats and the
            // blackboard untouched.
            if (targetCat.IsBusy())
            {
                ActionFailed();
                return;
            }

            targetCat.WaitForOtherCompanionship(Brain.gameObject);
            myBlackboard.SetGameObject("TargetCat", ChosenTarget.gameObject);
            myBlackboard.SetBool("Companionship", true);
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();

            // Success needs the two positions less than one unit apart.
            if ((targetCat.transform.position - Brain.transform.position).magnitude < 1f)
                ActionSucceeded();
        }
    }
}
