/*
 * Builds a device-only update that asks devices to log out the seat attendant, carrying only the
 * responsible employee id.
 */
using System;
using ToolControlSystem.Interfaces;

namespace ToolControlService.CallbackUpdates
{
	public class SeatAttendantLogoutRequestCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly int mRespEmpId;

		// ### Constructors

		public SeatAttendantLogoutRequestCallback(int respEmpId)
		{
			mRespEmpId = respEmpId;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			// There is no admin form of this request, so asking for one throws
			// NotSupportedException.
			throw new NotSupportedException();
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			return (callback) => callback.OnSeatAttendantLogoutRequest(mRespEmpId);
		}

		public string LogInfo()
		{
			// Logs only the type name, not the employee id.
			return GetType().Name;
		}
	}
}
