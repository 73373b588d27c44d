using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ToolControlSystem;

namespace ToolControlGUI
{
    /// <summary>
    /// Range collection whose changes are made on the WPF UI thread.
    /// </summary>
    public class ObservableCollectionRange<T> : ObservableCollectionRangeBase<T>
    {
        public ObservableCollectionRange() : base(IsOnUIThread, LaunchOnUIThread)
        {
        }

        public ObservableCollectionRange(Action<ICollection<T>> postModifyReadOnlyAction) : base(IsOnUIThread, LaunchOnUIThread, postModifyReadOnlyAction)
        {
        }

        public ObservableCollectionRange(List<T> collection, Action<ICollection<T>> postModifyReadOnlyAction) : base(collection, IsOnUIThread, LaunchOnUIThread, postModifyReadOnlyAction)
        {
        }

        private static bool IsOnUIThread() => Application.Current?.Dispatcher.CheckAccess() ?? false;

        /// <summary>
        /// Runs synchronously at Send priority, so exceptions reach the caller; without a dispatcher,
        /// or already on the UI thread, the action runs at once.
        /// </summary>
        private static void LaunchOnUIThread(Action action, TimeSpan timeout)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action, DispatcherPriority.Send, CancellationToken.None, timeout);
            }
        }
    }
}
