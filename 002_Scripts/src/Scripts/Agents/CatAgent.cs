/*
 * Declares a UtilityAIAgent subtype that adds no members of its own.
 */
using CylaLor.UtilityAI.Brains;
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.BlackBoards;
using CylaLor.WiseFeline.Den;
using UnityEngine;

public class CatAgent : UtilityAIAgent
{
}
