/*
 * A generic writer contract that deletes one item of type T.
 */
namespace ToolControlSystem.Interfaces
{
    public interface IDbDelete<T>
    {
        void Delete(T item);
    }
}
