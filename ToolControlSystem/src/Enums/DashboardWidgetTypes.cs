/*
 * Lists dashboard widget kinds with two predicates, IsDeviceSupported and IsAdminSupported, that
 * sort them into groups: Undefined passes neither, CustomReport passes only the admin check,
 * DeviceToolStatus passes only the device check, and every other kind passes both. Both switches
 * throw NotImplementedException for an unlisted value, so a new member needs a case in each.
 */
using System;

namespace ToolControlSystem.Enums
{
    public enum DashboardWidgetTypes
    {
        Undefined,
        SystemStatus,
        DeviceStatusList,
        WorkLocationStatusList,
        EmployeeIssuedToolsBarGraph,
        WorkLocationsIssuedToolsBarGraph,
        DeviceIssuedToolsBarGraph,
        RecentEvents,
        DeviceToolStatus,
        CustomReport
    }

    public static class DashboardWidgetTypesExtensions
    {
        public static bool IsDeviceSupported(this DashboardWidgetTypes dwt)
        {
            switch (dwt)
            {
                // CustomReport is excluded here but accepted by IsAdminSupported.
                case DashboardWidgetTypes.Undefined:
                case DashboardWidgetTypes.CustomReport:
                    return false;
                case DashboardWidgetTypes.SystemStatus:
                case DashboardWidgetTypes.DeviceStatusList:
                case DashboardWidgetTypes.WorkLocationStatusList:
                case DashboardWidgetTypes.EmployeeIssuedToolsBarGraph:
                case DashboardWidgetTypes.WorkLocationsIssuedToolsBarGraph:
                case DashboardWidgetTypes.DeviceIssuedToolsBarGraph:
                case DashboardWidgetTypes.RecentEvents:
                case DashboardWidgetTypes.DeviceToolStatus:
                    return true;
                default:
                    // Thrown for any value with no case, including integers cast to the enum.
                    throw new NotImplementedException(dwt.ToString());
            }
        }

        public static bool IsAdminSupported(this DashboardWidgetTypes dwt)
        {
            switch (dwt)
            {
                // DeviceToolStatus is excluded here but accepted by IsDeviceSupported.
                case DashboardWidgetTypes.Undefined:
                case DashboardWidgetTypes.DeviceToolStatus:
                    return false;
                case DashboardWidgetTypes.EmployeeIssuedToolsBarGraph:
                case DashboardWidgetTypes.WorkLocationsIssuedToolsBarGraph:
                case DashboardWidgetTypes.DeviceIssuedToolsBarGraph:
                case DashboardWidgetTypes.RecentEvents:
                case DashboardWidgetTypes.DeviceStatusList:
                case DashboardWidgetTypes.WorkLocationStatusList:
                case DashboardWidgetTypes.SystemStatus:
                case DashboardWidgetTypes.CustomReport:
                    return true;
                default:
                    throw new NotImplementedException(dwt.ToString());
            }
        }
    }
}
