/*
 * Turns an issue-rule save into event-log entries keyed by category id and rule name, separating
 * add, delete and in-place edits.
 */
using System.Collections.Generic;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class IssueRuleChangeLogger
    {

        public static List<WcfEventLog> LogChanges(this WcfIssueRule update, WcfIssueRule old, LogInfo info)
        {
            var logList = new List<WcfEventLog>();
            // A new rule that arrives already flagged for deletion logs nothing. Deleting a rule
            // with no previous record also logs nothing.
            if (old == null && !update.Delete)
            {
                logList.Add(IssueRuleLogBuilder.Added(info.LogTime, info.EmployeeId, update.CategoryId, update.Name));
            }
            if (update.Delete)
            {
                if (old != null)
                {
                    logList.Add(IssueRuleLogBuilder.Deleted(info.LogTime, info.EmployeeId, update.CategoryId, update.Name));
                }
            } else if (old != null)
            {
                if (old.Name != update.Name)
                {
                    logList.Add(IssueRuleLogBuilder.NameChanged(info.LogTime, info.EmployeeId, update.CategoryId, old.Name, update.Name));
                }
                // The rule is compared in its serialized form, so any textual difference counts as
                // a change. The entry records no old or new content.
                if (old.RuleSerialized != update.RuleSerialized)
                {
                    logList.Add(IssueRuleLogBuilder.RuleChanged(info.LogTime, info.EmployeeId, update.CategoryId, update.Name));
                }
            }
            return logList;
        }


    }
}
