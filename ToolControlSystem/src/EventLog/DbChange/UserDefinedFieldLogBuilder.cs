using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for user-defined field definitions. The table the field belongs to
    /// goes into DataIDIs as its enum value.
    /// </summary>
    public static class UserDefinedFieldLogBuilder
    {
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, UserDefinedFieldTargets targetTable, string name)
            => RootLogBuilder.Create(LogActions.UserDefinedFieldAdded, eventTime, employeeId, EventLogDataTypes.UserDefinedFieldTarget, (int)targetTable, name);

        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, UserDefinedFieldTargets targetTable, string name)
            => RootLogBuilder.Create(LogActions.UserDefinedFieldDeleted, eventTime, employeeId, EventLogDataTypes.UserDefinedFieldTarget, (int)targetTable, name);

        /// <summary>
        /// One entry per language; the language labels the old and new names.
        /// </summary>
        public static WcfEventLog NameChanged(DateTime? eventTime, int employeeId, UserDefinedFieldTargets targetTable, string language, string nameWas, string nameIs)
            => RootLogBuilder.Create(LogActions.UserDefinedFieldNameChanged, eventTime, employeeId, EventLogDataTypes.UserDefinedFieldTarget, (int)targetTable, EventLog.FormatDataFieldForChangeWithLabel(language, nameWas, nameIs));
    }
}
