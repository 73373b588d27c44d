namespace ToolControlSystem.Enums
{
    /// <summary>
    /// Status type ids the service sets on a device's own tool.
    /// </summary>
    public static class StatusId
    {
        /// <summary>
        /// The device is not connected to the service; the device reads the same status to tell
        /// whether it is connected.
        /// </summary>
        public const int Offline = (int)ToolStatuses.MissingDevice;
    }
}
