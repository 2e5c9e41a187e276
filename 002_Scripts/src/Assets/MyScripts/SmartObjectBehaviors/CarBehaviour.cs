/*
 * Drives a car smart object along a fixed route when a human uses it. Claiming the car switches
 * the human into its driving state. Using it starts the Driving coroutine, which visits
 * firstPosition, secondPosition and then parkPosition, with IsDriving raised for the whole trip.
 * Freeing it releases every slot and restores the human.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using CylaLor.WiseFeline.SmartObjects;

namespace CylaLor.UtilityAI.Sample
{
    public class CarBehavior : SmartObjectBehaviourBase
    {
        [SerializeField]
        private GameObject parkPosition;
        [SerializeField]
        private GameObject firstPosition;
        [SerializeField]
        private GameObject secondPosition;

        private UnityEngine.AI.NavMeshAgent navAgent;
        /// <summary>
        /// Read by DriveAction through IsDriving to tell when the trip is over.
        /// </summary>
        private bool isDriving = false;
        public bool IsDriving { get { return isDriving; } }

        private void Awake()
        {
            navAgent = GetComponent<UnityEngine.AI.NavMeshAgent>();
        }

        public override void OnClaimedByAgent(GameObject agent, SmartObject smartObject, int slot)
        {
            base.OnClaimedByAgent(agent, smartObject, slot);
            // The claiming agent must carry a HumanAgent, which is hidden and parented to the car.
            agent.GetComponent<HumanAgent>().StartDrivingState(smartObject);
        }

        public override void OnUsedByAgent(GameObject agent, SmartObject smartObject, int slot)
        {
            base.OnUsedByAgent(agent, smartObject, slot);
            StartCoroutine(Driving());
        }

        IEnumerator Driving()
        {
            isDriving = true;
            navAgent.SetDestination(firstPosition.transform.position);
            // Arrival is checked once a second, so the next leg can start up to a second after the
            // car stops.
            while (!IsReached())
            {
                yield return new WaitForSeconds(1);
            }
            navAgent.SetDestination(secondPosition.transform.position);
            while (!IsReached())
            {
                yield return new WaitForSeconds(1);
            }
            navAgent.SetDestination(parkPosition.transform.position);
            while (!IsReached())
            {
                yield return new WaitForSeconds(1);
            }
            isDriving = false;
        }

        public override void OnFreedByAgent(GameObject agent, SmartObject smartObject, int slot)
        {
            base.OnFreedByAgent(agent, smartObject, slot);
            smartObject.FreeAllSlots();
            agent.GetComponent<HumanAgent>().EndDrivingState(smartObject);
        }

        bool IsReached()
        {
            // The car counts as arrived when the path is computed, the remaining distance is
            // within stoppingDistance, and the agent either has no path left or has stopped
            // moving.
            if (!navAgent.pathPending)
            {
                if (navAgent.remainingDistance <= navAgent.stoppingDistance)
                {
                    if (!navAgent.hasPath || navAgent.velocity.sqrMagnitude == 0f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
