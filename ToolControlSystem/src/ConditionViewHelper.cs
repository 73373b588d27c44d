/*
 * Combines item status flags into one ConditionViewTypes bit set for display.
 */
using ToolControlSystem.Enums;

namespace ToolControlSystem
{
    public static class ConditionViewHelper
    {
        public static ConditionViewTypes UpdateConditionView(
            bool isStatusAlerted = false,
            bool isManagedOutOfBox = false,
            bool isIssuedReturnable = false,
            bool isIssuedNonReturnable = false,
            bool isMaintenanceAlerted = false,
            bool isMaintenanceWarned = false,
            bool isWaitingForCourier = false,
            bool isWaitingForEmployee = false,
            bool isInTransit = false)
        {
            // Bits are OR-ed onto NoCondition, so several indicators can be set at once.
            ConditionViewTypes conditionView = ConditionViewTypes.NoCondition;

            // The courier, employee and transit bits are set whatever the other flags are.
            if (isWaitingForCourier)
            {
                conditionView |= ConditionViewTypes.WaitingForCourier;
            }
            if (isWaitingForEmployee)
            {
                conditionView |= ConditionViewTypes.WaitingForEmployee;
            }
            if (isInTransit)
            {
                conditionView |= ConditionViewTypes.InTransit;
            }

            // A normally managed item gets a separate indicator for each condition. The issued
            // indicators are suppressed while the item is waiting or in transit, because that
            // state is shown instead.
            if (!isManagedOutOfBox)
            {
                if (isIssuedNonReturnable && !(isWaitingForCourier || isWaitingForEmployee || isInTransit))
                {
                    conditionView |= ConditionViewTypes.IndicatorIssuedConsumable;
                }
                if (isMaintenanceWarned)
                {
                    conditionView |= ConditionViewTypes.IndicatorMaintenanceWarned;
                }
                if (isIssuedReturnable && !(isWaitingForCourier || isWaitingForEmployee || isInTransit))
                {
                    conditionView |= ConditionViewTypes.IndicatorIssued;
                }                
                if (isMaintenanceAlerted)
                {
                    conditionView |= ConditionViewTypes.IndicatorMaintenanceAlert;
                }
                if (isStatusAlerted)
                {
                    conditionView |= ConditionViewTypes.IndicatorAlert;
                }
            }
            else if (isManagedOutOfBox)
            {
                // An item managed out of the box has its conditions folded into two indicators:
                // one for issued or alerted and one for any maintenance state. For example,
                // isManagedOutOfBox, isInTransit and isIssuedReturnable give InTransit |
                // IndicatorMgdOut.
                if (isIssuedReturnable || isIssuedNonReturnable || isStatusAlerted)
                {
                    conditionView |= ConditionViewTypes.IndicatorMgdOut;
                }
                if (isMaintenanceAlerted || isMaintenanceWarned)
                {
                    conditionView |= ConditionViewTypes.IndicatorMgdOut_Maint;
                }
            }

            return conditionView;
        }
    }
}
