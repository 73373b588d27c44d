/*
 * Applies one employee token change: a delete flag removes the token row for that employee id,
 * otherwise the token is added when no row exists or updated when one does. Validate loads every
 * stored token into mExistingTokens and passes that list to the validator. ManageUpdate then
 * reuses the list to find the previous token, or queries by employee id when Validate was never
 * called. LogChanges compares the update with the previous token captured in ManageUpdate, so it
 * has to run after ManageUpdate.
 */
using Database.Update;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class EmployeeTokenUpdater : IDbUpdateManager
    {
        private WcfEmployeeToken mUpdate;
        private WcfEmployeeToken mPreviousItem;
        private LicenseInfo mLicense;
        /// <summary>
        /// Null until Validate runs; once set, ManageUpdate searches this list instead of the
        /// database.
        /// </summary>
        private List<WcfEmployeeToken> mExistingTokens;

        public EmployeeTokenUpdater(WcfEmployeeToken update, LicenseInfo license)
        {
            mUpdate = update;
            mLicense = license;
        }

        public ConditionLocations ConditionLocation => ConditionLocations.EmployeeTokensDb;

        /// <summary>
        /// Builds a new empty list on every read, so nothing added to it is kept.
        /// </summary>
        public List<WcfEventLog> RecordedEvents => new List<WcfEventLog>();

        public string GetPreviousInfo()
        {
            return mPreviousItem?.LogInfo() ?? "(Empty)";
        }

        public string GetUpdateInfo()
        {
            return mUpdate.LogInfo();
        }

        public string GetUpdateType()
        {
            return "EmployeeTokenUpdater";
        }

        public List<WcfEventLog> LogChanges(ChangeLogging.LogInfo logInfo)
        {
            return ChangeLogging.EmployeeTokenChangeLogger.LogChanges(mUpdate, mPreviousItem, logInfo);
        }

        public void ManageUpdate(ChangeLogging.LogInfo logInfo)
        {
            EmployeeTokensDb employeeTokensDb = new EmployeeTokensDb(logInfo.DbConnection);
            if (mExistingTokens == null)
            {
                mPreviousItem = employeeTokensDb.GetByEmployeeId(mUpdate.EmployeeId);
            }
            else
            {
                // FirstOrDefault gives null when no cached token matches, which sends a
                // non-deleted update to Add below.
                mPreviousItem = mExistingTokens.FirstOrDefault(t => t.EmployeeId == mUpdate.EmployeeId);
            }
            if (mUpdate.IsDeleted)
            {
                employeeTokensDb.Delete(mUpdate.EmployeeId);
            }
            else if (mPreviousItem == null)
            {
                employeeTokensDb.Add(mUpdate);
            }
            else
            {
                employeeTokensDb.Update(mUpdate);
            }
        }

        public List<ValidationError> Validate(ChangeLogging.LogInfo logInfo)
        {
            mExistingTokens = new EmployeeTokensDb(logInfo.DbConnection).GetListOfAll();
            return Validators.WcfEmployeeTokenValidator.Validate(mUpdate, mExistingTokens, mLicense);
        }
    }
}
