using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.Events.Device
{
    /// <summary>
    /// Builds device power events: start-up, completed shutdowns and failed or improper ones. The
    /// employee is the one logged in at the time, or null when nobody was.
    /// </summary>
    public static class PowerLogBuilder
    {
        private static WcfEventLog Create(LogActions action, EventLogInfo eventInfo, int? employeeId, DateTime? eventTime = null, string data = null)
        {
            var log = eventInfo.CreateEventLogDeviceLoggedOut(action, eventTime, data);
            log.EmployeeId = employeeId;
            return log;
        }

        public static WcfEventLog Started(EventLogInfo eventInfo) => eventInfo.CreateEventLogDeviceLoggedOut(LogActions.PowerStarted, null);

        /// <summary>
        /// The shutdown type name goes into Data.
        /// </summary>
        public static WcfEventLog Completed(EventLogInfo eventInfo, int? employeeId, string shutdownType) => Create(LogActions.PowerCompleted, eventInfo, employeeId, data: shutdownType);

        public static WcfEventLog CompletedLowBattery(EventLogInfo eventInfo, int? employeeId) => Create(LogActions.PowerCompletedLowBattery, eventInfo, employeeId);
        public static WcfEventLog CompletedWindowsSession(EventLogInfo eventInfo, int? employeeId) => Create(LogActions.PowerCompletedWindowsSession, eventInfo, employeeId);
        public static WcfEventLog FailedEmergencyBattery(EventLogInfo eventInfo, int? employeeId) => Create(LogActions.PowerFailedEmergencyBattery, eventInfo, employeeId);

        /// <summary>
        /// Logged at the next start-up, with the time the previous run is judged to have stopped.
        /// </summary>
        public static WcfEventLog FailedImproper(EventLogInfo eventInfo, int? employeeId, DateTime eventTime) => Create(LogActions.PowerFailedImproper, eventInfo, employeeId, eventTime);
        public static WcfEventLog ShutdownUnlocked(EventLogInfo eventInfo, int? employeeId, DateTime eventTime) => Create(LogActions.PowerShutdownUnlocked, eventInfo, employeeId, eventTime);
    }
}
