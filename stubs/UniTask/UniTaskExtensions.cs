// Stand-in for Cysharp UniTask's extensions (Cysharp.Threading.Tasks): Forget, AttachExternalCancellation,
// SuppressCancellationThrow, Preserve, AsUniTask, GetCancellationTokenOnDestroy, CancelAfterSlim, awaiting Unity's
// AsyncOperation (checked once a frame) and a web request's WithCancellation or ToUniTask, which throw
// UnityWebRequestException for a request that did not succeed.
using System;
using System.Threading;
using System.Threading.Tasks;
using StandIn;
using UnityEngine;
using UnityEngine.Networking;

namespace Cysharp.Threading.Tasks
{
    public static class UniTaskExtensions
    {
        /// <summary>Lets the task run on unawaited; an exception that ends it is logged, a cancellation is not.</summary>
        public static void Forget(this UniTask task) => LogFault(task.task);

        /// <summary>Lets the task run on unawaited; an exception that ends it is logged, a cancellation is not.</summary>
        public static void Forget<T>(this UniTask<T> task) => LogFault(task.task);

        /// <summary>The task's result, or an OperationCanceledException as soon as the token is cancelled.</summary>
        public static UniTask<T> AttachExternalCancellation<T>(this UniTask<T> task, CancellationToken cancellationToken) =>
            new UniTask<T>((task.task ?? Task.FromResult(default(T))).WaitAsync(cancellationToken));

        /// <summary>Completes with true instead of throwing when the task is cancelled.</summary>
        public static async UniTask<bool> SuppressCancellationThrow(this UniTask task)
        {
            try
            {
                await task;
                return false;
            }
            catch (OperationCanceledException)
            {
                return true;
            }
        }

        /// <summary>Completes with (true, default) instead of throwing when the task is cancelled.</summary>
        public static async UniTask<(bool IsCanceled, T Result)> SuppressCancellationThrow<T>(this UniTask<T> task)
        {
            try
            {
                return (false, await task);
            }
            catch (OperationCanceledException)
            {
                return (true, default);
            }
        }

        /// <summary>A task that can be awaited more than once: every UniTask here can.</summary>
        public static UniTask<T> Preserve<T>(this UniTask<T> task) => task;

        public static UniTask<T> AsUniTask<T>(this Task<T> task) => new UniTask<T>(task);

        private static void LogFault(Task task) =>
            task?.ContinueWith(t => Debug.LogException(t.Exception.InnerException), CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    public static class UniTaskCancellationExtensions
    {
        /// <summary>A token that is cancelled when the behaviour is destroyed.</summary>
        public static CancellationToken GetCancellationTokenOnDestroy(this MonoBehaviour monoBehaviour) => Engine.DestroyToken(monoBehaviour);
    }

    public static class CancellationTokenSourceExtensions
    {
        /// <summary>Cancels the source once that much game time has passed, unless the returned handle is disposed first.</summary>
        public static IDisposable CancelAfterSlim(this CancellationTokenSource cts, TimeSpan delayTimeSpan, DelayType delayType = DelayType.DeltaTime, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update)
        {
            var handle = new CancelAfterHandle();
            UniTask.Delay(delayTimeSpan, delayType, delayTiming, handle.stop.Token).task.ContinueWith(_ => cts.Cancel(), CancellationToken.None,
                TaskContinuationOptions.OnlyOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return handle;
        }

        private sealed class CancelAfterHandle : IDisposable
        {
            internal readonly CancellationTokenSource stop = new CancellationTokenSource();

            public void Dispose() => stop.Cancel();
        }
    }

    public static class UnityAsyncExtensions
    {
        /// <summary>Awaits the operation: at once if it is done, else checked once a frame.</summary>
        public static UniTask.Awaiter GetAwaiter(this AsyncOperation asyncOperation) =>
            (asyncOperation.isDone ? default : UniTask.WaitUntil(() => asyncOperation.isDone)).GetAwaiter();

        /// <summary>The operation as a task: done at once if it is done, else checked once a frame.</summary>
        public static UniTask ToUniTask(this AsyncOperation asyncOperation, IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            asyncOperation.isDone ? default : UniTask.WaitUntil(() => asyncOperation.isDone, timing, cancellationToken);

        /// <summary>The request as a task (see WithCancellation).</summary>
        public static UniTask<UnityWebRequest> ToUniTask(this UnityWebRequestAsyncOperation asyncOperation, IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            asyncOperation.WithCancellation(cancellationToken);

        /// <summary>Awaits the request, checked once a frame: a cancellation aborts it, a result other than Success
        /// throws UnityWebRequestException.</summary>
        public static async UniTask<UnityWebRequest> WithCancellation(this UnityWebRequestAsyncOperation asyncOperation, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var request = asyncOperation.webRequest;
            try
            {
                if (!asyncOperation.isDone) await UniTask.WaitUntil(() => asyncOperation.isDone, PlayerLoopTiming.Update, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                request.Abort();
                throw;
            }
            if (request.result != UnityWebRequest.Result.Success) throw new UnityWebRequestException(request);
            return request;
        }
    }

    /// <summary>A web request that ended in a connection, protocol or data processing error; the message is the error,
    /// then the response text.</summary>
    public class UnityWebRequestException : Exception
    {
        public UnityWebRequestException(UnityWebRequest unityWebRequest)
            : base(string.IsNullOrWhiteSpace(unityWebRequest.downloadHandler?.text)
                ? unityWebRequest.error
                : unityWebRequest.error + Environment.NewLine + unityWebRequest.downloadHandler.text)
        {
        }
    }
}
