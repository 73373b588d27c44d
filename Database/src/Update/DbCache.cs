using System;
using System.Collections.Generic;

namespace Database.Update
{
    /// <summary>
    /// Reads an item by key once and keeps it, so repeated lookups of the same key run no query.
    /// A key that is not found is kept as null.
    /// </summary>
    public class DbCache<T_GET, T_PK>
    {
        private readonly Func<T_PK, T_GET> mGetter;
        private readonly Dictionary<T_PK, T_GET> mItems = new Dictionary<T_PK, T_GET>();

        public DbCache(Func<T_PK, T_GET> getter)
        {
            mGetter = getter;
        }

        public T_GET Get(T_PK key)
        {
            if (!mItems.TryGetValue(key, out var item))
            {
                item = mGetter(key);
                mItems[key] = item;
            }
            return item;
        }
    }
}
