/*
 * Runs a companionship session between this agent and the object stored under "TargetCat" on its
 * blackboard. OnStart tells the target to start companionship, OnUpdate waits for this agent's own
 * need to reach 0.9, and OnFinish ends the target's companionship.
 */
using UnityEngine;
using CylaLor.WiseFeline.BlackBoards;
using CylaLor.UtilityAI.Actions;

namespace CylaLor.UtilityAI.Sample
{
    public class CatCompanionshipAction : BlackboardActionBase
    {
        BlackBoard myBlackboard;
        ICatCompanionship myCompanionship;
        ICatCompanionship targetCompanionship;
        protected override void OnInitialized()
        {
            base.OnInitialized();

            myCompanionship = Brain.GetComponent<ICatCompanionship>();
            myBlackboard = Brain.GetComponent<BlackBoard>();
        }

        protected override void OnStart()
        {
            base.OnStart();

            targetCompanionship = myBlackboard.GetGameObject("TargetCat").GetComponent<ICatCompanionship>();
            targetCompanionship.StartCompanionship();
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();

            // The concrete component type picks the need that is watched: a CatAgent waits on
            // Emotion and a HumanAgent on Entertainment. Any other type never succeeds here.
            if (myCompanionship is CatAgent)
            {
                if (myBlackboard.GetFloat("Emotion") >= 0.9f)
                    ActionSucceeded();
            }
            else if (myCompanionship is HumanAgent)
            {
                if (myBlackboard.GetFloat("Entertainment") >= 0.9f)
                    ActionSucceeded();
            }
        }

        protected override void OnFinish()
        {
            base.OnFinish();
            targetCompanionship.EndCompanionship();
        }
    }
}
