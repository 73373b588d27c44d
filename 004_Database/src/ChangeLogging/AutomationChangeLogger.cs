using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    /// <summary>
    /// The event log has no entries for automation changes, so none are made.
    /// </summary>
    public static class AutomationChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfAutomation update, WcfAutomation old, LogInfo info)
        {
            return new List<WcfEventLog>();
        }
    }
}
