/*
 * Static registry of skills by Id, filled lazily with five built-in physical skills on the first
 * Get or All. LoadFromExternal replaces the whole set with an external list. Clear marks the
 * registry initialized, so the built-ins do not come back afterwards.
 */
using System.Collections.Generic;

public static class BTL_SkillDatabase
{
    static readonly Dictionary<string, BTL_Skill> _skills = new();
    static bool _initialized = false;

    static void EnsureInit()
    {
        if (_initialized) return;
        _initialized = true;

        // ── 物理

        Register(new BTL_Skill { Id = "skill.air_slash", Name = "空裂斬", Kind = BTL_SkillKind.Physical, Power = 100, MpCost = 2, TargetType = BTL_TargetType.OneEnemy, HitRateBonus = 0.05f });
        Register(new BTL_Skill { Id = "skill.armor_shred", Name = "甲割り", Kind = BTL_SkillKind.Physical, Power = 90, MpCost = 3, TargetType = BTL_TargetType.OneEnemy, LowerDef20OnHit = true });
        // Combines an accuracy penalty of 0.10 with a doubled crit rate and guard bypass.
        Register(new BTL_Skill { Id = "skill.heartseeker", Name = "急所突き", Kind = BTL_SkillKind.Physical, Power = 110, MpCost = 3, TargetType = BTL_TargetType.OneEnemy, HitRateBonus = -0.10f, CritRateMul = 2f, IgnoreGuard = true });
        Register(new BTL_Skill
        {
            Id = "skill.gale_combo",
            Name = "疾風連撃",
            Kind = BTL_SkillKind.Physical,
            Power = 80,
            MpCost = 4,
            TargetType = BTL_TargetType.OneEnemy,
            MultiHit = 2
        });

        // 全体物理
        Register(new BTL_Skill { Id = "skill.whirlwind", Name = "旋風斬", Kind = BTL_SkillKind.Physical, Power = 70, MpCost = 5, TargetType = BTL_TargetType.AllEnemies });
    }

    /// <summary>
    /// A repeated Id replaces the earlier skill. Register does not trigger EnsureInit, so a skill
    /// registered before the first lookup can be replaced by a built-in with the same Id.
    /// </summary>
    public static void Register(BTL_Skill s) { _skills[s.Id] = s; }
    public static BTL_Skill Get(string id) { EnsureInit(); return _skills.TryGetValue(id, out var s) ? s : null; }
    public static IEnumerable<BTL_Skill> All() { EnsureInit(); return _skills.Values; }

    public static void Clear() { _skills.Clear(); _initialized = true; }
    public static void LoadFromExternal(IEnumerable<BTL_Skill> list)
    {
        Clear();
        foreach (var s in list) Register(s);
    }

}
