/*
 * Reads enemy definitions from up to three JSONL files, one JSON object per line, and turns each
 * into a BTL_EnemySpec. LoadAll walks EnumerateCandidateFiles in a fixed order and hands each kept
 * line to a lambda through TryLoadJsonl. It writes BTL_EnemyDatabase only after every file has
 * been read. Registration overwrites by Id, so an enemy defined in several files keeps the version
 * from the last file read. Call LoadAllSafe where a failure should only be logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// enemies.jsonl をロードしてBTL_EnemyDatabaseへ登録。
/// 探索順：
///  1) Assets/Scripts/_db/enemies.jsonl（普段の開発）
///  2) Assets/Scripts/_docs/_db/enemies.jsonl（docsを利用している場合）
///  3) Application.persistentDataPath/_db/enemies.jsonl（追加配布用）
/// </summary>
public static class BTL_EnemyDbLoader
{
    /// <summary>呼び出し用（例外は警告ログに出す）</summary>
    public static void LoadAllSafe()
    {
        // Line parse errors never reach here, because TryLoadJsonl catches them; a failure to read
        // a file does. The database is written only at the end of LoadAll, so after such a failure
        // it keeps its previous contents.
        try { LoadAll(); }
        catch (Exception ex) { Debug.LogWarning("[BTL_EnemyDbLoader] LoadAll failed: " + ex.Message + "\n" + ex.StackTrace); }
    }

    public static void LoadAll()
    {
        // ===== enemies =====
        var loaded = new List<BTL_EnemySpec>();

        foreach (var path in EnumerateCandidateFiles())
        {
            TryLoadJsonl(path, line =>
            {
                // A line that is not valid JSON throws here and is logged by TryLoadJsonl with its
                // line number. An entry without an id or a name is skipped without a log.
                var entry = JsonUtility.FromJson<EnemyEntry>(line);
                if (entry == null || string.IsNullOrEmpty(entry.id) || string.IsNullOrEmpty(entry.name)) return;

                // Empty or unknown rarity and rankBand text falls back to C. Missing numbers stay
                // 0 and missing strings stay null, as JsonUtility leaves them.
                var spec = new BTL_EnemySpec
                {
                    Id = entry.id,
                    Name = entry.name,
                    Desc = entry.desc,
                    Level = entry.level,
                    IsBoss = entry.isBoss,
                    Rarity = ParseEnum<BTL_Rarity8>(entry.rarity, BTL_Rarity8.C),
                    RankBand = ParseEnum<BTL_RankBand>(entry.rankBand, BTL_RankBand.C),
                    CreatedAt = entry.createdAt,
                    Source = entry.source
                };

                // Without a stats object, the spec keeps its newly built StatsBlock with every
                // stat at 0.
                if (entry.stats != null)
                {
                    spec.Stats.MaxHP = entry.stats.maxHP;
                    spec.Stats.MaxMP = entry.stats.maxMP;
                    spec.Stats.ATK = entry.stats.atk;
                    spec.Stats.DEF = entry.stats.def;
                    spec.Stats.AGI = entry.stats.agi;
                    spec.Stats.INT = entry.stats.@int;
                    spec.Stats.LUK = entry.stats.luk;
                }
                if (entry.traitIds != null) spec.TraitIds.AddRange(entry.traitIds);
                if (entry.skillIds != null) spec.SkillIds.AddRange(entry.skillIds);
                if (entry.spellIds != null) spec.SpellIds.AddRange(entry.spellIds);

                if (entry.image != null)
                {
                    spec.Image.path = entry.image.path;
                    spec.Image.title = entry.image.title;
                    spec.Image.seed = entry.image.seed;
                    spec.Image.variant = entry.image.variant;
                }

                loaded.Add(spec);
            });
        }

        // If no file yields an entry, the existing database is left as it is rather than emptied.
        if (loaded.Count > 0)
        {
            BTL_EnemyDatabase.LoadFromExternal(loaded);
        }

        Debug.Log($"[BTL_EnemyDbLoader] Loaded: enemies={loaded.Count}");
    }

    // ---------- helpers ----------

    static IEnumerable<string> EnumerateCandidateFiles()
    {
        var scripts = Path.Combine(Application.dataPath, "Scripts");
        var pathA = Path.Combine(scripts, "_db", "enemies.jsonl");
        var pathB = Path.Combine(scripts, "_docs", "_db", "enemies.jsonl");
        var pathC = Path.Combine(Application.persistentDataPath, "_db", "enemies.jsonl");

        // Existence is checked lazily as LoadAll enumerates. The order A, B, C decides which
        // duplicate Id wins, and C is read last.
        if (File.Exists(pathA)) yield return pathA;
        if (File.Exists(pathB)) yield return pathB;
        if (File.Exists(pathC)) yield return pathC;
    }

    static void TryLoadJsonl(string path, Action<string> onLine)
    {
        if (!File.Exists(path)) return;
        var lines = File.ReadAllLines(path);
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (string.IsNullOrEmpty(line)) continue;
            // Lines starting with # count as comments. The logged number is i + 1, so it is
            // 1-based and still counts the skipped lines.
            if (line.StartsWith("#")) continue;

            try { onLine(line); }
            catch (Exception e) { Debug.LogWarning($"[BTL_EnemyDbLoader] parse error at {Path.GetFileName(path)}:{i + 1} => {e.Message}"); }
        }
    }

    /// <summary>
    /// Parsing ignores case, so "ss" and "SS" give the same value. Enum.TryParse also accepts
    /// numeric text.
    /// </summary>
    static T ParseEnum<T>(string s, T def) where T : struct
        => string.IsNullOrEmpty(s) ? def : (Enum.TryParse<T>(s, true, out var v) ? v : def);

    // --- 受信スキーマ（JSONLのキーに合わせる：小文字で受ける） ---
    [Serializable] class EnemyEntry
    {
        public string id;
        public string name;
        public string desc;
        public int level;
        public bool isBoss;
        public string rarity;      // C/B/A/S/SS/SSS/L/R
        public string rankBand;    // A/B/C/D/E
        public Stats stats;
        public List<string> traitIds;
        public List<string> skillIds;
        public List<string> spellIds;
        public Image image;
        public string createdAt;
        public string source;
        [Serializable] public class Stats
        {
            public int maxHP, maxMP, atk, def, agi;
            /// <summary>
            /// The @ prefix lets the field named int match the JSON key "int", which LoadAll copies
            /// into INT.
            /// </summary>
            public int @int;
            public int luk;
        }
        [Serializable] public class Image
        {
            public string path;
            public string title;
            public int seed;
            public string variant;
        }
    }
}
