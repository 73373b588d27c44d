/*
 * Resolves a scanned badge to an employee and, optionally, decides whether that employee holds
 * certain permissions. Every public overload funnels into the private core method. The core
 * rejects scans whose source the config excludes, opens a database connection and looks up the
 * employee by the scanned value. It then runs a caller-supplied check on that same open
 * connection. The overloads differ only in that check: none, a fetch of the combined permission
 * array, a single permission through the location tree, or a list of permissions that must all be
 * set.
 */
using Common;
using Database.Update;
using ToolControlSystem.Wcf;
using System.Collections.Generic;
using ToolControlSystem.Enums;
using GuiShared.ViewModels;
using System;
using System.Data.Common;
using System.Linq;

namespace GuiShared.Device.Employees
{
    public static class BadgeScanHelpers
    {
        /// <summary>
        /// Passes no check, so the core's boolean is always false. Only the out employee matters
        /// here; it is null when the scan source is excluded or no employee has the badge.
        /// </summary>
        public static WcfEmployee BadgeValidityCheck(IDisplayManagerBase info, WcfConfig config, UserScanData request)
        {
            BadgePermissionCheck(info, config, request, null, out WcfEmployee emp);
            return emp;
        }

        /// <summary>
        /// Returns the employee's combined permission flags for locationId. The result is null when
        /// the scan is rejected or no employee matches, because the lambda that fills the array
        /// runs only after a successful lookup.
        /// </summary>
        public static bool[] BadgePermissionCheck(IDeviceInfoBase info, UserScanData request, int locationId, out WcfEmployee employee)
        {
            bool[] permissions = null;
            bool b = BadgePermissionCheck(info, info.DeviceConfig,request, (dbConnection, emp) => 
            { 
                var profileDb = new ProfileDb(dbConnection);
                permissions = profileDb.GetEmployeeCombinedPermissions(emp.Id, locationId);
                return false;
            }, out employee);
             
            return permissions;
        }

        public static bool BadgePermissionCheck(IDeviceInfoBase info, UserScanData request, int locationId, Permissions requiredPermission, out WcfEmployee employee)
        {
            return BadgePermissionCheck(info, info.DeviceConfig, request, locationId, requiredPermission, out employee);
        }
        /// <summary>
        /// The permission decision is delegated to the location tree, which queries over the
        /// connection the core has already opened.
        /// </summary>
        public static bool BadgePermissionCheck(IDisplayManagerBase info, WcfConfig config, UserScanData request, int locationId, Permissions requiredPermission, out WcfEmployee employee)
        {
            return BadgePermissionCheck(info, config, request, (dbConnection, emp) =>
            {
                var locationTree = new LocationTreeDb(dbConnection);
                return locationTree.PermissionCheck(emp.Id, locationId, requiredPermission);
            }, out employee);
        }

        /// <summary>
        /// True only when every listed permission is set in the combined array, which is indexed by
        /// enum value; for example, a Permissions value of 3 reads permissions[3]. An empty list
        /// passes via All. employeePermissions stays null if the lookup failed before the lambda
        /// ran.
        /// </summary>
        public static bool BadgePermissionCheck(IDeviceInfoBase info, UserScanData request, int locationId, List<Permissions> requiredPermissions, out WcfEmployee employee, out bool[] employeePermissions)
        {
            bool[] permissions = null;
            bool b = BadgePermissionCheck(info, info.DeviceConfig, request, (dbConnection, emp) =>
            {
                var profileDb = new ProfileDb(dbConnection);
                permissions = profileDb.GetEmployeeCombinedPermissions(emp.Id, locationId);
                return requiredPermissions.All(p => permissions[(int)p]);
            }, out employee);

            employeePermissions = permissions;
            return b; 
        }

        private static bool BadgePermissionCheck(IDisplayManagerBase info, WcfConfig config, UserScanData request,
            Func<DbConnection, WcfEmployee, bool> permissionCheck, out WcfEmployee employee)
        {
            // The source filter runs before any database work, so scans from excluded sources
            // never touch the connection.
            if (!request.IsValidBadgeScanData(config))
            {
                Log.Write($"ScanValue {request.ScanValue} is being ignored because the source ({request.ScanSource}) is invalid.");
                employee = null;
                return false;
            }

            // The connection is disposed when this block ends, so a check callback must finish its
            // queries before returning.
            using (var dbConnection = Database.DalFactory.GetDbConnection(info.DbConnectionString))
            {
                dbConnection.Open();

                var empDb = new EmployeeDb(dbConnection, false);

                employee = empDb.GetByBadge(request.ScanValue);
                if (employee == null)
                {
                    Log.Write($"Badge {request.ScanValue} from {request.ScanSource} did not match any employee");
                    return false;
                }

                // With a null check, a matched badge still yields false.
                return permissionCheck != null && permissionCheck(dbConnection, employee);
            }
        }

        public static bool IsValidBadgeScanData(this UserScanData data, IDeviceInfoBase info) 
        {
            return data.IsValidBadgeScanData(info.DeviceConfig);
        }
        
        public static bool IsValidBadgeScanData(this UserScanData data, WcfConfig config)
        {
            // Comparing against true makes missing data count as valid. If config, Options or the
            // exclusion list is null, the expression is null, null != true, and the scan is
            // accepted. Only a source listed in the exclusion list returns false.
            return config?.Options?.ExcludedFromEmployeeBadgeScan?.Contains(data.ScanSource) != true;
        }
    }
}
