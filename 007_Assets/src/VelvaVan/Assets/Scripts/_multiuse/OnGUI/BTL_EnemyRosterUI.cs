/*
 * Rebuilds a row of child objects, one per non-null enemy, named with its stats and centred on
 * this transform.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 敵ロスター（3Dパネル）：敵1体ごとに子パネルを並べ直す
/// </summary>
public class BTL_EnemyRosterUI : MonoBehaviour {
	const float Spacing = 1.5f;

	public void Rebuild(List<SHA_Character> enemies) {
		for (int i = transform.childCount - 1; i >= 0; i--) Destroy(transform.GetChild(i).gameObject);
		if (enemies == null) return;
		for (int i = 0; i < enemies.Count; i++) {
			var e = enemies[i];
			if (e == null) continue;
			var panel = new GameObject($"{e.DisplayName}{(e.IsBoss ? " [BOSS]" : "")} Lv{e.Level} HP {e.HP}/{e.MaxHP}");
			panel.transform.SetParent(transform, false);
			// Example with three enemies: i = 0, 1, 2 gives x = -1.5, 0, 1.5; a null entry keeps
			// its slot as a gap.
			panel.transform.localPosition = new Vector3((i - (enemies.Count - 1) * 0.5f) * Spacing, 0f, 0f);
		}
	}
}
