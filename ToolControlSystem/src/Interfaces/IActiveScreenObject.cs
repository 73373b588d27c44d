/*
 * Joins the screen object and active object contracts and adds no members.
 */
namespace ToolControlSystem.Interfaces
{
    public interface IActiveScreenObject : IScreenObject, IActiveObject
    {
    }
}
