/*
 * Holds rim-light colour, intensity, power and top-bias values as inspector-editable fields on a
 * component; it has no behaviour.
 */
using UnityEngine;

/// <summary>
/// 胸像モデルに付けるリム光の設定値を保持するマーカーコンポーネント。
/// </summary>
public sealed class RM_BustRimLightMarker : MonoBehaviour
{
    public Color rimColor = new Color(0.49803922f, 0.5176471f, 0.62352943f, 1.0f);   // #7F849F（青みグレー）

    [Range(0f, 2f)]
    public float rimIntensity = 0.45f;

    [Range(0.5f, 8f)]
    public float rimPower = 2.9f;

    [Range(0f, 1f)]
    public float rimTopBias = 0.26f;
}
