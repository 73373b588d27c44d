/*
 * Wraps a local file server record and forwards it to OnLocalFileServerUpdated for both admin and
 * device callbacks.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	public class LocalFileServerUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private WcfLocalFileServer mUpdate;

		// ### Constructors

		public LocalFileServerUpdateCallback(WcfLocalFileServer update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			// Each call returns a new lambda over the same stored record.
			return (callback) => callback.OnLocalFileServerUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnLocalFileServerUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
