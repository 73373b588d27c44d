using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Sends the service parameters to both admin clients and devices.
	/// </summary>
	public class ParametersUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfServiceParameters mUpdate;

		// ### Constructors

		public ParametersUpdateCallback(WcfServiceParameters update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnServiceParametersUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnServiceParametersUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
