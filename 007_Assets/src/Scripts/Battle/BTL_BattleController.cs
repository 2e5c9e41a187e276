/*
 * Runs a turn-based battle between the Allies and Enemies lists held on a scene singleton. A turn
 * needs a fixed order of calls: BeginTurn ages statuses and empties the action table, then allies
 * are queued through RegisterAllyAction and enemies through AutoDecideEnemyActions. ResolveTurn
 * then sorts living characters by speed and sends each queued action through ResolveAction to its
 * attack, skill, spell, item, guard or run handler. After that it applies end-of-turn regeneration
 * and ailment damage and appends the text log to a file. The handlers share the action table, the
 * log buffer and the escape flag, and they edit each character's Statuses list, whose turn counts
 * drop only at turn start.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// 戦闘制御クラス
/// - 味方(Allies)／敵(Enemies) のターン解決
/// - オート選択（Simple AI）
/// </summary>
public class BTL_BattleController : SingletonMonoBehaviour<BTL_BattleController>
{
    /// <summary>
    /// Both lists may hold null entries, and every loop here skips them. RedirectForCoverIfAny
    /// decides a side by which list holds a character. PickDefaultTarget, confusion and guard_wall
    /// decide it by the IsPlayer flag, with true meaning Allies is the actor's own side.
    /// </summary>
    public List<SHA_Character> Allies = new List<SHA_Character>();
    public List<SHA_Character> Enemies = new List<SHA_Character>();

    /// <summary>
    /// Holds one queued action per character, keyed by the actor. It is filled between BeginTurn
    /// and ResolveTurn and cleared by both, so anything queued before BeginTurn is lost.
    /// </summary>
    private readonly Dictionary<SHA_Character, BTL_BattleAction> _pendingActions =
        new Dictionary<SHA_Character, BTL_BattleAction>();

    /// <summary>
    /// Collects the current turn's text; ResolveTurn hands it to WriteLog, which empties it only
    /// after a successful file append.
    /// </summary>
    private readonly System.Text.StringBuilder _log = new System.Text.StringBuilder();
    /// <summary>
    /// Set only by a successful escape in ResolveRun and cleared only by ResetBattle; while it is
    /// set, IsBattleFinished reports true even with both sides alive.
    /// </summary>
    private bool _battleEnded;

    protected override void Awake()
    {
        base.Awake();
        // DBが未ロードなら一度だけ読み込み
        BTL_TextDbLoader.LoadAllSafe();
        BTL_EnemyDbLoader.LoadAllSafe();
    }

    /// <summary>戦闘状態リセット（ターン開始前などに呼ぶ）</summary>
    public void ResetBattle()
    {
        // Clears queued actions, unwritten log text and the escape flag, and drops guard on both
        // sides; unlike BeginTurn it leaves status counts untouched.
        _pendingActions.Clear();
        _log.Length = 0;

        // 戦闘終了フラグもここでリセットする。
        _battleEnded = false;
        foreach (var a in Allies) if (a != null) a.IsGuarding = false;
        foreach (var e in Enemies) if (e != null) e.IsGuarding = false;
    }

    /// <summary>ターン開始（各キャラの一時状態リセット）</summary>
    public void BeginTurn()
    {
        // Guard is dropped before statuses are aged, so a Guard action lasts only until the next
        // BeginTurn.
        foreach (var a in Allies) a?.ResetGuard();
        foreach (var e in Enemies) e?.ResetGuard();
        // ステータス異常の継続ターン減少
        TickStatusesAtTurnStart(Allies);
        // Ticking at turn start means a status added with RemainingTurns 1 during a turn is
        // removed at the next BeginTurn, while one added with 2 stays active through one more full
        // turn.
        TickStatusesAtTurnStart(Enemies);

        // Because the table is cleared here, actions must be registered after BeginTurn.
        _pendingActions.Clear();
        _log.AppendLine("--- Turn Start ---");
    }

    /// <summary>プレイヤー行動登録（UIから呼ぶ）</summary>
    public void RegisterAllyAction(BTL_BattleAction action)
    {
        if (action == null || action.Actor == null) return;
        // A second registration for the same actor replaces the first; a null action or a null
        // actor is ignored.
        _pendingActions[action.Actor] = action;
    }

    /// <summary>未指定行動は敵側を自動選択（行動 / 対象）</summary>
    public void AutoDecideEnemyActions()
    {
        // Gives every living enemy a plain Attack and replaces any action already queued for it,
        // including one set through RegisterAllyAction.
        for (int i = 0; i < Enemies.Count; i++)
        {
            var att = Enemies[i];
            if (att == null || !att.IsAlive) continue;

            // ここでは attack、ターゲットは Player 優先
            var act = new BTL_BattleAction
            {
                Type = BTL_ActionType.Attack,
                Actor = att,
                Target = BTL_BattleCalculator.ChooseTargetWeighted(Allies) // 期待値で狙われやすさ重み
            };
            // The target is fixed now; if it dies before this enemy acts, ResolveAttack still aims
            // at it and gives up unless a cover holder takes its place.
            _pendingActions[att] = act;
        }
    }

    /// <summary>ターン処理（順序：素早さ→（味方優先）→行動）</summary>
    public void ResolveTurn()
    {
        // 登録済みキャラ一覧
        var all = new List<SHA_Character>();
        // Only characters alive at this point are ordered; anyone killed later is stopped by
        // ResolveAction's alive check, and anyone revived mid-turn does not act.
        foreach (var a in Allies) if (a != null && a.IsAlive) all.Add(a);
        foreach (var e in Enemies) if (e != null && e.IsAlive) all.Add(e);

        // 素早さ＋即時特性（複数可：合算）
        all.Sort((x, y) =>
        {
            int BonusOf(SHA_Character a)
            {
                float permanent = BTL_BattleCalculator.GetTraitValue(a, BTL_TraitType.InitOrderBoost);
                float temp      = BTL_BattleCalculator.GetStatusRateSum(a, BTL_StatusType.InitOrderBoostTemp);
                // Order score is effective AGI plus the floored permanent trait bonus plus the
                // floored sum of temporary boosts; e.g. AGI 30, trait 4.8 and a temp boost of 10
                // give 30 + 4 + 10 = 44.
                return BTL_BattleCalculator.GetEffectiveAGI(a) + UnityEngine.Mathf.FloorToInt(permanent) + UnityEngine.Mathf.FloorToInt(temp);
            }
            int ax = BonusOf(x);
            int ay = BonusOf(y);
            // Comparing ay to ax puts higher scores first. Equal scores return 0 and List<T>.Sort
            // is not stable, so tied characters have no guaranteed order.
            return ay.CompareTo(ax);
        });

        foreach (var ch in all)
        {
            // Characters with nothing queued are passed over.
            if (!_pendingActions.TryGetValue(ch, out var act)) continue;
            // 戦闘終了済みなら以降のキャラの行動を飛ばす
            if (IsBattleFinished()) break;
            // The finish check runs before each action, so a kill that empties a side, or an
            // escape, stops the rest of the actions; ApplyTurnEndEffects and the log write below
            // still run.
            ResolveAction(act);
        }

        ApplyTurnEndEffects();

        _log.AppendLine("--- Turn End ---");
        WriteLog();
        // Cleared again so leftover actions cannot carry into the next turn.
        _pendingActions.Clear();
    }

    // ------------------ 解決ロジック ------------------

    private void ResolveAction(BTL_BattleAction a)
    {
        // A dead actor does nothing. After that, ailments are tested in a fixed order and the
        // first one that blocks ends the action: Sleep, Stun and Freeze always block, Paralysis on
        // a 33% roll and Curse on a 5% roll, and Confuse never lets the chosen action run.
        if (a.Actor == null || !a.Actor.IsAlive) return;

        // 状態異常による行動阻害
        if (HasAilment(a.Actor, BTL_StatusType.Sleep))
        {
            _log.AppendLine(a.Actor.DisplayName + " は ぐうぐう ねむっている…");
            return;
        }
        if (HasAilment(a.Actor, BTL_StatusType.Stun))
        {
            _log.AppendLine(a.Actor.DisplayName + " は うごけない！");
            return;
        }
        if (HasAilment(a.Actor, BTL_StatusType.Freeze))
        {
            _log.AppendLine(a.Actor.DisplayName + " の からだが こごえて うごかない！");
            return;
        }
        // Random.value lies in [0,1], so rolls below 0.33, about a third of them, cost the turn.
        if (HasAilment(a.Actor, BTL_StatusType.Paralysis) && UnityEngine.Random.value < 0.33f)
        {
            _log.AppendLine(a.Actor.DisplayName + " の からだが しびれて うごかない！");
            return;
        }
        if (HasAilment(a.Actor, BTL_StatusType.Curse))
        {
            // 行動失敗の軽い効果（5%）
            if (UnityEngine.Random.value < 0.05f)
            {
                _log.AppendLine(a.Actor.DisplayName + " は のろいで ちからが はいらない…");
                return;
            }
        }
        if (HasAilment(a.Actor, BTL_StatusType.Confuse))
        {
            // 50% で味方をランダムに攻撃
            if (UnityEngine.Random.value < 0.5f)
            {
                // The pool is the actor's own side by the IsPlayer rule that PickDefaultTarget
                // also uses.
                var pool = a.Actor.IsPlayer ? Allies : Enemies;
                var t = BTL_BattleCalculator.ChooseTargetWeighted(pool);
                // A null or dead pick wastes the turn instead of retrying.
                if (t == null || !t.IsAlive)
                {
                    _log.AppendLine(a.Actor.DisplayName + " は ぼんやり している…");
                    return;
                }
                _log.AppendLine(a.Actor.DisplayName + " は こんらん して みかたを こうげき！");
                var confusedAct = new BTL_BattleAction { Type = BTL_ActionType.Attack, Actor = a.Actor, Target = t };
                // The substitute attack goes through the normal ResolveAttack path, so cover,
                // perfect dodge, the hit roll and counters all apply to it.
                ResolveAttack(confusedAct);
                return;
            }
            else
            {
                _log.AppendLine(a.Actor.DisplayName + " は ぼんやり している…");
                return;
            }
        }

        // An action type not listed here does nothing once the ailment checks pass.
        switch (a.Type)
        {
            case BTL_ActionType.Attack:
                ResolveAttack(a);
                break;
            case BTL_ActionType.Skill:
                ResolveSkill(a);
                break;
            case BTL_ActionType.Spell:
                ResolveSpell(a);
                break;
            case BTL_ActionType.Item:
                ResolveItem(a);
                break;
            case BTL_ActionType.Guard:
                // ResolveAttack passes this flag to CalcPhysicalDamage, and the skill path halves
                // damage while it is set; ResetGuard clears it at the next BeginTurn.
                a.Actor.IsGuarding = true;
                _log.AppendLine(a.Actor.DisplayName + " は みをまもっている！");
                break;
            case BTL_ActionType.Run:
                ResolveRun(a);
                break;
        }
    }

    private void ResolveAttack(BTL_BattleAction a)
    {
        // Without an explicit target, PickDefaultTarget chooses from the opposing side.
        var ch = a.Target ?? PickDefaultTarget(a.Actor);
        // カバー肩代わりを先に解決
        ch = RedirectForCoverIfAny(a.Actor, ch);
        if (ch == null || !ch.IsAlive) return;

        // 先制の見切り（パーフェクトドッジ）：次の攻撃を確定回避し、状態を消費
        if (HasAilment(ch, BTL_StatusType.PerfectDodge))
        {
            // RemoveAilment drops every PerfectDodge entry on the target, so stacked entries still
            // stop only one attack.
            RemoveAilment(ch, BTL_StatusType.PerfectDodge);
            _log.AppendLine(a.Actor.DisplayName + " の こうげき！ しかし " + ch.DisplayName + " は すべてを みきった！");
            return;
        }

        bool hit  = BTL_BattleCalculator.RollHit(a.Actor, ch);
        if (!hit)
        {
            _log.AppendLine(a.Actor.DisplayName + " の こうげき！ しかし " + ch.DisplayName + " は ひらりと かわした！");
            // Only a rolled miss can trigger a dodge counter; the perfect dodge above returns
            // without one.
            TryCounterOnDodge(ch, a.Actor, "こうげき");
            return;
        }

        bool crit  = BTL_BattleCalculator.RollCritical(a.Actor, 1f, ch);
        int  dmg   = BTL_BattleCalculator.CalcPhysicalDamage(
                         a.Actor, ch, crit, ch.IsGuarding);
        // 満HP時：覚醒特性で与ダメージ増加
        if (a.Actor.HP >= a.Actor.MaxHP)
        {
            // The awakened bonus applies while the attacker's HP is at or above MaxHP; e.g. 40
            // damage with a 0.25 trait becomes floor(40 × 1.25) = 50, and the result is never
            // below 1.
            float aw = BTL_BattleCalculator.GetTraitValue(a.Actor, BTL_TraitType.AwakenedDamageUp);
            if (aw > 0f)
                dmg = Mathf.Max(1, Mathf.FloorToInt(dmg * (1f + aw)));
        }

        // HP is changed before logging and before OnDamaged, so the sleep-wake step and the death
        // check see the new value.
        ch.AddHP(-dmg);

        if (crit)
            _log.AppendLine($"{a.Actor.DisplayName} の かいしんの いちげき！ " +
                            $"{ch.DisplayName} に {dmg} の ダメージ！");
        else
            _log.AppendLine($"{a.Actor.DisplayName} の こうげき！ " +
                            $"{ch.DisplayName} に {dmg} の ダメージ！");

        OnDamaged(ch);

        // A counter is attempted only when the target survives the hit.
        if (!ch.IsAlive)
            _log.AppendLine($"{ch.DisplayName} を たおした！");
        else
            TryCounterOnHit(ch, a.Actor, "こうげき");
    }



    private void ResolveSpell(BTL_BattleAction a)
    {
        // Looked up by a.SpellId. The local GetTargets below reads spell members but is only
        // called after the null, Silence and MP checks.
        var spell = BTL_SpellDatabase.Get(a.SpellId);

        // ターゲット選択ローカル関数
        System.Collections.Generic.List<SHA_Character> GetTargets()
        {
            // All-target spells copy the Enemies or Allies list as stored, not relative to the
            // caster's side. Single-target heal and buff spells default to the caster, and other
            // kinds default to PickDefaultTarget.
            if (spell.TargetType == BTL_TargetType.AllEnemies) return new List<SHA_Character>(Enemies);
            if (spell.TargetType == BTL_TargetType.AllAllies)  return new List<SHA_Character>(Allies);
            var d = a.Target ?? (spell.Kind == BTL_SpellKind.Heal || spell.Kind == BTL_SpellKind.Buff ? a.Actor : PickDefaultTarget(a.Actor));
            return new List<SHA_Character> { d };
        }

        if (spell == null)
        {
            _log.AppendLine(a.Actor.DisplayName + " は なにも おきなかった…");
            return;
        }

        // 沈黙中は呪文詠唱不可
        if (HasAilment(a.Actor, BTL_StatusType.Silence))
        {
            _log.AppendLine(a.Actor.DisplayName + " は となえようとしたが ことばが 出てこない！");
            return;
        }

        // MPコスト（素質で削減可・下限0）
        int cost = spell.MpCost - Mathf.FloorToInt(BTL_BattleCalculator.GetTraitValue(a.Actor, BTL_TraitType.MpCostDownFlat));
        // Cost is MpCost minus the floored flat trait reduction, never below 0; e.g. MpCost 8 with
        // a 2.7 trait costs 8 − 2 = 6, and a 10 trait makes it free.
        cost = Mathf.Max(0, cost);
        if (a.Actor.MP < cost)
        {
            _log.AppendLine(a.Actor.DisplayName + " は MPが たりない！");
            return;
        }
        // MP is paid before targets are checked, so it is spent even when every target turns out
        // null or dead.
        a.Actor.AddMP(-cost);

        var targets = GetTargets();
        // Null targets go here; dead ones stay and each spell kind handles them below.
        targets.RemoveAll(t => t == null);

        // Revive is recognised only by these two ids; any other Heal spell skips dead targets.
        bool IsReviveSpell() => (spell.Id == "spell.revive_1" || spell.Id == "spell.revive_2");

        if (spell.Kind == BTL_SpellKind.Damage)
        {
            foreach (var t in targets)
            {
                if (t == null || !t.IsAlive) continue;
                // 素質 ReflectSpellChance（確率）で攻撃魔法の対象を術者へ跳ね返す
                float reflectP = Mathf.Clamp01(BTL_BattleCalculator.GetTraitValue(t, BTL_TraitType.ReflectSpellChance));
                // Reflection is rolled once per target, using that target's trait chance clamped
                // to [0,1].
                bool isRefl = UnityEngine.Random.value < reflectP;
                SHA_Character victim = isRefl ? a.Actor : t;
                // If the caster is already dead, the spell falls back to hitting the original
                // target and the reflection message is skipped.
                if (victim == null || !victim.IsAlive) victim = t;
                if (isRefl && victim != t)
                {
                    _log.AppendLine(t.DisplayName + " は まほうを はねかえした！");
                }
                // Damage is built in order: base amount, caster power-up, awakened bonus, then the
                // victim's DamageTakenDown trait, summed DamageCut statuses clamped to 1, and
                // DamageTakenUp. E.g. 100 with DamageTakenDown 0.5 becomes 50, and a 0.5 cut gives
                // 25. The steps after the awakened bonus have no minimum of 1.
                int dmg = BTL_BattleCalculator.CalcSpellAmount(spell);
                dmg = BTL_BattleCalculator.ApplySpellPowerUp(a.Actor, dmg);
                // 満HP時：覚醒特性で与ダメージ増加
                if (a.Actor.HP >= a.Actor.MaxHP)
                {
                    float aw = BTL_BattleCalculator.GetTraitValue(a.Actor, BTL_TraitType.AwakenedDamageUp);
                    if (aw > 0f)
                        dmg = Mathf.Max(1, Mathf.FloorToInt(dmg * (1f + aw)));
                }
                // 被ダメージ増減（特性＋ステータス）
                float dmgDown = BTL_BattleCalculator.GetTraitValue(victim, BTL_TraitType.DamageTakenDown);
                if (dmgDown > 0f)
                    dmg = Mathf.FloorToInt(dmg * (1f - dmgDown));
                float dmgCut = Mathf.Clamp01(BTL_BattleCalculator.GetStatusRateSum(victim, BTL_StatusType.DamageCut));
                if (dmgCut > 0f)
                    dmg = Mathf.FloorToInt(dmg * (1f - dmgCut));
                float dmgUp = BTL_BattleCalculator.GetTraitValue(victim, BTL_TraitType.DamageTakenUp);
                // 「すばしっこい者」は被ダメージ +5%
                if (dmgUp <= 0f && victim?.TraitIds != null)
                {
                    if (victim.TraitIds.Contains("trait.lightfoot") || victim.TraitIds.Contains("trait.lightfoot_plus"))
                        dmgUp += 0.05f;
                }
                if (dmgUp > 0f)
                    dmg = Mathf.FloorToInt(dmg * (1f + dmgUp));
                victim.AddHP(-dmg);
                _log.AppendLine($"{a.Actor.DisplayName} は {spell.Name} を となえた！ {(isRefl? victim.DisplayName+"(はねかえり)" : t.DisplayName)} に {dmg} の ダメージ！");
                // Side effects go to the actual victim, so a reflected spell's statuses land on
                // the caster.
                OnDamaged(victim);
                if (!victim.IsAlive) _log.AppendLine(victim.DisplayName + " を たおした！");
                TryApplySpellSideEffects(spell, victim);
            }
        }
        else if (spell.Kind == BTL_SpellKind.Heal)
        {
            foreach (var t in targets)
            {
                if (IsReviveSpell())
                {
                    if (t.IsAlive)
                    {
                        _log.AppendLine($"{a.Actor.DisplayName} は {spell.Name} を となえた！ しかし {t.DisplayName} は すでに たっている！");
                    }
                    else
                    {
                        // revive_2 restores half of MaxHP and revive_1 a quarter, at least 1 HP;
                        // e.g. MaxHP 90 with revive_1 gives floor(22.5) = 22.
                        float ratio = (spell.Id == "spell.revive_2") ? 0.50f : 0.25f;
                        int revive = Mathf.Max(1, Mathf.FloorToInt(t.MaxHP * ratio));
                        t.AddHP(revive);
                        _log.AppendLine($"{a.Actor.DisplayName} は {spell.Name} を となえた！ {t.DisplayName} は よみがえった！（HP {revive}）");
                    }
                }
                else
                {
                    if (!t.IsAlive)
                    {
                        _log.AppendLine($"{a.Actor.DisplayName} は {spell.Name} を となえた！ しかし {t.DisplayName} には こうかが ない…");
                    }
                    else
                    {
                        int heal = BTL_BattleCalculator.CalcSpellAmount(spell);
                        heal = BTL_BattleCalculator.ApplySpellPowerUp(a.Actor, heal);
                        int before = t.HP;
                        t.AddHP(heal);
                        // The logged amount is the measured change, so it shows what AddHP
                        // actually applied rather than the rolled heal.
                        int actual = t.HP - before;
                        _log.AppendLine($"{a.Actor.DisplayName} は {spell.Name} を となえた！ {t.DisplayName} の HPが {actual} かいふくした！");
                    }
                }
            }
        }
        else
        {
            // Buff spells and any other kind that is neither Damage nor Heal land in this branch.
            foreach (var t in targets)
            {
                if (!t.IsAlive)
                {
                    _log.AppendLine($"{a.Actor.DisplayName} は {spell.Name} を となえた！ しかし {t.DisplayName} には こうかが ない…");
                }
                else
                {
                    // For panacea, ApplyBuffFromSpell runs first and then TryApplySpellSideEffects
                    // only removes ailments, because that method returns right after its panacea
                    // cleanse.
                    ApplyBuffFromSpell(spell, t);
                    // 全快は状態異常を解除する（既存の専用処理）
                    if (spell.Id == "spell.panacea")
                    {
                        TryApplySpellSideEffects(spell, t);  // 異常解除専用処理
                    }
                    _log.AppendLine($"{a.Actor.DisplayName} は {spell.Name} を となえた！ {t.DisplayName} に 効果が かかった！");
                }
            }
        }
    }

    private void ResolveSkill(BTL_BattleAction a)
    {
        // Skills are looked up through the action's SpellId field; unlike spells, no Silence check
        // blocks them.
        var skill = BTL_SkillDatabase.Get(a.SpellId);
        if (skill == null)
        {
            _log.AppendLine(a.Actor.DisplayName + " は なにも おきなかった…");
            return;
        }

        // MPコスト（素質で削減可・下限0）
        int cost = skill.MpCost - Mathf.FloorToInt(BTL_BattleCalculator.GetTraitValue(a.Actor, BTL_TraitType.MpCostDownFlat));
        // Uses the same cost rule as spells and is paid before any effect, dance roll or hit roll.
        cost = Mathf.Max(0, cost);
        if (a.Actor.MP < cost)
        {
            _log.AppendLine(a.Actor.DisplayName + " は MPが たりない！");
            return;
        }
        a.Actor.AddMP(-cost);

        bool isSong = (skill.Category == BTL_SkillCategory.Song);
        bool isDance = (skill.Category == BTL_SkillCategory.Dance);
        // ampSong is 1 for non-songs and 1 plus the non-negative SongPowerUp trait for songs; e.g.
        // a 0.5 trait gives 1.5. It scales song damage and the strength of song-applied rate
        // changes below.
        float ampSong = 1f + (isSong ? Mathf.Max(0f, BTL_BattleCalculator.GetTraitValue(a.Actor, BTL_TraitType.SongPowerUp)) : 0f);

        // 補助系スキルの即時処理
        if (skill.Id == "skill.bodyguard")
        {
            // The Cover entry stores the protected character's Id for RedirectForCoverIfAny to
            // match, and it expires at the next BeginTurn tick.
            var coverTarget = a.Target ?? a.Actor; // 誰かを守る
            a.Actor.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.Cover, Rate = 0f, RemainingTurns = 1, TargetId = coverTarget.Id });
            // 特性：かばう時に回避+（特性から取得）
            float bonus = BTL_BattleCalculator.GetTraitValue(a.Actor, BTL_TraitType.CoverEvasionUpFlat);
            // The extra evasion entry appears only for a positive CoverEvasionUpFlat trait and
            // expires at the same turn start.
            if (bonus > 0f)
                a.Actor.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.EvasionUpFlatBuff, Rate = bonus, RemainingTurns = 1 });
            _log.AppendLine(a.Actor.DisplayName + " は " + coverTarget.DisplayName + " を まもる たいせいに はいった！");
            return;
        }

        if (skill.Id == "skill.decoy")
        {
            // Both entries carry RemainingTurns 1, so decoy lasts until the next BeginTurn.
            a.Actor.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.Taunt, Rate = 0f, RemainingTurns = 1 });
            a.Actor.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.EvasionUpFlatBuff, Rate = 0.10f, RemainingTurns = 1 });
            _log.AppendLine(a.Actor.DisplayName + " は おとり に なった！（ねらわれやすく なった）");
            return;
        }

        if (skill.Id == "skill.sand_hide")
        {
            // 挑発 + 命中率大幅低下（回避大幅増に相当）
            a.Actor.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.Taunt, Rate = 0f, RemainingTurns = 1 });
            a.Actor.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.EvasionUpFlatBuff, Rate = 0.30f, RemainingTurns = 1 });
            _log.AppendLine(a.Actor.DisplayName + " は すなに まぎれて みえにくい！（かいひ+30pt／ちょうはつ）");
            return;
        }

        if (skill.Id == "skill.shadow_step")
        {
            // 回避+15pt を付与
            a.Actor.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.EvasionUpFlatBuff, Rate = 0.15f, RemainingTurns = 1 });
            // shadow_step does not return: after adding its buff it goes on to the hit and damage
            // code like an ordinary attack skill.
            _log.AppendLine(a.Actor.DisplayName + " は かげの ように はしる！（かいひ+15pt）");
            // 続けて通常の攻撃処理へ
        }

        if (skill.Id == "skill.guard_wall")
        {
            // 全味方の被ダメ20%減
            var pool = a.Actor.IsPlayer ? Allies : Enemies;
            // Each living member of the actor's side gets its own DamageCut entry;
            // GetStatusRateSum adds overlapping entries and the damage code clamps the total at 1.
            for (int i = 0; i < pool.Count; i++)
            {
                var x = pool[i];
                if (x != null && x.IsAlive)
                    x.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.DamageCut, Rate = 0.20f, RemainingTurns = 1 });
            }
            _log.AppendLine($"{a.Actor.DisplayName} は みかたの まもりを かためた！（被ダメージ 20% げん）");
            return;
        }

        if (skill.Id == "skill.perfect_guard")
        {
            // 次の攻撃を確定回避（PerfectDodge）
            a.Actor.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.PerfectDodge, Rate = 0f, RemainingTurns = 1 });
            // The first attack or skill that targets this actor removes the entry; spell damage
            // never checks it, and it also expires at the next turn start.
            _log.AppendLine(a.Actor.DisplayName + " は みきり の たいせいを とった！");
            return;
        }

        if (skill.Id == "skill.parry")
        {
            a.Actor.IsGuarding = true;
            // RemainingTurns 2 survives the next BeginTurn tick, so the +10 counts in the next
            // turn's speed sort; the guard flag stays until that same BeginTurn.
            a.Actor.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.InitOrderBoostTemp, Rate = 10f, RemainingTurns = 2 });
            _log.AppendLine(a.Actor.DisplayName + " は みを かわして はんのうを ととのえた！（つぎの こうどうが はやい）");
            return;
        }

        // quick_fang adds a +5 order boost for next turn and then falls through to the attack
        // code.
        if (skill.Id == "skill.quick_fang")
        {
            // 行動順＋を付与
            a.Actor.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.InitOrderBoostTemp, Rate = 5f, RemainingTurns = 2 });
        }

        // 抜刀の儀：ATK+30%（簡易：次のターン開始から1ターン）
        if (skill.Id == "skill.blade_release")
        {
            // With ticks at turn start, a count of 2 keeps the buff through the rest of this turn
            // and the next one, and it is removed at the turn start after that.
            a.Actor.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.BuffATK, Rate = 0.30f, RemainingTurns = 2 });
            _log.AppendLine(a.Actor.DisplayName + " は とうき を かいほうした！（ATK+30%）");
            return;
        }

        // 鋼の構え：DEF+50%（簡易：次のターンから1ターン）
        if (skill.Id == "skill.stonewall")
        {
            a.Actor.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.BuffDEF, Rate = 0.50f, RemainingTurns = 2 });
            _log.AppendLine(a.Actor.DisplayName + " は てっぺき の しせい！（DEF+50%）");
            return;
        }

        // 飛び込み：行動順を前に
        if (skill.Id == "skill.charge")
        {
            // 行動順を前に固定（即時）
            a.Actor.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.InitOrderBoostTemp, Rate = 20f, RemainingTurns = 2 });
            // charge deals no damage; the +20 boost only affects the next turn's sort.
            _log.AppendLine(a.Actor.DisplayName + " は つぎの こうどうに そなえた！（先行）");
            return;
        }

        // The same crit multiplier is passed to RollCritical for every hit of the skill.
        float bonusCrit  = skill.CritRateMul;

        // ダンスは第一フェーズで成功確率判定（失敗時は他効果を行わない）
        if (isDance)
        {
            // Success is 0.75 plus the flat trait, clamped to [0,1]; e.g. a 0.1 trait gives 0.85.
            // The MP stays spent on failure.
            float baseSucc = 0.75f + BTL_BattleCalculator.GetTraitValue(a.Actor, BTL_TraitType.DanceSuccessUpFlat);
            float succ = Mathf.Clamp01(baseSucc);
            if (UnityEngine.Random.value >= succ)
            {
                _log.AppendLine(a.Actor.DisplayName + " の " + skill.Name + "！ しかし うまく きまらなかった！");
                return;
            }
        }

        // 対象リスト構築（AoEは全敵、その他は単体）
        var targets = new List<SHA_Character>();
        if (skill.TargetType == BTL_TargetType.AllEnemies)
        {
            // AllEnemies takes the Enemies list as stored, whichever side the actor is on; any
            // other target type hits one character, defaulting to PickDefaultTarget.
            targets.AddRange(Enemies);
        }
        else
        {
            targets.Add(a.Target ?? PickDefaultTarget(a.Actor));
        }
        // Null and dead targets are dropped up front; the loop still checks again because cover
        // can swap the target.
        targets.RemoveAll(t => t == null || !t.IsAlive);

        foreach (var t0 in targets)
        {
            // A counter or recoil can kill the actor partway through, which ends the remaining
            // targets.
            if (!a.Actor.IsAlive) break;
            // カバー肩代わりを先に解決
            var t = RedirectForCoverIfAny(a.Actor, t0);
            if (t == null || !t.IsAlive) continue;
            // 先制の見切り（パーフェクトドッジ）：次の攻撃を確定回避し、状態を消費
            if (HasAilment(t, BTL_StatusType.PerfectDodge))
            {
                RemoveAilment(t, BTL_StatusType.PerfectDodge);
                _log.AppendLine(a.Actor.DisplayName + " の " + skill.Name + "！ しかし " + t.DisplayName + " は すべてを みきった！");
                continue;
            }
            // Hit chance is the calculator's rate plus the skill bonus, clamped to [0.05, 0.99];
            // e.g. 0.95 + 0.10 gives 0.99, so no skill hit is certain either way.
            float rate = Mathf.Clamp(BTL_BattleCalculator.CalcHitRate(a.Actor, t) + skill.HitRateBonus, 0.05f, 0.99f);
            bool hit = UnityEngine.Random.value < rate;
            if (!hit)
            {
                _log.AppendLine(a.Actor.DisplayName + " の " + skill.Name + "！ しかし " + t.DisplayName + " は かわした！");
                TryCounterOnDodge(t, a.Actor, skill.Name);
                continue;
            }

            // 多段対応
            int hits = Mathf.Max(1, skill.MultiHit);
            int totalDealt = 0;
            for (int h = 0; h < hits; h++)
            {
                bool crit = BTL_BattleCalculator.RollCritical(a.Actor, bonusCrit, t);
                int dmg = BTL_BattleCalculator.CalcSkillDamage(a.Actor, t, skill, crit);

                // 味方側の生存数（自分を含む）1体ごとに倍率加算
                if (skill.MulPerAllyAlive > 0f)
                {
                    var pool = a.Actor.IsPlayer ? Allies : Enemies;
                    int alive = 0;
                    // Counts living members of the actor's side, the actor included; e.g.
                    // MulPerAllyAlive 0.25 with 2 alive turns 40 into floor(40 × 1.5) = 60.
                    for (int i = 0; i < pool.Count; i++) if (pool[i] != null && pool[i].IsAlive) alive++;
                    dmg = Mathf.FloorToInt(dmg * (1f + skill.MulPerAllyAlive * Mathf.Max(0, alive)));
                }
                // 防御補正（IgnoreGuard 無視）
                if (!skill.IgnoreGuard && t.IsGuarding) dmg = Mathf.FloorToInt(dmg * 0.5f);
                // 被ダメージ低減（味方エリア等）
                float dmgCut = Mathf.Clamp01(BTL_BattleCalculator.GetStatusRateSum(t, BTL_StatusType.DamageCut));
                // Guard halving comes before the cut, so 61 against a guarding target with a 0.5
                // cut becomes 30 and then 15.
                if (dmgCut > 0f) dmg = Mathf.FloorToInt(dmg * (1f - dmgCut));
                // 歌の強化倍率を適用
                if (isSong && ampSong != 1f) dmg = Mathf.Max(1, Mathf.FloorToInt(dmg * ampSong));

                t.AddHP(-dmg);
                totalDealt += dmg;
            }
            _log.AppendLine($"{a.Actor.DisplayName} の {skill.Name}！ {t.DisplayName} に {totalDealt} の ダメージ！");
            OnDamaged(t);
            if (skill.LowerDef20OnHit)
            {
                // The DEF drop is a negative BuffDEF rate lasting 3 turns; a song with ampSong 1.5
                // deepens it to −0.30, and each on-hit rate here is clamped to [−1, 1].
                float rateMod = -0.20f;
                if (isSong && ampSong != 1f) rateMod *= ampSong;
                rateMod = Mathf.Clamp(rateMod, -1f, 1f);
                t.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.BuffDEF, Rate = rateMod, RemainingTurns = 3 });
                _log.AppendLine(t.DisplayName + " の ぼうぎょが さがった！");
            }
            if (skill.ApplyStatModOnHit)
            {
                float rateMod = skill.StatModRateOnHit;
                if (isSong && ampSong != 1f) rateMod *= ampSong;
                rateMod = Mathf.Clamp(rateMod, -1f, 1f);
                t.Statuses.Add(new BTL_StatusEffect
                {
                    Type = skill.StatModTypeOnHit,
                    Rate = rateMod,
                    RemainingTurns = Mathf.Max(1, skill.StatModTurnsOnHit)
                });
            }

            // 追加補正（他属性など）：攻撃時に対象へ付与
            if (skill.ApplyOtherOnHit)
            {
                float rOther = skill.OtherOnHitRate;
                if (isSong && ampSong != 1f) rOther *= ampSong;
                rOther = Mathf.Clamp(rOther, -1f, 1f);
                t.Statuses.Add(new BTL_StatusEffect { Type = skill.OtherOnHitType, Rate = rOther, RemainingTurns = Mathf.Max(1, skill.OtherOnHitTurns) });
            }

            if (skill.InflictStatus)
            {
                // 素質による異常耐性（技由来の付着に適用）
                float adjusted = BTL_BattleCalculator.AdjustAilmentChance(t, Mathf.Clamp01(skill.StatusChance));
                if (UnityEngine.Random.value < adjusted)
                {
                    t.Statuses.Add(new BTL_StatusEffect { Type = skill.StatusType, Rate = 0f, RemainingTurns = Mathf.Max(1, skill.StatusTurns) });
                    // The message shows the StatusType enum name.
                    _log.AppendLine($"{t.DisplayName} に {skill.StatusType} の こうか！");
                }
            }

            if (t.IsAlive)
            {
                // 攻撃を受けた対象が反撃を行う（素質/付与）
                TryCounterOnHit(t, a.Actor, skill.Name);
            }
            else
            {
                _log.AppendLine(t.DisplayName + " を たおした！");
            }

            // 反動ダメージ（最大HP比）
            if (skill.SelfDamageMaxHpRate > 0f)
            {
                // Recoil is charged once for each target that was hit, so an all-enemy skill that
                // connects three times costs it three times; e.g. MaxHP 120 with rate 0.25 gives
                // 30 per target, and never less than 1.
                int recoil = Mathf.Max(1, Mathf.FloorToInt(a.Actor.MaxHP * skill.SelfDamageMaxHpRate));
                a.Actor.AddHP(-recoil);
                _log.AppendLine($"{a.Actor.DisplayName} は たいあたりの はんどうで {recoil} の ダメージ！");
            }

            // Stopping here keeps a dead actor from healing or moving on to further targets.
            if (!a.Actor.IsAlive) break;

            // 癒しの一撃（与ダメ後に自HP5%回復）
            if (skill.Id == "skill.healing_smite")
            {
                // Heals 5% of MaxHP per target hit, at least 1, and logs only the measured gain;
                // e.g. MaxHP 90 gives 4.
                int heal5 = Mathf.Max(1, Mathf.FloorToInt(a.Actor.MaxHP * 0.05f));
                int prevHp = a.Actor.HP;
                a.Actor.AddHP(heal5);
                int healed = a.Actor.HP - prevHp;
                if (healed > 0)
                    _log.AppendLine($"{a.Actor.DisplayName} の HPが {healed} かいふくした！");
            }
        }
    }

    private void ResolveItem(BTL_BattleAction a)
    {
        // Looked up by a.ItemId, and taken from the acting character's own Inventory.
        var it = BTL_ItemDatabase.Get(a.ItemId);
        if (it == null)
        {
            _log.AppendLine(a.Actor.DisplayName + " は なにも おきなかった…");
            return;
        }

        // 戦闘中の単純な使用として、消費し、対象に回復を適用
        if (!a.Actor.Inventory.TryGetValue(it.Id, out var cntItem) || cntItem <= 0)
        {
            _log.AppendLine(a.Actor.DisplayName + " は " + it.Name + " を もっていない！");
            return;
        }
        // The item is consumed before its effect, so it is used up even when the target gains
        // nothing.
        a.Actor.Inventory[it.Id] = cntItem - 1;

        // An untargeted item applies to its user.
        var target = a.Target ?? a.Actor;

        int addHp = BTL_BattleCalculator.CalcItemHpHeal(it);
        int addMp = BTL_BattleCalculator.CalcItemMpHeal(it);

        int prevHp = target.HP;
        int prevMp = target.MP;
        // Only positive amounts are applied, and the reported gains are the measured HP and MP
        // differences.
        if (addHp > 0) target.AddHP(addHp);
        if (addMp > 0) target.AddMP(addMp);
        int hpUp = target.HP - prevHp;
        int mpUp = target.MP - prevMp;

        if (hpUp > 0 && mpUp > 0)
            _log.AppendLine($"{a.Actor.DisplayName} は {it.Name} を つかった！ {target.DisplayName} の HPが {hpUp}、MPが {mpUp} かいふく！");
        else if (hpUp > 0)
            _log.AppendLine($"{a.Actor.DisplayName} は {it.Name} を つかった！ {target.DisplayName} の HPが {hpUp} かいふく！");
        else if (mpUp > 0)
            _log.AppendLine($"{a.Actor.DisplayName} は {it.Name} を つかった！ {target.DisplayName} の MPが {mpUp} かいふく！");
        else
            _log.AppendLine($"{a.Actor.DisplayName} は {it.Name} を つかった！ しかし なにも おきなかった…");
    }

    private void ResolveRun(BTL_BattleAction a)
    {
        // Escape fails outright when IsAnyBoss reports a boss; otherwise the calculator rolls
        // success from both parties.
        if (BTL_BattleCalculator.IsAnyBoss(Enemies))
        {
            _log.AppendLine("しかし まわりこまれてしまった！");
            return;
        }
        bool ok = BTL_BattleCalculator.RollRunSuccess(Allies, Enemies);
        _log.AppendLine(ok ? "うまく にげきれた！" : "しかし にげきれなかった！");
        if (ok)
        {
            // This makes IsBattleFinished true, so ResolveTurn skips every later action this turn.
            _battleEnded = true;
        }
    }

    // ------------------ 終了判定／ユーティリティ ------------------

    public bool IsBattleFinished()
    {
        // Returns true after an escape or when either side has no living member; an empty list
        // counts as having none.
        if (_battleEnded) return true;
        bool allyAlive  = false, enemyAlive = false;
        foreach (var a in Allies)  { if (a != null && a.IsAlive) { allyAlive = true;  break; } }
        foreach (var e in Enemies) { if (e != null && e.IsAlive) { enemyAlive = true; break; } }
        return !(allyAlive && enemyAlive);
    }

    private SHA_Character PickDefaultTarget(SHA_Character actor)
    {
        // A null actor is treated as a non-player and targets Allies.
        if (actor != null && actor.IsPlayer)
            return BTL_BattleCalculator.ChooseTargetWeighted(Enemies);
        return BTL_BattleCalculator.ChooseTargetWeighted(Allies);
    }

    /// <summary>戦闘ログをファイルへ追記し、バッファをクリア</summary>
    private void WriteLog()
    {
        try
        {
            // Appends to LastBattleLog.txt under Application.dataPath/Scripts/_docs and creates
            // the folder if needed, so the file keeps growing across turns and battles.
            string dir = Path.Combine(Application.dataPath, "Scripts", "_docs");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "LastBattleLog.txt"), _log.ToString(), System.Text.Encoding.UTF8);
            // The buffer is emptied only after a successful append; after a SystemException the
            // text stays and goes out with the next write, unless ResetBattle clears it first.
            _log.Length = 0;
        }
        catch (System.SystemException) { }
    }

    // ------------------ 状態異常ヘルパ ------------------

    private void TickStatusesAtTurnStart(List<SHA_Character> list)
    {
        for (int i = 0; i < list.Count; i++)
        {
            var c = list[i];
            if (c == null) continue;
            // A missing list is created here, so after one BeginTurn every listed character has a
            // list for the Add calls made elsewhere.
            if (c.Statuses == null) c.Statuses = new List<BTL_StatusEffect>();
            // Going backwards keeps RemoveAt from skipping entries. E.g. a status added with 3
            // during a turn survives two turn starts and is removed at the third.
            for (int s = c.Statuses.Count - 1; s >= 0; s--)
            {
                var se = c.Statuses[s];
                // The entry is read into a local, decremented and written back; if
                // BTL_StatusEffect is a struct, only the write-back updates the list.
                se.RemainingTurns -= 1;
                if (se.RemainingTurns <= 0)
                    c.Statuses.RemoveAt(s);
                else
                    c.Statuses[s] = se;
            }
        }
    }

    private void ApplyBuffFromSpell(BTL_Spell spell, SHA_Character target)
    {
        // 既存の状態を簡易に積む
        if (spell.Id == "spell.quickstep")
        {
            // quickstep, ironhide and forceup each add a +20% AGI, DEF or ATK entry for 3 turns;
            // repeated casts add further entries.
            target.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.BuffAGI, Rate = 0.20f, RemainingTurns = 3 });
        }
        else if (spell.Id == "spell.ironhide")
        {
            target.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.BuffDEF, Rate = 0.20f, RemainingTurns = 3 });
        }
        else if (spell.Id == "spell.forceup")
        {
            target.Statuses.Add(new BTL_StatusEffect { Type = BTL_StatusType.BuffATK, Rate = 0.20f, RemainingTurns = 3 });
        }

        // 追加属性を確率付与（汎用）
        if (spell.ApplyStatMod)
        {
            // The generic stat mod uses StatModTurns with no minimum, unlike the ailment below,
            // which always lasts at least 1 turn.
            target.Statuses.Add(new BTL_StatusEffect { Type = spell.StatModType, Rate = spell.StatModRate, RemainingTurns = spell.StatModTurns });
        }
        // Ailments from buff spells go through AdjustAilmentChance, so the target's resistances
        // lower them.
        if (spell.InflictStatus && UnityEngine.Random.value < BTL_BattleCalculator.AdjustAilmentChance(target, Mathf.Clamp01(spell.StatusChance)))
        {
            // 素質による異常耐性を適用
            target.Statuses.Add(new BTL_StatusEffect { Type = spell.StatusType, Rate = 0f, RemainingTurns = Mathf.Max(1, spell.StatusTurns) });
        }
    }

    private void TryApplySpellSideEffects(BTL_Spell spell, SHA_Character target)
    {
        if (spell == null || target == null) return;

        // panacea removes Poison, Burn, Paralysis and Silence and returns, which skips the generic
        // effects below.
        if (spell.Id == "spell.panacea")
        {
            // 状態異常一斉解除（毒や火傷も解除）
            RemoveAilment(target, BTL_StatusType.Poison);
            RemoveAilment(target, BTL_StatusType.Burn);
            RemoveAilment(target, BTL_StatusType.Paralysis);
            RemoveAilment(target, BTL_StatusType.Silence);
            _log.AppendLine(target.DisplayName + " の わるい じょうたいが きえた！");
            return;
        }

        // For damage spells this reaches the victim; the ailment chance here is only clamped and
        // is not passed through AdjustAilmentChance.
        if (spell.ApplyStatMod)
        {
            target.Statuses.Add(new BTL_StatusEffect { Type = spell.StatModType, Rate = spell.StatModRate, RemainingTurns = spell.StatModTurns });
        }
        if (spell.InflictStatus && UnityEngine.Random.value < Mathf.Clamp01(spell.StatusChance))
        {
            target.Statuses.Add(new BTL_StatusEffect { Type = spell.StatusType, Rate = 0f, RemainingTurns = Mathf.Max(1, spell.StatusTurns) });
        }
    }

    private void ApplyTurnEndEffects()
    {
        // 自然回復と状態異常ダメージを処理
        void RegenList(List<SHA_Character> list)
        {
            // Each living character gets trait HP regen, then trait MP regen, then poison and burn
            // damage; allies are processed before enemies.
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i];
                if (c == null || !c.IsAlive) continue;

                // 特性による継続回復
                float regenRate = BTL_BattleCalculator.GetTraitValue(c, BTL_TraitType.RegenEndOfTurn);
                if (regenRate > 0f)
                {
                    // HP regen is a share of MaxHP and at least 1; e.g. MaxHP 200 with a 0.25
                    // trait restores 50. Only a real gain is logged.
                    int addHp = Mathf.Max(1, Mathf.FloorToInt(c.MaxHP * regenRate));
                    int before = c.HP; c.AddHP(addHp);
                    int healed = c.HP - before;
                    if (healed > 0)
                        _log.AppendLine($"{c.DisplayName} は 霊脈に いやされ {healed} かいふくした！");
                }

                // MPリジェン（固定加算・ターン終了）
                float mpRegen = BTL_BattleCalculator.GetTraitValue(c, BTL_TraitType.MpRegenEndOfTurnFlat);
                if (mpRegen > 0f)
                {
                    // MP regen is the flat trait floored, with a minimum of 1, so a 0.5 trait
                    // still gives 1.
                    int addMp = Mathf.Max(1, Mathf.FloorToInt(mpRegen));
                    int before = c.MP; c.AddMP(addMp);
                    int healed = c.MP - before;
                    if (healed > 0)
                        _log.AppendLine($"{c.DisplayName} の MPが {healed} かいふくした！");
                }

                // 状態異常ダメージ
                int ailmentDamage = 0;
                // Poison costs 5% and burn 4% of MaxHP, each at least 1, summed into one hit; e.g.
                // MaxHP 10 with both gives 1 + 1 = 2.
                if (HasAilment(c, BTL_StatusType.Poison)) ailmentDamage += Mathf.Max(1, Mathf.FloorToInt(c.MaxHP * 0.05f));
                if (HasAilment(c, BTL_StatusType.Burn)) ailmentDamage += Mathf.Max(1, Mathf.FloorToInt(c.MaxHP * 0.04f));
                if (ailmentDamage > 0)
                {
                    // This damage does not call OnDamaged, so it does not wake a sleeping
                    // character.
                    c.AddHP(-ailmentDamage);
                    _log.AppendLine($"{c.DisplayName} は ダメージを うけた ({ailmentDamage})！");
                }
            }
        }
        RegenList(Allies);
        RegenList(Enemies);
    }

    private bool HasAilment(SHA_Character c, BTL_StatusType type)
    {
        if (c == null || c.Statuses == null) return false;
        for (int i = 0; i < c.Statuses.Count; i++)
        {
            // Any entry of the type with a non-zero count matches, so buff-like states such as
            // Cover and PerfectDodge are tested here too.
            if (c.Statuses[i].Type == type && c.Statuses[i].RemainingTurns != 0) return true;
        }
        return false;
    }

    private void RemoveAilment(SHA_Character c, BTL_StatusType type)
    {
        if (c == null || c.Statuses == null) return;
        for (int i = c.Statuses.Count - 1; i >= 0; i--)
        {
            // Removes every entry of the type whatever its remaining turns; going backwards keeps
            // RemoveAt from skipping entries.
            if (c.Statuses[i].Type == type) c.Statuses.RemoveAt(i);
        }
    }

    private void OnDamaged(SHA_Character target)
    {
        if (target == null) return;
        // 睡眠中に被弾すると目が醒める
        if (HasAilment(target, BTL_StatusType.Sleep)) RemoveAilment(target, BTL_StatusType.Sleep);
    }

    private void TryCounterOnDodge(SHA_Character defender, SHA_Character attacker, string via)
    {
        if (defender == null || attacker == null) return;
        // The chance is the defender's CounterOnDodgeChance trait clamped to [0,1]; zero or less
        // means no roll.
        float p = Mathf.Clamp01(BTL_BattleCalculator.GetTraitValue(defender, BTL_TraitType.CounterOnDodgeChance));
        if (p <= 0f) return;
        if (UnityEngine.Random.value < p)
        {
            // The counter is a non-critical physical hit from defender to attacker that respects
            // the attacker's guard; neither counter method calls the other, so a counter never
            // triggers another.
            int dmg = BTL_BattleCalculator.CalcPhysicalDamage(defender, attacker, false, attacker.IsGuarding);
            attacker.AddHP(-dmg);
            _log.AppendLine($"しかし {defender.DisplayName} の かえし いちげき！ {attacker.DisplayName} に {dmg} の ダメージ！");
            if (!attacker.IsAlive) _log.AppendLine($"{attacker.DisplayName} を たおした！");
        }
    }

    private void TryCounterOnHit(SHA_Character defender, SHA_Character attacker, string via)
    {
        if (defender == null || attacker == null) return;
        // Works like the dodge counter but uses CounterOnPhysHitChance; only ResolveAttack and
        // ResolveSkill call it, never spell damage.
        float p = Mathf.Clamp01(BTL_BattleCalculator.GetTraitValue(defender, BTL_TraitType.CounterOnPhysHitChance));
        if (p <= 0f) return;
        if (UnityEngine.Random.value < p)
        {
            int dmg = BTL_BattleCalculator.CalcPhysicalDamage(defender, attacker, false, attacker.IsGuarding);
            attacker.AddHP(-dmg);
            _log.AppendLine($"{defender.DisplayName} の はんげき！ {attacker.DisplayName} に {dmg} の ダメージ！");
            if (!attacker.IsAlive) _log.AppendLine($"{attacker.DisplayName} を たおした！");
        }
    }

    /// <summary>
    /// 味方エリアにいる攻撃対象を、持っているカバーでかばわせる。
    /// 当事者は target 側の所属グループ内からカバー持ちを探す（対象自身以外）。
    /// </summary>
    private SHA_Character RedirectForCoverIfAny(SHA_Character attacker, SHA_Character target)
    {
        if (target == null) return null;
        // Cover is looked up in whichever list holds the target; a target found in neither list is
        // returned unchanged.
        List<SHA_Character> group = Allies.Contains(target) ? Allies : (Enemies.Contains(target) ? Enemies : null);
        if (group == null) return target;
        for (int i = 0; i < group.Count; i++)
        {
            var c = group[i];
            // The attacked character itself is skipped, so nobody covers themselves.
            if (c == null || !c.IsAlive || c == target) continue;
            if (!HasAilment(c, BTL_StatusType.Cover)) continue;
            var statuses = c.Statuses;
            if (statuses == null) continue;
            for (int k = 0; k < statuses.Count; k++)
            {
                var s = statuses[k];
                if (s.Type != BTL_StatusType.Cover || s.RemainingTurns == 0) continue;
                // An empty TargetId protects anyone in the group; otherwise it must equal the
                // target's Id. The first qualifying member in list order takes the hit.
                if (string.IsNullOrEmpty(s.TargetId) || s.TargetId == target.Id)
                {
                    _log.AppendLine(c.DisplayName + " は " + target.DisplayName + " を かばった！");
                    return c;
                }
            }
        }
        return target;
    }
}
