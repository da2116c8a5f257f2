// Stand-in for WinRT Windows.Foundation (TypedEventHandler, IAsyncOperation) and the
// System.WindowsRuntimeSystemExtensions that make an operation awaitable, on a non-Windows build.
// An operation wraps a Task that does the stand-in's work.
using System.Runtime.CompilerServices;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public enum AsyncStatus
    {
        Started = 0,
        Completed = 1,
        Canceled = 2,
        Error = 3
    }

    public interface IAsyncOperation<TResult>
    {
        AsyncStatus Status { get; }

        /// <summary>The result; throws the operation's error, or when it has not completed.</summary>
        TResult GetResults();

        Task<TResult> AsTask();
    }

    /// <summary>An IAsyncOperation over a Task.</summary>
    public sealed class TaskAsyncOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
    {
        public AsyncStatus Status => task.Status switch
        {
            TaskStatus.RanToCompletion => AsyncStatus.Completed,
            TaskStatus.Canceled => AsyncStatus.Canceled,
            TaskStatus.Faulted => AsyncStatus.Error,
            _ => AsyncStatus.Started
        };

        public TResult GetResults()
        {
            if (!task.IsCompleted)
            {
                throw new InvalidOperationException("A method was called at an unexpected time.");
            }

            return task.GetAwaiter().GetResult();
        }

        public Task<TResult> AsTask() => task;
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source) => source.AsTask();

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source) =>
            source.AsTask().GetAwaiter();

        /// <summary>Blocks until the operation has completed.</summary>
        public static void Wait<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source)
        {
            ((IAsyncResult)source.AsTask()).AsyncWaitHandle.WaitOne();
        }
    }
}
