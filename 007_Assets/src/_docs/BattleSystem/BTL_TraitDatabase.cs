/*
 * Static registry of passive traits by Id, filled lazily with seven built-ins on the first Get or
 * All, and replaceable through LoadFromExternal. BTL_EnemyFactory copies trait Ids onto characters
 * as plain strings. Get turns such an Id back into its trait, or returns null for an unknown Id.
 */
using System.Collections.Generic;

public static class BTL_TraitDatabase
{
    static readonly Dictionary<string, BTL_Trait> _traits = new();
    static bool _initialized = false;

    static void EnsureInit()
    {
        if (_initialized) return;
        _initialized = true;

        // The scale of Value depends on Type: 20 here, fractions such as 0.05 or 0.1 for the
        // rate-like traits, and 1 for mind_saver.
        Register(new BTL_Trait
        {
            Id = "trait.first_gambit",
            Name = "先駆けの本能",
            Type = BTL_TraitType.InitOrderBoost,
            Value = 20
        });

        Register(new BTL_Trait
        {
            Id = "trait.sharp_eye",
            Name = "鋭い眼",
            Type = BTL_TraitType.CritUpFlat,
            Value = 0.05f
        });

        Register(new BTL_Trait
        {
            Id = "trait.swift_step",
            Name = "軽やかな足取り",
            Type = BTL_TraitType.EvasionUpFlat,
            Value = 0.05f
        });

        Register(new BTL_Trait
        {
            Id = "trait.stonehide",
            Name = "石皮",
            Type = BTL_TraitType.DamageTakenDown,
            Value = 0.1f
        });

        Register(new BTL_Trait
        {
            Id = "trait.spirit_spring",
            Name = "霊脈の恵み",
            Type = BTL_TraitType.RegenEndOfTurn,
            Value = 0.03f
        });

        Register(new BTL_Trait
        {
            Id = "trait.mind_saver",
            Name = "魔力節約",
            Type = BTL_TraitType.MpCostDownFlat,
            Value = 1
        });

        Register(new BTL_Trait
        {
            Id = "trait.enrage",
            Name = "逆鱗",
            Type = BTL_TraitType.EnrageDamageUp,
            Value = 0.15f
        });
    }

    public static void Register(BTL_Trait t) { _traits[t.Id] = t; }
    public static BTL_Trait Get(string id) { EnsureInit(); return _traits.TryGetValue(id, out var t) ? t : null; }
    public static IEnumerable<BTL_Trait> All() { EnsureInit(); return _traits.Values; }

    /// <summary>
    /// Marks the registry initialized, so the built-ins are not re-added after an external load.
    /// Register alone never triggers initialization.
    /// </summary>
    public static void Clear() { _traits.Clear(); _initialized = true; }
    public static void LoadFromExternal(IEnumerable<BTL_Trait> list)
    {
        Clear();
        foreach (var t in list) Register(t);
    }
}
