using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    /// <summary>
    /// The event log has entries only for deleted categories, and CategoryUpdater writes those
    /// itself, so no others are made here.
    /// </summary>
    public static class CategoryChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfCategory update, WcfCategory old, LogInfo info)
        {
            return new List<WcfEventLog>();
        }
    }
}
