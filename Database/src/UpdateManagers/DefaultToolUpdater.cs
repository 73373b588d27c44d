using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.Validators;

namespace Database.UpdateManagers
{
    /// <summary>
    /// Applies a batch of default tools in list order. Change events are written here during
    /// ManageUpdate, not through LogChanges.
    /// </summary>
    public class DefaultToolUpdater : IDbUpdateManager
    {        
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.ServiceDefaultTool;
        
        private readonly List<WcfEventLog> mRecordedEvents = new List<WcfEventLog>();
        /// <summary>
        /// Get the list of recorded events.
        /// </summary>
        public List<WcfEventLog> RecordedEvents => mRecordedEvents;

        private readonly List<WcfDefaultTool> mUpdateList;
        /// <summary>
        /// Holds only the last item processed, so after a batch GetPreviousInfo describes just the
        /// final tool.
        /// </summary>
        private WcfDefaultTool mPreviousItem;
        
        private readonly bool mIsServiceDb;

        ///<summary>
        /// Constructor
        ///</summary>
        public DefaultToolUpdater(List<WcfDefaultTool> updateList, bool isServiceDb)
        {
            mUpdateList = updateList;
            mIsServiceDb = isServiceDb;
        }
        
        /// <summary>
        /// Return information about the Default Tool change for logging purposes
        /// </summary>
        public string GetPreviousInfo()
        {
            return mPreviousItem?.LogInfo() ?? ClassConstants.EmptyItem;
        }

        /// <summary>
        /// Return information about the WcfDefaultTool updates for logging purposes
        /// </summary>
        public string GetUpdateInfo()
        {
            return mUpdateList == null
                ? ClassConstants.EmptyItem
                : string.Join("\n", mUpdateList.Select(u => u.LogInfo()));
        }

        ///<summary>
        /// GetUpdateType: return the update class type name
        ///</summary>
        public string GetUpdateType()
        {
            return nameof(DefaultToolUpdater);
        }
        
        /// <summary>
        /// Log all pertinent changes from this Default Tool update.
        /// Changes are recorded while the update is managed, so this returns an empty list.
        /// </summary>
        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            return new List<WcfEventLog>();
        }

        /// <summary>
        /// Validate that this Default Tool update fits all data constraints
        /// </summary>
        public List<ValidationError> Validate(LogInfo logInfo)
        {
            var errors = new List<ValidationError>();
            // mUpdateList is used without a null check here and in ManageUpdate. Only
            // GetUpdateInfo allows for null.
            foreach (var item in mUpdateList)
            {
                errors.AddRange(
                    WcfDefaultToolValidator.Validate(item, logInfo.DbConnection, mIsServiceDb));
            }

            return errors;
        }

        /// <summary>
        /// Updates the Default Tool table and relationships for the data received
        /// </summary>
        public void ManageUpdate(LogInfo logInfo)
        {
            var defaultToolDb = new DefaultToolDb(logInfo.DbConnection, mIsServiceDb);
            var defaultToolGetter = new WcfDefaultToolGetter(logInfo.DbConnection);
            var pendingUpdateDb = new PendingUpdateDb(logInfo.DbConnection);
            // A single timestamp is taken, so every pending update in one batch carries the same
            // time.
            var logTime = DateTime.UtcNow;
            foreach (var item in mUpdateList)
            {
                // This is read before Add or Update so the change logger can compare the item
                // against its old state.
                mPreviousItem = defaultToolGetter.GetByPrimaryKey(item.Id);
                if (mPreviousItem == null)
                {
                    //add
                    defaultToolDb.Add(item);
                }
                else
                {
                    //update
                    defaultToolDb.Update(item);
                }
                // Change events and device notifications are produced only on the service
                // database.
                if (mIsServiceDb)
                {
                    // The events are collected across the whole batch and written once after the
                    // loop.
                    mRecordedEvents.AddRange(DefaultToolChangeLogger.LogChanges(item, mPreviousItem, logInfo));
                    //set pending update
                    pendingUpdateDb.UpdateForActiveDevices(new WcfPendingUpdate(PendingUpdateTypes.DefaultTool, item.Id, logTime));
                }
            }
            if (mIsServiceDb)
            {
                // Events are stored in the database here and not handed back from LogChanges, so
                // the caller will not log them a second time.
                new EventLogDb(logInfo.DbConnection, mIsServiceDb).AddEventLogs(mRecordedEvents);
            }
        }
    }
}
