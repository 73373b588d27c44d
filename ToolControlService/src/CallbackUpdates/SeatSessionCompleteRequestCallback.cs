/*
 * Wraps a request to complete an employee's crib session as a device-only update; the action it
 * returns forwards the event details and the employee id to whichever device callback it is run
 * on.
 */
using System;
using ToolControlSystem;
using ToolControlSystem.Interfaces;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Device-only request to complete the crib session of an employee.
	/// </summary>
	public class SeatSessionCompleteRequestCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly EventLogInfo mEventInfo;
		private readonly int mSessionEmpId;

		// ### Constructors

		public SeatSessionCompleteRequestCallback(EventLogInfo eventInfo, int sessionEmpId)
		{
			mEventInfo = eventInfo;
			mSessionEmpId = sessionEmpId;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			// Admin clients get no form of this request, so asking for one throws.
			throw new NotSupportedException();
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnSeatSessionCompleteRequest(mEventInfo, mSessionEmpId);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
