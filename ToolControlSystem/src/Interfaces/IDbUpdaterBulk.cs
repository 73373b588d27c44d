using System.Collections.Generic;

namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// A database writer that adds a list of items at once.
    /// </summary>
    public interface IDbUpdaterBulk<T>
    {
        void Add(List<T> items);
    }
}
