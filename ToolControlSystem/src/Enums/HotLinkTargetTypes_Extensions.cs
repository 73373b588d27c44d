/*
 * Sorts each hot-link target into tab targets and non-tab targets, so callers can branch on where
 * a link leads; a target missing from the switch throws instead of falling into either group.
 */
using System;

namespace ToolControlSystem.Enums
{
    public static class HotLinkTargetTypes_Extensions
    {
        public static bool IsTabTarget( this HotLinkTargetTypes type )
        {
            switch ( type )
            {
                case HotLinkTargetTypes.DashboardTab:
                case HotLinkTargetTypes.LocationsTab:
                case HotLinkTargetTypes.GroupsTab:
                case HotLinkTargetTypes.EmployeesTab:
                case HotLinkTargetTypes.ToolsTab:
                case HotLinkTargetTypes.ToolsTabMaintenanceSubTab:
                case HotLinkTargetTypes.HistoryTabForensics:
                case HotLinkTargetTypes.ToolStatesIssuedSubTabMgdOut:
                    return true;

                case HotLinkTargetTypes.ToolsOverlay:
                case HotLinkTargetTypes.PersonalToolsOverlay:
                case HotLinkTargetTypes.EmployeeSignature:
                case HotLinkTargetTypes.IssuedToolCustodyTransferFromEmployee:
                case HotLinkTargetTypes.ToolQuantityUpdate:
                    return false;

                // The exception message carries the value's name, or its number when the value is
                // not a defined member, so an unhandled target can be identified from the error
                // alone.
                default:
                    throw new NotImplementedException( type.ToString() );
            }
        }
    }
}
