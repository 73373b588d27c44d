/*
 * Sends an array of event logs to admin clients only; requesting a device delegate throws
 * NotSupportedException.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	public class EventLogsUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private WcfEventLog[] mUpdates;

		// ### Constructors

		public EventLogsUpdateCallback(WcfEventLog[] updates)
		{
			mUpdates = updates;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			// The whole array goes in one call, so admin clients receive every log entry together
			// rather than one call per entry.
			return (callback) => callback.OnEventLogsUpdated(mUpdates);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			throw new NotSupportedException();
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
