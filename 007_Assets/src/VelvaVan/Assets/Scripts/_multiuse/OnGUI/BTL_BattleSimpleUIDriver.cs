// Assets/Scripts/_multiuse/OnGUI/BTL_BattleSimpleUIDriver.cs
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using System.Threading.Tasks;

/// <summary>
/// 戦闘シーン用スタンドアロン簡易操作UI（OnGUI版）
/// - F1 … レイアウト編集 ON/OFF
/// </summary>
public class BTL_BattleSimpleUIDriver : MonoBehaviour {
	/// <summary>
	/// LayoutAsset supplies the window rects, skin textures, font, text colour, reference
	/// resolution and scaling flags; when it is null every consumer falls back to built-in values
	/// such as a 1600x900 reference.
	/// </summary>
	[Header("Layout & Skin (ScriptableAsset)")]
	public BTL_OnGuiLayoutConfig LayoutAsset;
	/// <summary>
	/// Working copies of the three window rects in reference-resolution units; GUI.Window and the
	/// edit HUD change these, and they reach LayoutAsset only when Save is pressed.
	/// </summary>
	Rect _rDebug, _rActions, _rLog;
	bool _editMode = false;
	
	[Header("Setup")]
	public bool AutoPopulateIfEmpty = true;   // Allies/Enemiesが空ならダミー投入
	/// <summary>
	/// Only 1, 2 or 3 and above make a difference to the dummy roster: 1 gives one enemy, 2 gives
	/// two, and any value of 3 or more gives three.
	/// </summary>
	public int DefaultEnemyCount = 2;

    /// <summary>
    /// Number of trailing lines PollLogFile keeps from the log file; the debug panel clamps edits
    /// to 10..1000, and a value of zero or below means 1000000.
    /// </summary>
    public int ShowLogLines = 100;

    /// <summary>
    /// Read through the singleton on every access, so each use of C sees the current
    /// BTL_BattleController.Instance rather than a cached reference.
    /// </summary>
    private BTL_BattleController C => BTL_BattleController.Instance;

    
	void Start() {
		
		// The order is controller, then layout, then dummy data, then the first log read, so the
		// window rects exist before the first OnGUI call and the log panel is not empty on its
		// first frame.
		EnsureController();
		LoadLayoutFromAsset();

		if (AutoPopulateIfEmpty) TryAutoPopulate();
		PollLogFile(); // 初回読み込み
	}

	/// <summary>
	/// Reads the singleton getter once and discards the result, so whatever that getter does on
	/// first access runs before layout loading and population.
	/// </summary>
	void EnsureController() { var _ = C; }

	#region 自動仕込み

	/// <summary>
	/// Builds a fixed two-ally party and one to three enemies with traits and starting items, but
	/// only when the battle has no characters on either side.
	/// </summary>
	void TryAutoPopulate() {
		if (C.Allies != null && C.Allies.Count > 0) return;
		if (C.Enemies != null && C.Enemies.Count > 0) return;

		// プレイヤー
		C.Allies = new List<SHA_Character>{
				NewChar("hero", "ゆうしゃ", isPlayer:true,  isBoss:false, hp:50, mp:12, atk:14, def:8,  agi:10, intel:9),
				NewChar("mage", "まほうつかい", isPlayer:true,  isBoss:false, hp:35, mp:20, atk:8,  def:6,  agi:8,  intel:14)
			};
		// Trait ids are added after construction, so NewChar must return characters whose TraitIds
		// list already exists.
		C.Allies[0].TraitIds.Add("trait.first_gambit");
		C.Allies[0].TraitIds.Add("trait.sharp_eye");
		C.Allies[1].TraitIds.Add("trait.swift_step");

		// 敵
		var es = new List<SHA_Character>{
				NewChar("slime",   "スライム", isPlayer:false, isBoss:false, hp:20,  mp:0, atk:6,  def:3, agi:7, intel:4),
			};
		if (DefaultEnemyCount >= 2)
			es.Add(NewChar("dracky",  "ドラキー", false, false, hp:22,  mp:0, atk:7,  def:4, agi:9, intel:5));
		if (DefaultEnemyCount >= 3)
			es.Add(NewChar("dragon",  "ドラゴン", false, true,  hp:120, mp:0, atk:20, def:12,agi:9, intel:6));
		C.Enemies = es;
		// Index 2 exists only when DefaultEnemyCount is 3 or more; with Count 2 only the first
		// enemy gets a trait.
		if (C.Enemies.Count > 0) C.Enemies[0].TraitIds.Add("trait.stonehide");
		if (C.Enemies.Count > 2) C.Enemies[2].TraitIds.Add("trait.spirit_spring");

		// アイテム所持
		var h = C.Allies[0];
		// The first ally gets 3 herbs and 1 magic water; the same pair is added again by the debug
		// panel's "Give Items to Ally0" button, so counts accumulate.
		if (h != null) { AddItem(h, "item.herb", 3); AddItem(h, "item.magicwater", 1); }
	}

	/// <summary>
	/// Creates a character at full HP and MP with fixed LUK 5 and a 5% critical rate; intel feeds
	/// INT because int is a reserved word.
	/// </summary>
	SHA_Character NewChar(string id, string name, bool isPlayer, bool isBoss,
						  int hp, int mp, int atk, int def, int agi, int intel) {
		return new SHA_Character {
			Id = id,
			DisplayName = name,
			IsPlayer = isPlayer,
			IsBoss = isBoss,
			MaxHP = hp, HP = hp,
			MaxMP = mp, MP = mp,
			ATK = atk, DEF = def, AGI = agi, INT = intel, LUK = 5,
			CritRate = 0.05f
		};
	}

	/// <summary>
	/// Adds count of itemId to the character's inventory; a negative count adds zero but still
	/// creates the key with value 0, so the Item tab filters it out by Value &gt; 0.
	/// </summary>
	void AddItem(SHA_Character c, string itemId, int count) {
		if (c == null) return;
		if (!c.Inventory.ContainsKey(itemId)) c.Inventory[itemId] = 0;
		c.Inventory[itemId] += Mathf.Max(0, count);
	}

	#endregion

	#region 入力

