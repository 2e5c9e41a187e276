/*
 * Tracks one status applied to one character, with its rate and remaining turns.
 */
using System;

[Serializable]
public class BTL_StatusEffect
{
    public BTL_StatusType Type;
    public float Rate;          // 能力変化の乗算率（例：攻1.2 → 0.2）
    public int RemainingTurns;  // 残り行動回数（行動するたび-1）
    public string TargetId;     // 状態を受けたキャラクターID
}
