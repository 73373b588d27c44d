/*
 * Wraps a group update and forwards the same payload to OnGroupUpdated for both admin and device
 * callbacks.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	public class GroupUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfGroupUpdate mUpdate;

		// ### Constructors

		public GroupUpdateCallback(WcfGroupUpdate update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			// Every admin callback the delegate runs on receives the same mUpdate reference.
			return (callback) => callback.OnGroupUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnGroupUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
