/*
 * Turns changes to a status type's settings into WcfEventLog entries tagged as StatusType data.
 * Most settings are flags, and each flag gets a separate Enabled and Disabled method with its own
 * LogActions value. Those on/off entries carry no Data, and the new state is read from Action
 * alone. Colour and behaviour edits pass an old/new pair through
 * EventLog.FormatDataFieldForChange, and text edits also carry the language as a label. Every
 * method goes through the private Create, and the class keeps no state.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for status type changes. Every entry is filed under the root location
    /// with the status type id in DataIDIs; a null event time becomes the current UTC time.
    /// </summary>
    public static class StatusTypeLogBuilder
    {
        /// <summary>
        /// A null eventTime becomes DateTime.UtcNow at call time; data stays null unless a method
        /// passes formatted text.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int statusTypeId, string data = null)
        {
            // LocationSourceID and DataIDWas are not assigned, so the root parent and the status
            // type id in DataIDIs are the only places the entry points to.
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataType = EventLogDataTypes.StatusType,
                DataIDIs = statusTypeId,
                Data = data
            };
        }

        /// <summary>
        /// Each flag below is a pair of methods rather than one method taking a bool, so the caller
        /// must pick Enabled or Disabled from the new value.
        /// </summary>
        public static WcfEventLog BlockSetWhenPresentEnabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeBlockSetWhenPresentEnabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog BlockSetWhenPresentDisabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeBlockSetWhenPresentDisabled, eventTime, employeeId, statusTypeId);

        /// <summary>
        /// Colours arrive as strings in whatever form the caller stores them; nothing here parses
        /// or checks them.
        /// </summary>
        public static WcfEventLog BackgroundColorChanged(DateTime? eventTime, int employeeId, int statusTypeId, string colorWas, string colorIs)
            => Create(LogActions.StatusTypeBackgroundColorChanged, eventTime, employeeId, statusTypeId, EventLog.FormatDataFieldForChange(colorWas, colorIs));

        /// <summary>
        /// Behaviour values likewise arrive as text, old first then new.
        /// </summary>
        public static WcfEventLog BehaviorChanged(DateTime? eventTime, int employeeId, int statusTypeId, string behaviorWas, string behaviorIs)
            => Create(LogActions.StatusTypeBehaviorChanged, eventTime, employeeId, statusTypeId, EventLog.FormatDataFieldForChange(behaviorWas, behaviorIs));

        /// <summary>
        /// The return clear prompt flag is recorded as two separate actions with no Data.
        /// </summary>
        public static WcfEventLog ReturnClearPromptEnabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeReturnClearPromptEnabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog ReturnClearPromptDisabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeReturnClearPromptDisabled, eventTime, employeeId, statusTypeId);

        /// <summary>
        /// The four custom andon methods cover two independent flags, blink and solid, each with
        /// its own Enabled and Disabled action.
        /// </summary>
        public static WcfEventLog AndonCustomBlinkEnabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeAndonCustomBlinkEnabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog AndonCustomBlinkDisabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeAndonCustomBlinkDisabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog AndonCustomSolidEnabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeAndonCustomSolidEnabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog AndonCustomSolidDisabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeAndonCustomSolidDisabled, eventTime, employeeId, statusTypeId);
        /// <summary>
        /// Each call records only the suppression action; it logs nothing about the blink or solid
        /// flags.
        /// </summary>
        public static WcfEventLog SuppressAndonCustomEnabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeSuppressAndonCustomEnabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog SuppressAndonCustomDisabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeSuppressAndonCustomDisabled, eventTime, employeeId, statusTypeId);

        #region SupportedDevices

        /// <summary>
        /// There is one flag per device kind, each with an Enabled and a Disabled method; the pairs
        /// differ only in the LogActions value they pass.
        /// </summary>
        public static WcfEventLog ToolboxDeviceEnabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeToolboxDeviceEnabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog ToolboxDeviceDisabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeToolboxDeviceDisabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog LockerDeviceEnabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeLockerDeviceEnabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog LockerDeviceDisabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeLockerDeviceDisabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog ToolCribDeviceEnabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeToolCribDeviceEnabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog ToolCribDeviceDisabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeToolCribDeviceDisabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog LockerHubDeviceEnabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeLockerHubDeviceEnabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog LockerHubDeviceDisabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeLockerHubDeviceDisabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog PortalDeviceEnabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypePortalDeviceEnabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog PortalDeviceDisabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypePortalDeviceDisabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog KeylessEntryDeviceEnabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeKeylessEntryDeviceEnabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog KeylessEntryDeviceDisabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeKeylessEntryDeviceDisabled, eventTime, employeeId, statusTypeId);
        /// <summary>
        /// The tool pairs below cover the same device kinds as the device pairs above, but they are
        /// separate flags with separate actions, so turning one on logs nothing for the other.
        /// </summary>
        public static WcfEventLog ToolboxToolEnabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeToolboxToolEnabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog ToolboxToolDisabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeToolboxToolDisabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog LockerToolEnabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeLockerToolEnabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog LockerToolDisabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeLockerToolDisabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog ToolCribToolEnabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeToolCribToolEnabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog ToolCribToolDisabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeToolCribToolDisabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog LockerHubToolEnabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeLockerHubToolEnabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog LockerHubToolDisabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeLockerHubToolDisabled, eventTime, employeeId, statusTypeId);
        /// <summary>
        /// Drop-off at a locker hub has its own flag and actions, separate from
        /// LockerHubToolEnabled and LockerHubToolDisabled.
        /// </summary>
        public static WcfEventLog LockerHubToolDropOffEnabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeLockerHubToolDropOffEnabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog LockerHubToolDropOffDisabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeLockerHubToolDropOffDisabled, eventTime, employeeId, statusTypeId);
        /// <summary>
        /// The portal tool pair follows the same pattern: two actions and no Data.
        /// </summary>
        public static WcfEventLog PortalToolEnabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypePortalToolEnabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog PortalToolDisabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypePortalToolDisabled, eventTime, employeeId, statusTypeId);

        #endregion SupportedDevices

        /// <summary>
        /// Issued-tool lockout at a locker hub is its own flag outside the supported-devices group
        /// and follows the same Enabled/Disabled pattern.
        /// </summary>
        public static WcfEventLog IssuedToolLockoutLockerHubToolEnabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeIssuedToolLockoutLockerHubToolEnabled, eventTime, employeeId, statusTypeId);
        public static WcfEventLog IssuedToolLockoutLockerHubToolDisabled(DateTime? eventTime, int employeeId, int statusTypeId) => Create(LogActions.StatusTypeIssuedToolLockoutLockerHubToolDisabled, eventTime, employeeId, statusTypeId);

        /// <summary>
        /// The language acts as the label, followed by the old and new text.
        /// </summary>
        public static WcfEventLog AbbrevTextChanged(DateTime? eventTime, int employeeId, int statusTypeId, string language, string textWas, string textIs)
            => Create(LogActions.StatusTypeAbbrevTextChanged, eventTime, employeeId, statusTypeId, EventLog.FormatDataFieldForChangeWithLabel(language, textWas, textIs));

        /// <summary>
        /// Uses the same label layout as AbbrevTextChanged: language, then old text, then new text.
        /// Each call takes one language, so a change made in several languages needs one call per
        /// language.
        /// </summary>
        public static WcfEventLog CustomTextChanged(DateTime? eventTime, int employeeId, int statusTypeId, string language, string textWas, string textIs)
            => Create(LogActions.StatusTypeCustomTextChanged, eventTime, employeeId, statusTypeId, EventLog.FormatDataFieldForChangeWithLabel(language, textWas, textIs));
    }
}
