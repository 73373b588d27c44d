using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace GuiShared
{
    /// <summary>
    /// Outcome of a log-in at the device and the session details it starts with.
    /// </summary>
    public class LogInCompleteData
    {
        public WcfEmployee Employee { get; set; }
        public ConditionCodes Result { get; set; }
        public bool HardwareBypassed { get; set; }
        public string SpecialLogData { get; set; }
        public int? WorkLocationParentId { get; set; }
        public WcfLocation WorkLocation { get; set; }
        public WcfLocationGeneric LocationGeneric { get; set; }
        public string WorkOrder { get; set; }
    }
}
