/*
 * Holds a mouse's blackboard state, its home smart object and its selection handling. Start sets
 * Hunger to 0.1 and Attacked to false. SetHome stores the home that BackToHomeAction and
 * MiceHomeHasFreeSlot later read, and WaitToBeEaten lets a cat claim the mouse once.
 */
using UnityEngine;
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.BlackBoards;
using CylaLor.WiseFeline.SmartObjects;

namespace CylaLor.UtilityAI.Sample
{
    public class MouseAgent : MonoBehaviour
    {
        SelectedIndicator indicator;
        BlackBoard myBlackboard;
        /// <summary>
        /// Must be set through SetHome before GetHome callers or HomeHasFreeSlot use it.
        /// </summary>
        SmartObject myHome;

        private void Awake()
        {
            indicator = GetComponent<SelectedIndicator>();
            myBlackboard = GetComponent<BlackBoard>();
        }

        void Start()
        {
            myBlackboard.SetFloat("Hunger", 0.1f);
            myBlackboard.SetBool("Attacked", false);

            Singleton<LifeSimDemoManager>.Instance.AddFollowableAgent(indicator, AgentType.Mouse);
        }

        private void OnDestroy()
        {
            if (Singleton<LifeSimDemoManager>.Instance != null)
                Singleton<LifeSimDemoManager>.Instance.RemoveFollowableAgent(indicator, AgentType.Mouse);
        }

        void Update()
        {
            if (Input.GetMouseButtonDown(0))
            {
                RaycastHit hit;
                if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit))
                {
                    if (hit.collider.gameObject == gameObject)
                    {
                        Singleton<LifeSimDemoManager>.Instance.SetAsSelectedAgent(indicator, AgentType.Mouse);
                    }
                }
            }
        }

        public void SetHome(SmartObject home)
        {
            myHome = home;
        }
        public SmartObject GetHome()
        {
            return myHome;
        }

        public bool HomeHasFreeSlot()
        {
            // GetFreeSlotIndex signals that no slot is free with -1.
            if (myHome.GetFreeSlotIndex() == -1)
                return false;

            return true;
        }

        public bool WaitToBeEaten()
        {
            // Attacked works as a one-time latch. The first call sets it and makes the Brain
            // re-decide at once so the mouse reacts to the attack, and every later call returns
            // false.
            if (myBlackboard.GetBool("Attacked"))
                return false;

            myBlackboard.SetBool("Attacked", true);
            GetComponent<Brain>().Think();

            return true;
        }
    }
}
