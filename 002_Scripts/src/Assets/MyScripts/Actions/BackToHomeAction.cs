/*
 * Sends a mouse back to its home smart object and parks it in a slot there. OnStart reads the home
 * from MouseAgent and asks IAIMovement to walk there with ReachToDistanceSuccessfully as the
 * arrival callback; that callback then claims and uses the slot the home records for this mouse.
 */
using UnityEngine;
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.SmartObjects;

namespace CylaLor.UtilityAI.Sample
{
    public class BackToHomeAction : ActionBase
    {
        IAIMovement agentMovement;

        protected override void OnInitialized()
        {
            agentMovement = Brain.GetComponent<IAIMovement>();
        }

        protected override void UpdateTargets()
        {

        }

        protected override void OnStart()
        {
            base.OnStart();

            SmartObject home = Brain.GetComponent<MouseAgent>().GetHome();
            // A false return means the move could not begin, so the action fails at once instead
            // of waiting for arrival.
            if (!agentMovement.MoveToPosition(home.transform.position, ReachToDistanceSuccessfully))
            {
                ActionFailed();
            }
        }

        private void ReachToDistanceSuccessfully()
        {
            SmartObject home = Brain.GetComponent<MouseAgent>().GetHome();
            int firstFreeSlot = home.GetFirstOwnedSlotIndex(Brain.gameObject);
            // -1 means the home holds no slot for this mouse; the mouse object is then destroyed
            // before the action reports failure.
            if (firstFreeSlot == -1)
            {
                Destroy(Brain.gameObject);
                ActionFailed();
                return;
            }

            Vector3 pos = home.GetSlotPosition(firstFreeSlot);
            if (home.Claim(firstFreeSlot, Brain.gameObject))
            {
                Brain.transform.position = pos;
                home.Use(firstFreeSlot, Brain.gameObject);
            }
            // Success is reported even when Claim returns false; in that case the mouse is neither
            // moved nor used.
            ActionSucceeded();
        }
    }
}
