using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Sends a notification change to both admin clients and devices.
	/// </summary>
	public class NotificationsUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfNotificationUpdate mUpdate;

		// ### Constructors

		public NotificationsUpdateCallback(WcfNotificationUpdate update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnNotificationsUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnNotificationsUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
