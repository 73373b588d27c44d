/*
 * Screens, tabs and overlays a hot link opens in; HotLinkNavigationInfo holds one as TargetType
 * and writes it out in LogInfo, and LocalizedEnumConverter gives it a user-facing name.
 */
using System.ComponentModel;

namespace ToolControlSystem.Enums
{
    [TypeConverter(typeof(LocalizedEnumConverter))]
    public enum HotLinkTargetTypes
    {
        DashboardTab,
        LocationsTab,
        GroupsTab,
        EmployeesTab,
        ToolsTab,
        ToolsTabMaintenanceSubTab,
        HistoryTabForensics,
        ToolStatesIssuedSubTabMgdOut,
        ToolsOverlay,
        PersonalToolsOverlay,
        EmployeeSignature,
        IssuedToolCustodyTransferFromEmployee,
        ToolQuantityUpdate,
        Cabinet,
        Employee,
        Location,
        LocationGroup
    }
}
