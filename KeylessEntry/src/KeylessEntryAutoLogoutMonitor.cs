/*
 * Auto-logout monitor that takes its interval from the device config, or 0 when that is missing.
 * When the timer expires, it shows one inactivity nag overlay instead of letting the tick through.
 * Closing the nag clears it and resets the logout monitor, under the same lock.
 */
using Common;
using GuiShared.Device.LogoutMonitor;
using GuiShared;
using GuiShared.ViewModels;
using GuiShared.Device;
using KeylessEntry.ViewModels;

namespace KeylessEntry
{
	class KeylessEntryAutoLogoutMonitor : AutoLogoutMonitor
	{
		private readonly IDeviceInfoBase mDeviceInfoBase;
		private InactivityNaggerVM mInactivityNagVM = null;

		public KeylessEntryAutoLogoutMonitor(IDeviceInfoBase info) : base(info)
		{
			mDeviceInfoBase = info;
		}

		protected override int GetIntervalInSeconds()
		{
			return mDeviceInfoBase?.DeviceConfig?.KeylessEntryInactivityTimeoutSeconds ?? 0;
		}

		protected override bool SpecialTimerElapsedHandler()
		{
			lock (mLockObject)
			{
				// The guard stops repeated ticks from stacking several nag overlays.
				if (mInactivityNagVM == null)
				{
					mInactivityNagVM = new InactivityNaggerVM(mDeviceInfoBase, () =>
					{
						lock (mLockObject)
						{
							mInactivityNagVM = null;
							AbstractLogoutMonitor.Reset(false);
						}
					});
					mInactivityNagVM.Launch();
				}
			}

			return true; //absorb this last timer tick!
		}
	}
}
