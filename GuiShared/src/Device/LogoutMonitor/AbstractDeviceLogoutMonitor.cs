/*
 * Makes the logout monitor follow the device operating mode. On each mode change, the auto-logout
 * timer is stopped in ignore mode if the new mode suspends it, and reset otherwise. Dispose
 * unsubscribes before running the base disposal.
 */
using ToolControlSystem;

namespace GuiShared.Device.LogoutMonitor
{
    public abstract class AbstractDeviceLogoutMonitor : AbstractLogoutMonitor
    {
        public AbstractDeviceLogoutMonitor(IDisplayManagerBase info) : base(info)
        {
            mInfo.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Subscribe(OnChangeDeviceOperatingModeEvent);
        }

        public override void Dispose()
        {
            mInfo.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Unsubscribe(OnChangeDeviceOperatingModeEvent);
            base.Dispose();
        }

        private void OnChangeDeviceOperatingModeEvent(DeviceOperatingModes newMode)
        {
            // The ignore flag and the timer are changed together under the shared lock so they
            // stay consistent.
            lock (mLockObject)
            {
                if (newMode.SuspendAutoLogoutTimer())
                {
                    mIsIgnoreMode = true;
                    Stop(true);
                }
                else
                {
                    mIsIgnoreMode = false;
                    Reset_NonStatic(true);
                }
            }
        }
    }
}
