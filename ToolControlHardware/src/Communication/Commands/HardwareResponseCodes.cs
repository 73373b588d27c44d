namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// Result code in byte 1 of a ResponseCmd payload. Board names first, then the names the PC
    /// side uses for the same codes.
    /// </summary>
    public enum HardwareResponseCodes
    {
        Success = 0x00,
        BadCommand = 0x01,
        BadData = 0x02,
        NotSupported = 0x03,
        Busy = 0x04,
        NonBootMode = 0x05,
        HandlerCreateFailed = 0x06,
        StateChangeFailure = 0x07,
        LockFailed = 0x08,
        UnlockFailed = 0x09,
        MotorFailedToStop = 0x0A,
        CameraFault = 0x0B,
        CameraSleepFailed = 0x0C,
        SwitchSleepFailed = 0x0D,
        SwitchWakeFailed = 0x0E,
        Nack = 0x0F,
        SHUTTLE_POORLY_POSITIONED_OR_BELT_JAM = 0x10,
        LIFT_POORLY_POSITIONED_OR_BELT_JAM = 0x11,
        CANNOT_MOVE_WITH_SHUTTLE_LOCKED = 0x12,

        OK = Success,
        Command = Success,
        ClosedOBSensor = LockFailed,
        OpenedOBSensor = UnlockFailed,
    }
}
