using UnityEngine;
public class BTL_BattleAction
{
    public BTL_ActionType Type;
    public SHA_Character Actor;   // Action executor
    public SHA_Character Target;  // Target
    public string SpellId;        // For Action.Spell
    public string ItemId;         // For Action.Item
}
