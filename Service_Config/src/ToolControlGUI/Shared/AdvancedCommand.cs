/*
 * Execute optionally logs the command's location, then runs ExecuteDelegate through the error
 * handler factory under a handler type derived from the one given at construction.
 * CanExecuteChanged is tied to CommandManager.RequerySuggested, so WPF decides when to re-query
 * CanExecute rather than the command raising the event itself.
 */
using System;
using System.Windows.Input;
using Common;
using GuiShared;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// WPF command whose execution goes through the error handler factory. The admin handler
    /// types map onto the factory's overlay handlers: DispatcherThread runs on the UI thread,
    /// None runs unguarded, and the others run on the calling thread with errors shown as an
    /// overlay.
    /// </summary>
    public class AdvancedCommand : ICommand
    {
        private readonly IErrorHandlerFactory mErrorHandlerFactory;
        private readonly ConditionLocations mLocation;
        private readonly HandlerType mHandlerType;
        private readonly bool mWriteToLog;

        public AdvancedCommand(IErrorHandlerFactory errorHandlerFactory, ConditionLocations location, HandlerType handlerType, bool writeToLog = false)
        {
            mErrorHandlerFactory = errorHandlerFactory;
            mLocation = location;
            mHandlerType = handlerType;
            mWriteToLog = writeToLog;
        }

        public Action<object> ExecuteDelegate { get; set; }

        public Func<object, bool> CanExecuteDelegate { get; set; }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// With no CanExecuteDelegate set, the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => CanExecuteDelegate?.Invoke(parameter) ?? true;

        public void Execute(object parameter)
        {
            // Only the location is logged, never the command parameter.
            if (mWriteToLog)
            {
                Log.Write($"User input: {mLocation}");
            }

            switch (mHandlerType)
            {
                case HandlerType.None:
                    // Without the factory, any exception from the delegate reaches the caller
                    // directly.
                    ExecuteDelegate?.Invoke(parameter);
                    break;
                case HandlerType.DisplayOverlay_Background:
                case HandlerType.DisplayOverlay_UI:
                    mErrorHandlerFactory.Invoke(() => ExecuteDelegate?.Invoke(parameter), mLocation, mHandlerType);
                    break;
                case HandlerType.DispatcherThread:
                    // DispatcherThread is not passed to the factory as is; it is sent as
                    // DisplayOverlay_UI.
                    mErrorHandlerFactory.Invoke(() => ExecuteDelegate?.Invoke(parameter), mLocation, HandlerType.DisplayOverlay_UI);
                    break;
                default:
                    // For example, HandlerType.CallingThread, which PasswordChangeOverlayVM uses,
                    // lands here and is run as DisplayOverlay.
                    mErrorHandlerFactory.Invoke(() => ExecuteDelegate?.Invoke(parameter), mLocation, HandlerType.DisplayOverlay);
                    break;
            }
        }
    }
}
