/*
 * Carries one device's identity, software and host details as a data contract, with LogInfo giving
 * a one-line summary for logs.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    [DataContract]
    [Serializable]
    public class WcfDevice : ILoggable
    {
        [ExcludeFromUpdateTest]
        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public string SoftwareVersion { get; set; }

        [IsDbNullable]
        [DataMember]
        public DateTime? LastConnect { get; set; }

        [ExcludeFromUpdateTest]
        [DataMember]
        public int InventoryLocationId { get; set; }

        [ExcludeFromUpdateTest]
        [DataMember]
        public int? ToolId { get; set; }


        [DataMember]
        public int DetectionTolerance { get; set; }


        [DataMember]
        public string PcInfo { get; set; }


        [DataMember]
        public string OsVersion { get; set; }


        [DataMember]
        public string HwInfo { get; set; }


        /// <summary>
        /// The six core fields are always written, and a null LastConnect or ToolId renders as an
        /// empty value, e.g. "ToolId = ;". PcInfo, OsVersion and HwInfo appear only when non-empty,
        /// so a device that reports none of them logs just six pairs.
        /// </summary>
        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(SerialNumber)} = " + SerialNumber + "; ");
            sb.Append($"{nameof(SoftwareVersion)} = " + SoftwareVersion + "; ");
            sb.Append($"{nameof(LastConnect)} = {LastConnect}; ");
            sb.Append($"{nameof(InventoryLocationId)} = {InventoryLocationId}; ");
            sb.Append($"{nameof(ToolId)} = {ToolId}; ");
            sb.Append($"{nameof(DetectionTolerance)} = {DetectionTolerance}; ");
            if (!string.IsNullOrEmpty(PcInfo))
            {
                sb.Append($"{nameof(PcInfo)} = " + PcInfo + "; ");
            }
            if (!string.IsNullOrEmpty(OsVersion))
            {
                sb.Append($"{nameof(OsVersion)} = " + OsVersion + "; ");
            }
            if (!string.IsNullOrEmpty(HwInfo))
            {
                sb.Append($"{nameof(HwInfo)} = " + HwInfo + "; ");
            }
            return sb.ToString();
        }
    }
}
