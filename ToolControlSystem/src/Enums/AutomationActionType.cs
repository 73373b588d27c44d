/*
 * Kinds of action an automation can perform; AdditionalStatusAddition is the default.
 */
namespace ToolControlSystem.Enums
{
    public enum AutomationActionType
    {
        AdditionalStatusAddition,
        AssignEmployee,
        ImmediateMaintenance,
        StatusClear,
        UnassignEmployees
    }
}
