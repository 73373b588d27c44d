using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Sends a unit change to both admin clients and devices.
	/// </summary>
	public class UnitUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfUnit mUpdate;

		// ### Constructors

		public UnitUpdateCallback(WcfUnit update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnUnitUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnUnitUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
