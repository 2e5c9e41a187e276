/*
 * Gives a human five needs on its BlackBoard, a job number and a driving state. Awake seeds
 * Hunger, Energy, Bladder, Entertainment and Usefulness between 0.3 and 0.7 and copies the
 * serialized job to the Job entry. Start draws per-second decay rates, and Update subtracts them
 * each frame. CarBehavior calls StartDrivingState and EndDrivingState to hide the human inside a
 * car and restore it, and the companionship methods let CatCompanionshipAction use the human as a
 * target.
 */
using UnityEngine;
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.BlackBoards;
using CylaLor.WiseFeline.SmartObjects;

namespace CylaLor.UtilityAI.Sample
{
    public class HumanAgent : MonoBehaviour, ICatCompanionship
    {
        /// <summary>
        /// Serialized job number, exposed to the decision logic as the blackboard int Job.
        /// </summary>
        [SerializeField]
        private int job;
        [SerializeField]
        private GameObject humanMesh;
        SelectedIndicator indicator;
        BlackBoard myBlackboard;

        float personalizedHunger;
        float personalizedEnergy;
        float personalizedBladder;
        float personalizedEntertainment;
        float personalizedUsefulness;
        float minPersonalizedValue = 0.005f;
        float maxPersonalizedValue = 0.01f;

        private void Awake()
        {
            indicator = GetComponent<SelectedIndicator>();
            myBlackboard = GetComponent<BlackBoard>();

            // Values are written in Awake, which Unity runs before any Start, so they exist when
            // other components read them in Start.
            myBlackboard.SetFloat("Hunger", UnityEngine.Random.Range(0.3f, 0.7f));
            myBlackboard.SetFloat("Energy", UnityEngine.Random.Range(0.3f, 0.7f));
            myBlackboard.SetFloat("Bladder", UnityEngine.Random.Range(0.3f, 0.7f));
            myBlackboard.SetFloat("Entertainment", UnityEngine.Random.Range(0.3f, 0.7f));
            myBlackboard.SetFloat("Usefulness", UnityEngine.Random.Range(0.3f, 0.7f));

            myBlackboard.SetInt("Job", job);
            myBlackboard.SetBool("Companionship", false);
        }

        private void Start()
        {
            personalizedHunger = UnityEngine.Random.Range(minPersonalizedValue, maxPersonalizedValue);
            // Energy and Usefulness use half the range, 0.0025 to 0.005, so they drain about half
            // as fast. Hunger at 0.01 per second falls from 0.7 to 0 in 70 seconds, while Energy
            // at 0.005 takes 140.
            personalizedEnergy = UnityEngine.Random.Range(minPersonalizedValue/2, maxPersonalizedValue/2);
            personalizedBladder = UnityEngine.Random.Range(minPersonalizedValue, maxPersonalizedValue);
            personalizedEntertainment = UnityEngine.Random.Range(minPersonalizedValue, maxPersonalizedValue);
            personalizedUsefulness = UnityEngine.Random.Range(minPersonalizedValue/2, maxPersonalizedValue/2);

            Singleton<LifeSimDemoManager>.Instance.AddFollowableAgent(indicator, AgentType.Human);
        }

        private void OnDestroy()
        {
            if (Singleton<LifeSimDemoManager>.Instance != null)
                Singleton<LifeSimDemoManager>.Instance.RemoveFollowableAgent(indicator, AgentType.Human);
        }

        private void Update()
        {
            // Each need decays only while above zero; the final subtraction can take it slightly
            // below.
            float hungerValue = myBlackboard.GetFloat("Hunger");
            if (hungerValue > 0f)
            {
                myBlackboard.SetFloat("Hunger", hungerValue - personalizedHunger * Time.deltaTime);
            }

            float energyValue = myBlackboard.GetFloat("Energy");
            if (energyValue > 0f)
            {
                myBlackboard.SetFloat("Energy", energyValue - personalizedEnergy * Time.deltaTime);
            }

            float bladderValue = myBlackboard.GetFloat("Bladder");
            if (bladderValue > 0f)
            {
                myBlackboard.SetFloat("Bladder", bladderValue - personalizedBladder * Time.deltaTime);
            }

            float entertainmentValue = myBlackboard.GetFloat("Entertainment");
            if (entertainmentValue > 0f)
            {
                myBlackboard.SetFloat("Entertainment", entertainmentValue - personalizedEntertainment * Time.deltaTime);
            }

            float usefulnessValue = myBlackboard.GetFloat("Usefulness");
            if (usefulnessValue > 0f)
            {
                myBlackboard.SetFloat("Usefulness", usefulnessValue - personalizedUsefulness * Time.deltaTime);
            }

            if (Input.GetMouseButtonDown(0))
            {
                RaycastHit hit;
                if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit))
                {
                    if (hit.collider.gameObject == gameObject)
                    {
                        Singleton<LifeSimDemoManager>.Instance.SetAsSelectedAgent(indicator, AgentType.Human);
                    }
                }
            }
        }

        internal void StartDrivingState(SmartObject smartObject)
        {
            humanMesh.SetActive(false);
            // The NavMeshAgent is switched off first because while enabled it keeps placing the
            // object on the navmesh, which would work against parenting to the moving car.
            GetComponent<UnityEngine.AI.NavMeshAgent>().enabled = false;
            // Parenting makes the hidden human ride along as the car follows its route.
            transform.SetParent(smartObject.transform);
            transform.position = smartObject.transform.position;
            transform.LookAt(smartObject.transform.forward);
        }

        internal void EndDrivingState(SmartObject smartObject)
        {
            humanMesh.SetActive(true);
            GetComponent<UnityEngine.AI.NavMeshAgent>().enabled = true;
            transform.SetParent(null);
            // The human is dropped at slot 0's position rather than at the car's own position.
            transform.position = smartObject.GetSlotPosition(0);
        }

        public void StartCompanionship()
        {
            // Only the first call sets Companionship and forces the Brain to re-think; repeated
            // calls do nothing.
            if (!myBlackboard.GetBool("Companionship"))
            {
                myBlackboard.SetBool("Companionship", true);
                GetComponent<Brain>().Think();
            }
        }

        public void EndCompanionship()
        {
            myBlackboard.SetBool("Companionship", false);
        }

        /// <summary>
        /// Does nothing for humans, which keep no Waiting state.
        /// </summary>
        public void WaitForOtherCompanionship(GameObject otherCat)
        {

        }

        /// <summary>
        /// Reports busy unconditionally, so any caller that uses IsBusy always sees a human as
        /// busy.
        /// </summary>
        public bool IsBusy()
        {
            return true;
        }
    }
}
