/*
 * Flags for the devices, and the tools at them, that a status type applies to: bits 1 to 32 are
 * devices and 64 to 2048 their tools. The aliases reuse these bits, so LockerHub also covers the
 * rotary tambour.
 */
using System;

namespace ToolControlSystem.Enums
{
    [Flags]
    public enum StatusTypeSupportedDevices
    {
        None = 0,
        Toolbox = 1,
        Locker = 2,
        ToolCrib = 4,
        LockerHub = 8,
        Portal = 16,
        KeylessEntrySystems = 32,
        Toolbox_Tool = 64,
        Locker_Tool = 128,
        ToolCrib_Tool = 256,
        LockerHub_Tool = 512,
        LockerHub_ToolDropOff = 1024,
        Portal_Tool = 2048,

        RfidLocker = Locker,
        LockerHub_RotaryTambour = LockerHub,
        KeylessEntry = KeylessEntrySystems,
        ToolboxTool = Toolbox_Tool,
        RfidLockerTool = Locker_Tool,
        ToolCribTool = ToolCrib_Tool,
        LockerHub_RotaryTambourTool = LockerHub_Tool,
        PortalTool = Portal_Tool
    }
}