	/// <summary>
	/// F1 toggles the edit HUD; the log file is re-read every LogPollInterval seconds (0.25), and
	/// the timer resets to 0 rather than subtracting the interval.
	/// </summary>
	void Update() {
		if (Input.GetKeyDown(KeyCode.F1)) _editMode = !_editMode;
		_logPollTimer += Time.deltaTime;
		if (_logPollTimer >= LogPollInterval) {
			_logPollTimer = 0f;
			PollLogFile();
		}
	}

	#endregion

	#region GUI描画

	/// <summary>
	/// Each GUI event applies the skin and scale matrix, draws the optional edit HUD, clamps the
	/// rects, then draws three draggable windows, restoring the previous matrix at the end.
	/// </summary>
	void OnGUI() {
		// 現在のマトリクスを退避
		var prev = GUI.matrix;

		// Sets GUI.matrix, so everything drawn after this, including the edit HUD, is positioned
		// in reference-resolution units rather than screen pixels.
		ApplySkinAndScale(); // ← Skin反映＋拡大率適用

		DrawEditHud();              // F1トグルで出す調整パネル

		// Clamping uses the same reference resolution the scale is based on, so a window kept
		// inside 1600x900 stays inside the scaled screen area.
		var refRes = LayoutAsset != null ? LayoutAsset.ReferenceResolution : new Vector2(1600, 900);
		if (LayoutAsset != null && LayoutAsset.ClampInsideReference) {
			_rDebug = ClampToRef(_rDebug, refRes);
			_rActions = ClampToRef(_rActions, refRes);
			_rLog = ClampToRef(_rLog, refRes);
		}

		// 1:Debug 操作
		_rDebug = GUI.Window(1001, _rDebug, id => { DrawDebug(); DrawDragResize(); }, "Debug");
		// 味方行動指定／ログ
		var actionsH = _rActions.height;
		// The Actions and Log windows pass GUIContent.none and GUIStyle.none, so they have no
		// title bar or frame; DragWindow still lets the whole area be dragged.
		_rActions = GUI.Window(1003, _rActions, id => { DrawActionsPanel(actionsH); DrawDragResize(); }, GUIContent.none, GUIStyle.none);
		// The log window reads _rLog.height for its scroll view; after a numeric height change in
		// the HUD this value is the new height.
		_rLog = GUI.Window(1004, _rLog, id => { DrawLogPanel(_rLog.height); DrawDragResize(); }, GUIContent.none, GUIStyle.none);
		// マトリクスを元に戻す
		GUI.matrix = prev;
	}

