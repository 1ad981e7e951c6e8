// Stand-in for the Windows Runtime's Windows.Foundation members that the library calls: the async
// operation it awaits and whose Status it reads, and the typed event handler.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started, Completed, Canceled, Error
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        AsyncStatus Status { get; }
    }

    internal class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private Task<TResult> m_task;

        public AsyncOperation(Task<TResult> task)
        {
            m_task = task;
        }

        public Task<TResult> Task
        {
            get { return m_task; }
        }

        public AsyncStatus Status
        {
            get
            {
                if (m_task.IsCanceled)
                {
                    return AsyncStatus.Canceled;
                }
                if (m_task.IsFaulted)
                {
                    return AsyncStatus.Error;
                }
                return m_task.IsCompleted ? AsyncStatus.Completed : AsyncStatus.Started;
            }
        }

        public static IAsyncOperation<TResult> run(Func<TResult> work)
        {
            return new AsyncOperation<TResult>(System.Threading.Tasks.Task.Run(work));
        }
    }

}

namespace System
{
    // In namespace System, as on Windows, so that a caller can await an operation without naming
    // Windows.Foundation.
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> operation)
        {
            return ((global::Windows.Foundation.AsyncOperation<TResult>)operation).Task.GetAwaiter();
        }
    }
}
