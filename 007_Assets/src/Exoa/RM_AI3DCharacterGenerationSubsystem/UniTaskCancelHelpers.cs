/*
 * Waits for one player-loop step or a delay and reports cancellation as a false return, not as an
 * OperationCanceledException, so polling loops can stop with a plain check. Both methods return
 * false at once when the token is already canceled.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;

/// <summary>
/// キャンセルを例外でなく戻り値で受けるための待機。ポーリングのループで使う（false = キャンセルされた）。
/// </summary>
public static class UniTaskCancelHelpers
{
    public static async UniTask<bool> YieldOrCanceled(PlayerLoopTiming timing, CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
        {
            return false;
        }

        try
        {
            await UniTask.Yield(timing, ct);
            // Checks the token again after the yield, so a cancellation that did not surface as an
            // exception still gives false.
            return !ct.IsCancellationRequested;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    public static async UniTask<bool> DelayOrCanceled(TimeSpan delay, CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
        {
            return false;
        }

        try
        {
            await UniTask.Delay(delay, cancellationToken: ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
