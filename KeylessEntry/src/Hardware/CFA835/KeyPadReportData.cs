/*
 * Keypad event codes in which each key's release code is its press code plus six, for example Up
 * is 1 and 7.
 */
namespace KeylessEntry.Hardware.CFA835;

internal enum KeyPadReportData
{
    UpPressed = 1,
    DownPressed = 2,
    LeftPressed = 3,
    RightPressed = 4,
    EnterPressed = 5,
    ExitPressed = 6,
    UpReleased = 7,
    /// <summary>
    /// Shares value 7 with UpReleased, so an Enum name lookup for 7 may return either name.
    /// </summary>
    KeyReleased = UpReleased,
    DownReleased = 8,
    LeftReleased = 9,
    RightReleased = 10,
    EnterReleased = 11,
    ExitReleased = 12
}
