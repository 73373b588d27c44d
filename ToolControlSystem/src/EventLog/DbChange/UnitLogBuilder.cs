/*
 * Records an issue unit being added or deleted through RootLogBuilder.Create, with the Units data
 * type, the unit id as the data id and the language-labelled name as Data.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for issue units, one per language of the unit's name.
    /// </summary>
    public static class UnitLogBuilder
    {
        /// <summary>
        /// A null name becomes the empty symbol: language "en" with no name gives "en =
        /// &lt;Empty&gt;".
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int unitId, string language, string name)
            => RootLogBuilder.Create(LogActions.UnitAdded, eventTime, employeeId, EventLogDataTypes.Units, unitId, EventLog.FormatDataFieldForNameWithLabel(language, name));

        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int unitId, string language, string name)
            => RootLogBuilder.Create(LogActions.UnitDeleted, eventTime, employeeId, EventLogDataTypes.Units, unitId, EventLog.FormatDataFieldForNameWithLabel(language, name));
    }
}
