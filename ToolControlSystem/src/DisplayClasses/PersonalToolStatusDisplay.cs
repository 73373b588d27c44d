/*
 * Exposes one status type, fixed at construction, through the tool-status display interface.
 */
using ToolControlSystem.Wcf;

namespace ToolControlSystem.DisplayClasses
{
    public class PersonalToolStatusDisplay : IToolStatusDisplay
    {
        public PersonalToolStatusDisplay(WcfStatusType statusType)
        {
            StatusType = statusType;
        }

        public WcfStatusType StatusType { get; }
    }
}
