/*
 * Builds event log records for audit types by delegating to RootLogBuilder, with the data type
 * fixed to AuditType and the audit type id as the record's subject. Two shapes come out. Create
 * carries text in Data: the plain name, an old/new pair from EventLog's change formatter, or a
 * labelled pair for other settings. CreateLink records a link to a second entity, given as a data
 * type and id: a location, a maintenance type or a status type. Each link kind has a matching
 * Added and Removed pair that differ only in action.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for audit types; the name goes into Data.
    /// </summary>
    public static class AuditTypeLogBuilder
    {
        /// <summary>
        /// The plain name is stored unformatted as Data, the same as in Added, so a reader needs no
        /// parsing for these two actions.
        /// </summary>
        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int auditTypeId, string name)
            => RootLogBuilder.Create(LogActions.AuditTypeDeleted, eventTime, employeeId, EventLogDataTypes.AuditType, auditTypeId, name);

        /// <summary>
        /// Mirrors Deleted with only the action changed.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int auditTypeId, string name)
            => RootLogBuilder.Create(LogActions.AuditTypeAdded, eventTime, employeeId, EventLogDataTypes.AuditType, auditTypeId, name);

        /// <summary>
        /// Old and new names are combined by FormatDataFieldForChange into one Data string, so this
        /// entry's Data is not a bare name like Added's.
        /// </summary>
        public static WcfEventLog NameChanged(DateTime? eventTime, int employeeId, int auditTypeId, string nameWas, string nameIs)
            => RootLogBuilder.Create(LogActions.AuditTypeNameChanged, eventTime, employeeId, EventLogDataTypes.AuditType, auditTypeId, EventLog.FormatDataFieldForChange(nameWas, nameIs));

        /// <summary>
        /// Any other field; the field name labels the old and new values.
        /// </summary>
        public static WcfEventLog SettingChanged(DateTime? eventTime, int employeeId, int auditTypeId, string setting, string valueWas, string valueIs)
            => RootLogBuilder.Create(LogActions.AuditTypeSettingChanged, eventTime, employeeId, EventLogDataTypes.AuditType, auditTypeId, EventLog.FormatDataFieldForChangeWithLabel(setting, valueWas, valueIs));

        /// <summary>
        /// Link entries carry no text; the location is named only by the LocationId data type and
        /// its id, so its name must be looked up separately.
        /// </summary>
        public static WcfEventLog LocationAdded(DateTime? eventTime, int employeeId, int auditTypeId, int locationId)
            => RootLogBuilder.CreateLink(LogActions.AuditTypeLocationAdded, eventTime, employeeId, EventLogDataTypes.AuditType, auditTypeId, EventLogDataTypes.LocationId, locationId);

        /// <summary>
        /// Same link as LocationAdded with only the action changed, so add and remove pairs match
        /// on both ids.
        /// </summary>
        public static WcfEventLog LocationRemoved(DateTime? eventTime, int employeeId, int auditTypeId, int locationId)
            => RootLogBuilder.CreateLink(LogActions.AuditTypeLocationRemoved, eventTime, employeeId, EventLogDataTypes.AuditType, auditTypeId, EventLogDataTypes.LocationId, locationId);

        /// <summary>
        /// The linked id is typed as MaintenanceTypes, telling readers which table the second id
        /// belongs to.
        /// </summary>
        public static WcfEventLog MaintenanceTypeAdded(DateTime? eventTime, int employeeId, int auditTypeId, int maintenanceTypeId)
            => RootLogBuilder.CreateLink(LogActions.AuditTypeMaintenanceTypeAdded, eventTime, employeeId, EventLogDataTypes.AuditType, auditTypeId, EventLogDataTypes.MaintenanceTypes, maintenanceTypeId);

        /// <summary>
        /// Counterpart of MaintenanceTypeAdded with only the action changed.
        /// </summary>
        public static WcfEventLog MaintenanceTypeRemoved(DateTime? eventTime, int employeeId, int auditTypeId, int maintenanceTypeId)
            => RootLogBuilder.CreateLink(LogActions.AuditTypeMaintenanceTypeRemoved, eventTime, employeeId, EventLogDataTypes.AuditType, auditTypeId, EventLogDataTypes.MaintenanceTypes, maintenanceTypeId);

        /// <summary>
        /// The linked id is typed as StatusType; otherwise the record has the same layout as the
        /// location and maintenance type links.
        /// </summary>
        public static WcfEventLog StatusTypeAdded(DateTime? eventTime, int employeeId, int auditTypeId, int statusTypeId)
            => RootLogBuilder.CreateLink(LogActions.AuditTypeStatusTypeAdded, eventTime, employeeId, EventLogDataTypes.AuditType, auditTypeId, EventLogDataTypes.StatusType, statusTypeId);

        /// <summary>
        /// Counterpart of StatusTypeAdded with only the action changed.
        /// </summary>
        public static WcfEventLog StatusTypeRemoved(DateTime? eventTime, int employeeId, int auditTypeId, int statusTypeId)
            => RootLogBuilder.CreateLink(LogActions.AuditTypeStatusTypeRemoved, eventTime, employeeId, EventLogDataTypes.AuditType, auditTypeId, EventLogDataTypes.StatusType, statusTypeId);
    }
}
