namespace ToolControlSystem.Enums
{
    public static class FileTypesExtensions
    {
        /// <summary>
        /// The files a device keeps a copy of at the service: its parameters, and the drawer
        /// contents of a toolbox.
        /// </summary>
        public static bool IsBackedUpFromDevice(this FileTypes type, DeviceHardwareTypes hardwareType) =>
            type == FileTypes.DEVICE_PARAMETERS ||
            (type == FileTypes.DEVICE_DRAWER_CONTENTS &&
             hardwareType is DeviceHardwareTypes.ToolboxHardware or DeviceHardwareTypes.ToolboxEmulator);

        /// <summary>
        /// One file per drawer, TypeIndex being the drawer number.
        /// </summary>
        public static bool IsDrawerIndexed(this FileTypes type) => type == FileTypes.DEVICE_DRAWER_CONTENTS;

        public static bool IsValidSoftwareUpdateType(this FileTypes type) =>
            type is FileTypes.ToolUsageSoftwarePackage or
                FileTypes.ToolUsageSoftwarePackageLocalUser or
                FileTypes.ToolUsageDeviceSoftwarePackage or
                FileTypes.ToolCribSoftwarePackage or
                FileTypes.KioskSoftwarePackage or
                FileTypes.PortalSoftwarePackage or
                FileTypes.KeylessEntrySoftwarePackage;

        /// <summary>
        /// Packages installed with msiexec; the keyless entry package is staged as a pending file
        /// instead.
        /// </summary>
        public static bool IsWindowsInstallerSoftwareUpdateType(this FileTypes type) =>
            type.IsValidSoftwareUpdateType() && type != FileTypes.KeylessEntrySoftwarePackage;
    }
}
