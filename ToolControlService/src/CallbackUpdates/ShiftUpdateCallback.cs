using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Sends a shift change to both admin clients and devices.
	/// </summary>
	public class ShiftUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfShift mUpdate;

		// ### Constructors

		public ShiftUpdateCallback(WcfShift update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnShiftUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnShiftUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
