/*
 * Program kinds a user interface runs as; None is the zero default.
 */
namespace ToolControlSystem.Enums
{
    public enum GuiTypes
    {
        None,
        AdminClient,
        ServiceConfig,
        Service,
        Device,
        ToolCrib,
        LockerHub,
        Portal,
        RotaryTambour,
        KeylessEntry
    }
}
