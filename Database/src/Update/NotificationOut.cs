using ToolControlSystem.Enums;

namespace Database.Update
{
    /// <summary>
    /// One recipient of a status notification, as NotificationsDb.GetRecipientsForEvent finds
    /// it: the rule's source location and target, and where to send it.
    /// </summary>
    public class NotificationOut
    {
        public int SourceId { get; set; }
        public int? DestEmployeeId { get; set; }
        public int? DestGroupId { get; set; }
        public string EmailAddress { get; set; }
        public NotificationTextCarriers Carrier { get; set; }
        public string CellPhone { get; set; }
        public bool SendEmail { get; set; }
    }
}
