/*
 * An ActionNodeBase subtype whose initialize and start overrides only call the base class.
 */
using CylaLor.UtilityAI.Actions;
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.BlackBoards;
using UnityEngine;

public class EatMouseAction : ActionNodeBase
{
    protected override void OnInitialized()
    {
        base.OnInitialized();
    }

    protected override void OnStart()
    {
        base.OnStart();
    }
}
