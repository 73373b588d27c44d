/*
 * Kinds of automation condition: ConditionalAND and ConditionalOR sit among the id-list and status
 * conditions.
 */
namespace ToolControlSystem.Enums
{
    public enum AutomationConditionalType
    {
        CategoryIds,
        ConditionalAND,
        ConditionalOR,
        CurrentStatusIds,
        EmployeeIds,
        MasterToolIds,
        NotCurrentStatusIds,
        OverdueMaintenanceTypeIds,
        ToolIdSpecific
    }
}
