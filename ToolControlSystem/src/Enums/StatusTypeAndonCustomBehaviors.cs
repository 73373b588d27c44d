/*
 * Andon light display for a status: solid or blinking, solid by default.
 */
namespace ToolControlSystem.Enums
{
    public enum StatusTypeAndonCustomBehaviors
    {
        Solid,
        Blinking
    }
}
