/*
 * Defines flag values for conditions shown in views and maps a combined value to a one-letter sort
 * code. SortCode tests the value against a list of flags ordered from highest numeric value down.
 * It returns the code of the first flag whose bits are all present, so the highest-valued matching
 * flag decides the sort key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace ToolControlSystem.Enums
{
    [Flags]
    public enum ConditionViewTypes
    {
        /// <summary>
        /// The category members 1, 2, 4 and 8 reuse the same bits as condition members such as
        /// IndicatorAlert, IndicatorMaintenanceAlert, IndicatorNeedsClearing and InTransit, so a
        /// combined value cannot show which of the two was set.
        /// </summary>
        IndicatorNotifications = 1,
        IndicatorAlert = 0b_0000_0000_0001,                // 1
        IndicatorMaintenanceAlert = 0b_0000_0000_0010,     // 2
        IndicatorNeedsClearing = 0b_0000_0000_0100,        // 4
        InTransit = 0b_0000_0000_1000,                     // 8
        WaitingForEmployee = 0b_0000_0001_0000,            // 16
        WaitingForCourier = 0b_0000_0010_0000,             // 32
        KitQuantitiesIn = 2,
        KitNeedsInstance = 0b_0100_0000_0000,
        KitBelowMinQuantity = 0b_1000_0000_0000,
        DeviceNotifications = 4,
        Undefined = 0b_0000_0100_0000,                     // 64
        MissingPowerSupply = 0b0000_1000_0000,             // 128
        IndicatorMaintenanceWarned = 0b00001_0000_0000,    // 256
        OpenDoor = 0b10_0000_0000_0000,
        OpenOfflineDoor = 0b100_0000_0000_0000,
        Blocked = 0b1000_0000_0000_0000,
        OpenOfflineDrawer = 0b_0010_0000_0000_0000,
        ToolMgdOut = 8,
        ToolMgdOut_Under = 0b_0000_0000_0001,              // 1
        ToolMgdOut_Over = 0b_0000_0000_0010,               // 2
        ToolIssued = 0b_0000_1000_0000,                    // 128
        ToolIssuedConsumable = 0b_0000_1000_0000,          // 128
        KitOrphan = 0b_0001_0000_0000,

        DeviceOrDrawerState = 0b_0100_0000_0000_0000,

        NoCondition = 0b_1000_0000_0000_0000,

        IndicatorIssued = 0b_0100_0000_0000,
        IndicatorIssuedConsumable = 0b_0000_1000_0000,
        IndicatorMgdOut_Maint = 0b_0000_0000_0010,
        IndicatorMgdOut = 0b_0000_0000_0001,
    }

    public static class ConditionViewTypesExtensions
    {
        /// <summary>
        /// Sorted once when the type loads, by descending value; OrderByDescending keeps list order
        /// for equal values, so KitNeedsInstance precedes IndicatorIssued (both 1024) and
        /// IndicatorMaintenanceWarned precedes KitOrphan (both 256).
        /// </summary>
        private static readonly List<(ConditionViewTypes ConditionViewType, string SortCode)> mSortCodeList =
            new List<(ConditionViewTypes ConditionViewType, string SortCode)>{
                (ConditionViewTypes.IndicatorAlert, "a"),
                (ConditionViewTypes.IndicatorMaintenanceAlert, "b"),
                (ConditionViewTypes.InTransit, "c"),
                (ConditionViewTypes.WaitingForEmployee, "d"),
                (ConditionViewTypes.WaitingForCourier, "e"),
                (ConditionViewTypes.KitNeedsInstance, "f"),
                (ConditionViewTypes.KitBelowMinQuantity, "g"),
                (ConditionViewTypes.IndicatorMaintenanceWarned, "h"),
                (ConditionViewTypes.IndicatorIssued, "i"),
                (ConditionViewTypes.IndicatorIssuedConsumable, "j"),
                (ConditionViewTypes.KitOrphan, "k"),
                (ConditionViewTypes.IndicatorMgdOut_Maint, "x"),
                (ConditionViewTypes.IndicatorMgdOut, "y"),
                (ConditionViewTypes.NoCondition, "z"),
            }.OrderByDescending(x => (int)x.ConditionViewType).ToList();

        public static string SortCode(this ConditionViewTypes type)
        {
            // HasFlag needs every bit of the entry to be set in type. Example: IndicatorAlert |
            // InTransit is 9; no entry from 32768 down to 16 fits, but InTransit (8) does, so the
            // result is c.
            string sortCode = mSortCodeList.FirstOrDefault(x => type.HasFlag(x.ConditionViewType)).SortCode;
            // No entry matched, so FirstOrDefault returned the default tuple with a null code; a
            // value such as 64 or 4 lands here and yields 0 after an error is logged.
            if (sortCode == null)
            {
                Log.Write(Log.Type.ERROR, $"Unexpected type = {type}");
                sortCode = "0";
            }

            return sortCode;
        }
    }
}
