/*
 * Serializable data for one skill with no logic of its own. The defaults describe a single hit
 * with crit multiplier 1, status chance 1 and every on-hit extra turned off.
 */
using System;

[Serializable]
public class BTL_Skill
{
    public string Id;
    public string Name;
    public string Desc;
    public BTL_SkillKind Kind;
    public BTL_SkillCategory Category;

    // 効果値
    public int Power;                 // 攻撃/回復の計算式に使用
    public int MpCost;                // MP消費

    // 対象
    public BTL_TargetType TargetType;

    // ==== 既存プロパティ ====
    public bool IgnoreGuard;          // ガード無視
    public bool LowerDef20OnHit;      // 被弾時DEF20%下降
    public float HitRateBonus;        // 命中補正（加算）
    public float DefIgnoreRate;       // 防御無視率（0～1）
    public float SelfHpBelowRate;      // 「自分のHPが〇%以下なら」条件
    public float SelfHpBelowMul;       // その時に与ダメ×倍率
    public float MulPerAllyAlive;      // 味方の生存数に応じて倍率加算（1人ごと+◯%）
    public float SelfDamageMaxHpRate;  // 自傷：自身の最大HPの指定割合ぶんダメージ（0～1）

    // --- 攻撃に合わせて付与できる状態異常 ---
    public bool InflictStatus = false;            // ← 付与フラグ
    /// <summary>
    /// Three separate on-hit groups each have their own on/off flag: InflictStatus,
    /// ApplyStatModOnHit and ApplyOtherOnHit.
    /// </summary>
    public BTL_StatusType StatusType = BTL_StatusType.None;
    public int StatusTurns = 0;

    // スキルの付加パラメータ
    public bool ApplyStatModOnHit = false;      // ← 被ダメ時に能力変化を付与するか
    public BTL_StatusType StatModTypeOnHit = BTL_StatusType.None; // BuffATK/BuffDEF/BuffINT/BuffAGI/ResistPhysical etc
    public float StatModRateOnHit = 0f;         // 変化率（0.2/0.5/0.8）
    /// <summary>
    /// This field has no default, so it starts at 0 unless it is set.
    /// </summary>
    public int StatModTurnsOnHit;             // 持続（YAMLで上書き可）

    // 被ダメ→他状態異常を自動付与（まひ／毒）
    public bool ApplyOtherOnHit = false;              // 付与するか
    public BTL_StatusType OtherOnHitType = BTL_StatusType.None; // Paralyze / Poison
    public float OtherOnHitRate = 0f;                 // 50/75/100% など
    public int OtherOnHitTurns = 0;                   // まひ1/2、毒3 など

    /// <summary>
    /// Among the built-ins in BTL_SkillDatabase, only gale_combo changes this, to 2.
    /// </summary>
    public int MultiHit = 1;                 // ← スキル内ヒット数
    public float CritRateMul = 1f;           // ← クリ確率の倍率（例：2=倍化）
    public float StatusChance = 1f;          // ← 基本命中（毒やまひ付与に使用）
}
