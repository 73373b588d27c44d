/*
 * Sends a seat attendant login request, carrying only the responsible employee id, to device
 * clients; admin requests throw.
 */
using System;
using ToolControlSystem.Interfaces;

namespace ToolControlService.CallbackUpdates
{
	public class SeatAttendantLoginRequestCallback : ICallbackUpdate
	{
		// ### Fields

		private int mRespEmpId;

		// ### Constructors

		public SeatAttendantLoginRequestCallback(int respEmpId) 
		{
			mRespEmpId = respEmpId;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			throw new NotSupportedException();
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			// The lambda passes the stored id, so each device callback invoked gets the same
			// value.
			return (callback) => callback.OnSeatAttendantLoginRequest(mRespEmpId);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
