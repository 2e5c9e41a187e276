/*
 * Builds a random enemy definition from the options, fills in its stats and its trait, skill and
 * spell lists, optionally attaches a generated image, then writes it to disk and registers it in
 * memory. GenerateAndSaveAsync runs these steps in a fixed order. Stats scale with level and rank
 * band. Candidates from the trait, skill and spell databases are scored, normalised to 0..1 within
 * their own pool, and cut to a band-specific slice before a random draw. The image step is awaited
 * before saving so its path can be written into the record. Each record is appended as one JSON
 * line built through EnemyLine, progress goes to a text log, and the latest enemy goes to a
 * summary file that is overwritten on each run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

public static class BTL_EnemyGenerator
{
    public sealed class GenerateOptions
    {
        public string Name;                  // 未指定なら自動
        public string Desc;
        /// <summary>
        /// Values below 1 are raised to 1 when the spec is built.
        /// </summary>
        public int Level = 5;
        public bool IsBoss = false;
        public BTL_RankBand RankBand = BTL_RankBand.C;
        public BTL_Rarity8 Rarity = BTL_Rarity8.C;

        // Image
        public bool GenerateImage = true;
        /// <summary>
        /// Copied onto the spec's image only when the image step finds an output file.
        /// </summary>
        public string ImageTitle;
        /// <summary>
        /// Passed unchanged to the image bridge; with no default here it stays 0 unless the caller
        /// sets it.
        /// </summary>
        public int TimeoutMs;
    }

    public static async Task<BTL_EnemySpec> GenerateAndSaveAsync(GenerateOptions opt, CancellationToken cancellation = default)
    {
        // A null options object is replaced by defaults: level 5, rank C, rarity C, image
        // generation on.
        if (opt == null) opt = new GenerateOptions();

        // The id comes from the UTC clock down to milliseconds; for example, a run at 12:03:04.567
        // gives a suffix ending in _120304567.
        var id = $"enemy.gen_{DateTime.UtcNow:yyyyMMdd_HHmmssfff}";
        // Blank or whitespace-only names fall back to AutoName; supplied names are trimmed.
        var name = string.IsNullOrWhiteSpace(opt.Name) ? AutoName(opt.RankBand) : opt.Name.Trim();

        var spec = new BTL_EnemySpec
        {
            Id = id,
            Name = name,
            Desc = opt.Desc,
            Level = Mathf.Max(1, opt.Level),
            IsBoss = opt.IsBoss,
            RankBand = opt.RankBand,
            Rarity = opt.Rarity,
            CreatedAt = DateTime.UtcNow.ToString("o"),
            Source = "generator"
        };

        Debug.Log($"[EnemyGen] Start id={spec.Id} name={spec.Name} rank={spec.RankBand} rarity={spec.Rarity} lvl={spec.Level} boss={spec.IsBoss}");
        // AppendGenLog records each stage in LastEnemyGenLog.txt, so START, STATS, PICKS, IMAGE
        // and DONE trace one run, with APPEND lines from saving in between.
        AppendGenLog($"START: id={spec.Id} name={spec.Name} rank={spec.RankBand} rarity={spec.Rarity} lvl={spec.Level} boss={spec.IsBoss}");

        // Base stats by rank
        ApplyStatsByRank(spec, UnityEngine.Random.Range(int.MinValue, int.MaxValue));
        AppendGenLog($"STATS: HP {spec.Stats.MaxHP} MP {spec.Stats.MaxMP} ATK {spec.Stats.ATK} DEF {spec.Stats.DEF} AGI {spec.Stats.AGI} INT {spec.Stats.INT} LUK {spec.Stats.LUK}");

        // Picks
        PickTraitsSkillsSpells(spec);
        AppendGenLog($"PICKS: traits={spec.TraitIds.Count} skills={spec.SkillIds.Count} spells={spec.SpellIds.Count}");

        // Image (optional)
        if (opt.GenerateImage)
        {
            // Exceptions from the image step, cancellation included, are caught inside
            // TryGenerateImageAsync, so the run still saves and registers the enemy without an
            // image.
            await TryGenerateImageAsync(spec, opt, cancellation);
        }
        AppendGenLog("IMAGE: " + (string.IsNullOrEmpty(spec.Image?.path) ? "(none)" : spec.Image.path));

        // Save JSONL
        SaveToJsonl(spec);

        // Copy-friendly summary for user
        WriteSummaryForCopy(spec);

        // Register on memory DB
        BTL_EnemyDatabase.Register(spec);

        Debug.Log($"[EnemyGen] Completed id={spec.Id} name={spec.Name} -> enemies.jsonl; image={spec.Image?.path ?? "-"}");
        AppendGenLog("DONE: id=" + spec.Id + " name=" + spec.Name);

        return spec;
    }

    // ===== Stats =====
    private static void ApplyStatsByRank(BTL_EnemySpec spec, int seed)
    {
        // 簡易スケーリング：lvl, rank で倍率
        var rnd = new System.Random(seed);
        // Returns a multiplier in [0.92, 1.08); each call draws a fresh value, so HP, ATK, DEF,
        // AGI, INT and LUK vary independently.
        float Var() => 1f + ((float)rnd.NextDouble() * 0.16f - 0.08f); // ±8%

        int lvl = Mathf.Max(1, spec.Level);
        // rankMul scales only HP, ATK and DEF; AGI, INT and LUK use a fixed factor of 1.
        float rankMul = spec.RankBand switch
        {
            BTL_RankBand.D => 0.90f,
            BTL_RankBand.C => 1.00f,
            BTL_RankBand.B => 1.10f,
            BTL_RankBand.A => 1.25f,
            BTL_RankBand.S => 1.40f,
            _ => 1.00f
        };

        // Example at level 5, rank C: (20 + 50) * 1.0 = 70, and the ±8% roll gives roughly 64 to
        // 76.
        int hp = Mathf.RoundToInt((20 + lvl * 10) * rankMul * Var());
        // MP gets no rank or random factor, and Mathf.RoundToInt rounds halves to even, so level 5
        // gives 11.5 → 12 for normal enemies and 17.5 → 18 for bosses.
        int mp = Mathf.RoundToInt((spec.IsBoss ? 10 : 4) + lvl * 1.5f);
        int atk = Mathf.RoundToInt((6 + lvl * 2.2f) * rankMul * Var());
        int def = Mathf.RoundToInt((3 + lvl * 1.8f) * rankMul * Var());
        int agi = Mathf.RoundToInt((4 + lvl * 1.6f) * (1f) * Var());
        int @int = Mathf.RoundToInt((3 + lvl * 1.4f) * (1f) * Var());
        int luk = Mathf.RoundToInt((4 + lvl * 1.2f) * (1f) * Var());

        spec.Stats.MaxHP = Math.Max(1, hp);
        spec.Stats.MaxMP = Math.Max(0, mp);
        spec.Stats.ATK = Math.Max(1, atk);
        spec.Stats.DEF = Math.Max(0, def);
        spec.Stats.AGI = Math.Max(0, agi);
        spec.Stats.INT = Math.Max(0, @int);
        spec.Stats.LUK = Math.Max(0, luk);
    }

    // ===== Traits/Skills/Spells picking =====
    private static void PickTraitsSkillsSpells(BTL_EnemySpec spec)
    {
        // 候補
        var traits = BTL_TraitDatabase.All().ToList();
        var skills = BTL_SkillDatabase.All().ToList();
        var spells = BTL_SpellDatabase.All().ToList();

        // スコアは「RankBandになじむ度合い（＝力/コストの相対順位）」で評価
        var tScored = ScoreNormalize(traits, TraitScore);
        // Each pool is normalised separately, so trait, skill and spell scores are only compared
        // with others in the same pool.
        var sScored = ScoreNormalize(skills, SkillScore);
        var pScored = ScoreNormalize(spells, SpellScore);

        // ランク区分ごとの採用分布
        var traitPick = FilterByRank(tScored, spec.RankBand, true).Select(t => t.Item).ToList();
        // FilterByRank keeps the part of the 0..1 range assigned to the band, or the whole pool
        // when that part holds nothing.
        var skillPick = FilterByRank(sScored, spec.RankBand, true).Select(s => s.Item).ToList();
        var spellPick = FilterByRank(pScored, spec.RankBand, true).Select(s => s.Item).ToList();

        // 個数設計
        var counts = spec.RankBand switch
        {
            BTL_RankBand.D => (1, 1, 0,  1, 0,  1),
            BTL_RankBand.C => (1, 2, 1,  1, 0,  1),
            BTL_RankBand.B => (2, 2, 1,  2, 0,  1),
            BTL_RankBand.A => (2, 2, 2,  2, 0,  1),
            BTL_RankBand.S => (3, 3, 2,  3, 1,  1),
            _              => (1, 2, 1,  1, 0,  1)
        };

        // The counts tuple holds (min, max) pairs for traits, skills and spells in that order;
        // rank C draws 1–2 traits, exactly 1 skill and 0–1 spells, while S draws 3 traits, 2–3
        // skills and 1 spell. This Random is unseeded, independent of the stats seed.
        var rnd = new System.Random();
        // Ids are appended to the spec's lists; no entry repeats within one pool, and a pool
        // shorter than the drawn count contributes all its entries.
        foreach (var t in TakeRandom(traitPick, rnd, RandomRange(rnd, counts.Item1, counts.Item2)))
            spec.TraitIds.Add(t.Id);
        foreach (var s in TakeRandom(skillPick, rnd, RandomRange(rnd, counts.Item3, counts.Item4)))
            spec.SkillIds.Add(s.Id);
        foreach (var p in TakeRandom(spellPick, rnd, RandomRange(rnd, counts.Item5, counts.Item6)))
            spec.SpellIds.Add(p.Id);
    }

    /// <summary>
    /// Yields up to count distinct elements in random order by sorting indices on random keys;
    /// iteration is lazy, so rnd is consumed only when the caller enumerates.
    /// </summary>
    private static IEnumerable<T> TakeRandom<T>(IList<T> src, System.Random rnd, int count)
    {
        if (src == null || src.Count == 0) yield break;
        if (count <= 0) yield break;
        // For example, 5 candidates with count 3 shuffle indices 0..4 and take the first three.
        var indices = Enumerable.Range(0, src.Count).OrderBy(_ => rnd.Next()).Take(Mathf.Min(count, src.Count));
        foreach (var i in indices) yield return src[i];
    }

    /// <summary>
    /// Both bounds are inclusive: min 0 and max 1 call rnd.Next(2), which gives 0 or 1. Swapped
    /// bounds are reordered first.
    /// </summary>
    private static int RandomRange(System.Random rnd, int min, int max)
    {
        if (max < min) (min, max) = (max, min);
        if (min == max) return min;
        int r = rnd.Next(max - min + 1);
        return min + r;
    }

    /// <summary>
    /// Pairs a candidate with its score; ScoreNormalize overwrites the score in place.
    /// </summary>
    private sealed class Scored<T>
    {
        public T Item;
        public float Score;
        public Scored(T i, float s) { Item = i; Score = s; }
    }

    private static List<Scored<T>> ScoreNormalize<T>(IEnumerable<T> items, Func<T, float> score)
    {
        // Negative raw scores are clamped to 0 before normalising; a null source yields an empty
        // list.
        var list = items?.Select(i => new Scored<T>(i, Mathf.Max(0f, score(i)))).ToList() ?? new List<Scored<T>>();
        if (list.Count == 0) return list;

        float min = list.Min(s => s.Score);
        float max = list.Max(s => s.Score);
        // Min–max normalisation: raw scores 10, 30 and 50 give min 10 and range 40, so 0, 0.5 and
        // 1. When all scores are equal the range is floored at 0.0001, so every score becomes 0
        // rather than dividing by zero.
        float rng = Mathf.Max(0.0001f, max - min);
        foreach (var s in list) s.Score = (s.Score - min) / rng;
        return list;
    }

    /// <summary>
    /// Bands overlap and are inclusive; with normalised scores 0, 0.5 and 1, rank S keeps only the
    /// 1.0 item, while rank C keeps 0 and 0.5.
    /// </summary>
    private static List<Scored<T>> FilterByRank<T>(List<Scored<T>> list, BTL_RankBand rank, bool preferHigh)
    {
        if (list == null || list.Count == 0) return new List<Scored<T>>();

        // レンジ割当（0..1）
        (float lo, float hi) = rank switch
        {
            BTL_RankBand.S => (0.7f, 1.0f),
            BTL_RankBand.A => (0.5f, 1.0f),
            BTL_RankBand.B => (0.3f, 1.0f),
            BTL_RankBand.C => (0.0f, 0.7f),
            BTL_RankBand.D => (0.0f, 0.5f),
            _ => (0.0f, 1.0f)
        };

        var inRange = list.Where(s => s.Score >= lo && s.Score <= hi).ToList();
        // If every candidate scored the same, all normalise to 0, so S, A and B find nothing in
        // range and use the whole pool.
        if (inRange.Count == 0) inRange = list; // 空ならフォールバックで全候補
        // In the fallback, inRange is the caller's list itself, so this sort also reorders the
        // input.
        inRange.Sort((a, b) => preferHigh ? b.Score.CompareTo(a.Score) : a.Score.CompareTo(b.Score));
        return inRange;
    }

    // 特性・スキル・呪文のスコア関数（簡易・説明可能）
    private static float TraitScore(BTL_Trait t)
    {
        if (t == null) return 0f;
        // ベース + タイプ加点
        float baseW = t.Type switch
        {
            BTL_TraitType.DamageTakenDown => 25f,
            BTL_TraitType.SpellPowerUp => 22f,
            BTL_TraitType.SkillPowerUp => 22f,
            BTL_TraitType.EnrageDamageUp => 18f,
            BTL_TraitType.CritUpFlat => 15f,
            BTL_TraitType.EvasionUpFlat => 12f,
            BTL_TraitType.RegenEndOfTurn => 8f,
            BTL_TraitType.MpCostDownFlat => 8f,
            _ => 5f
        };
        // Example: Value 0.1 with DamageTakenDown gives 0.1 * 100 + 25 = 35; the sign of Value is
        // ignored.
        return Mathf.Abs(t.Value) * 100f + baseW;
    }

    private static float SkillScore(BTL_Skill s)
    {
        if (s == null) return 0f;
        // Example: Power 40, MultiHit 3, IgnoreGuard, DefIgnoreRate 0.5, CritRateMul 1 and
        // HitRateBonus 0 give 40 + 50 + 30 + 25 = 145. Power and HitRateBonus are added unclamped,
        // and a negative total becomes 0 in ScoreNormalize.
        float value = s.Power + Mathf.Max(0, s.MultiHit - 1) * 25f
                    + (s.IgnoreGuard ? 30f : 0f)
                    + Mathf.Clamp01(s.DefIgnoreRate) * 50f
                    + Mathf.Max(0f, s.CritRateMul - 1f) * 30f
                    + s.HitRateBonus * 20f;
        return value;
    }

    private static float SpellScore(BTL_Spell s)
    {
        if (s == null) return 0f;
        float v = s.Power;
        // Example: Power 50 hitting all enemies becomes 40, and a status effect adds 20 for a
        // total of 60.
        if (s.TargetType == BTL_TargetType.AllEnemies || s.TargetType == BTL_TargetType.AllAllies) v *= 0.8f;
        if (s.InflictStatus) v += 20f;
        if (s.ApplyStatMod) v += 18f;
        return v;
    }

    // ===== Image gen =====
    private static async Task TryGenerateImageAsync(BTL_EnemySpec spec, GenerateOptions opt, CancellationToken cancellation)
    {
        try
        {
            string args = "--batch 1";
            var result = await TarotImageGeneratorBridge.GenerateAsync(
                "tarot_sd15_lora.exe",
                args,
                false,
                opt.TimeoutMs,
                cancellation,
                true,
                "TarotOutputs",
                true,
                true
            );

            // Prefer copied image under Assets
            var img = result.CopiedImagePaths.FirstOrDefault() ?? result.ImagePaths.FirstOrDefault();
            // Only the first path is used, and copies under Assets are preferred over raw outputs;
            // the same preference applies to the metadata below.
            if (!string.IsNullOrEmpty(img))
            {
                spec.Image.path = img;
                spec.Image.title = opt.ImageTitle;
                // Seed and variant are set only when a metadata entry exists; otherwise they keep
                // their previous values.
                var meta = result.CopiedMetas.FirstOrDefault() ?? result.Metas.FirstOrDefault();
                if (meta != null) { spec.Image.seed = meta.seed; spec.Image.variant = meta.variant; }
                Debug.Log("[EnemyGen] Image OK: " + img);
            }
            else
            {
                Debug.LogWarning("[EnemyGen] Image not found in output");
            }
        }
        catch (Exception ex)
        {
            // Any exception from the bridge ends only this step, leaving the spec's image fields
            // as they were.
            Debug.LogWarning("[BTL_EnemyGenerator] Image generation failed: " + ex.Message);
            AppendGenLog("IMAGE-FAIL: " + ex.Message);
        }
    }

    // ===== Save JSONL =====
    private static void SaveToJsonl(BTL_EnemySpec spec)
    {
        // Both targets sit under Assets/Scripts. The _docs/_db copy is always attempted, and its
        // folder is created if needed, while the _db copy is appended only when that folder
        // already exists.
        var scriptsRoot = System.IO.Path.Combine(Application.dataPath, "Scripts");
        var outDb = System.IO.Path.Combine(scriptsRoot, "_docs", "_db");
        var db = System.IO.Path.Combine(scriptsRoot, "_db");

        System.IO.Directory.CreateDirectory(outDb);
        TryAppend(System.IO.Path.Combine(outDb, "enemies.jsonl"), spec);
        if (System.IO.Directory.Exists(db)) TryAppend(System.IO.Path.Combine(db, "enemies.jsonl"), spec);
    }

    private static void TryAppend(string path, BTL_EnemySpec spec)
    {
        try
        {
            // Lists are copied into new lists and null lists become empty; a null Image produces a
            // null path and title and a seed of 0.
            var lineObj = new EnemyLine
            {
                id = spec.Id,
                name = spec.Name,
                desc = spec.Desc,
                level = spec.Level,
                isBoss = spec.IsBoss,
                rarity = spec.Rarity.ToString(),
                rankBand = spec.RankBand.ToString(),
                stats = new EnemyLine.Stats
                {
                    maxHP = spec.Stats.MaxHP,
                    maxMP = spec.Stats.MaxMP,
                    atk = spec.Stats.ATK,
                    def = spec.Stats.DEF,
                    agi = spec.Stats.AGI,
                    @int = spec.Stats.INT,
                    luk = spec.Stats.LUK
                },
                traitIds = new List<string>(spec.TraitIds ?? new List<string>()),
                skillIds = new List<string>(spec.SkillIds ?? new List<string>()),
                spellIds = new List<string>(spec.SpellIds ?? new List<string>()),
                image = new EnemyLine.Image
                {
                    path = spec.Image?.path,
                    title = spec.Image?.title,
                    seed = spec.Image?.seed ?? 0,
                    variant = spec.Image?.variant
                },
                createdAt = spec.CreatedAt,
                source = spec.Source
            };
            // JsonUtility.ToJson without pretty printing emits a single line, so each enemy takes
            // one line of the JSONL file; rarity and rank are stored as enum names.
            var json = JsonUtility.ToJson(lineObj);
            System.IO.File.AppendAllText(path, json + "\n");
            Debug.Log("[EnemyGen] Appended: " + path);
            AppendGenLog("APPEND: " + path);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed per file, so one bad path does not stop the other
            // write or the registration.
            Debug.LogWarning("[BTL_EnemyGenerator] Append failed: " + path + " -> " + ex.Message);
            AppendGenLog("APPEND-FAIL: " + path + " -> " + ex.Message);
        }
    }

    // ローカルログと要約
    private static void AppendGenLog(string line)
    {
        try
        {
            // Log timestamps use local time, while ids and CreatedAt use UTC. Any IO error is
            // ignored silently, so logging never interrupts generation.
            var root = System.IO.Path.Combine(Application.dataPath, "Scripts", "_docs");
            System.IO.Directory.CreateDirectory(root);
            var p = System.IO.Path.Combine(root, "LastEnemyGenLog.txt");
            string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            System.IO.File.AppendAllText(p, "[" + ts + "] " + line + "\n");
        }
        catch { }
    }

    private static void WriteSummaryForCopy(BTL_EnemySpec spec)
    {
        try
        {
            // Overwritten on each run, so it holds only the latest enemy; it needs the _docs
            // folder, which the earlier log and save steps create.
            var p = System.IO.Path.Combine(Application.dataPath, "Scripts", "_docs", "LastGeneratedEnemy.txt");
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("id: " + spec.Id);
            sb.AppendLine("name: " + spec.Name);
            sb.AppendLine($"rankBand: {spec.RankBand}  rarity: {spec.Rarity}");
            sb.AppendLine($"level: {spec.Level}  boss: {spec.IsBoss}");
            sb.AppendLine($"stats: HP {spec.Stats.MaxHP}  MP {spec.Stats.MaxMP}  ATK {spec.Stats.ATK}  DEF {spec.Stats.DEF}  AGI {spec.Stats.AGI}  INT {spec.Stats.INT}  LUK {spec.Stats.LUK}");
            sb.AppendLine("traits: " + string.Join(",", spec.TraitIds ?? new List<string>()));
            sb.AppendLine("skills: " + string.Join(",", spec.SkillIds ?? new List<string>()));
            sb.AppendLine("spells: " + string.Join(",", spec.SpellIds ?? new List<string>()));
            sb.AppendLine("image: " + spec.Image?.path);
            sb.AppendLine("createdAt: " + spec.CreatedAt);
            System.IO.File.WriteAllText(p, sb.ToString());
        }
        catch { }
    }

    private static string AutoName(BTL_RankBand rank)
    {
        // The name is a rank-specific one-character prefix plus one of eight kinds chosen with
        // UnityEngine.Random.Range(0, 8), whose int overload excludes the upper bound.
        string prefix = rank switch { BTL_RankBand.S => "覇", BTL_RankBand.A => "闘", BTL_RankBand.B => "猛", BTL_RankBand.C => "凶", BTL_RankBand.D => "野", _ => "影" };
        string[] kinds = new[] { "ウルフ", "スコーピオン", "レイス", "マンティコア", "バット", "リザード", "ガーゴイル", "ミノタウロス" };
        string kind = kinds[UnityEngine.Random.Range(0, kinds.Length)];
        return prefix + kind;
    }

    /// <summary>
    /// Mirrors the spec in a shape JsonUtility can write: public fields on [Serializable] classes,
    /// with Stats and Image nested and enums as strings.
    /// </summary>
    [Serializable]
    private class EnemyLine
    {
        public string id, name, desc;
        public int level;
        public bool isBoss;
        public string rarity, rankBand;
        public Stats stats;
        public List<string> traitIds, skillIds, spellIds;
        public Image image;
        public string createdAt, source;

        [Serializable]
        public class Stats { public int maxHP, maxMP, atk, def, agi, @int, luk; }

        [Serializable]
        public class Image { public string path, title; public int seed; public string variant; }
    }
}
