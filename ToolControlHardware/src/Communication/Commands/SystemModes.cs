namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// Sent as one byte by SetSystemMode, and by the cameras to report the mode they are in, so
    /// values stay below 0x80 (the camera reply sets bit 7 for a pending mode).
    /// </summary>
    public enum SystemModes
    {
        Production = 1,
        Sleep = 2,
        Suspend = 3,
        Powerdown = 4,
        MaintenanceLocked = 5,
        MaintenanceUnlocked = 6,

        Lock = MaintenanceLocked,
        Unlock = MaintenanceUnlocked,
    }
}
