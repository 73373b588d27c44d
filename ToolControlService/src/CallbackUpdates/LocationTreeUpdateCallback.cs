using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Device-only copy of the whole location tree as parent/child links.
	/// </summary>
	public class LocationTreeUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfIdRelation[] mUpdate;

		// ### Constructors

		public LocationTreeUpdateCallback(WcfIdRelation[] update)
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
			return (callback) => callback.OnLocationTreeUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
