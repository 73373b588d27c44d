/*
 * Applies one report change to the database. Validate checks the update first, then ManageUpdate
 * reads the stored report by Id and adds, updates or deletes it. LogChanges compares the update
 * with that stored copy, so it and GetPreviousInfo need ManageUpdate to have run first.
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
    /// <summary>
    /// Update manager for a report, looked up by Id.
    /// </summary>
    public class ReportUpdater : IDbUpdateManager
    {
        #region Members

        private WcfReport mUpdate;
        /// <summary>
        /// Stays null until ManageUpdate runs, and also when no report with the update's Id is
        /// stored, so the change logger then gets no previous item.
        /// </summary>
        private WcfReport mPreviousItem;
        private bool mUseDbIdentity;
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.ValidationErrors |
                                                               ConditionLocations.Updates |
                                                               ConditionLocations.UpdateController |
                                                               ConditionLocations.UpdateBuilder;
        /// <summary>
        /// Nothing in this class adds entries; the list is only exposed through RecordedEvents.
        /// </summary>
        List<WcfEventLog> mRecordedEvents = new List<WcfEventLog>();

        #endregion

        #region Constructor

        public ReportUpdater(WcfReport update, bool useDbIdentity = false)
        {
            mUpdate = update;
            mUseDbIdentity = useDbIdentity;
        }

        #endregion

        #region IDbUpdateManager

        public string GetUpdateType()
        {
            return "ReportUpdater";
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
            return ReportChangeLogger.LogChanges(mUpdate, mPreviousItem, logInfo);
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
            return WcfReportUpdateValidator.Validate(mUpdate, logInfo.DbConnection, mUseDbIdentity);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            ReportDb dbReport = new ReportDb(logInfo.DbConnection, mUseDbIdentity);
            // Must come before the branch below, which chooses add, update or delete by whether
            // this lookup finds a stored report.
            mPreviousItem = new WcfReportGetter(logInfo.DbConnection).GetByPrimaryKey(mUpdate.Id);
            // A delete of a missing report throws, as in the scheduled report updater, so the
            // update fails instead of adding a row.
            if (mPreviousItem == null)
            {
                if (mUpdate.Delete)
                    throw new System.ArgumentException($"Cannot delete non-existing report id {mUpdate.Id}");
                // An Id with no stored report and no delete flag becomes an insert.
                dbReport.Add(mUpdate);
            }
            else
            {
                // Delete is given only the Id, so the update's other fields are ignored here.
                if (mUpdate.Delete)
                    dbReport.Delete(mUpdate.Id);
                else
                    dbReport.Update(mUpdate);
            }
        }

        #endregion
    }
}
