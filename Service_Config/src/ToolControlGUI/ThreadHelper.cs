using System;
using System.Windows;
using System.Windows.Input;
using GuiShared;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlGUI
{
    /// <summary>
    /// Moves work between the WPF UI thread and background tasks. Without a running application
    /// (no dispatcher) the UI-thread calls run at once on the calling thread.
    /// </summary>
    public static class ThreadHelper
    {
        /// <summary>
        /// Runs the action on the UI thread and waits for it; an exception is thrown on the
        /// calling thread.
        /// </summary>
        public static void LaunchOnUIThreadWithExceptionsOnCallingThread(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }

        public static T LaunchOnUIThreadWithExceptionsOnCallingThread<T>(Func<T> func)
        {
            T result = default(T);
            LaunchOnUIThreadWithExceptionsOnCallingThread(() => { result = func(); });
            return result;
        }

        /// <summary>
        /// Queues the action on the UI thread and returns at once.
        /// </summary>
        public static void LaunchOnUIThreadNoExceptionHandlingAsync(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                action();
            }
            else
            {
                dispatcher.BeginInvoke(action);
            }
        }

        /// <summary>
        /// Asks WPF to query every command's CanExecute again.
        /// </summary>
        public static void RefreshCommandCanExecute()
        {
            LaunchOnUIThreadNoExceptionHandlingAsync(CommandManager.InvalidateRequerySuggested);
        }

        public static void BackgroundTaskWithDisplayHandler(ConditionLocations location, IDisplayManagerBase info, Action action)
        {
            ErrorHandlerFactory.BackgroundTaskWithDisplayHandler(location, info, action);
        }

        public static void BackgroundTaskWithErrorCallback(ConditionLocations location, Action<ConditionInfo> errorCallback, Action action)
        {
            ErrorHandlerFactory.BackgroundTaskWithErrorCallback(location, errorCallback, action);
        }
    }
}
