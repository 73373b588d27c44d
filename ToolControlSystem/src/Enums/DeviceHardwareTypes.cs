/*
 * Device hardware, mostly as hardware and emulator pairs; GetGuiTypeFromDeviceHardwareType maps
 * each pair to one GuiTypes value, and Undefined to None.
 */
using System.ComponentModel;

namespace ToolControlSystem.Enums
{
    [TypeConverter(typeof(LocalizedEnumConverter))]
    public enum DeviceHardwareTypes
    {
        Undefined,
        ToolCrib,
        ToolboxHardware,
        ToolboxEmulator,
        RfidHardware,
        RfidEmulator,
        LockerHubHardware,
        LockerHubEmulator,
        PortalHardware,
        PortalEmulator,
        KeylessEntryHardware,
        KeylessEntryEmulator,
        RotaryTambourHardware,
        RotaryTambourEmulator,
        KeylessEntryRefrigerator,

        /// <summary>
        /// KeylessEntry is an alias of KeylessEntryHardware.
        /// </summary>
        KeylessEntry = KeylessEntryHardware
    }
}
