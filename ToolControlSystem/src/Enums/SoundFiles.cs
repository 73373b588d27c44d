/*
 * Sounds the program can play, shown through LocalizedEnumConverter; None is the zero default.
 * _12_0Tone has a leading underscore because a C# identifier cannot begin with a digit.
 */
using System.ComponentModel;

namespace ToolControlSystem.Enums
{
    [TypeConverter(typeof(LocalizedEnumConverter))]
    public enum SoundFiles
    {
        None,
        _12_0Tone,
        AccessDenied,
        AudioFeedback1,
        AudioFeedback2,
        BADGE_ACCESS_DENIED,
        ContactTechnicalSupport,
        Denied2,
        Error,
        LogIn,
        LogOut,
        PluggedInBattery,
        PoweredByBattery,
        RemoveACPowerNow,
        ScanBadgeOfPrimaryAuditor,
        SoftwareUpdatePending,
        SystemRestarting,
        SystemShuttingDown,
        UnplugAC,
        UpdatingSoftware,
        WarnerHalfDoorOpenNag,
        Welcome
    }
}
