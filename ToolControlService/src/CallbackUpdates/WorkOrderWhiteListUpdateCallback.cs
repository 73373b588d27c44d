using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Sends the work order white list to both admin clients and devices.
	/// </summary>
	public class WorkOrderWhiteListUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfWorkOrderWhiteListUpdate mUpdate;

		// ### Constructors

		public WorkOrderWhiteListUpdateCallback(WcfWorkOrderWhiteListUpdate update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnWorkOrderWhiteListUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnWorkOrderWhiteListUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
