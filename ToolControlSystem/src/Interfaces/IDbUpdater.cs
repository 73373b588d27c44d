namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// A database writer that adds one item.
    /// </summary>
    public interface IDbUpdater<T>
    {
        void Add(T item);
    }
}
