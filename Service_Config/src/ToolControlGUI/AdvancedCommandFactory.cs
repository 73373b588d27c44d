/*
 * Creates AdvancedCommand instances whose can-execute test reads one to four properties of a
 * sender object and passes them to a selector. Each public Create overload compiles its property
 * expressions once and wraps them in a closure that reads the current values on every query. It
 * then hands that closure to the private Create, which attaches the execute delegate, the shared
 * error handler factory, the condition location and the handler type. RefreshCommandCanExecute
 * passes the request on to ThreadHelper.
 */
using System;
using System.Linq.Expressions;
using System.Windows.Input;
using GuiShared;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;

namespace ToolControlGUI
{
    /// <summary>
    /// Builds AdvancedCommands for the shared view models. The can-execute properties are read
    /// each time WPF queries the command.
    /// </summary>
    public class AdvancedCommandFactory : ICommandFactory
    {
        /// <summary>
        /// Shared by every command this factory creates; each AdvancedCommand receives it together
        /// with its own condition location.
        /// </summary>
        private readonly IErrorHandlerFactory mErrorHandlerFactory;

        public AdvancedCommandFactory(IErrorHandlerFactory errorHandlerFactory)
        {
            mErrorHandlerFactory = errorHandlerFactory;
        }

        /// <summary>
        /// Compile runs once per command here, not on each can-execute query; the closure holds a
        /// reference to canExecuteSender for as long as the command lives.
        /// </summary>
        public ICommand Create<TSender, T1>(Action<object> execute, TSender canExecuteSender, Expression<Func<TSender, T1>> canExecuteProperty1, Func<T1, bool> canExecuteSelector, ConditionLocations location, HandlerType? handlerTypeOverride = HandlerType.Standard, bool writeToLog = true)
            where TSender : class
        {
            var p1 = canExecuteProperty1.Compile();
            // Example: if the property expression reads an int count and the selector is n => n >
            // 0, each query reads the count at that moment, and a count of zero gives false.
            return Create(execute, x => canExecuteSelector(p1(canExecuteSender)), location, handlerTypeOverride, writeToLog);
        }

        public ICommand Create<TSender, T1, T2>(Action<object> execute, TSender canExecuteSender, Expression<Func<TSender, T1>> canExecuteProperty1, Expression<Func<TSender, T2>> canExecuteProperty2, Func<T1, T2, bool> canExecuteSelector, ConditionLocations location, HandlerType? handlerTypeOverride = HandlerType.Standard, bool writeToLog = true)
            where TSender : class
        {
            var p1 = canExecuteProperty1.Compile();
            var p2 = canExecuteProperty2.Compile();
            // Both properties are read fresh each time, in order; the command parameter x is
            // ignored by all these closures.
            return Create(execute, x => canExecuteSelector(p1(canExecuteSender), p2(canExecuteSender)), location, handlerTypeOverride, writeToLog);
        }

        public ICommand Create<TSender, T1, T2, T3>(Action<object> execute, TSender canExecuteSender, Expression<Func<TSender, T1>> canExecuteProperty1, Expression<Func<TSender, T2>> canExecuteProperty2, Expression<Func<TSender, T3>> canExecuteProperty3, Func<T1, T2, T3, bool> canExecuteSelector, ConditionLocations location, HandlerType? handlerTypeOverride = HandlerType.Standard, bool writeToLog = true)
            where TSender : class
        {
            var p1 = canExecuteProperty1.Compile();
            var p2 = canExecuteProperty2.Compile();
            var p3 = canExecuteProperty3.Compile();
            return Create(execute, x => canExecuteSelector(p1(canExecuteSender), p2(canExecuteSender), p3(canExecuteSender)), location, handlerTypeOverride, writeToLog);
        }

        public ICommand Create<TSender, T1, T2, T3, T4>(Action<object> execute, TSender canExecuteSender, Expression<Func<TSender, T1>> canExecuteProperty1, Expression<Func<TSender, T2>> canExecuteProperty2, Expression<Func<TSender, T3>> canExecuteProperty3, Expression<Func<TSender, T4>> canExecuteProperty4, Func<T1, T2, T3, T4, bool> canExecuteSelector, ConditionLocations location, HandlerType? handlerTypeOverride = HandlerType.Standard, bool writeToLog = true)
            where TSender : class
        {
            var p1 = canExecuteProperty1.Compile();
            var p2 = canExecuteProperty2.Compile();
            var p3 = canExecuteProperty3.Compile();
            var p4 = canExecuteProperty4.Compile();
            return Create(execute, x => canExecuteSelector(p1(canExecuteSender), p2(canExecuteSender), p3(canExecuteSender), p4(canExecuteSender)), location, handlerTypeOverride, writeToLog);
        }

        /// <summary>
        /// The fixed canExecute value is captured once, so changing the answer later needs a new
        /// command.
        /// </summary>
        public ICommand Create(Action<object> execute, ConditionLocations location, HandlerType? handlerTypeOverride = HandlerType.Standard, bool writeToLog = true, bool canExecute = true)
        {
            return Create(execute, x => canExecute, location, handlerTypeOverride, writeToLog);
        }

        public void RefreshCommandCanExecute()
        {
            ThreadHelper.RefreshCommandCanExecute();
        }

        private ICommand Create(Action<object> execute, Func<object, bool> canExecute, ConditionLocations location, HandlerType? handlerTypeOverride, bool writeToLog)
        {
            // A null handlerTypeOverride falls back to Standard; the public overloads already
            // default to Standard, so only an explicit null reaches this fallback.
            return new AdvancedCommand(mErrorHandlerFactory, location, handlerTypeOverride ?? HandlerType.Standard, writeToLog)
            {
                ExecuteDelegate = execute,
                CanExecuteDelegate = canExecute
            };
        }
    }
}
