/*
 * Gives any implementing object an integer Id, read-only here.
 */
namespace ToolControlSystem.Interfaces
{
    public interface I_IdObject
    {
        int Id { get; }
    }
}
