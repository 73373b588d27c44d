/*
 * Kinds of object a hot link can point at.
 */
namespace ToolControlSystem.Enums
{
    public enum HotLinkObjectTypes
    {
        Employee,
        EmployeeSignature,
        Location,
        MasterTool,
        PartNumber,
        Tool,
        ToolMaintenance
    }
}
