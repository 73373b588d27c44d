/*
 * Classifies GuiTypes values and derives them from location and hardware types. HasDeviceDb builds
 * on DoesGuiTypeSoftwareControlOS, so adding a program there also gives it a device database. Both
 * mapping methods fall back to GuiTypes.None for any value they do not list, including members
 * added to those enums later, so a new location or hardware type needs its own case here to get a
 * program.
 */
namespace ToolControlSystem.Enums
{
    public static class GuiTypesExtensions
    {
        /// <summary>
        /// Device programs that own their machine (kiosk style, full screen, updating and
        /// restarting it); the desktop programs and the tool crib do not.
        /// </summary>
        public static bool DoesGuiTypeSoftwareControlOS(this GuiTypes guiType) =>
            guiType is GuiTypes.Device or
                GuiTypes.LockerHub or
                GuiTypes.Portal or
                GuiTypes.RotaryTambour or
                GuiTypes.KeylessEntry;

        /// <summary>
        /// Only the locker hub and portal screens are portrait; every other value, None included,
        /// returns false.
        /// </summary>
        public static bool DisplayIsPortraitMode(this GuiTypes guiType) =>
            guiType is GuiTypes.LockerHub or GuiTypes.Portal;

        /// <summary>
        /// Every device program keeps its own database; the admin programs and the service use the
        /// service database.
        /// </summary>
        public static bool HasDeviceDb(this GuiTypes guiType) =>
            guiType.DoesGuiTypeSoftwareControlOS() || guiType == GuiTypes.ToolCrib;

        /// <summary>
        /// True only for AdminClient; ServiceConfig and every other value return false.
        /// </summary>
        public static bool SupportsAutoAdminLoginPrompt(this GuiTypes guiType) => guiType == GuiTypes.AdminClient;

        /// <summary>
        /// None for a location that is not a device.
        /// </summary>
        public static GuiTypes GetGuiTypeFromLocationType(this LocationTypes locationType)
        {
            // OpticalToolBox and RfidCabinet share the generic Device program, so
            // LocationTypes.RfidCabinet gives GuiTypes.Device.
            switch (locationType)
            {
                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                    return GuiTypes.Device;
                case LocationTypes.ToolCrib:
                    return GuiTypes.ToolCrib;
                case LocationTypes.LockerHub:
                    return GuiTypes.LockerHub;
                case LocationTypes.Portal:
                    return GuiTypes.Portal;
                case LocationTypes.KeylessEntry:
                    return GuiTypes.KeylessEntry;
                case LocationTypes.RotaryTambour:
                    return GuiTypes.RotaryTambour;
                default:
                    return GuiTypes.None;
            }
        }

        /// <summary>
        /// Hardware and emulator variants map to the same program, so the result never depends on
        /// whether a device is emulated; the keyless entry refrigerator also runs the keyless entry
        /// program.
        /// </summary>
        public static GuiTypes GetGuiTypeFromDeviceHardwareType(this DeviceHardwareTypes hardwareType)
        {
            switch (hardwareType)
            {
                case DeviceHardwareTypes.ToolCrib:
                    return GuiTypes.ToolCrib;
                case DeviceHardwareTypes.ToolboxHardware:
                case DeviceHardwareTypes.ToolboxEmulator:
                case DeviceHardwareTypes.RfidHardware:
                case DeviceHardwareTypes.RfidEmulator:
                    return GuiTypes.Device;
                case DeviceHardwareTypes.LockerHubHardware:
                case DeviceHardwareTypes.LockerHubEmulator:
                    return GuiTypes.LockerHub;
                case DeviceHardwareTypes.PortalHardware:
                case DeviceHardwareTypes.PortalEmulator:
                    return GuiTypes.Portal;
                case DeviceHardwareTypes.KeylessEntryHardware:
                case DeviceHardwareTypes.KeylessEntryEmulator:
                case DeviceHardwareTypes.KeylessEntryRefrigerator:
                    return GuiTypes.KeylessEntry;
                case DeviceHardwareTypes.RotaryTambourHardware:
                case DeviceHardwareTypes.RotaryTambourEmulator:
                    return GuiTypes.RotaryTambour;
                // Undefined and any unlisted hardware type give None.
                default:
                    return GuiTypes.None;
            }
        }
    }
}
