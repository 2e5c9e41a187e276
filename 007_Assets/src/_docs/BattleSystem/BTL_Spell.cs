using System;

[Serializable]
public class BTL_Spell
{
    public string Id;
    public string Name;
    public string Desc;
    public int Power;
    public int MpCost;

    public BTL_SpellKind Kind;      // Attack / Heal / Buff
    public BTL_TargetType TargetType; // OneEnemy / AllEnemies / OneAlly / AllAllies
    public BTL_Element Element;     // None / Fire / Frost / Thunder

    // 付与系: 攻撃に状態異常を付与する場合など
    public bool InflictStatus = false;
    public BTL_StatusType StatusType = BTL_StatusType.None;
    public int StatusTurns = 0;
    public float StatusChance = 1f;

    // バフの値
    public bool ApplyStatMod = false;                  // バフならtrue
    public BTL_StatusType StatModType = BTL_StatusType.None; // BuffATK/DEF/INT/AGI
    public float StatModRate = 0f;                     // 0.2/0.5/0.8
    public int StatModTurns;
}
