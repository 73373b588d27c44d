/*
 * Updates an existing ROI record; it never adds or deletes one. ManageUpdate reads the stored row
 * by ID and overwrites it if found. If it isn't found, it writes an error to the log and returns
 * without throwing. Validate checks only the object itself, and LogChanges returns an empty list,
 * so no change events come from this class.
 */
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
    public class RoiUpdater : IDbUpdateManager
    {
        #region Members

        private readonly bool mUseDbIdentity;
        private readonly WcfRoi mUpdate;
        private WcfRoi mPreviousItem;
        private readonly bool mWritePendingUpdates;
        private readonly int mDeviceLocationId;
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.ValidationErrors |
                                                               ConditionLocations.Updates |
                                                               ConditionLocations.UpdateBuilder;
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        #endregion

        #region Constructor

        public RoiUpdater(WcfRoi update, bool useDbIdentity, int deviceLocationId)
        {
            mUseDbIdentity = useDbIdentity;
            mUpdate = update;
            mWritePendingUpdates = !mUseDbIdentity;
            mDeviceLocationId = deviceLocationId;
        }

        #endregion

        #region IDbUpdateManager

        public string GetUpdateType()
        {
            return "RoiUpdater";
        }

        public string GetUpdateInfo()
        {
            return mUpdate?.LogInfo() ?? "(Empty)";
        }

        public string GetPreviousInfo()
        {
            return mPreviousItem?.LogInfo() ?? "(Empty)";
        }

        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            return new List<WcfEventLog>();
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            // Only the object's own fields are checked; no database lookup is made.
            return WcfRoiValidator.Validate(mUpdate);
        }

        public void ManageUpdate(LogInfo logInfo)
        {

            RoiDb db = new RoiDb(logInfo.DbConnection, mUseDbIdentity);
            // The lookup result becomes mPreviousItem for GetPreviousInfo; it stays null when the
            // ID is missing.
            mPreviousItem = new WcfRoiGetter(logInfo.DbConnection).GetByPrimaryKey(mUpdate.ID);
            if (mPreviousItem != null)
            {
                db.Update(mUpdate);
            }
            else
            {
                // A missing ID is logged and not thrown, so the surrounding update goes on without
                // a write for this ROI.
                Log.Write(Log.Type.ERROR, $"Roi ID {mUpdate.ID} not found in db.  No update performed.");
            }
        }

        #endregion
    }
}
