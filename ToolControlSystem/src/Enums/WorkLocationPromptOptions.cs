/*
 * Localized list of when the work location prompt is shown, converted for display by the type
 * converter named on the enum.
 */
using System.ComponentModel;

namespace ToolControlSystem.Enums
{
    [TypeConverter(typeof(LocalizedEnumConverter))]
    public enum WorkLocationPromptOptions
    {
        AlwaysPrompt,
        AlwaysPromptLocalOnly,
        NeverPrompt,
        WhenAssigned,
        WhenAssignedLocalOnly
    }
}
