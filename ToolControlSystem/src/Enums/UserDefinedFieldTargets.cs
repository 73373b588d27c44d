/*
 * Only two targets: every alias is MasterTool or Tool, and Location counts as Tool.
 */
namespace ToolControlSystem.Enums
{
    public enum UserDefinedFieldTargets
    {
        MasterTool,
        Tool,

        Master = MasterTool,
        MasterToolList = MasterTool,
        MasterTools = MasterTool,
        Parts = MasterTool,
        Location = Tool,
        ToolList = Tool
    }
}
