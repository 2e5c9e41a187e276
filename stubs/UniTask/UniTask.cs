// Stand-in for Cysharp UniTask (Cysharp.Threading.Tasks): UniTask and UniTask<T> wrap a Task; as in UniTask, the code
// after an await goes on at once on the thread that completed the awaited work (no context is captured). Yield,
// NextFrame, Delay and WaitUntil complete on the main thread in a later frame, checked once a frame by StandIn.Engine's
// frame steps.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks.CompilerServices;
using StandIn;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    /// <summary>Where in the frame a continuation runs; the stand-in runs every frame step just before Update.</summary>
    public enum PlayerLoopTiming
    {
        Initialization,
        Update,
        PostLateUpdate,
        LastPostLateUpdate,
    }

    public enum UniTaskStatus { Pending = 0, Succeeded = 1, Faulted = 2, Canceled = 3 }

    /// <summary>The clock a Delay counts: Time.time, or Time.unscaledTime (simulated time has no separate real time).</summary>
    public enum DelayType
    {
        DeltaTime,
        UnscaledDeltaTime,
        Realtime,
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        internal readonly Task task;

        internal UniTask(Task task) => this.task = task;

        public Awaiter GetAwaiter() => new Awaiter(task ?? Task.CompletedTask);

        /// <summary>Resumes on the main thread in a later frame.</summary>
        public static UniTask CompletedTask => default;

        /// <summary>Resumes on the main thread in a later frame.</summary>
        public static UniTask Yield(CancellationToken cancellationToken = default) => Yield(PlayerLoopTiming.Update, cancellationToken);

        /// <summary>Resumes on the main thread in a later frame.</summary>
        public static UniTask Yield(PlayerLoopTiming timing, CancellationToken cancellationToken) => WaitUntil(() => true, timing, cancellationToken);

        /// <summary>Resumes on the main thread in a later frame.</summary>
        public static UniTask NextFrame(PlayerLoopTiming timing, CancellationToken cancellationToken = default) => Yield(timing, cancellationToken);

        public static UniTask NextFrame(CancellationToken cancellationToken) => Yield(PlayerLoopTiming.Update, cancellationToken);

        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            Delay(TimeSpan.FromMilliseconds(millisecondsDelay), ignoreTimeScale, delayTiming, cancellationToken);

        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default) =>
            Delay(delayTimeSpan, ignoreTimeScale ? DelayType.UnscaledDeltaTime : DelayType.DeltaTime, delayTiming, cancellationToken);

        /// <summary>Resumes on the main thread that many frames later.</summary>
        public static UniTask DelayFrame(int delayFrameCount, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            var end = Time.frameCount + delayFrameCount;
            return WaitUntil(() => Time.frameCount >= end, delayTiming, cancellationToken);
        }

        /// <summary>Resumes after the frame is drawn: on the main thread in the next frame here.</summary>
        public static UniTask WaitForEndOfFrame(MonoBehaviour coroutineRunner, CancellationToken cancellationToken = default) =>
            Yield(PlayerLoopTiming.Update, cancellationToken);

        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(Task.FromResult(value));

        /// <summary>Resumes in the first frame by which that much game time has passed.</summary>
        public static UniTask Delay(TimeSpan delayTimeSpan, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            Func<float> clock = delayType == DelayType.DeltaTime ? () => Time.time : () => Time.unscaledTime;
            var end = clock() + (float)delayTimeSpan.TotalSeconds;
            return WaitUntil(() => clock() >= end - 1e-4f, delayTiming, cancellationToken);
        }

        /// <summary>Checks the condition once a frame, from the next frame on, and resumes when it holds.</summary>
        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested) return new UniTask(Task.FromCanceled(cancellationToken));
            var source = new TaskCompletionSource();
            Engine.AddFrameStep(() =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    source.TrySetCanceled(cancellationToken);
                    return false;
                }
                try
                {
                    if (!predicate()) return true;
                    source.TrySetResult();
                }
                catch (Exception e)
                {
                    source.TrySetException(e);
                }
                return false;
            });
            return new UniTask(source.Task);
        }

        /// <summary>Runs the function on the thread pool; with configureAwait the caller goes on on the main thread in a later frame.</summary>
        public static async UniTask<T> RunOnThreadPool<T>(Func<T> func, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return await Task.Run(func, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                if (configureAwait) await Yield(PlayerLoopTiming.Update, CancellationToken.None);
            }
        }

        /// <summary>Goes on at once on the main thread, else on the main thread in the next frame.</summary>
        public static UniTask SwitchToMainThread(CancellationToken cancellationToken = default) =>
            Thread.CurrentThread == Engine.MainThread ? default : Yield(PlayerLoopTiming.Update, cancellationToken);

        /// <summary>Runs the continuation inline where the task completes (a task's own awaiter would not run it inline
        /// under the main thread's SynchronizationContext).</summary>
        internal static void OnCompleted(Task task, Action continuation) =>
            task.ContinueWith(_ => continuation(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Task task;

            internal Awaiter(Task task) => this.task = task;

            public bool IsCompleted => task.IsCompleted;
            public void GetResult() => task.GetAwaiter().GetResult();
            public void OnCompleted(Action continuation) => UniTask.OnCompleted(task, continuation);
            public void UnsafeOnCompleted(Action continuation) => UniTask.OnCompleted(task, continuation);
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        internal readonly Task<T> task;

        internal UniTask(Task<T> task) => this.task = task;

        public Awaiter GetAwaiter() => new Awaiter(task ?? Task.FromResult(default(T)));

        public UniTaskStatus Status =>
            task == null || task.IsCompletedSuccessfully ? UniTaskStatus.Succeeded
            : task.IsCanceled ? UniTaskStatus.Canceled
            : task.IsFaulted ? UniTaskStatus.Faulted
            : UniTaskStatus.Pending;

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Task<T> task;

            internal Awaiter(Task<T> task) => this.task = task;

            public bool IsCompleted => task.IsCompleted;
            public T GetResult() => task.GetAwaiter().GetResult();
            public void OnCompleted(Action continuation) => UniTask.OnCompleted(task, continuation);
            public void UnsafeOnCompleted(Action continuation) => UniTask.OnCompleted(task, continuation);
        }
    }

    /// <summary>The return type of a fire-and-forget async method: its exceptions are logged, except cancellations.</summary>
    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget()
        {
        }
    }

    public class UniTaskCompletionSource<T>
    {
        private readonly TaskCompletionSource<T> source = new TaskCompletionSource<T>();

        public UniTask<T> Task => new UniTask<T>(source.Task);

        public bool TrySetResult(T result) => source.TrySetResult(result);

        public bool TrySetCanceled(CancellationToken cancellationToken = default) => source.TrySetCanceled(cancellationToken);
    }
}

