using System;

// 回復専用アイテム（やくそう / まほうのせいすい 等）
[Serializable]
public class BTL_Item
{
    public string Id;                 // "item.herb" / "item.magicwater"
    public string Name;               // 表示名
    public int HealHpBase;            // やくそう: 30 / まほうのせいすい: 0
    public int HealMpBase;            // まほうのせいすい: 10 / やくそう: 0
    public BTL_TargetType TargetType; // 基本 OneAlly
    public float VarianceRate = 0.15f; // 乱数幅（±15%）
}
