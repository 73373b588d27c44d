using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Sends a verification change to both admin clients and devices.
	/// </summary>
	public class VerificationUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfVerificationUpdate mUpdate;

		// ### Constructors

		public VerificationUpdateCallback(WcfVerificationUpdate update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnVerificationUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnVerificationUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
