using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Sends a maintenance type change to both admin clients and devices.
	/// </summary>
	public class MaintenanceTypeCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfMaintenanceType mUpdate;

		// ### Constructors

		public MaintenanceTypeCallback(WcfMaintenanceType update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnMaintenanceTypeUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnMaintenanceTypeUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
