/*
 * Makes a cat eat its chosen mouse, turning the trail red while the action runs and white again
 * when it finishes.
 */
using UnityEngine;
using CylaLor.UtilityAI.Actions;
using CylaLor.WiseFeline.BlackBoards;
using CylaLor.WiseFeline;

namespace CylaLor.UtilityAI.Sample
{
    public class EatMouseAction : DestroyTargetWithTagAction
    {
        private TrailRenderer trailRenderer;

        protected override void OnInitialized()
        {
            base.OnInitialized();
            trailRenderer = Brain.GetComponentInChildren<TrailRenderer>();
        }

        protected override void OnStart()
        {
            base.OnStart();
            trailRenderer.startColor = Color.red;
            trailRenderer.endColor = Color.red;

            // WaitToBeEaten returns false once a mouse is already marked Attacked, so only the
            // first hunter to reach this step keeps the action; later ones fail.
            if (!(ChosenTarget?.GetComponent<MouseAgent>()).WaitToBeEaten())
            {
                ActionFailed();
            }
        }

        protected override void OnFinish()
        {
            base.OnFinish();
            trailRenderer.startColor = Color.white;
            trailRenderer.endColor = Color.white;
        }
    }
}
