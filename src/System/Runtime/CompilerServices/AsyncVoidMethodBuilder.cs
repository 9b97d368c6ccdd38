using System.Runtime.ExceptionServices;
using System.Threading;

namespace System.Runtime.CompilerServices
{
    //
    // Summary:
    //     Represents a builder for asynchronous methods that return void.
    internal readonly struct AsyncVoidMethodBuilder
    {
        /// <summary>
        /// The struct has no fields, so the default value is the whole builder, and SetStateMachine
        /// and SetResult have nothing to record. Start calls MoveNext directly, so the method runs
        /// on the caller's thread up to its first incomplete await.
        /// </summary>
        public static AsyncVoidMethodBuilder Create() => default;

        /// <summary>
        /// An exception escaping an async void method is rethrown on the synchronization context
        /// the method ran on, or on the thread pool without one, as from a synchronous handler.
        /// </summary>
        public void SetException(Exception e)
        {
            ExceptionDispatchInfo info = ExceptionDispatchInfo.Capture(e);
            SynchronizationContext context = SynchronizationContext.Current;
            if (context != null)
                context.Post(state => ((ExceptionDispatchInfo)state).Throw(), info);
            else
                ThreadPool.QueueUserWorkItem(state => ((ExceptionDispatchInfo)state).Throw(), info);
        }

        //
        // Summary:
        //     Completes the method builder successfully.
        public void SetResult() { }

        //
        // Summary:
        //     Associates the builder with the specified state machine.
        //
        // Parameters:
        //   stateMachine:
        //     The state machine instance to associate with the builder.
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }

        //
        // Summary:
        //     Initiates the builder's execution with the associated state machine.
        //
        // Type parameters:
        //   TStateMachine:
        //     Specifies the type of the state machine.
        //
        // Parameters:
        //   stateMachine:
        //     The state machine instance, passed by reference.
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

        //
        // Summary:
        //     Schedules the state machine to proceed to the next action when the specified
        //     awaiter completes.
        //
        // Type parameters:
        //   TAwaiter:
        //
        //   TStateMachine:
        //     Specifies the type of the state machine.
        //
        // Parameters:
        //   awaiter:
        //     The awaiter.
        //
        //   stateMachine:
        //     The state machine.
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => AsyncMethodBuilderCore.AwaitOnCompleted(ref awaiter, ref stateMachine);

        //
        // Summary:
        //     Schedules the state machine to proceed to the next action when the specified
        //     awaiter completes.
        //
        // Type parameters:
        //   TAwaiter:
        //
        //   TStateMachine:
        //     Specifies the type of the state machine.
        //
        // Parameters:
        //   awaiter:
        //     The awaiter.
        //
        //   stateMachine:
        //     The state machine.
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => AsyncMethodBuilderCore.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }
}
