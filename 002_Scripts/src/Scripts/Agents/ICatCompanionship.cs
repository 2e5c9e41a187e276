/*
 * Declares the calls for requesting, accepting, refusing, joining and leaving cat companionship,
 * plus three flags: per-frame request, per-frame acceptance, and whether the human left.
 */
namespace CylaLor.WiseFeline
{
    public interface ICatCompanionship
    {
        void RequestCatCompanionship();
        void AcceptCatCompanionship();
        void RefuseCatCompanionship();
        void JoinCatCompanion();
        void LeaveCatCompanion();
        bool IsHumanCompanionshipRequestedThisFrame { get; }
        bool IsHumanCompanionshipAcceptedThisFrame { get; }
        bool IsHumanLeftCompanionship { get; }
    }
}
