/*
 * Builds ObservableCollectionRange instances behind IObservableCollectionFactory, so callers get
 * collections that route their changes through the WPF UI thread.
 */
using System;
using System.Collections.Generic;
using ToolControlSystem;

namespace ToolControlGUI
{
    public class ObservableCollectionRangeFactory : IObservableCollectionFactory
    {
        /// <summary>
        /// A call with no arguments binds here, because C# prefers the overload that needs no
        /// omitted optional arguments.
        /// </summary>
        public ObservableCollectionRangeBase<T> Create<T>() => new ObservableCollectionRange<T>();

        public ObservableCollectionRangeBase<T> Create<T>(Action<ICollection<T>> postModifyReadOnlyAction = null) => new ObservableCollectionRange<T>(postModifyReadOnlyAction);

        public ObservableCollectionRangeBase<T> Create<T>(List<T> collection, Action<ICollection<T>> postModifyReadOnlyAction = null) => new ObservableCollectionRange<T>(collection, postModifyReadOnlyAction);
    }
}
