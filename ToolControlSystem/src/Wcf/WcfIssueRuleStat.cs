using System;
using System.Runtime.Serialization;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// For an employee, the quantity of the tools of one issue rule's category that count
    /// against the rule (issued, or assigned and not issued).
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfIssueRuleStat : ILoggable
    {
        [DataMember]
        public int CategoryId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public decimal Quantity { get; set; }

        public string LogInfo()
        {
            return $"{nameof(CategoryId)} = {CategoryId}; Name = " + Name + $"; {nameof(Quantity)} = {Quantity}; ";
        }
    }
}
