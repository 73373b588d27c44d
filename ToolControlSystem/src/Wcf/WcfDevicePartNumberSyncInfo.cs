using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Used to pass info needed to create a DefaultTool on a device or service.
    /// Typically, these will have DefaultTool, Tool (ie, part-number), and Master.
    /// It can be that all three are null -- this represents a "delete" (tombstone) operation.
    /// 
    /// Not all three are passed together. The full DefaultTool+Master will be passed when the Master does
    /// not yet exist where the new DefaultTool is being created. Otherwise, only the Tool and the DefaultTool will
    /// be passed as a new DefaultTool.
    /// </summary>
    [DataContract]
    [Serializable]
    public class WcfDevicePartNumberSyncInfo
    {
        /// <summary>
        /// Indicates a device-local DefaultTool that needs creation or (for delete) removal.
        /// Typically must be moved rather than created for devices, since any DefaultTool added by the device
        /// will be a tombstone in the service.
        /// </summary>
        [DataMember]
        public WcfDefaultTool DeviceDefaultTool { get; set; }

        /// <summary>
        /// Indicates a service-remote DefaultTool that needs creation or (for delete) removal.
        /// If the SERVICE has the same DefaultTool, this field will be included. If the DefaultTool
        /// being added already exists on the SERVICE as a tombstone, this will be null, with
        /// the pairing instead being SentFromDevice / DroppedOnService
        /// </summary>
        [DataMember]
        public WcfDefaultTool ServiceDefaultTool { get; set; }

        /// <summary>
        /// If these fields are populated, it indicates that a new Master was also created.
        /// Otherwise, we might just be pushing a new DefaultTool based on an existing master.
        /// This is sent TO the service/device, with its callback method having the same signature.
        /// </summary>
        [DataMember]
        public WcfMasterToolUpdate MasterToolUpdate { get; set; }

        /// <summary>
        /// Any of the three parts may be null; all three null is the delete case, logged as three
        /// blank entries.
        /// </summary>
        public string LogInfo()
        {
            var sb = new StringBuilder();
                sb.AppendLine($"{nameof(DeviceDefaultTool)} = " + DeviceDefaultTool?.LogInfo() + "; ");
                sb.AppendLine($"{nameof(ServiceDefaultTool)} = " + ServiceDefaultTool?.LogInfo() + "; ");
                sb.AppendLine($"{nameof(MasterToolUpdate)} = " + MasterToolUpdate?.LogInfo() + "; ");
            return sb.ToString();
        }
    }
}
