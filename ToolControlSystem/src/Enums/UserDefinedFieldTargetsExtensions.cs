using ToolControlSystem.LocalizedText;

namespace ToolControlSystem.Enums
{
    public static class UserDefinedFieldTargetsExtensions
    {
        /// <summary>
        /// The name users know the target by: master tools are shown as part numbers.
        /// </summary>
        public static string GetUserFacingObjectTypeName(this UserDefinedFieldTargets target) =>
            target == UserDefinedFieldTargets.MasterTool ? GUIStrings.PartNumber : GUIStrings.Tool;
    }
}
