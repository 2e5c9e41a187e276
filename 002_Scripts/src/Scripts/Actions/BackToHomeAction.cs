/*
 * Inherits MoveToTargetWithTag's behavior unchanged: the initialize, start and finish overrides
 * each only call the base version.
 */
using CylaLor.UtilityAI.Actions;
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.BlackBoards;
using CylaLor.WiseFeline.SmartObjects;
using UnityEngine;
using UnityEngine.AI;

public class BackToHomeAction : MoveToTargetWithTag
{
    protected override void OnInitialized()
    {
        base.OnInitialized();
    }
    
    protected override void OnStart()
    {
        base.OnStart();
    }

    protected override void OnFinish()
    {
        base.OnFinish();
    }
}
