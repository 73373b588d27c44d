/*
 * Sends a batch of default tool changes to both admin and device callbacks, and also implements
 * IBatchedCallbackUpdate, exposing the pending-update records that belong to this batch.
 */
using System;
using System.Collections.Generic;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	public class DefaultToolUpdateCallback : IBatchedCallbackUpdate, ICallbackUpdate
	{
		// ### Fields

		private readonly List<WcfDefaultTool> mUpdateList;

		/// <summary>
		/// Set only in the constructor; the list given there is stored as is, so later changes to
		/// that list show through this property.
		/// </summary>
		public List<WcfPendingUpdate> BatchedPendingUpdates { get; }

		public DefaultToolUpdateCallback(List<WcfDefaultTool> updateList, List<WcfPendingUpdate> pendingUpdateBatch)
		{
			mUpdateList = updateList;
			BatchedPendingUpdates = pendingUpdateBatch;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			return (callback) => callback.OnDefaultToolsUpdated(mUpdateList);
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnDefaultToolsUpdated(mUpdateList);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
