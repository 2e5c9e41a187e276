/*
 * Holds the preview frame's default framing values and the character filter used when building
 * preset layer object names.
 */
using UnityEngine;

public sealed partial class RM_AituberStreamingUi : MonoBehaviour
{
    /// <summary>
    /// プレビュー枠の構図の既定値（Inspector の upperBodyFramePadding / headTopExtraHeightRatio の初期値と同じ）。
    /// </summary>
    private static class PreviewFrameConfig
    {
        public const float UpperBodyFramePadding = 1.0f;
        public const float HeadTopExtraHeightRatio = 0.01f;
    }

    // プリセットレイヤーのオブジェクト名に使える文字（英数字・'-'・'_'）はそのまま、それ以外は '_' にする。
    private static char CharAsObjectName(char value)
    {
        // char.IsLetterOrDigit accepts any Unicode letter, so a kana such as 'あ' is kept while a
        // space becomes '_'.
        return char.IsLetterOrDigit(value) || value == '-' || value == '_' ? value : '_';
    }
}
