/*
 * Lock-out setting for issued tools; Disabled is the zero default.
 */
using System.ComponentModel;

namespace ToolControlSystem.Enums
{
    [TypeConverter(typeof(IssuedToolLockOutModeLocalizedEnumConverter))]
    public enum IssuedToolLockOutMode
    {
        Disabled,
        Enabled
    }
}
