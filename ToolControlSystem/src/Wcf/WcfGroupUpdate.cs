using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A group with its member employees and the profiles it has at locations. A null list is left
    /// as it is.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfGroupUpdate : ILoggable
    {
        [DataMember]
        public WcfGroup Group { get; set; }

        /// <summary>
        /// Ids of the member employees.
        /// </summary>
        [DataMember]
        public List<int> Employees { get; set; }

        /// <summary>
        /// Profile (ProfileID) and location (TargetID) pairs.
        /// </summary>
        [DataMember]
        public List<WcfProfileRelation> LocationProfiles { get; set; }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append("Group = " + Group?.LogInfo() + "; ");
            if (Employees != null)
            {
                sb.Append($"{nameof(Employees)} = {string.Join(",", Employees)}; ");
            }
            if (LocationProfiles != null)
            {
                foreach (var relation in LocationProfiles)
                {
                    sb.Append(relation?.LogInfo());
                }
            }
            return sb.ToString();
        }
    }
}
