/*
 * Menu groups a hot link entry can belong to, each named by an action or a view.
 */
namespace ToolControlSystem.Enums
{
    public enum HotLinkMenuGroupTypes
    {
        Calibration,
        ClearStatus,
        Edit,
        Find,
        History,
        JumpLink,
        Maintenance,
        Mapping,
        Permissions,
        Plot,
        SystemGroup,
        Transfer,
        Verification
    }
}
