/*
 * Packs one tool's issue change, made of employee, location, a location to clear, issue time and
 * responsible employee id, into a device-only callback; admin requests throw
 * NotSupportedException.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
	public class IssuedToolUpdateCallback : ICallbackUpdate
	{
		// ### Fields

		private readonly int         mToolId;
		private readonly int?        mEmployeeId;
		private readonly int?        mLocationId;
		private readonly int?        mLocationIdToClear;
		private readonly DateTime?   mIssuedTime;
		private readonly int		 mRespEmpId;

		// ### Constructors

		public IssuedToolUpdateCallback(int toolId, int? employeeId, int? locationId, int? locationIdToClear, DateTime? issuedTime, int respEmpId)
		{
			mToolId = toolId;
			mEmployeeId = employeeId;
			mLocationId = locationId;
			mLocationIdToClear = locationIdToClear;
			mIssuedTime = issuedTime;
			mRespEmpId = respEmpId;
		}

		// ### Methods

		public Action<IAdminClientServiceCallback> GetAdminUpdate()
		{
			throw new NotSupportedException();
		}

		public Action<IDeviceServiceCallback> GetDeviceUpdate()
		{
			// The nullable values pass through untouched, so a null employee, location or time
			// reaches OnIssuedToolChangeUpdate as null, and because all fields are readonly, every
			// invocation sends the constructor's values.
			return (callback) => callback.OnIssuedToolChangeUpdate(mToolId, mEmployeeId, mLocationId, mLocationIdToClear, mIssuedTime, mRespEmpId);
		}

		public string LogInfo()
		{
			return GetType().Name;
		}
	}
}
