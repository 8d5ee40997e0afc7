// Stand-in for the Unity engine: AsyncOperation and Awaitable, finished and resumed by the frame loop.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>Work the engine finishes on the next frame (the action runs then), after which isDone is true and completed is raised.</summary>
    public class AsyncOperation
    {
        Action<AsyncOperation> m_Completed;

        internal AsyncOperation(Action finish) : this(null, finish) { }

        /// <summary>Finishes on the first frame at which <paramref name="work"/> (running off the frame loop) has completed.</summary>
        internal AsyncOperation(System.Threading.Tasks.Task work, Action finish)
        {
            void Poll()
            {
                if (work != null && !work.IsCompleted)
                {
                    Engine.NextFrame(Poll);
                    return;
                }
                try
                {
                    finish?.Invoke();
                }
                finally
                {
                    isDone = true;
                    m_Completed?.Invoke(this);
                }
            }
            Engine.NextFrame(Poll);
        }

        public bool isDone { get; private set; }
        public float progress => isDone ? 1f : 0f;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone)
                    value(this);
                else
                    m_Completed += value;
            }
            remove => m_Completed -= value;
        }

        public Awaitable.Awaiter GetAwaiter() => Awaitable.FromAsyncOperation(this).GetAwaiter();
    }

    /// <summary>The result of an `async Awaitable` method or of an awaited operation; continuations run on the frame loop.</summary>
    [AsyncMethodBuilder(typeof(Awaitable.AwaitableAsyncMethodBuilder))]
    public class Awaitable
    {
        bool m_Done;
        Exception m_Error;
        Action m_Continuation;

        /// <summary>Completes at once; the awaiting code resumes now, or on the next frame when deferred (a cancellation).</summary>
        internal void Finish(Exception error, bool deferred = false)
        {
            if (m_Done)
                return;
            m_Done = true;
            m_Error = error;
            var c = m_Continuation;
            m_Continuation = null;
            if (c != null && deferred)
                Engine.NextFrame(c);
            else
                c?.Invoke();
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        /// <summary>Completes when the operation is done; a cancelled token makes the await throw OperationCanceledException on the next frame.</summary>
        public static Awaitable FromAsyncOperation(AsyncOperation op, CancellationToken cancellationToken = default)
        {
            var a = new Awaitable();
            op.completed += _ => a.Finish(null);
            if (cancellationToken.CanBeCanceled)
                cancellationToken.Register(() => a.Finish(new OperationCanceledException(cancellationToken), true));
            return a;
        }

        public readonly struct Awaiter : INotifyCompletion
        {
            readonly Awaitable m_Awaitable;

            internal Awaiter(Awaitable awaitable) { m_Awaitable = awaitable; }

            public bool IsCompleted => m_Awaitable.m_Done;

            public void OnCompleted(Action continuation)
            {
                if (m_Awaitable.m_Done)
                    continuation();
                else
                    m_Awaitable.m_Continuation += continuation;
            }

            public void GetResult()
            {
                if (m_Awaitable.m_Error != null)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(m_Awaitable.m_Error).Throw();
            }
        }

        /// <summary>Runs an `async Awaitable` method: its first part at once, the rest as each awaited thing completes.</summary>
        public sealed class AwaitableAsyncMethodBuilder
        {
            IAsyncStateMachine m_StateMachine;

            public static AwaitableAsyncMethodBuilder Create() => new AwaitableAsyncMethodBuilder();

            public Awaitable Task { get; } = new Awaitable();

            public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

            public void SetStateMachine(IAsyncStateMachine stateMachine) => m_StateMachine = stateMachine;

            public void SetResult() => Task.Finish(null);

            public void SetException(Exception exception) => Task.Finish(exception);

            public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
                where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            {
                m_StateMachine ??= stateMachine;
                awaiter.OnCompleted(m_StateMachine.MoveNext);
            }

            public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
                where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
                => AwaitOnCompleted(ref awaiter, ref stateMachine);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    /// <summary>A handle to an asset load; the code only keeps one.</summary>
    public struct AsyncOperationHandle
    {
    }
}
