namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// Code byte of a camera health record.
    /// </summary>
    public enum CameraHealthCodes
    {
        PeakDrawerOpenSpeed = 0x01,
        PeakDrawerCloseSpeed = 0x02,
    }
}
