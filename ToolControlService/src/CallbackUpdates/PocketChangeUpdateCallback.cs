/*
 * Sends a pocket change together with the responsible employee id to device clients only; the
 * admin path throws NotSupportedException.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	public class PocketChangeUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private WcfPocket mUpdate;
		private int		  mRespEmpId;
		// ### Constructors

		public PocketChangeUpdateCallback(WcfPocket update, int respEmpId) 
		{
			mUpdate = update;
			mRespEmpId = respEmpId;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			throw new NotSupportedException();
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			// Both values are read from the fields when the delegate runs and are passed in this
			// order to OnPocketChangeUpdate.
			return (callback) => callback.OnPocketChangeUpdate(mUpdate, mRespEmpId);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
