/*
 * Wraps an audit type update and hands out delegates that forward the same stored payload to
 * OnAuditTypeUpdated on both admin and device callbacks.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	public class AuditTypeUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private WcfAuditTypeUpdate mUpdate;

		// ### Constructors

		public AuditTypeUpdateCallback(WcfAuditTypeUpdate update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnAuditTypeUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnAuditTypeUpdated(mUpdate);
		}

		public string LogInfo()
		{
			// Uses the runtime type name, e.g. "AuditTypeUpdateCallback", as the log text.
			return GetType().Name;
		}
	}
}
