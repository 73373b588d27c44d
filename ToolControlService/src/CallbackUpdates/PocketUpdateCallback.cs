/*
 * Sends a pocket update to admin clients only; asking for the device delegate throws
 * NotSupportedException.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	public class PocketUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private WcfPocket mUpdate;

		// ### Constructors

		public PocketUpdateCallback(WcfPocket update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			// Unlike the pocket change callback, no responsible employee id travels with this
			// payload.
			return (callback) => callback.OnPocketUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			throw new NotSupportedException();
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
