/*
 * Carries one tool's data as a WCF data contract for the legacy web service, nesting user-defined
 * fields and issued-tool data. LogInfo renders the whole tool as a single log line. ExtensionData
 * keeps members unknown to this contract across a serialization round trip.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Database.Update;
using ToolControlOperations;
using ToolControlSystem.Wcf;

namespace ToolControlService.LegacyWebService {
    [DataContract]
    public class AtcTool : IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public int ToolId { get; set; }

        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public string ToolName { get; set; }

        [DataMember]
        public string PartNumber { get; set; }

        [DataMember]
        public int Drawer { get; set; }

        [DataMember]
        public int[] StatusIds { get; set; }
        
        [DataMember]
        public bool VerificationRequired { get; set; }

        [DataMember]
        public DateTime? CalibrationDueDate { get; set; }

        [DataMember]
        public DateTime? InspectionDueDate { get; set; }

        [DataMember]
        public bool ToolHasAlias { get; set; }

        [DataMember]
        public AtcUserDefinedField[] UserDefinedFields { get; set; }

        [DataMember]
        public AtcIssuedTool IssuedToolData { get; set; } 

        [DataMember]
        public bool Deactivated { get; set; } 

        [DataMember]
        public string Tag { get; set; }

        /// <summary>
        /// Builds "Name = value; " pairs in a fixed order. The plain string properties are appended
        /// even when null, and then contribute nothing after the equals sign. The array, the two
        /// dates and IssuedToolData are left out entirely when null. For ToolId 7 and Drawer 3 the
        /// text begins "ToolId = 7; SerialNumber = " and later holds "Drawer = 3; ".
        /// </summary>
        public string LogInfo() {

            StringBuilder b = new StringBuilder();
            b.Append(string.Format("{0} = {1}; ", "ToolId", ToolId));
            b.Append("SerialNumber = " + SerialNumber + "; ");
            b.Append("ToolName = " + ToolName + "; ");
            b.Append("PartNumber = " + PartNumber + "; ");
            b.Append(string.Format("{0} = {1}; ", "Drawer", Drawer));
            if (StatusIds != null) {
                b.Append("StatusIds = " + string.Join(", ", StatusIds) + "; ");
            }
            
            b.Append(string.Format("{0} = {1}; ", "VerificationRequired", VerificationRequired));
            if (CalibrationDueDate != null) {
                b.Append(string.Format("{0} = {1}; ", "CalibrationDueDate", CalibrationDueDate.Value));
            }
            if (InspectionDueDate != null) {
                b.Append(string.Format("{0} = {1}; ", "InspectionDueDate", InspectionDueDate.Value));
            }

            b.Append(string.Format("{0} = {1}; ", "ToolHasAlias", ToolHasAlias));

            // Each field is written through AtcUserDefinedField.ToString, giving for example
            // "Label:Size, Value:10; ".
            if (UserDefinedFields != null) {
                foreach (AtcUserDefinedField tu in UserDefinedFields) {
                    b.Append(tu.ToString() + "; ");
                }
            }
            if (IssuedToolData != null) {
                // The nested text is appended as returned, with no label of its own ahead of it.
                b.Append(IssuedToolData.LogInfo());
            }                        

            b.Append(string.Format("{0} = {1}; ", "Deactivated", Deactivated));
            b.Append("Tag = " + Tag + "; ");
            return b.ToString();
        }
    }
}
