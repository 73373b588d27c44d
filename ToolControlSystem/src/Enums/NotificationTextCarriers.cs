/*
 * Mobile carriers a text notification can be sent through.
 */
namespace ToolControlSystem.Enums
{
    public enum NotificationTextCarriers
    {
        Att,
        Sprint,
        TMobile,
        VZW
    }
}
