/*
 * Reasons recorded with a status change; NoReason is an alias of None.
 */
namespace ToolControlSystem.Enums
{
    public enum StatusLogReasons
    {
        None,
        DeviceDefault,
        MaintenanceWarned,
        Manual,
        Normal,
        OtherUserIssueConfirmation,
        OtherUserIssueReturn,
        OtherUserToolInfo,

        NoReason = None
    }
}
