using System;
using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A tool's maintenance record with the master maintenance and maintenance type it belongs to.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfToolMaintenanceDisplay
    {
        [DataMember]
        public WcfToolMaintenance ToolMaintenance { get; set; }

        [DataMember]
        public WcfMasterMaintenance MasterMaintenance { get; set; }

        [DataMember]
        public WcfMaintenanceType Type { get; set; }
    }
}
