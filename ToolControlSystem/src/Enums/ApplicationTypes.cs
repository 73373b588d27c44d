/*
 * The kinds of program in the tool control system; Primary is zero and so the default value.
 */
namespace ToolControlSystem.Enums
{
    public enum ApplicationTypes
    {
        Primary,
        AdminClient,
        AdminClientLocalUser,
        CameraFocus,
        KeylessEntry,
        LockerHub,
        Portal,
        ServiceConfig,
        SmartDevice,
        TestCode,
        ToolCribManager,
        TxDiagnostics
    }
}
