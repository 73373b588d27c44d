/*
 * Builds ReactiveUI commands that stay disabled while they are running, on top of an enable
 * condition taken from the caller's properties. Each Create overload makes a new private
 * AdvancedReactiveCommand holding the error handler factory, location, handler type and log flag,
 * so every command has its own busy flag. The overloads turn the caller's property expressions
 * into a boolean observable with WhenAnyValue on the sender. Running the command goes through
 * ExecuteWrapper, which moves to the Avalonia UI thread and sets the busy flag. It then runs the
 * action inside the error handler factory and queues the flag's reset back on the UI thread.
 */
using Avalonia.Threading;
using GuiShared;
using ReactiveUI;
using System;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Windows.Input;

namespace KeylessEntry
{
    public class AdvancedReactiveCommandFactory : ICommandFactory
    {
        private IErrorHandlerFactory mErrorHandlerFactory;

        public AdvancedReactiveCommandFactory(IErrorHandlerFactory errorHandlerFactory)
        {
            mErrorHandlerFactory = errorHandlerFactory;
        }

        public ICommand Create<TSender, T1>(Action<object> execute, TSender canExecuteSender, Expression<Func<TSender, T1>> canExecuteProperty1, Func<T1, bool> canExecuteSelector, ToolControlSystem.Enums.ConditionLocations location, HandlerType? handlerTypeOverride = HandlerType.Standard, bool writeToLog = true)
            where TSender : class
        {
            // The observable emits a fresh value each time the watched property changes. For
            // example, the expression x => x.IsReady with selector r => r enables the command only
            // while IsReady is true and no run is in progress.
            return new AdvancedReactiveCommand(mErrorHandlerFactory, location, handlerTypeOverride, writeToLog)
                .CreateReactiveCommand(execute,
                    canExecuteSender.WhenAnyValue(canExecuteProperty1, canExecuteSelector));
        }

        public ICommand Create<TSender, T1, T2>(Action<object> execute, TSender canExecuteSender, Expression<Func<TSender, T1>> canExecuteProperty1, Expression<Func<TSender, T2>> canExecuteProperty2, Func<T1, T2, bool> canExecuteSelector, ToolControlSystem.Enums.ConditionLocations location, HandlerType? handlerTypeOverride = HandlerType.Standard, bool writeToLog = true)
            where TSender : class
        {
            return new AdvancedReactiveCommand(mErrorHandlerFactory, location, handlerTypeOverride, writeToLog)
                .CreateReactiveCommand(execute,
                    canExecuteSender.WhenAnyValue(canExecuteProperty1, canExecuteProperty2, canExecuteSelector));
        }

        public ICommand Create<TSender, T1, T2, T3>(Action<object> execute, TSender canExecuteSender, Expression<Func<TSender, T1>> canExecuteProperty1, Expression<Func<TSender, T2>> canExecuteProperty2, Expression<Func<TSender, T3>> canExecuteProperty3, Func<T1, T2, T3, bool> canExecuteSelector, ToolControlSystem.Enums.ConditionLocations location, HandlerType? handlerTypeOverride = HandlerType.Standard, bool writeToLog = true)
            where TSender : class
        {
            return new AdvancedReactiveCommand(mErrorHandlerFactory, location, handlerTypeOverride, writeToLog)
                .CreateReactiveCommand(
                    execute,
                    canExecuteSender.WhenAnyValue(canExecuteProperty1, canExecuteProperty2, canExecuteProperty3, canExecuteSelector));
        }

        public ICommand Create<TSender, T1, T2, T3, T4>(Action<object> execute, TSender canExecuteSender, Expression<Func<TSender, T1>> canExecuteProperty1, Expression<Func<TSender, T2>> canExecuteProperty2, Expression<Func<TSender, T3>> canExecuteProperty3, Expression<Func<TSender, T4>> canExecuteProperty4, Func<T1, T2, T3, T4, bool> canExecuteSelector, ToolControlSystem.Enums.ConditionLocations location, HandlerType? handlerTypeOverride = HandlerType.Standard, bool writeToLog = true)
            where TSender : class
        {
            return new AdvancedReactiveCommand(mErrorHandlerFactory, location, handlerTypeOverride, writeToLog)
                .CreateReactiveCommand(execute,
                    canExecuteSender.WhenAnyValue(canExecuteProperty1, canExecuteProperty2, canExecuteProperty3, canExecuteProperty4, canExecuteSelector));
        }

