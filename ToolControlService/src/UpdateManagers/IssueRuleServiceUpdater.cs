/*
 * Applies an issue rule change through IssueRuleUpdater. It gives the base an
 * IssueRuleUpdateCallback on the same object, plus a pending update of type IssueRule.
 */
using System;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    class IssueRuleServiceUpdater : AbstractServiceUpdater 
    {
        readonly WcfIssueRule mUpdate;

        public IssueRuleServiceUpdater(WcfIssueRule update) : 
            base(new Database.UpdateManagers.IssueRuleUpdater(update))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new IssueRuleUpdateCallback(mUpdate);
        }

        /// <summary>
        /// Keyed by the rule's CategoryId, not by a rule id. For example, a rule in category 7
        /// yields (IssueRule, 7, updateTime), the same key as any other rule in that category.
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return new WcfPendingUpdate(
                            ToolControlSystem.Enums.PendingUpdateTypes.IssueRule,
                            mUpdate.CategoryId,
                            updateTime);
        }
    }
}
