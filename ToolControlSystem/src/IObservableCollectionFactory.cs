/*
 * Creates observable range collections, empty or seeded from a list, optionally with an action
 * that receives the collection after a read-only modification.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Common;
using ToolControlSystem.Wcf;
using System.ServiceModel;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem
{
    public interface IObservableCollectionFactory
    {
        /// <summary>
        /// A call with no arguments binds here, since C# prefers the overload that omits no
        /// optional parameters.
        /// </summary>
        ObservableCollectionRangeBase<T> Create<T>();
        ObservableCollectionRangeBase<T> Create<T>(Action<ICollection<T>> postModifyReadOnlyAction = null);
        ObservableCollectionRangeBase<T> Create<T>(
            List<T> collection,
            Action<ICollection<T>> postModifyReadOnlyAction = null);
    }
}
