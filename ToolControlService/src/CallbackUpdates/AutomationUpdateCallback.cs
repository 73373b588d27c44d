/*
 * Wraps an automation record and gives both admin and device callbacks a delegate that passes it
 * to OnAutomationUpdated.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	public class AutomationUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfAutomation mUpdate;

		// ### Constructors

		public AutomationUpdateCallback(WcfAutomation update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			// The lambda reads mUpdate when it runs, so one delegate can be invoked on many
			// callbacks, each getting the same object.
			return (callback) => callback.OnAutomationUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnAutomationUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
