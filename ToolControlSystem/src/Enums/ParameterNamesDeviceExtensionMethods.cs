/*
 * Classifies device parameters by two fixed properties, whether a parameter is backed up and
 * whether it is a printer setting, with no shared state between the methods and no required call
 * order. Both switches list the same twenty-eight parameters, split differently, and throw
 * NotImplementedException without a message for anything else. A new parameter therefore has to be
 * added to both switches, or the first call that meets it throws.
 */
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
        /// Twelve parameters answer true and sixteen false; the false group includes the service
        /// connection paths, join tokens and credentials, serial number, MAC addresses and the lock
        /// and shutdown flags.
        /// </summary>
        public static bool IsBackedUp( this ParameterNamesDevice parameter )
        {
            switch ( parameter )
            {
                case ParameterNamesDevice.LockDelayCount:
                case ParameterNamesDevice.UnlockDelayCount:
                case ParameterNamesDevice.RFIDDiagnosticTag:
                // Both printer parameters are backed up, so every parameter IsPrinter accepts is
                // also accepted here.
                case ParameterNamesDevice.PrinterLabel:
                case ParameterNamesDevice.PrinterReceipt:
                case ParameterNamesDevice.RFIDReadTimeMilliSecs:
                case ParameterNamesDevice.SecondaryBadgeReaderDeviceID:
                case ParameterNamesDevice.RFIDReaderConfig:
                case ParameterNamesDevice.CameraRgbLock:
                case ParameterNamesDevice.SecurityCamerasEnabled:
                case ParameterNamesDevice.HasLockerHub:
                case ParameterNamesDevice.ForceWindowsPiNetworkSetup:
                    return true;

                // HardwareConfig and RechargeableHardwareConfig are excluded while
                // RFIDReaderConfig is included, so membership cannot be inferred from a Config
                // suffix and each case has to be read.
                case ParameterNamesDevice.Locked:
                case ParameterNamesDevice.ProperShutdown:
                case ParameterNamesDevice.ServiceConnectionComputerName:
                case ParameterNamesDevice.ServiceConnectionHttpsServicePath:
                case ParameterNamesDevice.ServiceConnectionHttpsStreamingPath:
                case ParameterNamesDevice.RechargeableHardwareConfig:
                case ParameterNamesDevice.SerialNumber:
                case ParameterNamesDevice.FileSyncTimeStamp:
                case ParameterNamesDevice.HardwareConfig:
                case ParameterNamesDevice.ServiceLockoutFailedAttempts:
                case ParameterNamesDevice.LastEmployeeAccessName:
                case ParameterNamesDevice.ResumeJoinServiceCredentialType:
                case ParameterNamesDevice.ResumeJoinServiceToken2:
                case ParameterNamesDevice.InitialServiceConnectionCompleted:
                case ParameterNamesDevice.DeviceTokenString:
                case ParameterNamesDevice.MacAddresses:
                    return false;

                // An unlisted parameter throws rather than defaulting to not backed up, so a
                // missing case is noticed instead of silently answering false.
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Only PrinterLabel and PrinterReceipt answer true; the remaining twenty-six listed
        /// parameters answer false.
        /// </summary>
        public static bool IsPrinter( this ParameterNamesDevice parameter )
        {
            switch ( parameter )
            {
                case ParameterNamesDevice.PrinterLabel:
                case ParameterNamesDevice.PrinterReceipt:
                    return true;

                case ParameterNamesDevice.Locked:
                case ParameterNamesDevice.ProperShutdown:
                case ParameterNamesDevice.ServiceConnectionComputerName:
                case ParameterNamesDevice.ServiceConnectionHttpsServicePath:
                case ParameterNamesDevice.ServiceConnectionHttpsStreamingPath:
                case ParameterNamesDevice.LockDelayCount:
                case ParameterNamesDevice.RechargeableHardwareConfig:
                case ParameterNamesDevice.SerialNumber:
                case ParameterNamesDevice.UnlockDelayCount:
                case ParameterNamesDevice.FileSyncTimeStamp:
                case ParameterNamesDevice.HardwareConfig:
                case ParameterNamesDevice.RFIDDiagnosticTag:
                case ParameterNamesDevice.ServiceLockoutFailedAttempts:
                case ParameterNamesDevice.LastEmployeeAccessName:
                case ParameterNamesDevice.ResumeJoinServiceCredentialType:
                case ParameterNamesDevice.ResumeJoinServiceToken2:
                case ParameterNamesDevice.RFIDReadTimeMilliSecs:
                case ParameterNamesDevice.SecondaryBadgeReaderDeviceID:
                case ParameterNamesDevice.RFIDReaderConfig:
                case ParameterNamesDevice.InitialServiceConnectionCompleted:
                case ParameterNamesDevice.CameraRgbLock:
                case ParameterNamesDevice.SecurityCamerasEnabled:
                case ParameterNamesDevice.DeviceTokenString:
                case ParameterNamesDevice.HasLockerHub:
                case ParameterNamesDevice.MacAddresses:
                case ParameterNamesDevice.ForceWindowsPiNetworkSetup:
                    return false;

                // A parameter added to IsBackedUp but not to this switch throws only here, so the
                // two lists have to be kept in step by hand.
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
