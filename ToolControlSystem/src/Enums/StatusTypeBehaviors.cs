/*
 * How a status type behaves; ManagedOoB is an alias of ManagedOutOfBox.
 */
namespace ToolControlSystem.Enums
{
    public enum StatusTypeBehaviors
    {
        Normal,
        Alert,
        Error,
        GableOnly,
        Hidden,
        ManagedOutOfBox,
        Warning,

        ManagedOoB = ManagedOutOfBox
    }
}
