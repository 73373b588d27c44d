using System;

namespace ToolControlSystem
{
    /// <summary>
    /// Locked counting helpers for calls that would otherwise resolve to the base Count property.
    /// </summary>
    public static class ObservableCollectionRangeBaseExtensions
    {
        /// <summary>Calling this method by name is optional. It can be used if the compiler is confused between
        /// Count_Linq and ObservableCollection.Count when trying to call Count on one of these guys.</summary>
        public static int Count<T>(this ObservableCollectionRangeBase<T> collection) => collection.Count_Linq();

        /// <summary>Calling this method by name is optional. It can be used if the compiler is confused between
        /// Count_Linq and ObservableCollection.Count when trying to call Count on one of these guys.</summary>
        public static int Count<T>(this ObservableCollectionRangeBase<T> collection, Func<T, bool> predicate) =>
            collection.Count_Linq(predicate);
    }
}
