/*
 * Applies a category add, update or delete together with the category's master tool links. The
 * stored category is read first into mPreviousItem, which decides between add and update and feeds
 * GetPreviousInfo and LogChanges. With isServiceDb set, link changes go through the overload that
 * returns event logs, which are gathered in RecordedEvents, and a delete also writes a Deleted
 * event log. Otherwise the links change without any events being recorded.
 */
using System.Collections.Generic;
using System.Data.Common;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.Validators;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class CategoryUpdater : IDbUpdateManager
    {
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.ChargerBox | ConditionLocations.DevicePage;

        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        private readonly WcfCategoryUpdate mUpdate;
        private WcfCategory mPreviousItem;
        /// <summary>
        /// Selects the event-recording paths for deletes and link changes, and is also passed to
        /// CategoryDb.
        /// </summary>
        private readonly bool mIsServiceDb;

        public CategoryUpdater(WcfCategoryUpdate update, bool isServiceDb = false)
        {
            mUpdate = update;
            mIsServiceDb = isServiceDb;
        }

        public string GetUpdateType()
        {
            return "CategoryUpdater";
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
            return CategoryChangeLogger.LogChanges(mUpdate.Category, mPreviousItem, logInfo);
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return WcfCategoryUpdateValidator.Validate(mUpdate);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            var dbUpdate = new CategoryDb(logInfo.DbConnection, mIsServiceDb);
            var getter = new WcfCategoryGetter(logInfo.DbConnection);
            mPreviousItem = getter.GetByPrimaryKey(mUpdate.Category.Id);
            if (mUpdate.Delete)
            {
                // Deleting a category that is not stored returns without writing or logging
                // anything.
                if (mPreviousItem == null)
                    return;

                if (mIsServiceDb)
                {
                    // Passing an empty id list clears every master tool link before the category
                    // row itself is removed.
                    RecordedEvents.AddRange(new CategoryMasterToolsDb(logInfo)
                        .UpdateMasterToolsForCategory(mUpdate.Category.Id, new List<int>()));
                    var eventLog = CategoryLogBuilder.Deleted(logInfo.LogTime, logInfo.EmployeeId, mUpdate.Category.Id, mPreviousItem.Name);
                    // The Deleted entry is written through EventLogDb and also kept in
                    // RecordedEvents, after the events for the link changes.
                    new EventLogDb(logInfo.DbConnection, mIsServiceDb).AddEventLog(eventLog);
                    RecordedEvents.Add(eventLog);
                }
                else
                {
                    new CategoryMasterToolsDb(logInfo.DbConnection).UpdateMasterToolsForCategory(mUpdate.Category.Id, new List<int>());
                }
                dbUpdate.Delete(mPreviousItem);
            }
            else
            {
                if (mPreviousItem == null)
                {
                    dbUpdate.Add(mUpdate.Category);
                }
                else
                {
                    dbUpdate.Update(mUpdate.Category);
                }


                // A null MasterToolIds leaves the stored links unchanged, while an empty list
                // clears them all. Links are written only after the category row has been added or
                // updated.
                if (mUpdate.MasterToolIds != null)
                {
                    if (mIsServiceDb)
                    {
                        RecordedEvents.AddRange(new CategoryMasterToolsDb(logInfo)
                            .UpdateMasterToolsForCategory(mUpdate.Category.Id, mUpdate.MasterToolIds));
                    }
                    else
                    {
                        new CategoryMasterToolsDb(logInfo.DbConnection).UpdateMasterToolsForCategory(mUpdate.Category.Id, mUpdate.MasterToolIds);
                    }
                }
            }
        }
    }
}
