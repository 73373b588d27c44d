/*
 * Names the error numbers 1 through 24 that the module can return; there is no member for 0, so
 * the default value has no name.
 */
namespace KeylessEntry.Hardware.CFA835;

internal enum CFA835ErrorCodes
{
    UnknownError = 1,

    UnknownCommand = 2,

    InvalidCommandLengthOptions = 3,

    WritingFlashMemFailed = 4,

    ReadingFlashMemFailed = 5,

    CfaFbscabNotPresentAtIndex = 6,

    CfaFbscabDidNotReplyToReg = 7,

    MicroSdNotInsertedOrBad = 8,

    MicroSdNotFormatted = 9,

    MicroSdFileNotFoundOrOpened = 10,

    MicroSdUnknownError = 11,

    MicroSdFileCouldNotBeRead = 12,

    MicroSdCountNotBeWritten = 13,

    FileHeaderInvalid = 14,

    MicroSdFileAlreadyOpen = 15,

    MicroSdFileOperationFailed = 16,

    MicroSdFileHasNotBeenOpened = 17,

    GfxStreamAlreadyStarted = 18,

    GfxStreamOutOfLcdBounds = 19,

    VideoIsNotOpenInSlot = 20,

    GfxStreamTimedOut = 21,

    GpioNotSetForAtxUse = 22,

    InterfaceNotEnabled = 23,

    /// <summary>
    /// Values run from 1 to 24 without gaps, so any number above 24 has no name.
    /// </summary>
    InterfaceNotAvailable = 24
}
