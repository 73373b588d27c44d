/*
 * Wraps a certification and gives admin and device clients a delegate that passes it to
 * OnCertificationUpdated.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	public class CertificationUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private WcfCertification mUpdate;

		// ### Constructors

		public CertificationUpdateCallback(WcfCertification update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnCertificationUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnCertificationUpdated(mUpdate);
		}

		public string LogInfo()
		{
			// Reports the concrete class name, so a subclass would log under its own name instead
			// of this one.
			return GetType().Name;
		}
	}
}
