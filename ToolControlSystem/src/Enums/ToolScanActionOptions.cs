/*
 * Flags for actions a tool scan may trigger at the tool crib or locker hub.
 */
using System;

namespace ToolControlSystem.Enums
{
    [Flags]
    public enum ToolScanActionOptions
    {
        None = 0,
        ToolCrib_TransferTool = 1,
        LockerHub_ReturnTool = 2,
        LockerHub_IssueTool = 4,
        LockerHub_TransferTool = 8
    }
}
