/*
 * Records adds, deletes and renames of a maintenance type's name in one language. Each method
 * passes the MaintenanceTypes data type and the type id to RootLogBuilder.Create. Data is built by
 * EventLog helpers that pair the language, as a label, with the name or with the old and new
 * names.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for maintenance types, one per language of the type's name.
    /// </summary>
    public static class MaintenanceTypeLogBuilder
    {
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int maintenanceTypeId, string language, string name)
            => RootLogBuilder.Create(LogActions.MaintenanceTypeAdded, eventTime, employeeId, EventLogDataTypes.MaintenanceTypes, maintenanceTypeId, EventLog.FormatDataFieldForNameWithLabel(language, name));

        /// <summary>
        /// The name is recorded on delete too, so the entry still identifies the removed type by
        /// its text.
        /// </summary>
        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int maintenanceTypeId, string language, string name)
            => RootLogBuilder.Create(LogActions.MaintenanceTypeDeleted, eventTime, employeeId, EventLogDataTypes.MaintenanceTypes, maintenanceTypeId, EventLog.FormatDataFieldForNameWithLabel(language, name));

        /// <summary>
        /// The language label shows which translation of the name changed.
        /// </summary>
        public static WcfEventLog NameChanged(DateTime? eventTime, int employeeId, int maintenanceTypeId, string language, string nameWas, string nameIs)
            => RootLogBuilder.Create(LogActions.MaintenanceTypeNameChanged, eventTime, employeeId, EventLogDataTypes.MaintenanceTypes, maintenanceTypeId, EventLog.FormatDataFieldForChangeWithLabel(language, nameWas, nameIs));
    }
}
