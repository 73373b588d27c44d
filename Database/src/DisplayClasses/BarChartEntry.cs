/*
 * Holds one bar of a chart: a raw value plus its share of a maximum, with hot-link data passed
 * through to the base class.
 */
using System.Collections.Generic;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;

namespace Database.DisplayClasses
{
    public class BarChartEntry : HotLinkListProviderBase {
        /// <summary>
        /// Wraps the single target type in a one-item list and delegates to the list constructor.
        /// </summary>
        public BarChartEntry(int itemId, string itemName, int itemHomeLocId, int value, int maxValue, HotLinkTargetTypes type) : this(itemId, itemName,
            itemHomeLocId, value, maxValue, new List<HotLinkTargetTypes> {
                type
            }) { }
        public BarChartEntry(int itemId, string itemName, int itemHomeLocId, int value, int maxValue, List<HotLinkTargetTypes> types) : base(types, itemId, itemName, itemHomeLocId) {
            Value = value;
            // Percentage is a fraction, not a percent: value 3 with max 12 gives 0.25. A zero max
            // yields 0 instead of infinity or NaN. A value above the max gives more than 1.
            if (maxValue != 0) {
                Percentage = (double)value / maxValue;
            } else {
                Percentage = 0;
            }
        }

        public int Value { get; }
        public double Percentage { get; }
    }
}
