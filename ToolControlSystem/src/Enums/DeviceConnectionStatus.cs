namespace ToolControlSystem.Enums
{
    /// <summary>
    /// Values a device check-in carries as its data id about the device's own connection. They are
    /// negative so that they never equal a status type id, which a status check-in carries there.
    /// </summary>
    public enum DeviceConnectionStatus
    {
        DownLoadComplete = -1
    }
}
