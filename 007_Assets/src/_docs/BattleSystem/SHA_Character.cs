using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class SHA_Character
{
    public string Id;
    public string DisplayName;

    public bool IsPlayer;       // true = 主人公(プレイヤー), false = 敵
    public bool IsBoss;         // 敵のみ使用: true ならボス / false は通常

    // --- ステータス ---
    public int Level = 1;
    public int MaxHP = 10;
    public int HP = 10;
    public int MaxMP = 5;
    public int MP = 5;

    public int ATK = 5;
    public int DEF = 5;
    public int AGI = 5;
    public int INT = 5;
    public int LUK = 5;

    public float CritRate = 0.05f;

    // --- 所持アイテム ---
    // key: itemId (例: "item.herb"), value: 所持数
    // 体力回復薬 item.herb
    // 魔力回復薬 item.magicwater
    public Dictionary<string, int> Inventory = new Dictionary<string, int>();

    // --- 特性・状態 ---
    public List<string> TraitIds = new List<string>();
    public List<BTL_StatusEffect> Statuses = new List<BTL_StatusEffect>();

    // ガード状態（このターンのみ守備1.5倍）
    public bool IsGuarding;

    public bool IsAlive => HP > 0;

    // ターン終了時に必ず解除
    public void ResetGuard() => IsGuarding = false;

    public void AddHP(int delta) => HP = Mathf.Clamp(HP + delta, 0, MaxHP);
    public void AddMP(int delta) => MP = Mathf.Clamp(MP + delta, 0, MaxMP);
}
