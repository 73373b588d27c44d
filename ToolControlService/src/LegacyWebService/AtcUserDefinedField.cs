/*
 * Holds one label/value pair attached to a tool as a WCF data contract; ToString renders it as
 * "Label:<label>, Value:<value>" for the tool's log text.
 */
using System.Runtime.Serialization;
using Database.Update;
using ToolControlOperations;
using ToolControlSystem.Wcf;

namespace ToolControlService.LegacyWebService
{
    [DataContract]
    public class AtcUserDefinedField :IExtensibleDataObject {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string UserDefinedLabel { get; set; }

        [DataMember]
        public string UserDefinedValue { get; set; }

        public override string ToString() {
            return "Label:" + UserDefinedLabel + ", Value:" + UserDefinedValue;
        }
    }
}
