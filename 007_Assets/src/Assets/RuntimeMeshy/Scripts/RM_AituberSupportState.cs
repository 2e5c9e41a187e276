/*
 * Tells whether a job status string is one of four user-wait states; the match is exact and
 * case-sensitive, and a null status gives false.
 */
using System;

/// <summary>
/// 生成ジョブの「利用者の対応待ち」状態。この間はサーバーが先へ進めないため、ポーリングは結果を待たずに様子見だけ続ける。
/// </summary>
public static class RM_AituberSupportState
{
    private static readonly string[] AttentionStatuses =
    {
        "AwaitingSupport",
        "AwaitingAdjustment",
        "AwaitingConnection",
        "AwaitingReview",
    };

    public static bool IsAttentionStatus(string status)
    {
        return Array.IndexOf(AttentionStatuses, status) >= 0;
    }
}
