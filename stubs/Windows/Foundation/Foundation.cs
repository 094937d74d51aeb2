/*
 * Stand-in for Windows.Foundation: the event delegate and the asynchronous operations the
 * projection returns. An operation wraps a Task; the System extensions below make it awaitable,
 * as the real projection's WindowsRuntimeSystemExtensions do.
 */
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncAction
    {
        Task AsTask();
    }

    public interface IAsyncOperation<TResult>
    {
        Task<TResult> AsTask();
    }

    internal sealed class AsyncAction(Task task) : IAsyncAction
    {
        public Task AsTask() => task;
    }

    internal sealed class AsyncOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
    {
        public Task<TResult> AsTask() => task;
    }

    public static class AsyncInfo
    {
        public static IAsyncOperation<TResult> Run<TResult>(Func<Task<TResult>> operation) => new AsyncOperation<TResult>(Task.Run(operation));

        public static IAsyncOperation<TResult> FromResult<TResult>(TResult result) => new AsyncOperation<TResult>(Task.FromResult(result));
    }
}

namespace System
{
    using System.Runtime.CompilerServices;
    using global::Windows.Foundation;

    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter GetAwaiter(this IAsyncAction action) => action.AsTask().GetAwaiter();

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> operation) => operation.AsTask().GetAwaiter();
    }
}
