/*
 * Asset holding window rectangles, scaling options and skin resources for an OnGUI layout, created
 * from the BTL asset menu.
 */
using UnityEngine;

/// <summary>
/// BTL_BattleSimpleUIDriver のレイアウトとスキン（F1 の編集で Save される）
/// </summary>
[CreateAssetMenu(menuName = "BTL/OnGui Layout Config")]
public class BTL_OnGuiLayoutConfig : ScriptableObject {
	[Header("Windows")]
	public Rect ControlsRect = new Rect(10, 10, 360, 110);
	public Rect ActionsRect = new Rect(380, 10, 560, 440);
	public Rect LogRect = new Rect(10, 460, 930, 380);

	[Header("Edit HUD")]
	public Rect EditHudMainRect = new Rect(1280, 10, 300, 180);
	public Rect EditHudRectsRect = new Rect(1280, 200, 300, 200);

	[Header("Scaling")]
	public Vector2 ReferenceResolution = new Vector2(1600, 900);
	public bool ClampInsideReference = true;
	public bool UseReferenceScaling = true;
	public float ManualScale = 1f;

	[Header("Skin")]
	public Texture2D WindowBackground;
	public Texture2D ButtonNormal;
	public Texture2D ButtonHover;
	public Texture2D ButtonActive;
	public Font Font;
	public Color TextColor = Color.white;
}
