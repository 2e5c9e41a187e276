/*
 * Keeps healing items in a static dictionary that EnsureInit fills with two built-ins on the first
 * Get or All.
 */
using System.Collections.Generic;

// Skill/Spell と同じパターン：static辞書 + 初回遅延初期化
public static class BTL_ItemDatabase
{
    static readonly Dictionary<string, BTL_Item> _items = new();
    static bool _initialized = false;

    static void EnsureInit()
    {
        if (_initialized) return;
        _initialized = true;

        Register(new BTL_Item {
            Id = "item.herb", Name = "やくそう",
            HealHpBase = 30, HealMpBase = 0,
            VarianceRate = 0.15f,
            TargetType = BTL_TargetType.OneAlly
        });

        Register(new BTL_Item {
            Id = "item.magicwater", Name = "まほうのせいすい",
            HealHpBase = 0, HealMpBase = 10,
            VarianceRate = 0.15f,
            TargetType = BTL_TargetType.OneAlly
        });
    }

    /// <summary>
    /// Register does not run EnsureInit. An item registered before the first lookup under a
    /// built-in Id is therefore overwritten by the built-in when initialization runs.
    /// </summary>
    public static void Register(BTL_Item i) { _items[i.Id] = i; }
    public static BTL_Item Get(string id) { EnsureInit(); return _items.TryGetValue(id, out var i) ? i : null; }
    public static IEnumerable<BTL_Item> All() { EnsureInit(); return _items.Values; }
}
