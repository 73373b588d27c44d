using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    /// <summary>
    /// The event log has entries only for deleted audit types, and AuditTypeUpdater writes those
    /// itself, so no others are made here.
    /// </summary>
    public static class AuditTypeChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfAuditType update, WcfAuditType old, LogInfo info)
        {
            return new List<WcfEventLog>();
        }
    }
}
