/*
 * Static battle math: effective stats, hit and critical rolls, physical and skill damage, spell
 * and item amounts, escape chance and weighted target picking. Most formulas read a character's
 * active statuses (nonzero RemainingTurns) and add up trait values looked up in BTL_TraitDatabase
 * through GetTraitValue. Within one type these values add; across types they multiply. Random
 * draws use UnityEngine.Random's global state. Results are floored to ints. Stats and damage never
 * drop below 1, and spell and heal amounts never drop below 0.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
public static class BTL_BattleCalculator
{
    // Basic stats
    public static int GetEffectiveATK(SHA_Character c)
    {
        float mul = 1f;
        if (c.Statuses != null)
        {
            for (int i = 0; i < c.Statuses.Count; i++)
            {
                var s = c.Statuses[i];
                // Each active BuffATK multiplies the factor by (1+Rate), so two +20% buffs give
                // 1.44, not 1.4. Any nonzero RemainingTurns counts as active, negative values
                // included.
                if (s.Type == BTL_StatusType.BuffATK && s.RemainingTurns != 0)
                {
                    mul *= (1f + s.Rate);
                }
            }
        }

        // All EffectiveATKUp trait values are summed before applying, e.g. 0.1 and 0.05 give
        // ×1.15.
        mul *= (1f + GetTraitValue(c, BTL_TraitType.EffectiveATKUp));

        // Curse applies last: ATK 100 with one +20% buff and Curse gives 100×1.2×0.8 = 96.
        if (HasAilment(c, BTL_StatusType.Curse)) mul *= 0.80f;

        return Mathf.Max(1, Mathf.FloorToInt(c.ATK * mul));
    }

    /// <summary>
    /// Same steps as GetEffectiveATK, using BuffDEF, EffectiveDEFUp and the same 20% Curse cut.
    /// </summary>
    public static int GetEffectiveDEF(SHA_Character c)
    {
        float mul = 1f;
        if (c.Statuses != null)
        {
            for (int i = 0; i < c.Statuses.Count; i++)
            {
                var s = c.Statuses[i];
                if (s.Type == BTL_StatusType.BuffDEF && s.RemainingTurns != 0)
                {
                    mul *= (1f + s.Rate);
                }
            }
        }

        mul *= (1f + GetTraitValue(c, BTL_TraitType.EffectiveDEFUp));

        if (HasAilment(c, BTL_StatusType.Curse)) mul *= 0.80f;

        return Mathf.Max(1, Mathf.FloorToInt(c.DEF * mul));
    }

    /// <summary>
    /// Same steps as GetEffectiveATK, using BuffAGI, EffectiveAGIUp and the same 20% Curse cut.
    /// </summary>
    public static int GetEffectiveAGI(SHA_Character c)
    {
        float mul = 1f;
        if (c.Statuses != null)
        {
            for (int i = 0; i < c.Statuses.Count; i++)
            {
                var s = c.Statuses[i];
                if (s.Type == BTL_StatusType.BuffAGI && s.RemainingTurns != 0)
                {
                    mul *= (1f + s.Rate);
                }
            }
        }

        mul *= (1f + GetTraitValue(c, BTL_TraitType.EffectiveAGIUp));

        if (HasAilment(c, BTL_StatusType.Curse)) mul *= 0.80f;

        return Mathf.Max(1, Mathf.FloorToInt(c.AGI * mul));
    }

    // Hit rate (units: 0..1) — with Trait / status support
    public static float CalcHitRate(SHA_Character atk, SHA_Character def)
    {
        // Starts at 95% and shifts by 0.25% per point of effective AGI lead. AGI 60 against 40
        // gives 1.00 here, and the final clamp later caps it at 0.99.
        float accuracy = 0.95f + (GetEffectiveAGI(atk) - GetEffectiveAGI(def)) * 0.0025f;

        // Fixed evasion boost (Trait)
        float evasionUp = GetTraitValue(def, BTL_TraitType.EvasionUpFlat);
        // The trait evasion is subtracted unclamped, while the status, cover and self-miss terms
        // below are each clamped to 0..1.
        accuracy -= evasionUp;

        // Fixed evasion boost (Status)
        accuracy -= Mathf.Clamp01(GetStatusRateSum(def, BTL_StatusType.EvasionUpFlatBuff));

        // Cover only adds evasion when the defender has both the Cover status and a
        // CoverEvasionUpFlat trait.
        if (HasAilment(def, BTL_StatusType.Cover))
        {
            accuracy -= Mathf.Clamp01(GetTraitValue(def, BTL_TraitType.CoverEvasionUpFlat));
        }

        if (HasAilment(atk, BTL_StatusType.Blind))
        {
            accuracy -= 0.20f;
        }

        // Fixed miss rate for attacker (Trait)
        float hitDown = GetTraitValue(atk, BTL_TraitType.HitRateDownFlatSelf);
        // Fallback for trait.stalwart
        if (hitDown <= 0f && atk != null && atk.TraitIds != null && atk.TraitIds.Contains("trait.stalwart"))
        {
            // The stalwart trait adds a flat 5% miss only when the summed HitRateDownFlatSelf
            // value is not positive, so the two never stack.
            hitDown += 0.05f;
        }
        accuracy -= Mathf.Clamp01(hitDown);

        // Whatever the modifiers, the chance to hit stays between 5% and 99%.
        return Mathf.Clamp(accuracy, 0.05f, 0.99f);
    }

    public static bool RollHit(SHA_Character atk, SHA_Character def)
    {
        float r = CalcHitRate(atk, def);
        return UnityEngine.Random.value < r;
    }

    public static bool RollCritical(SHA_Character atk, float rateMul = 1f)
    {
        // The rate is (CritRate + CritUpFlat) times the multiplier. The multiplier is floored at
        // 0.01, so a zero or negative rateMul still scales the rate rather than zeroing or
        // flipping it. This overload applies no defender reduction.
        float r = (atk.CritRate + GetTraitValue(atk, BTL_TraitType.CritUpFlat)) * Mathf.Max(0.01f, rateMul);
        return UnityEngine.Random.value < Mathf.Clamp01(r);
    }

    public static bool RollCritical(SHA_Character atk, float rateMul, SHA_Character def)
    {
        float base01 = atk.CritRate + GetTraitValue(atk, BTL_TraitType.CritUpFlat);
        float r = base01 * Mathf.Max(0.01f, rateMul);
        if (def != null)
        {
            // The defender's CritReceivedDownFlat is subtracted after scaling, e.g. 0.10×1.5 −
            // 0.05 = 0.10.
            r -= GetTraitValue(def, BTL_TraitType.CritReceivedDownFlat);
        }
        return UnityEngine.Random.value < Mathf.Clamp01(r);
    }

    // Physical damage (units: %=rate)
    public static int CalcPhysicalDamage(SHA_Character atk, SHA_Character def, bool isCritical, bool targetGuarding)
    {
        if (isCritical)
        {
            // Critical hits use raw ATK×2. They ignore DEF, buffs, Curse, random variance and the
            // DamageTakenDown/Up traits; only guard and the DamageCut status reduce them.
            int critDmg = Mathf.Max(1, Mathf.FloorToInt(atk.ATK * 2f));
            if (targetGuarding) critDmg = Mathf.FloorToInt(critDmg * 0.5f);

            // Defender buff: physical damage cut (status) — crit also honors status
            float critCut = Mathf.Clamp01(GetStatusRateSum(def, BTL_StatusType.DamageCut));
            // DamageCut rates are summed and clamped to 0..1. A sum of 1 or more zeroes the damage
            // here, and the Max(1) below then restores it to 1.
            critDmg = Mathf.FloorToInt(critDmg * (1f - critCut));

            return Mathf.Max(1, critDmg);
        }

        // Base damage is effective ATK minus half effective DEF, at least 1. Then 0..floor(ATK/8)
        // is added and the total is scaled by 0.875..1.125. Example: ATK 100, DEF 40 gives base
        // 80, offset 0..12, so roughly 70..103 before reductions.
        int baseDamage = Mathf.Max(1, Mathf.FloorToInt((GetEffectiveATK(atk) - (GetEffectiveDEF(def) * 0.5f))));
        int fixedOffset = Mathf.FloorToInt(GetEffectiveATK(atk) * 0.125f);
        // Integer Random.Range excludes its upper bound, so +1 lets the offset reach fixedOffset
        // itself.
        int randomErrorRate = fixedOffset > 0 ? UnityEngine.Random.Range(0, fixedOffset + 1) : 0;
        float variance = UnityEngine.Random.Range(0.875f, 1.125f);
        float dmg = Mathf.FloorToInt((baseDamage + randomErrorRate) * variance);

        // Adjustments run in a fixed order, each floored: guard halves, then the DamageTakenDown
        // trait, then the DamageCut status, then DamageTakenUp raises the result.
        if (targetGuarding) dmg = Mathf.FloorToInt(dmg * 0.5f);

        // Damage taken reduction (Trait)
        float taken = GetTraitValue(def, BTL_TraitType.DamageTakenDown);
        if (taken > 0f)
        {
            // The trait value is not clamped, so a sum of 1 or more drives this to zero or below;
            // the final Max(1) returns 1.
            dmg = Mathf.FloorToInt(dmg * (1f - taken));
        }

        // Defender buff: physical damage cut (DamageCut)
        float physCut = Mathf.Clamp01(GetStatusRateSum(def, BTL_StatusType.DamageCut));
        if (physCut > 0f)
        {
            dmg = Mathf.FloorToInt(dmg * (1f - physCut));
        }

        // Self-taken damage increase
        float dmgUp = GetTraitValue(def, BTL_TraitType.DamageTakenUp);
        if (dmgUp <= 0f && def != null && def.TraitIds != null)
        {
            // The lightfoot traits add 5% damage taken only when no positive DamageTakenUp trait
            // value exists.
            if (def.TraitIds.Contains("trait.lightfoot") || def.TraitIds.Contains("trait.lightfoot_plus"))
            {
                dmgUp += 0.05f;
            }
        }
        if (dmgUp > 0f)
        {
            dmg = Mathf.FloorToInt(dmg * (1f + dmgUp));
        }

        return Mathf.Max(1, Mathf.FloorToInt(dmg));
    }

    // Spell amount
    public static int CalcSpellAmount(BTL_Spell spell)
    {
        // Power is scaled by a uniform 0.95..1.05 factor and floored, so Power 40 yields 38..42.
        float variteY = UnityEngine.Random.Range(0.95f, 1.05f);
        int amount = Mathf.FloorToInt(spell.Power * variteY);
        return Mathf.Max(0, amount);
    }

    /// <summary>
    /// The caster's summed SpellPowerUp is applied as a separate step after CalcSpellAmount, e.g.
    /// 40 with +0.25 becomes 50.
    /// </summary>
    public static int ApplySpellPowerUp(SHA_Character caster, int amount)
    {
        float up = GetTraitValue(caster, BTL_TraitType.SpellPowerUp);
        if (up > 0f)
        {
            amount = Mathf.FloorToInt(amount * (1f + up));
        }
        return Mathf.Max(0, amount);
    }

    // Item healing
    public static int CalcItemHpHeal(BTL_Item item)
    {
        // VarianceRate is a ± fraction of the base, so 0.1 on HealHpBase 100 gives 90..110.
        float variteY = UnityEngine.Random.Range(1f - item.VarianceRate, 1f + item.VarianceRate);
        return Mathf.Max(0, Mathf.FloorToInt(item.HealHpBase * variteY));
    }

    public static int CalcItemMpHeal(BTL_Item item)
    {
        float variteY = UnityEngine.Random.Range(1f - item.VarianceRate, 1f + item.VarianceRate);
        return Mathf.Max(0, Mathf.FloorToInt(item.HealMpBase * variteY));
    }

    public static bool IsAnyBoss(IList<SHA_Character> enemies)
    {
        for (int i = 0; i < enemies.Count; i++)
        {
            var e = enemies[i];
            // Null or dead enemies are skipped, so a defeated boss no longer counts.
            if (e != null && e.IsAlive && e.IsBoss) return true;
        }
        return false;
    }

    public static bool RollRunSuccess(IList<SHA_Character> allies, IList<SHA_Character> enemies)
    {
        float allyAGIAvg = AvgAGI(allies);
        float enemyAGIAvg = AvgAGI(enemies);
        // Starts at 50% and shifts by 0.25% per point of raw average AGI lead, clamped to 10..90%.
        // Allies averaging 50 against enemies averaging 30 gives 55%.
        float rate = 0.5f + (allyAGIAvg - enemyAGIAvg) * 0.0025f;
        rate = Mathf.Clamp(rate, 0.1f, 0.9f);
        return UnityEngine.Random.value < rate;
    }

    public static float AvgAGI(IList<SHA_Character> list)
    {
        int sum = 0;
        int cnt = 0;
        for (int i = 0; i < list.Count; i++)
        {
            var c = list[i];
            if (c == null || !c.IsAlive) continue;
            sum += c.AGI;
            cnt += 1;
        }
        // An empty or all-dead list averages 0 instead of dividing by zero.
        if (cnt <= 0) return 0f;
        return (float)sum / cnt;
    }

    // Target selection with party-position bias + traits
    public static SHA_Character ChooseTargetWeighted(IList<SHA_Character> party)
    {
        float total = 0f;
        float[] weights = new float[party.Count];
        for (int i = 0; i < party.Count; i++)
        {
            var c = party[i];
            if (c == null || !c.IsAlive) { weights[i] = 0f; continue; }

            int row = i + 1;
            // Weight depends on list index, and dead or null slots still take an index. Indices
            // 0..4 weigh 1.0, 0.8, 0.6, 0.4 and 0.2; later slots get the 0.1 floor.
            float w = Mathf.Max(0.1f, 1f - 0.2f * (row - 1));

            // Cloud-step trait: higher likelihood to be targeted
            if (c.TraitIds != null && c.TraitIds.Contains("trait.cloud_step"))
            {
                w *= 1.5f;
            }

            // Taunt: much higher likelihood to be targeted
            if (HasAilment(c, BTL_StatusType.Taunt))
            {
                // cloud_step and Taunt multiply together, so a member with both gets ×3.
                w *= 2f;
            }

            weights[i] = w;
            total += w;
        }

        // Returns null when no living member has any weight.
        if (total <= 0f) return null;

        // Roulette pick: subtract each weight until pick falls inside one. With weights 1.0 and
        // 0.8 and pick 1.3, the second member is returned.
        float pick = UnityEngine.Random.value * total;
        for (int i = 0; i < party.Count; i++)
        {
            if (weights[i] <= 0f) continue;
            if (pick < weights[i]) return party[i];
            pick -= weights[i];
        }

        // Reached only if float rounding leaves pick at or past the last weight; the first living
        // member is returned instead.
        for (int i = 0; i < party.Count; i++)
        {
            if (party[i] != null && party[i].IsAlive) return party[i];
        }

        return null;
    }

    // Sum of the values of the equipped traits of the given type
    public static float GetTraitValue(SHA_Character c, BTL_TraitType type)
    {
        // Trait ids the database does not return are skipped, and a repeated id in TraitIds counts
        // once per occurrence.
        if (c == null || c.TraitIds == null) return 0f;
        float sum = 0f;
        for (int i = 0; i < c.TraitIds.Count; i++)
        {
            var t = BTL_TraitDatabase.Get(c.TraitIds[i]);
            if (t == null) continue;
            if (t.Type != type) continue;
            sum += t.Value;
        }
        return sum;
    }

    // Sum of the rates of active statuses of the given type (0 remaining turns counts as inactive)
    public static float GetStatusRateSum(SHA_Character c, BTL_StatusType type)
    {
        if (c == null || c.Statuses == null) return 0f;
        float sum = 0f;
        for (int i = 0; i < c.Statuses.Count; i++)
        {
            var s = c.Statuses[i];
            if (s.Type != type) continue;
            // Rates of one type add up, e.g. two 0.3 DamageCut statuses give 0.6. The sum is not
            // clamped here, so callers clamp where needed.
            if (s.RemainingTurns == 0) continue;
            sum += s.Rate;
        }
        return sum;
    }

    /// <summary>
    /// True when any status of the type has nonzero remaining turns; its Rate is not looked at.
    /// </summary>
    private static bool HasAilment(SHA_Character c, BTL_StatusType type)
    {
        if (c == null || c.Statuses == null) return false;
        for (int i = 0; i < c.Statuses.Count; i++)
        {
            var s = c.Statuses[i];
            if (s.Type != type) continue;
            if (s.RemainingTurns == 0) continue;
            return true;
        }
        return false;
    }

    // Skill damage (units: %=rate) - CalcPhysicalDamage based + trait multipliers
    public static int CalcSkillDamage(SHA_Character atk, SHA_Character def, BTL_Skill skill, bool isCritical)
    {
        // Skill side defense ignore rate
        int effectiveDEF = Mathf.Max(1, Mathf.FloorToInt(GetEffectiveDEF(def) * (1f - Mathf.Clamp01(skill.DefIgnoreRate))));

        // Effective DEF is first reduced by the clamped DefIgnoreRate, floor 1, so 0.5 on DEF 40
        // leaves 20. The roll then matches the physical formula.
        int baseDamage = Mathf.Max(1, Mathf.FloorToInt((GetEffectiveATK(atk) - (effectiveDEF * 0.5f))));
        int fixedOffset = Mathf.FloorToInt(GetEffectiveATK(atk) * 0.125f);
        int randomErrorRate = fixedOffset > 0 ? UnityEngine.Random.Range(0, fixedOffset + 1) : 0;
        float variance = UnityEngine.Random.Range(0.875f, 1.125f);
        // Power is a percent, so Power 150 on a roll of 80 gives 120. Guard, DamageCut and the
        // DamageTaken traits are not applied to skill damage.
        float dmg = Mathf.FloorToInt((baseDamage + randomErrorRate) * variance) * (skill.Power / 100f);     // Skill power in percent

        // --- Skill side Effect ---
        // Enrage: damage up at half HP or less
        float finalMul = ((atk.HP * 2) <= atk.MaxHP) ? GetTraitValue(atk, BTL_TraitType.EnrageDamageUp) : 0f;
        
        // Skill power up (Trait)
        float skillMul = GetTraitValue(atk, BTL_TraitType.SkillPowerUp);

        // Apply final multipliers (rounding down)
        float finalDamage = Mathf.Max(1f, Mathf.FloorToInt(dmg * (1f + finalMul) * (1f + skillMul)));

        // Skill side: bonus when self HP is at or below rate
        if (skill.SelfHpBelowRate > 0f)
        {
            // The threshold is floored: MaxHP 99 at rate 0.3 gives 29. The bonus multiplier is not
            // floored until the return.
            int threshold = Mathf.FloorToInt(atk.MaxHP * skill.SelfHpBelowRate);
            if (atk.HP <= threshold)
            {
                finalDamage *= (1f + skill.SelfHpBelowMul);
            }
        }

        // Critical override: ignore/override other multipliers
        if (isCritical)
        {
            // A crit replaces everything above, skill power and HP bonuses included, with
            // effective ATK×2, ignoring DEF.
            finalDamage = Mathf.Max(1, Mathf.FloorToInt(GetEffectiveATK(atk) * 2f));
        }

        // Awakening style bonus (HP 100%)
        if (atk.HP >= atk.MaxHP)
        {
            // This runs after the crit override, so a crit at full HP still gets AwakenedDamageUp.
            float awakenMul = GetTraitValue(atk, BTL_TraitType.AwakenedDamageUp);
            if (awakenMul > 0f)
            {
                finalDamage = Mathf.Max(1, Mathf.FloorToInt(finalDamage * (1f + awakenMul)));
            }
        }

        return Mathf.Max(1, Mathf.FloorToInt(finalDamage));
    }

    public static float AdjustAilmentChance(SHA_Character target, float baseChance)
    {
        float res = GetTraitValue(target, BTL_TraitType.AilmentResistUp);
        float down = GetTraitValue(target, BTL_TraitType.AilmentResistDown);

        // res=0.3 => 30% less, down=0.1 => 10% more
        float mul = 1f + down - res;
        // Resist and weakness shift the chance linearly: base 0.5 with res 0.3 and down 0.1 gives
        // 0.5×0.8 = 0.4. A net res of 1 or more clamps to 0.
        return Mathf.Clamp01(baseChance * mul);
    }
}
