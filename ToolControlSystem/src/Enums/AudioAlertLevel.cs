/*
 * Audio alert setting, shown through LocalizedEnumConverter; Off is the zero default.
 */
using System.ComponentModel;

namespace ToolControlSystem.Enums
{
    [TypeConverter(typeof(LocalizedEnumConverter))]
    public enum AudioAlertLevel
    {
        Off,
        On,
        EscalateUntilMyAction
    }
}
