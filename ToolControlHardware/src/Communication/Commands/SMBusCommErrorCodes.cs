namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// Second payload byte of a ReportErrorState SmBusCommError: the device that failed.
    /// </summary>
    public enum SMBusCommErrorCodes
    {
    }
}
