using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Device-only change of a location's contact (Id1 location, Id2 contact).
	/// </summary>
	public class LocationContactUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfIdRelation mUpdate;

		// ### Constructors

		public LocationContactUpdateCallback(WcfIdRelation update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			throw new NotSupportedException();
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnLocationContactUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
