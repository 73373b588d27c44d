/*
 * Lets the caller choose a monitor's final state instead of deriving it from the result.
 * SetCurrentState is emptied, and the plain code-and-details Finish throws NotSupportedException.
 */
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace GuiShared.Diagnostics
{
    public class DiagnosticsCustomCurrentStateTestMonitor : DiagnosticTestMonitor
    {
        public DiagnosticsCustomCurrentStateTestMonitor(int key, string displayName, ConditionLocations location)
            : base(key, displayName, location)
        { }

        public void Finish(ConditionCodes errorCode, DiagnosticsTestStateValues stateValue, string details = null)
        {
            // The base call reaches the parent overload; an unqualified call would bind to the
            // throwing overload below.
            base.Finish(errorCode, details);
            // Runs after base Finish has already raised OnFinishedEvent, so handlers still see the
            // state from before this call.
            CurrentState = stateValue;
        }

        public override void SetCurrentState(ConditionInfo result) { }

        public new void Finish(ConditionCodes errorCode, string details = null, bool logResult = true)
        {
            throw new System.NotSupportedException();
        }
    }
}
