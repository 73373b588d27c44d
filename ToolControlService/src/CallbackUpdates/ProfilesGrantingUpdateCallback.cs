using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Sends the profiles a profile may grant to both admin clients and devices.
	/// </summary>
	public class ProfilesGrantingUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly WcfProfilesGrantingUpdate mUpdate;

		// ### Constructors

		public ProfilesGrantingUpdateCallback(WcfProfilesGrantingUpdate update)
		{
			mUpdate = update;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnProfilesGrantingUpdated(mUpdate);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnProfilesGrantingUpdated(mUpdate);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
