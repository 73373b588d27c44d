using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Sends a location change to both admin clients and devices.
	/// </summary>
	public class LocationUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfLocationUpdate mUpdate;

		// ### Constructors

		public LocationUpdateCallback(WcfLocationUpdate update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnLocationUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnLocationUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
