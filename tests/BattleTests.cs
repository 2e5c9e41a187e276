using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The battle sandbox scene, its controller, calculator and data loaders.</summary>
    public class BattleTests : PlayerTest
    {
        // The databases are static: each test starts from the built-in entries.
        private static readonly List<BTL_Spell> BuiltInSpells = BTL_SpellDatabase.All().ToList();
        private static readonly List<BTL_Skill> BuiltInSkills = BTL_SkillDatabase.All().ToList();
        private static readonly List<BTL_Trait> BuiltInTraits = BTL_TraitDatabase.All().ToList();

        /// <summary>
        /// The databases are restored before each test because some tests replace them from files;
        /// the enemy list starts empty.
        /// </summary>
        public BattleTests()
        {
            BTL_SpellDatabase.LoadFromExternal(BuiltInSpells);
            BTL_SkillDatabase.LoadFromExternal(BuiltInSkills);
            BTL_TraitDatabase.LoadFromExternal(BuiltInTraits);
            BTL_EnemyDatabase.Clear();
        }

        private string Docs => Path.Combine(DataFolder, "Data", "Scripts", "_docs");
        /// <summary>
        /// The file is re-read on every access, so each use sees the log as the app has written it
        /// so far.
        /// </summary>
        private string BattleLog => File.ReadAllText(Path.Combine(Docs, "LastBattleLog.txt"));

        private string Db(string file, params string[] lines)
        {
            // CreateDirectory does nothing if the folder exists, and WriteAllLines replaces any
            // earlier file of that name.
            var dir = Directory.CreateDirectory(Path.Combine(DataFolder, "Data", "Scripts", "_db")).FullName;
            File.WriteAllLines(Path.Combine(dir, file), lines);
            return dir;
        }

        /// <summary>
        /// The defaults feed the calculator tests: ATK 20 and DEF 10 give the damage numbers, and
        /// AGI 5 gives the cursed AGI of 4.
        /// </summary>
        private static SHA_Character Fighter(string name, int agi = 5, int hp = 100, bool player = false) =>
            new SHA_Character { Id = name, DisplayName = name, IsPlayer = player, MaxHP = hp, HP = hp, MaxMP = 20, MP = 20, ATK = 20, DEF = 10, AGI = agi };

        // "行動開始" registers the allies' attacks and the enemies' auto attacks, resolves them fastest first
        // (hero: AGI 10 + first_gambit 20, dracky 9, mage 8, slime 7) and appends the turn to the battle log.
        [Fact]
        public void ActionStart_ResolvesTheTurnInAgiOrder_AndAppendsTheBattleLog()
        {
            Player.Program.Start("BattleSandbox");
            Type("click 行動開始");

            var lines = BattleLog.Split('\n');
            Assert.Equal("--- Turn Start ---", lines[0].Trim());
            Assert.Contains("--- Turn End ---", BattleLog);
            Type("wait 0.5");
            // Only lines that begin with an actor's name are kept; Distinct keeps the order of
            // first appearance, so the Equal below checks who acted first.
            var actors = lines.Select(l => new[] { "ゆうしゃ の", "ドラキー の", "まほうつかい の", "スライム の" }.FirstOrDefault(l.StartsWith))
                .Where(a => a != null).ToList();
            Assert.Equal(new[] { "ゆうしゃ の", "ドラキー の", "まほうつかい の", "スライム の" }, actors.Distinct());
            Assert.Contains("--- Turn Start ---", Type("tree"));
        }

        // The jsonl files under dataPath replace the built-in spells and fill the enemy list that "Load Random"
        // fields; "Generate x1" (no image program here) makes a rank-B enemy and appends it to both enemies.jsonl.
        [Fact]
        public void DataFilesLoad_AndGeneratedEnemiesAreAppended()
        {
            Db("spells.jsonl", "{\"id\":\"spell.test\",\"name\":\"試し火\",\"kind\":\"Attack\",\"power\":30,\"mp\":1}");
            var db = Db("enemies.jsonl",
                "{\"id\":\"enemy.a\",\"name\":\"アルファ\",\"level\":3,\"rarity\":\"S\",\"stats\":{\"maxHP\":40,\"atk\":9}}",
                "{\"id\":\"enemy.b\",\"name\":\"ベータ\",\"isBoss\":true,\"stats\":{\"maxHP\":90,\"atk\":12}}");
            var streamingAssets = Engine.StreamingAssetsFolder;
            // The data folder is swapped in so that the loaders read the Data/Scripts/_db files
            // written above; the finally block restores it for later tests.
            Engine.StreamingAssetsFolder = DataFolder;
            try
            {
                Player.Program.Start("BattleSandbox");
                Assert.Equal(new[] { "spell.test" }, BTL_SpellDatabase.All().Select(s => s.Id));
                Assert.Equal(BTL_Rarity8.S, BTL_EnemyDatabase.Get("enemy.a").Rarity);

                var roster = Type("click Load Random", "tree EnemyRoster");
                Assert.Contains("アルファ Lv3 HP 40/40", roster);
                Assert.Contains("ベータ [BOSS] Lv1 HP 90/90", roster);

                Type("click C", "click Generate x1");
                // Generation runs outside the frames, so the test waits up to 60 game seconds for
                // its report file.
                Assert.True(Engine.RunUntil(() => File.Exists(Path.Combine(Docs, "LastGeneratedEnemy.txt")), 60f));
            }
            finally
            {
                Engine.StreamingAssetsFolder = streamingAssets;
            }
            // The copy under _docs holds only the generated enemy, while the data folder's file
            // keeps the two written entries and ends with that same line.
            var line = File.ReadAllLines(Path.Combine(Docs, "_db", "enemies.jsonl")).Single();
            Assert.Equal(line, File.ReadAllLines(Path.Combine(db, "enemies.jsonl")).Last());
            var saved = JsonUtility.FromJson<Line>(line);
            // The enemy is rank B at level 5, and its image path is empty because no image program
            // is available.
            Assert.Equal(("B", 5, ""), (saved.rankBand, saved.level, saved.image.path));
            Assert.Contains(saved.id, BTL_EnemyDatabase.All().Select(e => e.Id));
        }

        /// <summary>
        /// JsonUtility needs a serializable type whose public fields are named as the JSON keys.
        /// </summary>
        [System.Serializable]
        private class Line
        {
            public string id, rankBand;
            public int level;
            public BTL_EnemySpec.ImageInfo image;
        }

        // The IMGUI driver: the hero's Spell tab, the spell list's second page and a spell on it, then "行動開始".
        [Fact]
        public void SandboxButtons_PickASpellFromTheList_AndCastIt()
        {
            Player.Program.Start("BattleSandbox");
            Type("click Spell", "click 一覧", "click 次へ", "click 雷撃 (MP3)");
            Assert.Contains("Spell  雷撃 (MP3)", Type("frames 1", "tree"));

            Type("click 行動開始");
            Assert.Matches("ゆうしゃ は 雷撃 を となえた！ スライム に [0-9]+ の ダメージ！", BattleLog);
            // MP 9/12 is 12 minus the spell's cost of 3.
            Assert.Matches(@"1\. ゆうしゃ \(HP [0-9]+/50 MP 9/12\)", Type("frames 1", "tree"));
        }

        // Hit rate: 95% between equals, less with the target's evasion and the attacker's blindness, clamped to 5..99%.
        [Fact]
        public void HitRate_FollowsAgilityEvasionAndBlindness_WithinItsBounds()
        {
            var a = Fighter("a");
            var b = Fighter("b");
            // Two fighters with equal stats get the base rate of 0.95.
            Assert.Equal(0.95f, BTL_BattleCalculator.CalcHitRate(a, b), 3);
            // The rate is capped at 0.99 however fast the attacker is.
            Assert.Equal(0.99f, BTL_BattleCalculator.CalcHitRate(Fighter("fast", agi: 200), b), 3);

            b.TraitIds.Add("trait.swift_step");
            b.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.EvasionUpFlatBuff, Rate = 0.1f, RemainingTurns = 1 });
            a.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.Blind, RemainingTurns = 2 });
            // 0.95 - 0.05 - 0.1 - 0.2 = 0.60; the 0.1 is the evasion buff's Rate.
            Assert.Equal(0.95f - 0.05f - 0.1f - 0.2f, BTL_BattleCalculator.CalcHitRate(a, b), 3);

            b.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.EvasionUpFlatBuff, Rate = 0.9f, RemainingTurns = 1 });
            // A further 0.9 of evasion takes the rate below zero, so it is clamped to the floor of
            // 0.05.
            Assert.Equal(0.05f, BTL_BattleCalculator.CalcHitRate(a, b), 3);
        }

        // Damage: a critical is twice the raw ATK, halved by guarding and cut by DamageCut; a normal hit stays within
        // its variance, and spent statuses (0 turns) and curses change the effective stats as written.
        [Fact]
        public void Damage_CriticalGuardCutAndVariance_AndStatusEffectiveStats()
        {
            var a = Fighter("a");
            var b = Fighter("b");
            // A critical hit is twice the attacker's ATK, 2 x 20 = 40, whatever the DEF.
            Assert.Equal(40, BTL_BattleCalculator.CalcPhysicalDamage(a, b, true, false));
            Assert.Equal(20, BTL_BattleCalculator.CalcPhysicalDamage(a, b, true, true));
            b.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.DamageCut, Rate = 0.5f, RemainingTurns = 1 });
            // Guarding halves the hit to 20, and a DamageCut at Rate 0.5 halves it again to 10.
            Assert.Equal(10, BTL_BattleCalculator.CalcPhysicalDamage(a, b, true, true));
            b.Statuses.Clear();
            for (var i = 0; i < 50; i++)
            {
                // (ATK 20 - DEF 10 / 2) = 15, + 0..2, x 0.875..1.125
                Assert.InRange(BTL_BattleCalculator.CalcPhysicalDamage(a, b, false, false), 13, 19);
            }

            b.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.DamageCut, Rate = 0.5f, RemainingTurns = 0 });
            // A status with 0 turns left has no effect, so the full 40 comes back.
            Assert.Equal(40, BTL_BattleCalculator.CalcPhysicalDamage(a, b, true, false));
            a.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.BuffATK, Rate = 0.5f, RemainingTurns = 1 });
            // BuffATK at 0.5 gives 20 x 1.5 = 30.
            Assert.Equal(30, BTL_BattleCalculator.GetEffectiveATK(a));
            a.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.Curse, RemainingTurns = 2 });
            // 24 = 30 x 0.8 and 4 = 5 x 0.8.
            Assert.Equal(24, BTL_BattleCalculator.GetEffectiveATK(a));
            Assert.Equal(4, BTL_BattleCalculator.GetEffectiveAGI(a));
        }

        // The controller's status rules: a sleeper skips its action and wakes when hit, an attack spell (kind Attack)
        // deals damage, poison takes 5% at the end of the turn, and statuses count down at the start of the next one.
        // An escape ends the battle; the next battle, reset as "Load Random" does, resolves its actions again.
        [Fact]
        public void Turn_SleepPoisonAndAttackSpells()
        {
            // The controller is a shared instance, so the test sets its sides directly and resets
            // it before the next battle.
            var c = BTL_BattleController.Instance;
            // AGI 50 against 1, so the hero acts first in every turn.
            var hero = Fighter("hero", agi: 50, player: true);
            var foe = Fighter("foe", agi: 1, hp: 200);
            c.Allies = new List<SHA_Character> { hero };
            c.Enemies = new List<SHA_Character> { foe };
            foe.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.Sleep, RemainingTurns = 3 });
            hero.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.Poison, RemainingTurns = 2 });

            c.BeginTurn();
            c.AutoDecideEnemyActions();
            c.ResolveTurn();
            Assert.Contains("foe は ぐうぐう ねむっている…", BattleLog);
            // Poison took 5% of the hero's 100 max HP: 100 - 5 = 95.
            Assert.Equal(95, hero.HP);

            c.BeginTurn();
            // Poison had 2 turns; the two turn starts counted it down to 0, and it was removed.
            Assert.Empty(hero.Statuses);
            c.RegisterAllyAction(new BTL_BattleAction { Type = BTL_ActionType.Spell, Actor = hero, Target = foe, SpellId = "spell.ember" });
            c.ResolveTurn();
            Assert.InRange(foe.HP, 200 - 16, 200 - 15);
            // Ember costs 2 MP: 20 - 2 = 18.
            Assert.Equal(18, hero.MP);
            Assert.DoesNotContain(foe.Statuses, s => s.Type == BTL_StatusType.Sleep);

            // An escape attempt can fail, so the hero keeps trying, for at most 50 turns.
            for (var turn = 0; turn < 50 && !c.IsBattleFinished(); turn++)
            {
                c.BeginTurn();
                c.RegisterAllyAction(new BTL_BattleAction { Type = BTL_ActionType.Run, Actor = hero });
                c.ResolveTurn();
            }
            Assert.Contains("うまく にげきれた！", BattleLog);
            var next = Fighter("next", hp: 200);
            c.Enemies = new List<SHA_Character> { next };
            // Without the reset the finished battle would not resolve the next turn's actions.
            c.ResetBattle();
            c.BeginTurn();
            c.RegisterAllyAction(new BTL_BattleAction { Type = BTL_ActionType.Spell, Actor = hero, Target = next, SpellId = "spell.ember" });
            c.ResolveTurn();
            Assert.True(next.HP < 200);
        }

        // The loaders skip comments, blank, malformed and incomplete lines and keep loading; enum names fall back to
        // their defaults; without files the built-in entries stay; a later enemies.jsonl overrides an id.
        [Fact]
        public void Loaders_SkipBadLines_KeepBuiltInsWithoutFiles_AndMergeEnemyFiles()
        {
            BTL_TextDbLoader.LoadAll();
            BTL_EnemyDbLoader.LoadAll();
            Assert.NotNull(BTL_SpellDatabase.Get("spell.ember"));
            // With no files present, the built-in spells stay and the enemy list remains empty.
            Assert.Empty(BTL_EnemyDatabase.All());

            // Expected results: the comment and blank lines, the broken JSON and the entry without
            // a kind are skipped; "heal" matches Heal; the unknown "Nova" falls back to Attack and
            // "Zzz" to Poison, with a chance of 1.
            Db("spells.jsonl",
                "# comment", "",
                "{\"id\":\"spell.a\",\"name\":\"A\",\"kind\":\"heal\",\"target\":\"AllAllies\",\"power\":9}",
                "{\"id\":\"spell.broken\",",
                "{\"id\":\"spell.nokind\",\"name\":\"N\"}",
                "{\"id\":\"spell.b\",\"name\":\"B\",\"kind\":\"Nova\",\"stat\":\"DEF\",\"rate\":0.3,\"turns\":2,\"inflict\":{\"type\":\"Zzz\",\"turns\":1}}");
            // trait.x has no type or value, so it is skipped.
            Db("traits.jsonl", "{\"id\":\"trait.t\",\"type\":\"CritUpFlat\",\"value\":0.2}", "{\"id\":\"trait.x\"}");
            BTL_TextDbLoader.LoadAll();
            Assert.Equal(new[] { "spell.a", "spell.b" }, BTL_SpellDatabase.All().Select(s => s.Id));
            var a = BTL_SpellDatabase.Get("spell.a");
            Assert.Equal((BTL_SpellKind.Heal, BTL_TargetType.AllAllies), (a.Kind, a.TargetType));
            var b = BTL_SpellDatabase.Get("spell.b");
            Assert.Equal((BTL_SpellKind.Attack, BTL_StatusType.BuffDEF, BTL_StatusType.Poison, 1f), (b.Kind, b.StatModType, b.StatusType, b.StatusChance));
            Assert.Equal(new[] { "trait.t" }, BTL_TraitDatabase.All().Select(t => t.Id));
            // No skills file was written, so the built-in skills stay.
            Assert.NotNull(BTL_SkillDatabase.Get("skill.air_slash"));

            Db("enemies.jsonl", "{\"id\":\"e1\",\"name\":\"One\",\"rankBand\":\"Q\"}", "not json", "{\"id\":\"e2\"}");
            var persistent = Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "_db")).FullName;
            // This file is read after the data folder's file, so its e1 ("Uno", with "s" taken as
            // S) replaces the first one.
            File.WriteAllText(Path.Combine(persistent, "enemies.jsonl"), "{\"id\":\"e1\",\"name\":\"Uno\",\"rankBand\":\"s\"}\n");
            BTL_EnemyDbLoader.LoadAll();
            // Single holds because e2 and the non-JSON line are skipped.
            var e1 = BTL_EnemyDatabase.All().Single();
            Assert.Equal(("Uno", BTL_RankBand.S), (e1.Name, e1.RankBand));
        }
    }
}
