/*
 * Declares an action node type that adds nothing to ActionNodeBase.
 */
using CylaLor.UtilityAI.Actions;
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.BlackBoards;
using CylaLor.WiseFeline.SmartObjects;
using UnityEngine;

public class CatCompanionshipAction : ActionNodeBase
{
}
