using System;

using ToolControlSystem.LocalizedEnums;

namespace ToolControlSystem.Enums
{
    /// <summary>
    /// Extensions methods for the / <see cref="ParameterNamesDevice"/> enummeration.
    /// </summary>
    public static class ParameterNamesDeviceExtensionMethods
    {
        /// <summary>
        /// Tells whether a device parameter is included in the device backup. Both switches here
        /// throw for an unlisted ParameterNamesDevice member, so a new parameter must be added to
        /// each of them.
        /// </summary>
        public static bool IsBackedUp( this ParameterNamesDevice parameter )
        {
            switch ( parameter )
            {
                case ParameterNamesDevice.LockDelayCount:
                case ParameterNamesDevice.UnlockDelayCount:
                case ParameterNamesDevice.RfidDiagnosticTag:
                case ParameterNamesDevice.PrinterLabel:
                case ParameterNamesDevice.PrinterReceipt:
                case ParameterNamesDevice.RfidReadTimeMilliSecs:
                case ParameterNamesDevice.SecondaryBadgeReaderDeviceID:
                case ParameterNamesDevice.RfidReaderConfig:
                case ParameterNamesDevice.CameraRgbLock:
                case ParameterNamesDevice.SecurityCamerasEnabled:
                case ParameterNamesDevice.HasLockerHub:
                case ParameterNamesDevice.ForceWindowsPiNetworkSetup:
                    // Identity, connection, token and runtime state parameters, such as the serial
                    // number or MAC addresses, are left out of the backup.
                    return true;

                case ParameterNamesDevice.DeviceIsLocked:
                case ParameterNamesDevice.ProperShutdown:
                case ParameterNamesDevice.ServiceConnection:
                case ParameterNamesDevice.HttpsServicePathOverride:
                case ParameterNamesDevice.HttpsStreamingPathOverride:
                case ParameterNamesDevice.RechargeableHardwareConfig:
                case ParameterNamesDevice.SerialNumber:
                case ParameterNamesDevice.FileSyncTimeStamp:
                case ParameterNamesDevice.HardwareConfig:
                case ParameterNamesDevice.ServiceLockOutFailedAttempts:
                case ParameterNamesDevice.LastEmployeeAccessName:
                case ParameterNamesDevice.ResumeJoinServiceToken:
                case ParameterNamesDevice.ResumeJoinServiceToken2:
                case ParameterNamesDevice.InitialServiceConnectionCompleted:
                case ParameterNamesDevice.DTS:
                case ParameterNamesDevice.MacAddresses:
                    return false;

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Only the label and receipt printer parameters count as printers.
        /// </summary>
        public static bool IsPrinter( this ParameterNamesDevice parameter )
        {
            switch ( parameter )
            {
                case ParameterNamesDevice.PrinterLabel:
                case ParameterNamesDevice.PrinterReceipt:
                    return true;

                case ParameterNamesDevice.DeviceIsLocked:
                case ParameterNamesDevice.ProperShutdown:
                case ParameterNamesDevice.ServiceConnection:
                case ParameterNamesDevice.HttpsServicePathOverride:
                case ParameterNamesDevice.HttpsStreamingPathOverride:
                case ParameterNamesDevice.LockDelayCount:
                case ParameterNamesDevice.RechargeableHardwareConfig:
                case ParameterNamesDevice.SerialNumber:
                case ParameterNamesDevice.UnlockDelayCount:
                case ParameterNamesDevice.FileSyncTimeStamp:
                case ParameterNamesDevice.HardwareConfig:
                case ParameterNamesDevice.RfidDiagnosticTag:
                case ParameterNamesDevice.ServiceLockOutFailedAttempts:
                case ParameterNamesDevice.LastEmployeeAccessName:
                case ParameterNamesDevice.ResumeJoinServiceToken:
                case ParameterNamesDevice.ResumeJoinServiceToken2:
                case ParameterNamesDevice.RfidReadTimeMilliSecs:
                case ParameterNamesDevice.SecondaryBadgeReaderDeviceID:
                case ParameterNamesDevice.RfidReaderConfig:
                case ParameterNamesDevice.InitialServiceConnectionCompleted:
                case ParameterNamesDevice.CameraRgbLock:
                case ParameterNamesDevice.SecurityCamerasEnabled:
                case ParameterNamesDevice.DTS:
                case ParameterNamesDevice.HasLockerHub:
                case ParameterNamesDevice.MacAddresses:
                case ParameterNamesDevice.ForceWindowsPiNetworkSetup:
                    return false;

                default:
                    throw new NotImplementedException();
            }
        }
    }
}
