using UnityEngine;

namespace CylaLor.UtilityAI.Sample
{
    // An agent that keeps company with a cat (CatAgent, HumanAgent), as CatCompanionshipAction and SeekingCatAction call it.
    public interface ICatCompanionship
    {
        void StartCompanionship();
        void EndCompanionship();
        /// <summary>
        /// The argument is the other cat's GameObject, not one of its agent components.
        /// </summary>
        void WaitForOtherCompanionship(GameObject otherCat);
        bool IsBusy();
    }
}
