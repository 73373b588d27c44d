/*
 * Test states for diagnostics; Fail is an alias of Failed.
 */
namespace GuiShared.Diagnostics
{
    public enum DiagnosticsTestStateValues
    {
        Idle,
        Running,
        Success,
        Warning,
        Failed,
        InfoOnly,

        Fail = Failed
    }
}
