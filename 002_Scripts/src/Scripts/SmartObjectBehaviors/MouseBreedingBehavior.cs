using CylaLor.WiseFeline.BlackBoards;
using CylaLor.WiseFeline.SmartObjects;
using UnityEngine;
using SmartObjectBehaviorBase = CylaLor.UtilityAI.Actions.SmartObjectBehaviorBase;

public class MouseBreedingBehavior : SmartObjectBehaviorBase
{

}
