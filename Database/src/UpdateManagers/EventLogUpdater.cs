/*
 * Carries event log entries that are already built: LogChanges hands them back unchanged for the
 * caller to record, and ManageUpdate writes nothing. The single-entry constructor wraps one log in
 * a list. GetPreviousInfo always reports "(Empty)" because no prior state exists.
 */
using System.Collections.Generic;
using System.Text;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Database.ChangeLogging;

namespace Database.UpdateManagers
{
    public partial class EventLogUpdater : IDbUpdateManager
    {
        private List<WcfEventLog> mUpdate;

        public ConditionLocations ConditionLocation { get; } = ConditionLocations.EventLogDb;
        /// <summary>
        /// Nothing in this class adds to it, so RecordedEvents stays empty.
        /// </summary>
        private List<WcfEventLog> mRecordedEvents = new List<WcfEventLog>();

        public EventLogUpdater(List<WcfEventLog> update)
        {
            mUpdate = update;
        }

        public EventLogUpdater(WcfEventLog update)
        {
            mUpdate = new List<WcfEventLog> { update };
        }

        public string GetUpdateType()
        {
            return "EventLogUpdater";
        }

        public string GetUpdateInfo()
        {
            if (mUpdate != null)
            {
                StringBuilder updateInfo = new StringBuilder();
                // Produces one line per entry.
                mUpdate.ForEach(l => updateInfo.AppendLine(l.LogInfo()));
                return updateInfo.ToString();
            }
            return "(Empty)";
        }

        public string GetPreviousInfo()
        {
            return "(Empty)";
        }

        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            return mUpdate;
        }

        public List<WcfEventLog> RecordedEvents => mRecordedEvents;

        public void ManageUpdate(LogInfo logInfo)
        {
        }
    }
}
