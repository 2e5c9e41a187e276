/*
 * Turns an enemy spec into a new battle character, raising stats to fixed minimums and starting it
 * with full HP and MP.
 */
using UnityEngine;

public static class BTL_EnemyFactory
{
    public static SHA_Character CreateCharacter(BTL_EnemySpec spec)
    {
        if (spec == null) return null;

        // Example: MaxHP 0 and MaxMP -3 give MaxHP = HP = 1 and MaxMP = MP = 0, and Level 0
        // becomes 1.
        var c = new SHA_Character
        {
            Id          = spec.Id,
            DisplayName = string.IsNullOrEmpty(spec.Name) ? spec.Id : spec.Name,
            IsPlayer    = false,
            IsBoss      = spec.IsBoss,
            Level       = Mathf.Max(1, spec.Level),

            MaxHP = Mathf.Max(1, spec.Stats.MaxHP),
            HP    = Mathf.Max(1, spec.Stats.MaxHP),
            MaxMP = Mathf.Max(0, spec.Stats.MaxMP),
            MP    = Mathf.Clamp(spec.Stats.MaxMP, 0, Mathf.Max(0, spec.Stats.MaxMP)),

            ATK = Mathf.Max(1, spec.Stats.ATK),
            DEF = Mathf.Max(0, spec.Stats.DEF),
            AGI = Mathf.Max(0, spec.Stats.AGI),
            INT = Mathf.Max(0, spec.Stats.INT),
            LUK = Mathf.Max(0, spec.Stats.LUK),

            CritRate = 0.05f
        };

        // Traits
        foreach (var tid in spec.TraitIds)
            if (!string.IsNullOrEmpty(tid))
                c.TraitIds.Add(tid);

        // Only trait ids reach the character; the spec's skill and spell lists are not copied.
        return c;
    }
}
