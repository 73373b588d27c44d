using System;
using System.Runtime.Serialization;

namespace ToolControlService.LegacyWebService {
    /// <summary>
    /// Legacy wire contract for an issued tool: ParentId is the work location and ChildId the
    /// generic sub-location it is issued to.
    /// </summary>
    [DataContract]
    public class AtcIssuedTool : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public int ToolId { get; set; }

        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public int? ParentId { get; set; }

        [DataMember]
        public int? ChildId { get; set; }

        [DataMember]
        public string WorkOrder { get; set; }

        [DataMember]
        public DateTime DateIssued { get; set; }

        [DataMember]
        public int EmployeeId { get; set; }

        public string LogInfo() {
            return $"ToolId = {ToolId}; SerialNumber = {SerialNumber}; ParentId = {ParentId}; ChildId = {ChildId}; WorkOrder = {WorkOrder}; DateIssued = {DateIssued}; EmployeeId = {EmployeeId}; ";
        }
    }
}