	/// <summary>
	/// Replaces the window, button and label styles on the active GUI.skin with copies carrying the
	/// asset's textures and colour, then builds a uniform scale from the reference resolution and
	/// ManualScale.
	/// </summary>
	void ApplySkinAndScale() {
		// 1) Skin反映
		if (LayoutAsset != null) {
			if (LayoutAsset.WindowBackground != null) {
				// A new GUIStyle copied from the current one, so unset states keep their previous
				// appearance and only the background textures change.
				var w = new GUIStyle(GUI.skin.window);
				w.normal.background = LayoutAsset.WindowBackground;
				w.onNormal.background = LayoutAsset.WindowBackground;
				GUI.skin.window = w;
			}
			var btn = new GUIStyle(GUI.skin.button);
			if (LayoutAsset.ButtonNormal != null) btn.normal.background = LayoutAsset.ButtonNormal;
			if (LayoutAsset.ButtonHover != null) btn.hover.background = LayoutAsset.ButtonHover;
			if (LayoutAsset.ButtonActive != null) btn.active.background = LayoutAsset.ButtonActive;
			GUI.skin.button = btn;
			if (LayoutAsset.Font != null) GUI.skin.font = LayoutAsset.Font;

			var lab = new GUIStyle(GUI.skin.label);
			lab.normal.textColor = LayoutAsset.TextColor;
			GUI.skin.label = lab;
		}

		// 2) 拡大縮小（固定基準解像度）
		var refRes = LayoutAsset != null ? LayoutAsset.ReferenceResolution : new Vector2(1600, 900);
		// With no asset, reference scaling is on and the manual factor is 1, so the 1600x900
		// fallback fills the screen as far as the aspect ratio allows.
		var useScale = LayoutAsset != null ? LayoutAsset.UseReferenceScaling : true;
		var manual = LayoutAsset != null ? LayoutAsset.ManualScale : 1f;

		float sx = 1f, sy = 1f;
		if (useScale) {
			float wRatio = Screen.width / refRes.x;
			float hRatio = Screen.height / refRes.y;
			// Taking the smaller ratio keeps the aspect ratio and the whole reference area
			// visible; for 2560x1080 with 1600x900, wRatio is 1.6 and hRatio is 1.2, so 1.2 is
			// used.
			float fit = Mathf.Min(wRatio, hRatio);
			sx = sy = fit; // 比率維持
		}
		// ManualScale multiplies the fit factor, for example 1.2 times 1.5 gives 1.8, and applies
		// alone when reference scaling is off.
		sx *= manual; sy *= manual; // 手動倍率を掛ける

		GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(sx, sy, 1f));
	}

	/// <summary>
	/// Draws two layout panels for Load, Save and numeric rect editing; with no asset they sit 320
	/// units from the right edge of the reference width.
	/// </summary>
	void DrawEditHud() {
		if (!_editMode) return;

		var refRes = LayoutAsset != null ? LayoutAsset.ReferenceResolution : new Vector2(1600, 900);

		// HUD: 右上に保存/読込・数値入力
		GUILayout.BeginArea(LayoutAsset != null ? LayoutAsset.EditHudMainRect : new Rect(refRes.x - 320, 10, 300, 180), GUI.skin.window);
		GUILayout.Label("[Layout Edit] F1で終了");
		GUILayout.Label("保存はScriptableAssetに記録");
		GUILayout.BeginHorizontal();
		if (GUILayout.Button("Load")) LoadLayoutFromAsset();
		if (GUILayout.Button("Save")) SaveLayoutToAsset();
		GUILayout.EndHorizontal();
		GUILayout.Space(6);
		GUILayout.Label("Rect数値（ドラッグで移動、サイズは数値で変更）");
		DrawRectFields("Debug", ref _rDebug);
		GUILayout.EndArea();

		GUILayout.BeginArea(LayoutAsset != null ? LayoutAsset.EditHudRectsRect : new Rect(refRes.x - 320, 200, 300, 200), GUI.skin.window);
		DrawRectFields("Actions", ref _rActions);
		DrawRectFields("Log", ref _rLog);
		GUILayout.EndArea();
	}

	/// <summary>
	/// Shows a name row and then X, Y, W and H text fields that write straight into the caller's
	/// rect through ref, so the change takes effect on the same frame.
	/// </summary>
	void DrawRectFields(string name, ref Rect r) {
		GUILayout.BeginHorizontal();
		GUILayout.Label(name, GUILayout.Width(70));
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.BeginHorizontal();
		GUILayout.Label("X", GUILayout.Width(12)); r.x = FloatField(r.x, 60);
		GUILayout.Label("Y", GUILayout.Width(12)); r.y = FloatField(r.y, 60);
		GUILayout.Label("W", GUILayout.Width(14)); r.width = FloatField(r.width, 60);
		GUILayout.Label("H", GUILayout.Width(14)); r.height = FloatField(r.height, 60);
		GUILayout.EndHorizontal();
	}

	/// <summary>
	/// Shows the value rounded to whole units; text that does not parse as a float leaves the value
	/// unchanged.
	/// </summary>
	float FloatField(float v, float width) {
		string s = GUILayout.TextField(v.ToString("F0"), GUILayout.Width(width));
		return float.TryParse(s, out var nv) ? nv : v;
	}

	// ウィンドウ全体をドラッグ（左クリック＋ドラッグでWindow移動）
	void DrawDragResize() {
		// Makes the whole window act as a drag handle; it is called after the panel content so
		// that buttons inside the window still receive clicks first.
		GUI.DragWindow(); // 右端/下端のハンドルは置かない
	}

	/// <summary>
	/// Copies the three rects out of the asset, or sets the built-in positions when there is none;
	/// it runs at Start and from the HUD Load button.
	/// </summary>
	void LoadLayoutFromAsset() {
		if (LayoutAsset == null) {
			// フォールバック（従来の固定座標）
			_rDebug = new Rect(10, 10, 360, 110);
			_rActions = new Rect(380, 10, 560, 440);
			_rLog = new Rect(10, 460, 930, 380);
			return;
		}
		_rDebug = LayoutAsset.ControlsRect;
		_rActions = LayoutAsset.ActionsRect;
		_rLog = LayoutAsset.LogRect;
	}

	/// <summary>
	/// Writes only the three rects into the asset; skin references are left as assigned, and with
	/// no asset nothing is stored.
	/// </summary>
	void SaveLayoutToAsset() {
		if (LayoutAsset == null) return;
		LayoutAsset.ControlsRect = _rDebug;
		LayoutAsset.ActionsRect = _rActions;
		LayoutAsset.LogRect = _rLog;
		// テクスチャ等の参照は手動でアサインしたものを使用
	}

	/// <summary>
	/// Debug window contents: manual turn phases, dummy population, item grants, log length, and
	/// enemy generation and loading controls whose async work is started without waiting.
	/// </summary>
	void DrawDebug() {
		GUILayout.Label("[Debug Controls]  F1:レイアウト編集");
		GUILayout.BeginHorizontal();
		if (GUILayout.Button("Begin Turn", GUILayout.Height(28))) C.BeginTurn();
		if (GUILayout.Button("Auto Enemy", GUILayout.Height(28))) C.AutoDecideEnemyActions();
		if (GUILayout.Button("Resolve Turn", GUILayout.Height(28))) C.ResolveTurn();
		GUILayout.EndHorizontal();

		GUILayout.BeginHorizontal();
		AutoPopulateIfEmpty = GUILayout.Toggle(AutoPopulateIfEmpty, "AutoPopulateIfEmpty");
		GUILayout.Label("EnemyCount:", GUILayout.Width(80));
		string ec = DefaultEnemyCount.ToString();
		// Input is clamped to 1..8 as typed; TryAutoPopulate still adds at most three enemies.
		if (int.TryParse(GUILayout.TextField(ec, GUILayout.Width(40)), out int n)) DefaultEnemyCount = Mathf.Clamp(n, 1, 8);
		if (GUILayout.Button("Populate Now", GUILayout.Width(110))) TryAutoPopulate();
		GUILayout.EndHorizontal();

		GUILayout.BeginHorizontal();
		if (GUILayout.Button("Give Items to Ally0", GUILayout.Height(22))) {
			var h = C.Allies.FirstOrDefault();
			if (h != null) { AddItem(h, "item.herb", 3); AddItem(h, "item.magicwater", 1); }
		}
		GUILayout.Label("Log lines:", GUILayout.Width(70));
		string v = ShowLogLines.ToString();
		if (int.TryParse(GUILayout.TextField(v, GUILayout.Width(50)), out int n2)) ShowLogLines = Mathf.Clamp(n2, 10, 1000);
		GUILayout.EndHorizontal();

		GUILayout.Space(6);
		GUILayout.Label("[Enemy Gen/Load]");
		GUILayout.BeginHorizontal();
		// These indices are later cast directly to BTL_RankBand and BTL_Rarity8, so the order of
		// RankBandOptions and RarityOptions must match those enums' underlying values.
		_genRankIndex = EditorLikePopup("Rank", _genRankIndex, RankBandOptions);
		_genRarityIndex = EditorLikePopup("Rarity", _genRarityIndex, RarityOptions);
		GUILayout.EndHorizontal();
		GUILayout.BeginHorizontal();
		GUILayout.Label("Level", GUILayout.Width(50));
		_genLevel = Mathf.Clamp(ParseIntField(_genLevel, 40), 1, 99);
		GUILayout.Label("Count", GUILayout.Width(50));
		_genCount = Mathf.Clamp(ParseIntField(_genCount, 40), 1, 8);
		_genIsBoss = GUILayout.Toggle(_genIsBoss, "Boss", GUILayout.Width(60));
		GUILayout.EndHorizontal();
		GUILayout.BeginHorizontal();
		// The returned Task is not awaited, so generation runs across later frames while the GUI
		// keeps drawing, and a second click starts another run.
		if (GUILayout.Button("Generate x1", GUILayout.Width(120))) GenerateEnemiesAsync(1);
		if (GUILayout.Button($"Generate x{_genCount}", GUILayout.Width(140))) GenerateEnemiesAsync(_genCount);
		GUILayout.Space(10);
		GUILayout.Label("Load N:", GUILayout.Width(60));
		_demoLoadCount = Mathf.Clamp(ParseIntField(_demoLoadCount, 40), 1, 8);
		if (GUILayout.Button("Load Random", GUILayout.Width(120))) LoadRandomEnemies(_demoLoadCount);
		if (GUILayout.Button("Gen+Load", GUILayout.Width(100))) GenerateThenLoadAsync(_genCount);
		if (GUILayout.Button("Quick Demo 3T", GUILayout.Width(130))) QuickDemoAsync(3);
		GUILayout.EndHorizontal();
	}

	#region Async UI Actions
	/// <summary>
	/// Generates and saves count enemies one after another with shared options, always at least
	/// one; a failing generation is logged and the loop continues with the next.
	/// </summary>
	async Task GenerateEnemiesAsync(int count)
	{
		Debug.Log($"[EnemyGen-UI] Generate begin: x{count}");
		var opt = new BTL_EnemyGenerator.GenerateOptions {
			Level = Mathf.Max(1, _genLevel),
			IsBoss = _genIsBoss,
			RankBand = (BTL_RankBand)_genRankIndex,
			Rarity = (BTL_Rarity8)_genRarityIndex,
			ImageTitle = null,
			GenerateImage = true,
			TimeoutMs = 0
		};
		// Each iteration awaits the previous one, so enemies are generated strictly in sequence.
		for (int i = 0; i < Math.Max(1,count); i++) {
			try { await BTL_EnemyGenerator.GenerateAndSaveAsync(opt); }
			catch (Exception ex) { Debug.LogWarning("[UI] Enemy gen failed: " + ex.Message); }
		}
		Debug.Log($"[EnemyGen-UI] Generate done: x{count}");
	}

	/// <summary>
	/// Loads only after all generations have finished, so newly saved enemies are in the pool that
	/// LoadRandomEnemies picks from.
	/// </summary>
	async Task GenerateThenLoadAsync(int count)
	{
		Debug.Log($"[EnemyGen-UI] Gen+Load begin: gen={count}, load={_demoLoadCount}");
		await GenerateEnemiesAsync(count);
		LoadRandomEnemies(Mathf.Clamp(_demoLoadCount, 1, 8));
		Debug.Log($"[EnemyGen-UI] Gen+Load done");
	}

	/// <summary>
	/// Picks up to count distinct random specs from BTL_EnemyDatabase, converts them to characters,
	/// installs them as the enemies, adds dummy allies if none exist, resets the battle and
	/// rebuilds the enemy roster panel.
	/// </summary>
	void LoadRandomEnemies(int count)
	{
		Debug.Log($"[EnemyGen-UI] LoadRandom begin: count={count}");
		var all = BTL_EnemyDatabase.All()?.ToList() ?? new List<BTL_EnemySpec>();
		if (all.Count == 0) {
			Debug.LogWarning("[UI] enemies.jsonl から読み込まれた敵がありません");
			return;
		}
		count = Mathf.Clamp(count, 1, 8);
		var rnd = new System.Random();
		// Sorts by a fresh random key per spec and takes the first min(count, total), so with 5
		// specs and count 8 all 5 are used in random order.
		var picks = all.OrderBy(_ => rnd.Next()).Take(Mathf.Min(count, all.Count)).ToList();

		// 生成→戦闘へセット
		var set = new List<SHA_Character>();
		foreach (var spec in picks) {
			var ch = BTL_EnemyFactory.CreateCharacter(spec);
			// Specs the factory cannot convert are dropped, so the final enemy count can be lower
			// than requested.
			if (ch != null) set.Add(ch);
		}
		if (set.Count == 0) {
			Debug.LogWarning("[UI] 生成に失敗しました");
			return;
		}

		// 味方が未投入ならダミー
		if (C.Allies == null || C.Allies.Count == 0) {
			C.Allies = new List<SHA_Character>()
			{
				NewChar("hero", "ゆうしゃ", isPlayer:true,  isBoss:false, hp:50, mp:12, atk:14, def:8,  agi:10, intel:9),
				NewChar("mage", "まほうつかい", isPlayer:true,  isBoss:false, hp:35, mp:20, atk:8,  def:6,  agi:8,  intel:14)
			};
		}

		C.Enemies = set;
		// ResetBattle runs after both sides are assigned, so it works on the new roster.
		C.ResetBattle();
		// Forces the log view to jump to the bottom on its next draw, even if the log file did not
		// grow.
		_scrollLogToBottomPending = true;
		Debug.Log($"[EnemyGen-UI] LoadRandom done: set={set.Count}");

		// 敵ロスター（3Dパネル）を再構築
		var roster = FindObjectOfType<BTL_EnemyRosterUI>();
		// Only the first BTL_EnemyRosterUI found is rebuilt; with none in the scene this step is
		// skipped.
		if (roster != null) roster.Rebuild(C.Enemies);
	}

	/// <summary>
	/// Runs up to turns (1..20) full turns from the current panel selections, yielding one frame
	/// between turns and stopping early once either side has no living members.
	/// </summary>
	async Task QuickDemoAsync(int turns)
	{
		turns = Mathf.Clamp(turns, 1, 20);
		for (int t = 0; t < turns; t++)
		{
			// 停止条件
			bool allyDead = C.Allies?.All(a => a == null || !a.IsAlive) ?? true;
			// A null list counts as wiped out because of the ?? true, so a missing roster ends the
			// demo at once.
			bool foeDead = C.Enemies?.All(e => e == null || !e.IsAlive) ?? true;
			if (allyDead || foeDead) break;
			StartActionsFromSelection();
			await Task.Yield();
		}
	}
	#endregion
	/// <summary>
	/// Builds one status line such as "1. Dragon[BOSS] HP 80/120 MP 0/0 [Guard] [Down]", numbering
	/// from one.
	/// </summary>
	string FormatChar(SHA_Character c, int index) {
		var sb = new StringBuilder();
		sb.AppendFormat("{0}. {1}{2}", index + 1, c.DisplayName, c.IsBoss ? "[BOSS]" : "");
		sb.AppendFormat(" HP {0}/{1} MP {2}/{3}", c.HP, c.MaxHP, c.MP, c.MaxMP);
		if (c.IsGuarding) sb.Append(" [Guard]");
		if (!c.IsAlive) sb.Append(" [Down]");
		return sb.ToString();
	}
	#region 行動指定パネル

	/// <summary>
	/// Per-ally selection state keyed by the character reference; replacing the Allies list with
	/// new objects yields fresh default entries, which select Attack on the first living enemy.
	/// </summary>
	readonly Dictionary<SHA_Character, AllyState> _allyUI = new();

	/// <summary>
	/// Draws one box per ally with an action toolbar and the target, skill, spell or item pickers
	/// for the chosen tab, inside a scroll view sized from the window height, followed by the
	/// button that runs the turn.
	/// </summary>
	void DrawActionsPanel(float windowHeight)
	{
		GUILayout.Label("[Ally Actions]");
		// タブ類（40px）＋ 開始ボタン（36px）＋ 余白 を差し引いた高さだけ
		const float reserved = 78f;
		// The 78 units are kept for the header and the start button; a 440-unit window gives a
		// 362-unit scroll view, and it never drops below 40.
		float scrollH = Mathf.Max(40f, windowHeight - reserved);
		_scrollRight = GUILayout.BeginScrollView(_scrollRight, GUILayout.Height(scrollH));

		for (int i = 0; i < C.Allies.Count; i++) {
			var a = C.Allies[i];
			if (a == null) continue;

			// ally 状態
			if (!_allyUI.TryGetValue(a, out var st)) { st = new AllyState(); _allyUI[a] = st; }

			GUILayout.BeginVertical("box");
			GUILayout.Label($"{i + 1}. {a.DisplayName} (HP {a.HP}/{a.MaxHP} MP {a.MP}/{a.MaxMP})");

			// タブ
			using (new GUILayout.HorizontalScope()) {
				// The toolbar index is stored before the alive check, so a downed ally's tab
				// choice is kept for when it is revived.
				st.actionTab = GUILayout.Toolbar(st.actionTab, new[] { "Attack", "Skill", "Spell", "Item", "Guard", "Run" });
			}

			// 押下者が生死をチェック
			if (!a.IsAlive) { GUILayout.Label("ひんし なので こうどう できない"); GUILayout.EndVertical(); continue; }

			// 対象候補（生存者のみ）
			switch (st.actionTab) {
				case 0: // Attack → 敵を対象
					DrawTargetList(ref st, C.Enemies, false, "対象(敵)");
					break;
				case 1: // Skill
					{
						var skills = BTL_SkillDatabase.All().ToList();
						if (skills.Count == 0) { GUILayout.Label("特技なし"); break; }
						DrawSkillList(ref st, skills);
						// The Skill tab uses the same spellIndex, spellPage and showSpellList
						// fields as the Spell tab, so switching between the two keeps the same
						// position in whichever list is shown.
						var sk = skills[Mathf.Clamp(st.spellIndex, 0, skills.Count - 1)];
						DrawTargetList(ref st, C.Enemies, false, "対象(敵)");
					}
					break;
				case 2: // Spell
					{
						var spells = BTL_SpellDatabase.All().ToList();
						if (spells.Count == 0) { GUILayout.Label("呪文なし"); break; }
						DrawSpellList(ref st, spells);
						var sp = spells[Mathf.Clamp(st.spellIndex, 0, spells.Count - 1)];
						// Heal and Buff spells target allies and every other kind targets enemies;
						// BuildActionFor uses the same rule, so the name shown here is the target
						// it will use.
						List<SHA_Character> pool = (sp.Kind == BTL_SpellKind.Heal || sp.Kind == BTL_SpellKind.Buff) ? C.Allies : C.Enemies;
						// 対象タイプに応じて UI を切替
						if (sp.TargetType == BTL_TargetType.AllAllies) GUILayout.Label("対象: 味方全体");
						else if (sp.TargetType == BTL_TargetType.AllEnemies) GUILayout.Label("対象: 敵全体");
						else DrawTargetList(ref st, pool, sp.Kind == BTL_SpellKind.Heal || sp.Kind == BTL_SpellKind.Buff, (sp.Kind == BTL_SpellKind.Heal || sp.Kind == BTL_SpellKind.Buff) ? "対象(味方)" : "対象(敵)");
					}
					break;
				case 3: // Item
					{
						// Only items with a positive count are listed, in dictionary enumeration
						// order, and itemIndex indexes into this filtered list.
						var invKeys = a.Inventory.Where(kv => kv.Value > 0).Select(kv => kv.Key).ToList();
						if (invKeys.Count == 0) { GUILayout.Label("所持アイテムなし"); break; }
						DrawItemList(ref st, invKeys, a);
						var it = BTL_ItemDatabase.Get(invKeys[Mathf.Clamp(st.itemIndex, 0, invKeys.Count - 1)]);
						// Item の対象タイプは一律で味方を対象に
						var pool = C.Allies;
						DrawTargetList(ref st, pool, true, "対象(味方)");
					}
					break;
				case 4: // Guard
					GUILayout.Label("このターンは ぼうぎょ");
					break;
				case 5: // Run
					GUILayout.Label("このターンは にげる（全体）");
					break;
			}

			GUILayout.EndVertical();
		}
		GUILayout.EndScrollView();

		GUILayout.Space(6);
		if (GUILayout.Button("行動開始", GUILayout.Height(36))) StartActionsFromSelection();
	}

	/// <summary>
	/// Shows the current target and an optional paged list of eight; targetIndex is a position in
	/// the living members of the list, not in the list itself.
	/// </summary>
	void DrawTargetList(ref AllyState st, IList<SHA_Character> list, bool isAlly, string label)
	{
		// 生存者だけ候補化
		var alive = new List<SHA_Character>();
		for (int i = 0; i < list.Count; i++) { var c = list[i]; if (c != null && c.IsAlive) alive.Add(c); }

		GUILayout.BeginHorizontal();
		GUILayout.Label(label, GUILayout.Width(70));
		// With no living candidates the index and list toggle are reset, so a later revival starts
		// from the first living target.
		if (alive.Count == 0) { GUILayout.Label("なし"); GUILayout.EndHorizontal(); st.targetIndex = 0; st.showTargetList = false; return; }
		// If the living count shrinks, the index moves to the last living member: with index 2 and
		// one of three enemies down, it becomes 1.
		if (st.targetIndex >= alive.Count) st.targetIndex = alive.Count - 1;
		GUILayout.Label(alive[Mathf.Clamp(st.targetIndex, 0, alive.Count - 1)].DisplayName, GUILayout.Width(140));
		if (GUILayout.Button("一覧", GUILayout.Width(60))) st.showTargetList = !st.showTargetList;
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();

		if (st.showTargetList) {
			GUILayout.BeginVertical("box");
			const int PageSize = 8;
			int page = Mathf.Max(0, st.targetPage);
			// Pages are eight entries: page 1 shows living entries 8 to 15, and a click stores
			// that absolute position in targetIndex.
			int start = page * PageSize;
			int end = Mathf.Min(alive.Count, start + PageSize);
			for (int i = start; i < end; i++) {
				if (GUILayout.Button(alive[i].DisplayName)) {
					st.targetIndex = i;
					st.showTargetList = false;
				}
			}
			GUILayout.BeginHorizontal();
			if (GUILayout.Button("前へ", GUILayout.Width(60))) st.targetPage = Mathf.Max(0, page - 1);
			GUILayout.FlexibleSpace();
			if (GUILayout.Button("閉じる", GUILayout.Width(80))) st.showTargetList = false;
			GUILayout.FlexibleSpace();
			// GUI.enabled is a global flag, so it is set back to true right after the Next button
			// to keep later controls usable.
			GUI.enabled = end < alive.Count;
			if (GUILayout.Button("次へ", GUILayout.Width(60))) st.targetPage = page + 1;
			GUI.enabled = true;
			GUILayout.EndHorizontal();
			GUILayout.EndVertical();
		}
	}

	/// <summary>
	/// Same layout and paging as DrawTargetList, but for spells with their MP cost; the caller has
	/// checked that the list is not empty before the clamped lookup.
	/// </summary>
	void DrawSpellList(ref AllyState st, List<BTL_Spell> spells)
	{
		GUILayout.BeginHorizontal();
		GUILayout.Label("Spell", GUILayout.Width(70));
		var sel = spells[Mathf.Clamp(st.spellIndex, 0, spells.Count - 1)];
		GUILayout.Label($"{sel.Name} (MP{sel.MpCost})", GUILayout.Width(180));
		if (GUILayout.Button("一覧", GUILayout.Width(60))) st.showSpellList = !st.showSpellList;
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();

		if (st.showSpellList) {
			GUILayout.BeginVertical("box");
			const int PageSize = 8;
			int page = Mathf.Max(0, st.spellPage);
			int start = page * PageSize;
			int end = Mathf.Min(spells.Count, start + PageSize);
			for (int i = start; i < end; i++) {
				var sp = spells[i];
				if (GUILayout.Button($"{sp.Name} (MP{sp.MpCost})")) {
					st.spellIndex = i;
					st.showSpellList = false;
				}
			}
			GUILayout.BeginHorizontal();
			if (GUILayout.Button("前へ", GUILayout.Width(60))) st.spellPage = Mathf.Max(0, page - 1);
			GUILayout.FlexibleSpace();
			if (GUILayout.Button("閉じる", GUILayout.Width(80))) st.showSpellList = false;
			GUILayout.FlexibleSpace();
			GUI.enabled = end < spells.Count;
			if (GUILayout.Button("次へ", GUILayout.Width(60))) st.spellPage = page + 1;
			GUI.enabled = true;
			GUILayout.EndHorizontal();
			GUILayout.EndVertical();
		}
	}

	/// <summary>
	/// Shows the selected item's name, or its raw id when the item database has no entry, with the
	/// owner's current count, plus the same eight-per-page chooser.
	/// </summary>
	void DrawItemList(ref AllyState st, List<string> invKeys, SHA_Character owner)
	{
		GUILayout.BeginHorizontal();
		GUILayout.Label("Item", GUILayout.Width(70));
		int idx = Mathf.Clamp(st.itemIndex, 0, invKeys.Count - 1);
		var id = invKeys[idx];
		var itDef = BTL_ItemDatabase.Get(id);
		// The count is read again from the inventory rather than taken from the key list, so it
		// shows the live amount.
		int cnt = owner.Inventory.TryGetValue(id, out var v) ? v : 0;
		GUILayout.Label($"{(itDef != null ? itDef.Name : id)} x{cnt}", GUILayout.Width(180));
		if (GUILayout.Button("一覧", GUILayout.Width(60))) st.showItemList = !st.showItemList;
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();

		if (st.showItemList) {
			GUILayout.BeginVertical("box");
			const int PageSize = 8;
			int page = Mathf.Max(0, st.itemPage);
			int start = page * PageSize;
			int end = Mathf.Min(invKeys.Count, start + PageSize);
			for (int i = start; i < end; i++) {
				var key = invKeys[i];
				var def = BTL_ItemDatabase.Get(key);
				int cntI = owner.Inventory.TryGetValue(key, out var vI) ? vI : 0;
				if (GUILayout.Button($"{(def != null ? def.Name : key)} x{cntI}")) {
					st.itemIndex = i;
					st.showItemList = false;
				}
			}
			GUILayout.BeginHorizontal();
			if (GUILayout.Button("前へ", GUILayout.Width(60))) st.itemPage = Mathf.Max(0, page - 1);
			GUILayout.FlexibleSpace();
			if (GUILayout.Button("閉じる", GUILayout.Width(80))) st.showItemList = false;
			GUILayout.FlexibleSpace();
			GUI.enabled = end < invKeys.Count;
			if (GUILayout.Button("次へ", GUILayout.Width(60))) st.itemPage = page + 1;
			GUI.enabled = true;
			GUILayout.EndHorizontal();
			GUILayout.EndVertical();
		}
	}

	/// <summary>
	/// Applies the same alive filter as DrawTargetList so a UI index maps to the same character, as
	/// long as nobody has died or revived in between; returns null when no one is alive.
	/// </summary>
	SHA_Character GetTargetByIndex(IList<SHA_Character> list, int selIndexAlive)
	{
		// 生存者インデックスから実体
		var alive = new List<SHA_Character>();
		for (int i = 0; i < list.Count; i++) { var c = list[i]; if (c != null && c.IsAlive) alive.Add(c); }
		if (alive.Count == 0) return null;
		selIndexAlive = Mathf.Clamp(selIndexAlive, 0, alive.Count - 1);
		return alive[selIndexAlive];
	}

	/// <summary>
	/// Shows the cached log text in a scroll view filling the window less 8 units, and jumps to the
	/// bottom once after each reported growth.
	/// </summary>
	void DrawLogPanel(float windowHeight) {
        var logText = _lastLogCache ?? "";
		var scrollH = Mathf.Max(20f, windowHeight - 8f);
		// 新しい行が追加された場合のみ下端に追従
		if (_scrollLogToBottomPending) _scrollLog.y = float.MaxValue;
		_scrollLog = GUILayout.BeginScrollView(_scrollLog, GUILayout.Height(scrollH));
        GUILayout.TextArea(logText);
        GUILayout.EndScrollView();
		if (_scrollLogToBottomPending) _scrollLogToBottomPending = false;
    }

    // 追加フィールド
    Vector2 _scrollLeft = Vector2.zero;
    Vector2 _scrollRight = Vector2.zero;
    Vector2 _scrollLog = Vector2.zero;
    /// <summary>
    /// Starts true so the first draw shows the end of the log.
    /// </summary>
    bool _scrollLogToBottomPending = true;
    float _logPollTimer = 0f;
    const float LogPollInterval = 0.25f;
    /// <summary>
    /// Null until the first poll; the empty string stands for a missing or empty file.
    /// </summary>
    string _lastLogCache;

    // Debug 操作パネルの敵生成（簡易）
    int _genRankIndex = 1;
    int _genRarityIndex = 4;
    int _genLevel = 5;
    int _genCount = 1;
    int _demoLoadCount = 2;
    bool _genIsBoss = false;

    // リストサイズ（上限）
    const int PageSizeTargets = 8;
    const int PageSizeSpells = 8;
    const int PageSizeItems = 8;

    static readonly string[] RankBandOptions = { "D", "C", "B", "A", "S" };
    static readonly string[] RarityOptions = { "G", "F", "E", "D", "C", "B", "A", "S" };

    /// <summary>
    /// Reads LastBattleLog.txt under the project's Scripts/_docs folder, keeps the last
    /// ShowLogLines lines and updates the cache only when the text changed; any exception leaves
    /// the cache as it was.
    /// </summary>
    void PollLogFile()
    {
        try {
            string path = Path.Combine(Application.dataPath, "Scripts", "_docs", "LastBattleLog.txt");
            if (!File.Exists(path)) { _lastLogCache = ""; return; }
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            if (lines == null || lines.Length == 0) {
                if (!string.IsNullOrEmpty(_lastLogCache)) {
                    _lastLogCache = "";
                    _scrollLogToBottomPending = true;
                }
                return;
            }
            // A limit of 100 on a 250-line file skips the first 150 lines.
            int limit = ShowLogLines <= 0 ? 1000000 : ShowLogLines;
            limit = Mathf.Clamp(limit, 1, 1000000);
            var tail = lines.Skip(Mathf.Max(0, lines.Length - limit)).ToArray();
            string text = string.Join("\n", tail);
            if (_lastLogCache == null || !_lastLogCache.Equals(text)) {
                // 新しい内容が増えた場合のみ、下端スクロールを次回描画時に実施
                if (_lastLogCache == null || text.Length > _lastLogCache.Length) {
                    _scrollLogToBottomPending = true;
                }
                _lastLogCache = text;
            }
        } catch { }
    }

    /// <summary>
    /// Stands in for a dropdown with a button that shows the current option and moves to the next
    /// one on each click, wrapping: with five options, index 4 becomes 0.
    /// </summary>
    int EditorLikePopup(string label, int selectedIndex, string[] options) {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, GUILayout.Width(80));
        if (GUILayout.Button(selectedIndex >= 0 && selectedIndex < options.Length ? options[selectedIndex] : (options.Length > 0 ? options[0] : "-"), GUILayout.Width(220))) {
            // 簡易ポップアップ：次項目へ循環
            selectedIndex = (selectedIndex + 1) % Mathf.Max(1, options.Length);
        }
        GUILayout.EndHorizontal();
        return selectedIndex;
    }

    /// <summary>
    /// Shows an integer text field; unparsable text keeps the old value, and callers clamp the
    /// result.
    /// </summary>
    int ParseIntField(int value, float width) {
        string s = GUILayout.TextField(value.ToString(), GUILayout.Width(width));
        return int.TryParse(s, out var v) ? v : value;
    }

    /// <summary>
    /// Runs one full turn: starts the turn, registers one action per living ally from its panel
    /// selection, lets the controller choose enemy actions, then resolves; the order matches the
    /// three manual Debug buttons.
    /// </summary>
    void StartActionsFromSelection()
    {
        // 入力に基づく味方行動を登録
        C.BeginTurn();
        for (int i = 0; i < C.Allies.Count; i++) {
            var ally = C.Allies[i];
            if (ally == null || !ally.IsAlive) continue;
            // An ally without an entry is given a temporary default state, so it attacks the first
            // living enemy.
            if (!_allyUI.TryGetValue(ally, out var st)) st = new AllyState();

            var act = BuildActionFor(ally, st);
            if (act != null) C.RegisterAllyAction(act);
        }

        // 敵行動は自動
        C.AutoDecideEnemyActions();
        C.ResolveTurn();
    }

    // 選択UIから行動を構築（生存者フィルタを尊重）
    BTL_BattleAction BuildActionFor(SHA_Character a, AllyState st)
    {
        switch (st.actionTab) {
            case 0: // Attack
                {
                    // With no living enemy the index lookup returns null and the choice is left to
                    // BTL_BattleCalculator.ChooseTargetWeighted.
                    var target = GetTargetByIndex(C.Enemies, st.targetIndex) ?? BTL_BattleCalculator.ChooseTargetWeighted(C.Enemies);
                    return new BTL_BattleAction { Type = BTL_ActionType.Attack, Actor = a, Target = target };
                }
            case 1: // Skill (統一カタログ)
                {
                    var skills = BTL_SkillDatabase.All().ToList();
                    if (skills.Count == 0) return null;
                    // Because AllyState is a class, this clamped index is written back and is what
                    // the panel shows next frame.
                    st.spellIndex = Mathf.Clamp(st.spellIndex, 0, skills.Count - 1);
                    var skill = skills[st.spellIndex];
                    var target = GetTargetByIndex(C.Enemies, st.targetIndex) ?? BTL_BattleCalculator.ChooseTargetWeighted(C.Enemies);
                    return new BTL_BattleAction { Type = BTL_ActionType.Skill, Actor = a, Target = target, SpellId = skill.Id };
                }
            case 2: // Spell
                {
                    var spells = BTL_SpellDatabase.All().ToList();
                    if (spells.Count == 0) return null;
                    st.spellIndex = Mathf.Clamp(st.spellIndex, 0, spells.Count - 1);
                    var sp = spells[st.spellIndex];
                    // Target stays null for area spells, so the controller has to handle group
                    // spells from the spell's TargetType.
                    SHA_Character target = null;
                    // 単体対象の呪文のみ個人対象
                    if (sp.TargetType == BTL_TargetType.OneEnemy || sp.TargetType == BTL_TargetType.OneAlly) {
                        var pool = (sp.Kind == BTL_SpellKind.Heal || sp.Kind == BTL_SpellKind.Buff) ? C.Allies : C.Enemies;
                        // When no living single target is found, Heal and Buff spells fall back to
                        // the caster, and offensive spells to a weighted enemy choice.
                        target = GetTargetByIndex(pool, st.targetIndex) ?? (sp.Kind == BTL_SpellKind.Heal || sp.Kind == BTL_SpellKind.Buff ? a : BTL_BattleCalculator.ChooseTargetWeighted(pool));
                    }
                    return new BTL_BattleAction { Type = BTL_ActionType.Spell, Actor = a, Target = target, SpellId = sp.Id };
                }
            case 3: // Item
                {
                    var invKeys = a.Inventory.Where(kv => kv.Value > 0).Select(kv => kv.Key).ToList();
                    if (invKeys.Count == 0) return null;
                    st.itemIndex = Mathf.Clamp(st.itemIndex, 0, invKeys.Count - 1);
                    var key = invKeys[st.itemIndex];
                    var it = BTL_ItemDatabase.Get(key);
                    // 味方を対象
                    var pool = C.Allies;
                    // The item falls back to its user when no ally is alive at the selected index.
                    var tgt = GetTargetByIndex(pool, st.targetIndex) ?? a;
                    return new BTL_BattleAction { Type = BTL_ActionType.Item, Actor = a, Target = tgt, ItemId = key };
                }
            // Guard and Run need no target or id.
            case 4: // Guard
                return new BTL_BattleAction { Type = BTL_ActionType.Guard, Actor = a };
            case 5: // Run
                return new BTL_BattleAction { Type = BTL_ActionType.Run, Actor = a };
            default:
                return null;
        }
    }

    /// <summary>
    /// Skill version of DrawSpellList, sharing spellIndex, spellPage and showSpellList with it.
    /// </summary>
    void DrawSkillList(ref AllyState st, List<BTL_Skill> skills)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label("Skill", GUILayout.Width(70));
        var sel = skills[Mathf.Clamp(st.spellIndex, 0, skills.Count - 1)];
        GUILayout.Label($"{sel.Name} (MP{sel.MpCost})", GUILayout.Width(180));
        if (GUILayout.Button("一覧", GUILayout.Width(60))) st.showSpellList = !st.showSpellList;
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        if (st.showSpellList) {
            GUILayout.BeginVertical("box");
            const int PageSize = 8;
            int page = Mathf.Max(0, st.spellPage);
            int start = page * PageSize;
            int end = Mathf.Min(skills.Count, start + PageSize);
            for (int i = start; i < end; i++) {
                var sp = skills[i];
                if (GUILayout.Button($"{sp.Name} (MP{sp.MpCost})")) {
                    st.spellIndex = i;
                    st.showSpellList = false;
                }
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("前へ", GUILayout.Width(60))) st.spellPage = Mathf.Max(0, page - 1);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("閉じる", GUILayout.Width(80))) st.showSpellList = false;
            GUILayout.FlexibleSpace();
            GUI.enabled = end < skills.Count;
            if (GUILayout.Button("次へ", GUILayout.Width(60))) st.spellPage = page + 1;
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }
    }

    /// <summary>
    /// Keeps the rect's origin inside the reference area and enforces a minimum size of 60x40; with
    /// 1600 width, x 1500 and width 360, x becomes 1240.
    /// </summary>
    Rect ClampToRef(Rect r, Vector2 refRes) {
        float maxX = Mathf.Max(0, refRes.x - r.width);
        float maxY = Mathf.Max(0, refRes.y - r.height);
        r.x = Mathf.Clamp(r.x, 0, maxX);
        r.y = Mathf.Clamp(r.y, 0, maxY);
        // The minimum size is applied after the position clamp, so a rect widened here can extend
        // past the reference edge until the next frame clamps it again.
        r.width = Mathf.Max(60, r.width);
        r.height = Mathf.Max(40, r.height);
        return r;
    }

    #endregion

    /// <summary>
    /// Per-ally UI selections; targetIndex, spellIndex and itemIndex are positions in the filtered
    /// or current lists and are clamped at use rather than kept valid here.
    /// </summary>
    class AllyState {
		public int actionTab;        // 0..5
		public int targetIndex;      // 対象選択（生存者ベースの相対index）
		public int spellIndex;       // spells index
		public int itemIndex;        // item index
		public bool showTargetList;  // 対象一覧の表示
		public int targetPage;       // 対象ページング
		public bool showSpellList;   // 呪文一覧の表示
		public int spellPage;        // 呪文ページング
		public bool showItemList;    // アイテム一覧の表示
		public int itemPage;         // アイテムページング
	}

    #endregion
}
