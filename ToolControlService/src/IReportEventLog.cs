using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace ToolControlService
{
    /// <summary>
    /// Stores event logs and passes them on to the admin clients and the notifications.
    /// </summary>
    public interface IReportEventLog
    {
        void ReportEventLogs(List<WcfEventLog> eventLogs);
    }
}
