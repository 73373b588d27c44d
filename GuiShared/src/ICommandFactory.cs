/*
 * Declares factories for WPF ICommand objects. Each overload takes the execute delegate, a
 * ConditionLocations value for errors, an optional HandlerType, and writeToLog. The generic
 * overloads pair one to four property expressions on canExecuteSender with a selector that
 * receives those properties' values and returns whether the command can run. The nongeneric
 * overload takes a fixed canExecute flag instead.
 */
using System;
using System.Linq.Expressions;
using System.Windows.Input;
using ToolControlSystem.Enums;

namespace GuiShared
{
    /// <summary>
    /// Builds commands whose execution goes through the error handler factory. The generic forms
    /// take can-execute from one to four properties of canExecuteSender.
    /// </summary>
    public interface ICommandFactory
    {
        /// <summary>
        /// canExecuteProperty1 is an expression tree rather than a delegate, so an implementation
        /// can inspect which property it names as well as read its value.
        /// </summary>
        ICommand Create<TSender, T1>(Action<object> execute, TSender canExecuteSender, Expression<Func<TSender, T1>> canExecuteProperty1, Func<T1, bool> canExecuteSelector, ConditionLocations location, HandlerType? handlerTypeOverride = HandlerType.Standard, bool writeToLog = true)
            where TSender : class;

        ICommand Create<TSender, T1, T2>(Action<object> execute, TSender canExecuteSender, Expression<Func<TSender, T1>> canExecuteProperty1, Expression<Func<TSender, T2>> canExecuteProperty2, Func<T1, T2, bool> canExecuteSelector, ConditionLocations location, HandlerType? handlerTypeOverride = HandlerType.Standard, bool writeToLog = true)
            where TSender : class;

        ICommand Create<TSender, T1, T2, T3>(Action<object> execute, TSender canExecuteSender, Expression<Func<TSender, T1>> canExecuteProperty1, Expression<Func<TSender, T2>> canExecuteProperty2, Expression<Func<TSender, T3>> canExecuteProperty3, Func<T1, T2, T3, bool> canExecuteSelector, ConditionLocations location, HandlerType? handlerTypeOverride = HandlerType.Standard, bool writeToLog = true)
            where TSender : class;

        ICommand Create<TSender, T1, T2, T3, T4>(Action<object> execute, TSender canExecuteSender, Expression<Func<TSender, T1>> canExecuteProperty1, Expression<Func<TSender, T2>> canExecuteProperty2, Expression<Func<TSender, T3>> canExecuteProperty3, Expression<Func<TSender, T4>> canExecuteProperty4, Func<T1, T2, T3, T4, bool> canExecuteSelector, ConditionLocations location, HandlerType? handlerTypeOverride = HandlerType.Standard, bool writeToLog = true)
            where TSender : class;

        /// <summary>
        /// handlerTypeOverride is nullable, so callers may pass null; the default Standard equals
        /// DisplayOverlay.
        /// </summary>
        ICommand Create(Action<object> execute, ConditionLocations location, HandlerType? handlerTypeOverride = HandlerType.Standard, bool writeToLog = true, bool canExecute = true);

        void RefreshCommandCanExecute();
    }
}
