using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Sends a generic location change to both admin clients and devices.
	/// </summary>
	public class LocationGenericUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfLocationGeneric mUpdate;

		// ### Constructors

		public LocationGenericUpdateCallback(WcfLocationGeneric update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnLocationGenericUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnLocationGenericUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
