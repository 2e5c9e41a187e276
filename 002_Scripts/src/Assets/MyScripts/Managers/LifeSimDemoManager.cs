/*
 * Runs the demo's camera, selection and time controls as a singleton. Agents register by AgentType
 * into one list per type, and Tab steps the selection through the current type's list while
 * Shift+Tab first moves to the next type. Each selection highlights the agent, shows its data on
 * the UI menu and, in follow mode, points the follow camera at it. The camera mode switches
 * between the fly camera and the follow camera by enabling one and disabling the other.
 */
using System.Collections.Generic;
using UnityEngine;
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.LifeSimLight;

namespace CylaLor.UtilityAI.Sample
{
    public class LifeSimDemoManager : Singleton<LifeSimDemoManager>
    {
        /// <summary>
        /// One list per AgentType, indexed by the enum's integer value, so the three slots cover
        /// AgentType values 0 to 2.
        /// </summary>
        private List<SelectedIndicator>[] followableAgents = new List<SelectedIndicator>[3];
        private int currentFollowingAgentIndex;
        private int currentFollowingTypeIndex;

        private CameraFollow cameraFollow;
        private FlyCamera flyCamera;

        public enum CameraMode
        {
            Free,
            FollowAgent
        }

        public enum GameSpeed
        {
            Pause,
            HalfSpeed,
            Normal,
            DoubleSpeed,
            QuadrupleSpeed
        }

        private CameraMode cameraMode = CameraMode.Free;

        SelectedIndicator selectedAgentIndicator;

        /// <summary>
        /// Hides the base Awake with new and calls it first; the per-type lists are created here
        /// and must exist before any AddFollowableAgent call.
        /// </summary>
        private new void Awake()
        {
            base.Awake();

            cameraFollow = Camera.main.GetComponent<CameraFollow>();
            flyCamera = Camera.main.GetComponent<FlyCamera>();

            for (int i = 0; i < followableAgents.Length; i++)
            {
                followableAgents[i] = new List<SelectedIndicator>();
            }
        }

        private void Start()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void Update()
        {
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                if (Input.GetKeyDown(KeyCode.Tab))
                {
                    GoToNextAgentType();
                }
            }

            // Shift+Tab also reaches this check, so a type switch is followed by a selection in
            // the same frame.
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                SetNextFollowableAgent();
            }
        }

        public void ChangeGameSpeed(GameSpeed speed)
        {
            // A value outside these five cases leaves Time.timeScale unchanged.
            switch (speed)
            {
                case GameSpeed.Pause:
                    Time.timeScale = 0;
                    break;
                case GameSpeed.HalfSpeed:
                    Time.timeScale = 0.5f;
                    break;
                case GameSpeed.Normal:
                    Time.timeScale = 1;
                    break;
                case GameSpeed.DoubleSpeed:
                    Time.timeScale = 2;
                    break;
                case GameSpeed.QuadrupleSpeed:
                    Time.timeScale = 4;
                    break;
            }
        }

        public void SetAsSelectedAgent(SelectedIndicator indicator, AgentType agentType)
        {
            // Only one agent stays highlighted: the previous one is deselected before the new one
            // is stored.
            if (selectedAgentIndicator != null)
            {
                selectedAgentIndicator.DeselectAgent();
            }
            selectedAgentIndicator = indicator;
            indicator.SelectAgent();
            Singleton<UIMenu>.Instance.ShowSelectedAgentDataOnUI(indicator.gameObject, agentType);

            // In free mode the camera is left alone; the selection is followed later when
            // ToggleCameraMode enters follow mode.
            if (cameraMode == CameraMode.FollowAgent)
            {
                FollowAgent();
            }
        }

        private void FollowAgent()
        {
            if (selectedAgentIndicator != null)
            {
                cameraFollow.SetTarget(selectedAgentIndicator.transform);
            }
        }

        private void UnFollowAgent()
        {
            cameraFollow.UnsetTarget();
        }

        public void ToggleCameraMode()
        {
            if (cameraMode == CameraMode.Free)
            {
                cameraMode = CameraMode.FollowAgent;
                flyCamera.enabled = false;
                cameraFollow.enabled = true;
                FollowAgent();
            }
            else
            {
                cameraMode = CameraMode.Free;
                flyCamera.enabled = true;
                cameraFollow.enabled = false;
                UnFollowAgent();
            }
        }

        private void GoToNextAgentType()
        {
            currentFollowingAgentIndex = 0;
            // Wraps over the three types, for example type 2 goes back to 0; the agent index
            // restarts at 0.
            currentFollowingTypeIndex = (currentFollowingTypeIndex + 1) % 3;
        }

        private void SetNextFollowableAgent()
        {
            if (followableAgents[currentFollowingTypeIndex].Count == 0)
            {
                return;
            }
            currentFollowingAgentIndex++;
            // Wraps within the current list, for example index 2 in a list of 3 becomes 0.
            currentFollowingAgentIndex %= followableAgents[currentFollowingTypeIndex].Count;

            // Prunes null entries in place: a removal shifts the next entry into the same index,
            // and when that index falls past the end it steps back one, moving to the next type
            // once this list is emptied.
            while (followableAgents[currentFollowingTypeIndex][currentFollowingAgentIndex] == null)
            {
                followableAgents[currentFollowingTypeIndex].RemoveAt(currentFollowingAgentIndex);
                if (followableAgents[currentFollowingTypeIndex].Count <= currentFollowingAgentIndex)
                {
                    currentFollowingAgentIndex--;
                    if (currentFollowingAgentIndex < 0)
                    {
                        GoToNextAgentType();
                    }
                }
            }
            SetAsSelectedAgent(followableAgents[currentFollowingTypeIndex][currentFollowingAgentIndex], (AgentType)currentFollowingTypeIndex);
        }

        public void AddFollowableAgent(SelectedIndicator indicator, AgentType agentType)
        {
            // Duplicates are not checked, so an indicator added twice takes two slots in the Tab
            // cycle.
            followableAgents[(int)agentType].Add(indicator);
        }

        public void RemoveFollowableAgent(SelectedIndicator indicator, AgentType agentType)
        {
            // List.Remove drops only the first matching entry and does nothing if the indicator is
            // absent.
            followableAgents[(int)agentType].Remove(indicator);
        }
    }
}
