using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Sends a status type change to both admin clients and devices.
	/// </summary>
	public class StatusTypeUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfStatusType mUpdate;

		// ### Constructors

		public StatusTypeUpdateCallback(WcfStatusType update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnStatusTypeUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnStatusTypeUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
