using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Sends a user defined field change to both admin clients and devices.
	/// </summary>
	public class UserDefinedFieldUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfUserDefinedField mUpdate;

		// ### Constructors

		public UserDefinedFieldUpdateCallback(WcfUserDefinedField update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnUserDefinedFieldUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnUserDefinedFieldUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
