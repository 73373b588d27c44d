/*
 * Builds event log records for certifications by delegating to RootLogBuilder, with the data type
 * fixed to Certifications. Added and Deleted label the name with its language through
 * FormatDataFieldForNameWithLabel, so one certification yields one entry per language name. The
 * PIN setting change records its old and new boolean values as text.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for certifications, one per language of the certification's name.
    /// </summary>
    public static class CertificationLogBuilder
    {
        /// <summary>
        /// The language is the label and the name the value, both combined into Data.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int certificationId, string language, string name)
            => RootLogBuilder.Create(LogActions.CertificationAdded, eventTime, employeeId, EventLogDataTypes.Certifications, certificationId, EventLog.FormatDataFieldForNameWithLabel(language, name));

        /// <summary>
        /// Same labelled form as Added, so an add and delete for one language produce matching Data
        /// strings.
        /// </summary>
        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int certificationId, string language, string name)
            => RootLogBuilder.Create(LogActions.CertificationDeleted, eventTime, employeeId, EventLogDataTypes.Certifications, certificationId, EventLog.FormatDataFieldForNameWithLabel(language, name));

        /// <summary>
        /// bool.ToString gives "True" or "False" regardless of culture, so Data reads, for example,
        /// as a change from False to True.
        /// </summary>
        public static WcfEventLog PinRequiredChanged(DateTime? eventTime, int employeeId, int certificationId, bool pinRequiredWas, bool pinRequiredIs)
            => RootLogBuilder.Create(LogActions.CertificationPinRequiredChanged, eventTime, employeeId, EventLogDataTypes.Certifications, certificationId, EventLog.FormatDataFieldForChange(pinRequiredWas.ToString(), pinRequiredIs.ToString()));
    }
}
