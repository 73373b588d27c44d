/*
 * Gives a displayed tool status its WcfStatusType for lookups.
 */
using ToolControlSystem.Wcf;

namespace ToolControlSystem.DisplayClasses
{
    public interface IToolStatusDisplay
    {
        WcfStatusType StatusType { get; }
    }
}
