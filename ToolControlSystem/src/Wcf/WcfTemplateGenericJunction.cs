using System;
using System.Runtime.Serialization;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A generic location offered by a location template, and whether a work order is asked for
    /// there.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfTemplateGenericJunction : ILoggable
    {
        public WcfTemplateGenericJunction(int genericId, bool workOrderEnabled)
        {
            GenericId = genericId;
            WorkOrderEnabled = workOrderEnabled;
        }

        [DataMember]
        public int GenericId { get; set; }

        [DataMember]
        public bool WorkOrderEnabled { get; set; }

        public string LogInfo()
        {
            return $"{nameof(GenericId)} = {GenericId}; {nameof(WorkOrderEnabled)} = {WorkOrderEnabled}; ";
        }
    }
}
