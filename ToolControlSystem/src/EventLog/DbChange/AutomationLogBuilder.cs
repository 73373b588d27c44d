/*
 * Builds event log records for automations by delegating to RootLogBuilder, with the data type
 * fixed to Automations and the automation id as the subject. Added and Deleted store the plain
 * name as Data. NameChanged stores an old/new pair, and SettingChanged stores a pair labelled with
 * the setting's name.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for automations; the name goes into Data.
    /// </summary>
    public static class AutomationLogBuilder
    {
        /// <summary>
        /// The name is passed through unchanged as Data.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int automationId, string name)
            => RootLogBuilder.Create(LogActions.AutomationAdded, eventTime, employeeId, EventLogDataTypes.Automations, automationId, name);

        /// <summary>
        /// Same layout as Added, so the deleted automation's name stays readable in the log after
        /// the record is gone.
        /// </summary>
        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int automationId, string name)
            => RootLogBuilder.Create(LogActions.AutomationDeleted, eventTime, employeeId, EventLogDataTypes.Automations, automationId, name);

        /// <summary>
        /// FormatDataFieldForChange joins the two names into one Data value without a label,
        /// because the action already says that the name changed.
        /// </summary>
        public static WcfEventLog NameChanged(DateTime? eventTime, int employeeId, int automationId, string nameWas, string nameIs)
            => RootLogBuilder.Create(LogActions.AutomationNameChanged, eventTime, employeeId, EventLogDataTypes.Automations, automationId, EventLog.FormatDataFieldForChange(nameWas, nameIs));

        /// <summary>
        /// The trigger, condition or action; the field name labels the old and new values.
        /// </summary>
        public static WcfEventLog SettingChanged(DateTime? eventTime, int employeeId, int automationId, string setting, string valueWas, string valueIs)
            => RootLogBuilder.Create(LogActions.AutomationSettingChanged, eventTime, employeeId, EventLogDataTypes.Automations, automationId, EventLog.FormatDataFieldForChangeWithLabel(setting, valueWas, valueIs));
    }
}
