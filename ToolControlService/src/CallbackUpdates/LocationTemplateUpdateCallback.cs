using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Sends a location template change to both admin clients and devices.
	/// </summary>
	public class LocationTemplateUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfTemplateUpdate mUpdate;

		// ### Constructors

		public LocationTemplateUpdateCallback(WcfTemplateUpdate update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnLocationTemplateUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnLocationTemplateUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
