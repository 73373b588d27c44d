/*
 * Turns changes to system-wide service settings into WcfEventLog entries. Each public method picks
 * a LogActions value and builds Data in one of three ways: an old/new pair through
 * EventLog.FormatDataFieldForChange, a single string passed through unchanged, or nothing at all.
 * Numbers and dates are converted to text here, while strings arrive already formatted by the
 * caller. The private Create fills only the action, time, employee, root parent and Data. It
 * leaves DataType and the data ids unset, so entries are told apart solely by Action.
 */
using System;
using System.Globalization;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for system-wide service parameter changes. Every entry is filed under
    /// the root location; a null event time becomes the current UTC time.
    /// </summary>
    public static class ParameterLogBuilder
    {
        /// <summary>
        /// A null eventTime becomes DateTime.UtcNow at call time. data defaults to null for on/off
        /// actions and for actions that record no values.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, string data = null)
        {
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                Data = data
            };
        }

        #region DeviceServiceLockout

        /// <summary>
        /// Records only that access settings changed; no old or new values are kept.
        /// </summary>
        public static WcfEventLog DeviceServiceAccessChanged(DateTime? eventTime, int employeeId) => Create(LogActions.DeviceServiceAccessChanged, eventTime, employeeId);

        /// <summary>
        /// The attempt count arrives as text, old first then new, and is not parsed here.
        /// </summary>
        public static WcfEventLog DeviceServiceLockoutAttemptsChanged(DateTime? eventTime, int employeeId, string attemptsWas, string attemptsIs)
            => Create(LogActions.DeviceServiceLockoutAttemptsChanged, eventTime, employeeId, EventLog.FormatDataFieldForChange(attemptsWas, attemptsIs));

        /// <summary>
        /// Enabled and disabled are separate actions rather than a flag in Data, so the caller
        /// chooses which method to call.
        /// </summary>
        public static WcfEventLog DeviceServiceLockoutEnabled(DateTime? eventTime, int employeeId) => Create(LogActions.DeviceServiceLockoutEnabled, eventTime, employeeId);
        public static WcfEventLog DeviceServiceLockoutDisabled(DateTime? eventTime, int employeeId) => Create(LogActions.DeviceServiceLockoutDisabled, eventTime, employeeId);

        /// <summary>
        /// Duration strings carry whatever unit the caller used; nothing here converts them.
        /// </summary>
        public static WcfEventLog LockoutDurationChanged(DateTime? eventTime, int employeeId, string durationWas, string durationIs)
            => Create(LogActions.DeviceServiceLockoutDurationChanged, eventTime, employeeId, EventLog.FormatDataFieldForChange(durationWas, durationIs));

        #endregion DeviceServiceLockout

        #region SMTP

        /// <summary>
        /// The from address and from name are independent entries, so changing both takes two
        /// calls.
        /// </summary>
        public static WcfEventLog SMTPFromAddressChanged(DateTime? eventTime, int employeeId, string addressWas, string addressIs)
            => Create(LogActions.SMTPFromAddressChanged, eventTime, employeeId, EventLog.FormatDataFieldForChange(addressWas, addressIs));

        public static WcfEventLog SMTPFromNameChanged(DateTime? eventTime, int employeeId, string nameWas, string nameIs)
            => Create(LogActions.SMTPFromNameChanged, eventTime, employeeId, EventLog.FormatDataFieldForChange(nameWas, nameIs));

        /// <summary>
        /// Host and port are written together as "host:port" on each side of the change.
        /// </summary>
        public static WcfEventLog SMTPHostChanged(DateTime? eventTime, int employeeId, string hostWas, int portWas, string hostIs, int portIs)
            => Create(LogActions.SMTPHostChanged, eventTime, employeeId, EventLog.FormatDataFieldForChange(hostWas + ":" + portWas.ToString(CultureInfo.InvariantCulture), hostIs + ":" + portIs.ToString(CultureInfo.InvariantCulture)));

        /// <summary>
        /// The password itself is never written.
        /// </summary>
        public static WcfEventLog SMTPPasswordChanged(DateTime? eventTime, int employeeId) => Create(LogActions.SMTPPasswordChanged, eventTime, employeeId);

        /// <summary>
        /// The username is recorded as an old/new pair, unlike the password method above, which
        /// records no value.
        /// </summary>
        public static WcfEventLog SMTPUsernameChanged(DateTime? eventTime, int employeeId, string userNameWas, string userNameIs)
            => Create(LogActions.SMTPUsernameChanged, eventTime, employeeId, EventLog.FormatDataFieldForChange(userNameWas, userNameIs));

        /// <summary>
        /// Only the old flag is given; the new value is its opposite.
        /// </summary>
        public static WcfEventLog SMTPUseSslChanged(DateTime? eventTime, int employeeId, bool useSslWas)
            => Create(LogActions.SMTPUseSslChanged, eventTime, employeeId, EventLog.FormatDataFieldForChange(useSslWas.ToString(), (!useSslWas).ToString()));

        #endregion SMTP

        /// <summary>
        /// Both modes are recorded exactly as the strings the caller passes.
        /// </summary>
        public static WcfEventLog AuthenticationModeChanged(DateTime? eventTime, int employeeId, string modeWas, string modeIs)
            => Create(LogActions.AuthenticationModeChanged, eventTime, employeeId, EventLog.FormatDataFieldForChange(modeWas, modeIs));

        #region DeviceBanner

        /// <summary>
        /// The three banner methods put the banner text straight into Data without old/new
        /// formatting, so a disabled entry still holds whatever text the caller gave.
        /// </summary>
        public static WcfEventLog DeviceBannerEnabled(DateTime? eventTime, int employeeId, string banner) => Create(LogActions.DeviceBannerEnabled, eventTime, employeeId, banner);
        public static WcfEventLog DeviceBannerDisabled(DateTime? eventTime, int employeeId, string banner) => Create(LogActions.DeviceBannerDisabled, eventTime, employeeId, banner);
        public static WcfEventLog DeviceBannerChanged(DateTime? eventTime, int employeeId, string banner) => Create(LogActions.DeviceBannerChanged, eventTime, employeeId, banner);

        /// <summary>
        /// Font sizes are converted with int.ToString() before formatting; for example, 12 then 14
        /// are passed as "12" and "14", old first.
        /// </summary>
        public static WcfEventLog DeviceBannerFontSizeChanged(DateTime? eventTime, int employeeId, int fontSizeWas, int fontSizeIs)
            => Create(LogActions.DeviceBannerFontSizeChanged, eventTime, employeeId, EventLog.FormatDataFieldForChange(fontSizeWas.ToString(), fontSizeIs.ToString()));

        #endregion DeviceBanner

        /// <summary>
        /// The delay in seconds is converted the same way; for example, 30 then 60 becomes the pair
        /// "30" and "60".
        /// </summary>
        public static WcfEventLog DeviceBatteryControlShutdownDelaySecondsChanged(DateTime? eventTime, int employeeId, int secondsWas, int secondsIs)
            => Create(LogActions.DeviceBatteryControlShutdownDelaySecondsChanged, eventTime, employeeId, EventLog.FormatDataFieldForChange(secondsWas.ToString(), secondsIs.ToString()));

        /// <summary>
        /// The length arrives as text in whatever form the caller chose, old value first.
        /// </summary>
        public static WcfEventLog IssuedToolsPastDueTimeLengthChanged(DateTime? eventTime, int employeeId, string lengthWas, string lengthIs)
            => Create(LogActions.IssuedToolsPastDueTimeLengthChanged, eventTime, employeeId, EventLog.FormatDataFieldForChange(lengthWas, lengthIs));

        /// <summary>
        /// Two separate actions with no Data; the caller chooses the one matching the new state.
        /// </summary>
        public static WcfEventLog MaintenanceDateLockoutEnabled(DateTime? eventTime, int employeeId) => Create(LogActions.MaintenanceDateLockoutEnabled, eventTime, employeeId);
        public static WcfEventLog MaintenanceDateLockoutDisabled(DateTime? eventTime, int employeeId) => Create(LogActions.MaintenanceDateLockoutDisabled, eventTime, employeeId);

        /// <summary>
        /// newValue true gives TrackingBagAutoCreateEnabled and false gives
        /// TrackingBagAutoCreateDisabled; Data stays null.
        /// </summary>
        public static WcfEventLog TrackingBagAutoCreateChanged(DateTime? eventTime, int employeeId, bool newValue)
            => Create(newValue ? LogActions.TrackingBagAutoCreateEnabled : LogActions.TrackingBagAutoCreateDisabled, eventTime, employeeId);

        /// <summary>
        /// Each title slot has its own action, so the slot number is carried only by Action, not by
        /// Data.
        /// </summary>
        public static WcfEventLog UserDefinedFieldTitle01Changed(DateTime? eventTime, int employeeId, string titleWas, string titleIs)
            => Create(LogActions.ToolUserDefinedFieldTitle01Changed, eventTime, employeeId, EventLog.FormatDataFieldForChange(titleWas, titleIs));

        public static WcfEventLog UserDefinedFieldTitle02Changed(DateTime? eventTime, int employeeId, string titleWas, string titleIs)
            => Create(LogActions.ToolUserDefinedFieldTitle02Changed, eventTime, employeeId, EventLog.FormatDataFieldForChange(titleWas, titleIs));

        /// <summary>
        /// Primary and details formatting are separate actions that share the same old/new string
        /// shape.
        /// </summary>
        public static WcfEventLog ToolDisplayFormattingPrimaryChanged(DateTime? eventTime, int employeeId, string formattingWas, string formattingIs)
            => Create(LogActions.ToolDisplayFormattingPrimaryChanged, eventTime, employeeId, EventLog.FormatDataFieldForChange(formattingWas, formattingIs));

        public static WcfEventLog ToolDisplayFormattingDetailsChanged(DateTime? eventTime, int employeeId, string formattingWas, string formattingIs)
            => Create(LogActions.ToolDisplayFormattingDetailsChanged, eventTime, employeeId, EventLog.FormatDataFieldForChange(formattingWas, formattingIs));

        #region BadgeFormatting

        /// <summary>
        /// The badge format is identified by its configuration file's time stamp, written in the
        /// invariant sortable form, e.g. 2024-01-31T13:45:00.
        /// </summary>
        public static WcfEventLog BadgeFormattingSet(DateTime? eventTime, int employeeId, DateTime configFileTimeStamp)
            => Create(LogActions.BadgeFormattingSet, eventTime, employeeId, configFileTimeStamp.ToString("s", CultureInfo.InvariantCulture));

        /// <summary>
        /// This uses the same "s" form as BadgeFormattingSet, so the set and cleared entries for
        /// one configuration file carry identical Data text.
        /// </summary>
        public static WcfEventLog BadgeFormattingCleared(DateTime? eventTime, int employeeId, DateTime configFileTimeStamp)
            => Create(LogActions.BadgeFormattingCleared, eventTime, employeeId, configFileTimeStamp.ToString("s", CultureInfo.InvariantCulture));

        #endregion BadgeFormatting
    }
}
