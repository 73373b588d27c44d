/*
 * Kinds of tool event an audit covers; None is the zero default.
 */
using System.ComponentModel;

namespace ToolControlSystem.Enums
{
    [TypeConverter(typeof(LocalizedEnumConverter))]
    public enum AuditToolTypes
    {
        None,
        Alerted,
        Issued,
        Maintenanced,
        MasterTool,
        Statused
    }
}
