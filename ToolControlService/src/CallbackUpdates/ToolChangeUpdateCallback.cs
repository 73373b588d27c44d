/*
 * Carries a batch of tool change updates, together with the responsible employee and the event
 * details, to devices; admin clients are not served by this update.
 */
using System;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Device-only tool changes, carrying the responsible employee and the event details for the logs.
	/// </summary>
	public class ToolChangeUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly List<WcfToolChangeUpdate> mUpdates;
		private readonly int mRespEmpId;
		private readonly EventLogInfo mEventInfo;

		// ### Constructors

		public ToolChangeUpdateCallback(List<WcfToolChangeUpdate> updates, int respEmpId, EventLogInfo eventInfo)
		{
			mUpdates = updates;
			mRespEmpId = respEmpId;
			mEventInfo = eventInfo;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			throw new NotSupportedException();
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			// The list is held by reference, so changes made to it after construction show up in
			// any action run later.
			return (callback) => callback.OnToolChangeUpdate(mUpdates, mRespEmpId, mEventInfo);
		}

		public string LogInfo()
		{
			// Logs only the type name, not the number of updates.
			return GetType().Name;
		}
	}
}
