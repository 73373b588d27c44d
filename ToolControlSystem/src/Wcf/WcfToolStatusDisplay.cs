using System;
using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A status of a tool with its status type and the employee who applied it (null when none).
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfToolStatusDisplay
    {
        [DataMember]
        public WcfToolStatus ToolStatus { get; set; }

        [DataMember]
        public WcfStatusType StatusType { get; set; }

        [DataMember]
        public WcfEmployee Employee { get; set; }
    }
}
