using ToolControlSystem.Enums;

namespace ToolControlSystem
{
    /// <summary>
    /// Immutable description of one cabinet model; all values are fixed at construction.
    /// </summary>
    public class DeviceInfo
    {
        public string DefaultPartNumber { get; }
        public string DefaultDescription { get; }
        public LocationTypes Type { get; }
        public BatteryControlConfig BatteryConfig { get; }
        /// <summary>
        /// Defaults to 0 when omitted, meaning no cameras.
        /// </summary>
        public int NumCameras { get; }
        public HardwareVersionTypes HardwareVersion { get; }
        /// <summary>
        /// Defaults to false, a physical device.
        /// </summary>
        public bool IsEmulator { get; }

        public DeviceInfo(
            string partnumber,
            string description,
            LocationTypes type,
            BatteryControlConfig batteryConfiguration,
            HardwareVersionTypes hardwareVersion,
            int numCameras = 0,
            bool isEmulator = false)
        {
            DefaultPartNumber = partnumber;
            DefaultDescription = description;
            Type = type;
            BatteryConfig = batteryConfiguration;
            NumCameras = numCameras;
            HardwareVersion = hardwareVersion;
            IsEmulator = isEmulator;
        }

        /// <summary>
        /// Represents the different hardware versions of a device
        /// </summary>
        public enum HardwareVersionTypes
        {
            /// <summary>
            /// Stored by ordinal, so inserting members in the middle shifts later values; append
            /// new generations at the end.
            /// </summary>
            Gen1,

            Hybrid_Gen1_Gen2,

            Gen2,

            /// <summary>
            /// R3 Hardware
            /// </summary>
            Gen3,

            /// <summary>
            /// R4 Hardware
            /// </summary>
            Gen3b,

            /// <summary>
            /// R5 Hardware
            /// </summary>
            Gen4,

            /// <summary>
            /// Autocrib
            /// </summary>
            Autocrib,

            /// <summary>
            /// No electrical communication hardware exists, backup GPIO controls hardware.
            /// </summary>
            NoHardware,

            /// <summary>
            /// Raspberry Pi board configuration
            /// </summary>
            PiBoard
        }
    }
}
