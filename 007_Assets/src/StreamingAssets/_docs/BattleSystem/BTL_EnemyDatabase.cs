/*
 * Holds enemy specs in one process-wide dictionary keyed by Id. The loader fills it through
 * LoadFromExternal, and callers read it with Get or All.
 */
using System.Collections.Generic;

/// <summary>
/// 敵テンプレのデータベース（_docs/BattleSystem等の既存パターン踏襲）
/// </summary>
public static class BTL_EnemyDatabase
{
    private static readonly Dictionary<string, BTL_EnemySpec> _enemies = new Dictionary<string, BTL_EnemySpec>();

    public static void Register(BTL_EnemySpec e)
    {
        // A spec with a null or empty Id is dropped without any log.
        if (e == null || string.IsNullOrEmpty(e.Id)) return;
        _enemies[e.Id] = e; // 上書き可
    }

    public static BTL_EnemySpec Get(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        return _enemies.TryGetValue(id, out var v) ? v : null;
    }

    public static IEnumerable<BTL_EnemySpec> All()
    {
        return _enemies.Values;
    }

    public static void Clear()
    {
        _enemies.Clear();
    }

    public static void LoadFromExternal(IEnumerable<BTL_EnemySpec> list)
    {
        // The clear runs before the null check, so a null list leaves the database empty.
        Clear();
        if (list == null) return;
        foreach (var e in list) Register(e);
    }
}
