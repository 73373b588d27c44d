/*
 * Checks a scanned employee for the drawer unlock permission at this device's location; a
 * permitted employee gets a login broadcast, while a denied one gets an unauthorized-access log
 * entry and the access-denied sound.
 */
using GuiShared.Device.Employees;
using GuiShared.Events;
using ToolControlSystem;
using ToolControlSystem.EventLog.Events.Device;

namespace GuiShared.Device.Login
{
    public class LogInPermissionCheckerDb : AbstractLogInPermissionChecker
    {
        protected readonly bool mBlockAccessWhenLockedDown;

        protected ToolControlSystem.Enums.Permissions mLogInPermission =
            ToolControlSystem.Enums.Permissions.DRAWER_UNLOCK; // 771 drawer unlock permission

        public LogInPermissionCheckerDb(IDeviceInfoBase info,
            LogInScanRouteRequest initialBlockingRequest = null,
            bool blockAccessWhenLockedDown = false)
            : base(info, initialBlockingRequest)
        {
            mBlockAccessWhenLockedDown = blockAccessWhenLockedDown;
        }

        protected override void CheckLogInRequest(UserScanData request)
        {
            ToolControlSystem.Wcf.WcfEmployee employee;

            // On failure employee may be null, which the denial handler expects.
            if (!BadgeScanHelpers.BadgePermissionCheck(mInfo, request, mInfo.DeviceLocation.Id,
                mLogInPermission,
                out employee)) // make sure employee has drawer unlock permission
            {
                OnUserAccessDenied(employee, request);
                return;
            }

            BroadcastLogInEvent(request, employee);
        }

        protected virtual void OnUserAccessDenied(ToolControlSystem.Wcf.WcfEmployee employee, UserScanData request)
        {
            mInfo.SaveEventLogToDatabase(AccessLogBuilder.UnlockedFailedUnauthorizedUser(
                mInfo.EventInfo,
                employee?.Id,
                request.ScanSource.GetDataIdValueForScanSource(mInfo.GuiType),
                employee != null ? null : (request.ScanSource == ToolControlSystem.Enums.UserScanSources.NFC_SCAN) ? null : request.ScanValue
            ));

            mInfo.EventManager.GetEvent<SoundRequestEvent>()
                .Publish(new SoundInfo(ToolControlSystem.Enums.SoundFiles.BADGE_ACCESS_DENIED));
        }
    }
}
