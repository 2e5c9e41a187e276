/*
 * Turns the job-start API's rejection of a source image into a typed exception and the popup text
 * for it. TryCreate accepts only a failed result whose error code is one of the two known codes,
 * then reads matchedDomains from the same body. BuildTitle and BuildMessage choose text by error
 * code, and ShowPopup shows it through the global popup presenter. The constructor reuses
 * BuildMessage, so the exception message already holds the user-facing text.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// ジョブ開始 API の原画チェック拒否を画面向けに表す。
///
/// インターネット上で既に公開されている画像を生成に使わせないためのガードで、
/// このファイルは文言と見た目を一箇所に集めるための置き場。
/// </summary>
public sealed class RM_SourceImageRejectedException : Exception
{
    public const string CodeAlreadyPublished = "SOURCE_IMAGE_ALREADY_PUBLISHED";
    public const string CodeCheckUnavailable = "SOURCE_IMAGE_CHECK_UNAVAILABLE";

    public RM_SourceImageRejectedException(string errorCode, IReadOnlyList<string> matchedDomains)
        : base(BuildMessage(errorCode, matchedDomains))
    {
        ErrorCode = errorCode;
        // A null list becomes an empty array, so MatchedDomains is never null.
        MatchedDomains = matchedDomains ?? Array.Empty<string>();
    }

    public string ErrorCode { get; }
    public IReadOnlyList<string> MatchedDomains { get; }

    /// <summary>掲載証拠が見つかって拒否した。</summary>
    public bool IsAlreadyPublished => ErrorCode == CodeAlreadyPublished;

    /// <summary>失敗応答から原画チェックの拒否を組み立て直せれば true。</summary>
    public static bool TryCreate(
        RM_CloudStreamingApiResult result,
        out RM_SourceImageRejectedException exception)
    {
        exception = null;
        if (result == null || result.ok)
        {
            return false;
        }

        var errorCode = RM_ApiError.ExtractErrorCode(result.rawBody);
        // Any other code, including an empty one, leaves exception null and returns false.
        if (errorCode != CodeAlreadyPublished && errorCode != CodeCheckUnavailable)
        {
            return false;
        }

        var domains = new List<string>();
        try
        {
            var envelope = JsonUtility.FromJson<Envelope>(result.rawBody);
            if (envelope?.matchedDomains != null)
            {
                foreach (var domain in envelope.matchedDomains)
                {
                    if (!string.IsNullOrWhiteSpace(domain))
                    {
                        // Blank entries are dropped and the rest are trimmed, so BuildMessage can
                        // join them as they are.
                        domains.Add(domain.Trim());
                    }
                }
            }
        }
        catch (Exception)
        {
            // 本文を読めなくても拒否の判定は成立している。掲載先の表示だけ省く
        }

        exception = new RM_SourceImageRejectedException(errorCode, domains);
        return true;
    }

    public static string BuildTitle(string errorCode)
    {
        return errorCode == CodeAlreadyPublished
            ? RM_Loc.T("この画像は使用できません")
            : RM_Loc.T("画像の確認ができませんでした");
    }

    public static string BuildMessage(string errorCode, IReadOnlyList<string> matchedDomains)
    {
        // Any code other than CodeAlreadyPublished, not just CodeCheckUnavailable, gets the retry
        // message and ignores the domains.
        if (errorCode != CodeAlreadyPublished)
        {
            // 確認そのものができなかった場合
            return RM_Loc.T("画像が公開済みでないかの確認ができなかったため、生成を開始できませんでした。ポイントは消費されていません。時間をおいてもう一度お試しください。");
        }

        var domains = new List<string>();
        if (matchedDomains != null)
        {
            foreach (var domain in matchedDomains)
            {
                // At most three non-blank domains are listed. Example: [" ", "a", "b", "c", "d"]
                // lists "a, b, c"; the blank entry is skipped without using a slot.
                if (domains.Count >= 3)
                {
                    break;
                }

                if (!string.IsNullOrWhiteSpace(domain))
                {
                    domains.Add(domain);
                }
            }
        }

        var body = RM_Loc.T("この画像はすでにインターネット上で公開されています。公開済みのイラストは3D生成に使えません。ご自身で描いた未公開の画像か、権利者に新たに描き下ろしてもらった画像をお使いください。ポイントは消費されていません。");
        if (domains.Count <= 0)
        {
            return body;
        }

        return RM_Loc.T("{0}\n\n見つかった掲載先: {1}", body, string.Join(", ", domains));
    }

    public static void ShowPopup(RM_SourceImageRejectedException exception, string operationName)
    {
        if (exception == null)
        {
            return;
        }

        // Message already holds BuildMessage's text and is passed through
        // RM_ApiError.FormatForUser with the error code. A blank operation name is passed as null;
        // otherwise it is localized first.
        Co_ModularPopupPresenter.ShowGlobal(
            BuildTitle(exception.ErrorCode),
            RM_ApiError.FormatForUser(exception.Message, exception.ErrorCode),
            string.IsNullOrWhiteSpace(operationName) ? null : RM_Loc.T(operationName));
    }

    /// <summary>
    /// 原画チェック拒否の応答本文。
    /// matchedDomains は掲載先が見つかった場合だけ付く。
    /// </summary>
    [Serializable]
    private sealed class Envelope
    {
        public string errorCode = string.Empty;
        public string[] matchedDomains = Array.Empty<string>();
    }
}
