/*
 * Runs an awaited delegate as a WPF command. Each invocation is logged with its location, and any
 * failure goes to ExceptionHelper together with the display manager, which puts it in front of the
 * user.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Common;
using GuiShared;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// WPF command that awaits a task; a failure of the task is shown as an error overlay.
    /// </summary>
    public class AsyncCommand : ICommand
    {
        private readonly Func<object, Task> mExecute;
        private readonly Func<bool> mCanExecute;
        private readonly ConditionLocations mLocation;
        private readonly IDisplayManagerBase mInfo;

        public AsyncCommand(Func<object, Task> execute, Func<bool> canExecute, ConditionLocations location, IDisplayManagerBase info)
        {
            mExecute = execute;
            mCanExecute = canExecute;
            mLocation = location;
            mInfo = info;
        }

        /// <summary>
        /// CommandManager raises RequerySuggested, so WPF asks CanExecute again on its general
        /// input events, not on any signal from this class.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// With no predicate, the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => mCanExecute?.Invoke() ?? true;

        /// <summary>
        /// Execute is async void because ICommand returns void. Exceptions from the awaited task
        /// are caught here rather than escaping to the dispatcher.
        /// </summary>
        public async void Execute(object parameter)
        {
            Log.Write($"User input: {mLocation}");
            try
            {
                await mExecute(parameter);
            }
            catch (Exception e)
            {
                // The delegate rethrows e with its original stack trace, so the handler sees the
                // first point of failure when it runs the delegate.
                ExceptionHelper.ExceptionDisplayHandler(mLocation, mInfo, () => ExceptionDispatchInfo.Capture(e).Throw());
            }
        }
    }
}
