/*
 * Serializable event log record for the legacy web service contract, holding plain data contract
 * properties and no logic.
 */
using System;
using System.Runtime.Serialization;

namespace ToolControlService.LegacyWebService {
    /// <summary>
    /// Legacy wire contract for an event log entry: ParentId is the destination location and
    /// ChildId the generic sub-location.
    /// </summary>
    [DataContract]
    public class AtcLogEvent : IExtensibleDataObject {
        /// <summary>
        /// Holds the members the serializer does not recognize, so they are kept when a record is
        /// read and written back.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public int EventId { get; set; }

        [DataMember]
        public DateTime EventTime { get; set; }

        [DataMember]
        public int ActionId { get; set; }

        /// <summary>
        /// These ids are nullable, so an event can leave out the tool, the employee, the locations,
        /// the drawer or the affected employee.
        /// </summary>
        [DataMember]
        public int? ToolId { get; set; }

        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public int? EmployeeId { get; set; }

        [DataMember]
        public int? ParentId { get; set; }

        [DataMember]
        public int? ChildId { get; set; }

        [DataMember]
        public int? Drawer { get; set; }

        [DataMember]
        public int? AffectedEmployeeId { get; set; }

        [DataMember]
        public string WorkOrder { get; set; }

        /// <summary>
        /// Free text; nothing here parses or checks it.
        /// </summary>
        [DataMember]
        public string Data { get; set; }
    }
}
