/*
 * Gives a cat its needs and companionship state on a shared BlackBoard. Hunger and Emotion start
 * at random values and fall every frame at per-cat rates chosen in Awake. The companionship
 * methods set the Waiting, Companionship and TargetCat entries that IsBusy and
 * CatCompanionshipAction read. The cat registers with LifeSimDemoManager as followable and becomes
 * the selected agent when clicked.
 */
using UnityEngine;
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.BlackBoards;

namespace CylaLor.UtilityAI.Sample
{
    public class CatAgent : MonoBehaviour, ICatCompanionship
    {
        [Tooltip("Each cat only seeks for companionship with these kinds of cats")]
        public string[] SeekingCatTag;

        SelectedIndicator indicator;
        BlackBoard myBlackboard;

        /// <summary>
        /// Per-second decay rates, each drawn once per cat between 0.002 and 0.005, so different
        /// cats drain at different speeds.
        /// </summary>
        float personalizedHunger;
        float personalizedEmotion;
        float minPersonalizedValue = 0.002f;
        float maxPersonalizedValue = 0.005f;

        private void Awake()
        {
            indicator = GetComponent<SelectedIndicator>();
            myBlackboard = GetComponent<BlackBoard>();

            personalizedHunger = UnityEngine.Random.Range(minPersonalizedValue, maxPersonalizedValue);
            personalizedEmotion = UnityEngine.Random.Range(minPersonalizedValue, maxPersonalizedValue);
        }

        void Start()
        {
            myBlackboard.SetFloat("Hunger", UnityEngine.Random.Range(0f, 0.7f));
            myBlackboard.SetFloat("Emotion", UnityEngine.Random.Range(0f, 0.7f));
            myBlackboard.SetBool("Companionship", false);

            Singleton<LifeSimDemoManager>.Instance.AddFollowableAgent(indicator, AgentType.Cat);
        }

        private void OnDestroy()
        {
            // The null check skips removal when no manager instance exists.
            if (Singleton<LifeSimDemoManager>.Instance != null)
                Singleton<LifeSimDemoManager>.Instance.RemoveFollowableAgent(indicator, AgentType.Cat);
        }

        public void WaitForOtherCompanionship(GameObject otherCat)
        {
            // Marks the cat as reserved by another cat and halts it in place, so IsBusy reports
            // true until StartCompanionship clears Waiting.
            myBlackboard.SetBool("Waiting", true);
            myBlackboard.SetGameObject("TargetCat", otherCat);
            GetComponent<IAIMovement>().StopMoving();
        }

        public bool IsBusy()
        {
            return myBlackboard.GetBool("Waiting") || myBlackboard.GetBool("Companionship");
        }

        public void StartCompanionship()
        {
            // The guard makes repeat calls harmless: only the first call flips the flags and
            // forces the Brain to re-decide.
            if (!myBlackboard.GetBool("Companionship"))
            {
                myBlackboard.SetBool("Companionship", true);
                myBlackboard.SetBool("Waiting", false);
                GetComponent<Brain>().Think();
            }
        }

        public void EndCompanionship()
        {
            myBlackboard.SetBool("Companionship", false);
        }

        private void Update()
        {
            float hungerValue = myBlackboard.GetFloat("Hunger");
            // Decay stops once the value is at or below zero, though the last step can leave it
            // slightly negative. At a rate of 0.004, a value of 0.7 reaches zero after 175
            // seconds.
            if (hungerValue > 0f)
            {
                myBlackboard.SetFloat("Hunger", hungerValue - personalizedHunger * Time.deltaTime);
            }

            float emotionValue = myBlackboard.GetFloat("Emotion");
            if (emotionValue > 0f)
            {
                myBlackboard.SetFloat("Emotion", emotionValue - personalizedEmotion * Time.deltaTime);
            }

            if (Input.GetMouseButtonDown(0))
            {
                RaycastHit hit;
                if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit))
                {
                    if (hit.collider.gameObject == gameObject)
                    {
                        Singleton<LifeSimDemoManager>.Instance.SetAsSelectedAgent(indicator, AgentType.Cat);
                    }
                }
            }
        }
    }
}
