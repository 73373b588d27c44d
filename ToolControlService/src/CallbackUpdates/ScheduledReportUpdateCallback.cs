using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Sends a scheduled report change to both admin clients and devices.
	/// </summary>
	public class ScheduledReportUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfScheduledReport mUpdate;

		// ### Constructors

		public ScheduledReportUpdateCallback(WcfScheduledReport update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnScheduledReportUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnScheduledReportUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
