/*
 * Scores a candidate companion 0 when it is a busy cat, is this Brain's own object, or has Emotion
 * above 0.6, and 1 otherwise. For example, a target with Emotion 0.5 that is neither busy nor self
 * scores 1.
 */
using UnityEngine;
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.BlackBoards;

namespace CylaLor.UtilityAI.Sample
{
    public class IsCatFreeConsideration : ConsiderationBase
    {
        protected override float GetValue(Component target)
        {
            CatAgent cat = target.GetComponent<CatAgent>();
            BlackBoard targetBlackboard = target.GetComponent<BlackBoard>();

            if ((cat != null && cat.IsBusy()) || target.gameObject == Brain.gameObject || targetBlackboard.GetFloat("Emotion") > 0.6f)
                return 0;
            else
                return 1;
        }
    }
}
