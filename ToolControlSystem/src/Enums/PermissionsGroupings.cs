/*
 * Static lists that sort permissions into named groups: employee, location, group, system, device
 * access, tool status, tool and reports. Each field is readonly, but the List it holds can still
 * be changed, and any change is seen by every reader of that field. Each group is an independent
 * list, so a permission's appearance in one group says nothing about the others.
 */
using System.Collections.Generic;

namespace ToolControlSystem.Enums
{
    public class PermissionsGroupings
    {
        /// <summary>
        /// Employee records, contact details, admin access, photos, and both permanent and
        /// temporary badges, nine entries in all.
        /// </summary>
        public static readonly List<Permissions> EmployeeGroupPermissions = new List<Permissions>
        {
            Permissions.EmployeeInfoView,
            Permissions.EmployeeInfoEdit,
            Permissions.EmployeeAddRemove,
            Permissions.EmployeePhotoEdit,
            Permissions.ContactInfoView,
            Permissions.ContactInfoEdit,
            Permissions.AdminAccessEdit,
            Permissions.BadgeEdit,
            Permissions.TempBadgeEdit
        };

        /// <summary>
        /// Besides location view, move and edit rights, this group also carries NotificationsEdit
        /// and EmployeeSignatureView. Code that walks this list to grant location rights will
        /// therefore grant those two as well.
        /// </summary>
        public static readonly List<Permissions> LocationGroupPermissions = new List<Permissions>
        {
            Permissions.LocationInfoView,
            Permissions.LocationWorkMove,
            Permissions.LocationWorkEdit,
            Permissions.LocationWorkIssueTo,
            Permissions.LocationDeviceMove,
            Permissions.LocationDeviceEdit,
            Permissions.LocationDeviceAttendant,
            Permissions.LocationDeviceIssueFrom,
            Permissions.LocationOrgEdit,
            Permissions.LocationEventView,
            Permissions.NotificationsEdit,
            Permissions.EmployeeSignatureView
        };

        /// <summary>
        /// Four permissions covering viewing, editing, creating or removing groups, and changing
        /// their members.
        /// </summary>
        public static readonly List<Permissions> GroupGroupPermissions = new List<Permissions>
        {
            Permissions.GroupInfoView,
            Permissions.GroupInfoEdit,
            Permissions.GroupAddRemove,
            Permissions.GroupMemberChange
        };

        /// <summary>
        /// MultiObjectEdit belongs here as well. It is the same value that
        /// GetMultiObjectEditPermissions puts first in any specific permission set.
        /// </summary>
        public static readonly List<Permissions> SystemGroupPermissions = new List<Permissions>
        {
            Permissions.MasterToolsEdit,
            Permissions.TemplateEdit,
            Permissions.VerificationsEdit,
            Permissions.MaintenanceTypeEdit,
            Permissions.UnitsEdit,
            Permissions.ProfilesEdit,
            Permissions.CertificationsEdit,
            Permissions.NetworkSettings,
            Permissions.SystemConfigEdit,
            Permissions.Diagnostics,
            Permissions.AuditTypesEdit,
            Permissions.TrackingBagsEdit,
            Permissions.MultiObjectEdit
        };

        /// <summary>
        /// At seventeen entries this is the largest group. It covers device-side actions, including
        /// skipping the biometric scan and the second badge check, and returning another user's
        /// tool to the device.
        /// </summary>
        public static readonly List<Permissions> DeviceAccessGroupPermissions = new List<Permissions>
        {
            Permissions.ToolTrainingDrawer,
            Permissions.ToolTrainingSingle,
            Permissions.DeviceAudit,
            Permissions.DeviceAccess,
            Permissions.DeviceVolume,
            Permissions.DeviceDateTime,
            Permissions.DeviceNetworkSettings,
            Permissions.DeviceScreenCalibration,
            Permissions.DeviceServiceDiagnostics,
            Permissions.DeviceServiceAddRemove,
            Permissions.DeviceITFunctionAccess,
            Permissions.DeviceAccessWithMultipleDeviceIssuedTools,
            Permissions.DeviceBypassBiometricScan,
            Permissions.DeviceBypassSecondBadgeVerify,
            Permissions.ToolReturnDeviceOtherUserToolDrop,
            Permissions.ToolCourier,
            Permissions.DeviceSetup
        };

        /// <summary>
        /// Holds a single permission, the right to change status on a tool issued to another user.
        /// </summary>
        public static readonly List<Permissions> ToolStatusGroupPermissions = new List<Permissions>
        {
            Permissions.ToolStatusCanChangeForOtherUserIssuedTool
        };

        /// <summary>
        /// BypassToolStatusIssueLockOut and AdminOverrideToolIssuedState are listed here, not in
        /// the tool status group above.
        /// </summary>
        public static readonly List<Permissions> ToolGroupPermissions = new List<Permissions>
        {
            Permissions.ToolInfoView,
            Permissions.ToolCanEditInfo,
            Permissions.ToolCanChangeHomeLocation,
            Permissions.ToolTolerance,
            Permissions.BypassToolStatusIssueLockOut,
            Permissions.AdminOverrideToolIssuedState
        };

        /// <summary>
        /// Two report permissions, sharing and scheduling.
        /// </summary>
        public static readonly List<Permissions> ReportsGroupPermissions = new List<Permissions>
        {
            Permissions.ReportsShare,
            Permissions.ScheduleReport,
        };
    }
}
