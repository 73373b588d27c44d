using Common;
using System;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Common.EventAggregator;
using static ToolControlService.ServiceEvents;

namespace ToolControlService
{
    /// <summary>
    /// Static class to handle exceptions in either GUI or Service.
    /// </summary>
    public static class ExceptionHelper
    {
        /// <summary>
        /// This exception handler provides a wrapper for an action.  It logs and publishes condition data to the EventLog.
        /// Exceptions will not propagate outside of this function.  Instead, an eventlog of the CONDITION is published.
        /// If some critical action was to occur upon an exception, this handler should not be used.
        /// Avoidance of excepton propagation using this handler may cause a service to enter an unknown state.
        /// </summary>
        public static void ExceptionEventLogHandler(ConditionLocations location, IEventAggregator eventManager, Action action)
        {
            try
            {
                action();
            }
            catch (ToolControlException toolEx)
            {
                // A ToolControlException already carries its condition, so it is published as is
                // and the location argument is not used.
                Log.Write(toolEx);
                eventManager.GetEvent<ReportSystemErrorEvent>().Publish(EventLogForSystemError(toolEx.Condition));
            }
            catch (Exception ex)
            {
                // Exceptions other than ToolControlException carry no condition of their own, so
                // one is built from the code Exception, the caller's location and the message.
                ConditionInfo c = new ConditionInfo(ConditionCodes.Exception, location, ex.Message);
                // The full exception text goes to the file log. The published event carries only
                // the condition's DevInfo.
                Log.Write(Log.Type.FILE, $"{c.DevInfo()}: {ex}");
                eventManager.GetEvent<ReportSystemErrorEvent>().Publish(EventLogForSystemError(c));
            }
        }

        /// <summary>
        /// Every error event is stamped with the current UTC time and the System action.
        /// </summary>
        private static WcfEventLog EventLogForSystemError(ConditionInfo cInfo)
        {
            return new WcfEventLog
            {
                Action = LogActions.System,
                EventTime = DateTime.UtcNow,
                LocationSourceID = 1,
                ParentSourceID = 1,
                Data = cInfo.DevInfo()
            };
        }
    }
}
