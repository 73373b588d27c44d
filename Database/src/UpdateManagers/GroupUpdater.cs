/*
 * Applies one group update plus its employee and location-profile lists. ManageUpdate reads the
 * stored group and then adds, deactivates or updates it. Afterwards it replaces memberships and
 * profiles for each list the update carries, and a null list is left as stored. Deactivation
 * empties both lists so those later steps strip the group's relations, and it also deletes the
 * group's notifications and scheduled reports. LogChanges compares against the previous group
 * captured in ManageUpdate, so it runs after it.
 */
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;
using Database.Update;
using ChangeLogging = Database.ChangeLogging;
using Database.Getters;

namespace Database.UpdateManagers
{
    public class GroupUpdater : IDbUpdateManager
    {
        private readonly WcfGroupUpdate mUpdate;
        private WcfGroup mPreviousItem;
        private readonly bool mIsServiceDb;

        public ConditionLocations ConditionLocation { get; } = ConditionLocations.GroupDb;
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        public GroupUpdater(WcfGroupUpdate update, bool isServiceDb)
        {
            mUpdate = update;
            mIsServiceDb = isServiceDb;
        }

        public string GetUpdateType()
        {
            return "GroupUpdater";
        }

        public string GetUpdateInfo()
        {
            return mUpdate?.LogInfo() ?? "(Empty)";
        }

        public string GetPreviousInfo()
        {
            return mPreviousItem?.LogInfo() ?? "(Empty)";
        }

        public List<WcfEventLog> LogChanges(ChangeLogging.LogInfo logInfo)
        {
            return ChangeLogging.GroupChangeLogger.LogChanges(mUpdate.Group, mPreviousItem, logInfo);
        }

        public List<ValidationError> Validate(ChangeLogging.LogInfo logInfo)
        {
            return Validators.WcfGroupUpdateValidator.Validate(mUpdate, logInfo.DbConnection, mIsServiceDb);
        }

        public void ManageUpdate(ChangeLogging.LogInfo logInfo)
        {
            var groupDb = new GroupDb(logInfo.DbConnection, mIsServiceDb);
            if (!mIsServiceDb)
            {
                // Outside the service database, the name clearing call runs before the stored
                // group is read.
                groupDb.ClearUniqueFieldsNotAssignedToGroup(mUpdate.Group.Id, mUpdate.Group.Name);
            }
            var groupGetter = new WcfGroupGetter(logInfo.DbConnection, null, null);
            // Null sends the group to Add; otherwise it decides whether this is a move to
            // deactivated.
            mPreviousItem = groupGetter.GetByPrimaryKey(mUpdate.Group.Id);
            if (mPreviousItem == null)
            {
                groupDb.Add(mUpdate.Group);
            }
            else if (!mPreviousItem.Deactivated && mUpdate.Group.Deactivated) //Move to deactivated
            {
                // The incoming group is written as sent; unlike the employee path, the stored row
                // is not reloaded.
                groupDb.Update(mUpdate.Group);

                // Empty rather than null, so the membership and profile steps below run with
                // nothing to keep.
                mUpdate.Employees = new List<int>(0);
                mUpdate.LocationProfiles = new List<WcfProfileRelation>(0);

                // Delete notifications for group
                var notificationsDb = new NotificationsDb(logInfo.DbConnection, mIsServiceDb);
                var deletedNotifications = notificationsDb.DeleteForGroup(mUpdate.Group.Id, mIsServiceDb);
                // Logs for deleted notifications are made only in the service database, where they
                // are written to the event log and RecordedEvents.
                if (deletedNotifications.Count > 0 && mIsServiceDb)
                {
                    var eventLogDb = new EventLogDb(logInfo.DbConnection, mIsServiceDb);
                    foreach (var update in deletedNotifications)
                    {
                        var logList = ChangeLogging.NotificationChangeLogger.LogChanges(update, null, logInfo);
                        foreach (var log in logList)
                        {
                            eventLogDb.AddEventLog(log);
                        }
                        RecordedEvents.AddRange(logList);
                    }
                }
                // Delete scheduled reports for group
                var scheduledReportsDb = new ScheduledReportDb(logInfo.DbConnection, mIsServiceDb);
                scheduledReportsDb.DeleteForGroupId(mUpdate.Group.Id);
            }
            else
            {
                groupDb.Update(mUpdate.Group);
            }
            if (mUpdate.Employees != null)
            {
                // The service-database variant is built from the full logInfo; the events it
                // returns go into RecordedEvents.
                var employeesDb = mIsServiceDb ? new EmployeesGroupsDb(logInfo) : new EmployeesGroupsDb(logInfo.DbConnection);
                RecordedEvents.AddRange(employeesDb.UpdateEmployeesForGroup(mUpdate.Group.Id, mUpdate.Employees));
            }
            if (mUpdate.LocationProfiles != null)
            {
                // Same split for profiles; returned events are appended after the membership
                // events.
                var profilesDb = mIsServiceDb ? new GroupsLocationsProfilesDb(logInfo) : new GroupsLocationsProfilesDb(logInfo.DbConnection);
                RecordedEvents.AddRange(profilesDb.UpdateLocationProfilesForGroup(mUpdate.Group.Id, mUpdate.LocationProfiles));
            }
        }
    }
}
