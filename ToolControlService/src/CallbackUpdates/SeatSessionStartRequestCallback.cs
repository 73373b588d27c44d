/*
 * Wraps a request to start an employee's crib session as a device-only update, holding the event
 * details and the session employee until the device action is built.
 */
using System;
using ToolControlSystem;
using ToolControlSystem.Interfaces;

namespace ToolControlService.CallbackUpdates
{
	/// <summary>
	/// Device-only request to start a crib session for an employee.
	/// </summary>
	public class SeatSessionStartRequestCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly EventLogInfo mEventInfo;
		private readonly int mSessionEmpId;

		// ### Constructors

		public SeatSessionStartRequestCallback(EventLogInfo eventInfo, int sessionEmpId)
		{
			mEventInfo = eventInfo;
			mSessionEmpId = sessionEmpId;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			throw new NotSupportedException();
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			// The lambda reads the fields when it runs, so one action can be run against every
			// device callback with the same values.
			return (callback) => callback.OnSeatSessionStartRequest(mEventInfo, mSessionEmpId);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
