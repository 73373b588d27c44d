/*
 * Chooses the auto-logout interval from the drawer and door state: while a drawer or door is open,
 * the drawer-open timeout applies, otherwise the inactivity timeout, and either is 0 if there is
 * no config. Drawer and door events set one shared flag and reset the timer, so the most recent
 * event decides; a door opening followed by a drawer closing clears it. When the timer elapses
 * with the flag set, DrawerOrDoorOpenTimeoutEvent is raised and the method returns true; otherwise
 * it returns false.
 */
using Common;
using GuiShared.Device.Hardware;
using ToolControlSystem;
using UserScanSource = ToolControlSystem.Enums.UserScanSources;

namespace GuiShared.Device.LogoutMonitor
{
    public class AutoLogoutMonitor : AbstractDeviceLogoutMonitor
    {
        // MUST BE LOCKED WHEN ACCESSED
        private static bool mIsDrawerOrDoorOpen;

        protected override int GetIntervalInSeconds()
        {
            if (mIsDrawerOrDoorOpen)
                return (mInfo as IDeviceInfoBase)?.DeviceConfig?.DrawerOpenTimeoutSeconds ?? 0;
            return (mInfo as IDeviceInfoBase)?.DeviceConfig?.InactivityTimeoutSeconds ?? 0;
        }

        public AutoLogoutMonitor(IDeviceInfoBase info)
            : base(info)
        {
        }

        public void DrawerStateChanged(DrawerStateChangeData drawerStateChangeData)
        {
            // Only reset the timer when a 
            //   drawer is opened/closed or
            //   door is opened
            lock (mLockObject)
            {
                // A close report clears the flag even if a door is still open.
                mIsDrawerOrDoorOpen = drawerStateChangeData.IsOpen;
                Reset_NonStatic(false);
            }
        }

        public void DoorStatusUpdatedEvent(DoorStatusData newStatus)
        {
            // Only reset the timer when 
            //   door is opened/closed
            lock (mLockObject)
            {
                mIsDrawerOrDoorOpen = !newStatus.IsClosed;
                Reset_NonStatic(false);
            }
        }

        protected override bool SpecialTimerElapsedHandler()
        {
            if (mIsDrawerOrDoorOpen)
            {
                Common.Log.Write("Timer elapsed: Drawer or Door Open Timeout");
                DrawerOrDoorOpenTimeoutEvent?.Invoke();
                return true;
            }

            return false;
        }

        public event AbstractLogoutMonitor.SimpleDelegate DrawerOrDoorOpenTimeoutEvent;
    }
}
