/*
 * Drives a touchscreen flow that sets the Linux system clock. A top menu offers four paths:
 * timezone, internet sync, a custom NTP server, or manual entry, each running sudo commands
 * through bash. Every action is wrapped in ExceptionDisplayHandler with TimeModePrompt as the
 * fallback, so a failure returns to the menu. Manual entry chains one keyboard prompt per field,
 * from year to minute, and grows a digit string that each step validates as a partial date.
 * ProcessComplete ends each path.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Common;
using GuiShared;
using GuiShared.ViewModels;
using KeylessEntry.ViewModels;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace KeylessEntry;

internal class TimeSetupManager_Linux : BaseEmbeddedInfoDisplayVM
{
    /// <summary>
    /// systemd-timesyncd config file. Active server lines start with NTP_SERVER_LABEL, and disabled
    /// ones start with '#'.
    /// </summary>
    private const string TIME_SYNC_FILE = "/etc/systemd/timesyncd.conf";
    private const string NTP_SERVER_LABEL = "NTP=";

    public TimeSetupManager_Linux(IDeviceInfoBase info, Action<object>? finishedCallback = null) : base(GUIStrings.TimeSetup, GUIStrings.PleaseWait, info, finishedCallback)
    {
        // On other platforms the finished callback is invoked with null before the exception, so
        // the caller still gets its completion signal.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            finishedCallback?.Invoke(default);
            throw new NotSupportedException($"OS {RuntimeInformation.OSDescription} not supported.");
        }
    }

    public override void Activate()
    {
        base.Activate();
        TimeModePrompt();
    }

    /// <summary>
    /// Menu that every cancel and failure path returns to.
    /// </summary>
    private void TimeModePrompt() => ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.TimeModePromptFail, Info, () => new DialogMultiButtonVM
    (
        Info,
        GUIStrings.Select,
        [
            new ScreenObjectSelectorDisplay(GUIStrings.TimezoneSetting, ChangeTimezone, Info),
            new ScreenObjectSelectorDisplay(GUIStrings.InternetSync, SetInternetTime, Info),
            new ScreenObjectSelectorDisplay(GUIStrings.NTPServer, SetNtpServer, Info),
            new ScreenObjectSelectorDisplay(GUIStrings.Manual, SetLocally, Info)
        ]
    ).Launch());

    /// <summary>
    /// Passes the whole script as one bash -c argument, so ';' can chain several commands.
    /// </summary>
    private static string ExecuteProcess_Bash(string bashScript)
    {
        return NetworkHelper.ExecuteProcess("bash", $"-c \"{bashScript}\"");
    }

    /// <summary>
    /// After the overlay is dismissed, a cancel reopens the menu and success ends the flow through
    /// OnFinished.
    /// </summary>
    private void ProcessComplete(bool wasCancelled = false)
    {
        new MessageOverlayVM(wasCancelled ? GUIStrings.Cancelled : GUIStrings.Finished, Info, () =>
        {
            if (wasCancelled)
                TimeModePrompt();
            else
                OnFinished();
        }
        ).Launch();
    }

    private void ChangeTimezone()
    {
        // Each pair holds the tz database name given to timedatectl and the label shown on its
        // button.
        List<(string timezone, string userDisplay)> timezoneChoices =
        [
            new ("America/New_York", "US/Eastern"),
            new ("America/Chicago", "US/Central"),
            new ("America/Denver", "US/Mountain"),
            new ("America/Los_Angeles", "US/Pacific"),
            new ("America/Anchorage", "US/Alaska"),
            new ("Pacific/Honolulu", "US/Hawaii"),
            new ("UTC", "Universal (UTC)"),
        ];

        ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.TimeZoneSetupFail, Info, () =>
        {
            List<ScreenObjectSelectorDisplay> menuChoices = [.. timezoneChoices.Select(tz => new ScreenObjectSelectorDisplay(tz.userDisplay, () => SetTimezone(tz.timezone), Info))];

            new DialogMultiButtonVM(Info, GUIStrings.Select, menuChoices, true, TimeModePrompt).Launch();
        }, TimeModePrompt);
    }

    private void SetTimezone(string newTimezone)
    {
        ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.SetTimezoneFail, Info, () =>
        {
            // An empty name counts as a cancel and runs no command.
            if (string.IsNullOrEmpty(newTimezone))
            {
                ProcessComplete(true);
                return;
            }

            ExecuteProcess_Bash($"sudo timedatectl set-timezone {newTimezone}");
            ProcessComplete();
        }, TimeModePrompt);
    }

    private void SetInternetTime()
    {
        ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.SetInternetSyncFail, Info, () =>
        {
            // Comments out every active line that starts with NTP=, so no explicit server remains
            // before sync is re-enabled.
            FileStreamEditor_ReplaceStartOfLine(NTP_SERVER_LABEL, "#NTP=", TIME_SYNC_FILE);
            NtpEnableAndRestart();
            ProcessComplete();
        }, TimeModePrompt);
    }

    private void SetNtpServer()
    {
        ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.SetLocalNtpServerFail, Info, () =>
        {
            // Only the active and commented NTP lines are used; they are handed on to the keyboard
            // callback.
            List<string> timeSyncFile = GetTimeSyncFile(ConditionLocations.SetLocalNtpServerFail, out List<string> ntpLines, out List<string> ntpCommentLines);

            string ntpServer = ntpLines.FirstOrDefault()?.Replace(NTP_SERVER_LABEL, string.Empty) ?? string.Empty;
            // The validator accepts empty input, which later counts as a cancel, or the unchanged
            // value, or a well-formed URI string made only of ASCII letters, digits, '.', '-' and
            // ':'.
            new TouchScreenKeyboardOverlayVM(Info, TouchScreenKeyboardKeySets.English, GUIStrings.NTPServer, ntpServer, (newNtpServer) => OnNtpServerEntered(newNtpServer, ntpServer, ntpLines, ntpCommentLines),
                256, x => string.IsNullOrEmpty(x) || ntpServer == x || (Uri.IsWellFormedUriString(x, UriKind.RelativeOrAbsolute) && IsSafeNtpServer(x))).Launch();
        }, TimeModePrompt);
    }

    private static bool IsSafeNtpServer(string server) => server.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or ':');

    /// <summary>
    /// Throws a NotFound condition tagged with the caller's location if the file is missing.
    /// Otherwise it splits out the active "NTP=" lines and the commented "#NTP=" lines; no line can
    /// be in both sets.
    /// </summary>
    private static List<string> GetTimeSyncFile(ConditionLocations location, out List<string> ntpLines, out List<string> ntpCommentLines)
    {
        if (!File.Exists(TIME_SYNC_FILE))
            throw new ToolControlException(new ConditionInfo(ConditionCodes.NotFound, location, null));

        List<string> timeSync = [.. File.ReadAllLines(TIME_SYNC_FILE)];
        ntpLines = [.. timeSync.Where(line => line.StartsWith(NTP_SERVER_LABEL))];
        ntpCommentLines = [.. timeSync.Where(line => line.StartsWith($"#{NTP_SERVER_LABEL}"))];

        // Several active lines are logged along with the whole file but are not rejected, and
        // SetNtpServer prefills from the first one.
        if (ntpLines.Count > 1)
            Log.Write(Log.Type.ERROR, $"Multiple active NTP values detected:{Environment.NewLine}{string.Join(Environment.NewLine, timeSync)}");

        return timeSync;
    }

    private static string FileStreamEditor_Append(string appendedString, string filePath)
    {
        // sed's "$a\" command followed by a newline appends the text as a new last line.
        return FileStreamEditor($"'$a\\\n{appendedString}'", filePath);
    }

    private static string FileStreamEditor_ReplaceStartOfLine(string originalString, string replacementString, string filePath)
    {
        // The ^ anchor limits the change to lines starting with originalString, and only that
        // prefix is replaced, so "NTP=a b" becomes "#NTP=a b".
        return FileStreamEditor($"s/^{originalString}/{replacementString}/", filePath);
    }

    private static string FileStreamEditor(string script, string filePath)
    {
        // -i edits the file in place. The script and path are inserted unquoted, so callers supply
        // their own quoting.
        return ExecuteProcess_Bash($"sudo sed -i {script} {filePath}");
    }

    private static string NtpEnableAndRestart()
    {
        // Re-enables NTP sync and restarts timesyncd so that edits to the config file take effect.
        return ExecuteProcess_Bash("sudo timedatectl set-ntp \"true\"; sudo systemctl restart systemd-timesyncd");
    }

    private void SetLocally()
    {
        GetYear();
    }

    private void GetYear()
    {
        // The year must be an integer from 2025 to 2099, and the accepted text starts the
        // fragment.
        GetDateTimeSection(GUIStrings.Year, DateTime.Now.Year, yearString => int.TryParse(yearString, out int year) && year >= 2025 && year <= 2099, GetMonth);
    }

    private void GetMonth(string dateTimeFragment)
    {
        GetDateTimeFragment(GUIStrings.Month, DateTime.Now.Month, dateTimeFragment, "yyyyMM", GetDay);
    }

    private void GetDay(string dateTimeFragment)
    {
        GetDateTimeFragment(GUIStrings.Day, DateTime.Now.Day, dateTimeFragment, "yyyyMMdd", GetHour);
    }

    private void GetHour(string dateTimeFragment)
    {
        GetDateTimeFragment(GUIStrings.Hour_24hr, DateTime.Now.Hour, dateTimeFragment, "yyyyMMddHH", GetMinute);
    }

    private void GetMinute(string dateTimeFragment)
    {
        GetDateTimeFragment(GUIStrings.Minutes, DateTime.Now.Minute, dateTimeFragment, "yyyyMMddHHmm", CommitTimeChange);
    }

    private void CommitTimeChange(string dateTimeFragment)
    {
        // The fragment now holds yyyyMMddHHmm, for example "202503140905". Appending "30" fixes
        // the seconds at 30 and completes the exact format.
        SetDateTime(DateTime.ParseExact(dateTimeFragment + "30", "yyyyMMddHHmmss", null, DateTimeStyles.None));
        ProcessComplete();
    }

    /// <summary>
    /// Appends the zero-padded new field to the previous fragment and parses it with the matching
    /// prefix format. For example, "202502" plus day "30" gives "20250230", which fails, while day
    /// "9" becomes "09" and passes.
    /// </summary>
    private void GetDateTimeFragment(string userPrompt, int initialValue, string previousFragment, string validatorFormat, Action<string> callback)
    {
        GetDateTimeSection(userPrompt, initialValue, x => DateTime.TryParseExact(previousFragment + x.PadLeft(2, '0'), validatorFormat, null, DateTimeStyles.None, out _), section => callback(previousFragment + section));
    }

    private void GetDateTimeSection(string userPrompt, int initialValue, Func<string, bool> validator, Action<string> callback)
    {
        ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.NewTimeEntryFail, Info, () =>
            new TouchScreenKeyboardOverlayVM(Info, TouchScreenKeyboardKeySets.English, userPrompt, initialValue.ToString(), x =>
            {
                // A null keyboard result counts as a cancel. Otherwise the value is padded to two
                // digits so each field has a fixed width.
                if (x == null)
                    ProcessComplete(true);
                else
                    callback(x.PadLeft(2, '0'));
            }, 256, validator).Launch(), TimeModePrompt);
    }

    private void SetDateTime(DateTime newDateTime)
    {
        ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.NewTimeEntryFail, Info, () =>
        {
            // Builds "yyyy-MM-dd HH:mm:ss" for set-time, for example "2025-03-14 09:05:30".
            string newTime = $"{newDateTime.Year}-{newDateTime.Month:00}-{newDateTime.Day:00} {newDateTime.Hour:00}:{newDateTime.Minute:00}:{newDateTime.Second:00}";
            // NTP is turned off first because timedatectl rejects set-time while automatic sync is
            // enabled.
            ExecuteProcess_Bash($"sudo timedatectl set-ntp \"false\"; sudo timedatectl set-time \'{newTime}\'");
        }, TimeModePrompt);
    }

    private void OnNtpServerEntered(string newNtpServer, string previousNtpServer, List<string> ntpLines, List<string> ntpCommentLines)
    {
        ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.NtpServerSetFail, Info, () =>
        {
            // Blank input cancels, because the validator lets empty strings through.
            if (string.IsNullOrWhiteSpace(newNtpServer))
            {
                ProcessComplete(true);
                return;
            }

            // An unchanged server skips the file edits, but sync is still re-enabled and the
            // service restarted.
            if (newNtpServer != previousNtpServer)
            {
                // Active lines are commented out first, so only the new line stays active.
                if (ntpLines.Count > 0)
                    FileStreamEditor_ReplaceStartOfLine(NTP_SERVER_LABEL, $"#{NTP_SERVER_LABEL}", TIME_SYNC_FILE);

                string newNtpLine = $"{NTP_SERVER_LABEL}{newNtpServer}";
                // Reuses whichever comes first in the file: a commented line already naming this
                // server, or a bare "#NTP=" placeholder.
                string? newActiveValue = ntpCommentLines.FirstOrDefault(line => line == $"#{newNtpLine}" || line == $"#{NTP_SERVER_LABEL}");
                if (newActiveValue != null)
                    FileStreamEditor($"'0,/^{newActiveValue}$/s/^{newActiveValue}$/{newNtpLine}/'", TIME_SYNC_FILE);
                else
                    FileStreamEditor_Append(newNtpLine, TIME_SYNC_FILE);
            }

            NtpEnableAndRestart();
            ProcessComplete();
        }, TimeModePrompt);
    }
}
