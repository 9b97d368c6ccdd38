namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Schedules the state machine of an async void method built with <see cref="AsyncVoidMethodBuilder"/>
    /// to go on when its awaiter completes.
    /// </summary>
    internal static class AsyncMethodBuilderCore
    {
        public static void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => awaiter.OnCompleted(stateMachine.MoveNext);

        public static void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine) where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => awaiter.UnsafeOnCompleted(stateMachine.MoveNext);
    }
}
