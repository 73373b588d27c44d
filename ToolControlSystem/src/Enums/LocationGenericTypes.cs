/*
 * Flags; All is Join | Deactivated, which has the value 3.
 */
using System;

namespace ToolControlSystem.Enums
{
    [Flags]
    public enum LocationGenericTypes
    {
        None = 0,
        Join = 1,
        Deactivated = 2,
        All = Join | Deactivated
    }
}
