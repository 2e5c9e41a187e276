/*
 * Shows the selected agent's name, type, listed needs and current action class in one Text field,
 * refreshed every frame.
 */
using System.Collections.Generic;
using System.Linq;
using CylaLor.UtilityAI.Sample;
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.BlackBoards;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class UIMenu : MonoBehaviour
{
    // The needs each kind of agent keeps on its blackboard.
    private static readonly Dictionary<AgentType, string[]> agentNeeds = new Dictionary<AgentType, string[]>
    {
        { AgentType.Cat, new[] { "Hunger", "Emotion" } },
        { AgentType.Human, new[] { "Hunger", "Energy", "Bladder", "Entertainment", "Usefulness" } },
        { AgentType.Mouse, new[] { "Hunger" } },
    };

    [SerializeField] private Text selectedAgentText;

    private GameObject selectedAgent;
    private AgentType selectedAgentType;

    public void ShowSelectedAgentDataOnUI(GameObject agent, AgentType agentType)
    {
        selectedAgent = agent;
        selectedAgentType = agentType;
        // Refreshes at once, so the text matches a new selection in the same frame.
        Update();
    }

    // The selected agent's needs and what it is doing, kept up to date.
    private void Update()
    {
        // Unity's null check is also true once the agent is destroyed, so a removed agent blanks
        // the text.
        if (selectedAgent == null)
        {
            selectedAgentText.text = string.Empty;
            return;
        }
        BlackBoard blackboard = selectedAgent.GetComponent<BlackBoard>();
        // The agent must carry a Brain; a null CurrentAction just drops the action suffix.
        ActionBase action = selectedAgent.GetComponent<Brain>().CurrentAction;
        // An agentType missing from agentNeeds throws. Example: cat Cat1 with Hunger 0.4, Emotion
        // 0.831 and EatMouseAction running shows "Cat1 (Cat): Hunger 0.40, Emotion 0.83 -
        // EatMouseAction".
        selectedAgentText.text = selectedAgent.name + " (" + selectedAgentType + "): "
            + string.Join(", ", agentNeeds[selectedAgentType].Select(need => need + " " + blackboard.GetFloat(need).ToString("0.00")))
            + (action != null ? " - " + action.GetType().Name : string.Empty);
    }
}
