/*
 * Runs MoveToTargetWithTag while tinting the agent's trail, which turns red when the action starts
 * and back to white when it finishes.
 */
using CylaLor.UtilityAI.Actions;
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.BlackBoards;
using UnityEngine;

public class HuntingMouseAction : MoveToTargetWithTag
{
    private TrailRenderer trailRenderer;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Searches Brain's object and its children; OnStart and OnFinish use the result without a
        // null check.
        trailRenderer = Brain.GetComponentInChildren<TrailRenderer>();
    }

    protected override void OnStart()
    {
        base.OnStart();
        trailRenderer.startColor = Color.red;
        trailRenderer.endColor = Color.red;
    }

    protected override void OnFinish()
    {
        base.OnFinish();
        trailRenderer.startColor = Color.white;
        trailRenderer.endColor = Color.white;
    }
}
