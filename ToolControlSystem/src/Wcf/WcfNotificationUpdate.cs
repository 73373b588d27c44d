using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A variant of Notification used in updates that doesn't mark the id as a primary key.
    /// </summary>
    [Serializable, DataContract]
    public class WcfNotificationUpdate : ILoggable
    {
        /// <summary>
        /// The foreign key to the Location table for the location that is the source of the notification.
        /// </summary>
        [DataMember]
        public int SourceLocationId { get; set; }

        /// <summary>
        /// Either the primary key to the Employees table for the Employee who wants to be notified, or null if the notification is for a group.
        /// </summary>
        [DataMember]
        public int? DestEmployeeId { get; set; }

        /// <summary>
        /// Either the primary key to the NotificationGroups table for the group that is to be notified, or null if the notification is for a specific employee.
        /// </summary>
        [DataMember]
        public int? DestGroupId { get; set; }

        /// <summary>
        /// The ID of the status the destination should be informed about.
        /// </summary>
        [DataMember]
        public int? StatusId { get; set; }

        /// <summary>
        /// True to always tell the destination about all text status changes 
        /// that occur at this location; false to use the TextEvents array as filter.
        /// </summary>
        [DataMember]
        public bool TextAllStatuses { get; set; }

        /// <summary>
        /// True to always tell the destination about all email status changes 
        /// that occur at this location; false to use the EmailEvents array as filter.
        /// </summary>
        [DataMember]
        public bool EmailAllStatuses { get; set; }

        /// <summary>
        /// True to tell the destination to contact anyone who is online about any tools 
        /// that occur in the list of TextEvents; false to tell the destination to stop doing that.
        /// </summary>
        [DataMember]
        public bool TextAlerts { get; set; }

        /// <summary>
        /// True to email the destination about any tools 
        /// that occur in the list of EmailEvents; false to tell the destination to stop doing that.
        /// </summary>
        [DataMember]
        public bool EmailAlerts { get; set; }

        /// <summary>
        /// The events (e.g. "failed", "completed") the destination wants to be texted about.
        /// </summary>
        [DataMember]
        public ToolStatuses[] TextEvents { get; set; }

        /// <summary>
        /// The events (e.g. "failed", "completed") the destination wants to be emailed about.
        /// </summary>
        [DataMember]
        public ToolStatuses[] EmailEvents { get; set; }

        /// <summary>
        /// True to delete the notification setting, false to update it.
        /// </summary>
        [DataMember]
        public bool Delete { get; set; }

        /// <summary>
        /// Writes key information into a string for purposes of the activity log.
        /// </summary>
        /// <returns></returns>
        public string LogInfo()
        {
            // Only the IDs that are set get written, so a group notification shows DestGroupId and
            // no DestEmployeeId; the flags are always written, even when false.
            var info = new StringBuilder();
            info.Append($"{nameof(SourceLocationId)} = {SourceLocationId}; ");
            if (DestEmployeeId != null) info.Append($"{nameof(DestEmployeeId)} = {DestEmployeeId.Value}; ");
            if (DestGroupId != null) info.Append($"{nameof(DestGroupId)} = {DestGroupId.Value}; ");
            if (StatusId != null) info.Append($"{nameof(StatusId)} = {StatusId.Value}; ");
            info.Append($"{nameof(TextAllStatuses)} = {TextAllStatuses}; ");
            info.Append($"{nameof(EmailAllStatuses)} = {EmailAllStatuses}; ");
            info.Append($"{nameof(TextAlerts)} = {TextAlerts}; ");
            info.Append($"{nameof(EmailAlerts)} = {EmailAlerts}; ");
            // The events are joined by enum name, for example "Failed, Completed"; a null array
            // leaves the entry out, while an empty array writes the name with nothing after it.
            if (TextEvents != null) info.Append($"{nameof(TextEvents)} = {string.Join(", ", TextEvents)}; ");
            if (EmailEvents != null) info.Append($"{nameof(EmailEvents)} = {string.Join(", ", EmailEvents)}; ");
            return info.ToString();
        }
    }
}
