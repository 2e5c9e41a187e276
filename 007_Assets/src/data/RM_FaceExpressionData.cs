/*
 * Serializable data shapes for face expressions: built-in presets with a key, label and multi-line
 * prompt; expression entries with flags and ISO timestamps; and lip-sync mouth shapes keyed for
 * lookup.
 */
using System;
using UnityEngine;

/// <summary>
/// 表情差分のプリセット（ビルトイン）。
/// </summary>
[Serializable]
public sealed class RM_FaceExpressionPreset
{
    public string key;
    public string label;
    [TextArea(2, 4)] public string prompt;
}

[Serializable]
public sealed class RM_FaceExpressionEntry
{
    public string key;
    public string label;
    public string prompt;
    public bool isBuiltIn;
    public bool disabledInStreaming;
    public string createdAtIso;
    public string updatedAtIso;
}

[Serializable]
public sealed class RM_FaceLipSyncMouthShape
{
    /// <summary>内部参照キー。</summary>
    public string key;
    /// <summary>表情差分一覧に表示するラベル。</summary>
    public string label;
}
