/*
 * Sends device drawer sync information to admin clients only; device clients are not supported and
 * GetDeviceUpdate throws.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	public class DeviceDrawerSyncCallback : ICallbackUpdate
	{
		// ### Fields

		private WcfDeviceDrawerSyncInfo mUpdate;

		// ### Constructors

		public DeviceDrawerSyncCallback(WcfDeviceDrawerSyncInfo update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnDeviceDrawerSyncUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			// Throws instead of returning null, so only the admin path may be requested for this
			// update.
			throw new NotSupportedException();
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
