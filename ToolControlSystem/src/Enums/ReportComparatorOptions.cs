/*
 * Comparison operators used with reports; Equal is the zero default.
 */
namespace ToolControlSystem.Enums
{
    public enum ReportComparatorOptions
    {
        Equal,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual
    }
}
