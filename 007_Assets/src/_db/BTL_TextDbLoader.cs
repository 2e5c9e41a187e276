/*
 * Builds the battle spell, skill and trait databases from JSON Lines files under the project's
 * data folder. LoadAll reads each file through TryLoadJsonl, which hands every non-comment line to
 * a per-file delegate. Each delegate parses the line into a private entry class with JsonUtility,
 * turns it into a BTL_ object, and adds it to a local list. A database is replaced only after its
 * whole file is read, and only if the list is non-empty. LoadAllSafe is the wrapper that turns any
 * remaining exception into a warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// 볼슈2 전투 데이터 로더 (jsonl 형식)
///
/// 역할:
///   Assets/Scripts/_db/*.jsonl 파일들을 읽어서 DB(BTL_SpellDatabase 등)에 등록
///
/// jsonl 포맷:
///   한 줄 = JSON 객체 하나. 주석은 "#" 으로 시작.
/// </summary>
public static class BTL_TextDbLoader {
    /// <summary>
    /// Per-line parse errors are already caught inside TryLoadJsonl, so this catch only sees
    /// failures outside the line loop. Examples are an I/O error from ReadAllLines or an exception
    /// thrown by a database's LoadFromExternal.
    /// </summary>
    public static void LoadAllSafe() {
        try {
            LoadAll();
        } catch (Exception ex) {
            Debug.LogWarning("[BTL_TextDbLoader] LoadAll failed: " + ex.Message + "\n" + ex.StackTrace);
        }
    }

    /// <summary>
    /// Mirrors one spells.jsonl line. JsonUtility fills fields by name, and any key missing from
    /// the line keeps the field's default.
    /// </summary>
    [Serializable]
    private class SpellEntry {
        public string id;
        public string name;
        public string desc;
        public string kind;
        public string element;
        public string target;
        public int power;
        public int mp;
        public string stat;    // ATK / DEF / AGI (optional, for stat-mod spells)
        public float rate;
        public int turns;
        public Inflict inflict;
        [Serializable]
        public class Inflict { public string type; public int turns; public float chance; }
    }

    /// <summary>
    /// Mirrors one skills.jsonl line. The nested classes give the optional sub-objects; if a
    /// sub-object is absent, the loader checks for null or for an empty type before using it.
    /// </summary>
    [Serializable]
    private class SkillEntry {
        public string id;
        public string name;
        public string desc;
        public string kind;
        public string category;
        public string target;
        public int power;
        public int mp;
        public float hitBonus;
        /// <summary>
        /// Defaults to 1 so an omitted key means no crit change. The loader also maps any value of
        /// 0 or below back to 1.
        /// </summary>
        public float critMul = 1f;
        public int multiHit = 1;
        public bool ignoreGuard;
        public OnHit onHit;
        public Inflict inflict;
        public OnHitOther onHitOther;
        public float defIgnore;
        public float hpBelowRate;
        public float hpBelowMul;
        public float mulPerAllyAlive;
        public float selfDamageRate;
        [Serializable]
        public class OnHit { public float defRate; public float atkRate; public float agiRate; public int turns; }
        [Serializable]
        public class Inflict { public string type; public int turns; public float chance; }
        [Serializable]
        public class OnHitOther { public string type; public float rate; public int turns; }
    }

    /// <summary>
    /// Mirrors one traits.jsonl line; only id and type are required by the loader.
    /// </summary>
    [Serializable]
    private class TraitEntry {
        public string id;
        public string name;
        public string desc;
        public string type;
        public float value;
    }

    public static void LoadAll() {
        // If the folder is missing the method returns without logging, and all three databases
        // keep their current contents.
        string dir = Path.Combine(Application.dataPath, "Scripts", "_db");
        if (!Directory.Exists(dir)) { return; }

        List<BTL_Spell> spells = new List<BTL_Spell>();
        List<BTL_Skill> skills = new List<BTL_Skill>();
        List<BTL_Trait> traits = new List<BTL_Trait>();

        TryLoadJsonl(Path.Combine(dir, "spells.jsonl"), delegate(string line) {
            SpellEntry e = JsonUtility.FromJson<SpellEntry>(line);
            // Lines missing id, name or kind are skipped silently. An unrecognised kind string
            // does not skip the line; ParseEnum falls back to Attack instead.
            if (e == null || string.IsNullOrEmpty(e.id) || string.IsNullOrEmpty(e.name) || string.IsNullOrEmpty(e.kind)) { return; }
            BTL_Spell s = new BTL_Spell() {
                Id = e.id, Name = e.name, Desc = e.desc, MpCost = e.mp, Power = e.power,
                Kind = ParseEnum<BTL_SpellKind>(e.kind, BTL_SpellKind.Attack),
                TargetType = ParseEnum<BTL_TargetType>(e.target, BTL_TargetType.OneEnemy),
                Element = ParseEnum<BTL_Element>(e.element, BTL_Element.None)
            };
            if (!string.IsNullOrEmpty(e.stat)) {
                s.ApplyStatMod = true;
                // The match is exact and case-sensitive, so any non-empty value other than "ATK"
                // or "DEF" becomes BuffAGI. For example, "atk" or "HP" both give BuffAGI.
                s.StatModType = e.stat == "ATK" ? BTL_StatusType.BuffATK : (e.stat == "DEF" ? BTL_StatusType.BuffDEF : BTL_StatusType.BuffAGI);
                s.StatModRate = e.rate;
                s.StatModTurns = e.turns;
            }
            if (e.inflict != null && !string.IsNullOrEmpty(e.inflict.type)) {
                s.InflictStatus = true;
                s.StatusType = ParseEnum<BTL_StatusType>(e.inflict.type, BTL_StatusType.Poison);
                s.StatusTurns = e.inflict.turns;
                // A chance of 0 or below, including an omitted chance, becomes 1. So
                // {"type":"Poison","turns":3} always inflicts.
                s.StatusChance = e.inflict.chance <= 0f ? 1f : e.inflict.chance;
            }
            spells.Add(s);
        });

        TryLoadJsonl(Path.Combine(dir, "skills.jsonl"), delegate(string line) {
            SkillEntry e = JsonUtility.FromJson<SkillEntry>(line);
            // Unlike spells, kind is not required here; a missing kind defaults to Physical.
            if (e == null || string.IsNullOrEmpty(e.id) || string.IsNullOrEmpty(e.name)) { return; }
            BTL_Skill sk = new BTL_Skill() {
                Id = e.id, Name = e.name, Desc = e.desc,
                Kind = ParseEnum<BTL_SkillKind>(e.kind, BTL_SkillKind.Physical),
                Category = ParseEnum<BTL_SkillCategory>(e.category, BTL_SkillCategory.Normal),
                TargetType = ParseEnum<BTL_TargetType>(e.target, BTL_TargetType.OneEnemy),
                Power = e.power,
                MpCost = e.mp,
                HitRateBonus = e.hitBonus,
                CritRateMul = e.critMul <= 0f ? 1f : e.critMul,
                MultiHit = e.multiHit <= 0 ? 1 : e.multiHit,
                IgnoreGuard = e.ignoreGuard
            };
            // Only one stat mod is kept, checked in the order ATK, DEF, AGI. For example,
            // {"atkRate":0.2,"defRate":0.1} yields only BuffATK at 0.2, and the shared turns value
            // goes with whichever rate wins.
            if (e.onHit != null) {
                if (e.onHit.atkRate != 0f) {
                    sk.ApplyStatModOnHit = true;
                    sk.StatModTypeOnHit = BTL_StatusType.BuffATK;
                    sk.StatModRateOnHit = e.onHit.atkRate;
                    sk.StatModTurnsOnHit = e.onHit.turns;
                } else if (e.onHit.defRate != 0f) {
                    sk.ApplyStatModOnHit = true;
                    sk.StatModTypeOnHit = BTL_StatusType.BuffDEF;
                    sk.StatModRateOnHit = e.onHit.defRate;
                    sk.StatModTurnsOnHit = e.onHit.turns;
                } else if (e.onHit.agiRate != 0f) {
                    sk.ApplyStatModOnHit = true;
                    sk.StatModTypeOnHit = BTL_StatusType.BuffAGI;
                    sk.StatModRateOnHit = e.onHit.agiRate;
                    sk.StatModTurnsOnHit = e.onHit.turns;
                }
            }
            if (e.inflict != null && !string.IsNullOrEmpty(e.inflict.type)) {
                sk.InflictStatus = true;
                sk.StatusType = ParseEnum<BTL_StatusType>(e.inflict.type, BTL_StatusType.Poison);
                sk.StatusTurns = e.inflict.turns;
                sk.StatusChance = e.inflict.chance <= 0f ? 1f : e.inflict.chance;
            }
            if (e.onHitOther != null && !string.IsNullOrEmpty(e.onHitOther.type)) {
                sk.ApplyOtherOnHit = true;
                sk.OtherOnHitType = ParseEnum<BTL_StatusType>(e.onHitOther.type, BTL_StatusType.EvasionUpFlatBuff);
                sk.OtherOnHitRate = e.onHitOther.rate;
                sk.OtherOnHitTurns = e.onHitOther.turns;
            }
            // Clamped to the 0..1 range, so 1.5 becomes 1 and -0.2 becomes 0.
            sk.DefIgnoreRate = Mathf.Clamp01(e.defIgnore);
            // Both keys must be set; a threshold without a multiplier, or a multiplier without a
            // threshold, leaves the skill's own defaults untouched.
            if (e.hpBelowRate > 0f && e.hpBelowMul != 0f) {
                sk.SelfHpBelowRate = e.hpBelowRate;
                sk.SelfHpBelowMul = e.hpBelowMul;
            }
            if (e.mulPerAllyAlive != 0f) {
                sk.MulPerAllyAlive = e.mulPerAllyAlive;
            }
            if (e.selfDamageRate > 0f) {
                sk.SelfDamageMaxHpRate = e.selfDamageRate;
            }
            skills.Add(sk);
        });

        TryLoadJsonl(Path.Combine(dir, "traits.jsonl"), delegate(string line) {
            TraitEntry e = JsonUtility.FromJson<TraitEntry>(line);
            // Name is optional for traits, and an unknown type string falls back to InitOrderBoost
            // rather than skipping the line.
            if (e == null || string.IsNullOrEmpty(e.id) || string.IsNullOrEmpty(e.type)) { return; }
            BTL_TraitType t = ParseEnum<BTL_TraitType>(e.type, BTL_TraitType.InitOrderBoost);
            BTL_Trait tr = new BTL_Trait() {
                Id = e.id, Name = e.name, Desc = e.desc, Type = t, Value = e.value
            };
            traits.Add(tr);
        });

        // The count checks mean an empty or missing file leaves that database as it was instead of
        // clearing it.
        if (spells.Count > 0) { BTL_SpellDatabase.LoadFromExternal(spells); }
        if (skills.Count > 0) { BTL_SkillDatabase.LoadFromExternal(skills); }
        if (traits.Count > 0) { BTL_TraitDatabase.LoadFromExternal(traits); }

        Debug.Log(string.Format("[BTL_TextDbLoader] Loaded: spells={0}, skills={1}, traits={2}",
            spells.Count, skills.Count, traits.Count));
    }

    /// <summary>
    /// Lines are trimmed first, so indented "#" lines are treated as comments too. If the file is
    /// missing, nothing happens.
    /// </summary>
    private static void TryLoadJsonl(string path, Action<string> onLine) {
        if (!File.Exists(path)) { return; }
        string[] lines = File.ReadAllLines(path);
        for (int i = 0; i < lines.Length; i++) {
            string ln = lines[i].Trim();
            if (string.IsNullOrEmpty(ln) || ln.StartsWith("#")) { continue; }
            try {
                onLine(ln);
            } catch (Exception ex) {
                // i + 1 is the 1-based line number in the file, counting blank and comment lines.
                // After the warning, the loop moves on to the next line.
                Debug.LogWarning(string.Format("[BTL_TextDbLoader] parse error at {0}:{1} => {2}", Path.GetFileName(path), i + 1, ex.Message));
            }
        }
    }

    /// <summary>
    /// Null or empty input returns def without parsing.
    /// </summary>
    private static T ParseEnum<T>(string s, T def) where T : struct {
        if (string.IsNullOrEmpty(s)) { return def; }
        T v;
        // Matching ignores case, so "poison" and "POISON" both parse. Enum.TryParse also accepts
        // numeric strings, even values that no named member has.
        if (Enum.TryParse<T>(s, true, out v)) { return v; }
        return def;
    }
}
