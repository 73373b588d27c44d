/*
 * Adds, updates or deletes one scheduled report by id. ManageUpdate first reads the stored report
 * into mPreviousItem. Then it acts on what it found: a missing report is added, or the call throws
 * if it was a delete; a found report is deleted by id or overwritten. LogChanges looks up the
 * logging setting of the report's parent location and gives it to the change logger with the old
 * and new reports.
 */
using Common;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.Validators;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class ScheduledReportUpdater : IDbUpdateManager
    {
        #region Members

        private WcfScheduledReport mUpdate;
        private WcfScheduledReport mPreviousItem;
        private bool mUseDbIdentity;
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.ValidationErrors |
                                                               ConditionLocations.Updates |
                                                               ConditionLocations.UpdateController |
                                                               ConditionLocations.UpdateBuilder;
        List<WcfEventLog> mRecordedEvents = new List<WcfEventLog>();

        #endregion

        #region Constructor

        public ScheduledReportUpdater(WcfScheduledReport update, bool useDbIdentity = false)
        {
            mUpdate = update;
            mUseDbIdentity = useDbIdentity;
        }

        #endregion

        #region IDbUpdateManager

        public string GetUpdateType()
        {
            return "ScheduledReportUpdater";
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
            // This runs a database lookup on each call, keyed by the update's LocationId rather
            // than the stored report's.
            int locationLoggingParent = new LocationTreeDb(logInfo.DbConnection).GetParentLocationLoggingForLocationId(mUpdate.LocationId);
            return ScheduledReportChangeLogger.LogChanges(mUpdate, mPreviousItem, locationLoggingParent, logInfo);
        }

        public List<WcfEventLog> RecordedEvents
        {
            get
            {
                return mRecordedEvents;
            }
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return WcfScheduledReportValidator.Validate(mUpdate, logInfo.DbConnection, mUseDbIdentity);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            ScheduledReportDb dbScheduledReports = new ScheduledReportDb(logInfo.DbConnection, mUseDbIdentity);
            // Kept for GetPreviousInfo and LogChanges; it is null when the id is new.
            mPreviousItem = new WcfScheduledReportGetter(logInfo.DbConnection).GetByPrimaryKey(mUpdate.Id);
            if (mPreviousItem == null)
            {
                if (mUpdate.Delete)
                {
                    // Deleting an id with no stored report throws rather than doing nothing.
                    throw new System.ArgumentException($"Cannot delete non-existing scheduled report id {mUpdate.Id}");
                }
                dbScheduledReports.Add(mUpdate);
            }
            else if (mUpdate.Delete)
            {
                // A delete needs only the id; the update's other fields are ignored.
                dbScheduledReports.Delete(mUpdate.Id);
            }
            else
            {
                // The report exists and this is not a delete, so all of its stored fields are
                // overwritten.
                dbScheduledReports.Update(mUpdate);

            }
        }

        #endregion
    }
}
