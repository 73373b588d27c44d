/*
 * Names the numeric codes of the commands the LCD module accepts; ILcdHardware takes these as the
 * command key of IGenericCommandProvider.
 */
namespace KeylessEntry.Hardware.CFA835;

public enum CFA835Commands
{
    Ping = 0,
    GetModuleInfo = 1,
    WriteUserFlash = 2,
    ReadUserFlash = 3,
    StoreCurrentAsBootState = 4,
    Restart = 5,
    ClearDisplay = 6,
    SpecialCharBitmaps = 9,
    DisplayCursorPos = 11,
    CursorStyle = 12,
    Contrast = 13,
    Backlights = 14,
    KeyboardReporting = 23,
    ReadKeypadPolled = 24,
    WriteTextToDisplay = 31,
    ReadTextFromDisplay = 32,
    GpioPinLevels = 34,
    GpioPinLevelsSubCmd = 37,
    CustomFonts = 38,
    MicroSdFileOps = 39,
    DisplayGraphicOptions = 40,
    VideoPlaybackControl = 41,
    /// <summary>
    /// These four are declared out of numeric order, filling gaps between 24 and 41.
    /// </summary>
    Atx = 28,
    Watchdog = 29,
    InterfaceOptions = 33,
    InterfaceBridge = 36,
    /// <summary>
    /// Only member at or above 64; 128 equals CFA835Results.Report.
    /// </summary>
    KeypadReport = 128
}
