using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Contains fields needed to add a new tool pair to an existing device, or merely to replace the existing Tool (ToolType) or Master (ToolMaster)
    /// associated with the device.
    /// Not all fields must have a value. The exact set of tool/master objects that MUST be provided is situation dependent.
    /// </summary>
    [DataContract]
    public class WcfDeviceUpdate
    {
        [DataMember]
        public WcfDevice Device { get; set; }

        [DataMember]
        public WcfTool Tool { get; set; }

        [DataMember]
        public WcfMasterTool MasterTool { get; set; }
        [DataMember]
        public WcfDefaultTool DefaultTool { get; set; }

        [DataMember]
        public int? ParentLocationId { get; set; }

        /// <summary>
        /// Logs only the parts that are set, and an explicit message when none are, so an empty
        /// update is never logged as a blank line.
        /// </summary>
        public string LogInfo()
        {
            var sb = new StringBuilder();
            if (Device != null) sb.Append(Device.LogInfo());
            if (Tool != null) sb.Append(Tool.LogInfo());
            if (MasterTool != null) sb.Append(MasterTool.LogInfo());
            if (DefaultTool != null) sb.Append(DefaultTool.LogInfo());
            if (ParentLocationId != null) sb.Append($"{nameof(ParentLocationId)} : {ParentLocationId}; ");
            if (sb.Length == 0) sb.Append($"All update items were null");
            return sb.ToString();
        }
    }
}
