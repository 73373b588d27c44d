/*
 * Carries the service-wide settings between service and clients, and renders them as one "Name =
 * value; " log line. The nested groups (authentication, SMTP, device lockout, badge scanner
 * format) each write their own log text, while the plain settings are nullable so that an update
 * can leave them out. LogInfo writes AllValid first and then the members in declaration order,
 * except that BadgeScannerFormat comes last and CardScannerConfig is logged through its string
 * form rather than its own LogInfo.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// The service-wide settings kept in the Parameters table. When AllValid is false a null
    /// member means "not part of this update".
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfServiceParameters : ILoggable
    {
        /// <summary>
        /// Every member holds a value (a full read rather than a partial update).
        /// </summary>
        [DataMember]
        public bool AllValid { get; set; }

        /// <summary>
        /// May be null; LogInfo then leaves the group out of the log line entirely instead of
        /// logging it as empty.
        /// </summary>
        [DataMember]
        public AuthenticationParameters AuthenticationParams { get; set; }

        [DataMember]
        public SmtpParameters SmtpParams { get; set; }

        [DataMember]
        public DeviceServiceLockoutParameters DeviceServiceParams { get; set; }

        [DataMember]
        public CardScannerConfig CardScannerConfig { get; set; }

        [DataMember]
        public string DeviceBanner { get; set; }

        [DataMember]
        public int? DeviceBannerFontSize { get; set; }

        [DataMember]
        public int? DeviceBatteryControlShutdownDelaySeconds { get; set; }

        /// <summary>
        /// Minutes after which an issued tool is past due.
        /// </summary>
        [DataMember]
        public int? IssuedToolsPastDueTimeLength { get; set; }

        [DataMember]
        public bool? MaintenanceDateLockout { get; set; }

        [DataMember]
        public bool? TrackingBagsAutoCreate { get; set; }

        [DataMember]
        public DateTime? SystemFileUpdateDate { get; set; }

        [DataMember]
        public string UserDefinedFieldTitleTool01 { get; set; }

        [DataMember]
        public string UserDefinedFieldTitleTool02 { get; set; }

        [DataMember]
        public int? WebServiceCalibrationMapId { get; set; }

        [DataMember]
        public int? WebServiceInspectionMapId { get; set; }

        [DataMember]
        public int? WebServiceVerificationMapId { get; set; }

        /// <summary>
        /// Unlike DeviceBanner and the field titles, these two strings carry
        /// ExcludeFromStringCleanup; keep the attribute on both when changing them, since anything
        /// that reads it handles them apart from the other strings.
        /// </summary>
        [DataMember]
        [ExcludeFromStringCleanup]
        public string ToolDisplayFormattingPrimary { get; set; }

        [DataMember]
        [ExcludeFromStringCleanup]
        public string ToolDisplayFormattingDetails { get; set; }

        [DataMember]
        public WcfBadgeScannerFormat BadgeScannerFormat { get; set; }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            // Always written, so every log line shows whether it came from a full read or from a
            // partial update.
            sb.Append($"{nameof(AllValid)} = {AllValid}; ");
            // Each nested group is checked for null because calling its LogInfo on null would
            // throw.
            if (AuthenticationParams != null)
            {
                sb.Append("AuthenticationParams = " + AuthenticationParams.LogInfo() + "; ");
            }
            if (SmtpParams != null)
            {
                sb.Append("SmtpParams = " + SmtpParams.LogInfo() + "; ");
            }
            if (DeviceServiceParams != null)
            {
                sb.Append("DeviceServiceParams = " + DeviceServiceParams.LogInfo() + "; ");
            }
            // Interpolated rather than passed to LogInfo, so this shows whatever the object's
            // string form is; null gives "CardScannerConfig = ; ".
            sb.Append($"{nameof(CardScannerConfig)} = {CardScannerConfig}; ");
            // Concatenating a null string yields an empty one, so an unset banner logs as
            // "DeviceBanner = ; " without throwing.
            sb.Append("DeviceBanner = " + DeviceBanner + "; ");
            // A null nullable value interpolates as empty, so settings left out of an update log
            // as blanks, e.g. "DeviceBannerFontSize = ; ".
            sb.Append($"{nameof(DeviceBannerFontSize)} = {DeviceBannerFontSize}; ");
            sb.Append($"{nameof(DeviceBatteryControlShutdownDelaySeconds)} = {DeviceBatteryControlShutdownDelaySeconds}; ");
            sb.Append($"{nameof(IssuedToolsPastDueTimeLength)} = {IssuedToolsPastDueTimeLength}; ");
            sb.Append($"{nameof(MaintenanceDateLockout)} = {MaintenanceDateLockout}; ");
            sb.Append($"{nameof(TrackingBagsAutoCreate)} = {TrackingBagsAutoCreate}; ");
            // Interpolation formats the date in the current culture, so the same value can read
            // differently on different machines.
            sb.Append($"{nameof(SystemFileUpdateDate)} = {SystemFileUpdateDate}; ");
            sb.Append("UserDefinedFieldTitleTool01 = " + UserDefinedFieldTitleTool01 + "; ");
            sb.Append("UserDefinedFieldTitleTool02 = " + UserDefinedFieldTitleTool02 + "; ");
            sb.Append($"{nameof(WebServiceCalibrationMapId)} = {WebServiceCalibrationMapId}; ");
            sb.Append($"{nameof(WebServiceInspectionMapId)} = {WebServiceInspectionMapId}; ");
            sb.Append($"{nameof(WebServiceVerificationMapId)} = {WebServiceVerificationMapId}; ");
            sb.Append("ToolDisplayFormattingPrimary = " + ToolDisplayFormattingPrimary + "; ");
            sb.Append("ToolDisplayFormattingDetails = " + ToolDisplayFormattingDetails + "; ");
            // Only written when set, after all the plain settings.
            if (BadgeScannerFormat != null)
            {
                sb.Append("BadgeScannerFormat = " + BadgeScannerFormat.LogInfo() + "; ");
            }
            return sb.ToString();
        }
    }
}
