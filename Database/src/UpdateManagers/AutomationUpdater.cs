/*
 * Applies one automation record to the database as a delete, an insert or an update, chosen by
 * whether a row with the same Id is already stored. ManageUpdate reads the stored row into
 * mPreviousItem before it writes anything. GetPreviousInfo and LogChanges compare against that
 * snapshot, so until ManageUpdate has run they report "(Empty)" or treat the record as new.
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
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class AutomationUpdater : IDbUpdateManager
    {
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.Automation | ConditionLocations.ChargerBox | ConditionLocations.DevicePage | ConditionLocations.Dispenser | ConditionLocations.EventLogs;

        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        private readonly WcfAutomation mUpdate;
        private WcfAutomation mPreviousItem;
        private readonly bool mUseDbIdentity;

        public AutomationUpdater(WcfAutomation update, bool useDbIdentity = false)
        {
            mUpdate = update;
            mUseDbIdentity = useDbIdentity;
        }

        public string GetUpdateType()
        {
            return "AutomationUpdater";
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
            return AutomationChangeLogger.LogChanges(mUpdate, mPreviousItem, logInfo);
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return WcfAutomationValidator.Validate(mUpdate);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            var dbUpdate = new AutomationDb(logInfo.DbConnection, mUseDbIdentity);
            var getter = new WcfAutomationGetter(logInfo.DbConnection);
            // The lookup also tests whether the row exists. A null result turns a non-delete
            // request into an insert and turns a delete request into a logged no-op.
            mPreviousItem = getter.GetByPrimaryKey(mUpdate.Id);
            // Delete takes precedence, so a request marked Delete never inserts, even when no row
            // is stored.
            if (mUpdate.Delete)
            {
                if (mPreviousItem != null)
                    dbUpdate.Delete(mUpdate.Id);
                else
                    Log.Write($"Ignoring delete for item not in db: {mUpdate.LogInfo()}");
            }
            else if (mPreviousItem == null)
            {
                dbUpdate.Add(mUpdate);
            }
            else
            {
                dbUpdate.Update(mUpdate);
            }
        }
    }
}
