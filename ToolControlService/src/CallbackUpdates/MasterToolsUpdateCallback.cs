using System;
using System.Collections.Generic;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Sends a list of master tool changes to both sides and carries the batch of pending updates
	/// it covers.
	/// </summary>
	public class MasterToolsUpdateCallback : IBatchedCallbackUpdate, ICallbackUpdate
	{
		// ### Fields

		private readonly List<WcfMasterToolUpdate> mUpdateList;

		/// <summary>
		/// The pending updates that came with this batch, handed to the constructor unchanged.
		/// </summary>
		public List<WcfPendingUpdate> BatchedPendingUpdates { get; }

		public MasterToolsUpdateCallback(List<WcfMasterToolUpdate> callbackUpdates, List<WcfPendingUpdate> updates)
		{
			mUpdateList = callbackUpdates;
			BatchedPendingUpdates = updates;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnMasterToolsUpdated(mUpdateList);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnMasterToolsUpdated(mUpdateList);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
