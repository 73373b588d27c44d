/*
 * Hands out ObservableCollectionRangeBase instances tied to the Avalonia UI thread. Each factory
 * overload builds the private subclass, which passes the base two static delegates: one reports
 * whether the caller is already on the UI thread, and the other runs an action there synchronously
 * with a timeout.
 */
using System.Collections.Generic;
using ToolControlSystem;
using KeylessEntry.ViewModels;

namespace KeylessEntry;

public class ObservableCollectionRangeAvaloniaFactory : IObservableCollectionFactory
{
    public ObservableCollectionRangeBase<T> Create<T>() => new ObservableCollectionRangeAvalonia<T>();

    public ObservableCollectionRangeBase<T> Create<T>(Action<ICollection<T>>? postModifyReadOnlyAction = null) => new ObservableCollectionRangeAvalonia<T>(postModifyReadOnlyAction);

    public ObservableCollectionRangeBase<T> Create<T>(List<T> collection, Action<ICollection<T>>? postModifyReadOnlyAction = null) => new ObservableCollectionRangeAvalonia<T>(collection, postModifyReadOnlyAction);

    private class ObservableCollectionRangeAvalonia<T> : ObservableCollectionRangeBase<T>
    {
        public ObservableCollectionRangeAvalonia() : base(IsOnUIThread, LaunchOnUIThreadWithExceptionsOnCallingThread)
        {
        }

        public ObservableCollectionRangeAvalonia(Action<ICollection<T>>? postModifyReadOnlyAction = null) : base(IsOnUIThread, LaunchOnUIThreadWithExceptionsOnCallingThread, postModifyReadOnlyAction)
        {
        }

        public ObservableCollectionRangeAvalonia(List<T> collection, Action<ICollection<T>>? postModifyReadOnlyAction = null) : base(collection, IsOnUIThread, LaunchOnUIThreadWithExceptionsOnCallingThread, postModifyReadOnlyAction)
        {
        }

        /// <summary>
        /// CheckAccess returns true only on the dispatcher's own thread.
        /// </summary>
        private static bool IsOnUIThread() => Avalonia.Threading.Dispatcher.UIThread.CheckAccess();

        /// <summary>
        /// Send is Avalonia's highest dispatcher priority, so the action runs ahead of queued work.
        /// The caller blocks until the action finishes or the timeout passes.
        /// </summary>
        private static void LaunchOnUIThreadWithExceptionsOnCallingThread(Action action, TimeSpan timeout) => Avalonia.Threading.Dispatcher.UIThread.Invoke(action, Avalonia.Threading.DispatcherPriority.Send, default, timeout);
    }
}
