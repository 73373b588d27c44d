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
        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int categoryId, string name)
            => RootLogBuilder.Create(LogActions.CategoryDeleted, eventTime, employeeId, EventLogDataTypes.Category, categoryId, name);
    }
}
