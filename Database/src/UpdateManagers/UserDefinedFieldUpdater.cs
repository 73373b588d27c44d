/*
 * Adds, updates or deletes one user-defined field by ID, pairing each add or delete of the field
 * row with a column change on the same connection. ManageUpdate loads the stored field into
 * mPreviousItem before writing. LogChanges and GetPreviousInfo use that stored field, so they see
 * nothing previous until ManageUpdate has run.
 */
using Database.ChangeLogging;
using Database.Getters;
using Database.UserDefinedFields;
using Database.Validators;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using System.Collections.Generic;

namespace Database.UpdateManagers
{
    public class UserDefinedFieldUpdater : IDbUpdateManager
    {
        readonly private WcfUserDefinedField mUpdate;
        private WcfUserDefinedField mPreviousItem;

        readonly private bool mUseDbIdentity;

        public ConditionLocations ConditionLocation { get; } = ConditionLocations.UserDefinedFieldUpdater;

        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        public UserDefinedFieldUpdater(WcfUserDefinedField update, bool useDbIdentity = false)
        {
            mUpdate = update;
            mUseDbIdentity = useDbIdentity;
        }

        public string GetUpdateType()
        {
            return "UserDefinedFieldUpdater";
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
            return UserDefinedFieldChangeLogger.LogChanges(mUpdate, mPreviousItem, logInfo);
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return WcfUserDefinedFieldValidator.Validate(mUpdate, logInfo.DbConnection, mUseDbIdentity);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            var udfDb = new Update.UserDefinedFieldDb(logInfo.DbConnection, mUseDbIdentity);
            mPreviousItem = new WcfUserDefinedFieldGetter(logInfo.DbConnection).GetByPrimaryKey(mUpdate.ID);
            if (mPreviousItem == null)
            {
                // A delete request for a field that is not stored does nothing and raises no
                // error.
                if (!mUpdate.Delete)
                {
                    udfDb.Add(mUpdate);
                    // The field row is added before AddColumn, and on delete DropColumn runs
                    // before the row is removed, so the column call always happens while the row
                    // exists.
                    mUpdate.AddColumn(logInfo.DbConnection);
                }
            }
            else if (mUpdate.Delete)
            {
                mUpdate.DropColumn(logInfo.DbConnection);
                udfDb.Delete(mUpdate);
            }
            else
            {
                // An update touches only the field row; no column call is made here.
                udfDb.Update(mUpdate);
            }
        }
    }
}
