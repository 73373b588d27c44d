using Common;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.Validators;
using System;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    /// <summary>
    /// Update manager for a pocket; it only updates existing pockets and never adds or deletes
    /// them.
    /// </summary>
    public class PocketUpdater : IDbUpdateManager
    {
        #region Members

        private readonly bool mUseDbIdentity;
        private readonly WcfPocket mUpdate;
        private WcfPocket mPreviousItem;
        private readonly bool mWritePendingUpdates;
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.ValidationErrors |
                                                               ConditionLocations.Updates |
                                                               ConditionLocations.UpdateController |
                                                               ConditionLocations.UpdateBuilder;
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        #endregion

        #region Constructor

        public PocketUpdater(WcfPocket update, bool useDbIdentity, bool writePendingUpdates)
        {
            mUseDbIdentity = useDbIdentity;
            mUpdate = update;
            mWritePendingUpdates = writePendingUpdates;
        }

        #endregion

        #region IDbUpdateManager

        public string GetUpdateType()
        {
            return "PocketUpdater";
        }

        public string GetUpdateInfo()
        {
            return mUpdate?.LogInfo() ?? "(Empty)";
        }

        public string GetPreviousInfo()
        {
            return mPreviousItem?.LogInfo() ?? "(Empty)";
        }

        /// <summary>
        /// Log changes especially related to someting we're doing for MTConnect (e.g. charge event relating to rahk count) - the basic change log entry will be done in EventLogger
        /// </summary>
        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            // With database identity no change-log events come from here.
            if (mUseDbIdentity)
            {
                // for service, we log the changes in Memory events rather than DB events.
                return new List<WcfEventLog>();
            }
            // The parent location's logging setting and the pocket's tool, which may be null, are
            // looked up for the change logger.
            int locationLogging = new LocationTreeDb(logInfo.DbConnection).GetParentLocationLoggingForLocationId(mUpdate.LocationID);
            int? toolId = new WcfToolGetter(logInfo.DbConnection).GetByPocketId(mUpdate.ID)?.ID;
            return PocketChangeLogger.LogChanges(mUpdate, mPreviousItem, locationLogging, toolId, logInfo);
        }

        /// <summary>
        /// Validate the pocket update (used for new pockets and pocket updates on a modified device - this is always service side)
        /// </summary>
        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return WcfPocketValidator.Validate(mUpdate, logInfo.DbConnection, mUseDbIdentity);
        }

        /// <summary>
        /// Manages pocket update - only done from service, e.g. when pockets are updated from CSV, initialized from JSON, 
        /// or if pockets were updated offline and the device reconnects.  Uses Database Time on the Service
        /// </summary>
        public void ManageUpdate(LogInfo logInfo)
        {
            PocketsDb dbp = new PocketsDb(logInfo.DbConnection, mUseDbIdentity);
            mPreviousItem = new WcfPocketGetter(logInfo.DbConnection).GetByPrimaryKey(mUpdate.ID);
            // A missing pocket is logged as an error and ignored rather than thrown, so the batch
            // goes on.
            if (mPreviousItem != null)
            {
                dbp.Update(mUpdate);

                // Pending updates are written only after a successful update and only when the
                // constructor asks for them.
                if (mWritePendingUpdates)
                {
                    // The pending update is keyed by the pocket id and location and is stamped
                    // with UTC now, not with logInfo.LogTime.
                    WcfPendingUpdate pendingUpdate = new WcfPendingUpdate
                    {
                        UpdateId = mUpdate.ID,
                        TimeUpdated = DateTime.UtcNow,
                        LocationId = mUpdate.LocationID,
                        UpdateType = PendingUpdateTypes.PocketUpdated | PendingUpdateTypes.ControllerDBChange
                    };
                    new PendingUpdateDb(logInfo.DbConnection).UpdateForDevice(pendingUpdate);
                }
            }
            else
            {
                Log.Write(Log.Type.ERROR, $"Pocket ID {mUpdate.ID} not found in db.  No update performed.");
            }
        }

        #endregion
    }
}
