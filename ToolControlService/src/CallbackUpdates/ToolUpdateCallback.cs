using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Sends a tool change to both admin clients and devices.
	/// </summary>
	public class ToolUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfToolUpdate mUpdate;

		// ### Constructors

		public ToolUpdateCallback(WcfToolUpdate update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnToolUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnToolUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
