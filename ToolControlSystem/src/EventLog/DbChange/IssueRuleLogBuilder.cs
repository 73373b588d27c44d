using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for issue rules. A rule is keyed by its category, whose id goes into
    /// DataIDIs; the rule name goes into Data.
    /// </summary>
    public static class IssueRuleLogBuilder
    {
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int categoryId, string name)
            => RootLogBuilder.Create(LogActions.IssueRuleAdded, eventTime, employeeId, EventLogDataTypes.IssueRules, categoryId, name);

        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int categoryId, string name)
            => RootLogBuilder.Create(LogActions.IssueRuleDeleted, eventTime, employeeId, EventLogDataTypes.IssueRules, categoryId, name);

        public static WcfEventLog NameChanged(DateTime? eventTime, int employeeId, int categoryId, string nameWas, string nameIs)
            => RootLogBuilder.Create(LogActions.IssueRuleNameChanged, eventTime, employeeId, EventLogDataTypes.IssueRules, categoryId, EventLog.FormatDataFieldForChange(nameWas, nameIs));

        /// <summary>
        /// Records only the rule name, not the rule contents.
        /// </summary>
        public static WcfEventLog RuleChanged(DateTime? eventTime, int employeeId, int categoryId, string name)
            => RootLogBuilder.Create(LogActions.IssueRuleChanged, eventTime, employeeId, EventLogDataTypes.IssueRules, categoryId, name);
    }
}
