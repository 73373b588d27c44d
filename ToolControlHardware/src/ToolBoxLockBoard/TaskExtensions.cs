using System;
using System.Threading;
using System.Threading.Tasks;

namespace ToolBoxLockBoard
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Waits for the task or the token, whichever comes first; a cancel throws
        /// OperationCanceledException and leaves the task running.
        /// </summary>
        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            var cancelled = new TaskCompletionSource<bool>();
            using (cancellationToken.Register(() => cancelled.TrySetResult(true)))
            {
                if (task != await Task.WhenAny(task, cancelled.Task))
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }

            return await task;
        }
    }
}
