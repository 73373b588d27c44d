/*
 * Wraps a device update and forwards the same payload to OnDeviceUpdated for both admin and device
 * callbacks.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	public class DeviceUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private WcfDeviceUpdate mUpdate;

		// ### Constructors

		public DeviceUpdateCallback(WcfDeviceUpdate update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			// The lambda captures this instance and reads mUpdate at call time rather than when
			// the delegate is built.
			return (callback) => callback.OnDeviceUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnDeviceUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
