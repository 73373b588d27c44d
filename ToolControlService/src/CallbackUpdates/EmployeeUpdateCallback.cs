/*
 * Wraps an employee update and gives admin and device clients a delegate passing it to
 * OnEmployeeUpdated.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	public class EmployeeUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private WcfEmployeeUpdate mUpdate;

		// ### Constructors

		public EmployeeUpdateCallback(WcfEmployeeUpdate update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnEmployeeUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnEmployeeUpdated(mUpdate);
		}

		public string LogInfo()
		{
			// Log text is just the class name; the payload itself is not included in the log.
			return GetType().Name;
		}
	}
}
