using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A tagged bag that dropped-off tools travel in (a row of the TrackingBags table), with the
    /// tools in process that are in it (null when none).
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfTrackingBag : ILoggable, ITagLookupResult
    {
        public WcfTrackingBag(int id)
        {
            Id = id;
        }

        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string Tag { get; set; }

        [DataMember]
        public List<WcfToolInProcess> ToolsInProcess { get; set; }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Id)} = {Id}; ");
            sb.Append("Tag = " + Tag + "; ");
            if (ToolsInProcess != null)
            {
                sb.Append($"{nameof(ToolsInProcess)} count {ToolsInProcess.Count}; ");
            }
            return sb.ToString();
        }
    }
}
