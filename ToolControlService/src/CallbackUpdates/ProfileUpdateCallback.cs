using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Sends a profile change to both admin clients and devices.
	/// </summary>
	public class ProfileUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfProfile mUpdate;

		// ### Constructors

		public ProfileUpdateCallback(WcfProfile update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnProfileUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnProfileUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
