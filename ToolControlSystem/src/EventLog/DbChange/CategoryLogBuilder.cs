/*
 * Builds event log records for tool categories by delegating to RootLogBuilder, with the data type
 * fixed to Category and the category id as the subject. Name-related entries carry text in Data.
 * The master tool entries instead use CreateLink to point at a second id typed as MasterToolId.
 * Added and Removed pairs differ only in action.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for tool categories; the name goes into Data.
    /// </summary>
    public static class CategoryLogBuilder
    {
        /// <summary>
        /// The plain name is stored as Data, so a deleted category's name stays readable.
        /// </summary>
        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int categoryId, string name)
            => RootLogBuilder.Create(LogActions.CategoryDeleted, eventTime, employeeId, EventLogDataTypes.Category, categoryId, name);

        /// <summary>
        /// Mirrors Deleted with only the action changed.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int categoryId, string name)
            => RootLogBuilder.Create(LogActions.CategoryAdded, eventTime, employeeId, EventLogDataTypes.Category, categoryId, name);

        /// <summary>
        /// The old and new names are joined into one Data string by FormatDataFieldForChange.
        /// </summary>
        public static WcfEventLog NameChanged(DateTime? eventTime, int employeeId, int categoryId, string nameWas, string nameIs)
            => RootLogBuilder.Create(LogActions.CategoryNameChanged, eventTime, employeeId, EventLogDataTypes.Category, categoryId, EventLog.FormatDataFieldForChange(nameWas, nameIs));

        /// <summary>
        /// A link entry with no Data. The master tool is identified only by its id under the
        /// MasterToolId data type.
        /// </summary>
        public static WcfEventLog MasterToolAdded(DateTime? eventTime, int employeeId, int categoryId, int masterToolId)
            => RootLogBuilder.CreateLink(LogActions.CategoryMasterToolAdded, eventTime, employeeId, EventLogDataTypes.Category, categoryId, EventLogDataTypes.MasterToolId, masterToolId);

        /// <summary>
        /// Counterpart of MasterToolAdded with only the action changed, so the two can be paired by
        /// category and master tool ids.
        /// </summary>
        public static WcfEventLog MasterToolRemoved(DateTime? eventTime, int employeeId, int categoryId, int masterToolId)
            => RootLogBuilder.CreateLink(LogActions.CategoryMasterToolRemoved, eventTime, employeeId, EventLogDataTypes.Category, categoryId, EventLogDataTypes.MasterToolId, masterToolId);
    }
}
