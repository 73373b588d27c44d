namespace ToolControlSystem.Enums
{
    public static class ToolStatusesExtensions
    {
        /// <summary>
        /// The statuses a kit parent gets from the state of its children.
        /// </summary>
        public static bool IsKitStatus(this ToolStatuses status) =>
            status is ToolStatuses.ParentTemplateMismatch or
                ToolStatuses.ToolBelowMinKitQtyAvailable or
                ToolStatuses.ToolOrChildIssued;

        /// <summary>
        /// Statuses that belong to the pocket a tool sits in; they end when the tool leaves it.
        /// </summary>
        public static bool IsLockedWithPocket(this ToolStatuses status) =>
            status is ToolStatuses.WrongTool or ToolStatuses.UnlockedWithKey;

        /// <summary>
        /// The steps of the drop-off, pick-up and delivery process; a tool holds at most one.
        /// </summary>
        public static bool IsToolProcessStatus(this ToolStatuses status) =>
            status is ToolStatuses.DroppedOff or
                ToolStatuses.InTransit or
                ToolStatuses.WaitingToBeReceived or
                ToolStatuses.Confirmed;

        /// <summary>
        /// Device connection statuses that come and go with the link to the service; their
        /// notifications wait for the device's status detail, so a set and a clear cancel out.
        /// </summary>
        public static bool IsDelayedNotificationType(this ToolStatuses status) =>
            status is ToolStatuses.Locked or
                ToolStatuses.CommunicationError or
                ToolStatuses.NoServiceConnection or
                ToolStatuses.MissingDevice;
    }
}
