/*
 * Flags; Tambour is zero, meaning neither single flag is set.
 */
using System;

namespace ToolControlSystem.Enums
{
    [Flags]
    public enum TambourImageModes
    {
        Tambour = 0,
        BeforeSingle = 1,
        AfterSingle = 2
    }
}
