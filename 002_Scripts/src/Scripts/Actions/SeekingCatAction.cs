/*
 * Declares a distinct action type that adds nothing to MoveToTargetWithTag.
 */
using CylaLor.UtilityAI.Actions;
using CylaLor.WiseFeline.InfluenceMaps;
using UnityEngine;

public class SeekingCatAction : MoveToTargetWithTag
{
}
