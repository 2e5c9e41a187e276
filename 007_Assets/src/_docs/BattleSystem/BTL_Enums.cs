// 戦闘データの列挙（jsonl の文字列は名前で Enum.TryParse される）

public enum BTL_ActionType { Attack, Skill, Spell, Item, Guard, Run }

public enum BTL_TargetType { OneEnemy, AllEnemies, OneAlly, AllAllies }

// データとローダーは Attack、コントローラーのダメージ分岐は Damage：同じ値
public enum BTL_SpellKind { Attack, Damage = Attack, Heal, Buff }

public enum BTL_Element { None, Fire, Frost, Thunder }

public enum BTL_SkillKind { Physical }

public enum BTL_SkillCategory { Normal, Song, Dance }

/// <summary>
/// The order of the three groups fixes the numeric values, so inserting a member shifts every later
/// status; None is 0, the default.
/// </summary>
public enum BTL_StatusType
{
    None,
    // 能力変化
    BuffATK, BuffDEF, BuffAGI,
    // 補助
    Cover, DamageCut, EvasionUpFlatBuff, Taunt, InitOrderBoostTemp, PerfectDodge,
    // 状態異常
    Curse, Blind, Sleep, Stun, Freeze, Paralysis, Confuse, Silence, Poison, Burn
}

/// <summary>
/// No explicit values, so each trait's number is its position in this list, starting at 0 for
/// InitOrderBoost.
/// </summary>
public enum BTL_TraitType
{
    InitOrderBoost, CritUpFlat, EvasionUpFlat, DamageTakenDown, RegenEndOfTurn, MpCostDownFlat, EnrageDamageUp,
    EffectiveATKUp, EffectiveDEFUp, EffectiveAGIUp, CoverEvasionUpFlat, HitRateDownFlatSelf, CritReceivedDownFlat,
    DamageTakenUp, SpellPowerUp, SkillPowerUp, AwakenedDamageUp, AilmentResistUp, AilmentResistDown,
    ReflectSpellChance, MpRegenEndOfTurnFlat, CounterOnDodgeChance, CounterOnPhysHitChance, SongPowerUp, DanceSuccessUpFlat
}

// UI の並び（G..S / D..S）でキャストされる
public enum BTL_Rarity8 { G, F, E, D, C, B, A, S }

/// <summary>
/// Five bands D to S; D is 0 here but 3 in BTL_Rarity8, so the two enums do not share numbers.
/// </summary>
public enum BTL_RankBand { D, C, B, A, S }
