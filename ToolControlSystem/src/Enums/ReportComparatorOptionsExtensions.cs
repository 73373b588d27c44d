/*
 * Turns a report comparator option into its operator text; for example, GreaterThanOrEqual gives
 * ">=". Any value outside the five listed throws NotImplementedException with that value's name as
 * the message.
 */
using System;

namespace ToolControlSystem.Enums
{
    public static class ReportComparatorOptionsExtensions
    {
        public static string CompareString(this ReportComparatorOptions option) => option switch
        {
            ReportComparatorOptions.Equal => "=",
            ReportComparatorOptions.GreaterThan => ">",
            ReportComparatorOptions.GreaterThanOrEqual => ">=",
            ReportComparatorOptions.LessThan => "<",
            ReportComparatorOptions.LessThanOrEqual => "<=",
            _ => throw new NotImplementedException(option.ToString())
        };
    }
}
