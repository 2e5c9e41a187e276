/*
 * Recognises the backend's refusal to run full-body ver3 generation for an unsupported character
 * and carries a fixed localized message. TryCreate matches only a non-ok result whose error code
 * equals Code exactly. BuildTitle and BuildMessage supply the popup text, and the constructor
 * reuses BuildMessage as the exception message.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 全身 ver3 が未対応キャラに踏み込むのを防ぐ利用者向けのエラー。
/// </summary>
public sealed class RM_ChestBlendUnsupportedCharacterException : Exception
{
    public const string Code = "CHEST_BLEND_UNSUPPORTED_CHARACTER";

    public RM_ChestBlendUnsupportedCharacterException()
        : base(BuildMessage())
    {
    }

    /// <summary>全身 ver3 の未対応拒否を組み立て直せれば true</summary>
    public static bool TryCreate(
        RM_CloudStreamingApiResult result,
        out RM_ChestBlendUnsupportedCharacterException exception)
    {
        exception = null;
        if (result == null || result.ok
            || RM_ApiError.ExtractErrorCode(result.rawBody) != Code)
        {
            return false;
        }

        exception = new RM_ChestBlendUnsupportedCharacterException();
        return true;
    }

    public static string BuildTitle()
    {
        return RM_Loc.T("全身ver3では作れません");
    }

    public static string BuildMessage()
    {
        return RM_Loc.T("このキャラは頭と胴体が首でつながった人型ではないため、全身ver3では仕上がりを保てません。生成は開始していません（ポイントは使っていません）。");
    }
}
