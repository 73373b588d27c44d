using System;
using ToolControlSystem.Interfaces;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Tells admin clients and devices that a device has finished a tool responsibility change.
	/// </summary>
	public class ToolResponsibilityUpdateCompleteCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly int mToolId;
		private readonly int mLocationId;

		// ### Constructors

		public ToolResponsibilityUpdateCompleteCallback(int toolId, int locationId)
		{
			mToolId = toolId;
			mLocationId = locationId;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnToolResponsibilityUpdateComplete(mToolId, mLocationId);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnToolResponsibilityUpdateComplete(mToolId, mLocationId);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
