using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Device-only tool quantity monitor; a monitor with only its ids means it was deleted.
	/// </summary>
	public class ToolQuantityMonitorCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfToolQuantityMonitor mUpdate;

		// ### Constructors

		public ToolQuantityMonitorCallback(WcfToolQuantityMonitor update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			throw new NotSupportedException();
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnToolQuantityMonitorUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
