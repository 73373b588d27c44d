/*
 * Applies one issue rule change keyed by CategoryId: a delete request removes the stored rule,
 * otherwise the rule is added when none exists for that category or updated when one does.
 * Validate checks only the rule object, without the database. LogChanges diffs against the rule
 * read in ManageUpdate, so it belongs after that call.
 */
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;
using Database.Update;
using ChangeLogging = Database.ChangeLogging;
using Database.Getters;

namespace Database.UpdateManagers
{
    public class IssueRuleUpdater : IDbUpdateManager
    {
        private readonly WcfIssueRule mUpdate;
        private WcfIssueRule mPreviousItem;

        public ConditionLocations ConditionLocation { get; } = ConditionLocations.IssueRuleDb;
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        public IssueRuleUpdater(WcfIssueRule update)
        {
            mUpdate = update;
        }

        public string GetUpdateType()
        {
            return "IssueRuleUpdater";
        }

        public string GetUpdateInfo()
        {
            return mUpdate?.LogInfo() ?? "(Empty)";
        }

        public string GetPreviousInfo()
        {
            return mPreviousItem?.LogInfo() ?? "(Empty)";
        }

        public List<WcfEventLog> LogChanges(ChangeLogging.LogInfo logInfo)
        {
            return ChangeLogging.IssueRuleChangeLogger.LogChanges(mUpdate, mPreviousItem, logInfo);
        }

        public List<ValidationError> Validate(ChangeLogging.LogInfo logInfo)
        {
            return Validators.WcfIssueRuleValidator.Validate(mUpdate);
        }

        public void ManageUpdate(ChangeLogging.LogInfo logInfo)
        {
            var issueRuleDb = new IssueRuleDb(logInfo.DbConnection);
            var issueRuleGetter = new WcfIssueRuleGetter(logInfo.DbConnection, null, null);
            // Read before any branch, so the delete, add and update choices share it and
            // LogChanges has the old value.
            mPreviousItem = issueRuleGetter.GetByPrimaryKey(mUpdate.CategoryId);
            if (mUpdate.Delete)
            {
                if (mPreviousItem != null)
                {
                    issueRuleDb.Delete(mUpdate.CategoryId);
                }
                else
                {
                    // Deleting a category that has no stored rule is not an error; it is only
                    // written to the log file.
                    Common.Log.Write("Ignoring delete for item not in db: " + mUpdate.LogInfo());
                }
            } 
            else if (mPreviousItem == null)
            {
                // No stored rule for this category, so the rule is inserted as new.
                issueRuleDb.Add(mUpdate);
            }            
            else
            {
                issueRuleDb.Update(mUpdate);
            }
        }
    }
}
