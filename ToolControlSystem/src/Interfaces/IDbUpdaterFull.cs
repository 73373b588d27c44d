namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// A database writer that adds and updates items.
    /// </summary>
    public interface IDbUpdaterFull<T> : IDbUpdater<T>
    {
        void Update(T item);
    }
}
