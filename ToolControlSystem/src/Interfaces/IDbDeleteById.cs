/*
 * A writer contract that deletes one item given by its integer id.
 */
namespace ToolControlSystem.Interfaces
{
    public interface IDbDeleteById
    {
        void Delete(int id);
    }
}
