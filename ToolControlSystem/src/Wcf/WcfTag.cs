/*
 * Holds a tag string with the id of what it belongs to, and logs the five values on one line.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A tag (a row of the Tags table) and the one thing it belongs to: a tool, location, master
    /// tool or tracking bag.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfTag : ILoggable
    {
        /// <summary>
        /// Stores the five values exactly as passed; the caller gives the owner's id and null for
        /// the other three ids.
        /// </summary>
        public WcfTag(string tag, int? toolId, int? locationId, int? masterToolId, int? trackingId)
        {
            Tag = tag;
            ToolId = toolId;
            LocationId = locationId;
            MasterToolID = masterToolId;
            TrackingID = trackingId;
        }

        [DataMember]
        public string Tag { get; set; }

        [DataMember]
        public int? ToolId { get; set; }

        [DataMember]
        public int? LocationId { get; set; }

        [DataMember]
        public int? MasterToolID { get; set; }

        [DataMember]
        public int? TrackingID { get; set; }

        /// <summary>
        /// Null ids interpolate as empty, so a tool tag 12 logs "ToolId = 12; LocationId = ;
        /// MasterToolID = ; TrackingID = ; ".
        /// </summary>
        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append("Tag = " + Tag + "; ");
            sb.Append($"{nameof(ToolId)} = {ToolId}; ");
            sb.Append($"{nameof(LocationId)} = {LocationId}; ");
            sb.Append($"{nameof(MasterToolID)} = {MasterToolID}; ");
            sb.Append($"{nameof(TrackingID)} = {TrackingID}; ");
            return sb.ToString();
        }
    }
}
