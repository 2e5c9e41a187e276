/*
 * Static registry of spells by Id, filled lazily with built-in attack, heal and buff spells on the
 * first Get or All, and replaceable as a whole through LoadFromExternal. Attack and heal spells
 * carry their strength in Power. Buff entries use Power 0 and put their effect either in the
 * stat-mod fields or in the inflict-status fields. No built-in entry sets Element, so each keeps
 * the enum's default value. Clear marks the registry initialized, so the built-ins are not added
 * back after an external load.
 */
using System.Collections.Generic;

public static class BTL_SpellDatabase
{
    static readonly Dictionary<string, BTL_Spell> _spells = new();
    static bool _initialized = false;

    static void EnsureInit()
    {
        if (_initialized) return;
        // Sixteen distinct Ids are registered below, so no built-in overwrites another.
        _initialized = true;

        // Power（=k2 値）はYAML側から上書きされる想定のためここでは初期値を軽めに設定
        Register(new BTL_Spell
        {
            Id = "spell.ember",
            Name = "紅火",
            Power = 16,
            MpCost = 2,
            Kind = BTL_SpellKind.Attack,
            TargetType = BTL_TargetType.OneEnemy,

        });

        // A stronger single-target version of ember: Power 22 against 16, for twice the MP (4
        // against 2).
        Register(new BTL_Spell
        {
            Id = "spell.ember2",
            Name = "紅火・強",
            Power = 22,
            MpCost = 4,
            Kind = BTL_SpellKind.Attack,
            TargetType = BTL_TargetType.OneEnemy,
        });

        // Hitting every enemy costs more MP and lowers Power: 14 at 6 MP, against ember's 16 at 2.
        Register(new BTL_Spell
        {
            Id = "spell.ember_all",
            Name = "紅火・全",
            Power = 14,
            MpCost = 6,
            Kind = BTL_SpellKind.Attack,
            TargetType = BTL_TargetType.AllEnemies,
        });

        // ===== 回復系 =====

        Register(new BTL_Spell
        {
            Id = "spell.mend",
            Name = "小癒し",
            Power = 32,
            MpCost = 3,
            Kind = BTL_SpellKind.Heal,
            TargetType = BTL_TargetType.OneAlly,

        });

        // ===== スキル付与系 =====BuffATK, BuffDEF, BuffINT, BuffAGI,
        Register(new BTL_Spell
        {
            Id = "spell.quickstep",
            Name = "俊歩",
            Power = 0,
            MpCost = 3,
            Kind = BTL_SpellKind.Buff,
            TargetType = BTL_TargetType.OneAlly,
            ApplyStatMod = true,
            StatModType = BTL_StatusType.BuffAGI,
            StatModRate = 0.2f,
            StatModTurns = 3
        });

        // The three stat buffs (quickstep, ironhide and forceup) differ only in StatModType. They
        // share rate 0.2, 3 turns and an MP cost of 3.
        Register(new BTL_Spell
        {
            Id = "spell.ironhide",
            Name = "鋼皮",
            Power = 0,
            MpCost = 3,
            Kind = BTL_SpellKind.Buff,
            TargetType = BTL_TargetType.OneAlly,
            ApplyStatMod = true,
            StatModType = BTL_StatusType.BuffDEF,
            StatModRate = 0.2f,
            StatModTurns = 3
        });

        Register(new BTL_Spell
        {
            Id = "spell.forceup",
            Name = "力衝",
            Power = 0,               // バフは倍率/率を使うのでPowerは0でOK
            MpCost = 3,
            Kind = BTL_SpellKind.Buff,
            TargetType = BTL_TargetType.OneAlly,
            ApplyStatMod = true,
            StatModType = BTL_StatusType.BuffATK,
            StatModRate = 0.2f,
            StatModTurns = 3
        });

        // Kind is Buff, yet this spell targets one enemy and uses the inflict-status fields
        // instead of ApplyStatMod. Sleep lasts 2 turns with StatusChance 0.9.
        Register(new BTL_Spell
        {
            Id = "spell.shadowbind",
            Name = "影縛り",
            Power = 0,
            MpCost = 4,
            Kind = BTL_SpellKind.Buff,           // 実体は「敵へのデバフ」だが分類はBuffでOK
            TargetType = BTL_TargetType.OneEnemy,
            InflictStatus = true,
            StatusType = BTL_StatusType.Sleep,
            StatusTurns = 2,
            StatusChance = 0.9f,
        });

        // Follows the same pattern as shadowbind, with poison for 3 turns at chance 1.0.
        Register(new BTL_Spell
        {
            Id = "spell.poisonmist",
            Name = "毒霧",
            Power = 0,
            MpCost = 3,
            Kind = BTL_SpellKind.Buff,           // 敵へのデバフ付与
            TargetType = BTL_TargetType.OneEnemy,
            InflictStatus = true,
            StatusType = BTL_StatusType.Poison,
            StatusTurns = 3,                  // 毒の上限3ターン想定
            StatusChance = 1.0f,
        });

        // ===== 属性魔法（単体・全体） =====

        Register(new BTL_Spell
        {
            Id = "spell.flamewave",
            Name = "烈火陣",
            Power = 14,
            MpCost = 4,
            Kind = BTL_SpellKind.Attack,
            TargetType = BTL_TargetType.AllEnemies,
        });

        // Frost matches ember with Power 16 at cost 2. Frost_all has ember_all's Power 14 at one
        // MP less.
        Register(new BTL_Spell
        {
            Id = "spell.frost",
            Name = "氷晶弾",
            Power = 16,
            MpCost = 2,
            Kind = BTL_SpellKind.Attack,
            TargetType = BTL_TargetType.OneEnemy,

        });
        Register(new BTL_Spell
        {
            Id = "spell.frost_all",
            Name = "氷槍陣",
            Power = 14,
            MpCost = 5,
            Kind = BTL_SpellKind.Attack,
            TargetType = BTL_TargetType.AllEnemies,

        });

        // Thunderclap and bolt_all both hit all enemies. Bolt_all costs 3 more MP (8 against 5)
        // for Power 18 instead of 15.
        Register(new BTL_Spell
        {
            Id = "spell.thunderclap",
            Name = "雷槌",
            Power = 15,
            MpCost = 5,
            Kind = BTL_SpellKind.Attack,
            TargetType = BTL_TargetType.AllEnemies  // ★ 全体
        });

        Register(new BTL_Spell
        {
            Id = "spell.bolt",
            Name = "雷撃",
            Power = 18,
            MpCost = 3,
            Kind = BTL_SpellKind.Attack,
            TargetType = BTL_TargetType.OneEnemy
        });

        Register(new BTL_Spell
        {
            Id = "spell.bolt_all",
            Name = "雷嵐",
            Power = 18,
            MpCost = 8,
            Kind = BTL_SpellKind.Attack,
            TargetType = BTL_TargetType.AllEnemies
        });

        // ===== 回復系（全体） =====
        Register(new BTL_Spell
        {
            Id = "spell.mend_all",
            Name = "小癒し・全",
            Power = 24,           // 単体より低く（※=k2 をYAMLで調整）
            MpCost = 6,
            Kind = BTL_SpellKind.Heal,
            TargetType = BTL_TargetType.AllAllies
        });
    }

    /// <summary>
    /// A repeated Id replaces the earlier spell. Register does not run EnsureInit, so a built-in
    /// added later overwrites an earlier registration with the same Id.
    /// </summary>
    public static void Register(BTL_Spell s) { _spells[s.Id] = s; }
    public static BTL_Spell Get(string id) { EnsureInit(); return _spells.TryGetValue(id, out var s) ? s : null; }
    public static IEnumerable<BTL_Spell> All() { EnsureInit(); return _spells.Values; }

    public static void Clear() { _spells.Clear(); _initialized = true; }
    /// <summary>
    /// Replaces the whole set, built-ins included; an empty list leaves no spells at all.
    /// </summary>
    public static void LoadFromExternal(IEnumerable<BTL_Spell> list)
    {
        Clear();
        foreach (var s in list) Register(s);
    }
}
