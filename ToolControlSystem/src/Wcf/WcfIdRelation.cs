using System;
using System.Runtime.Serialization;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A row of a link table that joins two ids, e.g. a tool and an employee it is assigned to.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfIdRelation : ILoggable
    {
        [DataMember]
        public int Id1 { get; set; }

        [DataMember]
        public int Id2 { get; set; }

        public string LogInfo()
        {
            return $"{nameof(Id1)} = {Id1}; {nameof(Id2)} = {Id2}; ";
        }
    }
}
