namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// First byte of a camera datagram. The cameras also report their system mode with the
    /// SystemModes value as this byte.
    /// </summary>
    public enum CameraCommands
    {
        RequestMode = 0x40,
        /// <summary>
        /// All drawers closed; DrawerClosed + n reports drawer n opened.
        /// </summary>
        DrawerClosed = 0x50,

        /// <summary>
        /// A whole PC-link frame (2-byte command, 4-byte length, payload) sent on by a camera.
        /// </summary>
        HardwareCommand_SetCameraPowerState = (int)HardwareCommands.SetCameraPowerState,

        // Camera reports the board hands to the PC unchanged.
        CameraHealth = (int)HardwareCommands.CameraHealth,
        BadDrawerScanFault = (int)HardwareCommands.BadDrawerScanFault,
    }
}
