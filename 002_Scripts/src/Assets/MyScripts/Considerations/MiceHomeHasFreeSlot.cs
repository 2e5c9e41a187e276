/*
 * Scores 1 when the target has a MouseAgent whose home reports a free slot, and 0 when it has no
 * MouseAgent or the home is full.
 */
using UnityEngine;
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.SmartObjects;

namespace CylaLor.UtilityAI.Sample
{
    public class MiceHomeHasFreeSlot : ConsiderationBase
    {
        protected override float GetValue(Component target)
        {
            MouseAgent mouse = target.GetComponent<MouseAgent>();
            if (mouse != null && mouse.HomeHasFreeSlot())
            {
                return 1;
            }
            return 0;
        }
    }
}
