using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Who is told about tool statuses at a location (a row of the Notifications table): an
    /// employee or a group, for one status or all of them, and how.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfNotification : ILoggable
    {
        [DataMember]
        public int SourceLocationId { get; set; }

        [DataMember]
        public int? DestEmployeeId { get; set; }

        [DataMember]
        public int? DestGroupId { get; set; }

        [DataMember]
        public int? StatusId { get; set; }

        [DataMember]
        public bool AllStatuses { get; set; }

        [DataMember]
        public bool Alerts { get; set; }

        [DataMember]
        public bool SendEmail { get; set; }

        [DataMember]
        public bool SendText { get; set; }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(SourceLocationId)} = {SourceLocationId}; ");
            sb.Append($"{nameof(DestEmployeeId)} = {DestEmployeeId}; ");
            sb.Append($"{nameof(DestGroupId)} = {DestGroupId}; ");
            sb.Append($"{nameof(StatusId)} = {StatusId}; ");
            sb.Append($"{nameof(AllStatuses)} = {AllStatuses}; ");
            sb.Append($"{nameof(Alerts)} = {Alerts}; ");
            sb.Append($"{nameof(SendEmail)} = {SendEmail}; ");
            sb.Append($"{nameof(SendText)} = {SendText}; ");
            return sb.ToString();
        }
    }
}
