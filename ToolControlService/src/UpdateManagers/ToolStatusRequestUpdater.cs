/*
 * Applies requested tool status changes as a database update manager. Validate drops clear
 * requests for statuses that aren't set. ManageUpdate deletes each request's status and re-adds it
 * unless clearing. LogChanges builds one change-requested event per remaining request and keeps
 * them in CachedEventLogs for the service updater.
 */
using System.Collections.Generic;
using System.Text;
using Database.ChangeLogging;
using Database.Getters;
using Database.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class ToolStatusRequestUpdater : IDbUpdateManager
    {
        /// <summary>
        /// The caller's list; Validate removes entries from it in place.
        /// </summary>
        public List<WcfToolStatusUpdate> Updates { get; }

        public ToolStatusRequestUpdater(List<WcfToolStatusUpdate> updates)
        {
            Updates = updates;
        }

        public ConditionLocations ConditionLocation { get { return ConditionLocations.InTrackingBags | ConditionLocations.InDeviceLocation | ConditionLocations.InIssuedTools; } }

        /// <summary>
        /// Returns a new empty list on each read; the events built here are exposed through
        /// CachedEventLogs instead.
        /// </summary>
        public List<WcfEventLog> RecordedEvents { get { return new List<WcfEventLog>();} }

        public string GetPreviousInfo()
        {
            return "(Empty)";
        }

        public string GetUpdateInfo()
        {
            var info = new StringBuilder();
            // One line per request, taken from each update's LogInfo text.
            Updates.ForEach(u => info.AppendLine(u.LogInfo()));
            return info.ToString();
        }

        public string GetUpdateType()
        {
            return "ToolStatusRequestUpdater";
        }

        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            var statusGetter = new WcfToolStatusGetter(logInfo.DbConnection);
            var toolGetter = new WcfToolGetter(logInfo.DbConnection);
            var locationTreeDb = new Database.Update.LocationTreeDb(logInfo.DbConnection);
            var events = new List<WcfEventLog>();

            // Need to log each requested update even if it doesn't result in any change
            //  and those requests are problem resolution records
            foreach (var update in Updates)
            {
                // Skip clearing changes attempting to clear a status that isn't set
                if (statusGetter.GetByToolIdAndStatusId(update.ToolStatus.ToolID, update.ToolStatus.StatusID) == null && update.Clearing) continue;
                // Home and device locations come from the tool's current record, and the parent
                // location is looked up from the home location.
                var tool = toolGetter.GetByPrimaryKey(update.ToolStatus.ToolID);
                var parentLocationId = locationTreeDb.GetParentLocationLoggingForLocationId(tool.HomeLocationID);
                events.Add(ToolStatusLogBuilder.ChangeRequested(update.Clearing, update.EmployeeId, update.EmployeeId, update.ToolStatus.ToolID, tool.HomeLocationID, parentLocationId, update.ToolStatus.StatusID, tool.DeviceLocationID, logInfo.LogTime));
            }

            // Kept so the service updater can hand these events to its notification processor;
            // null until LogChanges runs.
            CachedEventLogs = events;
            return events;
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            var toolStatusDb = new Database.Update.ToolStatusDb(logInfo.DbConnection);

            foreach (var update in Updates)
            {
                // Delete then add makes a set request replace any existing row for that status,
                // while a clear only deletes.
                toolStatusDb.Delete(update.ToolStatus);
                if (!update.Clearing)
                {
                    toolStatusDb.Add(update.ToolStatus);
                }
            }
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            // Any update that wants to clear a status must be ignored if it isn't set, because its log
            //  will not be written
            var statusGetter = new WcfToolStatusGetter(logInfo.DbConnection);
            // Removing here also shrinks the list the service updater reads, so later steps see
            // only requests that act. A clear of status 3 on tool 5 with no such row is dropped.
            Updates.RemoveAll(u => u.Clearing && statusGetter.GetByToolIdAndStatusId(u.ToolStatus.ToolID, u.ToolStatus.StatusID) == null);

            // Never reports errors; filtering the list is its only effect.
            return new List<ValidationError>();
        }

        public List<WcfEventLog> CachedEventLogs { get; private set; }
    }
}
