using System;
using System.Threading.Tasks;

namespace Common
{
    /// <summary>
    /// Runs work so that an exception is written to the log instead of escaping.
    /// </summary>
    public static class BaseExceptionHelper
    {
        /// <summary>
        /// Runs the action on the thread pool; the returned task never faults.
        /// </summary>
        public static Task BackgroundTaskWithExceptionLoggingAsync(Action action)
        {
            return Task.Run(() => ExceptionCatchAndLog(action));
        }

        public static void ExceptionCatchAndLog(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
    }
}
