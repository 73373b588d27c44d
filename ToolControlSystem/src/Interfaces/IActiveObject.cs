/*
 * Exposes one read-only flag saying whether an object is deactivated.
 */
namespace ToolControlSystem.Interfaces
{
    public interface IActiveObject
    {
        bool Deactivated { get; }
    }
}
