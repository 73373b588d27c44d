/*
 * Adds, updates or deletes one unit row, choosing the action by whether a unit with the same Id
 * already exists. ManageUpdate loads that existing unit into mPreviousItem, which LogChanges and
 * GetPreviousInfo then use. Until ManageUpdate has run, they report no previous unit.
 */
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.Validators;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using System;
using System.Collections.Generic;

namespace Database.UpdateManagers
{
    public class UnitUpdater : IDbUpdateManager
    {
        /// <summary>
        /// The requested unit state; its Delete flag turns the request into a removal.
        /// </summary>
        readonly private WcfUnit mUpdate;
        private WcfUnit mPreviousItem;

        /// <summary>
        /// Passed to both the validator and UnitDb; it also decides whether deleting a missing unit
        /// throws.
        /// </summary>
        readonly private bool mUseDbIdentity;

        public ConditionLocations ConditionLocation { get; } = ConditionLocations.UnitUpdater;

        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        public UnitUpdater(WcfUnit update, bool useDbIdentity = false)
        {
            mUpdate = update;
            mUseDbIdentity = useDbIdentity;
        }

        public string GetUpdateType()
        {
            return "UnitUpdater";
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
            return UnitChangeLogger.LogChanges(mUpdate, mPreviousItem, logInfo);
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return WcfUnitValidator.Validate(mUpdate, logInfo.DbConnection, mUseDbIdentity);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            var unitDb = new UnitDb(logInfo.DbConnection, mUseDbIdentity);
            // The lookup decides the case: no row with Delete false adds, a row with Delete true
            // deletes, and a row with Delete false updates.
            mPreviousItem = new WcfUnitGetter(logInfo.DbConnection).GetByPrimaryKey(mUpdate.Id);
            if (mPreviousItem == null)
            {
                if (mUpdate.Delete)
                {
                    // Deleting a missing unit throws only when using DB identity; otherwise the
                    // request does nothing.
                    if (mUseDbIdentity)
                    {
                        //throw an exception for now (needed if we don't check for mUseDbIdentity in Validate)
                        throw new ArgumentException($"Cannot delete non-existing unit id {mUpdate.Id}");
                    }
                }
                else
                {
                    unitDb.Add(mUpdate);
                }
            }
            else if (mUpdate.Delete)
            {
                unitDb.Delete(mUpdate);
            }
            else
            {
                unitDb.Update(mUpdate);
            }
        }
    }
}