        /// <summary>
        /// With a fixed canExecute of false the command is never enabled, because it is ANDed with
        /// the busy flag.
        /// </summary>
        public ICommand Create(Action<object> execute, ToolControlSystem.Enums.ConditionLocations location, HandlerType? handlerTypeOverride = HandlerType.Standard, bool writeToLog = true, bool canExecute = true)
        {
            return new AdvancedReactiveCommand(mErrorHandlerFactory, location, handlerTypeOverride, writeToLog)
                .CreateReactiveCommand(execute, canExecute: canExecute);
        }

        /// <summary>
        /// Holds the per-command state that links the enable condition and the busy flag to the
        /// ICommand that ReactiveCommand builds.
        /// </summary>
        private class AdvancedReactiveCommand : ReactiveObject
        {
            private readonly IErrorHandlerFactory mErrorHandlerFactory;
            private readonly ToolControlSystem.Enums.ConditionLocations mLocation;
            private readonly HandlerType? mHandlerTypeOverride;
            private readonly bool mWriteToLog;

            /// <summary>
            /// Only the observable overload of CreateReactiveCommand assigns this, so it stays null
            /// for commands created with a fixed boolean.
            /// </summary>
            private ObservableAsPropertyHelper<bool> mCanExecute;
            private bool mExecuteActive;

            internal AdvancedReactiveCommand(IErrorHandlerFactory errorHandlerFactory, ToolControlSystem.Enums.ConditionLocations location, HandlerType? handlerTypeOverride, bool writeToLog)
            {
                mErrorHandlerFactory = errorHandlerFactory;
                mLocation = location;
                // A null override becomes Standard, so the error handler never receives null from
                // this command.
                mHandlerTypeOverride = handlerTypeOverride ?? HandlerType.Standard;
                mWriteToLog = writeToLog;
            }

            internal ICommand CreateReactiveCommand(Action<object> execute, bool canExecute)
            {
                // The constant is folded into the WhenAnyValue selector, so only ExecuteActive
                // changes re-evaluate it.
                return ReactiveCommand.Create<object>(x => ExecuteWrapper(() => execute(x)),
                    this.WhenAnyValue(x => x.ExecuteActive, ea => !ea & canExecute));
            }

            internal ICommand CreateReactiveCommand(Action<object> execute, IObservable<bool> canExecute)
            {
                // ToProperty subscribes to the caller's observable and raises change notifications
                // for CanExecute. It is assigned before the WhenAnyValue below reads CanExecute,
                // so the first read sees the real value rather than the null fallback.
                mCanExecute = canExecute.ToProperty(this, x => x.CanExecute);
                return ReactiveCommand.Create<object>(x => ExecuteWrapper(() => execute(x)),
                    this.WhenAnyValue(x => x.CanExecute, x => x.ExecuteActive, (ce, ea) => ce && !ea));
            }

            /// <summary>
            /// Reads false until the helper exists, so a command built from an observable starts
            /// disabled rather than enabled.
            /// </summary>
            private bool CanExecute => mCanExecute?.Value ?? false;

            private void ExecuteWrapper(Action execute)
            {
                // When the caller is already on the UI thread the work runs at once; otherwise it
                // is queued and this method returns before the action runs.
                if (Dispatcher.UIThread.CheckAccess())
                {
                    DoWork();
                }
                else
                {
                    Dispatcher.UIThread.Post(DoWork);
                }

                void DoWork()
                {
                    // Drops a second invocation that arrives while a run is still active, such as
                    // a queued post from a double press.
                    if (ExecuteActive)
                    {
                        return;
                    }

                    if (mWriteToLog)
                    {
                        Common.Log.Write($"User Input: {mLocation}");
                    }

                    // Set before the action starts so the canExecute observable turns false for
                    // the whole run.
                    ExecuteActive = true;
                    mErrorHandlerFactory.Invoke(() =>
                    {
                        try
                        {
                            execute();
                        }
                        finally
                        {
                            // Inside finally, the flag is cleared even when execute throws.
                            // Posting it queues the reset and its change notification on the UI
                            // thread, whatever thread the action ends on.
                            Dispatcher.UIThread.Post(() => ExecuteActive = false);
                        }
                    }, mLocation, mHandlerTypeOverride);
                }
            }

            private bool ExecuteActive
            {
                get => mExecuteActive;

                // RaiseAndSetIfChanged notifies only on a real change, which is what both
                // WhenAnyValue pipelines react to.
                set => this.RaiseAndSetIfChanged(ref mExecuteActive, value);
            }
        }

        public void RefreshCommandCanExecute()
        {
            // not implemented
        }
    }
}
