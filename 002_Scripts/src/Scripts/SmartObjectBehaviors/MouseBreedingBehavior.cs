using CylaLor.UtilityAI.Sample;
using CylaLor.WiseFeline.BlackBoards;
using CylaLor.WiseFeline.SmartObjects;
using UnityEngine;
using SmartObjectBehaviorBase = CylaLor.WiseFeline.SmartObjects.SmartObjectBehaviourBase;

public class MouseBreedingBehavior : SmartObjectBehaviorBase
{
    [SerializeField] private MouseAgent mousePrefab;

    // The mice home starts full: a mouse in each slot.
    private void Start()
    {
        SmartObject home = GetComponent<SmartObject>();
        while (home.GetFreeSlotIndex() != -1)
        {
            Breed(home);
        }
    }

    public override void OnUsedByAgent(GameObject agent, SmartObject smartObject, int slot)
    {
        base.OnUsedByAgent(agent, smartObject, slot);
        if (smartObject.GetFreeSlotIndex() != -1)
        {
            Breed(smartObject);
        }
    }

    // A new mouse in the home's first free slot, which it owns: the home it goes back to.
    private void Breed(SmartObject home)
    {
        int slot = home.GetFreeSlotIndex();
        MouseAgent mouse = Instantiate(mousePrefab, home.GetSlotPosition(slot), Quaternion.identity);
        mouse.SetHome(home);
        home.Claim(slot, mouse.gameObject);
    }
}