namespace Cysharp.Threading.Tasks.CompilerServices
{
    public struct AsyncUniTaskMethodBuilder
    {
        private AsyncTaskMethodBuilder builder;

        public static AsyncUniTaskMethodBuilder Create() => new AsyncUniTaskMethodBuilder { builder = AsyncTaskMethodBuilder.Create() };
        public UniTask Task => new UniTask(builder.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);
        public void SetResult() => builder.SetResult();
        public void SetException(Exception exception) => builder.SetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitOnCompleted(ref awaiter, ref stateMachine);

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        private AsyncTaskMethodBuilder<T> builder;

        public static AsyncUniTaskMethodBuilder<T> Create() => new AsyncUniTaskMethodBuilder<T> { builder = AsyncTaskMethodBuilder<T>.Create() };
        public UniTask<T> Task => new UniTask<T>(builder.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);
        public void SetResult(T result) => builder.SetResult(result);
        public void SetException(Exception exception) => builder.SetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitOnCompleted(ref awaiter, ref stateMachine);

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    /// <summary>Runs an async UniTaskVoid method; an exception that ends it is logged unless it is a cancellation.</summary>
    public struct AsyncUniTaskVoidMethodBuilder
    {
        private AsyncTaskMethodBuilder builder;

        public static AsyncUniTaskVoidMethodBuilder Create() => new AsyncUniTaskVoidMethodBuilder { builder = AsyncTaskMethodBuilder.Create() };
        public UniTaskVoid Task => default;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);
        public void SetResult() => builder.SetResult();

        public void SetException(Exception exception)
        {
            if (exception is not OperationCanceledException) Debug.LogException(exception);
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitOnCompleted(ref awaiter, ref stateMachine);

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }
}
