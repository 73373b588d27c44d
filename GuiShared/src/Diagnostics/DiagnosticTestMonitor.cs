/*
 * Extends the diagnostic test with an integer Key, a settable SubKey and a fixed
 * ConditionLocation. It also adds a Finish overload that builds the ConditionInfo from an error
 * code, this monitor's Location and optional details.
 */
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace GuiShared.Diagnostics
{
    public class DiagnosticTestMonitor : AbstractDiagnosticTest
    {
        public DiagnosticTestMonitor(int key, string displayName, ConditionLocations location, bool isWarningOnly = false, bool isInfoOnly = false)
            : base(displayName, isWarningOnly, isInfoOnly)
        {
            Key = key;
            Location = location;
        }

        public int Key { get; }
        public int SubKey { get; set; }

        public ConditionLocations Location { get; }

        public void Finish(ConditionCodes errorCode, string details = null, bool logResult = true)
        {
            Finish(new ConditionInfo(errorCode, Location, details), logResult);
        }
    }
}
