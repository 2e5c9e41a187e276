/*
 * Declares a ConsiderationBase subtype whose body adds no members.
 */
using CylaLor.UtilityAI.Considerations;
using CylaLor.WiseFeline;
using UnityEngine;

public class TimeOfDay : ConsiderationBase
{
}
