/*
 * Holds a device's runtime and configuration settings as a plain class with no data-contract
 * attributes. Besides the properties, it offers helpers for the two printer slots and LogInfo,
 * which builds a multi-line diagnostic summary. That summary reports only whether the join tokens
 * and the device token are set, never their text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// See file DeviceParameters.cs in Device.Logic.Common for the description of these fields
    /// </summary>
    public class WcfDeviceParameters
    {
        public string SerialNumber { get; set; }
        public DeviceHardwareTypes HardwareConfig { get; set; }

        public BatteryControlConfig RechargeableHardwareConfig { get; set; }
        public bool Locked { get; set; }
        public bool ProperShutdown { get; set; }
        public int? LoggedInEmployeeId { get; set; }
        public DateTime HeartbeatTime { get; set; }
        public DateTime? FileSyncTimeStamp { get; set; }
        public int ServiceLockoutFailedAttempts { get; set; }
        public string LastEmployeeAccessName { get; set; }
        public bool InitialServiceConnectionCompleted { get; set; }
        /// <summary>
        /// Starts as a new instance and must stay non-null, since LogInfo calls its LogInfo without
        /// a null check.
        /// </summary>
        public ServiceConnectionParameters ServiceConnectionParams { get; set; } = new ServiceConnectionParameters();
        public string MacAddresses { get; set; }
        public bool ZoomIDEnabled { get; set; }
        public string ResumeJoinServiceToken { get; set; }
        public int? ResumeJoinServiceCredentialType { get; set; }
        public string ResumeJoinServiceToken2 { get; set; }
        public int LockDelayCount { get; set; }
        public int UnlockDelayCount { get; set; }
        public string RfidDiagnosticTag { get; set; }
        public int RfidReadTimeMilliSecs { get; set; }
        public string RfidReaderConfig { get; set; }
        public bool SecurityCamerasEnabled { get; set; }
        public bool HasLockerHub { get; set; }
        /// <summary>
        /// May be null; LogInfo reads it with ?. and writes nothing after the label.
        /// </summary>
        public WcfServiceParameters ServiceParameters { get; set; }
        public NameId PrinterLabel { get; set; }
        public NameId PrinterReceipt { get; set; }
        public int? SecondaryBadgeReaderDeviceID { get; set; }
        public bool CameraRgbLock { get; set; }
        public string DeviceTokenString { get; set; }
        public bool ForceWindowsPiNetworkSetup { get; set; }

        public void ClearPrinters()
        {
            // Empties both printer slots, so GetPrinters afterwards returns an empty list.
            PrinterLabel = null;
            PrinterReceipt = null;
        }

        public List<NameId> GetPrinters()
        {
            // Lists the label printer before the receipt printer and drops unset ones; for
            // example, with only PrinterReceipt set the result has one item.
            return new List<NameId> { PrinterLabel, PrinterReceipt }.Where(p => p != null).ToList();
        }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            // The resume block is written only when a credential type is stored. Each token is
            // then reported only as present, and a token that is absent is skipped without a
            // message.
            if (ResumeJoinServiceCredentialType != null)
            {
                sb.Append("-- Resume join service entry detected -- ");
                sb.Append($"{nameof(ResumeJoinServiceCredentialType)} {ResumeJoinServiceCredentialType.Value}; ");
                if (ResumeJoinServiceToken != null)
                {
                    sb.Append($"ResumeJoinServiceToken is not null; ");
                }
                if (ResumeJoinServiceToken2 != null)
                {
                    sb.Append($"ResumeJoinServiceToken2 is not null; ");
                }
                // Ends the resume block with a line break so that the regular fields start on a
                // fresh line.
                sb.AppendLine();
            }

            if (!InitialServiceConnectionCompleted)
            {
                // Written on its own starred line only when false; a completed connection adds
                // nothing here.
                sb.AppendLine($"*** InitialServiceConnectionCompleted : FALSE ***");
            }
            
            sb.Append("SerialNumber = " + SerialNumber + "; ");
            sb.Append($"{nameof(HardwareConfig)} = {HardwareConfig}; ");
            sb.Append($"{nameof(Locked)} = {Locked}; ");
            sb.Append($"{nameof(ProperShutdown)} = {ProperShutdown}; ");
            sb.Append($"{nameof(HeartbeatTime)} = {HeartbeatTime}; ");
            // A null employee id logs as an empty value.
            sb.Append("LoggedInEmployeeId = " + (LoggedInEmployeeId == null ? string.Empty: LoggedInEmployeeId.Value.ToString()) + "; ");
            sb.Append("ServiceConnectionParams = " + ServiceConnectionParams.LogInfo() + "; ");
            if (FileSyncTimeStamp != null)
            {
                sb.Append($"{nameof(FileSyncTimeStamp)} = {FileSyncTimeStamp.Value}; ");
            }
            sb.Append($"LastEmployeeAccessName = " + LastEmployeeAccessName + "; ");
            sb.Append($"{nameof(LockDelayCount)} = {LockDelayCount}; ");
            sb.Append($"{nameof(RechargeableHardwareConfig)} = {RechargeableHardwareConfig}; ");
            sb.Append($"{nameof(RfidDiagnosticTag)} = " + RfidDiagnosticTag + "; ");
            sb.Append($"{nameof(ServiceLockoutFailedAttempts)} = {ServiceLockoutFailedAttempts}; ");
            sb.Append($"{nameof(UnlockDelayCount)} = {UnlockDelayCount}; ");
            // An unset printer logs as " / " with both parts empty.
            sb.Append($"{nameof(PrinterLabel)} = {PrinterLabel?.Id} / {PrinterLabel?.DisplayName}; ");
            sb.Append($"{nameof(PrinterReceipt)} = {PrinterReceipt?.Id} / {PrinterReceipt?.DisplayName}; ");
            if (SecondaryBadgeReaderDeviceID != null)
            {
                sb.Append($"{nameof(SecondaryBadgeReaderDeviceID)} = {SecondaryBadgeReaderDeviceID.Value}; ");
            }
            // From here on, most entries start with a newline, so the summary spans several lines.
            sb.Append($"\nServiceParameters = " + ServiceParameters?.LogInfo() + "; ");
            sb.Append($"\n{nameof(RfidReadTimeMilliSecs)} = {RfidReadTimeMilliSecs}; ");
            if (RfidReaderConfig != null)
            {
                sb.Append($"\n{nameof(RfidReaderConfig)} = " + RfidReaderConfig + "; ");
            }

            sb.Append($"\n{nameof(ZoomIDEnabled)} = {ZoomIDEnabled}; ");
            sb.Append($"\n{nameof(CameraRgbLock)} = {CameraRgbLock}; ");
            sb.Append($"\n{nameof(SecurityCamerasEnabled)} = {SecurityCamerasEnabled}; ");
            // Only the presence of the token is logged, as HAS VALUE or NULL.
            sb.Append($"\n{nameof(DeviceTokenString)} = " + (DeviceTokenString != null ? "HAS VALUE" : "NULL") + "; ");
            sb.Append($"\n{nameof(HasLockerHub)} = {HasLockerHub}; ");
            sb.Append($"\nMacAddresses = " + MacAddresses + "; ");
            sb.Append($"\n{nameof(ForceWindowsPiNetworkSetup)} = {ForceWindowsPiNetworkSetup}; ");
            
            return sb.ToString();
        }
    }
}
