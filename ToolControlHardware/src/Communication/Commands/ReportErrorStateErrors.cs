/*
 * Codes for the first ReportErrorState payload byte.
 */
namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// First payload byte of ReportErrorState.
    /// </summary>
    public enum ReportErrorStateErrors
    {
        SmBusCommError = 0x01,
        MotorsSleeping = 0x02,
        MotorsRebooted = 0x03,
        MotorsDisabled = 0x04,
        BoxLockedEvent = 0x05,
        BoxUnlockedEvent = 0x06,

        /// <summary>
        /// Aliases share a value, so a received 0x05 matches both BoxLockedEvent and LockIsLocked.
        /// </summary>
        LockIsLocked = BoxLockedEvent,
        LockIsUnlocked = BoxUnlockedEvent,
    }
}
