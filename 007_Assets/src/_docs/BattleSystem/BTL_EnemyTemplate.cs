/*
 * Serializable description of one enemy, filled by BTL_EnemyDbLoader and read by BTL_EnemyFactory.
 * The nested blocks and lists are created along with the object, so code can write into Stats,
 * Image and the id lists without null checks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// JSONで読み込む敵スキーマ。
/// - Stats.* は大文字（JsonUtility向け）
/// </summary>

[Serializable]
public class BTL_EnemySpec
{
    // === メタ情報 ===
    public string Id;
    public string Name;
    public string Desc;
    public int Level;
    public bool IsBoss;

    // レアリティ（デフォルトC）
    public BTL_Rarity8 Rarity = BTL_Rarity8.C;
    /// <summary>
    /// The rank band also defaults to C, matching the loader's fallback for missing or unknown
    /// text.
    /// </summary>
    public BTL_RankBand RankBand = BTL_RankBand.C;

    // 作成/出典
    public string CreatedAt;
    public string Source; // "seed" | "llm"

    // === ステータス ===
    [Serializable]
    public class StatsBlock
    {
        public int MaxHP;
        public int MaxMP;
        public int ATK;
        public int DEF;
        public int AGI;
        public int INT;
        public int LUK;
    }
    /// <summary>
    /// The loader and the factory dereference Stats directly, and the loader also dereferences
    /// Image, so neither may be set to null.
    /// </summary>
    public StatsBlock Stats = new StatsBlock();

    // === 特性/スキル/魔法 ===
    public List<string> TraitIds = new List<string>();
    public List<string> SkillIds = new List<string>();
    public List<string> SpellIds = new List<string>();

    // === 画像（任意） ===
    [Serializable]
    public class ImageInfo
    {
        public string path;     // e.g. /images/enemies/e_abc123.png （Resourcesは拡張子なし）
        public string title;    // 生成時のプロンプト等
        public int seed;          // 0なら無指定
        public string variant;  // "sprite_front" など
    }
    public ImageInfo Image = new ImageInfo();
}
