/*
 * Scores 10 when the blackboard's Bed object has an occupied Bed component, and 0 when it is
 * unoccupied or no Bed object is set.
 */
using CylaLor.UtilityAI.Considerations;
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.BlackBoards;
using UnityEngine;

public class IsCatFreeConsideration : ConsiderationBase
{
    public override float Evaluate()
    {
        GameObject bedGameObject = Blackboard.GetGameObject("Bed");
        if (bedGameObject == null)
        {
            return 0f;
        }

        Bed bed = bedGameObject.GetComponent<Bed>();
        return bed.IsOccupied ? 10f : 0f;
    }
}
