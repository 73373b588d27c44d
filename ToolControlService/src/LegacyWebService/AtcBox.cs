/*
 * Defines a WCF data contract that describes one box and its settings, as exchanged by the legacy
 * web service. Only the properties marked DataMember are serialized. ExtensionData lets the
 * serializer keep members it does not recognize, so they survive a read-modify-write round trip.
 */
using System;
using System.Runtime.Serialization;
using Database.Update;
using ToolControlOperations;
using ToolControlSystem.Wcf;

namespace ToolControlService.LegacyWebService {
    [DataContract]
    public class AtcBox : IExtensibleDataObject {
        /// <summary>
        /// DataContractSerializer fills this with any incoming members this contract lacks, and
        /// writes them back out when the object is serialized again.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public string BoxId { get; set; }

        [DataMember]
        public string BoxName { get; set; }

        [DataMember]
        public string AuditImages { get; set; }

        [DataMember]
        public bool DualAudit { get; set; }

        [DataMember]
        public bool NotYourToolPrompt { get; set; }

        [DataMember]
        public double AutoLogoutTime { get; set; }

        [DataMember]
        public bool AutoLogoutEnabled { get; set; }

        [DataMember]
        public bool CompleteOpens { get; set; }

        [DataMember]
        public string Language { get; set; }

        [DataMember]
        public bool WorkOrderEntryEnabled { get; set; }

        [DataMember]
        public int EmployeeId { get; set; }

        [DataMember]
        public DateTime InspectionDate { get; set; }

        [DataMember]
        public string Notes { get; set; }

        [DataMember]
        public bool SecondLookKitVerify { get; set; }

        [DataMember]
        public int AudioAlertLevel { get; set; }

        [DataMember]
        public int ImageQuality { get; set; }
    }    
}
