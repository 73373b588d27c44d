/*
 * Applies one notification change to the database. ManageUpdate looks up the stored notification
 * that has the same source and destination, then adds, deletes or updates it. The stored row it
 * finds is kept in mPreviousItem, so GetPreviousInfo and LogChanges can compare old with new;
 * before ManageUpdate runs they see no previous item. Validate checks the update with the same
 * connection and identity flag. Nothing in this class adds to RecordedEvents.
 */
using Common;
using Database.ChangeLogging;
using Database.Update;
using Database.Validators;
using System;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class NotificationUpdater : IDbUpdateManager
    {
        #region Members

        /// <summary>
        /// Set by the constructor and never replaced; ManageUpdate uses its source and destination
        /// as the lookup key.
        /// </summary>
        private WcfNotificationUpdate mUpdate;
        private WcfNotificationUpdate mPreviousItem;
        private bool mUseDbIdentity;
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.ValidationErrors |
                                                               ConditionLocations.Updates |
                                                               ConditionLocations.UpdateController |
                                                               ConditionLocations.UpdateBuilder;
        List<WcfEventLog> mRecordedEvents = new List<WcfEventLog>();

        #endregion

        #region Constructor

        public NotificationUpdater(WcfNotificationUpdate update, bool useDbIdentity = false)
        {
            mUpdate = update;
            mUseDbIdentity = useDbIdentity;
        }

        #endregion

        #region IDbUpdateManager

        public List<WcfEventLog> RecordedEvents
        {
            get
            {
                return mRecordedEvents;
            }
        }

        public string GetPreviousInfo()
        {
            // Gives "(Empty)" until ManageUpdate has run, and also when no stored notification
            // matched.
            return mPreviousItem?.LogInfo() ?? "(Empty)";
        }

        public string GetUpdateInfo()
        {
            return mUpdate?.LogInfo() ?? "(Empty)";
        }

        public string GetUpdateType()
        {
            return "NotificationUpdater";
        }

        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            return NotificationChangeLogger.LogChanges(mUpdate, mPreviousItem, logInfo);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            NotificationsDb dbNotifs = new NotificationsDb(logInfo.DbConnection, mUseDbIdentity);
            // The match uses source and destination rather than an id, so an update of an existing
            // pair overwrites that pair's row.
            mPreviousItem = dbNotifs.GetForSourceAndDestination(mUpdate);

            if (mPreviousItem == null)
            {
                // Deleting a pair that has no stored row throws instead of doing nothing, so the
                // caller sees the failure.
                if (mUpdate.Delete)
                {
                    throw new System.ArgumentException(string.Format("Cannot delete non-existing notifications at source location id {0}", mUpdate.SourceLocationId));
                }
                dbNotifs.Add(mUpdate);
            }
            else if (mUpdate.Delete)
            {
                // The delete also goes by source and destination, the same key used by the lookup
                // above.
                dbNotifs.DeleteForSourceAndDestination(mUpdate);
            }
            else
            {
                // A stored match exists and this is not a delete, so the row is overwritten.
                dbNotifs.Update(mUpdate);
            }
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return WcfNotificationUpdateValidator.Validate(mUpdate, logInfo.DbConnection, mUseDbIdentity);
        }

        #endregion
    }
}
